/*
 * MeltIcon keeps a capture count in Prefs, turns it into a melt stage through Melt.Stage, and puts
 * that stage's embedded icon on the tray and on every open canvas window. Window pictures are
 * cached per stage, while tray icons are read fresh each time. MenuChecks runs a fixed sequence of
 * named checks against one canvas window. It compares the flattened menu titles with an expected
 * list, saves menu pictures, and exercises the Alt menu bar, View scaling and the sidebar and
 * project-name shortcuts. Each step puts the window back as it was before the next one, and the
 * window is closed at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using TormeTec;
using TormeTec.App;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.Core;

namespace TormeTec.App
{
    /// <summary>The app's icon, melted a stage further as captures are counted:
    /// the tray's icon and the icon of every open canvas window.</summary>
    static class MeltIcon
    {
        /// <summary>
        /// The count is stored in Prefs as a number and read back as a long; an unset key counts as
        /// zero.
        /// </summary>
        public static long Captures
        {
            get => (long)(Prefs.Number("melt.captures") ?? 0);
            set => Prefs.SetNumber("melt.captures", value);
        }

        /// <summary>
        /// Null until the first Apply, so that first call never matches a stage and always dresses
        /// the icons.
        /// </summary>
        static int? shown;

        /// <summary>How far the icon has melted, from the captures counted.</summary>
        public static int Stage => Melt.Stage(Captures);

        /// <summary>The stage last applied; checks, only.</summary>
        public static int? Shown => shown;

        /// <summary>
        /// The count is raised before Apply, so Apply sees the new stage; Apply does nothing unless
        /// the stage has changed.
        /// </summary>
        public static void CountCapture()
        {
            Captures++;
            Apply();
        }

        /// <summary>Dress the tray and every open canvas window in the current
        /// stage's icon, unless that stage is already shown.</summary>
        public static void Apply(bool force = false)
        {
            int stage = Stage;
            // With force set, the icons are re-applied even when the stage matches the one already
            // shown, for example to dress windows opened since.
            if (!force && stage == shown) return;
            shown = stage;
            // The tray is only updated when the running application is this app's App class;
            // canvas windows are dressed whenever any application is running.
            if (System.Windows.Application.Current is App app) app.SetTrayIcon(TrayIcon(stage));
            if (System.Windows.Application.Current != null)
                foreach (var w in System.Windows.Application.Current.Windows.OfType<CanvasWindow>())
                    Dress(w);
        }

        /// <summary>One window in the current stage's icon.</summary>
        public static void Dress(System.Windows.Window w)
        {
            // When the stage's picture is missing or unreadable, the window keeps whatever icon it
            // had.
            var f = WindowIcon(Stage);
            if (f != null) w.Icon = f;
        }

        /// <summary>
        /// GetManifestResourceStream returns null for a name not in the assembly, and every caller
        /// tests for that.
        /// </summary>
        static Stream Open(int stage)
            => typeof(MeltIcon).Assembly.GetManifestResourceStream($"MeltIcons/melt-{stage}.ico");

        /// <summary>The tray's: the stage's icon at the system's small icon size.
        /// Null when the icon is missing or unreadable.</summary>
        public static Icon TrayIcon(int stage)
        {
            // The stream is disposed when this method returns, after the Icon has read it.
            using var s = Open(stage);
            if (s == null) return null;
            // Icon picks the image in the file closest to the small icon size; bad icon data
            // raises ArgumentException.
            try { return new Icon(s, System.Windows.Forms.SystemInformation.SmallIconSize); }
            catch (ArgumentException e)
            {
                // An unreadable icon is logged, not thrown.
                AppLog.Write($"melt: tray icon {stage} unreadable ({e.Message})");
                return null;
            }
        }

        /// <summary>
        /// Keyed by stage; null results are stored too, so a missing or unreadable stage is not
        /// read again.
        /// </summary>
        static readonly Dictionary<int, System.Windows.Media.Imaging.BitmapFrame> frames = new();

        /// <summary>The stage's largest picture, kept once read. Null when the
        /// icon is missing or unreadable.</summary>
        public static System.Windows.Media.Imaging.BitmapFrame WindowIcon(int stage)
        {
            if (frames.TryGetValue(stage, out var f)) return f;
            System.Windows.Media.Imaging.BitmapFrame picked = null;
            try
            {
                // With BitmapCacheOption.OnLoad, the pixels are decoded before the stream is
                // disposed, so the frame stays usable afterwards.
                using var s = Open(stage);
                // The largest picture a multi-member icon carries.
                if (s != null)
                    picked = System.Windows.Media.Imaging.BitmapDecoder.Create(s,
                            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad)
                        .Frames.OrderByDescending(frame => frame.PixelWidth).FirstOrDefault();
                // Freezing makes the frame read-only and lets it be shared across threads and
                // windows.
                picked?.Freeze();
            }
            catch (Exception e) when (e is NotSupportedException or FileFormatException or IOException)
            {
                // An unreadable window icon stays null.
                AppLog.Write($"melt: icon {stage} unreadable ({e.Message})");
            }
            // Stored even when null, so the outcome of the first read is reused for the rest of
            // the process.
            frames[stage] = picked;
            return picked;
        }

        /// <summary>The picture whose width is closest to <paramref name="side"/>.</summary>
        internal static System.Windows.Media.Imaging.BitmapSource PictureForTest(int stage, int side)
        {
            using var s = Open(stage);
            if (s == null) return null;
            // Picks the frame with the smallest width difference. For frames of 16, 32 and 48 with
            // side 20, the differences are 4, 12 and 28, so the 16 frame is returned. Ties keep
            // the decoder's order, because OrderBy is stable.
            return System.Windows.Media.Imaging.BitmapDecoder.Create(s,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad)
                .Frames.OrderBy(f => Math.Abs(f.PixelWidth - side)).First();
        }
    }

    /// <summary>Checks on the app's menus: the six menus and their rows as on the
    /// Mac, the menu bar shown and hidden by Alt, and the View menu's shortcuts
    /// and labels.</summary>
    static class MenuChecks
    {
        /// <summary>
        /// Cuts " [keys]" off a title unless it starts with TormeTec or View, or contains Open
        /// Image. So "Capture &gt; Recent [x]" becomes "Capture &gt; Recent", while "View &gt;
        /// Actual Size (100%) [Ctrl+0]" is kept whole.
        /// </summary>
        static string Bare(string t)
            => t.Contains(" [", StringComparison.Ordinal) && !t.StartsWith("TormeTec", StringComparison.Ordinal)
                && !t.StartsWith("View", StringComparison.Ordinal) && !t.Contains("Open Image", StringComparison.Ordinal)
                ? t[..t.IndexOf(" [", StringComparison.Ordinal)] : t;

        /// <summary>
        /// Written the way Bare leaves the titles, so only the TormeTec, View and Open Image rows
        /// keep their brackets. Only membership is tested, so extra rows in the menus do not fail
        /// the check.
        /// </summary>
        static readonly string[] Expected =
        {
            "TormeTec > About TormeTec™", "TormeTec > Visit TormeTec.app",
            "TormeTec > Report a Problem…", "TormeTec > Send Feedback…",
            "TormeTec > Settings… [Ctrl+,]", "TormeTec > Minimize",
            "TormeTec > Show Tour", "TormeTec > Restart TormeTec™",
            "TormeTec > Quit TormeTec™ [Ctrl+Q]",
            "Capture > Mark Up a Screenshot", "Capture > Add Screenshot to Canvas",
            "Capture > Capture Full Screen", "Capture > Capture Last Area Again",
            "Capture > Send to Claude", "Capture > Reopen Last Capture",
            "Capture > Mark Up Clipboard Image", "Capture > Open Image… [Ctrl+O]",
            "Capture > Recent", "Capture > Recent > Pause History", "Capture > Recent > Clear History…",
            "Settings > Shortcuts", "Settings > Canvas", "Settings > General", "Settings > Privacy",
            "Settings > Updates", "Settings > Contact", "Settings > Legal", "Settings > About",
            "Settings > Open After Capture",
            "Hotkeys > Change Hotkey…",
            "View > Make Everything Larger [Ctrl++]", "View > Make Everything Smaller [Ctrl+−]",
            "View > Actual Size (100%) [Ctrl+0]", "View > Hide Sidebar [Ctrl+Shift+S]",
            "View > Show Project Names [Ctrl+Shift+P]",
            "Help > Onboarding…", "Help > What's New…",
            "Help > Report a Problem…", "Help > Contact…",
        };

        /// <summary>
        /// Reads an entry by position, so the indices 4 and 5 used below depend on the order of
        /// ViewMenu's entries.
        /// </summary>
        static string ShellLabel(CanvasWindow w, int i) => AppMenus.ViewMenu(w)[i].Title;

        public static void Run(Action<string, Func<bool>> check)
        {
            // The window used by every check below; it is closed at the end of Run.
            var w = ShellChecks2.Shot(7);
            var titles = AppMenus.TitlesForTest(w);
            // A set, so duplicate titles collapse and each lookup is a single membership test.
            var bare = titles.Select(Bare).ToHashSet();
            var missing = Expected.Where(e => !bare.Contains(e)).ToList();
            // The message names the missing rows, so a failure shows which ones they are.
            check($"menus: the Mac's six menus are all here, with Windows' keys (missing: {string.Join("; ", missing)})", () => missing.Count == 0);
            check("menus: the six in the Mac's order", () =>
                AppMenus.Menus.Select(m => m.Item1).SequenceEqual(new[] { "TormeTec", "Capture", "Settings", "Hotkeys", "View", "Help" }));
            // Six distinct access letters among the menus means no two menus share an Alt letter.
            check("menus: each opens by its own Alt letter", () =>
                AppMenus.Menus.Select(m => m.Item2).Distinct().Count() == 6);
            // The last TormeTec row must be disabled and read exactly as DevBuild.Line() returns
            // it.
            var foot = AppMenus.TormeTecMenu(w).Last();
            check($"menus: the TormeTec menu ends with the version line, greyed (\"{foot.Title}\")",
                () => !foot.Enabled && foot.Title == DevBuild.Line());
            // Hide Others and Show All are macOS's own rows.
            check("menus: Hide Others and Show All (Mac only) are not on Windows",
                () => !titles.Any(t => t.Contains("Hide Others") || t.Contains("Show All")));
            // Passes outright when the app does not update itself. Otherwise a row with that title
            // must carry a tick matching Prefs.BetaUpdates.
            check("menus: Get Early Beta Releases has its tick when self-updating",
                () => !Updates.SelfUpdates || AppMenus.TormeTecMenu(w).Any(
                    e => e.Title == "Get Early Beta Releases" && e.Checked == Prefs.BetaUpdates));
            // Every recordable hotkey has its row in the Hotkeys menu.
            check("menus: every capture in the Hotkeys menu",
                () => HotKeys.Recordable.All(
                    a => titles.Any(t => t.StartsWith("Hotkeys > " + HotKeys.Title(a) + ":", StringComparison.Ordinal))));
            // The menu rows carry no tooltips: a hover popup covered Make Everything
            // Smaller. A new popup anywhere in a menu's tree fails the check.
            check("menus: no menu item has a tooltip (the Mac's have none; one covered Make Everything Smaller)",
                () => AppMenus.Menus.All(m => AllItems(AppMenus.Menu(m.Item3(w))).All(i => i.ToolTip == null)));
            // No canvas window: the View menu is greyed.
            check("menus: no canvas window: the View menu is greyed",
                () => AppMenus.ViewMenu(null).Where(e => !e.Line).All(e => !e.Enabled));
            // Pictures of each menu beside the projects folder, and of the tray's
            // menu, light and dark, drawn from this very process.
            string projects = Recents.FolderOverride;
            // Pictures are only saved when a projects folder override is set; they go into that
            // folder's parent directory.
            if (projects != null && Path.GetDirectoryName(projects) is { } viewing)
            {
                foreach (var m in AppMenus.Menus)
                    ProjectChecks.SavePicture(AppMenus.Menu(m.Item3(w)), double.NaN, double.NaN,
                        viewing, $"menu-{m.Item1.ToLowerInvariant()}.png");
            }
            // The tray menu is built twice, light and then dark, each time into a new strip.
            if (System.Windows.Application.Current is App galleryApp)
                foreach (bool dark in new[] { false, true })
                {
                    var strip = new System.Windows.Forms.ContextMenuStrip();
                    galleryApp.BuildTrayMenu(strip, dark);
                    PopupPictures.Save(strip, dark ? "tray-menu-dark.png" : "tray-menu-light.png");
                }

            // The menu bar is Alt's, hidden at first.
            check("menu bar: hidden at first, at the top of the window",
                () => w.MenuBarForTest.Visibility == System.Windows.Visibility.Collapsed
                    && w.Content is System.Windows.Controls.DockPanel p && p.Children.IndexOf(w.MenuBarForTest) == 0);
            // Each tap's result is stored in a local before the next tap changes the bar.
            w.MenuKeyForTest('\0', true);
            bool shown = w.MenuBarForTest.Visibility == System.Windows.Visibility.Visible;
            w.MenuKeyForTest('\0', true);
            check("menu bar: Alt tapped shows it, tapped again hides it",
                () => shown && w.MenuBarForTest.Visibility == System.Windows.Visibility.Collapsed);
            // The false argument stands for an Alt release that follows other input; the bar must
            // stay hidden.
            w.MenuKeyForTest('\0', false);
            check("menu bar: Alt let go after a drag (redaction) does not show it",
                () => w.MenuBarForTest.Visibility == System.Windows.Visibility.Collapsed);
            w.ShowMenuBar(false);
            // Index 4 is View in the Menus order checked above, and opening it must also bring the
            // bar into view.
            w.OpenMenu(4);
            var view = w.OpenMenuForTest;
            check($"menu bar: View opens under its name with its five items ({view?.Items.OfType<System.Windows.Controls.MenuItem>().Count()})",
                () => view != null && view.Items.OfType<System.Windows.Controls.MenuItem>().Count() == 5
                    && w.MenuBarForTest.Visibility == System.Windows.Visibility.Visible);
            w.ShowMenuBar(false);
            check("menu bar: put away closes its menu",
                () => w.OpenMenuForTest == null && w.MenuBarForTest.Visibility == System.Windows.Visibility.Collapsed);
            // The scale is kept before the menu row runs, so the check compares before and after.
            double before = w.WindowScale;
            AppMenus.ViewMenu(w).First(e => e.Title == "Make Everything Larger").Run();
            check($"menus: View > Make Everything Larger acts on the window ({UIScale.Percent(before)} → {UIScale.Percent(w.WindowScale)})",
                () => w.WindowScale > before);
            // Each key is then tried from 100%.
            w.ScaleWindow(1);
            double a = w.WindowScale;
            bool larger = w.PressForTest(System.Windows.Input.Key.OemPlus, true, false, false) && w.WindowScale > a;
            double b = w.WindowScale;
            bool smaller = w.PressForTest(System.Windows.Input.Key.OemMinus, true, false, false) && w.WindowScale < b;
            // The scale is raised again so that Ctrl+0 has a change to undo; from 100% the
            // equality test would pass without doing anything.
            w.PressForTest(System.Windows.Input.Key.OemPlus, true, false, false);
            bool actual = w.PressForTest(System.Windows.Input.Key.D0, true, false, false) && w.WindowScale == 1;
            check("menus: View's Ctrl + makes the window larger, Ctrl+− smaller, Ctrl+0 back to 100 %",
                () => larger && smaller && actual);
            // Pairs the sidebar state with its label. The key is pressed twice, so the window ends
            // as it began, and the check needs both labels to match their states.
            var side0 = (w.SidebarShown, ShellLabel(w, 4));
            w.PressLookForTest(System.Windows.Input.Key.S, true, true);
            var side1 = (w.SidebarShown, ShellLabel(w, 4));
            w.PressLookForTest(System.Windows.Input.Key.S, true, true);
            check($"menus: Ctrl+Shift+S folds the sidebar and back, the label following ({side0} → {side1})",
                () => side0.Item1 != side1.Item1
                    && side0.Item2 == (side0.Item1 ? "Hide Sidebar" : "Show Sidebar")
                    && side1.Item2 == (side1.Item1 ? "Hide Sidebar" : "Show Sidebar")
                    && w.SidebarShown == side0.Item1);
            // Same two-press pattern for the project names, restoring Projects.Expanded.
            var names0 = (w.Projects.Expanded, ShellLabel(w, 5));
            w.PressLookForTest(System.Windows.Input.Key.P, true, true);
            var names1 = (w.Projects.Expanded, ShellLabel(w, 5));
            w.PressLookForTest(System.Windows.Input.Key.P, true, true);
            check($"menus: Ctrl+Shift+P shows or hides the project names, the label following ({names0} → {names1})",
                () => names0.Item1 != names1.Item1
                    && names0.Item2 == (names0.Item1 ? "Hide Project Names" : "Show Project Names")
                    && names1.Item2 == (names1.Item1 ? "Hide Project Names" : "Show Project Names")
                    && w.Projects.Expanded == names0.Item1);
            // Compact turns "+" separators into spaces but keeps a "+" key. For example, "Ctrl++"
            // becomes "Ctrl +", and null becomes an empty string.
            check($"menus: keys shown as Windows names with spaces ({AppMenus.Compact("Ctrl+Shift+S")} · {AppMenus.Compact("Ctrl++")} · {AppMenus.Compact("Ctrl+−")})",
                () => AppMenus.Compact("Ctrl+Shift+S") == "Ctrl Shift S"
                    && AppMenus.Compact("Ctrl++") == "Ctrl +" && AppMenus.Compact("Ctrl+−") == "Ctrl −"
                    && AppMenus.Compact(null) == "" && AppMenus.ViewMenu(w)[0].Keys == "Ctrl++");
            w.ScaleWindow(1);
            // Tries Ctrl with the main-row plus key, the same key with Shift, and the number pad's
            // plus. Each try starts from 100% and is reset after, and each must both report
            // handled and grow the scale.
            bool plusKeys = new[] { (System.Windows.Input.Key.OemPlus, false), (System.Windows.Input.Key.OemPlus, true), (System.Windows.Input.Key.Add, false) }
                .All(k => { double q = w.WindowScale; bool p = w.PressForTest(k.Item1, true, k.Item2, false); bool grew = w.WindowScale > q; w.ScaleWindow(1); return p && grew; });
            check("menus: Make Everything Larger works with Ctrl+=, Ctrl+Shift+= (Ctrl and +) and the number pad's +", () => plusKeys);
            // The scale preference is set back to 100% before the window is closed.
            Prefs.UIScale = 1;
            w.Close();
        }

        /// <summary>A menu title without its bracketed shortcut, except on the
        /// rows that keep it.</summary>
        internal static string StripKeys(string t)
            => t.Contains(" [", StringComparison.Ordinal) && !t.StartsWith("TormeTec", StringComparison.Ordinal)
                && !t.StartsWith("View", StringComparison.Ordinal) && !t.Contains("Open Image", StringComparison.Ordinal)
                ? t[..t.IndexOf(" [", StringComparison.Ordinal)] : t;

        /// <summary>
        /// Walks depth-first, each item before its children. Entries that are not MenuItem are
        /// skipped, along with anything beneath them.
        /// </summary>
        internal static IEnumerable<System.Windows.Controls.MenuItem> AllItems(System.Windows.Controls.ItemsControl m)
            => m.Items.OfType<System.Windows.Controls.MenuItem>().SelectMany(i => new[] { i }.Concat(AllItems(i)));
    }
}
