using System.Windows;
using System.Windows.Threading;
using SkiaSharp;
using TormeTec.App.Canvas;
using TormeTec.Core;

namespace TormeTec.App.History;

/// <summary>
/// Every shot TormeTec has taken, kept on this computer only. Each one is a folder: the picture,
/// the parts and marks an Undo still needs, and the list of annotations. Nothing leaves the machine.
/// </summary>
internal static partial class Recents
{
    const int ThumbHeight = 54;

    /// <summary>How many past shots Recents keeps.</summary>
    public const int MenuCount = 25;

    public static string? FolderOverride { get; set; }
    public static string Root => FolderOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TormeTec");
    /// <summary>
    /// History and Trash live under the profile root, which is the app's root unless a profile
    /// override is set.
    /// </summary>
    public static string ProfileRoot => ProfileOverride ?? Root;
    public static string? ProfileOverride { get; set; }
    public static string Folder => Path.Combine(ProfileRoot, "History");
    public static string TrashFolder => Path.Combine(ProfileRoot, "Trash");

    /// <summary>Raised when the list of past shots or the Trash changes.</summary>
    public static event Action? Changed;

    /// <summary>A fresh id. Two grabs in the same second would otherwise share a folder.</summary>
    static readonly HistoryIds ids = new();
    /// <summary>
    /// The callback tells the generator whether a candidate id already has a folder.
    /// </summary>
    public static string NewId(DateTime now) =>
        ids.Next(now, id => Directory.Exists(Path.Combine(Folder, id)));

    /// <summary>What the shots in a canvas are made of, by id, as far as this process knows. Undo can
    /// take a picture away and put it back, and a shot keeps the sources it was built from in between.
    /// Lives here rather than on the page, so that saving back a shot a past grab was open beside
    /// still names the folders it came from.</summary>
    static readonly Dictionary<Guid, string> entryOfShot = [];
    /// <summary>
    /// The reverse of entryOfShot: each entry's shots as last noted.
    /// </summary>
    static readonly Dictionary<string, List<Guid>> shotsOfEntry = [];

