using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace TormeTec.App.Sync;

/// <summary>The sync side of -SelfCheck, kept out of Program.cs where it belongs.</summary>
internal static class SyncChecks
{
    /// <summary>
    /// Running the work on the thread pool means its awaits never need the calling thread back, so
    /// blocking that thread on the result cannot wait on itself.
    /// </summary>
    static void Wait(Func<Task> work) => Task.Run(work).GetAwaiter().GetResult();

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Everything the run replaces is put back afterwards, because the check leaves the app running and one of these takes effect the moment it is written.
        Func<ISyncTransport> transport = Syncing.MakeTransport;
        var color = Prefs.Color;
        bool paused = Prefs.HistoryPaused;
        try
        {
            Hidden(check);
            Pieces(check, folder);
            Prefs.HistoryPaused = false;  // the rest of the run takes its own captures
            Round(check, folder);
        }
        // A failure on the way is reported as one failed check, naming what went wrong, instead of ending the whole self-check.
        catch (Exception e) when (e is IOException or InvalidOperationException or HttpRequestException or UnauthorizedAccessException)
        { check($"sync: the checks ran to the end ({e.GetType().Name}: {e.Message})", () => false); }
        finally
        {
            Syncing.MakeTransport = transport;
            GoogleSignIn.ClientOverride = null;
            Prefs.Color = color;
            Prefs.HistoryPaused = paused;
            // Inline and InMemory go back to false whatever they were before, unlike Color and
            // HistoryPaused, which get their saved values back.
            SyncHost.Inline = false;
            TokenStore.InMemory = false;
            Syncing.Stop();
            Syncing.Timed = true;
        }
    }

    /// <summary>Nothing shows until there is a Google client to sign in with.</summary>
    static void Hidden(Action<string, Func<bool>> check)
    {
        GoogleSignIn.ClientOverride = null;
        // When the environment supplies a client, Available is true regardless, so the check
        // passes as skipped.
        bool fromEnv = Environment.GetEnvironmentVariable("TORMETEC_GOOGLE_CLIENT_ID") != null;
        check($"sync: no Google client set, so every account control is hidden{(fromEnv ? " (skipped: the environment sets one)" : "")}", () => fromEnv || !Accounts.Available);

        // The built-in client has to be a valid client id of its own, not the other app's.
        check("sync: the app carries TormeTec for Windows' own Google client (a Desktop app client)", () =>
            GoogleClient.BuiltIn is { } builtIn && GoogleClient.IsClientId(builtIn.Id) && builtIn.Id != "OTHER_GOOGLE_CLIENT_ID.apps.googleusercontent.com");

        // With an override client set, the account controls show.
        GoogleSignIn.ClientOverride = new GoogleClient("000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com", "check");
        // The override id only has the right shape. Nothing signs in with it here.
        check("sync: with a client set, the account controls show", () => Accounts.Available);
    }

    static void Pieces(Action<string, Func<bool>> check, string folder)
    {
        // The session token goes where the profile keeps its own credential: sealed by the OS where there is one, never in a preferences file.
        byte[] sealed_ = TokenStore.Protect("sync-check-token");
        // A length above 20 bytes and no plain text inside shows the token was transformed, not
        // just stored as UTF-8.
        check("sync: the session token is sealed for this user and opens again", () => sealed_ is { Length: > 20 }
            && TokenStore.Unprotect(sealed_) == "sync-check-token"
            && !System.Text.Encoding.UTF8.GetString(sealed_).Contains("sync-check-token"));
        // This is set only after the sealing check, so that check goes through the OS path. Tokens
        // written later in the run stay in memory until the finally block turns this off again.
        TokenStore.InMemory = true;

        // The sign-in flow: the consent URL is built, and an answer shaped like Google's redirect is sent to the loopback port that came with it.
        Wait(async () =>
        {
            using var receiver = new LoopbackReceiver();
            string verifier = GoogleAuth.NewVerifier(), state = GoogleAuth.NewState();
            var url = GoogleAuth.AuthUrl(GoogleSignIn.Client.Id, receiver.Redirect, GoogleAuth.Challenge(verifier), state);

            // The callback has to be waiting before the answer comes back; ten seconds is plenty here.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The receiver starts listening before the GET is sent, so the answer cannot arrive
            // with nothing there to catch it. It is matched against this state value.
            var waiting = receiver.Wait(state, cts.Token);
            using var http = new HttpClient();
            // The code is sent escaped as 4%2Fcheck, and the check below expects it to arrive
            // decoded as "4/check".
            string page = await http.GetStringAsync(receiver.Redirect + "?state=" + Uri.EscapeDataString(state) + "&code=4%2Fcheck&scope=openid", cts.Token);
            var got = await waiting;

            check($"sync: Google's page asks with PKCE and a loopback address ({new Uri(url).Host})", () =>
                url.StartsWith("https://accounts.google.com/o/oauth2/v2/auth") && url.Contains("code_challenge_method=S256") && url.Contains(Uri.EscapeDataString(receiver.Redirect)));
            check("sync: Google's answer is caught on the loopback port and the browser told to go back", () => got is GoogleAuth.Callback.Code c && c.Value == "4/check" && page.Contains("go back to TormeTec™"));
            // Twenty minutes is the floor this check holds the sign-in wait to.
            check($"sync: the loopback port waits long enough for Google's answer ({GoogleSignIn.Wait.TotalMinutes:0} min)", () => GoogleSignIn.Wait >= TimeSpan.FromMinutes(20));
        });
    }

    /// <summary>A capture with one mark on it, saved to history: its canvas and its history id.</summary>
    static (CanvasController, string) Capture()
    {
        using var shot = new FrozenScreen(new() { Left = 0, Top = 0, Right = 2400, Bottom = 1500 }, 2, DemoImage.Make(2400, 1500, 3), "sync");
        (Markup markup, var images) = CaptureSession.Document(shot, new SKRectI(300, 200, 1500, 1000));
        var canvas = new CanvasController(markup, images) { Visible = new(0, 0, 1400, 900) };
        canvas.PointerDown(new(800, 150), CanvasController.Mods.None, 4, 1);
        canvas.PointerUp(new(500, 300), CanvasController.Mods.None);
        using SKBitmap bitmap = canvas.Export();
        // A failed save gives "" instead of null, so later lookups by id fail their checks rather
        // than throwing.
        return (canvas, Recents.Save(canvas.Markup, canvas.Images, bitmap, null) ?? "");
    }

    /// <summary>Two computers, one server, one account: the round trip with a Mac, end to end against the stand-in server.</summary>
    static void Round(Action<string, Func<bool>> check, string folder)
    {
        var server = new SyncStandIn();
        // Every transport Syncing makes talks to this one server object under this PC's id, so
        // both clients below share one store.
        Syncing.MakeTransport = () => server.For(Syncing.MacId);
        // With no timer and host changes applied inline, each Run has finished its work before the
        // next check reads the state.
        Syncing.Timed = false;
        SyncHost.Inline = true;
        // No accounts exist yet, so the sign-in below is the "first account" that takes over this
        // PC's history.
        Accounts.SetForTest([], null);
        // Starting from the local profile makes the move into Accounts/<id> visible to the check
        // below.
        Recents.ProfileOverride = null;

        var (captured, id) = Capture();
        string first = Markup.Uuid(captured.Markup.Shots[0].Id);
        // The link is taken before sign-in, so after the profile moves the check can show the same
        // link came along.
        var link = Share.ShareStore.LinkFor(first);
        // The setting is changed before connecting, so it goes up with the first push.
        Prefs.Color = 2;   // a synced setting, to see it travel

        (int loginStatus, var loginReply) = server.For(Syncing.MacId).Call(GoogleAuth.LoginBody("id.token.check", Syncing.MacId, Syncing.MachineName, Syncing.MachineModel, SignInProvider.Google)).Result;
        (string accessToken, GoogleAuth.Account someone, _) = GoogleAuth.ParseLogin(loginStatus, loginReply);
        Accounts.Register(someone, accessToken);
        string accountId = AccountsLayout.Id(someone.Email);
        check("sync: the first account takes this PC's history into its own folder", () => Accounts.Active == accountId && Recents.ProfileRoot == Path.Combine(Recents.Root, "Accounts", accountId)
            && Recents.Entries().Any(e => e.Id == id) && Share.ShareStore.Existing(first) == link);   // ShareStore now follows Recents.ProfileRoot too, so the same link travels into an account's own folder rather than staying behind

        var pc = Syncing.Client!;
        Wait(pc.Run);
        check($"sync: connecting sends this PC's capture up, its share link and a synced setting with it ({pc.StatusLine})", () =>
            server.Entries.ContainsKey(id) && server.Blobs.Count >= 3
            && (string?)server.Entries[id]["meta"]?["share"]?["id"] == link.Id && (string?)server.Entries[id]["origin"] == Syncing.MacId
            && server.Prefs["style.color"]["v"]!.GetValue<int>() == 2 && pc.Now == SyncClient.Status.Idle);
        // The sync state is kept in the profile's own folder, beside its history.
        check("sync: state.json is kept beside History in the Mac's fields", () =>
            File.Exists(Path.Combine(Recents.ProfileRoot, "Sync", "state.json"))
            && JsonNode.Parse(File.ReadAllText(Path.Combine(Recents.ProfileRoot, "Sync", "state.json")))?["entries"]?[id]?["rev"] != null);

        // The iMac's own folder, its own state and its own sign-in: the same account, on another computer, with two transports standing in for two clients.
        string macFolder = Path.Combine(folder, "sync-mac");
        // Leftovers from an earlier run are removed, so nothing counts as arrived unless this run
        // brought it.
        if (Directory.Exists(macFolder)) Directory.Delete(macFolder, true);
        var macHost = new FolderHost(macFolder);
        // The token getter and setter close over macHost.Token, so the token stored below is the
        // one this client uses.
        var mac = new SyncClient("mac-sync-check", Path.Combine(macFolder, "Sync", "state.json"), server.For("mac-sync-check"), macHost, () => macHost.Token, t => macHost.Token = t);
        // The iMac signs in, keeps its token in its host, and adopts the account its own sign-in returns.
        (int macLogin, var macLoginReply) = server.For("mac-sync-check").Call(GoogleAuth.LoginBody("id.token.check", "mac-sync-check", "Test User's iMac", "iMac21,1", SignInProvider.Google)).Result;
        var (token, macAccount, _) = GoogleAuth.ParseLogin(macLogin, macLoginReply);
        macHost.Token = token;
        mac.Adopt(macAccount, true);
        Wait(mac.Run);

        // The other side's things arrive: the capture itself, whole, with its pixels and its share link and its settings; and the iMac then changes one, which comes back the other way.
        string macCanvas = Path.Combine(macHost.HistoryFolder, id, "canvas.json");
        check("sync: the Mac gets the PC's capture whole, pixels, marks and share link", () =>
            File.Exists(macCanvas) && Directory.GetFiles(Path.Combine(macHost.HistoryFolder, id), "shot-*.png").Length == 1
            && CanvasFile.Parse(File.ReadAllText(macCanvas)).Markup.Equals(Recents.Load(id)!.Markup) && macHost.Links.GetValueOrDefault(first) == link
            && macHost.Prefs["style.color"].GetValue<int>() == 2 && mac.State.Entries[id].Origin == Syncing.MacId);

        // The Mac adds a rectangle to the capture.
        var shot = CanvasFile.Parse(File.ReadAllText(macCanvas));
        var box = Item.Shape(ItemKind.Box, new(320, 140, 120, 60), 4, 2);
        File.WriteAllText(macCanvas, (shot with { Markup = shot.Markup with { Items = [.. shot.Markup.Items, box] } }).ToJson());
        // The file is rewritten first, then marked, so the client reads the new markup when it
        // sends.
        mac.Saved(id);                                                         // the editing half's job: record that there is something for the client side to send
        macHost.Prefs["style.color"] = 4;                                      // a setting changed on the Mac
        // The order matters: the push has to reach the server before the PC pulls.
        Wait(async () => { await mac.Run(); await pc.Run(); });                // the Mac's push, then the PC's pull, and the PC's host is told which captures to refresh
        check("sync: a mark added on the Mac reaches this PC's history, and the open rail is told", () =>
            Recents.Open(id) is (var now, var images) && now.Items.Any(i => i.Id == box.Id) && images.Count == 1 && SyncHost.LastChanged.Contains(id));
        check("sync: a setting changed on the Mac reaches this PC", () => Prefs.Color == 4);

        {
            // A change on the PC goes the other way too, and then a capture deleted on the Mac is put away here rather than destroyed.
            if (Recents.Open(id) is (var now, var images))
            {
                var canvas = new CanvasController(now, images);
                canvas.PointerDown(new(700, 450), CanvasController.Mods.None, 4, 1);
                canvas.PointerUp(new(560, 380), CanvasController.Mods.None);
                using var redrawn = canvas.Export();
                // Passing id overwrites the existing entry instead of adding a new capture.
                Recents.Save(canvas.Markup, canvas.Images, redrawn, id);
                Wait(async () => { await pc.Run(); await mac.Run(); });
                check("sync: a change here reaches the Mac", () => CanvasFile.Parse(File.ReadAllText(macCanvas)).Markup.Equals(Recents.Load(id)!.Markup));
            }

            // The folder goes first and then the client is told, as the editing half would do it.
            Directory.Delete(Path.Combine(macHost.HistoryFolder, id), true);
            mac.Deleted(id);
            Wait(async () => { await mac.Run(); await pc.Run(); });
            // The entry is kept in the PC's state with Deleted set, not dropped.
            check("sync: a capture deleted on the Mac goes to this PC's Trash", () => !Recents.Entries().Any(e => e.Id == id) && Directory.Exists(Path.Combine(Recents.TrashFolder, id)) && pc.State.Entries[id].Deleted);

            // Sign out: back to this PC only, token gone, server told, PC's own history untouched.
            Accounts.Disconnect(false).GetAwaiter().GetResult();
            // The account's folder must still exist, because signing out leaves its history in
            // place.
            check("sync: disconnecting goes back to this PC only and forgets the session", () =>
                Accounts.Active == null && Recents.ProfileOverride == null && Syncing.Client?.IsSignedIn == false
                && server.Ops.Contains("logout " + Syncing.MacId) && Directory.Exists(Path.Combine(Recents.Root, "Accounts", accountId)));
        }
    }

    /// <summary>An ISyncHost over a plain folder, standing in for the Mac's side.</summary>
    sealed class FolderHost(string folder) : ISyncHost
    {
        public readonly Dictionary<string, ShareLink> Links = [];
        public readonly Dictionary<string, JsonNode> Prefs = [];
        public string? Token;

        public string HistoryFolder { get; } = Path.Combine(folder, "History");
        /// <summary>
        /// A missing folder is ignored, so trashing twice does no harm.
        /// </summary>
        public void Trash(string id) { string path = Path.Combine(HistoryFolder, id); if (Directory.Exists(path)) Directory.Delete(path, true); }
        public bool IsOpen(string id) => false;
        /// <summary>
        /// Changes are not tracked on this side, since nothing is open here to refresh.
        /// </summary>
        public void Changed(IReadOnlyList<string> ids) { }
        public ShareLink? Link(string firstShot) => Links.GetValueOrDefault(firstShot);
        public void AdoptLink(string firstShot, ShareLink link) => Links[firstShot] = link;
        public IReadOnlyList<string> SyncedPrefs { get; } = ["style.color", "style.size"];
        /// <summary>
        /// A JsonNode can belong to only one parent, so a clone is handed out and the stored node
        /// stays untouched.
        /// </summary>
        public JsonNode? GetPref(string key) => Prefs.GetValueOrDefault(key)?.DeepClone();
        public void SetPref(string key, JsonNode value) => Prefs[key] = value;
        public IReadOnlySet<string> Held { get; } = new HashSet<string>();
    }
}
