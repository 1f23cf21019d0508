using System.Windows;
using System.Windows.Threading;
using TormeTec.Core;

namespace TormeTec.App.History;

/// <summary>
/// Whether each past shot has anything drawn on it, kept in a small cache beside History rather
/// than in it, so the rail can dress a draft tile without reading the shot's canvas. Each answer is
/// kept with the write time of the canvas it was read from and answers only for that one. A shot
/// the cache does not know yet is read off the UI thread, and <see cref="Learned"/> says so when
/// the answer lands.
/// </summary>
internal static class DraftMarks
{
    static DraftTiles.MarksCache? cache;
    static string? cachePath; // the file the cache was read from: another profile reads its own
    static readonly object gate = new();
    static readonly HashSet<string> reading = new(StringComparer.Ordinal);
    static DispatcherTimer? writeLater;

    /// <summary>The cache file: in the profile's own folder, outside History.</summary>
    public static string FilePath => Path.Combine(Recents.ProfileRoot, "Cache", "draft-marks.tsv");

    /// <summary>An answer read in the background landed; the shot's id. Raised on the UI thread.</summary>
    public static event Action<string>? Learned;

    static DraftTiles.MarksCache Cache
    {
        get
        {
            lock (gate)
            {
                // Read again when FilePath changes, so a profile switch never answers from another
                // profile's cache.
                if (cache is not null && cachePath == FilePath) return cache;
                cachePath = FilePath;
                try { cache = File.Exists(FilePath) ? DraftTiles.MarksCache.Read(File.ReadAllText(FilePath)) : new(); }
                catch (IOException) { cache = new(); }
                return cache;
            }
        }
    }

    /// <summary>
    /// Null for a shot Recents does not know; then no answer is given and no read is started.
    /// </summary>
    static long? StampOf(string id) => Recents.Stamp(id)?.Ticks;

    /// <summary>A shot was saved with this markup: its answer is known without a read.</summary>
    public static void Saved(string id, Markup saved)
    {
        if (StampOf(id) is not { } stamp) return;
        bool changed;
        lock (gate) changed = Cache.Set(id, stamp, DraftTiles.HasMarks(saved));
        if (changed) WriteSoon();
    }

    /// <summary>A shot was saved again unchanged: its answer moves to the new write time.</summary>
    public static void Resaved(string id)
    {
        if (StampOf(id) is not { } stamp) return;
        bool changed = false;
        lock (gate)
            if (Cache.Any(id) is { } marks) changed = Cache.Set(id, stamp, marks);
        if (changed) WriteSoon();
    }

    /// <summary>
    /// Whether a shot has marks, as far as the cache knows for its current file; null while it is
    /// not known, and then a read is started whose answer <see cref="Learned"/> brings.
    /// </summary>
    public static bool? Marks(string id)
    {
        if (StampOf(id) is not { } stamp) return null;
        lock (gate)
        {
            if (Cache.Get(id, stamp) is { } known) return known;
            // One read per shot at a time: a second ask while it runs returns null without
            // starting another.
            if (!reading.Add(id)) return null;
        }
        // Taken on the calling thread, before the work moves off it.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        Task.Run(() =>
        {
            bool? marks = null;
            try
            {
                var path = Path.Combine(Recents.Folder, id, "canvas.json");
                if (File.Exists(path)) marks = DraftTiles.HasMarks(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                AppLog.Write($"drafts: {id} not read ({ex.GetType().Name})");
            }
            dispatcher.BeginInvoke(() =>
            {
                lock (gate)
                {
                    reading.Remove(id);
                    // A failed or missing read leaves the shot unknown and raises nothing; the
                    // next Marks call starts a fresh read.
                    if (marks is null) return;
                    // Stored under the stamp taken before the read. If the file changed meanwhile,
                    // Get for the new stamp misses and the shot is read again.
                    Cache.Set(id, stamp, marks.Value);
                }
                WriteSoon();
                Learned?.Invoke(id);
            });
        });
        return null;
    }

    /// <summary>The answer kept for a shot's current file, without starting a read.</summary>
    public static bool? KnownForTest(string id)
    {
        if (StampOf(id) is not { } stamp) return null;
        lock (gate) return Cache.Get(id, stamp);
    }

    public static void ForgetForTest(string id)
    {
        lock (gate) Cache.Forget(id);
    }

    /// <summary>Write the cache a moment later, so a run of answers is written once.</summary>
    static void WriteSoon()
    {
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        if (writeLater is null)
        {
            // Made once, on the dispatcher of the first call. Each call restarts the 400 ms wait,
            // so a burst of answers ends in one write.
            writeLater = new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background, (_, _) =>
            {
                writeLater!.Stop();
                Write();
            }, dispatcher);
        }
        writeLater.Stop();
        writeLater.Start();
    }

    static void Write()
    {
        string text;
        // Serialised under the lock; the disk write happens outside it.
        lock (gate) text = Cache.Write();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written beside the file and moved over it, so the cache is never left half written.
            var part = FilePath + ".tmp";
            File.WriteAllText(part, text);
            File.Move(part, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write($"drafts: cache not written ({ex.Message})");
        }
    }
}
