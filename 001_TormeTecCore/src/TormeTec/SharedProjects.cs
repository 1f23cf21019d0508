using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace TormeTec.Core;

public sealed partial class SharedProjects
{
    /// <summary>
    /// Sends every dirty entry whose back-off has run out, one project at a time: bytes go up first
    /// and the commit follows. Entries that are skipped keep Dirty and go again on a later push.
    /// </summary>
    private async Task PushReady(string t)
    {
        // A single instant is used so that the filter below and the expiry of back-offs agree.
        var now = Now();

        // Everything waiting to be sent.
        var todo = Entries.Where(e => e.Value.Dirty && !(e.Value.Name is { } name && pending.TryGetValue(name, out var at) && at > now)).ToList();

        // A back-off that reached time is over.
        foreach (var id in pending.Where(x => x.Value <= now).Select(x => x.Key).ToList()) pending.Remove(id);

        if (todo.Count == 0)
        {
            // This save still matters when nothing is sent, because expired back-offs were just
            // removed.
            Save();
            return;
        }

        foreach (var group in todo.GroupBy(e => e.Value.Project))
        {
            var pid = group.Key;
            var p = ProjectById(pid);
            if (p == null)
            {
                // Gone under us; nothing left to do for it this time.
                foreach (var (_, entry) in group) entry.Dirty = false;
                continue;
            }

            var commits = new List<JsonObject>();
            var prepared = new Dictionary<string, Dictionary<string, (string sha, byte[] bytes)>>();
            // The hold is read once per project, so a hold set during this batch does not change
            // the rows already handled.
            var wait = HoldOn(pid) != null;
            foreach (var (id, entry) in group)
            {
                if (entry.Deleted)
                {
                    // A delete needs no bytes, so it goes up even while the project is held.
                    commits.Add(new JsonObject { ["id"] = id, ["base"] = entry.Rev, ["at"] = SyncText.Iso(Now()), ["deleted"] = true });
                    continue;
                }

                // A project that is held gets no uploads at all: the rows wait.
                if (wait) continue;

                var files = Prepare(id, host.HistoryFolder, p.IncludeContext, host);
                if (files == null)
                {
                    // The picture is not on this machine; the change to it is put down
                    // rather than sent.
                    entry.Dirty = false;
                    continue;
                }

                // A picture above what the server will take cannot be sent; the row waits.
                if (files.Values.Any(f => f.bytes != null && f.bytes.LongLength > host.Capabilities.MaxShotBytes)) continue;

                // An entry is only recorded as prepared once its size check passes, so withheld
                // rows add nothing to the upload.
                prepared[id] = files;

                var meta = new JsonObject();
                var read = ReadCanvas(id);
                if (read != null)
                {
                    meta["created"] = SyncText.Iso(read.CreatedUtc);
                    if (read.Markup.Shots.Count > 0) meta["firstShot"] = Markup.Uuid(read.Markup.Shots[0].Id);
                    if (read.Group != null) meta["group"] = read.Group;
                    if (read.Order is { } o) meta["order"] = o;
                }

                var bytesOut = new JsonObject();
                // Ordinal order keeps the "files" object the same whatever order the dictionary
                // holds.
                foreach (var (name, f) in files.OrderBy(kv => kv.Key, System.StringComparer.Ordinal)) bytesOut[name] = f.sha;

                commits.Add(new JsonObject
                {
                    ["id"] = id, ["base"] = entry.Rev, ["at"] = SyncText.Iso(Now()),
                    ["meta"] = meta, ["files"] = bytesOut,
                });
            }

            // This records what was actually sent. The result handling below relies on it to tell
            // a sent delete apart from a delete made while sending.
            var sentDeleted = commits.ToDictionary(c => (string)c["id"]!, c => (bool?)c["deleted"] == true);
            inFlight.UnionWith(sentDeleted.Keys); // between answer and upload: "not found here" is not "removed by others"

            // This batch's bytes, one per hash.
            var all = new Dictionary<string, byte[]>();
            // When two entries share a picture, it goes up once, with the first entry's bytes.
            foreach (var f in prepared.Values.SelectMany(x => x)) all.TryAdd(f.Value.sha, f.Value.bytes);

            // The batch's files first. A 413 means the project has as many pictures as its
            // owner's plan allows: it is held, and the entries that needed an upload wait.
            if (all.Count > 0)
            {
                JsonObject? uploaded = null;
                // Only a 413 is caught here. Any other failure leaves this push without a commit
                // or a save.
                try
                {
                    uploaded = await Call("upload", new JsonObject
                    {
                        ["project"] = pid,
                        ["files"] = new JsonArray(all.Select(f => (JsonNode)new JsonObject { ["hash"] = f.Key }).ToArray()),
                    }, t);
                }
                catch (ProjectsFailure e) when (e.Code == 413)
                {
                    // The owner flag is true only when the answer holds a JSON boolean true.
                    HoldProject(pid, new Hold(LimitKind.Storage, e.Limit, (string?)e.Answer?["plan"], (e.Answer?["owner"] as JsonValue)?.TryGetValue<bool>(out var o) == true && o, Now(), RevOf(pid)));
                    // Only deletes are left, since they upload nothing.
                    commits.RemoveAll(c => (bool?)c["deleted"] != true);
                    foreach (var id in prepared.Keys) inFlight.Remove(id); // their bytes are back
                    prepared.Clear();
                }

                if (uploaded != null)
                {
                    // Files the daily upload allowance has no room for wait until tomorrow;
                    // the entries that use them are not committed.
                    var later = (uploaded["later"] as JsonArray ?? new JsonArray()).Select(n => (string?)n).OfType<string>().ToHashSet();
                    if (later.Count > 0)
                    {
                        Allowance.Later(later);
                        Log.Invoke($"projects: {later.Count} file(s) put off to tomorrow (the daily upload allowance)");
                        // ToList is needed because prepared is changed inside the loop.
                        foreach (var (id, files) in prepared.Where(f => f.Value.Values.Any(x => later.Contains(x.sha))).ToList())
                        {
                            commits.RemoveAll(c => (string)c["id"]! == id);
                            inFlight.Remove(id);
                            prepared.Remove(id); // its files are withheld too
                        }
                    }

                    var put = uploaded["put"] as JsonObject ?? [];
                    foreach (var (sha, url) in put)
                    {
                        // Only hashes from this batch that have a url and were not put off are
                        // put.
                        if (later.Contains(sha) || !all.TryGetValue(sha, out var bytes) || (string?)url?["url"] is not { } link) continue;

                        // The headers exactly as the server made them.
                        var headers = (url["headers"] as JsonObject ?? [])
                            .ToDictionary(h => h.Key, h => h.Value?.GetValue<string>() ?? "");

                        var status = await transport.Put(link, headers, bytes);
                        // A failed put throws out of the whole push. No commit is made and nothing
                        // is saved.
                        if (status != 200) throw new ProjectsFailure(status, "upload", null);
                    }

                    // Everything this batch had a place for went up.
                    if (later.Count == 0 && all.Count > 0) Allowance.Clear();
                    else Allowance.Sent(all.Keys.Where(sha => !later.Contains(sha)));
                }
            }

            // Nothing is committed when every entry was withheld.
            if (commits.Count == 0) continue;

            var json = await Call("commit", new JsonObject
            {
                ["project"] = pid, ["entries"] = new JsonArray(commits.Select(c => (JsonNode)c).ToArray()), ["v"] = 2,
            }, t);

            // When the answer has no rev, 0 is used.
            var rev = Int(json["rev"]) ?? 0;
            var held = new List<string>();
            var trashed = new List<string>(); // entries the server already holds as another entry; they go to the Trash
            foreach (var (id, res) in json["results"] as JsonObject ?? [])
            {
                // Answers for entries removed locally since sending are ignored.
                if (!Entries.TryGetValue(id, out var entry)) continue;
                switch ((string?)res)
                {
                    case "ok":
                        // For a sent delete, Left is called only if the entry is still deleted. If
                        // it was brought back meanwhile, it only takes the new rev.
                        if (sentDeleted.GetValueOrDefault(id))
                        {
                            if (entry.Deleted) Left(id, entry.Name);
                            else entry.Rev = rev;
                        }
                        else if (entry.Deleted)
                        {
                            // Deleted while sending: the delete goes up again.
                            entry.Rev = rev;
                            entry.Dirty = true;
                            again = true;
                        }
                        else
                        {
                            entry.Rev = rev;
                            // What was sent is recorded; the entry stays dirty when the
                            // canvas changed since it was read.
                            entry.Files = prepared.TryGetValue(id, out var sent)
                                ? sent.ToDictionary(f => f.Key, f => f.Value.sha)
                                : [];
                            // When no canvas.json was sent, bytesSent stays default, so Base
                            // becomes null and Dirty becomes false.
                            var bytesSent = sent != null && sent.TryGetValue("canvas.json", out var canvas) ? canvas : default;
                            entry.Base = bytesSent.bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytesSent.bytes);
                            // The canvas is hashed again now. Edits made after Prepare read it
                            // leave the entry dirty, and they go up next time.
                            entry.Dirty = bytesSent.bytes != null && CanvasHash(id) is { } h && h != bytesSent.sha;
                            // Who made the entry is set only if nothing is recorded yet.
                            entry.By ??= p.You?.Acct;
                            backAt.Remove(id);
                        }
                        break;
                    case "forbidden": // the change was refused
                        if (entry.Deleted)
                        {
                            // Taking it down was refused: the entry is put back where it was.
                            if (Refused(id) is { } spot)
                            {
                                held.Add(spot);
                            }
                            else
                            {
                                // When there is nowhere to put it back, the entry is dropped.
                                Entries.Remove(id);
                            }
                        }
                        else
                        {
                            // A refused edit is put down, not retried.
                            entry.Dirty = false;
                        }
                        break;
                    case "full": // the project has as many shots as its owner's plan has room for
                        refusedFull.Add(id);
                        // Only the first "full" answer holds the project; later ones in the same
                        // answer leave that hold alone.
                        if (!holds.ContainsKey(pid))
                        HoldProject(pid, new Hold(LimitKind.Shots, LimitWords.Number(json["limit"]), null, false, Now(), RevOf(pid)));
                        break;
                    case "stale":
                        // The project moved on while we were deciding: ask again.
                        again = true;
                        ReachBack(pid, entry.Rev);
                        break;
                    // The entry is left as it is, so it is still dirty and is tried again.
                    case "missing":
                        break;
                    default:
                        if ((string?)res is { } result && result.StartsWith("same:", System.StringComparison.Ordinal))
                        {
                            // For example, "same:abc" gives "abc".
                            var sameAs = result["same:".Length..];
                            // The shot is in the project already as another entry: this
                            // copy is removed and put in the Trash.
                            Log.Invoke("projects: a shot sent up is in the project already as another entry; this copy goes to the Trash");
                            Entries.Remove(id);
                            comments.Remove(id);
                            backAt.Remove(id);
                            host.Trash(id);
                            trashed.Add(id);
                            // Setting since to 0 makes the next fetch ask for the whole project.
                            if (!Entries.ContainsKey(sameAs)) since[pid] = 0; // the other entry is not here yet: ask everything
                            again = true;
                        }
                        break;
                }
            }
            if (trashed.Count > 0) host.Changed(trashed, trashed);

            // This is said once per project when at least one entry was accepted.
            if ((json["results"] as JsonObject ?? []).Any(r => (string?)r.Value == "ok")) SayChanged.Invoke(pid); // what goes up is said, not only what comes down
            Log.Invoke($"projects: {commits.Count} change(s) sent to a shared project");

            if (held.Count > 0)
            {
                Log.Invoke($"projects: {held.Count} move(s) out of a shared project refused; put back");
                refusedForTest.AddRange(held);
                MoveRefused?.Invoke(held, p.Name);
            }
        }