    /// <summary>
    /// Save the shots on the page. If <paramref name="existing"/> is given they are written over that
    /// shot's folder; otherwise a new one is made. Returns the shot's id, or null when there was
    /// nothing to save. <paramref name="group"/> and <paramref name="order"/> are written into the
    /// shot's canvas file.
    /// </summary>
    public static string? Save(Markup markup, IReadOnlyDictionary<Guid, ShotImage> images, SKBitmap? preview,
        string? existing = null, DateTime? created = null, string? group = null, int? order = null, bool announce = true)
    {
        // A shot taken while the Pause History toggle is on is never written down.
        if (existing is null && Prefs.HistoryPaused) return null;

        using var _ = Perf.Begin("history save");
        var shots = new List<Shot>();
        var bitmaps = new List<(string, SKBitmap)>();
        var scales = new Dictionary<string, double>();
        foreach (var shot in markup.Shots)
        {
            if (!images.TryGetValue(shot.Id, out var image))
                continue;
            var scale = image.PixelScale;
            // The shot's rectangle in the source picture's pixels. With the rect at MinX 110, the
            // origin at X 100 and scale 2, the crop starts at pixel 20.
            var raw = new Rct(
                (shot.Rect.MinX - shot.Origin.X) * scale, (shot.Rect.MinY - shot.Origin.Y) * scale,
                shot.Rect.Width * scale, shot.Rect.Height * scale);
            // Each part keeps the scale it was cropped at; the first shot's scale is written as the
            // file's single one.
            var cropped = raw.Integral().Intersection(new Rct(0, 0, image.Image.Width, image.Image.Height));
            if (cropped.IsEmpty) continue;

            var part = new SKBitmap();
            if (!image.Image.ExtractSubset(part, new SKRectI((int)cropped.MinX, (int)cropped.MinY, (int)cropped.MaxX, (int)cropped.MaxY)))
                continue;

            // The shot now starts at its own origin.
            var origin = new Pt(shot.Origin.X + cropped.MinX / scale, shot.Origin.Y + cropped.MinY / scale);
            var size = new Sz(cropped.Width / scale, cropped.Height / scale);
            shots.Add(new Shot(shot.Id, origin, size, new Rct(origin, size)) { Z = shot.Z });
            bitmaps.Add(($"shot-{Markup.Uuid(shot.Id)}.png", part));
            scales[Markup.Uuid(shot.Id)] = scale;
        }
        // The folder is only created past this point, so a save where no shot had pixels leaves
        // nothing on disk.
        if (shots.Count == 0) return null;
        var saved = markup with { Shots = shots };

        var name = existing ?? NewId(DateTime.Now);
        var dir = Path.Combine(Folder, name);
        Directory.CreateDirectory(dir);

        // A shot was taken when it was first made. Saving it again is an Undo or a tidy-up, and says
        // nothing about when the ground was caught, so a save outside a grab keeps the day already
        // there rather than stamping it with now.
        var createdTicks = created.HasValue
            ? CanvasFile.ToCreated(created!.Value)
            : Load(name)?.Created ?? CanvasFile.ToCreated(DateTime.UtcNow);

        // Shots is never empty here, so its first shot always has a scale entry; that scale is the
        // file's single one.
        var file = new CanvasFile(saved, scales[Markup.Uuid(shots[0].Id)], scales, createdTicks, group, order);

        // Remove whatever a previous save left that this one does not, so the folder never holds a
        // stale part the file no longer names.
        var names = bitmaps.Select(p => p.Item1).ToHashSet();
        // The thumb and rail are always kept, so a save without a preview leaves the previous
        // pictures in place.
        names.UnionWith(["thumb.png", "rail.png", "canvas.json", "sources.json"]);
        // This also clears a canvas.json.tmp left by a save that stopped before its rename.
        foreach (var path in Directory.GetFiles(dir)
                                      .Select(Path.GetFileName).Where(n => n is not null && !names.Contains(n)))
            File.Delete(Path.Combine(dir, path!));

        foreach (var (fileName, bitmap) in bitmaps)
        {
            WriteIfChanged(Path.Combine(dir, fileName), Exporter.Png(bitmap));
            // Each part is disposed once written; nothing after this uses it.
            bitmap.Dispose();
        }
        if (preview is not null)
            using (var thumb = Thumbnail(preview))
            {
                File.WriteAllBytes(Path.Combine(dir, "thumb.png"), Exporter.Png(thumb));
                // The rail and the menu can show a much wider thumb, so one made now is kept beside
                // the thumb and reused - see RailPicture.
                using var rail = RailPicture(preview);
                File.WriteAllBytes(Path.Combine(dir, "rail.png"), Exporter.Png(rail));
            }
        // Sources are written before the canvas file, so a listing that finds canvas.json also
        // finds its sources.
        WriteSources(name, dir, shots.Select(sh => sh.Id));

        // The file last, and by an atomic rename, so that a listing of this folder finds it complete
        // or finds nothing rather than half a file.
        var completed = Path.Combine(dir, "canvas.json.tmp");
        File.WriteAllText(completed, file.ToJson());
        File.Move(completed, Path.Combine(dir, "canvas.json"), overwrite: true);
        DraftMarks.Saved(name, saved);
        if (announce) Announce(name);
        return name;
    }

    /// <summary>Ask every open list of past shots to rebuild.</summary>
    public static void Relist() => Changed?.Invoke();

    /// <summary>Tell open lists that a past shot was saved.</summary>
    public static void Announce(string id)
    {
        Changed?.Invoke();
        EntrySaved?.Invoke(id);
    }

