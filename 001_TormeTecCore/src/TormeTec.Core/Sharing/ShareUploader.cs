using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// Keeps a shot's share live by debounce → encode → PUT → done, once per shot.
/// Bursts coalesce into one upload of the newest render; a newer change arriving mid-upload
/// sends exactly one more. Replies from the client are handed back through the post callback
/// before anything else runs.
/// </summary>
public sealed class ShareUploader
{
    public static readonly TimeSpan LaterFirst = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan LaterEvery = TimeSpan.FromHours(1);

    public enum State { Uploading, Live, Failed, Off, Later }

    /// <summary>
    /// Calling a Render returns the pack step, or null, which makes Start skip the upload.
    /// </summary>
    public delegate Func<SharePicture?> Render();

    private IShareClient client;
    private Func<TimeSpan, Action, IDisposable> later;
    private Action<Action> post;
    private readonly Dictionary<string, State> states = new Dictionary<string, State>();
    private readonly Dictionary<string, Render> renderers = new Dictionary<string, Render>();
    private readonly Dictionary<string, IDisposable> due = new Dictionary<string, IDisposable>();
    private readonly HashSet<string> running = new HashSet<string>();
    private readonly HashSet<string> again = new HashSet<string>();
    private readonly Dictionary<string, ShareLink> links = new Dictionary<string, ShareLink>();
    private readonly Dictionary<string, int> tries = new Dictionary<string, int>();
    private readonly Dictionary<string, int> held = new Dictionary<string, int>();
    private readonly Dictionary<string, JsonObject> after = new Dictionary<string, JsonObject>();

    public ShareUploader(IShareClient client, Func<TimeSpan, Action, IDisposable> later, Action<Action> post)
    {
        this.client = client;
        this.later = later;
        this.post = post;
    }

    /// <summary>Every lifecycle movement.</summary>
    public event Action<string, State>? StateChanged;

    /// <summary>
    /// When true the render packs synchronously and flows straight into the upload instead
    /// of running on a worker.
    /// </summary>
    public bool PacksInline { get; set; }

    /// <summary>Bodies handed to the client, as "op id".</summary>
    public List<string> Sent { get; } = new List<string>();

    public State? StateOf(string id) => states.TryGetValue(id, out var s) ? s : (State?)null;

    /// <summary>
    /// Coalesce into one pending upload after the given delay; a newer call replaces the
    /// pending one.
    /// </summary>
    public void Schedule(ShareLink link, TimeSpan delay, Render render)
    {
        if (!link.On) return;
        links[link.Id] = link;
        renderers[link.Id] = render;
        // A shot held back by the daily limit keeps its pending timer.
        if (held.ContainsKey(link.Id) && due.ContainsKey(link.Id)) return;
        Cancel(link.Id);
        var id = link.Id;
        // The callback starts only if its entry is still pending. Cancel removes the entry first,
        // so a replaced or cancelled timer does nothing.
        due[id] = later(delay, () => { if (due.Remove(id)) Start(id); });
        // A live share stays Live while a refresh waits. Otherwise it moves to Uploading.
        if (StateOf(id) != State.Live) Set(State.Uploading, id);
    }

    public bool IsDue(string id) => due.ContainsKey(id);

    /// <summary>Run a pending upload now.</summary>
    public void Flush(string id)
    {
        if (!due.ContainsKey(id)) return;
        Cancel(id);
        Start(id);
    }

    public void TurnOff(ShareLink link) => Stop(link, "off");
    public void Delete(ShareLink link) => Stop(link, "delete");

    private void Cancel(string id)
    {
        if (due.Remove(id, out var t)) t.Dispose();
    }

    /// <summary>
    /// Off and Delete drop any pending work and send the switch. While an upload is running
    /// the request waits until it finishes.
    /// </summary>
    private void Stop(ShareLink link, string op)
    {
        Cancel(link.Id);
        held.Remove(link.Id);
        again.Remove(link.Id);
        renderers.Remove(link.Id);
        // Resets the retry count so a later Schedule starts the backoff afresh.
        tries[link.Id] = 0;
        links[link.Id] = link;
        Set(State.Off, link.Id);
        var body = new JsonObject { ["op"] = op, ["id"] = link.Id, ["key"] = link.Key };
        // The switch waits in after and goes out from Finished, so it cannot overtake the running
        // put.
        if (running.Contains(link.Id)) after[link.Id] = body;
        else Send(body, (_, _) => { });
    }

    private void Set(State state, string id)
    {
        // StateChanged fires only on a real change.
        if (StateOf(id) == state) return;
        states[id] = state;
        StateChanged?.Invoke(id, state);
    }

