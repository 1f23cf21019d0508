using System.IO;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.Core;
using static TormeTec.Core.Shelves;
using TormeTec.App.Share;
using TormeTec.App.Sync;
using TormeTec.App.Capture;
using TormeTec.App.Native.Win32;
using SkiaSharp;
using System.Windows.Threading;

namespace TormeTec.App.Projects.Shared;

/// <summary>
/// Self-checks for shared projects against a stand-in server.
/// Runs on the UI thread, and restores the settings and closes the windows it opened.
/// </summary>
internal static class SharedChecks {
    private static T? Pump<T>(Task<T> t) {
        Pump((Task)t);
        return t.IsCompletedSuccessfully ? t.Result : default;
    }
    private static void Pump(Task t) {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        var frame = new DispatcherFrame();
        var pulse = new DispatcherTimer(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background, (_, _) => {
            if (t.IsCompleted || DateTime.UtcNow > deadline) frame.Continue = false;
        }, Dispatcher.CurrentDispatcher);
        pulse.Start();
        if (!t.IsCompleted) Dispatcher.PushFrame(frame);
        pulse.Stop();
        if (t.IsFaulted) AppLog.Write("shared check: " + (t.Exception?.InnerException?.GetType().Name + ": " + t.Exception?.InnerException?.Message));
    }
    private static SKBitmap Checkerboard(int w, int h) {
        var b = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
        var px = new SKColor[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++) px[y * w + x] = (x + y) % 2 == 0 ? SKColors.Black : SKColors.White;
        b.Pixels = px;
        return b;
    }
    private static CanvasWindow Window(int seed) {
        var bmp = seed == 7 ? Checkerboard(1200, 800) : DemoImage.Make(1200, 800, seed);
        var (m, imgs) = CaptureSession.Document(new FrozenScreen(new RECT { Left = 0, Top = 0, Right = 1200, Bottom = 800 }, 1, bmp, "shared"), new SKRectI(200, 150, 1000, 650));
        var w = new CanvasWindow(new CanvasController(m, imgs) { Visible = new Rct(0, 0, 1400, 900) }, m.Shots[0].Rect, 1, null);
        return w;
    }
    private static Item Mark(CanvasController c, Pt from, Pt to, CanvasController.Mods mods = CanvasController.Mods.None) {
        var before = c.Markup.Items.Select(i => i.Id).ToHashSet();
        c.PointerDown(from, mods, 4, 1);
        c.PointerMove(new Pt((from.X + to.X) / 2, (from.Y + to.Y) / 2), mods);
        c.PointerMove(to, mods);
        c.PointerUp(to, mods);
        c.ClearSelection();
        return c.Markup.Items.First(i => !before.Contains(i.Id));
    }
    /// <summary>Runs the checks; the two cards are turned on first.</summary>
    public static void Run(Action<string, Func<bool>> check, string folder) {
        check("shared: the Comments and Marks by person cards are hidden by default, as on the Mac", () =>
            !Prefs.ShowCommentsCard && !Prefs.ShowMarksByPersonCard);
        Prefs.ShowMarksByPersonCard = Prefs.ShowCommentsCard = true;

        var makeT = Sharing.MakeTransport;
        var token = Sharing.Token;
        var live = Prefs.HistoryPaused;
        var clip = Shares.ClipboardOverride;
        var opened = new List<CanvasWindow>();
        Prefs.HistoryPaused = false;
        try {
            Hidden(check, opened);
            Round(check, folder, opened);
        } catch (Exception e) when (e is IOException or InvalidOperationException or NullReferenceException or ProjectsFailure or KeyNotFoundException or ArgumentException) {
            check("shared: the checks ran to the end (" + e.GetType().Name + ": " + e.Message + ")", () => false);
        } finally {
            foreach (var w in opened) w.Close();
            SignInNudge.Showing?.Close();
            GoogleSignIn.ClientOverride = null;
            CaptureBar.CapturedBar = false;
            Sharing.MakeTransport = makeT;
            Sharing.Token = token;
            Sharing.ForTest(false);
            Sharing.Restart();
            ShelfStore.Current = null;
            ShelfStore.Showing = ShelfStore.View.Shots;
            Prefs.HistoryPaused = live;
            Shares.ClipboardOverride = clip;
        }
    }
    private static void Hidden(Action<string, Func<bool>> check, List<CanvasWindow> windows) {
        // deterministic: a real client id in the environment would sign these in
        GoogleSignIn.ClientOverride = null;
        if (Environment.GetEnvironmentVariable("TORMETEC_GOOGLE_CLIENT_ID") != null) {
            check("shared: hidden without sign-in (skipped: the environment sets a client)", () => true);
            return;
        }
        Sharing.Restart();
        var w = Window(5);
        windows.Add(w);
        var p = ShelfStore.AddProject("Private one", null);
        w.RefreshTilesForTest();
        check("shared: with sign-in off, no shared projects, no Join a Project… and no Share Project… in any menu", () =>
            !Sharing.On && w.Projects.PlusTile?.ContextMenu == null && !w.Projects.MenuOf(p.Id).Contains("Share Project…") && !w.Projects.MenuOf(p.Id).Contains("Copy Invite Link"));
        ShelfStore.RemoveProject(p.Id, false);

        // with sign-in off, the sign-in card doesn't show, not even after the second screenshot
        SignInNudge.ResetForTest();
        Prefs.SetNumber("nudge.signIn.captures", 0);
        Prefs.SetFlag("nudge.signIn.shown", false);
        SignInNudge.Captured(w, true);
        SignInNudge.Captured(w, true);
        check("shared: with sign-in off, no sign-in card after the second screenshot", () => SignInNudge.Showing == null);
    }
    private static void Round(Action<string, Func<bool>> check, string folder, List<CanvasWindow> windows) {
        var server = new ProjectsStandIn();
        var allonToken = server.Account("Allon", "allon@example.com");
        var allon = server.AcctOf("Allon");
        var dinaAcct = server.AcctOf("Dina");
        GoogleSignIn.ClientOverride = new GoogleClient("000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com", "check");
        Sharing.ForTest(true);
        Sharing.MakeTransport = _ => server.For(allonToken);
        Sharing.Token = () => allonToken;
        Sharing.Restart();
        var store = Sharing.Store;
        check("shared: with sign-in on and an account, shared projects are on", () => Sharing.On);
        var w = Window(6);
        windows.Add(w);

        // the first screenshot doesn't ask; the second one does; the third, inside the
        // week, doesn't; a week later it's back
        SignInNudge.ResetForTest();
        Prefs.SetNumber("nudge.signIn.captures", 0);
        Prefs.SetFlag("nudge.signIn.shown", false);
        Prefs.SetString("nudge.signIn.lastShown", null);
        SignInNudge.Captured(w, true);
        var afterFirst = SignInNudge.Showing;
        SignInNudge.Captured(w, true);
        var card = SignInNudge.Showing;
        check("sign-in card: not after the first screenshot, then after the second (" + string.Join(" | ", card?.Lines() ?? []) + ")", () =>
            afterFirst == null && card != null && card.Lines().Contains("Back up, sync and collaborate") && card.Lines().Contains("Sign in with Google")
            && card.Lines().Contains("Not now") && Prefs.Flag("nudge.signIn.shown", false));
        card?.Close();
        SignInNudge.Captured(w, true);
        var withinWeek = SignInNudge.Showing;
        var now = SignInNudge.Now;
        SignInNudge.Now = () => DateTime.UtcNow.AddDays(7.1);
        SignInNudge.Captured(w, true);
        var weekOn = SignInNudge.Showing;
        weekOn?.Close();
        SignInNudge.Now = now;
        check("sign-in card: Not now lasts a week, then it comes back on the next capture", () => withinWeek == null && weekOn != null);

        // the owner makes one; it shows with nothing on it and the owner's menu
        var made = Pump(store.Create("ZuluCheck", null));
        var pid = made?.Id ?? "";
        w.RefreshTilesForTest();
        check("shared: the owner makes a shared project; its tile shows with no faces and the owner's menu (" + string.Join(", ", w.Projects.SharedMenuOf(pid)) + ")", () =>
            made?.Role == SharedMerge.Role.Owner && w.Projects.TileOf(pid) != null && w.Projects.FacesOn(pid) == 0
            && w.Projects.SharedMenuOf(pid).SequenceEqual(["Share…", "Invite User…", "Copy Invite Link", "Notifications…", "Auto-File Sites", "Rename Project…", "Avatar…", "Delete Project…"])
            && w.Projects.PlusTile?.ContextMenu == null);

        // invite: a bad address is refused, a good one goes out and names the person
        var sheet = new InviteCard(pid);
        var refused = Pump(sheet.Invite("not-an-email", null));
        check("share card: something that isn't an address is not sent; the row says so", () =>
            !refused && sheet.Lines().Contains("That doesn’t look like an email address") && server.Mail.Count == 0);
        var empty = Pump(sheet.Invite("", null));
        check("share card: with nothing typed nothing is sent; the first row asks for an address", () =>
            !empty && sheet.Lines().Contains("Type an email address") && server.Mail.Count == 0);
        var sent = Pump(sheet.Invite("dina@studio.co", "Have a look"));
        check("share card: an invitation goes out, says so, and the invitee is listed (" + string.Join(" | ", sheet.Lines().Take(14)) + ")", () =>
            sent && server.Mail.Any(m => m.Item1 == "dina@studio.co" && m.Item2.Contains("/join/")) &&
            sheet.Lines().Contains("Invitation sent to dina@studio.co") && sheet.Lines().Contains("People with access")
            && sheet.Lines().Contains("dina@studio.co") && sheet.Lines().Contains("Allon (you)")
            && sheet.Rows.Rows is [{ Email: "" }] && sheet.NoteBox.Text == "");
        check("share card: it draws (share-sheet.png)", () => WindowShots.Save(sheet, Path.Combine(folder, "share-sheet.png")));
        sheet.Close();

        // the invite card's own checks
        InviteCardChecks.Run(check, folder, store, server);

        // invite link: makes the link, copies its join address
        Shares.ClipboardOverride = Path.Combine(folder, "invite-link.txt");
        var url = Pump(w.CopyInviteLink(pid));
        check("shared: Copy Invite Link turns the link on and copies its join address", () =>
            url != null && url.Contains("/join/") && File.ReadAllText(Shares.ClipboardOverride) == url
            && store.ProjectById(pid)?.Link?.On == true);
        Pump(store.SetLink(pid, false, ""));

        // the invited person signs in and joins; the owner's tile still shows no faces
        var dinaToken = server.Account("Dina", "dina@studio.co");
        var dinaFolder = Path.Combine(folder, "shared-dina");
        if (Directory.Exists(dinaFolder)) Directory.Delete(dinaFolder, true);
        var hostD = new FolderHost(dinaFolder);
        var dinaStore = new SharedProjects(Path.Combine(dinaFolder, "Projects", "state.json"), server.For(dinaToken), hostD, () => dinaToken);
        var raw = server.Mail.Last(m => m.Item1 == "dina@studio.co").Item2;
        // the invitee checks before joining, the code shows the project without a sign-in
        var peek = Pump(dinaStore.PeekAt(SharedMerge.JoinCode(raw)));
        check($"join: the code shows the project before joining, without a sign-in ({peek?.Name}, from {peek?.Inviter}, for {peek?.Email})", () =>
            peek != null && peek.Name == "ZuluCheck" && peek.Inviter == "Allon" && peek.People == 1 && peek.Email == "d***@studio.co" && peek.Role == SharedMerge.Role.Contributor);
        var joined = Pump(dinaStore.Join(SharedMerge.JoinCode(raw)));
        Pump(store.Run());
        w.RefreshTilesForTest();
        check("shared: the invited person joins; the owner's tile still shows no faces (the Mac's d8933ff)", () =>
            joined?.Id == pid && store.ProjectById(pid)?.Members.Count == 2
            && w.Projects.FacesOn(pid) == 0);

        // the first capture into the project, with the capture bar on
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = pid;
        CaptureBar.CapturedBar = true;
        var w2 = Window(7);
        windows.Add(w2);
        var red = Mark(w2.Controller, new Pt(300, 220), new Pt(520, 380), CanvasController.Mods.Alt); // Redaction
        Mark(w2.Controller, new Pt(800, 500), new Pt(650, 400), CanvasController.Mods.None);         // a rectangle
        w2.SaveToHistory(true);
        var id = w2.EntryId;
        var name = Recents.ShelfName(id);
        check("shared bar: the first capture into the project says so (" + w2.SharedBarText + "; " + string.Join(", ", w2.SharedBarButtons) + ")", () =>
            store.ProjectOfShot(name) == pid && w2.SharedBarText.StartsWith("This screenshot is now in ZuluCheck, a shared project") && w2.SharedBarText.Contains("(2 people)")
            && w2.SharedBarButtons.SequenceEqual(["Keep private", "Delete  Ctrl+Z", "Got it"]));
        check("shared: its shot stays out of sync (it goes up with its project)", () => Sharing.KeptOut(id));
        Pump(store.Run());
        check("shared: a fresh capture waits out its Undo seconds", () => !server.Ops.Any(o => o.Contains(id)));
        store.Now = () => DateTime.UtcNow.AddSeconds(7);
        Pump(store.Run());
        check("shared: after its Undo seconds the capture goes up", () => server.Ops.Any(o => o.StartsWith("commit allon") && o.Contains(id)));
        // its redacted shot is burned in; the redaction's pixels never leave the PC
        var files = store.Entries.GetValueOrDefault(id)?.Files ?? new Dictionary<string, string>();
        var fn = "shot-" + name + ".png";
        SKBitmap? up;
        if (files.TryGetValue(fn, out var sha) && server.File(pid, sha) is { } sb) up = SKBitmap.Decode(sb); else up = null;
        SKBitmap? here; Shot? shot; int differ;
        try {
            here = SKBitmap.Decode(Path.Combine(Recents.Folder, id, fn));
            try {
                shot = Recents.Load(id).Markup.Shots[0];
                var v = red.Rect.Standardized; differ = 0;
                for (var y = (int)(v.MinY - shot.Origin.Y) + 2; y < (int)(v.MaxY - shot.Origin.Y) - 2; y += 7)
                    for (var x = (int)(v.MinX - shot.Origin.X) + 2; x < (int)(v.MaxX - shot.Origin.X) - 2; x += 7)
                        if (up != null && here != null && up.GetPixel(x, y) != here.GetPixel(x, y)) differ++;
                check($"shared: the redaction's pixels never leave the PC (burned in before upload: {differ} samples differ)", () =>
                    up != null && here != null && differ > 10 && up.GetPixel((int)(shot.Rect.MaxX - shot.Origin.X) - 5, (int)(shot.Rect.MaxY - shot.Origin.Y) - 5) == here.GetPixel((int)(shot.Rect.MaxX - shot.Origin.X) - 5, (int)(shot.Rect.MaxY - shot.Origin.Y) - 5));
            } finally { here?.Dispose(); }
        } finally { up?.Dispose(); }

        // later captures offer Undo, and undoing one keeps it off the server
        store.ToldAbout(pid);
        var w3 = Window(8);
        windows.Add(w3);
        w3.SaveToHistory(true);
        var id3 = w3.EntryId;
        check("shared bar: later captures offer Undo (" + w3.SharedBarText + "; " + string.Join(", ", w3.SharedBarButtons) + ")", () =>
            w3.SharedBarText == "Shared with ZuluCheck · 2 people" && w3.SharedBarButtons.SequenceEqual(["Undo  Ctrl+Z", "Keep private"]));
        store.Now = () => DateTime.UtcNow; w3.UndoShared();
        store.Now = () => DateTime.UtcNow.AddSeconds(7); Pump(store.Run());
        check("shared: Undo deletes it and it never reaches the server", () =>
            !server.Ops.Any(o => o.Contains(id3)) && !Recents.Entries().Any(e => e.Id == id3) && w3.SharedBarText == "");

        // with the capture bar off, no bar shows and the capture still goes up
        CaptureBar.CapturedBar = false; store.Now = () => DateTime.UtcNow;
        var w4 = Window(9);
        windows.Add(w4);
        w4.SaveToHistory(true);
        var id4 = w4.EntryId; var name4 = Recents.ShelfName(id4);
        check("shared bar: none after a capture into a shared project, as the Mac's d9dc1d6 (" + w4.SharedBarText + "; " + string.Join(", ", w4.SharedBarButtons) + ")", () =>
            w4.SharedBarText == "" && store.ProjectOfShot(name4) == pid && !store.FirstCaptureHere(pid));
        store.Now = () => DateTime.UtcNow.AddSeconds(7); Pump(store.Run());
        check("shared: with no bar the capture still goes up after its seconds", () => server.Ops.Any(o => o.StartsWith("commit allon") && o.Contains(id4)));

        // the other member gets the shot
        Pump(dinaStore.Run());
        var dinaCanvas = Path.Combine(hostD.HistoryFolder, id, "canvas.json");
        check("shared: the other member gets the shot", () => File.Exists(dinaCanvas) && dinaStore.ProjectOfShot(name) == pid);

        // her mark reaches the open shot here; hiding her leaves it off the screen,
        // never out of the shot; the redaction always shows
        var dinasArrow = Item.Arrow(new Pt(400, 600), new Pt(500, 450), 3, 2) with { By = dinaAcct };
        var m = CanvasFile.Parse(File.ReadAllText(dinaCanvas), null);
        File.WriteAllText(dinaCanvas, (m with { Markup = m.Markup with { Items = [.. m.Markup.Items, dinasArrow] } }).ToJson());
        dinaStore.Saved(id, name);
        Pump(dinaStore.Run()); Pump(store.Run());
        var people = w2.MarksByPersonNow();
        check("marks by person: her mark reaches this PC's open shot and the sidebar names you both (" + string.Join(", ", people?.Persons.Select(p => $"{p.Name} {p.Marks}") ?? []) + ")", () =>
            w2.Controller.Markup.Items.Any(i => i.Id == dinasArrow.Id) && people is { Persons: [{ You: true }, { Name: "Dina", Marks: 1 }] }
            && w2.MarksCardForTest != null);
        Sharing.SetHidden(dinaAcct, true, pid);
        var shown = w2.Controller.Shown.Items.Select(i => i.Id).ToList();
        check("marks by person: hiding Dina leaves her mark out of the screen and Copy, never out of the shot; redactions always show", () =>
            !shown.Contains(dinasArrow.Id) && shown.Contains(red.Id)
            && w2.Controller.Markup.Items.Any(i => i.Id == dinasArrow.Id)
            && w2.Controller.Scene(false, true).Markup.Items.Any(i => i.Id == dinasArrow.Id)
            && w2.MarksByPersonNow()?.Persons[1].Hidden == true);
        Sharing.SetHidden(dinaAcct, false, pid);

        // an invitation waiting for this account is offered
        var ramiToken = server.Account("Rami", "rami@other.com");
        var ramiFolder = Path.Combine(folder, "shared-rami");
        if (Directory.Exists(ramiFolder)) Directory.Delete(ramiFolder, true);
        var hostR = new FolderHost(ramiFolder);
        var ramiStore = new SharedProjects(Path.Combine(ramiFolder, "Projects", "state.json"), server.For(ramiToken), hostR, () => ramiToken);
        var site = Pump(ramiStore.Create("Site", null));
        Pump(ramiStore.Invite(site!.Id, ["allon@example.com"], ""));
        SharedProjects.Invitation? offered = null;
        Action<SharedProjects.Invitation> offer = i => offered = i;
        Sharing.Invited += offer;
        store.Offers = true;
        Pump(store.Run());
        Sharing.Invited -= offer;
        check("invitation: one waiting for this account is offered (" + offered?.Peek.Name + " from " + offered?.Peek.Inviter + ")", () =>
            offered?.Project == site.Id && offered.Peek.Name == "Site" && offered.Peek.Inviter == "Rami");
        // the Join sheet says it and accepts without the code
        string? joinedId = null;
        var accept = JoinSheet.ForTest("", offered?.Peek, offered?.Project, p => { joinedId = p; w.Joined(p); });
        check("invitation: the Join sheet says it (" + string.Join(" | ", accept.Lines()) + ")", () =>
            accept.Lines().Contains("Rami invited you to Site") && accept.Lines().Contains("Join"));
        Pump(accept.JoinNow());
        w.RefreshTilesForTest();
        check("invitation: Join accepts it without a code; the project shows, its tile in the strip", () =>
            joinedId == site.Id && Sharing.Store.ProjectById(site.Id)?.You != null && Sharing.Store.Invitations.Count == 0
            && ShelfStore.Current == site.Id && w.Projects.TileOf(site.Id) != null
            && w.Projects.SharedMenuOf(site.Id).Contains("People…") && w.Projects.SharedMenuOf(site.Id).Contains("Leave Project…"));
        var again = JoinSheet.ForTest("", offered?.Peek, offered?.Project, _ => { });
        check("invitation: opened again, it says you're already in it, with one OK", () =>
            again.Lines().Contains("You’re already in Site") && again.Lines().SequenceEqual(again.Lines().Where(l => l != "Join")) && again.Lines().Contains("OK"));

        // a shot in someone else's project: their marks can't be removed, new ones are
        // signed under this account
        var dShot = Guid.NewGuid();
        var dName = "20261126-120000-D1A2";
        var dFolder = Path.Combine(hostR.HistoryFolder, dName);
        Directory.CreateDirectory(dFolder);
        var hers = Item.Arrow(new Pt(100, 100), new Pt(300, 200), 3, 2) with { By = server.AcctOf("Rami") };
        var dir = new Markup([new Shot(dShot, Pt.Zero, new(600, 400), new Rct(0, 0, 600, 400))], 1, [hers]);
        File.WriteAllText(Path.Combine(dFolder, "canvas.json"), new CanvasFile(dir, 1, null, CanvasFile.ToCreated(DateTime.UtcNow)).ToJson());
        using (var px = DemoImage.Make(600, 400, 9)) File.WriteAllBytes(Path.Combine(dFolder, "shot-" + Markup.Uuid(dShot) + ".png"), Exporter.Png(px));
        ramiStore.Add([(dName, Markup.Uuid(dShot))], site.Id);
        Pump(ramiStore.Run()); Pump(store.Run());
        w2.OpenEntry(dName);
        var c = w2.Controller;
        c.SelectAll(); c.DeleteSelection();
        var kept = c.Markup.Items.Any(i => i.Id == hers.Id);
        var mine = Mark(c, new Pt(400, 300), new Pt(250, 250));
        check("shared: in someone else's shot, their marks can't be deleted or picked here, and a new mark is signed (" + mine.By?[..6] + ")", () =>
            kept && c.Hit(new Pt(200, 150))?.Id != hers.Id && mine.By == allon && store.Reporter(Markup.Uuid(dShot)) == server.AcctOf("Rami"));

        // leaving takes the project away
        Pump(store.Leave(site.Id));
        w.RefreshTilesForTest();
        check("shared: leaving takes the project's tile away", () => Sharing.Store.ProjectById(site.Id) == null && w.Projects.TileOf(site.Id) == null);
        store.Now = () => DateTime.UtcNow;
    }

    /// <summary>A host that keeps its history in a folder of its own.</summary>
    sealed class FolderHost(string folder) : IProjectsHost {
        public string HistoryFolder { get; } = Path.Combine(folder, "History");
        public void Trash(string id) {
            var p = Path.Combine(HistoryFolder, id);
            for (var i = 0; i < 10 && Directory.Exists(p); i++) {
                try { Directory.Delete(p, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Thread.Sleep(100); }
            }
        }
        public void Put(string dir, string id) {
            var to = Path.Combine(HistoryFolder, id);
            if (Directory.Exists(to)) Directory.Delete(to, true);
            Directory.CreateDirectory(HistoryFolder);
            Directory.Move(dir, to);
        }
        public byte[] Burn(byte[] png, Shot shot, Markup markup, double pixelScale) => Burner.Burn(png, shot, markup, pixelScale);
        public void Changed(IReadOnlyList<string> ids, IReadOnlyList<string> closing) { }
    }
}
