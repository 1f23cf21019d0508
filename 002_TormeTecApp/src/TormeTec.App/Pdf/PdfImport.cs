using System.IO;
using Core = TormeTec.Core;
using Shelf = TormeTec.Core.Shelves.Project;
using Shared = TormeTec.Core.SharedProjects.Project;
using System.Runtime.InteropServices;
using System.Windows;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Pdf;

/// <summary>
/// Document files come in one at a time, from a drop or the menu. Here they are asked of in order, each waiting until the last handed back its answer.
/// </summary>
internal static class PdfImport
{
    private static readonly Queue<(string Path, string? Dropped, Window? Over)> waiting = new();

    private static bool opening;

    /// <summary>The paths among these that can be imported.</summary>
    public static List<string> Pdfs(IEnumerable<string> files) => files.Where(ImportKinds.Takes).ToList();

    /// <summary>The picture files Open Image… lists beside the documents.</summary>
    private static readonly HashSet<string> pictures = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico", ".tif", ".tiff", ".heic", ".avif" };

    /// <summary>Whether Open Image… and Open with take this file: a picture, or a file that imports as pages.</summary>
    public static bool Imports(string path) => pictures.Contains(Path.GetExtension(path)) || ImportKinds.Takes(path);

    /// <summary>The importable files on the clipboard, or nothing when there are none.</summary>
    public static List<string>? Pasted()
    {
        // A set override stands in for the clipboard.
        if (Importer.ClipboardOverride is { } test) return ImportLayoutRules.Pasted(new[] { test });
        try
        {
            var data = System.Windows.Clipboard.GetDataObject();
            if (data != null && data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                && data.GetData(System.Windows.DataFormats.FileDrop) is string[] names) return ImportLayoutRules.Pasted(names);
        }
        catch (Exception e) when (e is ExternalException or InvalidOperationException or OutOfMemoryException)
        {
            AppLog.Write($"import: clipboard would not open ({e.GetType().Name})");
        }

        return null;
    }

    /// <summary>What could take what was just taken in, in the order the strip lists it, which is as the maker set it.</summary>
    public static List<Place> Places()
    {
        // The first choice, with no ID, files into no project.
        var places = new List<Place> { new(null, "All shots", false) };
        var shelf = ShelfStore.Projects;
        // Shared projects are offered only while sharing is on, leaving out feedback ones and
        // those this maker's role cannot add to.
        var shared = Sharing.On ? Sharing.Store?.Projects.Where(p => !p.IsFeedback && SharedMerge.CanAdd(p.Role)).ToList() ?? new List<Shared>() : new List<Shared>();
        foreach (var id in Core.ProjectOrder.Ordered(shelf.Select(p => p.Id).Concat(shared.Select(p => (string)p.Id)).ToList(), ProjectStrip.Order))
        {
            // Shared is looked up first, so an ID found in both lists shows as shared.
            if (shared.FirstOrDefault(p => p.Id == id) is { } s) places.Add(new Place(id, s.Name, true));
            else if (shelf.FirstOrDefault(p => p.Id == id) is { } l) places.Add(new Place(id, l.Name, false));
        }

        return places;
    }

    /// <summary>A project this lands in, its ID for where it goes and its name for the strip the menus show, a mark where it is another maker's.</summary>
    public sealed record Place(string? Id, string Name, bool Shared)
    {
        public string Shown => Shared ? Name + " (shared)" : Name;
        public override string ToString() => Shown;
    }

    /// <summary>Sets these up to be asked of in turn, each waiting until the last was shown or given up on.</summary>
    public static void Ask(IEnumerable<string> pdfs, string? dropped = null, Window? over = null)
    {
        foreach (var path in pdfs) waiting.Enqueue((path, dropped, over));
        Next();
    }

