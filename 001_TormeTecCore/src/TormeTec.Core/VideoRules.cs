using System.Globalization;

namespace TormeTec.Core;

/// <summary>
/// Importing frames of a video: which files are videos, which moments are offered, how a time is typed
/// and said, and the size a frame is placed at.
/// </summary>
public static class VideoRules
{
    /// <summary>The most frames offered at first; a person adds any other moment by its time.</summary>
    const int MostFrames = 24;

    /// <summary>The steps frames are offered at, in seconds, the shortest that keeps within <see cref="MostFrames"/> taken.</summary>
    static readonly double[] Steps = [1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600];

    static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".avi", ".wmv", ".mkv", ".webm", ".mpg", ".mpeg", ".3gp",
    };

    /// <summary>The video extensions, with their dots.</summary>
    public static IReadOnlyCollection<string> Kinds => Extensions;

    /// <param name="path">Any path or bare file name; the extension decides.</param>
    public static bool IsVideo(string path) => Extensions.Contains(Path.GetExtension(path));

    /// <summary>What to tell a person whose video could not be read.</summary>
    public static string UnreadableMessage(string path) =>
        $"TormeTec™ can’t read the video “{Path.GetFileName(path)}”. Save it as .mp4, then drop it here again.";

    /// <summary>The size a frame keeps its pixels at: two a point when its long side stays a good size at two, as a
    /// Retina screenshot would; one a point otherwise.</summary>
    public static double PixelScale(int width, int height) => Math.Max(width, height) >= 1600 ? 2 : 1;

    /// <summary>A frame's size turned upright: a quarter turn swaps its width and height.</summary>
    public static (int Width, int Height) Upright(int width, int height, int turn) =>
        ((turn % 360 + 360) % 360) is 90 or 270 ? (height, width) : (width, height);

    /// <summary>How far apart the offered frames are: the shortest step that offers at most <see cref="MostFrames"/>.</summary>
    public static double Interval(double duration)
    {
        foreach (var step in Steps)
            if (Math.Ceiling(duration / step) <= MostFrames) return step;
        return Math.Ceiling(duration / MostFrames / 3600) * 3600;
    }

    /// <summary>The moments offered: from the start, one every <see cref="Interval"/>, all before the end.</summary>
    public static List<double> Times(double duration)
    {
        var every = Interval(duration);
        var times = new List<double> { 0 };
        for (var t = every; t < duration; t += every) times.Add(t);
        return times;
    }

    /// <summary>A moment kept inside the video.</summary>
    public static double Clamp(double t, double duration) => Math.Clamp(t, 0, Math.Max(0, duration));

    /// <summary>A moment as it is written: "0:05", "1:20", "1:02:03"; a part of a second shows as a tenth.</summary>
    public static string Label(double t)
    {
        t = Math.Max(0, t);
        var whole = Math.Floor(t);
        var tenths = (int)Math.Floor((t - whole) * 10 + 1e-6);
        var span = TimeSpan.FromSeconds(whole);
        var clock = span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes}:{span.Seconds:00}";
        return tenths > 0 ? clock + "." + tenths.ToString(CultureInfo.InvariantCulture) : clock;
    }

    /// <summary>A typed moment in seconds: "80", "1:20", "1:02:03", each last part with a fraction if wanted; null when
    /// it is not a time.</summary>
    public static double? Parse(string text)
    {
        var parts = text.Trim().Split(':');
        if (parts.Length > 3 || parts.Any(p => p.Length == 0)) return null;
        double total = 0;
        for (var i = 0; i < parts.Length; i++)
        {
            var last = i == parts.Length - 1;
            if (!double.TryParse(parts[i], last ? NumberStyles.AllowDecimalPoint : NumberStyles.None,
                    CultureInfo.InvariantCulture, out var n)) return null;
            // Past the first part, minutes and seconds stay under sixty.
            if (i > 0 && n >= 60) return null;
            total = total * 60 + n;
        }
        return total;
    }

    /// <summary>Why a typed moment cannot be added, or null when it can.</summary>
    public static string? AddProblem(string text, double duration) => Parse(text) switch
    {
        null => "Type a time like 1:20",
        { } t when t > duration => $"The video is {Label(duration)} long",
        _ => null,
    };

    /// <summary>The line under the video's name: how many frames, how far apart, how long it runs, and how many are
    /// ready while they are still being read.</summary>
    public static string Subtitle(int count, double every, double duration, int ready)
    {
        var frames = count == 1 ? "1 frame" : $"{count} frames";
        var step = every < 60 ? FormattableString.Invariant($"{every:0.#} s")
            : every < 3600 ? FormattableString.Invariant($"{every / 60:0.#} min")
            : FormattableString.Invariant($"{every / 3600:0.#} h");
        var line = $"{frames}, one every {step}, from a {Label(duration)} video";
        return ready < count ? $"{line} · {ready} of {count} ready" : line;
    }

    /// <summary>The same frame for a person: which it is, and when.</summary>
    public static string Spoken(double t, int index, int count) =>
        t < 0 ? $"Frame {index + 1} of {count}" : $"Frame {index + 1} of {count}, at {Label(t)}";

    /// <summary>What a frame's shot says it came from: its moment in the video, or null when it has none.</summary>
    public static string? SourcePage(double t, double duration) => t < 0 ? null : $"{Label(t)} of {Label(duration)}";
}
