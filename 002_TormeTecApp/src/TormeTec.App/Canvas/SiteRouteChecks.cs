/*
 * Drives site routing and the Feedback offer end to end on the UI thread. Each scenario records a
 * capture with a made-up ShotSource, pumps the dispatcher until SiteRouting has decided, drives
 * the open SiteRouteCard with simulated keys, and reports through the caller's check callback. Run
 * snapshots the global state the scenarios change (shelf store, storage overrides, rules,
 * addresses, strip order, the routing clock), points storage at a folder under the given one, and
 * puts that state back in finally. The routing clock reads a captured local, so scenarios step
 * past SiteRoute.Memory instead of waiting. FeedbackCard repeats the pattern for screenshots of
 * the app itself, signed in through ProjectsStandIn as a sender and then as the team.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Projects;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Shell;
using TormeTec.App.Sync;
using TormeTec.Core;
using static TormeTec.Core.Shelves;
using static TormeTec.Core.SiteRoute;
using Key = System.Windows.Input.Key;

namespace TormeTec.App.Canvas;

// Self-checks for filing a shot by the site it came from (the card, Undo, rules, the project menu)
// and for offering the app's own screenshots to Feedback.
internal static class SiteRouteChecks
{
    /// <summary>
    /// Carries what the follow scenarios need: the canvas shot's Guid, its shelf name as
    /// Markup.Uuid gives it, the canvas's history entry, and a second window's entry that is opened
    /// to put a different shot in front.
    /// </summary>
    private record Followed(Guid Shot, string Name, string Entry, string OtherEntry);

    private const string Site = "tormetec-route-check.com";

    // Pumps the dispatcher until done is true or the seconds pass; returns done's final answer.
    private static bool Until(Func<bool> done, double seconds)
    {
        // When the condition already holds, no nested frame or timer is built.
        if (done()) return true;
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The frame is a nested message loop that keeps running, with queued routing and card work
        // processed inside it, until the timer clears Continue.
        var frame = new System.Windows.Threading.DispatcherFrame();
        // Polls every 20 ms at Background priority, below input and render work, and ends the
        // frame once the condition holds or the deadline passes.
        var timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(20),
            System.Windows.Threading.DispatcherPriority.Background, (_, _) => { if (done() || DateTime.UtcNow > deadline) frame.Continue = false; },
            System.Windows.Threading.Dispatcher.CurrentDispatcher);
        timer.Start();
        // PushFrame returns only after the timer sets frame.Continue to false.
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        timer.Stop();
        // The condition is read once more after the frame, so a condition that turns true on the
        // last tick still counts.
        return done();
    }

    /// <summary>
    /// The condition never holds, so Settle always pumps for the full time. It is used where a
    /// check expects something not to happen, such as a second card appearing.
    /// </summary>
    private static void Settle(double seconds) => Until(() => false, seconds);

    /// <summary>
    /// Makes a new canvas over a frozen 1200×800 demo screen with the selection 200,150 to
    /// 1000,650, which gives an 800×500 shot, shown in a 1400×900 visible area. FollowShots calls
    /// it again to get a second window whose history entry must differ from the first.
    /// </summary>
    private static CanvasWindow Window()
    {
        var (m, back) = CaptureSession.Document(new FrozenScreen(new Native.Win32.RECT { Left = 0, Top = 0, Right = 1200, Bottom = 800 },
            1, DemoImage.Make(1200, 800, 21), "route"), new SkiaSharp.SKRectI(200, 150, 1000, 650));
        return new CanvasWindow(new CanvasController(m, back) { Visible = new Rct(0, 0, 1400, 900) }, m.Shots[0].Rect, 1, null);
    }

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Everything captured here is assigned back in finally, whether the checks pass, fail or
        // throw one of the caught exceptions.
        string folderBefore = Recents.FolderOverride, profileBefore = Recents.ProfileOverride;
        ShelfStore.Snapshot before = ShelfStore.Take();
        string currentBefore = ShelfStore.Current;
        ShelfStore.View viewBefore = ShelfStore.Showing;
        Dictionary<string, string> aliasesBefore = ProjectAddresses.All;
        List<string> rulesBefore = SiteRouting.RuleLines, orderBefore = ProjectStrip.Order;
        Func<DateTime> clockBefore = SiteRouting.Now;
        CanvasWindow? window = null;
        bool pausedBefore = Prefs.HistoryPaused;
        try
        {
            // Sets the folder override first, because Recents.Root is read after it. Whatever an
            // earlier run left under that root is then deleted, so projects, rules and history
            // start empty.
            Recents.FolderOverride = Path.Combine(folder, "site-route");
            Recents.ProfileOverride = null;
            if (Directory.Exists(Recents.Root)) Directory.Delete(Recents.Root, true);
            // History is unpaused for the run. The follow checks need the canvas shots kept in
            // history.
            Prefs.HistoryPaused = false;
            // Restarts sync after the folder change. The first checks then expect the client not
            // to be signed in.
            Syncing.Restart();
            window = Window();
            // Routing is pointed at this canvas and starts with no remembered decisions before any
            // shot is recorded.
            SiteRouting.CanvasForChecks = window;
            SiteRouting.ResetForChecks();
            // The routing clock returns this local. Checks receives a getter and a setter for the
            // same captured variable, so moving it forward by Memory plus a minute takes effect at
            // once.
            DateTime clock = DateTime.UtcNow;
            SiteRouting.Now = () => clock;
            Checks(check, folder, window, () => clock, c => clock = c);
        }
        // A check that throws is reported as a failure, never the run dying with the records below unwritten.
        catch (Exception e) when (e is IOException or InvalidOperationException or NullReferenceException or KeyNotFoundException or ArgumentException)
        {
            // The message carries the exception's type and text. Exceptions of any other type are
            // not caught and propagate after finally has run.
            check($"site route: the checks ran to the end ({e.GetType().Name}: {e.Message})", () => false);
        }
        finally
        {
            // The routing state is cleared before the window closes. Sync restarts last, after the
            // folder and profile overrides are back, so it picks up the caller's storage.
            SiteRouting.ResetForChecks();
            SiteRouting.CanvasForChecks = null;
            SiteRouting.Now = clockBefore;
            window?.Close();
            SiteRouting.RuleLines = rulesBefore;
            ProjectAddresses.All = aliasesBefore;
            ProjectStrip.Order = orderBefore;
            ShelfStore.Restore(before);
            ShelfStore.Showing = viewBefore;
            ShelfStore.Current = currentBefore;
            Recents.FolderOverride = folderBefore;
            Recents.ProfileOverride = profileBefore;
            Prefs.HistoryPaused = pausedBefore;
            Syncing.Restart();
        }
    }

    private static void Checks(Action<string, Func<bool>> check, string folder, CanvasWindow w,
        Func<DateTime> clock, Action<DateTime> setClock)
    {
        // Later "rail shows" checks compare against the Shots view, so the run starts there.
        ShelfStore.Showing = ShelfStore.View.Shots;
        // "here" is where shots are taken and "there" owns the site's address. If either project
        // cannot be made, one failing check is reported and the rest are skipped.
        if (ShelfStore.AddProject("Route Check Here", null) is not { } here
            || ShelfStore.AddProject("Route Check Site", null) is not { } there)
        {
            check("site route: the test projects are made", () => false);
            return;
        }
        // Only "there" gets an address, so routing must map every subdomain of the site to it.
        ProjectAddresses.Set("https://www.tormetec-route-check.com", there.Id);
        // These checks confirm that nothing is shared and nothing is synced during the run.
        check("site route: the test projects are private", () => !Sharing.IsShared(here.Id) && !Sharing.IsShared(there.Id));
        check("site route: sync is signed out for the check (nothing goes up)", () =>
            Syncing.Client is not { IsSignedIn: true });
        check("site route: the card shows nothing on screen in a self-check", () =>
            Updates.IsAutopilot && Capsule.Quiet && !w.IsVisible);
        // Gives the routing decision as text for the check messages, or "no decision" when none is
        // recorded yet.
        string said(Guid id) => SiteRouting.Decided.TryGetValue(id, out Decision d) ? d.ToString() : "no decision";

        // ── It asks, and Move puts the shot there and goes there.
        ShelfStore.Current = here.Id;
        // The shot is first filed into the shown project, then its source arrives. Routing is
        // expected to offer to move it from there.
        Guid one = Record(Source("https://app.tormetec-route-check.com/fleets?x=1"));
        check($"site route: the shot went into the project shown first ({Filed(one)})", () => Filed(one) == here.Id);
        // The card appears asynchronously, so the check waits up to two seconds for it.
        check($"site route: a shot from the site in another project brings up the card ({said(one)})", () => Until(() => SiteRouteCard.IsOpen, 2));
        // Without an open card none of the card checks can be driven, so the method returns here.
        if (SiteRouteCard.Showing is not { } card) return;
        check($"site route: it asks \"{card.Question}\"", () => card.Question == $"This is from {Site}. Put it in Route Check Site?");
        check("site route: the buttons say where the shot goes, the switch what Always does", () =>
            AutomationName(card.MoveButton) == $"Move to Route Check Site" && AutomationName(card.KeepButton) == $"Keep in Route Check Here"
            && AutomationName(card.AlwaysSwitch) == $"Always put {Site} shots in Route Check Site" && card.MoveButton.IsDefault);
        check("site route: Narrator hears the question as the card shows; every control has a name and a help text", () =>
            SiteRouteCardWindow.AnnouncedForChecks == card.Question
            && card.FocusOrder.All(c => AutomationName(c).Length > 0 && AutomationProperties.GetHelpText(c).Length > 0));
        check("site route: the card hangs from no window and shows nothing (built, never on screen)", () =>
            !card.IsVisible && card.Owner == null);
        // Focus starts on Move. Three Tabs are expected to give the switch, Keep and Move again,
        // which proves that focus wraps around.
        var walk = new List<Control> { card.Focused };
        for (int i = 0; i < 3; i++) { card.Press(Key.Tab, false); walk.Add(card.Focused); }
        // Shift+Tab from Move should land on Keep, and the next Tab brings focus back to Move.
        card.Press(Key.Tab, true);
        Control back = card.Focused;
        card.Press(Key.Tab, false);
        check($"site route: Tab reaches the switch, Keep and Move, round again; Shift+Tab goes back ({string.Join(" → ", walk.Select(AutomationName))})", () =>
            walk.SequenceEqual([card.MoveButton, card.AlwaysSwitch, card.KeepButton, card.MoveButton])
            && back == card.KeepButton && card.Focused == card.MoveButton);
        // The pictures are built as separate card windows, so taking them while this card is open
        // leaves its state alone.
        Pictures(check, folder, here.Id, there.Id);
        // Return triggers the default button, which is Move.
        card.Press(Key.Enter, false);
        check("site route: Return (Move, the default) closes the card", () => !SiteRouteCard.IsOpen);
        check($"site route: …and the shot is in Route Check Site ({Filed(one)})", () => Filed(one) == there.Id);
        check($"site route: …and the rail shows Route Check Site ({ShelfStore.Current})", () =>
            ShelfStore.Current == there.Id && ShelfStore.Showing == ShelfStore.View.Shots);
        // A rule line ends with the domain (the form is project id, a tab, then the domain). If no
        // line ends with Site, Move alone kept no rule.
        check($"site route: …no rule without Always", () => !SiteRouting.RuleLines.Any(l => l.EndsWith(Site, StringComparison.Ordinal)));

        // ── The next shot from the site goes straight there, no card, with the capsule's Undo.
        ShelfStore.Current = here.Id;
        // Shortly after the Move, the bare domain goes straight to "there" on the remembered
        // decision, and the Undo toast appears instead of the card.
        Guid two = Record(Source("https://tormetec-route-check.com/"));
        check($"site route: after a Move, the site's next shot goes there without asking ({said(two)})", () =>
            Filed(two) == there.Id && !SiteRouteCard.IsOpen);
        check($"site route: …with \"Saved to Route Check Site · Undo\" ({RouteUndoToast.TextForChecks})", () =>
            RouteUndoToast.IsShowing && RouteUndoToast.TextForChecks == "Saved to Route Check Site");
        // Acts as pressing Undo on the toast. The shot and the rail should both return to "here".
        RouteUndoToast.UndoForChecks();
        check($"site route: Undo puts it back where it was taken ({Filed(two)})", () => Filed(two) == here.Id && ShelfStore.Current == here.Id && !RouteUndoToast.IsShowing);

        // ── After ten minutes the card stands again (the address came before the filing).
        setClock(clock() + SiteRoute.Memory + TimeSpan.FromMinutes(1));
        // addressFirst reports the source before the shot is filed. This covers the other arrival
        // order.
        Guid three = Record(Source("https://www.tormetec-route-check.com/a"), addressFirst: true);
        check($"site route: ten minutes later it asks again (the address came before the filing) ({said(three)})", () => Until(() => SiteRouteCard.IsOpen, 2));
        SiteRouteCard.Showing?.Press(Key.Escape, false);                                                  // Keep
        // Esc is handled as Keep, so the shot stays in "here".
        check($"site route: Esc closes it as Keep: the shot stays ({Filed(three)})", () => !SiteRouteCard.IsOpen && Filed(three) == here.Id);

        // ── Keep asks nothing more for a while.
        Guid four = Record(Source("https://www.tormetec-route-check.com/b"));
        check($"site route: after Keep, the site's next shot asks nothing ({said(four)})", () =>
            !SiteRouteCard.IsOpen && Filed(four) == here.Id && SiteRouting.Decided.GetValueOrDefault(four) == Decision.None);
        // Nine minutes after the Keep, the check expects the shot to fall inside Memory and still
        // not be asked about.
        setClock(clock() + TimeSpan.FromMinutes(9));
        Guid nine = Record(Source("https://tormetec-route-check.com/nine"));
        check($"site route: still nothing nine minutes on ({said(nine)})", () => !SiteRouteCard.IsOpen && SiteRouting.Decided.GetValueOrDefault(nine) == Decision.None);

        // ── A click outside the card cancels it as Keep.
        setClock(clock() + SiteRoute.Memory + TimeSpan.FromMinutes(1));
        Guid five = Record(Source("https://tormetec-route-check.com/c"));
        Until(() => SiteRouteCard.IsOpen, 2);
        // CancelFromOutside does what a click outside the card does, which is also treated as
        // Keep.
        SiteRouteCard.Showing?.CancelFromOutside();
        check($"site route: a click outside closes it as Keep ({Filed(five)})", () => !SiteRouteCard.IsOpen && Filed(five) == here.Id);
        // Checked through the type: the card window must implement IOutsideCancel for the shell's
        // outside-click handling to reach it.
        check("site route: the card is a popup a click outside cancels (Shell/OutsideClick.cs)",
            () => typeof(IOutsideCancel).IsAssignableFrom(typeof(SiteRouteCardWindow)));

        // ── Always moves it and keeps the rule (synced, shown in the project's menu); Stop turns it off.
        setClock(clock() + SiteRoute.Memory + TimeSpan.FromMinutes(1));
        Guid six = Record(Source("https://tormetec-route-check.com/d"));
        Until(() => SiteRouteCard.IsOpen, 2);
        // Tabs round to the Always switch and turns it on with Space. Return from the switch then
        // applies the default Move together with Always.
        if (SiteRouteCard.Showing is { } c6)
        {
            while (c6.Focused != c6.AlwaysSwitch) c6.Press(Key.Tab, false);
            c6.Press(Key.Space, false);
            check("site route: Space on the switch turns Always on", () => c6.AlwaysSwitch.IsChecked == true && SiteRouteCard.IsOpen);
            c6.Press(Key.Enter, false);
        }
        // With Always, Move also stores the rule "project id, tab, domain" in RuleLines.
        check($"site route: Always + Move (Return from the switch): moved, and a rule kept ({string.Join(", ", SiteRouting.RuleLines)})", () =>
            Filed(six) == there.Id && SiteRouting.RuleLines.Contains($"{there.Id}\t{Site}"));
        check("site route: the rule is in the synced, merged lists (rail.routes)", () => SyncPrefs.Synced.Contains("rail.routes") && SyncClient.MergedLists.Contains("rail.routes"));
        // A new strip refreshed with empty counts builds its tiles' menus. SitesMenuOf returns the
        // labels of a project's Auto-File Sites submenu: a heading, then one Stop entry per site.
        var strip = new ProjectStrip();
        strip.Refresh(new Dictionary<string, int>(), 0, 0);
        var sites = strip.SitesMenuOf(there.Id);
        check($"site route: the project's menu lists the site under Auto-File Sites ({string.Join(", ", sites ?? [])})", () =>
            strip.MenuOf(there.Id).Contains("Auto-File Sites")
            && sites is { Count: 2 } && sites[0] == "Shots from these sites come here:" && sites[1] == $"Stop Auto-Filing {Site}");
        // A project without sites is expected to show two entries, the first reading "No sites
        // yet".
        var none = strip.SitesMenuOf(here.Id);
        check($"site route: a project with no sites says how to add one ({string.Join(", ", none ?? [])})", () =>
            none is { Count: 2 } && none[0] == "No sites yet");
        ShelfStore.Current = here.Id;
        setClock(clock() + SiteRoute.Memory + TimeSpan.FromMinutes(1));
        // A blog subdomain is used here. Decision.File with Why.Rule shows that the stored rule
        // filed it, not a remembered decision.
        Guid seven = Record(Source("https://blog.tormetec-route-check.com/post"));
        check($"site route: with the rule, the next shot goes straight there, no card ({said(seven)})", () =>
            Filed(seven) == there.Id && !SiteRouteCard.IsOpen && SiteRouting.Decided.GetValueOrDefault(seven) == Decision.File(there.Id, Site, Why.Rule));
        check($"site route: …with \"Saved to Route Check Site · Undo\" ({RouteUndoToast.TextForChecks})", () =>
            RouteUndoToast.IsShowing && RouteUndoToast.TextForChecks == "Saved to Route Check Site");
        // Undoing a rule-filed shot moves only that shot back. The rule stays, and the following
        // shot goes to "there" again.
        RouteUndoToast.UndoForChecks();
        check($"site route: Undo puts it back in Route Check Here ({Filed(seven)})", () => Filed(seven) == here.Id && ShelfStore.Current == here.Id);
        Guid eight = Record(Source("https://tormetec-route-check.com/e"));
        check($"site route: the rule still holds for the shot after ({Filed(eight)})", () => Filed(eight) == there.Id);
        // The toast is closed and the strip refreshed so the tile's context menu reflects the
        // current rule.
        RouteUndoToast.Close();
        ShelfStore.Current = here.Id;
        strip.Refresh(new Dictionary<string, int>(), 0, 0);
        // Finds the "Stop Auto-Filing" item under the tile's Auto-File Sites submenu. Any missing
        // step yields null, which the check reports through stop != null.
        MenuItem? stop = strip.TileOf(there.Id)?.ContextMenu?.Items
            .OfType<MenuItem>().FirstOrDefault(i => (string)i.Header == "Auto-File Sites") is { } auto
            ? auto.Items.OfType<MenuItem>().FirstOrDefault(i => (string)i.Header == $"Stop Auto-Filing {Site}") : null;
        // Raising ClickEvent runs the item's Click handlers just as a mouse click would.
        stop?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, stop));
        // SiteRoute.Sites reads the rule lines for one project, so a count of zero means the rule
        // for this site is gone.
        check($"site route: Stop Auto-Filing on the menu takes the rule off ({string.Join(", ", SiteRouting.RuleLines)})", () =>
            stop != null && SiteRoute.Sites(there.Id, SiteRouting.RuleLines).Count == 0);

        // ── What does not ask; a shot already in the site's project; and no card over a card.
        setClock(clock() + SiteRoute.Memory + TimeSpan.FromMinutes(1));
        // Each case must leave the shot in "here" with Decision.None. The cases are a non-browser
        // app whose window title equals the domain, no source at all, localhost with the domain
        // only in its path, a private window with and without an address, an unreadable address,
        // and an unknown domain.
        foreach ((string name, ShotSource? source) in new (string, ShotSource?)[]
        {
            ("a shot not from a browser", new ShotSource { App = "File Explorer", Bundle = "explorer.exe", Window = Site }),
            ("a shot with no window under it", null),
            ("a shot from localhost", Source("http://localhost:3000/" + Site)),
            ("a private window", Source(null, true)),
            ("a private window, even with an address", Source("https://" + Site + "/p", true)),
            ("a browser whose address could not be read", Source(null)),
            ("a site no project has", Source("https://example.org/")),
        })
        {
            Guid id = Record(source);
            check($"site route: no card for {name} ({said(id)})", () => !SiteRouteCard.IsOpen && Filed(id) == here.Id && SiteRouting.Decided.GetValueOrDefault(id) == Decision.None);
        }
        // With "there" shown, the shot is already where the site belongs, so no card is expected.
        ShelfStore.Current = there.Id;
        Guid right = Record(Source("https://" + Site + "/f"));
        check($"site route: no card for a shot already in the site's project ({said(right)})", () => !SiteRouteCard.IsOpen && Filed(right) == there.Id);
        ShelfStore.Current = here.Id;
        Guid a = Record(Source("https://" + Site + "/g"));
        Until(() => SiteRouteCard.IsOpen, 2);
        SiteRouteCardWindow? first = SiteRouteCard.Showing;
        // Clears the remembered answer for the site so that the second shot would ask, and must
        // therefore queue behind the open card.
        SiteRouting.Memory.Forget(Site);
        Guid b = Record(Source("https://" + Site + "/h"));
        // Waits 0.7 seconds, long enough for a wrongly shown second card to replace the first.
        Settle(0.7);
        check("site route: a second card waits while one is up", () => first != null && SiteRouteCard.Showing == first);
        first?.Press(Key.Escape, false);
        // The Esc just given was a Keep. Clearing it lets the queued card show rather than be
        // absorbed by the memory.
        SiteRouting.Memory.Forget(Site);
        // The queued card must open as a new window, not the first one left standing.
        check("site route: …and shows once it closes", () => Until(() => SiteRouteCard.IsOpen && !ReferenceEquals(SiteRouteCard.Showing, first), 3));
        SiteRouteCard.Showing?.Press(Key.Escape, false);
        check($"site route: both shots stayed where they were taken ({Filed(a)}, {Filed(b)})", () => Filed(a) == here.Id && Filed(b) == here.Id && !SiteRouteCard.IsOpen);

        // ── A project with no address is matched by its name.
        if (ShelfStore.AddProject("RouteCheckName™", null) is { } named)
        {
            ShelfStore.Current = here.Id;
            Guid n = Record(Source("https://www.routecheckname.app/windows/"));
            bool up = Until(() => SiteRouteCard.IsOpen, 2);
            string nq = SiteRouteCard.Showing?.Question ?? "";
            check($"site route: name: a shot from routecheckname.app asks to put it in the project named RouteCheckName™, which has no address ({said(n)} {nq})", () =>
                up && SiteRouting.Decided.GetValueOrDefault(n) == Decision.Ask(named.Id, "routecheckname.app"));
            SiteRouteCard.Showing?.Press(Key.Enter, false);
            check($"site route: name: Move puts it there ({Filed(n)})", () => !SiteRouteCard.IsOpen && Filed(n) == named.Id);
            ShelfStore.Current = here.Id;
            // Clears the Move just made, so that only the name match decides the next shot.
            SiteRouting.Memory.Forget("routecheckname.app");
            Guid other = Record(Source("https://routechecknameplus.app/"));
            // Gives a card 0.3 seconds to appear. A domain that only contains the name,
            // routechecknameplus.app, must not match.
            Settle(0.3);
            check($"site route: name: no card for a site whose name is only like it ({said(other)})", () => !SiteRouteCard.IsOpen && Filed(other) == here.Id);
            // The project is removed so its name cannot match in later cases.
            ShelfStore.RemoveProject(named.Id, false);
            ShelfStore.Current = here.Id;
        }
        else check("site route: name: the test project is made", () => false);

        // ── A canvas shot from the site: Move shows the project it went to, with the shot open and picked.
        if (FollowShots(w) is { } f)
        {
            ShelfStore.Showing = ShelfStore.View.Shots;
            ShelfStore.Current = here.Id;
            SiteRouting.Memory.Forget(Site);
            CaptureSession.FileIntoShown(f.Shot);
            // The canvas shot is filed into "here" first and gets its source second, following the
            // same order as Record.
            SiteRouting.SourceKnown(f.Shot, Source("https://" + Site + "/follow"));
            check("follow: a shot from the site brings up the card", () => Until(() => SiteRouteCard.IsOpen, 3));
            // The Archive view is set and a different entry opened, so Move has to switch the view
            // and reopen the shot.
            ShelfStore.Showing = ShelfStore.View.Archive;
            w.OpenEntry(f.OtherEntry);                              // a different shot in front
            // Captured before Move, to prove the shot was not already open in front.
            bool lookingElsewhere = w.OpenShotForChecks != f.Name;
            SiteRouteCard.Showing?.Press(Key.Enter, false);                                                // Move (the default)
            check($"follow: a site card's Move shows the project the shot went to, out of the Archive, with the shot open and picked ({ShelfStore.Current}, {ShelfStore.Showing})", () =>
                lookingElsewhere && !SiteRouteCard.IsOpen && Filed(f.Shot) == there.Id && ShelfStore.Current == there.Id
                && ShelfStore.Showing == ShelfStore.View.Shots && w.OpenShotForChecks == f.Name
                && w.PickedForChecks.SequenceEqual([f.Entry]));
        }
        else check("follow: the canvas's shot and another are kept in history", () => false);

        // ── The app's own screenshots, offered to Feedback.
        FeedbackCard(check, folder, here.Id, there.Id, clock, setClock);

        ShelfStore.RemoveProject(here.Id, false);
        ShelfStore.RemoveProject(there.Id, false);
        // The projects are removed at the end so that the shelf store only holds what Run
        // restores.
        check("site route: the test projects are gone", () => !ShelfStore.Projects.Any(p => p.Id == here.Id || p.Id == there.Id));
    }

    /// <summary>
    /// Reads the Name automation property, which Narrator announces for the control.
    /// </summary>
    private static string AutomationName(Control c) => AutomationProperties.GetName(c);

    // The canvas's first shot and another window's entry, both settled into history.
    private static Followed? FollowShots(CanvasWindow w)
    {
        // Returns null when the canvas has no shot. It also returns null when either window has no
        // history entry or both report the same one.
        if (w.Controller.Markup.Shots.FirstOrDefault() is not { } shot) return null;
        // Both windows are settled before EntryId is read, so each has an entry to report.
        w.SettleForMove();
        CanvasWindow other = Window();
        try
        {
            other.SettleForMove();
            return w.EntryId is { } entry && other.EntryId is { } otherEntry && otherEntry != entry
                ? new Followed(shot.Id, Markup.Uuid(shot.Id), entry, otherEntry)
                : null;
        }
        finally
        {
            // The second window is only needed for its entry id, so it is closed whether or not
            // the ids qualify.
            other.Close();
        }
    }

    // The card's pictures, light and dark: a long name, then a short one.
    private static void Pictures(Action<string, Func<bool>> check, string folder, string here, string there)
    {
        // Builds a light and a dark card for the given names and saves each card's content at 448
        // wide. stacked keeps the value of the last card built, the dark one.
        void Make(string project, string? current, string domain, string suffix, out bool stacked)
        {
            stacked = false;
            foreach (bool dark in new[] { false, true })
            {
                // The final false builds a site card. FeedbackCard passes true for the Feedback
                // form.
                var pair = new SiteRouteCardWindow(domain, project, current, dark, (_, _) => { }, false);
                stacked = pair.Stacked;
                FrameworkElement content = (FrameworkElement)pair.Content!;
                pair.Content = null;                               // paint the content, not the card's own ground
                ProjectChecks.SavePicture(content, 448, double.NaN, folder,
                    (dark ? "site-route-dark" : "site-route") + suffix + ".png");
            }
        }
        // The long case uses the real names "Route Check Site" and "Route Check Here" with the
        // check domain.
        Make(there, here, Site, "", out bool longStacked);
        var zulu = ShelfStore.AddProject("ZuluCheck", null);
        var test = ShelfStore.AddProject("test", null);
        // Starts as true, so if ZuluCheck cannot be made the check fails rather than passing on
        // short names it never saw.
        bool shortStacked = true;
        // Two short-named projects give the side-by-side layout. Both are removed right after
        // their pictures are saved.
        if (zulu is not null) Make(zulu.Id, test?.Id, "zulucheck.com", "-short", out shortStacked);
        if (zulu is not null) ShelfStore.RemoveProject(zulu.Id, false);
        if (test is not null) ShelfStore.RemoveProject(test.Id, false);
        // The check requires short names side by side and two of the files. Whether long names
        // stack is only reported in the message.
        check($"site route: its pictures are written (long names stacked: {longStacked}, short ones side by side: {!shortStacked})", () =>
            File.Exists(Path.Combine(folder, "site-route.png"))
            && File.Exists(Path.Combine(folder, "site-route-dark-short.png"))
            && !shortStacked);
    }

    /// <summary>
    /// Makes a Chrome source for the given address. A null url stands for an address that could not
    /// be read, and a null isPrivate leaves the private-window flag unset.
    /// </summary>
    public static ShotSource Source(string? url, bool? isPrivate = null) => new()
    {
        App = "Google Chrome", Bundle = "chrome.exe", Window = "Fleets",
        Url = url,
        Page = "Fleets",
        IsPrivate = isPrivate
    };

    /// <summary>
    /// Files a new shot into the shown project and reports its source, in the order addressFirst
    /// picks.
    /// </summary>
    internal static Guid Record(ShotSource? source, bool addressFirst = false)
    {
        Guid id = Guid.NewGuid();
        if (addressFirst) SiteRouting.SourceKnown(id, source);
        CaptureSession.FileIntoShown(id);
        if (!addressFirst) SiteRouting.SourceKnown(id, source);
        // Waits up to three seconds for routing to record a decision, then 50 ms more for the card
        // or toast to follow. The id is returned even if nothing was decided, and the checks then
        // report it.
        Until(() => SiteRouting.Decided.ContainsKey(id), 3);
        Settle(0.05);
        return id;
    }

    /// <summary>
    /// The project the shelf store holds the shot in, looked up by its Uuid name. It is null when
    /// no project holds it.
    /// </summary>
    internal static string? Filed(Guid id) => ShelfStore.Filed.GetValueOrDefault(Markup.Uuid(id));
    internal static string Decided(Guid id) => SiteRouting.Decided.TryGetValue(id, out Decision d) ? d.ToString() : "no decision";
    /// <summary>
    /// A source that matches the app's own window, which the Feedback offer looks for.
    /// </summary>
    internal static ShotSource FeedbackSource() => new() { App = "TormeTec", Bundle = "tormetec.exe", Window = "TormeTec" };

    /// <summary>
    /// The Feedback project id that the signed-in store is expected to report.
    /// </summary>
    private const string Staging = "fbstaging0000000";
    internal static string ShotName(Guid id) => Markup.Uuid(id);
    internal static string? Where(Guid id) => ShelfStore.Filed.GetValueOrDefault(ShotName(id));
    /// <summary>
    /// Reads the Feedback decision instead of the site decision, and reports "not asked" when none
    /// was recorded.
    /// </summary>
    internal static string OwnDecision(Guid id) => SiteRouting.FeedbackDecided.TryGetValue(id, out var d) ? d.ToString() : "not asked";

    internal static bool FilesWritten(string f) =>
        File.Exists(Path.Combine(f, "site-route-feedback.png")) && File.Exists(Path.Combine(f, "site-route-feedback-dark.png"));

    private static void FeedbackCard(Action<string, Func<bool>> check, string folder, string here, string there,
        Func<DateTime> clock, Action<DateTime> setClock)
    {
        const string stopLabel = "Stop Putting TormeTec Screenshots Here";
        var made = new List<Guid>();
        // Every sharing hook, the sign-in client, the profile override and the two raw prefs are
        // saved here and written back in finally.
        var makeT = Sharing.MakeTransport;
        Func<string> token = Sharing.Token;
        var oldClient = GoogleSignIn.ClientOverride;
        string? was = Recents.ProfileOverride;
        JsonNode? ownShotsBefore = Prefs.Raw("feedback.ownShots"), quietBefore = Prefs.Raw("feedback.ownShots.quiet");
        bool hiddenBefore = ProjectStrip.FeedbackHidden;
        var oldAnswer = FeedbackConfirm.AnswerForTest;
        // made collects every OwnShot id so that finally can take each shot off the shelf again.
        var oldPicker = FeedbackConfirm.ChooseForTest;

        // Records a capture in the shown project, as if its source had just been read.
        Guid OwnShot(ShotSource source, double? share = 1)
        {
            ShelfStore.Showing = ShelfStore.View.Shots;
            ShelfStore.Current = here;
            Guid id = Guid.NewGuid();
            made.Add(id);
            CaptureSession.FileIntoShown(id);
            // share is passed with the source. The corner case below uses 0.2 where a full-window
            // capture uses the default of 1.
            SiteRouting.SourceKnown(id, source, share);
            // Either decision table counts, because an own screenshot can be decided by the
            // Feedback path or by site routing.
            Until(() => SiteRouting.Decided.ContainsKey(id) || SiteRouting.FeedbackDecided.ContainsKey(id), 3);
            Settle(0.05);
            return id;
        }

        try
        {
            // The server knows two accounts. Later checks expect the team account to report
            // IsFeedbackTeam and the sender account not to.
            var server = new ProjectsStandIn();
            string account = server.Account("Route Check", "route-check@example.com");
            string team = server.Account("Route Check Team", "route-team@example.com");
            server.Feedback([server.AcctOf("Route Check Team")], [server.AcctOf("Route Check")]);

            void save(string who, string t)
            {
                // Each account gets its own profile folder. Sharing is restarted against the
                // server for that token, and the store's first run is given up to ten seconds.
                Recents.ProfileOverride = Path.Combine(Recents.Root, "profiles", "route-" + who);
                Sharing.MakeTransport = _ => server.For(t);
                Sharing.Token = () => t;
                Sharing.Restart();
                Task? run = Sharing.Store?.Run();
                if (run != null) Until(() => run.IsCompleted, 10);
            }

            // A sign-in client is set so Sharing can start, and ForTest turns sharing on for the
            // check.
            GoogleSignIn.ClientOverride = new GoogleClient("000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com", "check");
            Sharing.ForTest(true);
            save("sender", account);
            // Without a store no Feedback check can run. The return still passes through finally.
            if (Sharing.Store is not { } store) { check("feedback: a stand-in account is signed in", () => false); return; }
            check("feedback: the stand-in Feedback project is listed (fbstaging0000000), for a sender", () =>
                Sharing.On && store.FeedbackProject?.Id == Staging && Sharing.IsShared(Staging) && !store.IsFeedbackTeam);

            // A draft in the Feedback project that is not pending has been placed there but not
            // queued to send.
            bool InFeedbackAsDraft(Guid id) =>
                store.ProjectOfShot(ShotName(id)) == Staging && store.IsDraft(ShotName(id)) && !store.IsPending(ShotName(id));

            var asked = new List<int>();
            // Records how many shots each Feedback confirm covered and answers Move. The chooser
            // returns null, so no destination is picked and the shot stays a draft.
            FeedbackConfirm.AnswerForTest = (n, _) => { asked.Add(n); return FeedbackConfirm.Answer.Move; };
            FeedbackConfirm.ChooseForTest = _ => null!;
            SiteRouting.FeedbackAlways = false;
            ProjectStrip.FeedbackHidden = false;
            // FeedbackInChecks is still false, so a screenshot of the app made during a self-check
            // must not be offered.
            Guid quiet = OwnShot(FeedbackSource());
            check($"feedback: no card for a capture made during another self-check ({OwnDecision(quiet)})", () =>
                !SiteRouteCard.IsOpen && Where(quiet) == here && !SiteRouting.FeedbackDecided.ContainsKey(quiet));
            SiteRouting.FeedbackInChecks = true;
            Guid one = OwnShot(FeedbackSource());
            check($"feedback: a screenshot of TormeTec brings up the card ({OwnDecision(one)})", () => Until(() => SiteRouteCard.IsOpen, 2));
            if (SiteRouteCard.Showing is not { } card) return;
            check($"feedback: it asks \"{card.Question}\"", () =>
                card.Question == "This is a screenshot of TormeTec™. Send it to TormeTec Feedback?" && card.Title == "Send it to TormeTec Feedback?");
            check("feedback: its buttons are Send to Feedback and Keep here, Send the default", () =>
                AutomationName(card.MoveButton) == "Send to Feedback" && AutomationName(card.KeepButton) == "Keep here" && card.MoveButton.IsDefault
                && card.MoveTitle == "Send to Feedback" && card.KeepTitle == "Keep here");
            check("feedback: its switch says Always, and that later ones go in as drafts", () =>
                AutomationName(card.AlwaysSwitch) == "Always put TormeTec™ screenshots in Feedback"
                && AutomationProperties.GetHelpText(card.AlwaysSwitch).EndsWith("go into Feedback as drafts.", StringComparison.Ordinal));
            check("feedback: its picture is Feedback's face (no site icon fetched)", () =>
                card.IsFeedback && card.HasPicture);
            check("feedback: Narrator hears the question; every control has a name and a help text", () =>
                SiteRouteCardWindow.AnnouncedForChecks == card.Question
                && card.FocusOrder.All(c => AutomationName(c).Length > 0 && AutomationProperties.GetHelpText(c).Length > 0));
            // Separate card windows with the Feedback flag provide the light and dark pictures,
            // the same way Pictures does for sites.
            foreach (bool dark in new[] { false, true })
            {
                var pair = new SiteRouteCardWindow("tormetec.app", Staging, here, dark, (_, _) => { }, true);
                FrameworkElement content = (FrameworkElement)pair.Content!;
                pair.Content = null;
                ProjectChecks.SavePicture(content, 448, double.NaN, folder, dark ? "site-route-feedback-dark.png" : "site-route-feedback.png");
            }
            check("feedback: the card's pictures are written (site-route-feedback, -dark)", () => FilesWritten(folder));
            // Return sends the shot. It leaves the shelf, so Where is null, and the store holds it
            // in the Feedback project.
            card.Press(Key.Enter, false);
            check("feedback: Send (Return) closes the card", () => !SiteRouteCard.IsOpen);
            check($"feedback: the shot is in Feedback as a draft, not sent ({store.ProjectOfShot(ShotName(one))})", () =>
                InFeedbackAsDraft(one) && Where(one) == null);
            check($"feedback: …and the rail shows Feedback ({ShelfStore.Current})", () => ShelfStore.Current == Staging);
            // asked holding only 1 means that a single confirm covering one shot followed the
            // Send.
            check($"feedback: and Feedback's own question (Send / Move) is asked ({string.Join(", ", asked)})", () =>
                Until(() => asked.Count > 0, 3) && asked.SequenceEqual([1]));
            check("feedback: answered Move and then nothing chosen, it still waits as a draft", () => InFeedbackAsDraft(one));

            // Keep here: the shot stays, and the next one is not asked about.
            Guid two = OwnShot(FeedbackSource());
            Until(() => SiteRouteCard.IsOpen, 2);
            SiteRouteCard.Showing?.Press(Key.Escape, false);
            check($"feedback: Esc keeps it where it was ({Where(two)})", () =>
                !SiteRouteCard.IsOpen && Where(two) == here && store.ProjectOfShot(ShotName(two)) == null);
            Guid three = OwnShot(FeedbackSource());
            check($"feedback: after Keep, no card for the next one ({OwnDecision(three)})", () => !SiteRouteCard.IsOpen && Where(three) == here);

            // Always.
            setClock(clock() + SiteRoute.Memory + TimeSpan.FromMinutes(1));
            Guid four = OwnShot(FeedbackSource());
            check($"feedback: ten minutes later it asks again ({OwnDecision(four)})", () => Until(() => SiteRouteCard.IsOpen, 2));
            if (SiteRouteCard.Showing is { } c4)
            {
                while (c4.Focused != c4.AlwaysSwitch) c4.Press(Key.Tab, false);
                c4.Press(Key.Space, false);
                c4.Press(Key.Enter, false);
            }
            check("feedback: Always is kept (synced, feedback.ownShots)", () => SiteRouting.FeedbackAlways && SyncPrefs.Synced.Contains("feedback.ownShots"));
            check("feedback: and that one is a draft in Feedback", () => InFeedbackAsDraft(four));
            // Waits for the confirm raised by the shot sent with Always before clearing, so that
            // only the next shot's confirm is counted.
            Until(() => asked.Count >= 2, 3);
            asked.Clear();
            Guid five = OwnShot(FeedbackSource());
            check($"feedback: with Always, the next one goes in as a draft with no card ({OwnDecision(five)})", () =>
                !SiteRouteCard.IsOpen && InFeedbackAsDraft(five));
            check($"feedback: and is still asked about before anything is sent ({string.Join(", ", asked)})", () =>
                Until(() => asked.Count > 0, 3) && asked.SequenceEqual([1]));

            // The tile's menu cancels Always.
            var strip = new ProjectStrip();
            strip.Refresh(new Dictionary<string, int>(), 0, 0);
            check($"feedback: the Feedback tile's menu offers \"{stopLabel}\" ({string.Join(", ", strip.FeedbackMenuForTest)})", () =>
                strip.FeedbackMenuForTest.Contains(stopLabel));
            MenuItem? stop = strip.FeedbackTileForTest?.ContextMenu?.Items
                .OfType<MenuItem>().FirstOrDefault(i => (string)i.Header == stopLabel);
            stop?.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, stop));
            strip.Refresh(new Dictionary<string, int>(), 0, 0);
            check("feedback: …which turns Always off, and leaves the menu", () =>
                stop != null && !SiteRouting.FeedbackAlways && !strip.FeedbackMenuForTest.Contains(stopLabel));

            // "Don't ask me again", and back on from Settings › General.
            setClock(clock() + SiteRoute.Memory + TimeSpan.FromMinutes(1));
            // Quiet is cleared first, so the card is offered and the "Don't ask me again" box can
            // be driven.
            SiteRouting.FeedbackQuiet = false;
            Guid seven = OwnShot(FeedbackSource());
            check($"quiet: a screenshot of TormeTec asks again ({OwnDecision(seven)})", () => Until(() => SiteRouteCard.IsOpen, 2));
            SiteRouteCardWindow? c7 = SiteRouteCard.Showing;
            if (c7?.QuietBox is { } box)
            {
                // The box's parent panel must also hold the Always switch.
                var body = box.Parent as StackPanel;
                check("quiet: \"Don’t ask me again\" is a standard check box under the buttons, off, named and explained", () =>
                    box.IsChecked == false && AutomationName(box) == "Don’t ask me again"
                    && AutomationProperties.GetHelpText(box).EndsWith("until you turn it back on in Settings.", StringComparison.Ordinal)
                    && body is not null && body.Children.Contains(c7.AlwaysSwitch));
                // The box comes last of the four in the focus order, after the switch, Keep and
                // Send.
                check("quiet: Tab reaches it after Send (the switch, Keep, Send, the check box)", () =>
                    c7.FocusOrder.Count == 4 && c7.FocusOrder[3] == box);
                while (c7.Focused != c7.AlwaysSwitch) c7.Press(Key.Tab, false);
                // The switch is turned on, then the box is checked, which must turn the switch
                // off. Setting the switch on again must clear the box. The box is then checked
                // once more.
                c7.Press(Key.Space, false);
                while (c7.Focused != box) c7.Press(Key.Tab, false);
                c7.Press(Key.Space, false);
                bool quietTurnsAlwaysOff = box.IsChecked == true && c7.AlwaysSwitch.IsChecked != true;
                c7.AlwaysSwitch.IsChecked = true;
                bool alwaysTurnsQuietOff = box.IsChecked != true;
                box.IsChecked = true;
                check($"quiet: it and Always turn each other off ({quietTurnsAlwaysOff}, {alwaysTurnsQuietOff})", () =>
                    quietTurnsAlwaysOff && alwaysTurnsQuietOff && c7.AlwaysSwitch.IsChecked != true);
                // Esc keeps the shot with the box checked, which stores FeedbackQuiet and shows a
                // capsule saying how to undo it.
                c7.Press(Key.Escape, false);
            }
            else check("quiet: the Feedback card has the check box", () => false);
            check("quiet: checked and Keep, the shot stays and it says how to undo it (\"" + Capsule.Last?.Item1 + "\")", () =>
                !SiteRouteCard.IsOpen && Where(seven) == here && store.ProjectOfShot(ShotName(seven)) == null && !SiteRouting.FeedbackAlways
                && Capsule.Last?.Item1 == "TormeTec™ won’t ask again. Turn it back on in Settings › General.");
            check("quiet: kept (synced, and the account's own: feedback.ownShots.quiet)", () =>
                SiteRouting.FeedbackQuiet && SyncPrefs.Synced.Contains("feedback.ownShots.quiet") && AccountPrefs.Keys.Contains("feedback.ownShots.quiet"));

            setClock(clock() + SiteRoute.Memory + TimeSpan.FromMinutes(1));
            Guid eight = OwnShot(FeedbackSource());
            // Quiet holds even past Memory: the decision reads "None" and no card appears.
            check($"quiet: the next screenshot of TormeTec is never asked about, and stays ({OwnDecision(eight)})", () =>
                !SiteRouteCard.IsOpen && Where(eight) == here && OwnDecision(eight) == "None");

            var page = SettingsWindow.GeneralForTest();
            // Descendants walks the General page's logical tree to find the row by its label.
            // Turning the row on must clear FeedbackQuiet.
            SettingsWindow.SwitchRow? offer = Descendants(page).OfType<SettingsWindow.SwitchRow>()
                .FirstOrDefault(r => r.Words.Text == "Offer screenshots of TormeTec™ to Feedback");
            check("quiet: Settings › General has \"Offer screenshots of TormeTec™ to Feedback\", off while quiet", () =>
                offer is not null && offer.IsChecked != true);
            if (offer is not null) offer.IsChecked = true;
            check("quiet: …which, turned on, asks again", () => !SiteRouting.FeedbackQuiet);
            Guid q = OwnShot(FeedbackSource());
            check($"quiet: and the next screenshot of TormeTec is asked about ({OwnDecision(q)})", () => Until(() => SiteRouteCard.IsOpen, 2));
            // Esc keeps this shot, so it stays in "here".
            SiteRouteCard.Showing?.Press(Key.Escape, false);

            // No card when the app's window is only a corner of the capture, nor for another app.
            setClock(clock() + SiteRoute.Memory + TimeSpan.FromMinutes(1));
            // A share of 0.2 is where the app's window covers only a corner of the capture. No
            // offer is expected.
            Guid corner = OwnShot(FeedbackSource(), 0.2);
            check($"feedback: no card when TormeTec's window is only a corner of the capture ({OwnDecision(corner)})", () =>
                !SiteRouteCard.IsOpen && Where(corner) == here);
            Guid other = OwnShot(new ShotSource { App = "Notepad", Bundle = "notepad.exe", Window = "notes.txt" });
            check($"feedback: no card for a screenshot of another app ({OwnDecision(other)})", () =>
                !SiteRouteCard.IsOpen && Where(other) == here);
            // The shots sent to Feedback are undone in the store, so the follow scenario starts
            // without them.
            foreach (Guid id in new[] { one, four, five })
                store.Undo(ShotName(id));

            // Following a canvas shot: Send to Feedback shows Feedback, and Feedback's Move shows where it went.
            ShelfStore.Showing = ShelfStore.View.Shots;
            ShelfStore.Current = here;
            CanvasWindow follow = Window();
            CanvasWindow? canvasBefore = SiteRouting.CanvasForChecks;
            // Routing is pointed at the new canvas for this scenario only. finally puts the
            // earlier canvas back.
            SiteRouting.CanvasForChecks = follow;
            Followed? f = FollowShots(follow);
            check("follow: the canvas's shot and another are kept in this account's history", () => f is not null);
            try
            {
                if (f is null) return;
                bool ShowsOpen(string? project) =>
                    ShelfStore.Current == project && ShelfStore.Showing == ShelfStore.View.Shots
                    && follow.OpenShotForChecks == f.Name && follow.PickedForChecks.SequenceEqual([f.Entry]);
                // The confirm now only answers Move. The chooser records the places it was offered
                // and returns goTo, the destination for the current round.
                FeedbackConfirm.AnswerForTest = (_, _) => FeedbackConfirm.Answer.Move;
                var offered = new List<FeedbackConfirm.Place>();
                FeedbackConfirm.Place? goTo = null;
                FeedbackConfirm.ChooseForTest = places => { offered.AddRange(places.Select(p => p.Item1)); return goTo!; };
                // Each destination is paired with the project Current should then show (null for
                // All shots) and the words used in the check messages.
                var destinations = new (FeedbackConfirm.Place, string?, string, string)[]
                {
                    (FeedbackConfirm.Place.None, null, "All shots", "All shots"),
                    (FeedbackConfirm.Place.Private(there), there, "a project", "that project"),
                };
                foreach (var (place, destination, name, shows) in destinations)
                {
                    // Each round puts the shot back in "here", opens the other entry and switches
                    // to Trash, so the Send has to navigate everywhere itself.
                    ShelfStore.Move([f.Name], here);
                    ShelfStore.Showing = ShelfStore.View.Shots;
                    ShelfStore.Current = here;
                    follow.OpenEntry(f.OtherEntry);
                    ShelfStore.Showing = ShelfStore.View.Trash;
                    goTo = place;
                    offered.Clear();
                    // Sends the canvas shot from "here" into the Feedback project, as Send on the
                    // card does.
                    SiteRouting.IntoFeedback(f.Shot, here, Staging);
                    bool inFeedback = ShowsOpen(Staging) && InFeedbackAsDraft(f.Shot);
                    check($"follow: Send to Feedback shows Feedback, out of the Trash, with the shot open ({ShelfStore.Current}, {ShelfStore.Showing})",
                        () => inFeedback);
                    // Feedback's confirm runs after the Send, so the check waits for Current to
                    // leave the Feedback project before looking where it went.
                    Until(() => ShelfStore.Current != Staging, 3);
                    check($"follow: Feedback's Move to {name} shows {shows}, with the shot open and picked ({ShelfStore.Current})", () =>
                        offered.Contains(place) && ShowsOpen(destination) && Where(f.Shot) == destination
                        && store.ProjectOfShot(f.Name) == null);
                }
                // The shot is taken off the shelf once both destinations are done.
                ShelfStore.Move([f.Name], null);
            }
            finally
            {
                // An empty Invoke at ContextIdle returns only after higher-priority queued work
                // has run, so pending UI work settles before the canvas closes.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                SiteRouting.CanvasForChecks = canvasBefore;
                follow.Close();
            }

            // The team that makes the app is not asked.
            save("team", team);
            SharedProjects? teamStore = Sharing.Store;
            Guid six = OwnShot(FeedbackSource());
            check($"feedback: no card for the TormeTec team ({OwnDecision(six)})", () =>
                teamStore?.IsFeedbackTeam == true && !SiteRouteCard.IsOpen && Where(six) == here);
        }
        finally
        {
            // Any open card is closed and the queue flushed before the hooks and prefs are
            // restored beneath it.
            SiteRouteCard.Close();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            FeedbackConfirm.AnswerForTest = oldAnswer;
            FeedbackConfirm.ChooseForTest = oldPicker;
            SiteRouting.FeedbackInChecks = false;
            Prefs.SetRaw("feedback.ownShots", ownShotsBefore);
            Prefs.SetRaw("feedback.ownShots.quiet", quietBefore);
            ProjectStrip.FeedbackHidden = hiddenBefore;
            // Every shot made by OwnShot is taken off the shelf.
            foreach (Guid id in made) ShelfStore.Move([Markup.Uuid(id)], null);
            Recents.ProfileOverride = was;
            GoogleSignIn.ClientOverride = oldClient;
            Sharing.MakeTransport = makeT;
            Sharing.Token = token;
            Sharing.ForTest(false);
            Sharing.Restart();
            // The rail is left on "here" in Shots, where Checks expects it when it removes the
            // projects.
            ShelfStore.Showing = ShelfStore.View.Shots;
            ShelfStore.Current = here;
        }
    }

    /// <summary>
    /// Yields the whole logical tree below root depth-first, each parent before its children.
    /// Children that are not DependencyObjects, such as plain strings, are skipped.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (DependencyObject c in Descendants(child))
                yield return c;
        }
    }
}
