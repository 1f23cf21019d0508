using TormeTec.Core;

namespace TormeTec.App.Capture;

/// <summary>
/// Which window a shot was taken of, from the windows on screen when it was taken, front to back: the frontmost
/// that covers most of the capture, and how much of the capture it covers.
/// </summary>
internal static class ShotWindow
{
    /// <summary>A window on screen: its place in the list, its process, its frame in screen pixels, its title, and
    /// the program it belongs to where that is already known.</summary>
    public sealed record Candidate(int Id, int ProcessId, Rct Rect, string Title, string? Exe);

    /// <summary>A window that covers at least this much of the capture is the one in it, even with a larger share of
    /// another behind it.</summary>
    public const double Enough = 0.5;

    /// <summary>
    /// The window the capture shows: going front to back, the first whose visible part covers at least
    /// <see cref="Enough"/> of the capture, else the one whose visible part covers the most of it. A window is only
    /// seen where no window in front of it covers it. Null when none shows in the capture at all.
    /// </summary>
    public static Candidate? Pick(IReadOnlyList<Candidate> windows, Rct capture)
    {
        if (windows.Count == 0 || capture.Width <= 0 || capture.Height <= 0) return null;
        Candidate? best = null;
        double bestShare = 0;
        var above = new List<Rct>();
        foreach (var window in windows)
        {
            var seen = Seen(window.Rect, capture, above);
            above.Add(window.Rect);
            if (seen >= Enough) return window;
            if (seen > bestShare) { best = window; bestShare = seen; }
        }
        return best;
    }

    /// <summary>How much of the capture a window's frame covers, from 0 to 1.</summary>
    public static double Share(Rct window, Rct capture)
    {
        var area = capture.Width * capture.Height;
        return area <= 0 ? 0 : Math.Clamp(Overlap(window, capture) / area, 0, 1);
    }

    /// <summary>The share of the capture a window shows, less what the windows in front of it cover, counted on a
    /// grid over the capture so overlapping windows in front are not taken away twice.</summary>
    private static double Seen(Rct window, Rct capture, IReadOnlyList<Rct> above)
    {
        if (Overlap(window, capture) <= 0) return 0;
        const int steps = 32;
        var seen = 0;
        for (var row = 0; row < steps; row++)
        for (var column = 0; column < steps; column++)
        {
            var x = capture.X + (column + 0.5) * capture.Width / steps;
            var y = capture.Y + (row + 0.5) * capture.Height / steps;
            if (Inside(window, x, y) && !above.Any(a => Inside(a, x, y))) seen++;
        }
        return seen / (double)(steps * steps);
    }

    private static bool Inside(Rct r, double x, double y) => x >= r.X && x < r.X + r.Width && y >= r.Y && y < r.Y + r.Height;

    private static double Overlap(Rct a, Rct b)
    {
        var w = Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X);
        var h = Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y);
        return w > 0 && h > 0 ? w * h : 0;
    }
}
