namespace TormeTec.Core;

/// <summary>The measures and choices of the import window, and of the shots an import makes: kept apart from any
/// window so they can be checked without one.</summary>
public static class PdfImportRules
{
    /// <summary>How wide an imported page is placed, in points; it is drawn at two pixels a point, as a Retina screenshot is.</summary>
    const double PageWidth = 1200;

    /// <summary>How far the glass bar sits above the window's foot, in the middle of the front hill.</summary>
    public const double BarFoot = 24;

    // The page grid: the clear margin on either side, the gap between pages, and the sizes a page may be zoomed between.
    const double Side = 40, Gap = 24, SmallestTile = 64, LargestStartTile = 160;

    /// <summary>Whether the path names a PDF, by its extension.</summary>
    public static bool IsPdfName(string path) => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>"Page 5 of 13": what a PDF page is called, to a person and under its shot.</summary>
    public static string PageLabel(int index, int count) => $"Page {index + 1} of {count}";

    /// <summary>The size a page is drawn at to be imported: <see cref="PageWidth"/> points wide at two pixels a point,
    /// its height in the page's own proportion.</summary>
    public static (int Width, int Height) ImportPixels(double pageWidth, double pageHeight)
    {
        const int width = (int)(PageWidth * 2);
        var height = pageWidth > 0 && pageHeight > 0 ? (int)Math.Round(width * pageHeight / pageWidth) : width;
        return (width, Math.Max(1, height));
    }

    /// <summary>How much a page grows under the pointer: six points out on each side, whatever its width.</summary>
    public static double HoverScale(double tileWidth) => tileWidth > 0 ? 1 + 12 / tileWidth : 1;

    /// <summary>The page width the grid starts at in a window this wide: about six across, never larger than a comfortable
    /// thumbnail, so a wider window fits more pages rather than bigger ones.</summary>
    public static double StartTile(double width) =>
        Math.Clamp(Math.Floor((width - 2 * Side + Gap) / 6 - Gap), SmallestTile, LargestStartTile);

    /// <summary>How many pages of this width fit across a window this wide, at least one.</summary>
    public static int Columns(double width, double tile) =>
        Math.Max(1, (int)Math.Floor((width - 2 * Side + Gap) / (tile + Gap)));

    /// <summary>The import window's corner: square against a maximized window's edges, the window's own rounding otherwise.</summary>
    public static double OverlayCorner(bool maximized) => maximized ? 0 : 8;

    /// <summary>Whether the window asks where the pages go: not when they were dropped on a place, nor when there is only one place.</summary>
    public static bool Asks(string? dropped, int places) => dropped is null && places > 1;

    /// <summary>The place the question starts on: where they were dropped, else the project shown among the shots, else
    /// none (All shots).</summary>
    public static string? DefaultPlace(string? dropped, string? current, bool showingShots) =>
        dropped ?? (showingShots ? current : null);

    /// <summary>When each new entry is said to be taken: one second apart, all after <paramref name="after"/>, the first
    /// page newest, so the rail lists them in page order at its top.</summary>
    public static List<DateTime> PageTimes(DateTime after, int count) =>
        Enumerable.Range(0, Math.Max(0, count)).Select(k => after.AddSeconds(count - 1 - k)).ToList();

    /// <summary>Where each page sits on one canvas: side by side in one row, tops level, <paramref name="gap"/> points apart, in order.</summary>
    public static List<(double X, double Y)> OneCanvas(IReadOnlyList<(double Width, double Height)> sizes, double gap)
    {
        var origins = new List<(double X, double Y)>(sizes.Count);
        var x = 0.0;
        foreach (var (width, _) in sizes)
        {
            origins.Add((x, 0));
            x += width + gap;
        }
        return origins;
    }
}
