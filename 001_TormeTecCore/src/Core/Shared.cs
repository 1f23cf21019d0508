using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

public sealed partial class SharedProjects
{
    private async Task<List<string>> Download(List<JsonObject> all, string pid, string t)
    {
        var done = new List<string>();
        // Fetched a few shots at a time, so one answer never has to carry every file at once.
        foreach (var c in all.Chunk(20)) done.AddRange(await DownloadSome(c.ToList(), pid, t));
        if (done.Count > 0) Log($"projects: {done.Count} shared shot(s) came in");
        return done;
    }

    private async Task<List<string>> DownloadSome(List<JsonObject> list, string pid, string t)
    {
        // Only string hash values count, and duplicates are removed, so a file shared by several
        // shots is fetched once.
        var hashes = list.SelectMany(r => (r["files"] as JsonObject ?? []).Select(v => v.Value is JsonValue s && s.TryGetValue<string>(out var x) ? x : null))
            .OfType<string>().Distinct().ToList();
        var urls = new Dictionary<string, string>();
        // Hashes are asked for at most 300 per "changes" call. Their urls from every call are
        // gathered into one map.
        foreach (var k in hashes.Chunk(300))
        {
            var q = new JsonObject
            {
                ["project"] = pid,
                ["since"] = long.MaxValue,
                ["want"] = new JsonArray(k.Select(x => (JsonNode)x).ToArray()),
            };
            if (IsFeedback(pid)) q["of"] = FilesOf(list, k); // a customer is told only of the files of what it was sent
            var s = await Call("changes", q, t);
            foreach (var (h, u) in s["urls"] as JsonObject ?? [])
                if ((string?)u is string x) urls[h] = x;
        }
        var fetched = new Dictionary<string, byte[]>();
        // At most six downloads run at once.
        var lanes = new SemaphoreSlim(6);
        try
        {
            var got = await Task.WhenAll(urls.Select(async p =>
            {
                await lanes.WaitAsync();
                // A file the storage does not have throws here. That fails the whole WhenAll, so
                // none of the shots in this chunk come in, not just the one that needed the file.
                try { return (p.Key, Storage.Decompress(await transport.Get(p.Value) ?? throw new HttpRequestException("no such file"))); }
                finally { lanes.Release(); }
            }));
            foreach (var (k, v) in await Task.Run(() => got.ToList()))
                fetched[k] = v;
        }
        finally { lanes.Dispose(); }

        var staging = Path.Combine(Path.GetDirectoryName(stateFile)!, "Incoming");
        var done = new List<string>();
        foreach (var r in list) try
        {
            var id = (string?)r["id"];
            if (id is null || r["files"] is not JsonObject files || !SafeName.Id(id)) continue;
            var f = files.Where(v => v.Value is JsonValue s && s.TryGetValue<string>(out _)).ToDictionary(v => v.Key, v => (string)v.Value!);
            if (!f.Keys.All(SafeName.File)) { Log("projects: a shot with a file name that is not plain, skipped"); continue; }
            var dir = Path.Combine(staging, id);
            // A folder left from an earlier round is removed, so no stale file gets handed on with
            // this shot.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);

            var here = Path.Combine(host.HistoryFolder, id);
            var local = Entries.GetValueOrDefault(id);
            var ok = true;
            foreach (var (n, h) in f)
            {
                // a screenshot already here under the same name and content is copied, not downloaded
                if (n.StartsWith("shot-", StringComparison.Ordinal)
                    && local?.Files.GetValueOrDefault(n) == h
                    && File.Exists(Path.Combine(here, n)))
                { File.Copy(Path.Combine(here, n), Path.Combine(dir, n), true); continue; }
                // A file that is neither copied locally nor fetched drops the whole shot. Its
                // folder is removed just below.
                if (!fetched.TryGetValue(h, out var bytes)) { ok = false; break; }
                await File.WriteAllBytesAsync(Path.Combine(dir, n), bytes);
            }
            if (!ok) { Directory.Delete(dir, true); continue; }

            var server = f.TryGetValue("canvas.json", out var ph) && fetched.TryGetValue(ph, out var pb)
                ? Encoding.UTF8.GetString(pb) : null;
            // a local copy with changes of its own is merged with what came in
            var localCanvas = Path.Combine(here, "canvas.json");
            var took = false;
            // A merge is tried only for a local entry with unsent changes that is not deleted, has
            // a base, and has its canvas on disk. If the merge gives null, the downloaded canvas
            // stays and the local changes are not kept.
            if (local is { Dirty: true, Deleted: false } && local.Base is not null && server is not null && File.Exists(localCanvas))
            {
                var merged = MergeCanvas(local.Base, File.ReadAllText(localCanvas), server);
                if (merged is not null)
                {
                    File.WriteAllText(Path.Combine(dir, "canvas.json"), merged);
                    // the local screenshots go along, so the merged picture has its files
                    foreach (var extra in f.Keys.Where(n => n.StartsWith("shot-", StringComparison.Ordinal)))
                        if (File.Exists(Path.Combine(here, extra))) File.Copy(Path.Combine(here, extra), Path.Combine(dir, extra), true);
                    took = true;
                }
            }

            // the picture carries the time it was shared
            if ((string?)r["at"] is { } aa && SyncText.Date(aa) is { } d && File.Exists(Path.Combine(dir, "canvas.json")))
                File.SetLastWriteTimeUtc(Path.Combine(dir, "canvas.json"), d);

            host.Put(dir, id);
            var meta = r["meta"] as JsonObject ?? [];
            var firstShot = (string?)meta["firstShot"];
            if (firstShot is not null) names[firstShot] = pid;
            // An existing entry is updated in place. Only a new one gets its Fresh flag from
            // IsFresh.
            var changed = local ?? new Entry { Fresh = IsFresh(r, pid) };
            changed.Name = firstShot ?? changed.Name;
            changed.Project = pid;
            // The revision is kept as it was when the server gives none.
            changed.Rev = Int(r["rev"]) ?? changed.Rev;
            changed.Files = f;
            changed.By = (string?)r["by"];
            changed.At = (string?)r["at"];
            // The server canvas becomes the new common base for the next merge.
            changed.Base = server;
            changed.Deleted = false;
            // Dirty stays set only when local changes were merged in.
            changed.Dirty = took;
            ApplyWork(r, changed);
            Entries[id] = changed;
            done.Add(id);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                          or ArgumentException or FormatException or NullReferenceException or InvalidCastException
                          or JsonException)
        { Log("projects: a shot could not come in this round (" + e.GetType().Name + ")"); }
        // A failed cleanup is ignored, since each shot's folder is recreated from empty on the
        // next round.
        try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return done;
    }

