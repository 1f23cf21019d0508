using System.Globalization;

namespace TormeTec.Core;

/// <summary>
/// What a capture leaves in the log, as one line a reader can follow without knowing the code. Time is what
/// people mean by fast: how long they had to wait, and how long the picture sat still before the overlay went
/// up. The displays follow, because when speed goes wrong the monitor is how every report starts. Pure, so the
/// format is a decision made once instead of patched into the two capture paths by faith.
/// </summary>
public static class CaptureLogLine
{
    /// <summary>
    /// A shot with no overlay carries time-to-frame alone instead of inventing a zero.
    /// </summary>
    public static string Timing(double freezeMs, double? overlayMs) => overlayMs is { } next
        ? $"frozen in {Ms(freezeMs)} ms, overlay up in {Ms(next)} ms"
        : $"frozen in {Ms(freezeMs)} ms";

    /// <summary>Rounded: a measurement finer than a whole millisecond is noise, and the log is for reading.</summary>
    static string Ms(double ms) => ms.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The displays, as their count and pixel sizes.
    /// </summary>
    public static string Displays(IReadOnlyList<(int Width, int Height)> sizes) =>
        $"displays={sizes.Count} pixels={string.Join(",", sizes.Select(s => $"{s.Width}x{s.Height}"))}";

    /// <summary>
    /// One complete capture line, starting with a UTC stamp. The timestamp is passed in so a test is not racing the clock.
    /// </summary>
    public static string Format(DateTime utc, double freezeMs, double overlayMs, IReadOnlyList<(int Width, int Height)> sizes) =>
        $"{utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)} {Timing(freezeMs, overlayMs)} {Displays(sizes)}";
}
