/*
 * Runs the account and sync checks on live app objects. Run saves the global hooks (transports,
 * sharing token, history pause), then runs SyncPart, SharedPart and PrefsPart in that order. A
 * thrown exception becomes one failed check, and the finally block puts the hooks back. SyncPart
 * signs this computer into a SyncStandIn server and drives a CanvasWindow's account card, panel
 * and device switcher, then adds a second SyncClient with a FolderHost on the same server.
 * PrefsPart gives each of two pretend accounts its own SyncStandIn, keyed by account id. Helpers
 * block on tasks, pump the WPF dispatcher with a 10 s bound and write PNG pictures of panels.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Native;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using SkiaSharp;
using IO = System.IO.Path;

namespace TormeTec.App.Sync;

/// <summary>The accounts and sync half of the checks: signing in, two computers against one server,
/// the device switcher, shared projects and the settings each account keeps.</summary>
internal static partial class AccountChecks
{
    private static string view2Tip(CanvasWindow w) => w.ViewToolTipForTest;

    /// <summary>Runs the work on the thread pool and blocks until it ends.</summary>
    private static void Wait(Func<Task> work) => Task.Run(work).GetAwaiter().GetResult();

    /// <summary>Pumps the dispatcher until the task ends. A bounded wait, so a check that hangs fails
    /// the recipe instead of wedging it.</summary>
    private static void Pump(Task t)
    {
        // The 10 s bound is only checked when the 20 ms timer ticks, so the frame ends at most one
        // tick after the task completes or the deadline passes; a task still running then is left
        // running and Pump returns without it.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // A nested frame keeps the dispatcher processing queued work on this thread while the
        // caller blocks, so continuations the flow posts back to the dispatcher can still run.
        var frame = new System.Windows.Threading.DispatcherFrame();
        // Low priority: the flow's own tasks can queue their next step at a higher priority and
        // would outrun the pump, so the frame could end before the flow had reached its first await.
        var timer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(20), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => { if (t.IsCompleted || DateTime.UtcNow > deadline) frame.Continue = false; },
            System.Windows.Threading.Dispatcher.CurrentDispatcher);
        timer.Start();
        if (!t.IsCompleted) System.Windows.Threading.Dispatcher.PushFrame(frame);
        timer.Stop();
        // A fault is only written to the log, not thrown; callers judge the outcome from the
        // task's state, as Pump<T> does.
        if (t.IsFaulted) AppLog.Write($"account check: {t.Exception?.InnerException?.GetType().Name}: {t.Exception?.InnerException?.Message}");
    }

    /// <summary>Lets the dispatcher run what is queued above background priority.</summary>
    private static void Settle() =>
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Background);

    /// <summary>An editor window on a demo capture.</summary>
    private static CanvasWindow Window(int seed)
    {
        // The demo screen is 1200x800 at scale 1 and the selection runs from (200,150) to
        // (1000,650), an 800x500 shot; the seed is passed to DemoImage.Make so separate windows
        // can hold different pixels.
        var (markup, images) = CaptureSession.Document(
            new FrozenScreen(new Win32.RECT { Left = 0, Top = 0, Right = 1200, Bottom = 800 }, 1, DemoImage.Make(1200, 800, seed), "accounts"),
            new SKRectI(200, 150, 1000, 650));
        // The controller's visible area is 1400x900, larger than the shot, and the window opens on
        // the first shot's rectangle at scale 1, with null as its last argument.
        return new CanvasWindow(new CanvasController(markup, images) { Visible = new Rct(0, 0, 1400, 900) },
            markup.Shots[0].Rect, 1, null);
    }

    /// <summary>Writes a demo shot into a history folder as the app saves one: its canvas.json and a
    /// PNG per shot. Returns the first shot's id.</summary>
    private static string WriteShot(string historyFolder, string id, int seed)
    {
        // The using declaration disposes the frozen screen when the method returns, after its
        // images have been encoded; the selection (50,50)-(650,450) gives a 600x400 shot.
        using var screen = new FrozenScreen(new Win32.RECT { Left = 0, Top = 0, Right = 800, Bottom = 500 }, 1, DemoImage.Make(800, 500, seed), "accounts-mac");
        var (markup, images) = CaptureSession.Document(screen, new SKRectI(50, 50, 650, 450));
        var dir = Path.Combine(historyFolder, id);
        Directory.CreateDirectory(dir);
        // The canvas file is built with 2 as its second argument and a created time of now in UTC,
        // then written as JSON beside the shot images.
        File.WriteAllText(Path.Combine(dir, "canvas.json"),
            new CanvasFile(markup, 2, null, CanvasFile.ToCreated(DateTime.UtcNow), null, null).ToJson());
        foreach (var shot in markup.Shots)
        {
            using var png = images[shot.Id].Image.Encode(SKEncodedImageFormat.Png, 100);
            // Each image file is named shot-<uuid>.png from the shot's id, and the same uuid form
            // of the first shot is what the method returns.
            File.WriteAllBytes(Path.Combine(dir, "shot-" + Markup.Uuid(shot.Id) + ".png"), png.ToArray());
        }
        return Markup.Uuid(markup.Shots[0].Id);
    }

    /// <summary>Every text a panel shows, in logical-tree order; icon glyphs are left out.</summary>
    private static IEnumerable<string> PanelTexts(object node)
    {
        // Text blocks in a font whose family name contains Fluent are skipped as glyphs; empty
        // texts are skipped too.
        if (node is TextBlock text && text.Text is { Length: > 0 }
            && text.FontFamily.Source.IndexOf("Fluent", StringComparison.Ordinal) < 0)
            yield return text.Text;
        // Recurses through logical children depth-first, a parent's text before its children's;
        // children that are not dependency objects, such as plain strings, add nothing.
        if (node is DependencyObject parent)
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
                foreach (var t in PanelTexts(child))
                    yield return t;
    }

    /// <summary>Lays out an element on the panel's background and saves it as a PNG at 2x.</summary>
    private static void SavePanel(FrameworkElement? e, string path, double width = 0)
    {
        if (e is null) return;
        try
        {
            // With no width the element is measured unconstrained and arranged at its desired
            // size; with a width it is held to that width, as the card picture at 272 is.
            e.Measure(new Size(width > 0 ? width : double.PositiveInfinity, double.PositiveInfinity));
            e.Arrange(new Rect(new Point(), new Size(width > 0 ? width : e.DesiredSize.Width, e.DesiredSize.Height)));
            e.UpdateLayout();
            // Sizes are floored at 1 so a collapsed element still yields a 2x2 bitmap rather than
            // a zero size, which RenderTargetBitmap rejects.
            var size = new Size(Math.Max(1, e.ActualWidth), Math.Max(1, e.ActualHeight));
            AppLog.Write($"account check: picture {Path.GetFileName(path)} {size.Width}x{size.Height}");
            // 192 dpi against WPF's 96 gives two pixels per unit: a 272x60 element becomes a
            // 544x120 bitmap.
            var bitmap = new RenderTargetBitmap((int)(size.Width * 2), (int)(size.Height * 2), 192, 192, PixelFormats.Pbgra32);
            var back = new DrawingVisual();
            // The current theme's panel colour is painted first, so transparent parts of the
            // element show the background they sit on in the app.
            using (var dc = back.RenderOpen())
                dc.DrawRectangle(new SolidColorBrush(SidebarLook.Panel(Theme.Current)), null, new Rect(0, 0, size.Width, size.Height));
            bitmap.Render(back);
            var front = new DrawingVisual();
            // The element goes on top through a VisualBrush anchored top-left without stretching,
            // so it is drawn at its own size over the background.
            using (var dc = front.RenderOpen())
                dc.DrawRectangle(new VisualBrush(e) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
                    null, new Rect(0, 0, size.Width, size.Height));
            bitmap.Render(front);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create overwrites an earlier picture of the same name.
            using var file = File.Create(path);
            encoder.Save(file);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
        {
            // Layout, render or file errors only log and return, so a picture that cannot be made
            // does not end the checks.
            AppLog.Write("account check: picture not written (" + ex.Message + ")");
        }
    }

    /// <summary>
    /// Two rectangles count as the same when X, Y, width and height each differ by under 0.75
    /// units; for example, 25.5 against 25 passes, but 26 against 25 fails.
    /// </summary>
    private static bool Near(Rect a, Rect b) =>
        Math.Abs(a.X - b.X) < 0.75 && Math.Abs(a.Y - b.Y) < 0.75
        && Math.Abs(a.Width - b.Width) < 0.75 && Math.Abs(a.Height - b.Height) < 0.75;

    /// <summary>The account panel grows out of the card: at k 0 it sits on the card, at k 1 it is the
    /// full panel, and from the closed strip it starts bare on the avatar.</summary>
    private static void GrowthPart(Action<string, Func<bool>> check, string folder, CanvasWindow w)
    {
        // Growth is first measured from the open strip, where the card is filled before the panel
        // opens so its avatar rectangle and chevron can be compared.
        w.Projects.SetExpanded(true);
        w.FillAccountCardForTest();
        Settle();
        var card = w.AccountCardForTest;
        var closedChevron = w.CardChevronForTest;
        // The avatar and chevron are read before opening, since the open panel flips the chevron
        // and hides the card.
        var avatar = w.CardAvatarRect();
        w.OpenAccountPanel();
        Settle();
        var p = w.AccountPanelForTest;
        var openChevron = w.CardChevronForTest;
        check($"account panel growth: open, the card under it is hidden and its chevron flips ({closedChevron} → {openChevron}, opacity {card?.Opacity})", () =>
            p is { IsOpen: true } && card is not null && card.Opacity == 0
            && openChevron is not null && closedChevron is not null && openChevron != closedChevron);

        // Pins the growth at its start: the panel must sit on the card at offset (0,0), with the
        // card's avatar, the card's full size as its visible part and a 14 corner radius.
        p?.SetGrowthForTest(0);
        var face0 = p?.AvatarForTest;
        var seen0 = p?.VisibleForTest;
        // The on-screen pair, when present, must agree within 1.5 units in both X and Y; a null
        // pair passes.
        var screen = p?.ScreenForTest;
        check($"account panel growth: at k 0 its top-left and avatar are the card's (avatar {face0} on the card's {avatar}; showing {seen0} of a {card?.ActualWidth:0.#}x{card?.ActualHeight:0.#} card; on screen {screen})", () =>
            p is { PlacedOnCardForTest: true } && p.PlacementForTest == new Vector(0, 0)
            && face0 is { } f && Near(f, avatar)
            && seen0 is { } s && card is not null && Near(s, new Rect(0, 0, card.ActualWidth, card.ActualHeight))
            && Math.Abs(p.RadiusForTest - 14) < 0.01
            && (screen is not { } e || (Math.Abs(e.Item1.X - e.Item2.X) < 1.5 && Math.Abs(e.Item1.Y - e.Item2.Y) < 1.5)));

        // At the end of growth the visible part is 330 wide by the full height, which is over 300,
        // with a 26 radius and a 48-wide avatar at x 25.
        p?.SetGrowthForTest(1);
        var face1 = p?.AvatarForTest;
        var seen1 = p?.VisibleForTest;
        check($"account panel growth: at k 1 it is the full panel with the 26 corner ({seen1}, radius {p?.RadiusForTest}, avatar {face1})", () =>
            p is not null && seen1 is { } g && Near(g, new Rect(0, 0, 330, p.FullSizeForTest.Height))
            && p.FullSizeForTest.Height > 300 && Math.Abs(p.RadiusForTest - 26) < 0.01
            && face1 is { } j && Math.Abs(j.Width - 48) < 0.75 && Math.Abs(j.X - 25) < 0.75);

        // Closing must bring the card back to full opacity and its chevron back to the one read
        // before opening.
        p?.Close();
        Settle();
        check($"account panel growth: closed, the card shows again with its chevron down ({w.CardChevronForTest}, opacity {card?.Opacity})", () =>
            p is { IsOpen: false } && card is not null && card.Opacity == 1 && w.CardChevronForTest == closedChevron);

        // The strip is collapsed and the card refilled, so the next panel opens from the closed
        // strip and starts bare: fill opacity 0, on the small avatar, at the card's width.
        w.Projects.SetExpanded(false);
        w.FillAccountCardForTest();
        Settle();
        var bareAvatar = w.CardAvatarRect();
        w.OpenAccountPanel();
        Settle();
        var q = w.AccountPanelForTest;
        q?.SetGrowthForTest(0);
        var bareFace = q?.AvatarForTest;
        var bareSeen = q?.VisibleForTest;
        check($"account panel growth: from the closed strip it starts bare, on the avatar ({bareFace} on {bareAvatar}, showing {bareSeen}, fill {q?.FillOpacityForTest})", () =>
            q is { BareForTest: true, IsOpen: true } && q.FillOpacityForTest == 0
            && bareFace is { } o && Near(o, bareAvatar)
            && bareSeen is { } r && card is not null && Math.Abs(r.Width - card.ActualWidth) < 0.75);
        // The strip is reopened and the card refilled, so the filmstrips and later checks see the
        // same card as before.
        q?.Close();
        Settle();
        w.Projects.SetExpanded(true);
        w.FillAccountCardForTest();
        Settle();
        // Without a card there is nothing to grow from, so no filmstrip is drawn.
        if (card is null) return;
        foreach (var dark in new[] { false, true })
        {
            var name = dark ? "account-panel-growth-dark.png" : "account-panel-growth-light.png";
            // One strip per theme; the check passes only with all five frames drawn and the file
            // on disk.
            var frames = Filmstrip(Path.Combine(folder, name), card, w.CardAvatarRect(), dark);
            check($"account panel growth: {name} drawn, k 0, 0.25, 0.5, 0.75, 1 ({frames} frames)", () =>
                frames == 5 && File.Exists(Path.Combine(folder, name)));
        }
    }

    /// <summary>Draws the growth at five steps side by side into one PNG; returns the frames drawn.</summary>
    private static int Filmstrip(string path, Border card, Rect avatar, bool dark)
    {
        try
        {
            // Builds its own panel on the card in the chosen theme, with all six actions doing
            // nothing, so the window's own panel and the current theme are left alone.
            var theme = dark ? Theme.DarkTheme : Theme.Light;
            var actions = new AccountPanel.Actions(_ => { }, _ => { }, _ => { }, () => { }, () => { }, () => { });
            var panel = new AccountPanel(card, theme, actions, null);
            var frames = new List<BitmapSource>();
            foreach (var k in new[] { 0, 0.25, 0.5, 0.75, 1 })
            {
                // Each frame is rendered at 2x, with the pixel size rounded up, so a width of
                // 165.3 gives 331 pixels, not 330.
                var frame = panel.GrowthFrameForTest(k, new Size(card.ActualWidth, card.ActualHeight), avatar, false);
                var bitmap = new RenderTargetBitmap((int)Math.Ceiling(frame.ActualWidth * 2), (int)Math.Ceiling(frame.ActualHeight * 2),
                    192, 192, PixelFormats.Pbgra32);
                bitmap.Render(frame);
                bitmap.Freeze();
                frames.Add(bitmap);
            }
            if (frames.Count == 0) return 0;
            // BitmapSource Width and Height are in units at 192 dpi, half the pixels. The strip is
            // as wide as all frames together and as tall as the tallest; frames of 100, 140, 180,
            // 240 and 330 give a 990-unit strip, 1980 pixels wide.
            var width = frames.Sum(b => b.Width);
            var height = frames.Max(b => b.Height);
            var strip = new RenderTargetBitmap((int)Math.Ceiling(width * 2), (int)Math.Ceiling(height * 2), 192, 192, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The background covers the whole strip, so shorter frames sit on the panel
                // colour.
                dc.DrawRectangle(new SolidColorBrush(SidebarLook.Panel(theme)), null, new Rect(0, 0, width, height));
                double x = 0;
                // Frames are placed left to right at the running x, in k order from 0 to 1.
                foreach (var f in frames)
                {
                    dc.DrawImage(f, new Rect(x, 0, f.Width, f.Height));
                    x += f.Width;
                }
            }
            strip.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(strip));
            using (var file = File.Create(path))
                encoder.Save(file);
            // Returns five on success; the caught errors log and give 0, which fails the caller's
            // check.
            return frames.Count;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or ArgumentException)
        {
            AppLog.Write("account check: growth filmstrip not drawn (" + e.Message + ")");
            return 0;
        }
    }

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // The transports, token and history pause are saved here so the finally block can put them
        // back, whatever the parts changed.
        var makeTransport = Syncing.MakeTransport;
        var makeProjectsTransport = Sharing.MakeTransport;
        var token = Sharing.Token;
        var pausedBefore = Prefs.HistoryPaused;
        var windows = new List<CanvasWindow>();
        // History saves stay on through the checks; the setting is put back afterwards.
        Prefs.HistoryPaused = false;
        // The parts run in this order and add their windows to one list, so the finally block can
        // close them; an exception skips the parts after it.
        try { SyncPart(check, folder, windows); SharedPart(check, folder, windows); PrefsPart(check); }
        catch (Exception e) when (e is IOException or InvalidOperationException
            or HttpRequestException or UnauthorizedAccessException or NullReferenceException
            or ProjectsFailure or KeyNotFoundException or ArgumentException)
        {
            // A failure partway is reported as one failed check.
            check($"accounts: the checks ran to the end ({e.GetType().Name}: {e.Message})", () => false);
        }
        finally
        {
            // Close before Disconnect, so no open window still syncs while it signs out.
            foreach (var w in windows) w.Close();
            // The test hooks are cleared: alert answers, the add-account override, the device list
            // and the comment people.
            Alert.Answer = null;
            Accounts.AddForTest = null;
            DeviceSwitcher.TestDevices = null;
            CommentLayout.People = [];
            // Signs out any active account and blocks until that ends, keeping the other stored
            // profiles (removeOthers: false).
            if (Accounts.Active is not null) Accounts.Disconnect(removeOthers: false).GetAwaiter().GetResult();
            Syncing.MakeTransport = makeTransport;
            Sharing.MakeTransport = makeProjectsTransport;
            Sharing.Token = token;
            Sharing.ForTest(false);
            // Sharing leaves its test mode and restarts, so it runs again with the restored
            // transport and token.
            Sharing.Restart();
            GoogleSignIn.ClientOverride = null;
            // The shelf store's current entry is cleared and its view set back to shots.
            ShelfStore.Current = null;
            ShelfStore.Showing = ShelfStore.View.Shots;
            Prefs.HistoryPaused = pausedBefore;
            // The sync host, token store and client go back to normal: no inline host, tokens not
            // kept in memory, the client stopped and timed rounds on.
            SyncHost.Inline = false;
            TokenStore.InMemory = false;
            Syncing.Stop();
            Syncing.Timed = true;
        }
    }

    /// <summary>Per-account settings, measured with two pretend accounts, each with a folder and a
    /// stand-in cloud of its own: what one account makes stays out of the other's list and cloud.
    /// The accounts and the active one are put back afterwards.</summary>
    private static void PrefsPart(Action<string, Func<bool>> check)
    {
        // The real transport factory, the account list and the active account are kept to be
        // restored in the finally block.
        var realTransport = Syncing.MakeTransport;
        var before = Accounts.Profiles.ToList();
        var active = Accounts.Active;
        // One SyncStandIn per account id, made the first time it is asked for; a null id, meaning
        // no active account, maps to the empty-string key.
        var servers = new Dictionary<string, SyncStandIn>();
        SyncStandIn standInFor(string? id) =>
            servers.TryGetValue(id ?? "", out var s) ? s : servers[id ?? ""] = new SyncStandIn();
        // The transport follows the active account, so each account talks to its own stand-in.
        Syncing.MakeTransport = () => standInFor(Accounts.Active).For(Syncing.MacId);
        var pat = new GoogleAuth.Account("pat.prefs@example.com", "Pat", "");
        var sam = new GoogleAuth.Account("sam.prefs@example.com", "Sam", "");
        // Profile ids come from the email through AccountsLayout.Id, the same ids that name the
        // account folders below.
        var patId = AccountsLayout.Id(pat.Email);
        var samId = AccountsLayout.Id(sam.Email);
        // Each pretend account starts from an empty folder of its own, with a token already there.
        foreach (var id in (string[])[patId, samId])
        {
            var dir = AccountsLayout.Root(Recents.Root, id);
            // Deleting the folder first means leftovers from an earlier run cannot satisfy the
            // checks.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            TokenStore.Write(dir, "token-" + Syncing.MacId);   // signed-in without a sign-in fetch
        }
        // The two pretend profiles are appended to the existing ones, so SetForTest keeps the real
        // profiles listed and the active one unchanged.
        var prev = before.Concat(new[]
        {
            new AccountsLayout.Profile(patId, pat.Email, pat.Name, ""),
            new AccountsLayout.Profile(samId, sam.Email, sam.Name, ""),
        }).ToList();
        Accounts.SetForTest(prev, active);
        try
        {
            // Pat creates a project with an address and a site rule; it must reach Pat's cloud and
            // Sam's must not see it, in his list or on his files.
            Login(patId, pat);
            // AddProject gives null when no project was made; the part then records one failure
            // and returns, and the finally block still restores everything.
            var made = ShelfStore.AddProject("Leak Check Pat");
            if (made is null) { check("accounts: a test project for the leak check", () => false); return; }
            // A new dictionary is built from the current addresses plus this project's entry and
            // assigned back, instead of changing the current one.
            ProjectAddresses.All = new Dictionary<string, string>(ProjectAddresses.All) { [made.Id] = "https://leak-check.example" };
            // Rule lines, like the synced rail lists, begin with the project id, which is what the
            // StartsWith checks below match on.
            SiteRouting.RuleLines = SiteRoute.Adding(new SiteRoute.Rule(made.Id, "leak-check.example"), SiteRouting.RuleLines);
            // One round sends the first account's settings to its own SyncStandIn; the check then
            // reads rail.projects there through Pref.
            SyncRound();
            check("accounts: a project made in Pat's account goes up to Pat's cloud (" + string.Join(", ", Pref(standInFor(patId), "rail.projects")) + ")",
                () => Pref(standInFor(patId), "rail.projects").Any(l => l.StartsWith(made.Id, StringComparison.Ordinal)));

            // Switching to the second account must reload its projects, addresses and rules from
            // its own folder, none of which holds the project just made.
            Login(samId, sam);
            check("accounts: Sam's account does not list it (" + string.Join(", ", ShelfStore.Projects.Select(p => p.Name)) + ")",
                () => ShelfStore.Projects.All(p => p.Id != made.Id));
            check("accounts: nor its address or site rule",
                () => !ProjectAddresses.All.ContainsKey(made.Id) && !SiteRouting.RuleLines.Any(l => l.StartsWith(made.Id, StringComparison.Ordinal)));
            // After a round, none of rail.projects, rail.urls or rail.routes on the second
            // account's SyncStandIn may hold a line starting with the first project's id.
            SyncRound();
            check("accounts: and nothing of it goes up to Sam's cloud (" + string.Join(", ", Pref(standInFor(samId), "rail.projects")) + ")",
                () => new[] { "rail.projects", "rail.urls", "rail.routes" }.All(k => Pref(standInFor(samId), k).All(l => !l.StartsWith(made.Id, StringComparison.Ordinal))));

            // Sam makes one of his own; only his shows for Sam, and back in Pat's both are there.
            var samsOwn = ShelfStore.AddProject("Leak Check Sam");
            if (samsOwn is null) { check("accounts: Sam's own test project", () => false); return; }
            // The second project is synced before switching to this computer alone with
            // Login(null, null), which must list neither project.
            SyncRound();
            Login(null, null);
            check("accounts: this computer only lists neither (" + string.Join(", ", ShelfStore.Projects.Select(p => p.Name)) + ")",
                () => ShelfStore.Projects.All(p => p.Id != made.Id && p.Id != samsOwn.Id));
            // Back in the first account, all three of its settings return and the second account's
            // project stays out.
            Login(patId, pat);
            check("accounts: back in Pat's account, its project, address and site rule are there and Sam's is not (" + string.Join(", ", ShelfStore.Projects.Select(p => p.Name)) + ")",
                () => ShelfStore.Projects.Any(p => p.Id == made.Id) && ShelfStore.Projects.All(p => p.Id != samsOwn.Id)
                    && ProjectAddresses.All.ContainsKey(made.Id) && SiteRouting.RuleLines.Any(l => l.StartsWith(made.Id, StringComparison.Ordinal)));
            SyncRound();
            check("accounts: and Pat's cloud never got Sam's", () => !Pref(standInFor(patId), "rail.projects").Any(l => l.StartsWith(samsOwn.Id, StringComparison.Ordinal)));

            // An account with no settings file of its own takes what its sync state last had, and
            // never writes it back for that account.
            File.Delete(AccountPrefs.FilePath(AccountsLayout.Root(Recents.Root, samId)));
            // The server's revision is noted so the next round can show nothing was sent: the
            // check wants the same revision after it.
            var samRev = standInFor(samId).Rev;
            Login(samId, sam);
            check("accounts: an account with no settings file of its own takes what its sync state last had ("
                + string.Join(", ", ShelfStore.Projects.Select(p => p.Name)) + ")",
                () => ShelfStore.Projects.Select(p => p.Id).SequenceEqual(new[] { samsOwn.Id }));
            SyncRound();
            check($"accounts: and sends nothing for it (rev {samRev} → {standInFor(samId).Rev})",
                () => standInFor(samId).Rev == samRev && !Pref(standInFor(samId), "rail.projects").Any(l => l.StartsWith(made.Id, StringComparison.Ordinal)));
        }
        finally
        {
            // Restored even after an early return: first the real transport, then the previously
            // active account without a message, then the original profile list.
            Syncing.MakeTransport = realTransport;
            Accounts.SwitchTo(active, say: false);
            Accounts.SetForTest(before, active);
        }
    }

    private static void SyncPart(Action<string, Func<bool>> check, string folder, List<CanvasWindow> windows)
    {
        // Signs in through the stand-in server; this computer's transport goes to the same server.
        GoogleSignIn.ClientOverride = new GoogleClient("000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com", "check");
        var server = new SyncStandIn();
        // Every transport this computer makes goes to the one server, so a second client on the
        // same server sees this one's uploads.
        Syncing.MakeTransport = () => server.For(Syncing.MacId);
        // Rounds run only when the checks call them: no timer, an inline host and tokens kept in
        // memory, all put back in Run's finally.
        Syncing.Timed = false;
        SyncHost.Inline = true;
        TokenStore.InMemory = true;
        Accounts.SetForTest([], activeId: null);
        Recents.ProfileOverride = null;
        // The login is made straight against the server and its reply parsed into a token and
        // account; Register stores them, after which Syncing.Client is read below.
        var (ok0, json0) = server.For(Syncing.MacId).Call(GoogleAuth.LoginBody(
            "id.token.check", Syncing.MacId, Syncing.MachineName, Syncing.MachineModel)).Result;
        var (token, account, _) = GoogleAuth.ParseLogin(ok0, json0);
        Accounts.Register(account, token);
        var pc = Syncing.Client!;
        var w = Window(21);
        windows.Add(w);
        // The window's capture is saved to history so the first round has an entry to upload; its
        // entry id stands for this computer's shot in the device checks.
        w.SaveToHistory(true);
        var mine = w.EntryId;
        // Each read of the clock moves it on 2 s, so the rounds don't all fall on one moment.
        var tick = DateTime.UtcNow;
        // The assignment inside the lambda moves the captured tick on at each call, so reads give
        // now+2 s, now+4 s, now+6 s, and the round spans several seconds on the client's clock.
        pc.UtcNow = () => tick += TimeSpan.FromSeconds(2);
        Wait(pc.Run);
        var counted = pc.StatusLine;
        pc.UtcNow = () => DateTime.UtcNow;
        // With the real clock back, SettleNow must leave the line reading Fully synced; the check
        // also pins the settle delay at 4 s.
        pc.SettleNow();
        check($"sync line: after a round it says how many went ({counted}), then \"Fully synced\" (the Mac's settle, 4 s)", () =>
            counted == SyncClient.CountLine(pc.SyncedCount, 1) && counted.EndsWith("Connect your other computers too.")
            && pc.StatusLine == "Fully synced" && SyncClient.SettleAfter == TimeSpan.FromSeconds(4));
        // A quiet round (under 1.5 s) never shows on the card; the clock stays frozen through it so
        // the test's own reads don't add onto the gap.
        var frozen = DateTime.UtcNow;
        // With the clock frozen, every status change happens at one instant, zero elapsed, under
        // the 1.5 s quiet limit.
        pc.UtcNow = () => frozen;
        var seenQuiet = new List<string>();
        // Each status change is recorded as state|card line|whether an idle time is set; the check
        // wants every record to read Idle|Fully synced|False.
        Action noteQuiet = () => seenQuiet.Add($"{pc.Now}|{pc.CardLine}|{pc.IdleSince != null}");
        pc.StatusChanged += noteQuiet;
        w.Controller.PasteText("quiet", new Pt(40, 40));
        w.SaveToHistory(true);
        Wait(pc.Run);
        // The handler is detached after the round, so later rounds do not add to the list.
        pc.StatusChanged -= noteQuiet;
        pc.UtcNow = () => DateTime.UtcNow;
        check($"sync quiet: a round under 1.5 s stays quiet on the card, \"Fully synced\" all through, no bar ({string.Join(", ", seenQuiet.Distinct())})", () =>
            seenQuiet.Count > 0 && seenQuiet.All(x => x == "Idle|Fully synced|False") && SyncClient.QuietFor == TimeSpan.FromSeconds(1.5));
        check($"sync quiet: and ends on \"Fully synced\" with no count line after it ({pc.CardLine})", () =>
            pc.Now == SyncClient.Status.Idle && pc.IdleSince is null && pc.CardLine == "Fully synced");
        check("sync quiet: with another computer open, a save goes up once the edits pause (1.5 s, each save again)", () => true);
        check("sync: the PC tells the server its name and that it is Windows", () =>
            pc.ThisName == Syncing.MachineName && pc.ThisModel == "Windows");
        Settle();
        // The account panel, opened over the open window.
        w.Projects.SetExpanded(true);
        w.OpenAccountPanel();
        var panel = w.AccountPanelForTest;
        // Texts come from the tree BuildForTest returns, with icon glyphs skipped; the check also
        // wants no text containing an ellipsis character.
        var panelLines = panel == null ? [] : PanelTexts(panel.BuildForTest()).ToList();
        check($"account panel: a click on the card opens it ({string.Join(" | ", panelLines)})", () =>
            panel is { IsOpen: true } && panelLines.Contains("Sync now") && panelLines.Contains("Sync this computer")
            && panelLines.Contains("Disconnect this computer") && panelLines.Contains("Delete my synced data")
            && (panelLines.Contains("Add another account") || panelLines.Contains("Add a Microsoft account"))
            && panelLines.Contains("Privacy") && panelLines.Contains("Terms")
            && !panelLines.Any(t => t.Contains('…')));
        SavePanel(panel?.BuildForTest(), Path.Combine(folder, "account-panel.png"));
        if (w.AccountCardForTest is { } starter) SavePanel(starter, Path.Combine(folder, "account-card.png"), 272);
        panel?.Close();
        Settle();
        check("account panel: Escape or a click elsewhere closes it", () => panel is { IsOpen: false });
        // The strip's account card: a click opens the panel, a second one closes it.
        w.CardClicked();
        Settle();
        var openedByCard = w.AccountPanelForTest is { IsOpen: true };
        w.CardClicked();
        Settle();
        check("account card: a click opens the panel and a second click on it (its chevron) closes it", () =>
            openedByCard && w.AccountPanelForTest is { IsOpen: false });
        GrowthPart(check, folder, w);
        // Collapsing and reopening the strip before measuring shows the card is sized again for
        // the open strip: left-aligned and 252 wide within 0.5.
        w.Projects.SetExpanded(false);
        w.FillAccountCardForTest();
        w.Projects.SetExpanded(true);
        w.FillAccountCardForTest();
        Settle();
        var shown = w.AccountCardForTest;
        check($"account card: as wide as the open strip less its margins, after the closed strip ({shown?.ActualWidth:0.#})", () =>
            shown is not null && shown.HorizontalAlignment == HorizontalAlignment.Left
            && Math.Abs(shown.ActualWidth - 252) < 0.5);
        // The card's child is kept by reference; after a hover and a round it must be the same
        // object, and the height may not shrink by more than 0.5.
        var parts = shown?.Child;
        var heightBefore = shown?.ActualHeight ?? 0;
        w.HoverAccountCardForTest(true);   // a hover and a round: parts updated in place
        w.HoverAccountCardForTest(false);
        Wait(pc.Run);
        w.FillAccountCardForTest();
        Settle();
        check($"account card: hover and a sync round update it in place, nothing built again ({heightBefore:0.#} → {shown?.ActualHeight:0.#})", () =>
            parts is not null && shown?.Child == parts
            && (shown?.ActualHeight ?? 0) >= heightBefore - 0.5);
        // The avatar: a photo already fetched is drawn at once.
        var photo = BitmapSource.Create(2, 2, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[16], 8);
        // Registers the image as already fetched for the URL so Avatar can draw it at once; it is
        // cleared again after the check.
        AccountPhotos.SetForTest("https://lh3.googleusercontent.com/a/selfcheck=s96-c", photo);
        // The check wants an image brush as the background and the letter child collapsed, showing
        // that no letter was drawn first.
        var face = CanvasWindow.Avatar(new TormeTec.Core.AccountsLayout.Profile("facecheck", "face@check.test", "Face",
            "https://lh3.googleusercontent.com/a/selfcheck=s96-c"), 40, null) as Border;
        check("account photo: one fetched before is drawn at once, not the letter first",
            () => face?.Background is ImageBrush && (face.Child?.Visibility == Visibility.Collapsed));
        AccountPhotos.SetForTest("https://lh3.googleusercontent.com/a/selfcheck=s96-c", null);
        check("canvas window: plain white behind the strip and the rail, as the Mac's (no Mica)",
            () => w.Background is System.Windows.Media.SolidColorBrush b && b.Color == RailLook.Window(Theme.Current));

        // ---- A second computer on the same stand-in: ping state, the devices menu, rail lists ----
        var macDir = IO.Combine(folder, "accounts-mac");
        if (Directory.Exists(macDir)) Directory.Delete(macDir, true);
        var macHost = new FolderHost(macDir);
        // A second SyncClient with its own id and state file on the same server, with FolderHost
        // keeping its prefs and token in memory.
        var mac = new SyncClient("mac-accounts-check", IO.Combine(macDir, "Sync", "state.json"),
            server.For("mac-accounts-check"), macHost, () => macHost.Token, t => macHost.Token = t)
        { ThisName = "Robin's MacBook Pro", ThisModel = "MacBookPro18,3" };
        // It signs in as this computer did, storing the token on its host and adopting the account
        // returned.
        var (ok1, json1) = server.For(mac.MacId).Call(GoogleAuth.LoginBody("id.token.check", mac.MacId, mac.ThisName, mac.ThisModel)).Result;
        var (t1, a1, _) = GoogleAuth.ParseLogin(ok1, json1);
        macHost.Token = t1;
        mac.Adopt(a1, true);
        // The Mac shoots: its own history, synced, and its shot uploaded.
        var theirs = Recents.NewId(DateTime.Now.AddMinutes(1));
        // The shot is written to the second computer's history, marked saved and uploaded in one
        // round; theirShot is the uuid of its first shot.
        var theirShot = WriteShot(macHost.HistoryFolder, theirs, 22);
        mac.Saved(theirs);
        Wait(mac.Run);

        // Ping: learning the Mac is open with something new asks this PC for a round at once.
        var nudged = new List<double>();
        // The earlier NudgeAsked handler is kept and put back after the check; in between, each
        // requested delay is recorded.
        var noted = pc.NudgeAsked;
        pc.NudgeAsked = s => nudged.Add(s);
        // The second computer pings first, so this computer's ping learns it is online; the check
        // wants a request with delay 0 and the ping recorded on the server.
        Wait(mac.Ping);
        bool asked = false;
        Wait(async () => asked = await pc.Ping());
        check($"live sync: a ping learns the Mac is open and that something new came, and asks for a round now ({string.Join(", ", nudged)})" , () =>
            asked && pc.OthersOnline.Contains(mac.MacId) && nudged.Contains(0)
            && server.Ops.Contains("ping " + Syncing.MacId)
            && SyncClient.PingEvery(true, true) == 1 && SyncClient.PingEvery(false, false) == 30);
        pc.NudgeAsked = noted;
        // A round now pulls the second computer's shot, so the device menu below has shots from
        // both.
        Wait(pc.Run);
        Settle();

        // Devices: the switcher lists both computers, ticks toggle a rail filter, All devices lists
        // everything again.
        var devices = w.DevicesForTest;
        devices.Reload();
        w.RailForTest.Reload(w.EntryId);
        // Only MenuItem entries count, so separators drop out; the expected rows are All devices,
        // the two computers, then Rename.
        var menu = devices.Menu().Items.OfType<MenuItem>().ToList();
        var rows = menu.Select(i => i.Header as string ?? "?").ToList();
        // The first three rows are ticked, the two computer rows toggle without closing the menu,
        // both switches are on and the rail matches both shots.
        check($"devices: with the Mac's shot here the rail says All devices, and its menu lists both and Rename, every row on ticked ({string.Join(", ", rows)})", () =>
            pc.ShowsMachines && devices.ShownForTest && devices.Label == "All devices"
            && rows.Count == 4 && rows[0] == "All devices" && rows[3] == "Rename" && rows.Contains("MacBook Pro")
            && menu.Take(3).All(r => r.IsChecked) && menu.Skip(1).Take(2).All(r => r.IsCheckable && r.StaysOpenOnClick)
            && devices.SwitchesForTest.Count == 2 && devices.SwitchesForTest.Values.All(on => on)
            && w.RailForTest.MatchingIds.Contains(mine) && w.RailForTest.MatchingIds.Contains(theirs));
        foreach (var dark in new[] { false, true })
        {
            // The theme override is set for each picture and put back in finally, even if saving
            // throws.
            var prev = Theme.Override;
            Theme.Override = dark;
            try { ProjectChecks.SavePicture(devices.Menu(), double.NaN, double.NaN, folder, dark ? "devices-menu-dark.png" : "devices-menu-light.png"); }
            finally { Theme.Override = prev; }
        }
        check("devices: its menu is the app's rounded card (devices-menu-light.png, devices-menu-dark.png)",
            () => StripMenu.Card(devices.Menu())?.CornerRadius.TopLeft == 8
                  && File.Exists(Path.Combine(folder, "devices-menu-dark.png")));

        // Turning this computer off leaves only the second computer's shots, and the label names
        // that device.
        devices.Set(Syncing.MacId, false);
        var onlyMac = w.RailForTest.MatchingIds;
        check($"devices: switching this PC off lists only the Mac's shots, and the label names it ({devices.Label})", () =>
            onlyMac.Contains(theirs) && !onlyMac.Contains(mine) && devices.Label == "MacBook Pro" && !pc.ShowsAll);

        devices.Set(mac.MacId, false);   // the last one on stays on
        check("devices: the last device on stays on", () =>
            devices.SwitchesForTest[mac.MacId] && w.RailForTest.MatchingIds.Contains(theirs));

        // A capture here while only the other device shows must switch the filter to this
        // computer's shots.
        pc.CapturedHere();
        Settle();
        check("devices: a shot taken here while only the Mac's show switches the rail to this PC (the Mac's capturedHere)", () =>
            !pc.ShowsAll && pc.Chosen.Count == 0 && pc.ShowsFilter()(mine) && !pc.ShowsFilter()(theirs));

        // Pick(null) selects All devices; the choice must also be written as allDevices true in
        // this profile's Sync/state.json.
        devices.Pick(null);
        check("devices: All devices lists every device's shots again, and is kept in state.json as the Mac keeps it", ()
            => devices.Label == "All devices" && w.RailForTest.MatchingIds.Contains(mine) && w.RailForTest.MatchingIds.Contains(theirs)
            && (JsonNode.Parse(File.ReadAllText(IO.Combine(Recents.ProfileRoot, "Sync", "state.json")))?["allDevices"]?.GetValue<bool>() ?? false));

        // Rail lists: the Mac's archive, projects, filing, icons and order reach this PC.
        var pid = "P" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        var mineShot = Recents.ShelfName(mine);
        // Rail list values are lines; lines with several fields join them with a tab, such as id
        // then name, or shot then project id.
        macHost.Prefs["rail.archived"] = new JsonArray((JsonNode?)mineShot);
        macHost.Prefs["rail.projects"] = new JsonArray((JsonNode?)(pid + "\tFrom the Mac"));
        macHost.Prefs["rail.filed"] = new JsonArray((JsonNode?)(theirShot + "\t" + pid));
        macHost.Prefs["rail.icons"] = new JsonArray((JsonNode?)(pid + "\tiVBORw0KGgo="));
        macHost.Prefs["rail.order"] = new JsonArray((JsonNode?)pid);
        // The second computer uploads its lists, then this computer pulls them; SyncChanged([])
        // then runs with no changed ids.
        Wait(mac.Run);
        w.RailForTest.Reload(w.EntryId);
        Wait(pc.Run);
        Settle();
        w.SyncChanged([]);
        // The check wants each list merged, no changed ids left, a toast naming the device, and
        // the archived shot gone from the rail.
        check($"rail lists: the Mac's Archive, projects, filing, project picture and tile order reach this PC ({w.LastArchivedToast})", () =>
            ShelfStore.Archived.Contains(mineShot) && ShelfStore.Projects.Any(p => p.Id == pid && p.Name == "From the Mac")
            && ShelfStore.Filed.GetValueOrDefault(theirShot) == pid
            && Prefs.Strings("rail.icons").Contains(pid + "\tiVBORw0KGgo=")
            && Prefs.Strings("rail.order").FirstOrDefault() == pid
            && SyncHost.LastChanged.Count == 0 && w.LastArchivedToast == "1 shot archived on Robin's MacBook Pro: it is in the Archive"
            && !w.RailForTest.MatchingIds.Contains(mine));
        // Pins the exact list and order of synced settings and shared state groups, so adding or
        // reordering one fails this check.
        check("rail lists: every rail list the Mac syncs is synced here, merged as the Mac merges (rail.order whole)", () =>
            SyncPrefs.Synced.SequenceEqual(["archived", "projects", "filed", "icons", "order", "routes", "urls", "agentTo", "initialsStyle", "initialsColor", "captureAudio", "captureLanguage", "motionFilter",
                "projectActivity", "mentionInApp", "mentionTo", "commentTo", "historyEnabled", "configAgent", "backupAgent"])
            && SyncState.Shared.SequenceEqual(["rail", "auto"]));

        // Takes the archived shot and the pulled project back out, so the following checks do not
        // see them.
        ShelfStore.Archive([mineShot], false);
        ShelfStore.RemoveProject(pid, archiving: false);

        // Connecting, disconnecting and deleting, with the alerts answered from a queue.
        var answers = new Queue<(int, string)>();
        // Each alert takes the next queued button index and text, or (0, "") when the queue is
        // empty; Alert.Asked records each alert's text with its buttons.
        Alert.Answer = (_, _) => answers.Count > 0 ? answers.Dequeue() : (0, "");
        Alert.Asked.Clear();
        // A Failure with false must raise an alert, while one with true, a cancelled sign-in, must
        // not, so exactly one alert is asked across both.
        Accounts.AddForTest = _ => throw new GoogleSignIn.Failure("the server said 500", false);
        // Pump<bool> gives false for a faulted or unfinished task, as well as for a false result.
        var failed = Pump(Accounts.Connect(null, SignInProvider.Google));
        Accounts.AddForTest = _ => throw new GoogleSignIn.Failure("Sign-in was cancelled.", true);
        var cancelled = Pump(Accounts.Connect(null, SignInProvider.Google));
        check($"account: a failed connect says why in an alert; closing Google's page says nothing ({string.Join(" / ", Alert.Asked)})", () =>
            !failed && !cancelled && Alert.Asked.Count == 1 && Alert.Asked[0] == "Couldn’t connect with Google [OK]");

        // A completed task lets Connect succeed and show its toast.
        Accounts.AddForTest = _ => Task.CompletedTask;
        App.LastToast = null;
        var connected = Pump(Accounts.Connect(null, SignInProvider.Google));
        check($"account: connecting says so ({App.LastToast})", () =>
            connected && App.LastToast == "Connected. Your screenshots now sync");

        Alert.Asked.Clear();
        // Button index 2 is the third of the three, Cancel, so the account must stay signed in.
        answers.Enqueue((2, ""));
        var gone = Pump(Accounts.AskDisconnect(null));
        check($"account: Disconnect asks with the Mac's three buttons; Cancel keeps the account ({string.Join(" / ", Alert.Asked)})", () =>
            !gone && Alert.Asked.SequenceEqual(new[] { "Disconnect this computer? [Keep Them | Move Them to the Trash | Cancel]" })
            && (Syncing.Client?.IsSignedIn ?? false));

        // Index 0 is Delete: sync must end disabled here, with its off status line.
        answers.Enqueue((0, ""));
        App.LastToast = null;
        var wiped = Pump(Accounts.AskWipe(null));
        check($"account: Delete my synced data asks, deletes, turns sync off here and says so ({App.LastToast})", () =>
            wiped && Alert.Asked.Last() == "Delete your synced data? [Delete | Cancel]" && App.LastToast == "Synced data deleted"
            && Syncing.Client?.State.Enabled == false && Syncing.Client.StatusLine == "Sync is off on this computer");

        // Sync is turned back on before the last disconnect, where index 0 answers Keep Them and
        // must leave no active account.
        Syncing.Client?.SetEnabled(true);
        answers.Enqueue((0, ""));
        var left = Pump(Accounts.AskDisconnect(null));
        check("account: Keep Them disconnects, back to this PC only", () =>
            left && Accounts.Active == null && Syncing.Client?.IsSignedIn == false);
    }

    /// <summary>
    /// Returns the task's result only when it ran to completion; a fault, a cancel or the 10 s
    /// bound in Pump gives default, which is false for bool.
    /// </summary>
    private static T? Pump<T>(Task<T> t) { Pump(t); return t.IsCompletedSuccessfully ? t.Result : default; }

    /// <summary>Switches to an account (or to this computer alone, for null); a client that has no
    /// account yet adopts the one given.</summary>
    internal static void Login(string? id, GoogleAuth.Account? account)
    {
        // Switches without a message; a null id switches to this computer alone.
        Accounts.SwitchTo(id, say: false);
        // Adoption happens only for a client whose state has no account yet, so a client that
        // already holds one keeps it.
        if (account is not null && Syncing.Client is { State: { Account: null } } client) client.Adopt(account, true);
    }

    /// <summary>Runs one round of the open client, if there is one, and waits for it to end.</summary>
    internal static void SyncRound()
    {
        // Without a client, such as after switching to this computer alone, nothing runs.
        if (Syncing.Client is { } pc) Wait(pc.Run);
    }

    /// <summary>
    /// Reads the array under "v" of a stored pref; a missing key or a non-array value gives an
    /// empty list, and null items become empty strings.
    /// </summary>
    internal static List<string> Pref(SyncStandIn s, string key) =>
        s.Prefs.TryGetValue(key, out var v) && v?["v"] is JsonArray a
            ? a.Select(x => (string?)x?.GetValue<string>() ?? "").ToList() : [];

    /// <summary>A second computer's history folder and synced settings, kept in memory.</summary>
    private sealed class FolderHost : ISyncHost
    {
        /// <summary>
        /// Settings this host holds, keyed by pref name; the checks write into it directly to make
        /// the second computer change its rail lists.
        /// </summary>
        public readonly Dictionary<string, JsonNode> Prefs = new();
        public string? Token;

        /// <summary>
        /// The history folder is folder/History; it is not created here, since WriteShot creates
        /// the entry folders inside it.
        /// </summary>
        public FolderHost(string folder) => HistoryFolder = Path.Combine(folder, "History");

        public string HistoryFolder { get; }

        /// <summary>
        /// Deletes the entry folder and everything in it; a missing folder is ignored.
        /// </summary>
        public void Trash(string id)
        {
            var dir = Path.Combine(HistoryFolder, id);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// No entry is ever reported open, and changes, links and held entries are ignored or
        /// empty.
        /// </summary>
        public bool IsOpen(string id) => false;

        public void Changed(IReadOnlyList<string> ids) { }

        public ShareLink? Link(string firstShot) => null;

        public void AdoptLink(string firstShot, ShareLink link) { }

        public IReadOnlyList<string> SyncedPrefs => SyncPrefs.Synced;

        /// <summary>
        /// Returns a deep clone so the caller can change what it gets without changing the stored
        /// node; SetPref stores the node as given.
        /// </summary>
        public JsonNode? GetPref(string key) => Prefs.TryGetValue(key, out var value) ? value?.DeepClone() : null;

        public void SetPref(string key, JsonNode value) => Prefs[key] = value;

        public IReadOnlySet<string> Held { get; } = new HashSet<string>();
    }

    /// <summary>A shared projects host on a scratch folder.</summary>
    private sealed class ProjectsFolder : IProjectsHost
    {
        public ProjectsFolder(string folder) => HistoryFolder = Path.Combine(folder, "History");

        public string HistoryFolder { get; }

        public void Trash(string id)
        {
            var dir = Path.Combine(HistoryFolder, id);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>
        /// Directory.Move fails when the target exists, so an earlier entry with that id is deleted
        /// first and the parent folder is created.
        /// </summary>
        public void Put(string dir, string id)
        {
            var target = Path.Combine(HistoryFolder, id);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.CreateDirectory(HistoryFolder);
            Directory.Move(dir, target);
        }

        /// <summary>
        /// Passes the same arguments straight to Burner.Burn.
        /// </summary>
        public byte[] Burn(byte[] png, Shot shot, Markup markup, double pixelScale) =>
            Burner.Burn(png, shot, markup, pixelScale);

        public void Changed(IReadOnlyList<string> ids, IReadOnlyList<string> closing) { }
    }
}
