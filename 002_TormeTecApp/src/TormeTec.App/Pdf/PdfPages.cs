using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Core = TormeTec.Core;

namespace TormeTec.App.Pdf;

// PDF pages drawn by the system's own PDF engine (Windows.Data.Pdf).
// Several files may be opened as one continuous run of pages.
internal sealed class PdfPages : DrawnPages {
    // Page sizes in points, and for each page the document and the
    // page number within it.
    private readonly List<(double W, double H)> sizes;
    private readonly List<Windows.Data.Pdf.PdfDocument> documents;
    private readonly List<(int Doc, uint Page)> map;
    private readonly string? cleanup;
    // Set once the documents are released; a render queued after that
    // draws nothing.
    private volatile bool closed;
    public string Path { get; }
    public override int Count { get => map.Count; }
    public override IReadOnlyList<(double Width, double Height)> Sizes => sizes;

    // One render at a time; Dispose queues behind it.
    private readonly SemaphoreSlim engine = new(1);

    /// <summary>
    /// The constructor does not check that the lists agree, so docs, map and sizes must come from
    /// the same open. map and sizes hold one entry per page, in page order.
    /// </summary>
    private PdfPages(string path, string name, Core.ImportKind kind,
                     List<Windows.Data.Pdf.PdfDocument> docs, List<(int Doc, uint Page)> map,
                     List<(double, double)> sizes, IReadOnlyList<string>? labels, string? cleanup) {
        Path = path;
        Name = name;
        Kind = kind;
        documents = docs;
        this.map = map;
        this.sizes = sizes;
        // Labels are kept only when there is exactly one per page. Any other count shows no labels
        // at all, rather than a shifted or partial set.
        Labels = labels is not null && labels.Count == map.Count ? labels : null;
        this.cleanup = cleanup;
    }

    // Synchronous open, for callers that can wait on it.
    public static PdfPages? Open(string path)
        => Task.Run(() => OpenAsync(path)).GetAwaiter().GetResult();

    public static Task<PdfPages?> OpenAsync(string path)
        => OpenAsync([path], System.IO.Path.GetFileName(path), Core.ImportKind.Pdf);