    private void Start(string id)
    {
        Cancel(id);
        if (!links.TryGetValue(id, out var link) || !link.On || StateOf(id) == State.Off) return;
        // Changes during an upload only set again. Finished restarts once, so any number of
        // mid-upload changes yields a single extra upload.
        if (running.Contains(id)) { again.Add(id); return; }
        if (!renderers.TryGetValue(id, out var render) || render() is not { } pack) return;
        running.Add(id);
        Set(State.Uploading, id);
        // The pack runs on a worker; the upload then resumes through the post callback.
        if (PacksInline) Upload(link, Pack(pack));
        else _ = System.Threading.Tasks.Task.Run(() => Pack(pack)).ContinueWith(
            t => post(() => Upload(link, t.IsFaulted ? null : t.Result)),
            System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
    }

    private static SharePicture? Pack(Func<SharePicture?> pack)
    {
        try { return pack(); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or OutOfMemoryException) { return null; }
    }

    private void Upload(ShareLink link, SharePicture? file)
    {
        if (file is null || StateOf(link.Id) == State.Off) { Finished(link.Id, ok: false); return; }
        // scale is clamped to 1..4; e.g. 0.5 is sent as 1 and 6 as 4.
        var body = new JsonObject
        {
            ["op"] = "put",
            ["id"] = link.Id,
            ["key"] = link.Key,
            ["type"] = file.Type,
            ["bytes"] = file.Data.Length,
            ["w"] = file.Width,
            ["h"] = file.Height,
            ["scale"] = Math.Min(Math.Max(file.Scale, 1), 4),
        };
        Send(body, (status, reply) =>
        {
            // A daily-limit refusal is held rather than failed, so it uses up no retries.
            if (status == 429 && (string?)reply?["error"] == "daily" &&
                StateOf(link.Id) != State.Off) { Finished(link.Id, ok: false, daily: true); return; }
            // Each reply rechecks Off, since TurnOff or Delete may have run while the request was
            // out.
            if (status != 200 || StateOf(link.Id) == State.Off || reply?["url"]?.GetValue<string>() is not { } url ||
                reply["v"] is not JsonValue { } ver || !ver.TryGetValue(out int v))
            { Finished(link.Id, ok: false); return; }
            // The bytes go to the URL the reply names, then "done" confirms the version.
            client.Put(url, file.Type == "png" ? "image/png" : "image/jpeg", file.Data)
                .ContinueWith(t => post(() =>
                {
                    if (t.IsFaulted || t.Result != 200 || StateOf(link.Id) == State.Off)
                    { Finished(link.Id, ok: false); return; }
                    Send(new JsonObject { ["op"] = "done", ["id"] = link.Id, ["key"] = link.Key, ["v"] = v },
                        (code, _) => Finished(link.Id, code == 200));
                }), System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
        });
    }

    private void Finished(string id, bool ok, bool daily = false)
    {
        // Cleared before any restart, or Start would only mark again.
        running.Remove(id);
        // A queued off or delete goes out only after the upload has ended, whatever its outcome.
        if (after.Remove(id, out var queued)) Send(queued, (_, _) => { });
        if (StateOf(id) == State.Off) { again.Remove(id); return; }
        if (again.Remove(id)) { tries[id] = 0; Start(id); return; }
        if (ok) { tries[id] = 0; held.Remove(id); Set(State.Live, id); return; }
        if (daily)
        {
            var h = held.GetValueOrDefault(id) + 1;
            held[id] = h;
            Set(State.Later, id);
            if (links.TryGetValue(id, out var l) && renderers.TryGetValue(id, out var r))
            {
                Cancel(id);
                // The first hold waits 10 minutes; each later hold waits an hour.
                due[id] = later(h == 1 ? LaterFirst : LaterEvery, () =>
                {
                    if (due.Remove(id)) Start(id);
                });
            }
            return;
        }
        Set(State.Failed, id);
        var n = tries.GetValueOrDefault(id) + 1;
        tries[id] = n;
        // Retries wait 5·n² seconds: 5, 20, 45, then 80. The fifth consecutive failure stays
        // Failed with nothing pending.
        if (n > 4 || !links.TryGetValue(id, out var link) || !renderers.TryGetValue(id, out var render)) return;
        Schedule(link, TimeSpan.FromSeconds(n * n * 5), render);
    }

    private void Send(JsonObject body, Action<int, JsonObject?> done)
    {
        // Records op and id only; the key is left out.
        Sent.Add($"{body["op"]} {body["id"]}");
        client.Post(body).ContinueWith(t => post(() =>
        {
            // A faulted post reports status 0 with no body, which Upload treats as failure.
            if (t.IsFaulted) done(0, null); else done(t.Result.Status, t.Result.Body);
        }), System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
    }
}
