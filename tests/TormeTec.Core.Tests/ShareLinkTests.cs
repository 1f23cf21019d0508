/*
 * Drives ShareUploader with an Endpoint that answers posts from a swappable function and records
 * puts, and with timers that run only when RunDue calls them, so each upload happens at a point
 * the test picks. It checks that a burst of changes uploads once and goes live, that a failure is
 * retried and a daily limit defers the upload, and how links, their file and the encoding steps
 * behave.
 */
using System.Text.Json.Nodes;

namespace TormeTec.Core.Tests;

/// <summary>Core job 8: a share link kept live by ShareUploader over the share endpoint.</summary>
public class ShareLinkTests
{
    /// <summary>The share endpoint as the uploader meets it: answers each call from <see cref="Answer"/>, keeps what was put.</summary>
    sealed class Endpoint : IShareClient
    {
        /// <summary>
        /// By default a put op gets back an asset URL built from the posted id, and any other op
        /// gets an empty object.
        /// </summary>
        public Func<JsonObject, (int, JsonObject?)> Answer = body => (string?)body["op"] == "put"
            ? (200, new JsonObject { ["url"] = "https://assets.test/" + body["id"], ["v"] = 3 })
            : (200, new JsonObject());
        /// <summary>
        /// Keyed by upload URL, so a test can read the bytes put for a link.
        /// </summary>
        public readonly Dictionary<string, byte[]> Put = [];
        public Task<(int Status, JsonObject? Body)> Post(JsonObject body) => Task.FromResult(Answer(body));
        Task<int> IShareClient.Put(string url, string contentType, byte[] data) { Put[url] = data; return Task.FromResult(200); }
    }

    /// <summary>
    /// Dispose clears Run, so a cancelled timer does nothing when RunDue reaches it.
    /// </summary>
    sealed class Later : IDisposable { public Action? Run; public void Dispose() => Run = null; }

    static (ShareUploader Uploader, Endpoint Endpoint, List<Later> Timers) Make()
    {
        var endpoint = new Endpoint();
        var timers = new List<Later>();
        // Each timer is kept in the list for RunDue rather than run on a clock, and the last
        // argument runs each action at once on the calling thread.
        var uploader = new ShareUploader(endpoint, (_, run) => { var t = new Later { Run = run }; timers.Add(t); return t; }, a => a())
        { PacksInline = true };
        return (uploader, endpoint, timers);
    }

    /// <summary>
    /// Iterates a copy because running a timer can schedule new timers into the list.
    /// </summary>
    static void RunDue(List<Later> timers) { foreach (var t in timers.ToList()) t.Run?.Invoke(); }

    [Fact]
    public void ABurstOfChangesUploadsTheNewestOnceAndGoesLive()
    {
        var (uploader, endpoint, timers) = Make();
        var link = ShareLink.Make();
        // Both changes are scheduled before any timer runs, and only the second picture may be
        // uploaded.
        uploader.Schedule(link, TimeSpan.FromSeconds(1), () => () => new SharePicture([1], "png", 10, 10, 2));
        uploader.Schedule(link, TimeSpan.FromSeconds(1), () => () => new SharePicture([2], "png", 10, 10, 2));
        Assert.Equal(ShareUploader.State.Uploading, uploader.StateOf(link.Id));

        RunDue(timers);

        // One put and one done for the whole burst, and the bytes stored are the second picture's.
        Assert.Equal([$"put {link.Id}", $"done {link.Id}"], uploader.Sent);
        Assert.Equal([2], endpoint.Put["https://assets.test/" + link.Id]);
        Assert.Equal(ShareUploader.State.Live, uploader.StateOf(link.Id));

        uploader.TurnOff(link);
        Assert.Equal($"off {link.Id}", uploader.Sent[^1]);
        Assert.Equal(ShareUploader.State.Off, uploader.StateOf(link.Id));
    }

    [Fact]
    public void AFailedUploadIsTriedAgainAndTheDailyLimitWaitsLonger()
    {
        var (uploader, endpoint, timers) = Make();
        var link = ShareLink.Make();
        // Every post now fails with 500 and no body.
        endpoint.Answer = _ => (500, null);
        var states = new List<ShareUploader.State>();
        uploader.StateChanged += (_, state) => states.Add(state);
        uploader.Schedule(link, TimeSpan.Zero, () => () => new SharePicture([1], "png", 1, 1, 1));
        RunDue(timers);
        // The failure shows as Failed, then the uploader returns to Uploading with a retry that
        // IsDue reports.
        Assert.Equal([ShareUploader.State.Uploading, ShareUploader.State.Failed, ShareUploader.State.Uploading], states);
        Assert.True(uploader.IsDue(link.Id));

        // A 429 whose error is "daily" moves the link to Later instead of another plain retry.
        endpoint.Answer = _ => (429, new JsonObject { ["error"] = "daily" });
        RunDue(timers);
        Assert.Equal(ShareUploader.State.Later, uploader.StateOf(link.Id));
    }

    [Fact]
    public void LinksAndTheirFile()
    {
        var link = ShareLink.Make();
        Assert.True(ShareLink.IsId(link.Id));
        Assert.Equal(43, link.Key.Length);
        Assert.Equal($"https://tormetec.app/s/{link.Id}", link.Url);
        // The file maps names to links, and an entry with On false reads back equal.
        var file = ShareLinkFile.Write(new Dictionary<string, ShareLink> { ["b"] = link, ["a"] = link with { On = false } });
        Assert.Equal(link with { On = false }, ShareLinkFile.Parse(file)["a"]);
        // A JSON array parses as no links.
        Assert.Empty(ShareLinkFile.Parse("[]"));
        // Putting an entry whose id is a number in front of the file's own entries drops it and
        // keeps the others.
        Assert.Equal(["a", "b"], ShareLinkFile.Parse("{\"0\":{\"id\":5,\"key\":\"k\"}," + file[1..]).Keys.Order());
        // A picture of 100 bytes needs no further encoding, while one over ShareLink.MaxBytes
        // moves from the first encoding to Jpeg.
        Assert.Null(ShareEncoding.Next(ShareEncoding.First, 100));
        Assert.IsType<ShareEncoding.Jpeg>(ShareEncoding.Next(ShareEncoding.First, ShareLink.MaxBytes + 1));
    }
}