    // Every page of every path, in order, up to max pages.
    public static async Task<PdfPages?> OpenAsync(IReadOnlyList<string> paths, string name,
        Core.ImportKind kind, IReadOnlyList<string>? labels = null, string? cleanup = null,
        int max = int.MaxValue) {
        // The list exists before any await, so a throw anywhere still
        // releases the documents opened so far.
        var docs = new List<Windows.Data.Pdf.PdfDocument>();
        try {
            var map = new List<(int, uint)>();
            var sizes = new List<(double, double)>();
            foreach (var path in paths) {
                // The limit is checked before the next file is loaded, so files past it are never
                // opened.
                if (map.Count >= max) {
                    break;
                }
                var file = await Windows.Storage.StorageFile
                    .GetFileFromPathAsync(System.IO.Path.GetFullPath(path)).AsTask()
                    .ConfigureAwait(false);
                var doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file).AsTask()
                    .ConfigureAwait(false);
                // Only the loaded document is kept. The storage file is released as soon as it has
                // served its purpose.
                Release(file);
                docs.Add(doc);
                for (uint i = 0; i < doc.PageCount && map.Count < max; i++) {
                    using var page = doc.GetPage(i);
                    // PdfPage.Size is in DIPs, 96 per inch; sizes are kept
                    // in points, 72 per inch.
                    var dip = page.Size;
                    sizes.Add((dip.Width * 72.0 / 96.0, dip.Height * 72.0 / 96.0));
                    // docs.Count - 1 is the index of the document just added, so each page points
                    // at its own file.
                    map.Add((docs.Count - 1, i));
                }
            }
            // Files that opened but held no pages still give null, and their documents are
            // released here.
            if (map.Count == 0) {
                foreach (var d in docs) {
                    Release(d);
                }
                return null;
            }
            // Path reports the first file, even when several were joined.
            return new PdfPages(paths[0], name, kind, docs, map, sizes, labels, cleanup);
        } catch (Exception ex) {
            AppLog.Write(FormattableString.Invariant(
                $"pdf import: {name} would not open ({ex.GetType().Name})"));
            foreach (var d in docs) {
                Release(d);
            }
            return null;
        }
    }

    // The page count of one document, 0 when it will not open.
    public static async Task<int> PageCount(string path) {
        try {
            var file = await Windows.Storage.StorageFile
                .GetFileFromPathAsync(System.IO.Path.GetFullPath(path)).AsTask()
                .ConfigureAwait(false);
            var doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file).AsTask()
                .ConfigureAwait(false);
            var count = (int)doc.PageCount;
            Release(doc);
            Release(file);
            return count;
        } catch (Exception) {
            return 0;
        }
    }

    public override void Dispose() {
        if (closed) {
            return;
        }
        // Queue behind any render in flight, then release the documents;
        // a render that never finishes is given five seconds.
        var released = Task.Run(async () => {
            await engine.WaitAsync().ConfigureAwait(false);
            try {
                // Set while holding the semaphore, so any RenderAt that takes the semaphore
                // afterwards sees it and returns null.
                closed = true;
                foreach (var doc in documents) {
                    Release(doc);
                }
            } finally {
                engine.Release();
            }
        });
        // After five seconds Dispose goes on to the temp directory anyway. The release task keeps
        // waiting on the semaphore in the background.
        released.Wait(TimeSpan.FromSeconds(5));
        if (cleanup is not null) {
            try {
                Directory.Delete(cleanup, true);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                // still held open; a leftover temp directory is harmless
            }
        }
    }

    // Runtime objects are released at once rather than left to the
    // finaliser.
    private static void Release(object o) {
        try {
            if (o is WinRT.IWinRTObject rt) {
                rt.NativeObject.Dispose();
            }
        } catch (Exception e) when (e is ObjectDisposedException or InvalidOperationException) {
            // already gone via another holder
        }
    }

    // The engine does not always honour the width it is asked for.  The
    // ratio it applied is remembered for later renders, and one more
    // render is paid for only when the result is more than an eighth off.
    private static double drawScale = 1;

    protected override async Task<byte[]?> Render(int index, int width) {
        try {
            // Asks for more or fewer pixels to undo the engine's known ratio. With drawScale 0.8,
            // a request for 800 asks for 1000.
            int target = int.Max(1, (int)double.Round(width / drawScale));
            var first = await RenderAt(index, target);
            // With no result, or a width that cannot be read, the first render is returned as it
            // is.
            if (first is null || PngWidth(first) is not { } got) {
                return first;
            }
            int pixels = int.Max(1, (int)double.Round(width / drawScale));
            if (got != pixels) {
                // Example: asked 800 at scale 1, got 700, so the scale becomes 0.875. The clamp
                // keeps one odd result from driving later requests past 4x either way.
                drawScale = Math.Clamp(drawScale * got / (double)pixels, 0.25, 4);
            }
            // width / 8 is integer division. At 800, anything from 700 to 900 is accepted.
            if (Math.Abs(got - width) <= width / 8) {
                return first;
            }
            byte[]? era = await RenderAt(index,
                int.Max(1, (int)double.Round(width / drawScale)));
            // If the second render fails, the first is still better than nothing.
            return era ?? first;
        } catch (Exception ex) {
            AppLog.Write(FormattableString.Invariant(
                $"pdf import: page {index + 1} would not draw ({ex.GetType().Name})"));
            return null;
        }
    }

    private async Task<byte[]?> RenderAt(int index, int width) {
        // Released in finally, so a throw or the closed return never leaves the semaphore held.
        await engine.WaitAsync().ConfigureAwait(false);
        try {
            if (closed) {
                return null;
            }
            var (doc, page) = map[index];
            using var pdf = documents[doc].GetPage(page);
            using var ras = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await pdf.RenderToStreamAsync(ras, new Windows.Data.Pdf.PdfPageRenderOptions {
                DestinationWidth = (uint)width,
                // Height in the page's own aspect so nothing squashes
                DestinationHeight = (uint)double.Max(1, double.Round(
                    width * sizes[index].H / double.Max(1, sizes[index].W))),
                BackgroundColor = Windows.UI.Color.FromArgb(255, 0xFF, 255, 0xFF),
                BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId,
            });
            using var source = ras.AsStreamForRead();
            using var mark = new MemoryStream();
            // The bytes are copied out because both streams are disposed when the method returns.
            await source.CopyToAsync(mark);
            return mark.ToArray();
        } catch (Exception ex) {
            AppLog.Write(FormattableString.Invariant(
                $"pdf import: page {index + 1} would not draw ({ex.GetType().Name})"));
            return null;
        } finally {
            engine.Release();
        }
    }
}