    /// <summary>The next one nobody has been asked of yet, or nothing when no reading window is free, the next arriving by its asking again once the last closes.</summary>
    private static async void Next()
    {
        // Only one file is in hand at a time. `opening` covers the awaits below, so an Ask that
        // arrives while a file is being read only queues it.
        if (opening || PdfImportOverlay.IsOpen || PdfImportOverlay.IsReading || waiting.Count == 0) return;
        var (path, dropped, over) = waiting.Dequeue();
        var kind = ImportKinds.Of(path).GetValueOrDefault();
        IImportPages? pages;
        opening = true;
        try
        {
            if (kind == ImportKind.Pdf) pages = await PdfPages.OpenAsync(path);
            else
            {
                over ??= Over();
                using var cancel = new CancellationTokenSource();
                PdfImportOverlay.ShowReading(Path.GetFileName(path),
                    kind, over, () => { try { cancel.Cancel(); } catch (ObjectDisposedException) { } });
                if (kind == ImportKind.Video) pages = await VideoFrames.OpenAsync(path, cancel.Token);
                else pages = await DocumentPages.MakeAsync(path, cancel.Token);
                // Cancellation is checked after the read, so pages read in full are still thrown
                // away if the reader asked to stop.
                if (cancel.IsCancellationRequested)
                {
                    AppLog.Write($"document import: cancelled while reading {Path.GetFileName(path)}");
                    pages?.Dispose();
                    PdfImportOverlay.CloseReading();
                    opening = false;
                    // This path resets `opening` itself before moving on. The finally only repeats
                    // it.
                    Next();
                    return;
                }

                if (pages is VideoFrames video)
                {
                    AppLog.Write($"video import: {video.Name}, {video.Duration:0.0} s, {video.FrameSize.Width:0}x{video.FrameSize.Height:0} pt, {video.Count} frames one every {video.Every:0} s");
                    video.Start();
                }
            }
        }
        finally { opening = false; }

        if (pages == null)
        {
            PdfImportOverlay.CloseReading();
            Unreadable(path, kind);
            Next();
            return;
        }

        // A window found before the read is kept. Otherwise one is looked for now.
        over ??= Over();
        AppLog.Write($"pdf import: {ImportKinds.Count(pages.Kind, pages.Count)} in {pages.Name}, asking which to import");
        PdfImportOverlay.Show(pages, dropped, over, (picked, place, one) =>
        {
            (pages as VideoFrames)?.Stop();
            if (picked != null && picked.Count > 0)
                _ = Run(pages, picked, place, true, one).ContinueWith(_ => pages.Dispose(), TaskScheduler.Default);
            else pages.Dispose();
            // Next is queued rather than called, so it runs after this callback has returned.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(Next));
        });
    }

    private static Window? Over()
    {
        var window = CanvasWindow.Open();
        // With no canvas window open, the entry with the highest ID is reopened, except under
        // autopilot.
        if (window == null && !Updates.IsAutopilot && Recents.Entries().OrderByDescending(e => e.Id).FirstOrDefault() is { } last)
            window = CaptureSession.OpenEntry(last.Id, true);
        return window;
    }

    /// <summary>What names a document with no pages in something a maker can do with it, keeping its name and what it is.</summary>
    public static string UnreadableMessage(string path, ImportKind kind) => kind switch
    {
        ImportKind.Pdf => $"TormeTec™ can’t read “{Path.GetFileName(path)}”",
        ImportKind.Video => VideoRules.UnreadableMessage(path),
        _ => DocumentRules.UnreadableMessage(path),
    };

    /// <summary>Names what could not be opened, since a maker who dropped something in and got nothing back needs to know it is the file that will not open.</summary>
    private static void Unreadable(string path, ImportKind kind)
    {
        AppLog.Write($"pdf import: couldn't read {Path.GetFileName(path)}");
        var message = UnreadableMessage(path, kind);
        App.Say(message, DocumentRules.MessageSeconds(message));
    }

