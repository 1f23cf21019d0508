/*
 * Tests `SyncClient` with two clients signed in to one `server` object, each keeping its history
 * in its own folder under a temp root. A shot goes up when its own client runs and comes down when
 * the other client runs. Later edits travel once they are reported through `Saved`, and deletions
 * once they are reported through `Deleted`. Further tests cover a half-written canvas, a refused
 * token after sign-out, and the pure `SyncPlan` rules for choosing a step and for merging lists.
 */
using System.Text.Json.Nodes;

namespace TormeTec.Core.Tests;

/// <summary>Core job 5: SyncClient keeps two computers' shots in step through the sync service's stand-in.</summary>
public class SyncTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("tormetec-sync").FullName;
    readonly SyncStandIn server = new();

    public void Dispose() => Directory.Delete(root, true);

    async Task<(SyncClient Client, Host Host)> SignIn(string mac)
    {
        var host = new Host(Path.Combine(root, mac));
        var (status, body) = await server.For(mac).Call(GoogleAuth.LoginBody("id.token", mac, mac, "Windows"));
        var (token, account, _) = GoogleAuth.ParseLogin(status, body);
        var client = new SyncClient(mac, Path.Combine(host.Root, "Sync", "state.json"), server.For(mac), host, () => token, t => token = t);
        client.Adopt(account!, true);
        return (client, host);
    }

    static string Canvas(Host host, string id) => Path.Combine(host.HistoryFolder, id, "canvas.json");

    [Fact]
    public async Task AShotGoesUpComesDownAndItsChangesAndDeletionFollow()
    {
        var (pc, pcHost) = await SignIn("pc-1");
        var (mac, macHost) = await SignIn("mac-1");
        var id = "20260101-120000-abc";
        var shot = Guid.NewGuid();
        // The markup holds one shot at 100 by 80 and one box item, so both the shot list and the
        // item list must survive the round trip.
        var markup = new Markup([new Shot(shot, new Pt(0, 0), new Sz(100, 80), new Rct(0, 0, 100, 80))], 1, [Item.Shape(ItemKind.Box, new Rct(1, 2, 30, 40), 1, 2)]);
        Directory.CreateDirectory(Path.Combine(pcHost.HistoryFolder, id));
        File.WriteAllText(Canvas(pcHost, id), new CanvasFile(markup, 2, null, CanvasFile.ToCreated(DateTime.UtcNow), null, null).ToJson());
        // The PNG file name is built from `Markup.Uuid` of the shot id, so the bytes written here
        // are the ones the other machine must end up with under the same name.
        File.WriteAllBytes(Path.Combine(pcHost.HistoryFolder, id, $"shot-{Markup.Uuid(shot)}.png"), [1, 2, 3, 4]);

        await pc.Run();
        Assert.True(server.Entries.ContainsKey(id));
        // `Now` back at `Idle` shows the run ended without an error.
        Assert.Equal(SyncClient.Status.Idle, pc.Now);

        await mac.Run();
        Assert.Equal(markup, CanvasFile.Parse(File.ReadAllText(Canvas(macHost, id))).Markup);
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(Path.Combine(macHost.HistoryFolder, id, $"shot-{Markup.Uuid(shot)}.png")));

        var box = Item.Shape(ItemKind.Box, new Rct(50, 40, 12, 6), 4, 2);
        var onMac = CanvasFile.Parse(File.ReadAllText(Canvas(macHost, id)));
        // The box is appended to the canvas on disk with a record `with` copy. `Saved` tells the
        // client the entry changed, and it must be called before `Run` for the change to go up.
        File.WriteAllText(Canvas(macHost, id), (onMac with { Markup = onMac.Markup with { Items = [.. onMac.Markup.Items, box] } }).ToJson());
        mac.Saved(id);
        await mac.Run();
        await pc.Run();
        Assert.Contains(CanvasFile.Parse(File.ReadAllText(Canvas(pcHost, id))).Markup.Items, i => i.Id == box.Id);

        Directory.Delete(Path.Combine(macHost.HistoryFolder, id), true);
        // The folder is removed first and then reported, as the app would do. The other client's
        // `Run` then calls its host's `Trash`, which this host records in `Trashed` and which
        // removes the folder.
        mac.Deleted(id);
        await mac.Run();
        await pc.Run();
        Assert.Contains(id, pcHost.Trashed);
        Assert.False(Directory.Exists(Path.Combine(pcHost.HistoryFolder, id)));
    }

    [Fact]
    public async Task AHalfWrittenCanvasWaitsWhileTheRestGoesUp()
    {
        var (pc, pcHost) = await SignIn("pc-1");
        var (half, whole) = ("20260101-120000-half", "20260101-120100-whole");
        var json = new CanvasFile(new Markup([], 1, []), 2, null, CanvasFile.ToCreated(DateTime.UtcNow), null, null).ToJson();
        foreach (var id in new[] { half, whole }) Directory.CreateDirectory(Path.Combine(pcHost.HistoryFolder, id));
        // Only the first half of the JSON is written, so that canvas cannot be parsed. The run
        // still ends `Idle`, the whole entry goes up, and the half-written one stays local until
        // it is complete and reported again.
        File.WriteAllText(Canvas(pcHost, half), json[..(json.Length / 2)]);
        File.WriteAllText(Canvas(pcHost, whole), json);

        await pc.Run();
        Assert.Equal(SyncClient.Status.Idle, pc.Now);
        Assert.True(server.Entries.ContainsKey(whole));
        Assert.False(server.Entries.ContainsKey(half));

        File.WriteAllText(Canvas(pcHost, half), json);
        pc.Saved(half);
        await pc.Run();
        Assert.True(server.Entries.ContainsKey(half));
    }

    [Fact]
    public async Task ASignedOutTokenIsRefused()
    {
        var (pc, _) = await SignIn("pc-1");
        await pc.Disconnect(false);
        // A pull sent straight to the server with the pc-1 token string after `Disconnect(false)`
        // gets 401, and the client reports that it is signed out.
        var (status, _) = await server.For("pc-1").Call(new JsonObject { ["op"] = "pull", ["token"] = "token-pc-1", ["since"] = 0 });
        Assert.False(pc.IsSignedIn);
        Assert.Equal(401, status);
    }

    [Fact]
    public void EachShotTheCloudListsGetsItsStep()
    {
        var files = new Dictionary<string, string> { ["canvas.json"] = "h1" };
        // The remote entry is at rev 2 and the clean local copy at rev 1, both with the same file
        // hash, and the remote `At` is later than the local one.
        var remote = new SyncPlan.Remote("x", 2, "2026-01-01T11:00:00.000Z", "mac", false, files);
        var clean = new SyncPlan.Local { Rev = 1, At = "2026-01-01T10:00:00.000Z", Files = files };

        // Equal revs need nothing. A newer rev with identical hashes is only noted, while
        // different file hashes need a download.
        Assert.Equal(SyncPlan.Step.None, SyncPlan.StepFor(clean with { Rev = 2 }, true, remote, true));
        Assert.Equal(SyncPlan.Step.Note, SyncPlan.StepFor(clean, true, remote, true));
        Assert.Equal(SyncPlan.Step.Download, SyncPlan.StepFor(clean with { Files = new Dictionary<string, string>() }, true, remote, true));
        // A remote deletion trashes the local copy. A remote deletion with no local record and the
        // second argument false is skipped, while no record with the second argument true trashes
        // what is there and downloads.
        Assert.Equal(SyncPlan.Step.TrashLocal, SyncPlan.StepFor(clean, true, remote with { Deleted = true }, true));
        Assert.Equal(SyncPlan.Step.Skip, SyncPlan.StepFor(null, false, remote with { Deleted = true }, true));
        Assert.Equal(SyncPlan.Step.TrashLocalThenDownload, SyncPlan.StepFor(null, true, remote, true));
        // Deleted here, then edited elsewhere later: the edit keeps the shot; edited earlier: the deletion goes up.
        var deleted = clean with { Dirty = true, Deleted = true };
        // The local deletion's `At` is earlier than the remote's, so the remote wins and the shot
        // is downloaded. Moving the local `At` past the remote's turns the step into a push of the
        // deletion.
        Assert.Equal(SyncPlan.Step.Download, SyncPlan.StepFor(deleted, false, remote, true));
        Assert.Equal(SyncPlan.Step.Push, SyncPlan.StepFor(deleted with { At = "2026-01-01T12:00:00.000Z" }, false, remote, true));
    }

    [Fact]
    public void SyncedListsMergeThreeWays()
    {
        // Merging from base [x, y]: the first side adds w and the second removes y and adds z, so
        // y's removal holds and both additions are kept, the first side's before the second's.
        // With a null base, the two lists are joined.
        Assert.Equal(["x", "w", "z"], SyncPlan.MergeList(["x", "y"], ["x", "y", "w"], ["x", "z"]));
        Assert.Equal(["a", "b"], SyncPlan.MergeList(null, ["a"], ["b"]));
    }

    public sealed class Host(string root) : ISyncHost
    {
        public string Root => root;
        /// <summary>
        /// Collects every id passed to `Trash`, so a test can check that a remote deletion reached
        /// this host.
        /// </summary>
        public readonly List<string> Trashed = [];
        readonly Dictionary<string, JsonNode?> prefs = [];
        readonly Dictionary<string, ShareLink?> links = [];
        public string HistoryFolder { get; } = Path.Combine(root, "History");
        public void Trash(string id) { Trashed.Add(id); var p = Path.Combine(HistoryFolder, id); if (Directory.Exists(p)) Directory.Delete(p, true); }
        public bool IsOpen(string id) => false;
        public void Changed(IReadOnlyList<string> ids) { }
        public ShareLink? Link(string firstShot) => links.GetValueOrDefault(firstShot);
        public void AdoptLink(string firstShot, ShareLink link) => links[firstShot] = link;
        /// <summary>
        /// Only "style.color" is listed as a synced preference.
        /// </summary>
        public IReadOnlyList<string> SyncedPrefs { get; } = ["style.color"];
        /// <summary>
        /// Hands out a deep copy, so a caller that changes the returned node does not change the
        /// stored value.
        /// </summary>
        public JsonNode? GetPref(string key) => prefs.GetValueOrDefault(key)?.DeepClone();
        public void SetPref(string key, JsonNode value) => prefs[key] = value;
        public IReadOnlySet<string> Held { get; } = new HashSet<string>();
    }
}