    /// <summary>
    /// Merges the markup of a local and a remote picture made from a common
    /// base; the rest of the document is the local one.
    /// </summary>
    public static string? MergeCanvas(string @base, string local, string remote)
    {
        try
        {
            var b = CanvasFile.Parse(@base, null);
            var l = CanvasFile.Parse(local, null);
            var r = CanvasFile.Parse(remote, null);
            var marks = SharedMerge.Items(b.Markup.Items, l.Markup.Items, r.Markup.Items);
            // Only the markup items are merged. Everything else comes from the local document.
            return (l with { Markup = l.Markup with { Items = marks } }).ToJson();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException
                          or NullReferenceException or InvalidCastException or ArgumentException)
        { return null; } // a document that is not one — no merge
    }

    private async Task Push(string t)
    {
        // if the work below fails, the next round can start again
        // (the marker would otherwise sit here forever)
        try { await PushReady(t); }
        finally { inFlight.Clear(); }
    }

    /// <summary>
    /// Files as the projects' storage hands them back: one kept gzip-compressed is opened up,
    /// anything else (a picture, a canvas) is the bytes as they were sent.
    /// </summary>
    private static class Storage
    {
        public static byte[] Decompress(byte[] data)
        {
            // Gzip data starts with the bytes 0x1F 0x8B. Anything shorter than two bytes, or
            // starting otherwise, is returned unchanged.
            if (data.Length < 2 || data[0] != 0x1F || data[1] != 0x8B) return data;
            using var zipped = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var plain = new MemoryStream();
            zipped.CopyTo(plain);
            return plain.ToArray();
        }
    }
}