    /// <summary>Which canvases are still waiting on their pages.</summary>
    private static readonly HashSet<string> loading = new();

    /// <summary>Whether the reading off a document behind this has still not come in, for the strip to show it waiting on its thumbnail.</summary>
    public static bool IsLoading(string id) => loading.Contains(id);

    /// <summary>
    /// Makes a canvas out of each picked page, or one canvas holding them all, and files them into the project picked.
    /// </summary>
    /// <remarks>
    /// Every canvas is saved at once over the stand-ins, so the strip lists them all straight away, and each is saved again over the real pages as they
    /// are decoded. The first canvas is opened as it lands. Pages are decoded <see cref="IImportPages.ImportAtOnce"/> at a time where the pages ask for it.
    /// </remarks>
    /// <returns>The canvases made.</returns>
    public static async Task<List<string>> Run(IImportPages pages, IReadOnlyList<int> picked, string? place, bool open,
        bool oneCanvas = false, Action<List<string>>? placed = null)
    {
        void Source(Guid shot, int page) => ShotSources.Set(shot, new ShotSource
        {
            App = pages.Name,
            Bundle = ImportKinds.Bundle(pages.Kind),
            Page = pages.SourcePage(page),
            Taken = (DateTime.UtcNow - CanvasFile.ReferenceDate).TotalSeconds,
        });

        var indices = picked.OrderBy(p => p).ToList();
        if (indices.Count == 0) return new List<string>();
        var standIns = await Task.WhenAll(indices.Select(pages.StandIn)); // enough for the size at least, while the window is still to be put up

        var made = new List<(string Id, Markup Markup, List<int> Indices)>();
        var names = new List<string>();
        using (Perf.Begin("pdf import"))
        {
            var sizes = indices.Select(pages.ImportSize).ToList();
            // There is one time for the single canvas, or one per page.
            var times = PdfImportRules.PageTimes(RailReveal.After(Recents.Entries().Select(e => e.Id), DateTime.Now), oneCanvas ? 1 : indices.Count);
            if (oneCanvas)
            {
                var origins = PdfImportRules.OneCanvas(sizes.Select(z => (z.Width, z.Height)).ToList(), 60);
                var shots = sizes.Select((z, k) => new Shot(new Pt(origins[k].Item1, origins[k].Item2), z,
                    new Rct(origins[k].Item1, origins[k].Item2, z.Width, z.Height))).ToList();
                var everything = Rct.UnionAll(shots.Select(sh => sh.Rect));
                // Whatever the second argument sets, it grows by one per 2400 of total width,
                // never below 1. For example, 5000 gives 3 and 1000 gives 1.
                var markup = new Markup(shots, Math.Max(1, Math.Ceiling(everything.Width / 2400)), Array.Empty<Item>());
                var images = new Dictionary<Guid, ShotImage>();
                for (var k = 0; k < indices.Count; k++)
                {
                    images[shots[k].Id] = new ShotImage(standIns[k], standIns[k].Width / sizes[k].Width);
                    Source(shots[k].Id, indices[k]);
                }

                using var thumb = Compose(markup, images, 900);
                var id = Recents.Save(markup, images, thumb, Recents.NewId(times[0]));
                if (id != null)
                {
                    made.Add((id, markup, Enumerable.Range(0, indices.Count).ToList()));
                    // The one canvas is filed under its first shot's name.
                    names.Add(Markup.Uuid(shots[0].Id));
                }
            }
            else for (var k = 0; k < indices.Count; k++)
            {
                var rectangle = new Rct(0, 0, sizes[k].Width, sizes[k].Height);
                var markup = new Markup(rectangle, sizes[k], 1, null);
                var id = markup.Shots[0].Id;
                Source(id, indices[k]);
                var id2 = Recents.Save(markup, new Dictionary<Guid, ShotImage> { [id] = new(standIns[k], standIns[k].Width / sizes[k].Width) },
                    standIns[k], Recents.NewId(times[k])); // thumbnail to the placeholder until the real one arrives
                if (id2 != null)
                {
                    made.Add((id2, markup, new List<int> { k }));
                    names.Add(Markup.Uuid(id));
                }
            }

            // Marked as loading, the strip shows these waiting until their real pages are saved.
            loading.UnionWith(made.Select(m => m.Id));
        }

        var made2 = made.Select(m => m.Id).ToList();
        // A shelf project is filed at once, so the first message can name it. A shared project is
        // filed only after every canvas has been saved over its real pages.
        var first = Sharing.IsShared(place ?? "") ? null : PdfImport.File(made2, names, place);
        Recents.Relist();
        AppLog.Write($"pdf import: {indices.Count} of {ImportKinds.Count(pages.Kind, pages.Count)} on their way{(oneCanvas ? " as one canvas" : "")}{(place == null ? "" : " into a project")}");
        var window = open ? CanvasWindow.Open() : null;

        window?.ShowImported(null, place);
        if (open) App.Say($"{ImportKinds.Importing(pages.Kind, indices.Count)}{(first == null ? "" : $" into {first}")}");

        placed?.Invoke(made2);

        // For paged imports, up to ImportAtOnce + 1 decoded pages are held at once (2 gives 3).
        // With no limit asked, the count is large enough never to block.
        var room = new SemaphoreSlim(pages.ImportAtOnce > 0 ? pages.ImportAtOnce + 1 : int.MaxValue / 2);
        var all = indices.Select((page, k) => (k, Task.Run(async () =>
        {
            await room.WaitAsync();
            var decoded = await pages.ForImport(page);
            // With one canvas, nothing is saved until every page is in. If a slot were held until
            // the save, pages past the limit would never start, so the slot is freed as soon as
            // the page is decoded.
            if (oneCanvas || pages.ImportAtOnce == 0) room.Release();
            return decoded;
        }))).ToList();
        var decoded2 = new Dictionary<int, Importer.Picture?>();
        var tasks = all.Select(t => t.Item2).ToList();
        var done = 0;
        var opened1 = false;
        var ready = new HashSet<int>();
        while (tasks.Count > 0)
        {
            var finished = await Task.WhenAny(tasks);
            tasks.Remove(finished);
            // k is the position in `indices`, `standIns` and `sizes`, not the page number.
            var k = all.First(t => t.Item2 == finished).Item1;
            decoded2[k] = await finished;
            if (decoded2[k] == null) done++;
            // Each canvas this page is the last of is saved over its real pages the moment the page is in.
            for (var done1 = 0; done1 < made.Count; done1++)
            {
                var (canvasId, markup, indices1) = made[done1];
                // A canvas is saved over its real pages only once all of its pages are in.
                // Dropping it from `loading` keeps it from being saved a second time.
                if (!loading.Contains(canvasId) || !indices1.Contains(k) || !indices1.All(decoded2.ContainsKey)) continue;
                var images = new Dictionary<Guid, ShotImage>();
                for (var i = 0; i < indices1.Count; i++)
                {
                    var image = decoded2[indices1[i]];
                    images[markup.Shots[i].Id] = image == null
                        ? new(standIns[indices1[i]], standIns[indices1[i]].Width / markup.Shots[i].ImageSize.Width)
                        : new(image.Image, image.PixelScale);
                }
                await Task.Run(() =>
                {
                    using var thumb = oneCanvas ? Compose(markup, images, 1600) : null;
                    Recents.Save(markup, images, thumb ?? images[markup.Shots[0].Id].Image, canvasId);
                });
                loading.Remove(canvasId);
                using (Perf.Begin("pdf import"))
                    Recents.Announce(canvasId); // told once, as it lands, not a second time at the end over the thumbnail it did already
                // The first canvas is opened as it lands.
                if (done1 == 0 && !opened1 && window != null) { opened1 = true; window.OpenEntry(canvasId); }
                if (!oneCanvas)
                {
                    // Once saved, the decoded pages are disposed and marked ready, so the release
                    // below does not also run for them.
                    foreach (var i in indices1) { decoded2[i]?.Image.Dispose(); decoded2[i] = null; ready.Add(i); }
                    if (pages.ImportAtOnce > 0) room.Release();
                }
            }

            // `ready` records that this page's slot was already given back by a canvas save. A
            // page no saved canvas holds is released here exactly once.
            if (pages.ImportAtOnce > 0 && !oneCanvas && ready.Add(k))
            {
                // A page no canvas took is let go here so the next can be decoded.
                decoded2[k]?.Image.Dispose();
                decoded2[k] = null;
                room.Release();
            }
        }

        foreach (var (canvasId, _, _) in made.Where(m => loading.Contains(m.Id)).ToList()) // anything that came in too late for the loop
        {
            loading.Remove(canvasId);
            Recents.Announce(canvasId);
        }

        // This is the shared case that was held back at the start.
        if (Sharing.IsShared(place ?? "")) first = PdfImport.File(made2, names, place);

        AppLog.Write($"pdf import: {indices.Count - done} of {indices.Count} page(s) imported");
        if (open)
        {
            App.Say(ImportKinds.Imported(pages.Kind, indices.Count - done, first));
            if (done > 0) App.Say(ImportKinds.Failed(pages.Kind, done));
        }
        foreach (var image in decoded2.Values) image?.Image.Dispose();
        foreach (var standIn in standIns) standIn.Dispose();
        return made2;
    }

