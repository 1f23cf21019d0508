using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.Core;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace TormeTec.App;

/// <summary>
/// The butter in the notification area: its icon, the menu a click opens (Open TormeTec™, then the
/// headings' menus and the application menu's own entries, rebuilt at each opening), the global shortcuts,
/// and what the menu's entries do.
/// </summary>
public partial class App
{
    /// <summary>The icon; none under the autopilot.</summary>
    Forms.NotifyIcon? tray;

    /// <summary>What the tray's Open TormeTec™ opens.</summary>
    const string OpenTip = "The canvas window if one is open, otherwise your latest capture with the recent ones beside it.";

    /// <summary>NotifyIcon's own way of opening its menu, which a right-click uses; a left click calls it too.</summary>
    static readonly MethodInfo? showContextMenu =
        typeof(Forms.NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>Whether a click on the icon can open its menu (WinForms' own ShowContextMenu is there).</summary>
    internal static bool TrayMenuOnClick => showContextMenu is not null;

    void StartTray()
    {
        var menu = new Forms.ContextMenuStrip();
        tray = new Forms.NotifyIcon
        {
            Text = "TormeTec™",
            Icon = Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
        };
        // Built as it opens, so every entry says what is true now.
        menu.Opening += (_, e) =>
        {
            BuildTrayMenu(menu, Canvas.Theme.Current.Dark);
            e.Cancel = false;
        };
        tray.MouseUp += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) ShowTrayMenu();
        };
        MeltIcon.Apply(true);
        tray.Visible = true;
        AppLog.Write("tray: icon shown" + (TrayMenuOnClick ? "" : " (a left click cannot open the menu here)"));
    }

    /// <summary>Opens the icon's menu, as a right-click does.</summary>
    void ShowTrayMenu()
    {
        if (tray is null || showContextMenu is null) return;
        try { showContextMenu.Invoke(tray, null); }
        catch (TargetInvocationException e) { AppLog.Write($"tray: the menu did not open ({e.InnerException?.Message})"); }
    }

    /// <summary>The icon, in the melt stage's picture; the app's own when there is none.</summary>
    internal void SetTrayIcon(Drawing.Icon? icon)
    {
        if (tray is null) return;
        tray.Icon = icon ?? Drawing.SystemIcons.Application;
    }

    /// <summary>Fills the tray's menu: Open TormeTec™, then the icon menu's entries (the headings as
    /// submenus, then the application menu), in the light or dark look.</summary>
    internal void BuildTrayMenu(Forms.ContextMenuStrip strip, bool dark)
    {
        var colours = new TrayColours(dark);
        strip.Renderer = new Forms.ToolStripProfessionalRenderer(colours) { RoundedEdges = false };
        strip.BackColor = colours.ToolStripDropDownBackground;
        strip.ForeColor = colours.Ink;
        strip.ShowItemToolTips = true;
        strip.Items.Clear();
        var open = new Forms.ToolStripMenuItem("Open TormeTec™") { ToolTipText = OpenTip, ForeColor = colours.Ink };
        open.Font = new Drawing.Font(open.Font, Drawing.FontStyle.Bold);
        open.Click += (_, _) => Later("Open TormeTec™", () => OpenCanvas());
        strip.Items.Add(open);
        strip.Items.Add(new Forms.ToolStripSeparator());
        AddEntries(strip.Items, AppMenus.IconMenu(CanvasWindow.Open()), colours);
    }

    static void AddEntries(Forms.ToolStripItemCollection items, IEnumerable<AppMenus.Entry> entries, TrayColours colours)
    {
        foreach (var e in entries)
        {
            if (e.Line)
            {
                items.Add(new Forms.ToolStripSeparator());
                continue;
            }
            var item = new Forms.ToolStripMenuItem(e.Title)
            {
                ShortcutKeyDisplayString = AppMenus.Compact(e.Keys),
                Enabled = e.Enabled,
                Checked = e.Checked ?? false,
                ToolTipText = e.Tip,
                ForeColor = e.Enabled ? colours.Ink : colours.Greyed,
            };
            if (e.Bold) item.Font = new Drawing.Font(item.Font, Drawing.FontStyle.Bold);
            if (e.Children is { } children)
            {
                // Filled when it opens, as the canvas's menus are.
                item.DropDownItems.Add(new Forms.ToolStripMenuItem("…"));
                item.DropDown.BackColor = colours.ToolStripDropDownBackground;
                item.DropDownOpening += (_, _) =>
                {
                    item.DropDownItems.Clear();
                    AddEntries(item.DropDownItems, children(), colours);
                };
            }
            else if (e.Run is { } run)
            {
                var title = e.Title;
                item.Click += (_, _) => Later(title, run);
            }
            items.Add(item);
        }
    }

