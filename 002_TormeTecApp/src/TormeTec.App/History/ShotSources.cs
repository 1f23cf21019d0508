using TormeTec.Core;

namespace TormeTec.App.History;

/// <summary>Where a view's pixels came from. There is one small JSON file per
/// id in the ShotSource folder. Reads are cached, and misses are remembered
/// until the folder changes or <see cref="Forget"/> runs.</summary>
internal static class ShotSources
{
    private static readonly Dictionary<Guid, ShotSource> known = new();
    private static readonly HashSet<Guid> missing = [];
    private static string? knownFolder;

    public static string Folder => Path.Combine(Recents.Root, "ShotSource");
    private static string FileOf(Guid id) => Path.Combine(Folder, Markup.Uuid(id) + ".json");

    /// <summary>A view's source was set or adopted.</summary>
    public static event Action<Guid>? Changed;

    private static void CheckFolder()
    {
        // Folder follows Recents.Root. When that moves, both caches are emptied so ids from the
        // old folder aren't served.
        if (knownFolder == Folder) return;
        knownFolder = Folder;
        known.Clear();
        missing.Clear();
    }

    /// <summary>The source for a view, or null when there is none.</summary>
    public static ShotSource? Source(Guid id)
    {
        CheckFolder();
        if (known.TryGetValue(id, out var source)) return source;
        if (missing.Contains(id)) return null;
        try
        {
            var file = FileOf(id);
            if (File.Exists(file) && ShotSource.Parse(File.ReadAllText(file)) is { } parsed)
            {
                known[id] = parsed;
                return parsed;
            }
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidOperationException or NullReferenceException) { }
        missing.Add(id);
        return null;
    }

    /// <summary>Writes or replaces a view's source, tells the recents, then
    /// announces it.</summary>
    public static void Set(Guid id, ShotSource source)
    {
        CheckFolder();
        // An equal source causes no write, no recents call and no event.
        if (known.TryGetValue(id, out var had) && had == source) return;
        ShotSources.known[id] = source;
        missing.Remove(id);
        try
        {
            Directory.CreateDirectory(Folder);
            // A failed write is only logged. The cache still holds the source, so this session
            // sees it and listeners are told.
            File.WriteAllText(FileOf(id), source.ToJson());
        }
        catch (IOException e) { AppLog.Write("shot source: not written (" + e.Message + ")"); }
        Recents.SourcesChanged(id);
        Changed?.Invoke(id);
    }

    /// <summary>The source for each id that has one.</summary>
    public static Dictionary<Guid, ShotSource> Snapshot(IEnumerable<Guid> ids)
    {
        var found = new Dictionary<Guid, ShotSource>();
        foreach (var id in ids) { var source = Source(id); if (source is not null) found[id] = source; }
        return found;
    }

    /// <summary>Takes in sources found elsewhere. A new one is cached and
    /// announced. A known one is filled from it and saved if that changed it.</summary>
    public static void Adopt(IReadOnlyDictionary<Guid, ShotSource> found)
    {
        foreach (var (id, source) in found)
        {
            var mine = Source(id);
            // A newly adopted source is cached and announced but not written to a file.
            if (mine is null) { known[id] = source; missing.Remove(id); Changed?.Invoke(id); }
            else if (mine.Filled(source) is var filled && filled != mine) Set(id, filled);
        }
    }

    /// <summary>Deletes the source files that aren't in <paramref name="kept"/>.</summary>
    public static void Forget(ISet<Guid> kept)
    {
        if (!Directory.Exists(Folder)) return;
        // Files younger than five minutes are left alone.
        var recent = DateTime.UtcNow.AddMinutes(-5);
        foreach (var file in Directory.GetFiles(Folder, "*.json"))
        {
            // Files whose names aren't ids are skipped.
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(file), out var id)
                || kept.Contains(id) || File.GetLastWriteTimeUtc(file) > recent) continue;
            // The cache entry is dropped only when the delete succeeds.
            try { File.Delete(file); known.Remove(id); }
            catch (IOException) { }  // tried again on a later pass
        }
        // All remembered misses are dropped, so the next Source call for any id reads the disk
        // again.
        missing.Clear();
    }
}