    /// <summary>The shots of a markup drawn into one picture this wide, for a thumbnail.</summary>
    private static SKBitmap? Compose(Markup markup, Dictionary<Guid, ShotImage> images, int width)
    {
        var bounds = markup.ShotBounds;
        // Empty bounds give no thumbnail.
        if (bounds.Width <= 0 || bounds.Height <= 0) return null;
        // A 1200 × 800 bounds drawn 900 wide gives a scale of 0.75 and a height of 600.
        var scale = width / bounds.Width;
        var target = new SKBitmap(width, Math.Max(1, (int)Math.Round(bounds.Height * scale)));
        using var canvas = new SKCanvas(target);
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { IsAntialias = true };
        foreach (var shot in markup.Shots)
        {
            if (!images.TryGetValue(shot.Id, out var image)) continue;
            var rectangle = shot.Rect;
            using var img = SKImage.FromBitmap(image.Image);
            canvas.DrawImage(img, new SKRect(
                (float)((rectangle.MinX - bounds.MinX) * scale),
                (float)((rectangle.MinY - bounds.MinY) * scale),
                (float)((rectangle.MaxX - bounds.MinX) * scale),
                (float)((rectangle.MaxY - bounds.MinY) * scale)),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
        }

        return target;
    }

    /// <summary>Files the canvases made into the project picked, shared or on the shelf, giving back its name, or nothing when there is none to file into.</summary>
    private static string? File(List<string> ids, List<string> names, string? place)
    {
        // Nothing is filed when there is no project or nothing was saved.
        if (place == null || names.Count == 0) return null;
        if (Sharing.IsShared(place))
        {
            // Feedback projects and a missing store file nothing.
            if (SharedProjects.IsFeedback(place) || Sharing.Store is not { } mine) return null;
            // `ids` and `names` are added in pairs, so the same position means the same canvas.
            for (var k = 0; k < ids.Count; k++)
            {
                mine.Captured(names[k], place);
                mine.Saved(ids[k], names[k]);
            }
            Sharing.NudgeAfterUndo();
            return mine.ProjectById(place)?.Name;
        }
        var shelf = ShelfStore.Projects.FirstOrDefault(p => p.Id == place);
        if (shelf == null) return null;
        ShelfStore.File(names, place);
        return shelf.Name;
    }
}
