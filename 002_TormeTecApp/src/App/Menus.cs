/*
 * Describes the app's menus as lists of Entry records and turns them into WPF menus. Menus lists
 * the headings in order, each with a builder that takes the canvas window, which may be null.
 * Every access to Menus and every builder call makes a new list, so titles, checkmarks and enabled
 * states reflect prefs and the window as they are at that moment. Rows converts entries into
 * MenuItems and Separators, building submenus only when they open and queuing each action on the
 * dispatcher. Menu wraps those rows in a context menu, IconMenu reuses the headings as submenus,
 * and TitlesForTest walks every heading into flat text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TormeTec.App;

// The app's menus as data: each heading's entries, and how they become native menus.
internal static class AppMenus
{
    // The application submenu title and the About page request.
    public const string AboutTitle = "About TormeTec™";

    // Quit's gesture text.
    public const string QuitKeys = "Ctrl+Q";

    // The heading menus in order: title, access key, and the builder of each one's entries.
    internal static List<(string, char, Func<TormeTec.App.Canvas.CanvasWindow, List<Entry>>)> Menus => [
        ("TormeTec", 'B', TormeTecMenu),
        ("Capture", 'C', _ => CaptureMenu()),
        ("Settings", 'S', _ => SettingsMenu()),
        ("Hotkeys", 'K', _ => HotkeysMenu()),
        ("View", 'V', ViewMenu),
        ("Help", 'H', _ => HelpMenu()),
    ];

    // The application menu: about, links, settings, updates, window and quit.
    internal static List<Entry> TormeTecMenu(TormeTec.App.Canvas.CanvasWindow? window)
    {
        var menu = new List<Entry>();
        // The About entry opens the About section of the settings window rather than a separate
        // window.
        menu.Add(new(AboutTitle, Run: () => SettingsWindow.ShowSection("About")));
        menu.Add(new("Visit TormeTec.app", Tip: "Opens tormetec.app in your browser.", Run: () => App.OpenLink("https://tormetec.app/")));
        menu.Add(new("Report a Problem…", Tip: "Tell the developer what went wrong. A short technical report goes with it; you can read it first.", Run: ReportWindow.ShowFeedback));
        menu.Add(new("Send Feedback…", Tip: "Opens TormeTec Feedback. Take a screenshot there to send us an idea or a bug. Only you and the team see it.", Run: App.OpenFeedbackAsked));
        menu.Add(Entry.Separator);
        menu.Add(new("Settings…", Keys: "Ctrl+,", Run: SettingsWindow.ShowOnce));
        // rest is the same list as menu, not a copy, so entries added through either name end up
        // in one list in order.
        var rest = menu;
        // The plans entry appears only while Planning.Visible is true when this menu is built.
        if (TormeTec.App.Plans.Planning.Visible)
        {
            rest.Add(new(TormeTec.App.Plans.Planning.MenuTitle, Tip: "Opens the plans over the window: your plan, your cloud room and what more room costs.", Run: () => TormeTec.App.Plans.Planning.OpenPage()));
        }
        // The trash count is read once, when the menu is built; with no window the entry is
        // disabled and its action does nothing because of the null-conditional call.
        rest.Add(new("Empty Trash…", Tip: "Deletes every shot in TormeTec’s Trash for good, after asking.", Run: () => window?.AskEmptyTrash(), Enabled: window is not null && TormeTec.App.History.Recents.TrashItems().Count > 0));
        // Update checking is offered only when the app updates itself.
        if (Updates.SelfUpdates)
        {
            rest.Add(new("Check for Updates…", Run: App.CheckForUpdatesAsked));
        }
        // This entry appears only in builds where DevBuild.Info is set.
        if (DevBuild.Info is not null) rest.Add(new("Check for Newest Build…", Tip: "Compares this development build with the newest code on origin/windows, as the Mac last saw it; scripts/windows/vm.sh builds the newest.", Run: DevBuildCard.ShowOnce));
        rest.Add(Entry.Separator);
        // Minimize is disabled without a window, and its action checks for null again before
        // changing the window state.
        rest.Add(new("Minimize", Tip: "Puts this window down to the taskbar.", Run: () => { if (window is not null) window.WindowState = System.Windows.WindowState.Minimized; }, Enabled: window is not null));
        rest.Add(Entry.Separator);
        // The checkmark copies Prefs.BetaUpdates at build time; ToggleBeta changes it, and the
        // next build of the menu shows the new state.
        if (Updates.SelfUpdates) rest.Add(new("Get Early Beta Releases", Tip: "On: TormeTec™ updates itself to each new build as soon as it is made, ahead of the official release. Off: official releases only.", Checked: Prefs.BetaUpdates, Run: App.ToggleBeta));
        rest.Add(new("Show Tour", Tip: "Shows round the canvas again: the rail, the search, projects and where things are.", Run: App.ShowTourAsked));
        rest.Add(new("Restart TormeTec™", Tip: "Quits TormeTec™ and opens it again. An open canvas is saved and comes back.", Run: App.RestartAsked));
        rest.Add(new("Quit TormeTec™", Keys: QuitKeys, Run: App.QuitAsked));
        rest.Add(Entry.Separator);
        // The last row is a disabled, unclickable line of build text from DevBuild.Line.
        rest.Add(new(DevBuild.Line(), Enabled: false));
        return rest;
    }

    // The Capture heading menu: every capture, then reopening and history.
    internal static List<Entry> CaptureMenu()
    {
        // Builds each capture row from one action: the shortcut text comes from KeysFor, the
        // tooltip from HotKeys.Detail, and a click runs the action through App.RunFromMenu.
        Entry Capture(string title, TormeTec.App.Capture.HotKeys.Action action) => new(title, Keys: KeysFor(action), Tip: TormeTec.App.Capture.HotKeys.Detail(action), Run: () => App.RunFromMenu(action));
        // Recent receives the RecentMenu method itself as Children, so history is read each time
        // that submenu opens, not when the Capture menu is built.
        return [
            Capture("Mark Up a Screenshot", TormeTec.App.Capture.HotKeys.Action.AreaToCanvas),
            Capture("Add Screenshot to Canvas", TormeTec.App.Capture.HotKeys.Action.AddToCanvas),
            Capture("Capture Full Screen", TormeTec.App.Capture.HotKeys.Action.FullScreenToCanvas),
            Capture("Capture Last Area Again", TormeTec.App.Capture.HotKeys.Action.RepeatLastArea),
            Capture("Screenshot to Clipboard", TormeTec.App.Capture.HotKeys.Action.AreaToClipboard),
            Capture("Send to Claude", TormeTec.App.Capture.HotKeys.Action.AreaToClaude),
            Entry.Separator,
            Capture("Reopen Last Capture", TormeTec.App.Capture.HotKeys.Action.ReopenLast),
            Capture("Mark Up Clipboard Image", TormeTec.App.Capture.HotKeys.Action.MarkUpClipboard),
            new("Open Image…", Keys: "Ctrl+O", Run: TormeTec.App.Capture.Importer.ChooseAndOpen),
            Entry.Separator,
            new("Recent", Children: RecentMenu),
        ];
    }

    // The Recent submenu: one row per capture in history, then the history controls.
    internal static List<Entry> RecentMenu()
    {
        // Each row is a tuple of id, title and a third value that is not used here.
        var rows = App.RecentRows();
        var menu = new List<Entry>();
        // With no history, a single disabled row explains why, and its wording depends on whether
        // history is paused.
        if (rows.Count == 0) menu.Add(new(Prefs.HistoryPaused ? "History is paused" : "No captures yet", Enabled: false));
        // Each iteration has its own id, so each row's lambda opens the capture it was built for.
        foreach (var (id, title, _) in rows)
            menu.Add(new(title, Run: () => App.OpenRecent(id)));
        menu.Add(Entry.Separator);
        menu.Add(new("Pause History", Checked: Prefs.HistoryPaused, Run: App.TogglePause));
        // Clear History is disabled when there are no rows.
        menu.Add(new("Clear History…", Run: App.ClearHistory, Enabled: rows.Count > 0));
        // The folder is created first, so there is something to open even before any capture has
        // been saved.
        menu.Add(new("Show in File Explorer", Run: () => { Directory.CreateDirectory(TormeTec.App.History.Recents.Folder); App.OpenLink(TormeTec.App.History.Recents.Folder); }));
        return menu;
    }

    // Settings: each section the window has, then Open After Capture.
    internal static List<Entry> SettingsMenu()
    {
        // Keeps SettingsWindow.Order's sequence but drops names that HasSection rejects; each
        // entry's lambda captures its own section name.
        var menu = SettingsWindow.Order
            .Where(SettingsWindow.HasSection)
            .Select(s => new Entry(s, Run: () => SettingsWindow.ShowSection(s)))
            .ToList();
        menu.Add(Entry.Separator);
        // The checkmark is OpenAfter as read now, and the action flips whatever value OpenAfter
        // holds when clicked.
        menu.Add(new("Open After Capture", Tip: "Off: screenshots save to TormeTec™ and the clipboard, and you stay where you are.", Checked: TormeTec.App.Capture.CaptureSession.OpenAfter, Run: () => TormeTec.App.Capture.CaptureSession.OpenAfter = !TormeTec.App.Capture.CaptureSession.OpenAfter));
        return menu;
    }

    // Hotkeys: a way to change them, the count that did not land, then the
    // recordable list. Each row carries what it is used for, straight
    // from Detail: a name and a combination are not an explanation.
    internal static List<Entry> HotkeysMenu()
    {
        // Passing null asks for the shortcut settings without naming an action, unlike the
        // per-action rows below, which pass their action.
        var menu = new List<Entry> { new("Change Hotkey…", Tip: "Opens Settings, where you set the shortcut for each kind of capture.", Run: () => SettingsWindow.ShowShortcut(null)) };
        // Counts only actions that have keys assigned but do not work; unassigned actions are not
        // problems. For example, three assigned actions with one not answering gives 1.
        var problems = TormeTec.App.Capture.HotKeys.Recordable.Count(
            a => TormeTec.App.Capture.HotKeys.Keys(a).HasValue && !Working(a));
        // The problem row appears only when the count is above zero, and its title comes from
        // ShortcutProblemTitle.
        if (problems > 0) menu.Add(new(App.ShortcutProblemTitle(problems), Run: () => SettingsWindow.ShowShortcut(null)));
        menu.Add(Entry.Separator);
        // Each row's text is built from the title, the key label (null when unassigned) and
        // whether the shortcut works; clicking a row opens the settings for that one action.
        foreach (var action in TormeTec.App.Capture.HotKeys.Recordable)
            menu.Add(new(App.HotkeyLine(TormeTec.App.Capture.HotKeys.Title(action), TormeTec.App.Capture.HotKeys.Keys(action)?.Label, Working(action)), Tip: TormeTec.App.Capture.HotKeys.Detail(action), Run: () => SettingsWindow.ShowShortcut(action)));
        return menu;
    }

    // View: the window's scale, then the sidebar and the project names.
    internal static List<Entry> ViewMenu(TormeTec.App.Canvas.CanvasWindow? window)
    {
        var w = window;
        // Every entry below is disabled without a window. Each w! sits after here && so it is
        // never evaluated on null. Without a window, the titles fall back to "Hide Sidebar" and
        // "Show Project Names".
        bool here = w is not null;
        // Larger is enabled only while the scale is below UIScale.Largest and Smaller only while
        // it is above UIScale.Smallest; Actual Size sets the scale to exactly 1.0. Project names
        // can be toggled only while the projects strip is Visible.
        return
        [
            new("Make Everything Larger", Keys: "Ctrl++", Tip: "The whole canvas window, rail, sidebar and bar, a step larger.", Run: () => w?.ScaleStep(true), Enabled: here && w!.WindowScale < TormeTec.Core.UIScale.Largest),
            new("Make Everything Smaller", Keys: "Ctrl+−", Tip: "The whole canvas window a step smaller, to fit more on a small screen.", Run: () => w?.ScaleStep(false), Enabled: here && w!.WindowScale > TormeTec.Core.UIScale.Smallest),
            new("Actual Size (100%)", Keys: "Ctrl+0", Tip: "The whole canvas window back to its normal size.", Run: () => w?.ScaleWindow(1.0), Enabled: here),
            Entry.Separator,
            new(here && !w!.SidebarShown ? "Show Sidebar" : "Hide Sidebar", Keys: "Ctrl+Shift+S", Tip: "Folds the sidebar on the right of the canvas away, or brings it back.", Run: () => w?.ToggleSidebar(), Enabled: here),
            new(here && w!.Projects.Expanded ? "Hide Project Names" : "Show Project Names", Keys: "Ctrl+Shift+P", Tip: "Opens the projects down the left out to show each one's whole name, or closes them to tiles.", Run: () => w?.Projects.Toggle(), Enabled: here && w!.Projects.Visibility == Visibility.Visible),
        ];
    }

    /// <summary>
    /// Help: onboarding and the tours, release notes, then reporting, diagnostics and contact.
    /// </summary>
    internal static List<Entry> HelpMenu()
    {
        var menu = new List<Entry>
        {
            new("Onboarding…", Run: WelcomeWindow.ShowOnce),
            new("Show Tour", Tip: "A hands-on tour: try every tool in the bar on a practice shot, then the sidebars and the rail.", Run: App.ShowTourAsked),
        };
        // Resume Tour is enabled only when a step is stored, meaning TourResumeAt is not empty.
        menu.Add(new("Resume Tour", Tip: "Picks the tour up at the step where you left it.", Run: App.ResumeTourAsked, Enabled: Prefs.TourResumeAt.Length > 0));
        menu.Add(new("What's New…", Run: () => App.OpenLink("https://tormetec.app/releases/")));
        menu.Add(Entry.Separator);
        menu.Add(new("Report a Problem…", Run: ReportWindow.ShowFeedback));
        menu.Add(new("Send Diagnostics for Send to Claude", Tip: "Sends a short technical report on how TormeTec sees the Claude app on this PC, to fix Send to Claude and Immediate submit.", Run: TormeTec.App.Capture.ClaudeDiagnostics.SendNow));
        menu.Add(new("Contact…", Tip: "A question, an idea, something broken? Write to us.", Run: () => SettingsWindow.ShowSection("Contact")));
        // contact is the same list as menu.
        var contact = menu;
        // The Butter entry appears only when Butter.Enabled is true, and it tells Open that it
        // came from the menu.
        if (Butter.Enabled) contact.Add(new("Buy Us Butter…", Run: () => Butter.Open("menu")));
        return contact;
    }

    /// <summary>
    /// With Prefs.PrintScreen on, AreaToCanvas shows "Print Screen" instead of its recorded keys;
    /// any other action shows its key label, or null when it has none.
    /// </summary>
    private static string? KeysFor(TormeTec.App.Capture.HotKeys.Action a) =>
        a == TormeTec.App.Capture.HotKeys.Action.AreaToCanvas && Prefs.PrintScreen
            ? "Print Screen"
            : TormeTec.App.Capture.HotKeys.Keys(a)?.Label;

    // Whether a shortcut is actually answering, as the machine sees it.
    private static bool Working(TormeTec.App.Capture.HotKeys.Action a) => App.ShortcutWorks(a);

    // Build native menu rows from entries. The menu is real, so keyboard navigation comes free,
    // and a submenu is only expanded while its menu is open.
    internal static List<object> Rows(IEnumerable<Entry> entries)
    {
        var rows = new List<object>();
        foreach (var e in entries)
        {
            // A separator entry becomes a WPF Separator, and none of its other fields are read.
            if (e.Line) { rows.Add(new Separator()); continue; }
            // Checked null shows as unchecked and Bold shows as SemiBold. InputGestureText is
            // display text only and does not bind a key.
            MenuItem item = new() { Header = e.Title, InputGestureText = Compact(e.Keys), IsEnabled = e.Enabled, IsChecked = e.Checked ?? false, FontWeight = e.Bold ? FontWeights.SemiBold : FontWeights.Normal };
            // Screen readers get the title as the item's name.
            AutomationProperties.SetName(item, e.Title);
            // The tip becomes the item's automation help text.
            if (e.Tip is not null) AutomationProperties.SetHelpText(item, e.Tip);
            var children = e.Children;
            if (children is not null)
            {
                // A placeholder child makes WPF treat the item as a submenu, with an arrow and a
                // SubmenuOpened event; without it the item would be a plain leaf.
                item.Items.Add(new MenuItem { Header = "…" });
                item.SubmenuOpened += (_, a) =>
                {
                    // Only this item stands for the submenu being asked about; its
                    // children's own opens belong to those children.
                    if (!Equals(a.OriginalSource, item)) return;
                    // Each open clears the placeholder or the previous rows and rebuilds them from
                    // children(), recursing through Rows so nested submenus are deferred the same
                    // way.
                    item.Items.Clear();
                    foreach (var row in Rows(children()))
                    { item.Items.Add(row); TormeTec.App.Canvas.StripMenu.DressItem(row); }
                };
            }
            else if (e.Run is { } run)
            {
                // Copies the title so the click handler can log which entry was chosen.
                var title = e.Title;
                item.Click += (_, _) =>
                {
                    AppLog.Write($"menu: {title}");
                    // The action is queued at Background priority rather than run inside Click. If
                    // there is no current Application, nothing runs. Items with Children never get
                    // this handler, even when Run is set.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, run);
                };
            }
            rows.Add(item);
        }
        return rows;
    }

    // Writes a gesture such as "Ctrl+Shift+S" as its keys separated by spaces;
    // a '+' at the start of what is left counts as a key of its own.
    internal static string Compact(string? keys)
    {
        // Null or empty input gives an empty string, so the item shows no shortcut.
        if (string.IsNullOrEmpty(keys)) return "";
        var parts = new List<string>();
        var rest = keys;
        while (rest.Length > 0)
        {
            // The search starts at index 1, so a leading '+' belongs to the key. For example,
            // "Ctrl++" splits into "Ctrl" and "+", giving "Ctrl +", and "Ctrl+Shift+S" gives "Ctrl
            // Shift S".
            var plus = rest.IndexOf('+', 1);
            if (plus < 0) { parts.Add(rest); break; }
            parts.Add(rest[..plus]);
            rest = rest[(plus + 1)..];
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Builds a context menu from the same rows as the menu bar, then returns it after
    /// StripMenu.Dress.
    /// </summary>
    internal static ContextMenu Menu(IEnumerable<Entry> entries)
    {
        var menu = new ContextMenu();
        foreach (var row in Rows(entries)) menu.Items.Add(row);
        return TormeTec.App.Canvas.StripMenu.Dress(menu);
    }

    // The icon's click menu: every heading after the first as a submenu,
    // then the application menu's own entries.
    internal static List<Entry> IconMenu(TormeTec.App.Canvas.CanvasWindow? window)
    {
        var menus = new List<Entry>();
        // Skip(1) leaves out the first heading, whose entries are added flat below instead. Each
        // submenu's lambda captures window and builds its list only when opened.
        foreach (var (title, _, items) in Menus.Skip(1))
            menus.Add(new(title, Children: () => items(window)));
        menus.Add(Entry.Separator);
        menus.AddRange(TormeTecMenu(window));
        return menus;
    }

    // Every entry of every heading, flattened with its path and keys, for tests.
    internal static List<string> TitlesForTest(TormeTec.App.Canvas.CanvasWindow? window)
    {
        var all = new List<string>();
        // Walk skips separators, records each entry with its path and raw Keys, and calls
        // children() straight away so every submenu builder runs. Example lines: "Capture > Recent
        // > Pause History" and "View > Make Everything Larger [Ctrl++]".
        void Walk(string at, IEnumerable<Entry> entries)
        {
            foreach (var e in entries.Where(i => !i.Line))
            {
                all.Add($"{at} > {e.Title}" + (e.Keys is null ? "" : $" [{e.Keys}]"));
                if (e.Children is { } kids) Walk($"{at} > {e.Title}", kids());
            }
        }
        // Starts each walk at a heading's title, using the same window for every builder.
        foreach (var (title, _, items) in Menus) Walk(title, items(window));
        return all;
    }

    // One entry of any menu system: its title, optional shortcut, tooltip,
    // action, state, submenu. A Line entry is the separator between groups.
    internal sealed record Entry(
        string Title,
        string? Keys = null,
        string? Tip = null,
        Action? Run = null,
        bool? Checked = null,
        bool Enabled = true,
        Func<List<Entry>>? Children = null,
        bool Line = false,
        bool Bold = false)
    { public static readonly Entry Separator = new("", Line: true); }
}