        Save();
        // Empty lists report a general change after all projects are done.
        host.Changed([], []);
    }

    // ---- versions --------------------------------------------------------------

    /// <summary>What the history folder holds for a project's entry — or null.</summary>
    private CanvasFile? ReadCanvas(string id)
    {
        // Any read or parse failure yields null, just as a missing file does.
        var path = Path.Combine(host.HistoryFolder, id, "canvas.json");
        try { return File.Exists(path) ? CanvasFile.Parse(File.ReadAllText(path)) : null; }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or FormatException or NullReferenceException or InvalidCastException) { return null; }
    }

    // ---- preparing uploads -----------------------------------------------------

    /// <summary>
    /// An entry's files as the server names them: name → (hash hex, bytes). Shot pictures
    /// go up with their markings burned in; the readable shot sources go up beside
    /// canvas.json. Null when the entry has no canvas.json.
    /// </summary>
    public static Dictionary<string, (string sha, byte[]? bytes)>? Prepare(string id, string folder, bool includeContext, IProjectsHost host)
    {
        var d = Path.Combine(folder, id);
        var canvasPath = Path.Combine(d, "canvas.json");
        // A null here makes the caller put the change down.
        if (!File.Exists(canvasPath)) return null;

        var canvasBytes = File.ReadAllBytes(canvasPath);

        // An entry whose canvas.json does not read is put up as it is.
        CanvasFile? read = null;
        // When parsing fails, read stays null and the pictures go up without their markings.
        try { read = CanvasFile.Parse(System.Text.Encoding.UTF8.GetString(canvasBytes)); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or NullReferenceException or InvalidCastException) { }

        var files = new Dictionary<string, (string sha, byte[]? bytes)>();
        void Add(string name, byte[] bytes) => files[name] = (SyncText.Sha(bytes), bytes);

        Add("canvas.json", canvasBytes);

        // Only the entry's own folder is searched, and empty pictures are skipped.
        foreach (var path in Directory.GetFiles(d, "*.png"))
        {
            var name = Path.GetFileName(path);
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length == 0) continue;

            // A shot's picture goes up with its markings burned in.
            if (name.StartsWith("shot-", StringComparison.Ordinal) && read != null
                && Guid.TryParse(name[5..^4], out var guid)
                && read.Markup.Shots.FirstOrDefault(s => s.Id == guid) is { } shot)
            {
                // The shot's own scale when the entry keeps one per shot.
                var scale = read.Scales is { } map ? map.GetValueOrDefault(Markup.Uuid(guid)) : read.PixelScale;
                // The guid is the part of the name between "shot-" and ".png". When Burn gives
                // null, the unmarked picture is sent.
                bytes = host.Burn(bytes, shot, read.Markup, scale) ?? bytes;
            }
            Add(name, bytes);
        }

        // What each shot was taken from; only the readable ones go up.
        var sourcesPath = Path.Combine(d, "sources.json");
        if (File.Exists(sourcesPath))
            try
            {
                var sources = SourcesFile.Parse(File.ReadAllText(sourcesPath));
                // Sources without a value are dropped. If none are left, no sources.json goes up.
                var readable = sources.Select(x => (x.Key, value: x.Value!)).Where(x => x.value != null).ToDictionary(x => x.Key, x => x.value);
                if (readable.Count > 0)
                    Add("sources.json", System.Text.Encoding.UTF8.GetBytes(SourcesFile.Write(readable)));
            }
            catch (Exception e) when (e is IOException or JsonException) { }

        return files;
    }

    // ---- creating --------------------------------------------------------------

    /// <summary>
    /// A project to share pictures in, without adding any to it.
    /// </summary>
    /// <param name="color">The project's colour as an "RRGGBB" hex, or null (sent as empty).</param>
    public async Task<Project?> Create(string name, string? color = null)
    {
        // A null colour is sent as an empty string.
        var json = await Call("create", new JsonObject { ["name"] = name, ["color"] = color ?? "" });
        // The project is adopted before it is parsed for the return value.
        Adopt(json["project"]);
        return (json["project"] as JsonObject) is { } project ? ParseProject(project) : null;
    }

    /// <summary>Creates a project, then adds the given shots to it.</summary>
    public async Task<Project?> Share(string name, IEnumerable<(string folder, string id)> shots)
    {
        var p = await Create(name);
        // When create yields no project, no shots are added.
        if (p == null) return null;

        Add(shots, p.Id);
        return p;
    }
}