    /// <summary>Runs a menu entry once the menu has closed.</summary>
    static void Later(string title, Action run)
    {
        AppLog.Write($"tray: {title}");
        Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, run);
    }

    /// <summary>Draws the tray's menu to a PNG; false when this run has no tray (the autopilot's) or it
    /// could not be drawn.</summary>
    internal static bool TrayMenuSnapshotForTest(string path)
    {
        if (Current is not App { tray: not null } app) return false;
        using var strip = new Forms.ContextMenuStrip();
        app.BuildTrayMenu(strip, Canvas.Theme.Current.Dark);
        try
        {
            var size = strip.GetPreferredSize(Drawing.Size.Empty);
            strip.Size = size;
            using var bitmap = new Drawing.Bitmap(size.Width, size.Height);
            strip.DrawToBitmap(bitmap, new Drawing.Rectangle(Drawing.Point.Empty, size));
            bitmap.Save(path, Drawing.Imaging.ImageFormat.Png);
            return true;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            AppLog.Write($"tray: the menu was not drawn ({e.Message})");
            return false;
        }
    }

    /// <summary>The tray menu's colours, light and dark, from the canvas theme's.</summary>
    sealed class TrayColours(bool dark) : Forms.ProfessionalColorTable
    {
        static Drawing.Color From(System.Windows.Media.Color c) => Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
        static Drawing.Color Flat(System.Windows.Media.Color over, Drawing.Color under) => Drawing.Color.FromArgb(
            (over.R * over.A + under.R * (255 - over.A)) / 255, (over.G * over.A + under.G * (255 - over.A)) / 255,
            (over.B * over.A + under.B * (255 - over.A)) / 255);

        readonly Canvas.Theme theme = dark ? Canvas.Theme.DarkTheme : Canvas.Theme.Light;

        public Drawing.Color Ink => From(theme.Label);
        public Drawing.Color Greyed => Flat(theme.Tertiary, ToolStripDropDownBackground);
        public override Drawing.Color ToolStripDropDownBackground => From(theme.Tip);
        public override Drawing.Color ImageMarginGradientBegin => ToolStripDropDownBackground;
        public override Drawing.Color ImageMarginGradientMiddle => ToolStripDropDownBackground;
        public override Drawing.Color ImageMarginGradientEnd => ToolStripDropDownBackground;
        public override Drawing.Color MenuBorder => Flat(theme.TipStroke, ToolStripDropDownBackground);
        public override Drawing.Color MenuItemBorder => Flat(theme.RowStrokeHot, ToolStripDropDownBackground);
        public override Drawing.Color MenuItemSelected => Flat(theme.RowHot, ToolStripDropDownBackground);
        public override Drawing.Color MenuItemSelectedGradientBegin => MenuItemSelected;
        public override Drawing.Color MenuItemSelectedGradientEnd => MenuItemSelected;
        public override Drawing.Color SeparatorDark => Flat(theme.Hairline, ToolStripDropDownBackground);
        public override Drawing.Color SeparatorLight => ToolStripDropDownBackground;
        public override Drawing.Color CheckBackground => Flat(theme.Row, ToolStripDropDownBackground);
        public override Drawing.Color CheckSelectedBackground => MenuItemSelected;
        public override Drawing.Color CheckPressedBackground => MenuItemSelected;
    }

    // ---- the global shortcuts ------------------------------------------------------------------

    void StartHotKeys()
    {
        Prefs.KeepOldClipboardKeys();
        var center = new HotKeys(Run);
        hotkeys = center;
        SettingsWindow.HotKeyCenter = center;
        if (Prefs.PrintScreen && center.SetPrintScreen(true)) Prefs.PrintScreenClaimed = true;
        SettingsWindow.SetPrintScreen = on =>
        {
            Prefs.PrintScreen = on;
            var took = center.SetPrintScreen(on);
            if (on && took) Prefs.PrintScreenClaimed = true;
            return took;
        };
    }

    /// <summary>Whether a shortcut is registered, so that pressing it reaches TormeTec™.</summary>
    internal static bool ShortcutWorks(HotKeys.Action action) =>
        SettingsWindow.HotKeyCenter?.Registered.GetValueOrDefault(action) == true;

    /// <summary>A Hotkeys row: "Title:  keys", ", not working" when they do not answer, "not set" without any.</summary>
    internal static string HotkeyLine(string title, string? keys, bool working) =>
        title + ":  " + (keys is null ? "not set" : AppMenus.Compact(keys) + (working ? "" : ", not working"));

    /// <summary>The one row for the shortcuts that do not answer.</summary>
    internal static string ShortcutProblemTitle(int count) =>
        count == 1 ? "A shortcut does not work. Fix it…" : $"{count} shortcuts do not work. Fix them…";

    /// <summary>A capture asked for from a menu.</summary>
    internal static void RunFromMenu(HotKeys.Action action)
    {
        AppLog.Write($"menu: {action}");
        Run(action);
    }

    /// <summary>What a shortcut, or its menu entry, does: the capture it names (<see cref="CaptureSession.Run"/>).</summary>
    static void Run(HotKeys.Action action)
    {
        Updates.Used();
        CaptureSession.Run(action);
    }

    // ---- the menus' entries --------------------------------------------------------------------

    /// <summary>The Recent rows, newest first: the id, the numbered label, the thumbnail.</summary>
    internal static List<(string Id, string Title, string? Picture)> RecentRows(DateTime? now = null)
    {
        var at = now ?? DateTime.Now;
        return [.. Recents.Entries().Take(Recents.MenuCount).Select((e, i) =>
            (e.Id, RecentLabel.Numbered(i, RecentLabel.Title(e.Modified.ToLocalTime(), at)), Recents.ThumbPath(e.Id)))];
    }

    /// <summary>A capture from Recent: on the canvas that is open, else on a new one.</summary>
    internal static void OpenRecent(string id)
    {
        var window = CanvasWindow.Open() ?? Current?.Windows.OfType<CanvasWindow>().LastOrDefault();
        if (window is null)
        {
            if (CaptureSession.OpenEntry(id) is null) Say("That capture is gone");
            return;
        }
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.OpenEntry(id);
        window.ShowAgain();
    }

    /// <summary>Pause History: new captures are not kept while it is on.</summary>
    internal static void TogglePause()
    {
        Prefs.HistoryPaused = !Prefs.HistoryPaused;
        AppLog.Write("history " + (Prefs.HistoryPaused ? "paused" : "on again"));
    }

    /// <summary>Clear History…: after asking, every capture moves to the Trash.</summary>
    internal static void ClearHistory()
    {
        var (answer, _) = Alert.Ask(CanvasWindow.Open(), "Clear History?",
            "Every capture in History moves to the Trash, where it can still be brought back for a while.",
            ["Clear History", "Cancel"], destructive: true);
        if (answer != 0) return;
        Recents.Clear();
    }

    /// <summary>Check for Updates…: checks now; a downloaded update offers to go in, otherwise it says this
    /// copy is the newest.</summary>
    internal static void CheckForUpdatesAsked()
    {
        var ui = Current?.Dispatcher;
        _ = Task.Run(async () =>
        {
            await Updates.CheckAsync().ConfigureAwait(false);
            ui?.BeginInvoke(() =>
            {
                if (Updates.Available is not null) Updates.ShowAskedFor();
                else Toast($"TormeTec™ {Updates.CurrentVersion} is the newest", 2);
            });
        });
    }

    /// <summary>Get Early Beta Releases: the channel switches, and is checked at once.</summary>
    internal static void ToggleBeta()
    {
        Prefs.BetaUpdates = !Prefs.BetaUpdates;
        Updates.Channel = Prefs.BetaUpdates ? "beta" : "stable";
        AppLog.Write($"update: channel {Updates.Channel}");
        _ = Updates.CheckAsync();
    }

    /// <summary>Show Tour: the canvas, and the tour from its first step.</summary>
    internal static void ShowTourAsked() => Tour(false);

    /// <summary>Resume Tour: the canvas, and the tour at the step it ended on.</summary>
    internal static void ResumeTourAsked() => Tour(true);

    static void Tour(bool resume)
    {
        var window = OpenCanvas();
        // Once the window has laid out, so the tour's card finds what it points at.
        window.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => window.StartRailTour(resume));
    }

    /// <summary>Send Feedback…: the canvas, on the TormeTec Feedback project.</summary>
    internal static void OpenFeedbackAsked()
    {
        var window = OpenCanvas();
        window.OpenFeedback();
    }
}
