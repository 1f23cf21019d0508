using System.Windows.Controls;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Sync;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// The shared tiles and what they do, against ProjectsStandIn: red numbers,
/// opened entries never coming back new, the menu by role, Avatar… for members
/// too, moves out of a project and between projects, and rail.order.
internal static class SharedTileChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        var prevFol = Recents.FolderOverride;
        var prevProf = Recents.ProfileOverride;
        var prevTransport = Sharing.MakeTransport;
        var prevToken = Sharing.Token;
        Recents.FolderOverride = Path.Combine(folder, "sharedtiles");
        Recents.ProfileOverride = null;
        if (Directory.Exists(Recents.Root)) Directory.Delete(Recents.Root, true);
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        var prevShots = ShelfStore.Take();
        try
        {
            Tiles(check, folder);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NullReferenceException or ProjectsFailure or KeyNotFoundException or ArgumentException)
        {
            check($"shared tiles: the checks ran to the end ({ex.GetType().Name}: {ex.Message})", () => false);
        }
        finally
        {
            ShelfStore.Restore(prevShots);
            ShelfStore.Showing = ShelfStore.View.Shots;
            ShelfStore.Current = null;
            Recents.FolderOverride = prevFol;
            Recents.ProfileOverride = prevProf;
            GoogleSignIn.ClientOverride = null;
            Sharing.MakeTransport = prevTransport;
            Sharing.Token = prevToken;
            Sharing.ForTest(false);
            Sharing.Restart();
        }
    }

    private static string Keep(int n)
    {
        var one = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(200, 140, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        using (var can = new SkiaSharp.SKCanvas(one))
            can.Clear(new SkiaSharp.SKColor((byte)(n * 47 % 256), 90, (byte)(n * 31 % 256)));
        var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(200, 140), new Rct(0, 0, 200, 140));
        var markup = new Markup(new[] { shot }, 1, new[] { Item.Arrow(new Pt(20, 20), new Pt(120, 90), 0, 2) });
        var entryName = Recents.NewId(new DateTime(2026, 11, 26, 15, 0, 0).AddSeconds(n));
        return Recents.Save(markup, new Dictionary<Guid, ShotImage> { [shot.Id] = new(one, 2) }, one, entryName);
    }

    /// A shot of hers in her history folder.
    private static (string name, string shotId) Hers(FolderHost h, int n)
    {
        var name = $"20261126-16{n:00}00-D{n:000}";
        var sid = Guid.NewGuid();
        var dir = Path.Combine(h.HistoryFolder, name);
        Directory.CreateDirectory(dir);
        var markup = new Markup(new[] { new Shot(sid, Pt.Zero, new Sz(200, 140), new Rct(0, 0, 200, 140)) }, 1, Array.Empty<Item>());
        File.WriteAllText(Path.Combine(dir, "canvas.json"),
            new CanvasFile(markup, 1, null, CanvasFile.ToCreated(DateTime.UtcNow)).ToJson());
        using (var one = new SkiaSharp.SKBitmap(200, 140, false))
        {
            one.Erase(new SkiaSharp.SKColor((byte)(n * 40 % 256), 200, 80));
            File.WriteAllBytes(Path.Combine(dir, "shot-" + Markup.Uuid(sid) + ".png"), one.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        }
        return (name, Markup.Uuid(sid));
    }

    /// A bare canvas window; never shown.
    private static CanvasWindow Window()
    {
        var markup = new Markup(new[] { new Shot(Pt.Zero, new Sz(10, 10), new Rct(0, 0, 10, 10)) }, 1, Array.Empty<Item>());
        return new CanvasWindow(new CanvasController(markup, new Dictionary<Guid, ShotImage>()),
            new Rct(0, 0, 10, 10), 1, null);
    }
    private static string? Said => Capsule.Last?.Item1;
    private static string Name(string id) => Recents.ShelfName(id);

    private static void Until(Func<bool> done, double seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var frame = new System.Windows.Threading.DispatcherFrame();
        var tick = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(20), System.Windows.Threading.DispatcherPriority.Background, (_, _) =>
        {
            if (done() || DateTime.UtcNow > deadline) frame.Continue = false;
        }, System.Windows.Threading.Dispatcher.CurrentDispatcher);
        tick.Start();
        if (!done()) System.Windows.Threading.Dispatcher.PushFrame(frame);
        tick.Stop();
    }
    private static T? Pump<T>(Task<T> t)
    {
        Until(() => t.IsCompleted, 10);
        return t.IsCompletedSuccessfully ? t.Result : default;
    }
    private static void Pump(Task t) => Until(() => t.IsCompleted, 10);

    /// A real Escape keypress delivered to the element, as the framework sends it.
    private static bool PressEscape(System.Windows.UIElement inside)
    {
        using var src = new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters("TormeTec escape check") { WindowStyle = 0 });
        var key = new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice, src, 0, System.Windows.Input.Key.Escape)
        {
            RoutedEvent = System.Windows.Input.Keyboard.PreviewKeyDownEvent,
        };
        inside.RaiseEvent(key);
        return key.Handled;
    }

    private static void Tiles(Action<string, Func<bool>> check, string folder)
    {
        var server = new ProjectsStandIn();
        var myToken = server.Account("Ari", "ari@example.com");
        var net = new Flaky(server.For(myToken));
        GoogleSignIn.ClientOverride = new GoogleClient("000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com", "check");
        Sharing.ForTest(true);
        Sharing.MakeTransport = _ => net;
        Sharing.Token = () => myToken;
        Sharing.Restart();
        var store = Sharing.Store;
        if (store == null || !Sharing.On)
        {
            check("shared tiles: shared projects are on for the check", () => false);
            return;
        }
        var clock = DateTime.UtcNow;
        store.Now = () => clock;
        void Tick() => clock = clock.AddSeconds(7);
        var dinaToken = server.Account("Dina", "dina@studio.example");
        var dinaFolder = Path.Combine(folder, "sharedtiles-dina");
        if (Directory.Exists(dinaFolder)) Directory.Delete(dinaFolder, true);
        var dinaHost = new FolderHost(dinaFolder);
        var dina = new SharedProjects(Path.Combine(dinaFolder, "Projects", "state.json"), server.For(dinaToken), dinaHost, () => dinaToken) { Now = () => clock };
        var pid = Pump(dina.Create("Studio", null))!.Id;

        string State() =>
            $"here: {string.Join(" ", store.Entries.Where(e => e.Value.Project == pid).Select(e => $"{e.Key[^4..]} r{e.Value.Rev}{(e.Value.Fresh ? " new" : "")}"))}; "
            + $"at Dina's: {string.Join(" ", dina.Entries.Where(e => e.Value.Project == pid).Select(e => $"{e.Key[^4..]} r{e.Value.Rev}{(e.Value.Dirty ? " dirty" : "")}"))}; "
            + $"project rev {store.ProjectById(pid)?.Rev}, {store.ProjectById(pid)?.Shots} shots on the server, role {store.ProjectById(pid)?.Role}";

        var d1 = Hers(dinaHost, 1);
        dina.Captured(d1.shotId, pid, null);
        dina.Saved(d1.name, d1.shotId);
        Tick();
        Pump(dina.Run());
        Pump(dina.Invite(pid, new[] { "ari@example.com" }, ""));
        Pump(store.Run());
        Pump(store.Accept(pid));
        Pump(store.Run());
        check($"shared tiles: the shots there before this PC joined are not new ({store.NewShots(pid)} new; {State()})",
            () => store.ProjectOfShot(d1.shotId) == pid && store.NewShots(pid) == 0 && store.ProjectById(pid)?.Role == SharedMerge.Role.Contributor);

        var d2 = Hers(dinaHost, 2);
        var d3 = Hers(dinaHost, 3);
        foreach (var d in new[] { d2, d3 })
        {
            dina.Captured(d.shotId, pid, null);
            dina.Saved(d.name, d.shotId);
        }
        Tick();
        Pump(dina.Run());
        Pump(store.Run());
        var window = Window();
        try
        {
            window.RefreshTilesForTest();
            var strip = window.Projects;
            check($"shared tiles: the red number counts her two new shots, no faces ({strip.NewOf(pid) ?? "none"}, {strip.FacesOn(pid)} faces; {State()})",
                () => store.NewShots(pid) == 2 && strip.NewOf(pid) == "2" && strip.FacesOn(pid) == 0);
            var menu = strip.SharedMenuOf(pid);
            check("shared tiles: a member's menu has Avatar… while there is no picture (" + string.Join(", ", menu) + ")",
                () => menu.Contains("Avatar…") && menu.Contains("Leave Project…") && !menu.Contains("Rename Project…") && ProjectImages.CanChange(pid));
            window.OpenEntry(d2.name);
            window.RefreshTilesForTest();
            check($"shared tiles: opening one counts down ({strip.NewOf(pid) ?? "none"}; {State()})",
                () => store.NewShots(pid) == 1 && strip.NewOf(pid) == "1");
            window.OpenEntry(d3.name);
            window.RefreshTilesForTest();
            check($"shared tiles: and at none it goes (both had been in: {store.Entries.ContainsKey(d2.name) && store.Entries.ContainsKey(d3.name)})",
                () => store.Entries.ContainsKey(d2.name) && store.Entries.ContainsKey(d3.name) && store.NewShots(pid) == 0 && strip.NewOf(pid) == null);

            var otherFolder = Path.Combine(folder, "sharedtiles-other");
            if (Directory.Exists(otherFolder)) Directory.Delete(otherFolder, true);
            var other = new SharedProjects(Path.Combine(otherFolder, "Projects", "state.json"), server.For(myToken), new FolderHost(otherFolder), () => myToken) { Now = () => clock };
            Pump(other.Run());
            check($"shared tiles: a second computer of yours joining late counts nothing new (it had none of it; {other.NewShots(pid)} new)",
                () => other.ProjectById(pid) != null && other.NewShots(pid) == 0 && !other.HasNew(pid));
            var d9 = Hers(dinaHost, 9);
            dina.Captured(d9.shotId, pid, null);
            dina.Saved(d9.name, d9.shotId);
            Tick();
            Pump(dina.Run());
            Pump(store.Run());
            Pump(other.Run());
            check($"shared tiles: her next shot is new on both your computers ({store.NewShots(pid)} here, {other.NewShots(pid)} there)",
                () => store.NewShots(pid) == 1 && other.NewShots(pid) == 1 && other.HasNew(pid));
            window.OpenEntry(d9.name);
            Pump(store.Run());
            Pump(other.Run());
            check($"shared tiles: opened here, it is no longer new on your other computer ({store.NewShots(pid)} here, {other.NewShots(pid)} there)",
                () => store.NewShots(pid) == 0 && other.NewShots(pid) == 0 && !other.HasNew(pid));
            var again = new SharedProjects(Path.Combine(otherFolder, "Projects", "state.json"), server.For(myToken), new FolderHost(otherFolder), () => myToken) { Now = () => clock };
            Pump(again.Run());
            check($"shared tiles: and after a relaunch nothing old turns new ({again.NewShots(pid)} new)",
                () => again.NewShots(pid) == 0 && !again.HasNew(pid));

            Keep(1);
            ShelfStore.Showing = ShelfStore.View.Shots;
            ShelfStore.Current = null;
            window.RailView.Reload(null);
            window.RefreshTilesForTest();
            var listed = window.RailView.MatchingIds.Count;
            check($"shared tiles: the All tile says what All lists, without the shared project's shots ({strip.AllBadge ?? "none"} over {window.RailTitleText})",
                () => listed >= 1 && strip.AllBadge == listed.ToString() && window.RailTitleText == $"All shots ({listed})" && !window.RailView.MatchingIds.Contains(d2.name));

            Rail.ClickMenuForTest(window.RailView.MenuFor(new[] { d2.name }), "Remove from Studio", null);
            check($"shared tiles: a member can't take out someone else's shot: \"{Said}\" (hers known here {store.EntryOfShot(d2.shotId) != null}, by {store.AddedBy(d2.shotId)?.Substring(0, 6) ?? "none"})",
                () => store.ProjectOfShot(d2.shotId) == pid && !store.CanTakeOut(d2.shotId) && Said == "Only Dina or the owner can take this shot out of Studio");

            var mine = Keep(2);
            store.Captured(Name(mine), pid, null);
            store.Saved(mine, Name(mine));
            Tick();
            Pump(store.Run());
            Pump(dina.Run());
            var owns = dina.CanTakeOut(Name(mine));
            var going = dina.TakeOut(new[] { Name(mine) }, null, true);
            var gone = Pump(dina.WaitGone(going, _ => Task.CompletedTask));
            Pump(store.Run());
            check($"shared tiles: the owner takes out a member's shot; it goes to the member's Trash, the owner keeps hers (gone {gone})",
                () => owns && gone && store.ProjectOfShot(Name(mine)) == null && Recents.TrashItems().ContainsKey(mine) && File.Exists(Path.Combine(dinaHost.HistoryFolder, mine, "canvas.json")));

            var m1 = Keep(3);
            store.Captured(Name(m1), pid, null);
            store.Saved(m1, Name(m1));
            Tick();
            Pump(store.Run());
            Pump(dina.Run());
            var going1 = store.TakeOut(new[] { Name(m1) }, null, true);
            Pump(dina.SetStatus(m1, SharedWork.Status.Done, null));
            Tick();
            Pump(store.Run());
            Pump(store.Run());
            Pump(dina.Run());
            check($"shared tiles: a shot moved out stays out though someone changed it meanwhile (here in {store.ProjectOfShot(Name(m1)) ?? "none"}, leaving {store.IsLeaving(m1)}, at Dina's {dina.Entries.ContainsKey(m1)})",
                () => going1.Count == 1 && store.ProjectOfShot(Name(m1)) == null && !store.Entries.ContainsKey(m1) && !dina.Entries.ContainsKey(m1));

            var second = Pump(store.Create("Second", null))!.Id;
            var m2 = Keep(4);
            store.Captured(Name(m2), pid, null);
            store.Saved(m2, Name(m2));
            Tick();
            Pump(store.Run());
            var moving = store.TakeOut(new[] { Name(m2) }, second, true);
            var atOnce = store.ProjectOfShot(Name(m2)) == second;
            var done2 = Pump(store.WaitGone(moving, _ => Task.CompletedTask));
            Tick();
            Pump(store.Run());
            Pump(dina.Run());
            check($"shared tiles: moved to another shared project, it shows there at once and goes up there (at once {atOnce}, in {store.ProjectOfShot(Name(m2)) ?? "none"}, r{store.Entries.GetValueOrDefault(m2)?.Rev}, at Dina's {dina.Entries.ContainsKey(m2)})",
                () => atOnce && done2 && store.ProjectOfShot(Name(m2)) == second
                    && store.Entries.GetValueOrDefault(m2) is { } entry && entry.Rev > 0 && !entry.Deleted
                    && Recents.Load(m2) != null && !dina.Entries.ContainsKey(m2));

            var keptOrder = ProjectStrip.Order;
            ProjectStrip.Order = new List<string> { second, pid };
            window.RefreshTilesForTest();
            var shownOrder = window.Projects.ProjectIdsShown;
            ProjectStrip.Order = new List<string> { pid, second };
            window.RefreshTilesForTest();
            var shownAgain = window.Projects.ProjectIdsShown;
            ProjectStrip.Order = keptOrder;
            window.RefreshTilesForTest();
            check("shared tiles: shared projects show in the synced order (rail.order) like the Mac's (" + string.Join(" ", shownOrder.Select(x => x == pid ? "Studio" : x == second ? "Second" : "other")) + ")",
                () => shownOrder.IndexOf(second) >= 0 && shownOrder.IndexOf(second) < shownOrder.IndexOf(pid) && shownAgain.IndexOf(pid) < shownAgain.IndexOf(second));

            store.TakeOut(new[] { d1.shotId }, null, false);
            var outFirst = store.ProjectOfShot(d1.shotId) == null;
            Pump(store.Run());
            check($"shared tiles: a move out the project refuses puts the shot back ({store.ProjectOfShot(d1.shotId) ?? "none"}, told {store.RefusedForTest.Count})",
                () => outFirst && store.ProjectOfShot(d1.shotId) == pid && store.RefusedForTest.Contains(d1.shotId) && !store.IsLeaving(d1.name));

            var d4 = Hers(dinaHost, 4);
            dina.Captured(d4.shotId, pid, null);
            dina.Saved(d4.name, d4.shotId);
            Tick();
            Pump(dina.Run());
            net.FailGets = true;
            Pump(store.Run());
            net.FailGets = false;
            var missed = !store.Entries.ContainsKey(d4.name) && Recents.Load(d4.name) == null;
            Pump(store.Run());
            check($"shared tiles: a shot whose download failed is asked for again next round (missed {missed}, at Dina's r{dina.Entries.GetValueOrDefault(d4.name)?.Rev}, here {store.Entries.ContainsKey(d4.name)}; {State()})",
                () => missed && store.Entries.ContainsKey(d4.name) && store.ProjectOfShot(d4.shotId) == pid && Recents.Load(d4.name) != null);

            byte[]? picture;
            using (var demo = DemoImage.Make(300, 300, 5))
                picture = ProjectImages.Normalize(demo, true);
            var set = picture != null && Pump(SharedIcons.Set(pid, picture));
            window.RefreshTilesForTest();
            var after = strip.SharedMenuOf(pid);
            check("shared tiles: a member's first picture is taken; then Avatar… goes from the menu (" + string.Join(", ", after) + ")",
                () => set && store.ProjectById(pid)?.Icon is { Length: > 0 } && !ProjectImages.CanChange(pid) && !after.Contains("Avatar…"));
        }
        finally
        {
            window.Close();
        }

        var escapeId = Pump(store.Create("Escape check", null))!.Id;
        var share = new InviteCard(escapeId, false, 760, null);
        share.EmailBox.Text = "typed@tormetec.example";
        var handled = PressEscape(share.EmailBox);
        check($"shared tiles: Escape in the Share card's email box closes it, nothing sent (handled {handled})",
            () => handled && share.Escaped && server.Mail.All(m => m.Item1 != "typed@tormetec.example"));
        share.Close();

        var join = JoinSheet.ForTest("code", new SharedProjects.Peek("Studio", null, 2, 2, "Dina", SharedMerge.Role.Contributor, null, pid), null, _ => { });
        check("shared tiles: the Join sheet draws (join-sheet.png)",
            () => WindowShots.Save(join, Path.Combine(folder, "join-sheet.png")));
        check("shared tiles: the Join sheet's top is the invitation page's wallpaper photo with the Invitation chip, not a purple band (Mac bc45678)",
            () => join.CoverIsPhotoWithChip && typeof(JoinSheet).Assembly.GetManifestResourceInfo("invite-cover.jpg") != null);
        var joinHandled = join.Content is System.Windows.UIElement content && PressEscape(content);
        check("shared tiles: Escape closes the Join sheet", () => joinHandled && join.Escaped);
        join.Close();
    }

    /// A transport whose GETs fail while FailGets is set, to show a shot whose
    /// download didn't stick is asked for again on the next round. Calls and puts go through.
    private sealed class Flaky(ISyncTransport real) : ISyncTransport
    {
        public bool FailGets;
        public Task<(int Status, System.Text.Json.Nodes.JsonObject? Body)> Call(System.Text.Json.Nodes.JsonObject body) => real.Call(body);
        public Task<byte[]> Get(string url) => FailGets ? Task.FromException<byte[]>(new System.Net.Http.HttpRequestException("lost")) : real.Get(url);
        public Task<int> Put(string url, IReadOnlyDictionary<string, string> headers, byte[] data) => real.Put(url, headers, data);
    }

    /// Another PC: its own history folder at the same server.
    private sealed class FolderHost(string folder) : IProjectsHost
    {
        public string HistoryFolder { get; } = Path.Combine(folder, "History");
        public void Trash(string id)
        {
            var dir = Path.Combine(HistoryFolder, id);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        public void Put(string dir, string id)
        {
            var final = Path.Combine(HistoryFolder, id);
            if (Directory.Exists(final)) Directory.Delete(final, true);
            Directory.CreateDirectory(HistoryFolder);
            Directory.Move(dir, final);
        }
        public byte[]? Burn(byte[] png, Shot shot, Markup markup, double pixelScale) => null;
        public void Changed(IReadOnlyList<string> ids, IReadOnlyList<string> closing) { }
    }
}