    /// <summary>
    /// Write a file only if it is not already that file. <see cref="Save"/> runs again when a shot is
    /// only moved or copied, and rewriting these for the benefit of the disk light accomplishes nothing
    /// but that.
    /// </summary>
    static void WriteIfChanged(string path, byte[] bytes)
    {
        // The length is compared first, so a file of a different size is rewritten without being
        // read.
        if (File.Exists(path) && new FileInfo(path).Length == bytes.Length
            && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
            return;
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>Past shots, newest first, each a folder that still holds its canvas file. The id is
    /// also its time, so an unreadable file still sorts.</summary>
    public static List<Entry> Entries()
    {
        if (!Directory.Exists(Folder)) return [];
        // Ordered by the canvas file's write time, so a re-save or Resave moves an entry to the
        // top; equal times fall back to the id, newest first.
        return Directory.GetDirectories(Folder)
            .Select(d => (d, file: new FileInfo(Path.Combine(d, "canvas.json"))))
            .Where(x => x.file.Exists)
            .Select(x => new Entry(Path.GetFileName(x.d), x.file.LastWriteTimeUtc, x.d))
            .OrderByDescending(e => e.Modified)
            .ThenByDescending(e => e.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>When a shot was taken, as its canvas file records it. The first read of a shot opens
    /// its canvas file; every read after finds the value here. Zero when the folder is gone or its
    /// file cannot be read.</summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, double> takenTimes =
        new(StringComparer.Ordinal);
    internal static double Taken(string id)
    {
        if (takenTimes.TryGetValue(id, out var known)) return known;
        // Zero is never cached, so a file that could not be read is tried again on the next call.
        if (Load(id)?.Created is not { } time) return 0;
        takenTimes[id] = time;
        return time;
    }

    /// <summary>
    /// Compares by the first fifteen characters of the name, the moment it was taken written out to
    /// the second; between two within the same second, by when each was taken; and last by the
    /// whole name.
    /// </summary>
    public static readonly IComparer<string> NewestFirst = Comparer<string>.Create((a, b) =>
    {
        // Arguments are reversed (b before a) so later names sort first.
        var same = string.CompareOrdinal(b, 0, a, 0, 15);
        if (same != 0) return same;
        // Taken may open a canvas file from inside the sort; the cache keeps that to one read per
        // id.
        var byTime = Taken(b).CompareTo(Taken(a));
        return byTime != 0 ? byTime : string.CompareOrdinal(b, a);
    });

    public static CanvasFile? Load(string id)
    {
        var file = Path.Combine(Folder, id, "canvas.json");
        // A missing file is not logged, unlike one that cannot be read.
        if (!File.Exists(file)) return null;
        // A folder someone cannot open - a file in use, a canvas file edited into something the reader
        // refuses - is skipped; opening it never takes the one that was already open down.
        try { return CanvasFile.Parse(File.ReadAllText(file)); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
            or FormatException or InvalidOperationException or NullReferenceException or InvalidCastException)
        {
            AppLog.Write($"history: {id} unreadable ({ex.GetType().Name})");
            return null;
        }
    }

    /// <summary>Open a past shot with its pictures, or null if the folder or the pictures are gone.</summary>
    public static (Markup Markup, Dictionary<Guid, ShotImage> Images)? Open(string id)
    {
        using var _ = Perf.Begin("history open");
        var saved = Load(id);
        if (saved is null) return null;
        // Open takes in the folder's sources before the pixels; Read skips this so a look at a
        // past shot does not change the live references.
        AdoptSources(Path.Combine(Folder, id));
        return Pixels(id, saved);
    }

    /// <summary>The same shot with its pictures, without taking in its folder references.</summary>
    public static (Markup Markup, Dictionary<Guid, ShotImage> Images)? Read(string id)
    {
        var saved = Load(id);
        return saved is null ? null : Pixels(id, saved);
    }

    static (Markup Markup, Dictionary<Guid, ShotImage> Images)? Pixels(string id, CanvasFile saved)
    {
        var dir = Path.Combine(Folder, id);
        var images = new Dictionary<Guid, ShotImage>();
        foreach (var shot in saved.Markup.Shots)
        {
            var name = Markup.Uuid(shot.Id);
            var path = Path.Combine(dir, $"shot-{name}.png");
            // The first shot of an entry written before per-shot files kept its pixels as shot.png.
            if (!File.Exists(path) && saved.Scales is null && shot == saved.Markup.Shots[0])
                path = Path.Combine(dir, "shot.png");
            if (!File.Exists(path)) continue;
            var bitmap = SKBitmap.Decode(path);
            if (bitmap is not null)
                // Each file carries the scale it was cropped at. A folder written before that was
                // recorded has none, and every one of its shots was cropped at the single scale the
                // file names.
                images[shot.Id] = new ShotImage(bitmap, saved.Scales is { } scales && scales.TryGetValue(name, out var scale)
                    ? scale : saved.PixelScale);
        }
        // Shots whose picture is missing or cannot be decoded are dropped; with none left the
        // whole entry counts as gone.
        var markup = saved.Markup with { Shots = saved.Markup.Shots.Where(s => images.ContainsKey(s.Id)).ToList() };
        return markup.Shots.Count == 0 ? null : (markup, images);
    }

    /// <summary>A past shot's picture as the rail draws it, or null when it has none.</summary>
    public static SKBitmap? Picture(string id)
    {
        // rail.png is the thumb made bigger, and only exists for shots saved since it was added.
        foreach (var name in new[] { "rail.png", "thumb.png" })
        {
            var path = Path.Combine(Folder, id, name);
            if (!File.Exists(path)) continue;
            var image = SKBitmap.Decode(path);
            if (image is not null) return image;
        }
        return null;
    }

    /// <summary>
    /// Move a folder, trying again a few times while a file in it is still held. When it still cannot
    /// be moved, its files are copied over and what can be removed of the old folder is removed.
    /// </summary>
    static bool MoveFolder(string from, string to)
    {
        // Up to eight tries, waiting 60, 120, … 480 ms after each failure: about 2.2 seconds of
        // sleep on the calling thread before the copy fallback, with a wait even after the last
        // try.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            try { Directory.Move(from, to); return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file held briefly is usually released soon, so the move is retried, each time
                // after a longer wait.
                Thread.Sleep(60 * (attempt + 1));
            }
        }
        try
        {
            // The fallback copies only the folder's top-level files and returns true once they are
            // copied, even when some old files or the old folder could not be removed.
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
            foreach (var file in Directory.GetFiles(from))
            {
                try { File.Delete(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            try { Directory.Delete(from, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            AppLog.Write($"history: {Path.GetFileName(from)} copied (a file was still in use)");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write($"history: could not move {Path.GetFileName(from)} ({ex.GetType().Name}: {ex.Message})");
            return false;
        }
    }

    public static void Trash(string id)
    {
        var source = Path.Combine(Folder, id);
        if (!Directory.Exists(source)) return;
        var to = Path.Combine(TrashFolder, id);
        Directory.CreateDirectory(TrashFolder);
        // A folder of the same name already in the Trash is removed first.
        if (!RemoveFolder(to)) return;
        if (!MoveFolder(source, to)) return;
        NoteTrashed(id, inTrash: true);
        AppLog.Write($"history: {id} to the Trash");
        Changed?.Invoke();
        EntryTrashed?.Invoke(id);
    }

    /// <summary>A past shot went to the Trash, or came back out of it.</summary>
    public static event Action<string>? EntryTrashed;
    public static event Action<string>? EntryUntrashed;

    /// <summary>A past shot was saved.</summary>
    public static event Action<string>? EntrySaved;

    /// <summary>A past shot was brought back from the Trash.</summary>
    public static event Action<string>? EntryBack;

    /// <summary>Move a shot back out of the Trash, unless History already holds a shot of that id.</summary>
    public static void Untrash(string id)
    {
        var source = Path.Combine(TrashFolder, id);
        var to = Path.Combine(Folder, id);
        // An id already present in History is never overwritten by the one in the Trash.
        if (!Directory.Exists(source) || Directory.Exists(to)) return;
        if (!MoveFolder(source, to)) return;
        NoteTrashed(id, inTrash: false);
        Changed?.Invoke();
        // Both events are raised, EntryBack before EntryUntrashed.
        EntryBack?.Invoke(id);
        EntryUntrashed?.Invoke(id);
    }

    /// <summary>The thumbnail: the page shrunk to history height, so past shots read like shelf pictures rather than part shots.</summary>
    static SKBitmap Thumbnail(SKBitmap image)
    {
        using var _ = Perf.Begin("thumbnail");
        // A fixed 108 pixels tall, width following the shot up to 216. A wider shot is drawn centred,
        // so what does not fit is cut off at both sides.
        var height = 108;
        // Width follows the aspect up to 216. A 1920×1080 page gives 192×108; a 4000×1000 page
        // would be 432 wide, so it is clamped to 216 and 108 pixels are cut from each side.
        int width = Math.Max(1, Math.Min(216, (int)((double)image.Width * height / Math.Max(image.Height, 1))));
        var thumb = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(thumb);
        // White, so transparent parts of the page do not show as black in the thumb.
        canvas.Clear(SKColors.White);
        double fit = (double)height / image.Height;
        var w = image.Width * fit;
        using var shown = SKImage.FromBitmap(image);
        canvas.DrawImage(shown, new SKRect((float)((width - w) / 2), 0, (float)((width + w) / 2), height),
            new SKSamplingOptions(SKCubicResampler.Mitchell));
        return thumb;
    }

    const int RailPictureWidth = 720;

    /// <summary>The rail's and the menu's copy of a shot, kept beside the thumb: the picture itself
    /// when it is at most 720 pixels wide, otherwise the picture scaled down to that width.</summary>
    static SKBitmap RailPicture(SKBitmap image) =>
        image.Width <= RailPictureWidth ? image.Copy()
            : image.Resize(new SKImageInfo(RailPictureWidth,
                Math.Max(1, (int)Math.Round(image.Height * (double)RailPictureWidth / image.Width))),
                  new SKSamplingOptions(SKCubicResampler.Mitchell))!;

    /// <summary>Remember which folder an entry's canvas references live in.</summary>
    static void Note(string id, IEnumerable<Guid> shots)
    {
        // This lock guards both maps; SourcesChanged takes the same one. A shot noted again points
        // at the entry noted last.
        lock (entryOfShot)
        {
            var list = shots.ToList();
            shotsOfEntry[id] = list;
            foreach (var shot in list) entryOfShot[shot] = id;
        }
    }

    /// <summary>Write an entry's folder references beside its canvas file.</summary>
    static void WriteSources(string id, string dir, IEnumerable<Guid> shots)
    {
        var list = shots.ToList();
        Note(id, list);
        var sources = ShotSources.Snapshot(list);
        var path = Path.Combine(dir, "sources.json");
        // An empty snapshot writes nothing, so an earlier sources.json stays as it was.
        if (sources.Count == 0) return;
        var json = SourcesFile.Write(sources);
        // Identical text is not rewritten, matching WriteIfChanged for the pictures.
        if (File.Exists(path) && File.ReadAllText(path) == json) return;
        File.WriteAllText(path, json);
    }

    /// <summary>Bring a past shot's folder references back in once it is opened. Off the UI thread
    /// the adoption is handed to the dispatcher rather than done inline.</summary>
    static void AdoptSources(string dir)
    {
        var path = Path.Combine(dir, "sources.json");
        if (!File.Exists(path)) return;
        Dictionary<Guid, ShotSource> found;
        try { found = SourcesFile.Parse(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { return; }
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke((Action)(() => ShotSources.Adopt(found)));
        else ShotSources.Adopt(found);
    }

    /// <summary>A shot's references changed: rewrite the sources file of the past shot known to hold
    /// it, if there is one.</summary>
    public static void SourcesChanged(Guid shot)
    {
        string id;
        List<Guid>? shots;
        // The owner and its list are read under the lock; the disk write happens outside it.
        lock (entryOfShot)
        {
            if (!entryOfShot.TryGetValue(shot, out var owner)) return;
            id = owner;
            shots = shotsOfEntry.GetValueOrDefault(owner);
        }
        var dir = Path.Combine(Folder, id);
        // An entry whose canvas file is gone (trashed or removed) gets no sources rewrite.
        if (shots is null || !File.Exists(Path.Combine(dir, "canvas.json"))) return;
        try { WriteSources(id, dir, shots); }
        catch (IOException) { }
    }

    /// <summary>The everything shelf's grid identity: an entry's first shot's uuid, or null when it
    /// has none.</summary>
    public static string? ShelfName(string id)
    {
        var first = FirstShot(id);
        return first is { } shot ? Markup.Uuid(shot) : null;
    }

    /// <summary>
    /// Every shot id a History or Trash folder's canvas still names - the keep-set the shelves'
    /// shared-original deletion checks before removing a region or marks file, so a folder that
    /// still builds from it keeps it.
    /// </summary>
    public static HashSet<Guid> KeptShots()
    {
        var keep = new HashSet<Guid>();
        // Trashed folders count too, so a shot in the Trash still keeps what it is built from.
        foreach (var folder in new[] { Folder, TrashFolder })
        {
            if (!Directory.Exists(folder)) continue;
            foreach (var dir in Directory.GetDirectories(folder))
            {
                var canvasPath = Path.Combine(dir, "canvas.json");
                if (!File.Exists(canvasPath)) continue;
                try
                {
                    foreach (var shot in CanvasFile.Parse(File.ReadAllText(canvasPath)).Markup.Shots)
                        keep.Add(shot.Id);
                }
                // An unreadable folder adds nothing.
                catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
                    or FormatException or InvalidOperationException or NullReferenceException
                    or InvalidCastException) { }
            }
        }
        return keep;
    }

    /// <summary>The list of when each trashed shot went to the Trash.</summary>
    static string TrashFile => Path.Combine(TrashFolder, "trash.json");

    /// <summary>
    /// When each trashed shot went to the Trash, keyed by id. Entries whose folder is gone are
    /// dropped, and a folder the list does not know yet is given the current time.
    /// </summary>
    public static Dictionary<string, double> TrashItems()
    {
        var items = File.Exists(TrashFile) ? TrashList.Parse(SafeRead(TrashFile)) : [];
        if (!Directory.Exists(TrashFolder)) return new();
        var dirs = Directory.GetDirectories(TrashFolder).Select(Path.GetFileName).OfType<string>().ToHashSet();
        var now = CanvasFile.ToCreated(DateTime.UtcNow);
        // ToList first, since items is changed while its keys are walked.
        foreach (var gone in items.Keys.Where(k => !dirs.Contains(k)).ToList()) items.Remove(gone);
        // A folder the list does not know starts its retention from the moment it is first seen.
        foreach (var fresh in dirs.Where(d => !items.ContainsKey(d))) items[fresh] = now;
        return items;
    }

    static string SafeRead(string path)
    {
        // An unreadable list reads as empty, so every trashed folder is treated as newly seen.
        try { return File.ReadAllText(path); } catch (IOException) { return "{}"; }
    }

    static void SaveTrash(Dictionary<string, double> items)
    {
        Directory.CreateDirectory(TrashFolder);
        File.WriteAllText(TrashFile, TrashList.Write(items));
    }

    static void NoteTrashed(string id, bool inTrash)
    {
        try
        {
            var items = TrashItems();
            // Trashing an id again restarts its time.
            if (inTrash) items[id] = CanvasFile.ToCreated(DateTime.UtcNow);
            else items.Remove(id);
            SaveTrash(items);
        }
        catch (IOException ex)
        {
            // The list only records when shots were trashed; one that cannot be written is logged
            // and the move stands.
            AppLog.Write($"trash: list not written ({ex.Message})");
        }
    }

    public static List<Entry> TrashEntries() => TrashList.Ids(TrashItems())
        .Select(id => new Entry(id, File.GetLastWriteTimeUtc(Path.Combine(TrashFolder, id, "canvas.json")),
                                Path.Combine(TrashFolder, id)))
        .Where(e => Directory.Exists(e.Folder)).ToList();

    /// <summary>Removes a trashed shot's folder for good.</summary>
    public static void Discard(string id)
    {
        // A folder that cannot be removed keeps its entry in the list, so a later run tries it
        // again.
        if (!RemoveFolder(Path.Combine(TrashFolder, id))) { AppLog.Write($"trash: {id} could not be removed yet"); return; }
        NoteTrashed(id, inTrash: false);
        AppLog.Write($"trash: {id} removed for good");
        Changed?.Invoke();
    }

    /// <summary>
    /// Directory.Delete's recursive walk is aborted by the first file it cannot remove; a failure
    /// clears the files' attributes and retries once, and then leaves the folder for a later try,
    /// rather than throwing.
    /// </summary>
    internal static bool RemoveFolder(string dir)
    {
        if (!Directory.Exists(dir)) return true;
        // Two tries: the second runs after every entry's attributes are reset to Normal, such as
        // read-only files.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try { Directory.Delete(dir, true); return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt == 1) { AppLog.Write($"trash: {Path.GetFileName(dir)} not removed ({ex.GetType().Name})"); break; }
                try
                {
                    foreach (var path in Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories))
                        File.SetAttributes(path, FileAttributes.Normal);
                }
                catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException) { }
            }
        }
        // True only when the folder is really gone.
        return !Directory.Exists(dir);
    }

    /// <summary>
    /// Removes what has sat in the Trash past the retention period, each folder the way
    /// <see cref="Discard"/> does, so one that cannot be removed keeps its entry for the next run.
    /// Returns how many were due.
    /// </summary>
    public static int EmptyExpiredTrash()
    {
        if (!Directory.Exists(TrashFolder)) return 0;
        var expired = TrashList.Expired(TrashItems(), CanvasFile.ToCreated(DateTime.UtcNow));
        foreach (var id in expired) Discard(id);
        if (expired.Count > 0) AppLog.Write($"trash: {expired.Count} shot(s) older than {3} days removed for good");
        return expired.Count;
    }

    public static void EmptyTrash()
    {
        var keep = new Dictionary<string, double>();
        var items = TrashItems();
        if (Directory.Exists(TrashFolder))
            foreach (var dir in Directory.GetDirectories(TrashFolder))
                if (!RemoveFolder(dir) && items.TryGetValue(Path.GetFileName(dir), out var when))
                    keep[Path.GetFileName(dir)] = when;
        try { SaveTrash(keep); }
        catch (IOException ex) { AppLog.Write($"trash: list not written ({ex.Message})"); }
        // The gone count is the listed items minus the folders that stayed.
        AppLog.Write($"trash: emptied ({items.Count - keep.Count} gone{(keep.Count > 0 ? $", {keep.Count} could not be removed" : "")})");
        Changed?.Invoke();
    }

    /// <summary>The last time a past shot was written, or null when its file is missing.</summary>
    public static DateTime? Stamp(string id)
    {
        var info = new FileInfo(Path.Combine(Folder, id, "canvas.json"));
        return info.Exists ? info.LastWriteTimeUtc : null;
    }

    /// <summary>
    /// Mark a past shot as saved again: its canvas file's write time moves to now, its sources file
    /// is rewritten and open lists are told. False when the shot's canvas file is missing.
    /// </summary>
    public static bool Resave(string id, IEnumerable<Guid> shots)
    {
        var dir = Path.Combine(Folder, id);
        var file = Path.Combine(dir, "canvas.json");
        if (!File.Exists(file)) return false;
        using var _ = Perf.Begin("history save");
        // Only the write time changes; the canvas file's content and its taken time are untouched.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
        DraftMarks.Resaved(id);
        WriteSources(id, dir, shots);
        Changed?.Invoke();
        EntrySaved?.Invoke(id);
        return true;
    }

    /// <summary>Each canvas file's first shot, keyed by the file's path, with the write time it was
    /// known at.</summary>
    static readonly Dictionary<string, (DateTime Modified, Guid? Shot)> firstShots = [];

    public static string? ShelfName(Entry e)
    {
        var path = Path.Combine(e.Folder, "canvas.json");
        lock (firstShots)
            if (firstShots.TryGetValue(path, out var known) && known.Modified == e.Modified)
                return known.Shot is { } shot ? Markup.Uuid(shot) : null;
        return ShelfName(e.Id);
    }

    /// <summary>The thumbnail's path, or null when it is missing.</summary>
    public static string? ThumbPath(string id)
    {
        var path = Path.Combine(Folder, id, "thumb.png");
        return File.Exists(path) ? path : null;
    }

    public static int Clear()
    {
        var cleared = 0;
        foreach (var entry in Entries())
        {
            // A folder gone before its turn is fine - the point was that it should not be shown - and
            // so is a brief lock another window is holding; neither ends the clearing of the rest.
            try { Trash(entry.Id); cleared++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { AppLog.Write($"history: {entry.Id} not cleared ({ex.GetType().Name})"); }
        }
        AppLog.Write($"history: cleared, {cleared} to the Trash");
        return cleared;
    }

    /// <summary>One past shot, sorted newest first.</summary>
    public sealed record Entry(string Id, DateTime Modified, string Folder);
}
