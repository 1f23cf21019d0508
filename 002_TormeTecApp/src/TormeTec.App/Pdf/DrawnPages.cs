using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;
using static TormeTec.App.Capture.Importer;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Pdf;

/// <summary>
/// One page source and the pictures of its pages: each page is drawn here and kept — small for the
/// thumbnails, sharp for the reader, full size for an import.
/// </summary>
internal abstract class DrawnPages : IImportPages
{
    /// <summary>Draws the page for <paramref name="index"/>, <paramref name="width"/> pixels wide, as PNG bytes.</summary>
    protected abstract Task<byte[]?> Render(int index, int width);

    public abstract void Dispose();
    public abstract int Count { get; }
    public abstract IReadOnlyList<(double Width, double Height)> Sizes { get; }

    public ImportKind Kind { get; protected init; }
    public string Name { get; protected init; } = "";
    protected IReadOnlyList<string>? Labels { get; init; }

    /// <summary>How many pages to draw at once when every page's picture is wanted together (0 = all).</summary>
    public virtual int ImportAtOnce => 0;

    public string Label(int index) => DocumentRules.Label(index, Labels);
    public string Spoken(int index) => Kind != ImportKind.Pdf || Labels != null
        ? DocumentRules.Spoken(Kind, index, Count, Labels)
        : PdfImportRules.PageLabel(index, Count);

    /// <summary>Where a note's <c>source page</c> points: the page itself.</summary>
    public string SourcePage(int index) => Spoken(index);

    private readonly ConcurrentDictionary<int, BitmapSource> made = new();
    private readonly ConcurrentDictionary<int, Task<BitmapSource?>> asked = new();
    private readonly ConcurrentDictionary<int, byte[]> smallPng = new();
    protected readonly SemaphoreSlim Gate = new(2);

    /// <summary>
    /// Sharp pictures sit under negative keys so one dictionary holds both kinds. Page 0 sharp is
    /// -1 and page 3 sharp is -4, while small pages keep 0 and 3, so the two never meet.
    /// </summary>
    private static int Key(int index, bool sharp) => sharp ? -1 - index : index;

    /// <summary>The picture of page <paramref name="index"/> already drawn, or null (draw it instead).</summary>
    public BitmapSource? Made(int index, bool sharp = false) => made.TryGetValue(Key(index, sharp), out var bitmap) ? bitmap : null;

    /// <summary>A picture of page <paramref name="index"/>, drawn once and kept; at most two pages draw at a time.</summary>
    public Task<BitmapSource?> Thumbnail(int index, bool sharp = false) =>
        asked.GetOrAdd(Key(index, sharp), _ => Task.Run(async () =>
        {
            // The shared gate allows two draws at once, and imports count toward that limit. A
            // null result stays in asked, so later calls get the same finished task rather than a
            // new draw.
            await Gate.WaitAsync();
            try
            {
                var bytes = await Render(index, 480 * (sharp ? 2 : 1));
                if (bytes == null) return null;
                if (!sharp) smallPng[index] = bytes; // the sharp draw is not this sheet's own bytes
                // OnLoad reads the whole stream now, so nothing keeps it open. Freezing lets the
                // frame, made on a pool thread, be used on the UI thread.
                var frame = BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                made[Key(index, sharp)] = frame;
                return (BitmapSource?)frame; // the explicit cast keeps the lambda from deducing BitmapFrame and failing below
            }
            finally { Gate.Release(); }
        }));

    /// <summary>The size, in points, an imported page is placed at — its import pixels at two per point.</summary>
    public Sz ImportSize(int index)
    {
        var (pixWidth, pixHeight) = PdfImportRules.ImportPixels(Sizes[index].Width, Sizes[index].Height);
        return new Sz(pixWidth / 2d, pixHeight / 2d);
    }

    /// <summary>A small picture of the page to show until the real one is ready — the thumbnail's bytes when there are some, else a blank sheet of the page's shape.</summary>
    public async Task<SKBitmap> StandIn(int index)
    {
        var bytes = smallPng.TryGetValue(index, out var small) ? small : await Render(index, 120);
        if (bytes != null && SKBitmap.Decode(bytes) is { } decoded) return decoded;
        var size = ImportSize(index);
        // The blank is twelve pixels wide and tall in the page's proportion, so an import size of
        // 300 by 400 gives 16 rows. Max keeps a very wide page at one row at least.
        var blank = new SKBitmap(12, Math.Max(1, (int)Math.Round(12d * size.Height / size.Width)), false);
        blank.Erase(SKColors.White);
        return blank;
    }

    /// <summary>The page drawn at its full import size; null when it will not draw.</summary>
    public async Task<Picture?> ForImport(int index)
    {
        var (width, height) = PdfImportRules.ImportPixels(Sizes[index].Width, Sizes[index].Height);
        await Gate.WaitAsync();
        try
        {
            var bytes = await Render(index, width);
            var bitmap = bytes == null ? null : SKBitmap.Decode(bytes);
            if (bitmap == null) return null;
            // A height that is off by one pixel is accepted. Any other mismatch is resampled to
            // the exact import size.
            if (bitmap.Width != width || Math.Abs(bitmap.Height - height) > 1)
            {
                var resized = bitmap.Resize(new SKImageInfo(width, height, bitmap.ColorType, bitmap.AlphaType), new SKSamplingOptions(SKCubicResampler.Mitchell));
                // The original is disposed first, so a failed resize leaves nothing to free.
                bitmap.Dispose();
                if (resized == null) return null;
                bitmap = resized;
            }
            return new Picture(bitmap, 2d);
        }
        finally { Gate.Release(); }
    }

    /// <summary>The width a PNG's header gives, or null when the bytes are too short to hold one.</summary>
    protected static int? PngWidth(byte[] png)
    {
        // A PNG starts with an 8-byte signature, then the IHDR chunk's length and type. Its
        // big-endian width is bytes 16 to 19, and 24 bytes also cover the height.
        if (png.Length < 24) return null;
        return png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
    }
}
