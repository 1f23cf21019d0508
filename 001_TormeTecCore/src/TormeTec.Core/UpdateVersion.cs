using System.Globalization;

namespace TormeTec.Core;

/// <summary>
/// A version number: an optional leading "v", one to four dot-separated
/// whole numbers, then an optional dash-separated label of dot-separated
/// alphanumeric parts ("1.0.62", "1.0.62-tilde.1"). Anything after a "+" is
/// ignored. Missing numbers count as zero, and a version with a label sorts
/// before the same numbers without one.
/// </summary>
public readonly struct UpdateVersion(int[] numbers, string[] labels) : IComparable<UpdateVersion>
{
    public int[] Numbers { get; } = numbers;
    public string[] Labels { get; } = labels;

    /// <summary>False when the text isn't a version (leading signs and empty parts included).</summary>
    public static bool TryParse(string? text, out UpdateVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var rest = text.Trim();
        // Only one leading "v" is removed. "vv1" fails.
        if (rest.StartsWith('v') || rest.StartsWith('V')) rest = rest[1..];
        var plus = rest.IndexOf('+');
        // The "+" part is cut before looking for a dash, so a dash after "+" never starts a label.
        // "1.0+b-5" is plain 1.0.
        if (plus >= 0) rest = rest[..plus];
        // The first dash splits. Later dashes stay inside the label, where '-' is allowed.
        var dash = rest.IndexOf('-');
        var core = dash < 0 ? rest : rest[..dash];
        // Split always returns at least one part. An empty core gives one empty part, which fails
        // to parse below.
        var parts = core.Split('.');
        if (parts.Length is < 1 or > 4) return false;
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return false;
        var labels = Array.Empty<string>();
        if (dash >= 0)
        {
            labels = rest[(dash + 1)..].Split('.');
            // An empty label part fails, as in "1.0-" or "1.0-a..b".
            if (labels.Any(l => l.Length == 0 || !l.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))) return false;
        }
        version = new(numbers, labels);
        return true;
    }

    /// <summary>For the boundary only (a caller typing the words, in a test or a tool).</summary>
    /// <exception cref="FormatException">A side is not a version, per <see cref="TryParse"/>.</exception>
    public static int Compare(string? a, string? b)
    {
        // If a fails, b is not parsed. The message carries both raw texts.
        if (!TryParse(a, out var x) || !TryParse(b, out var y))
            throw new FormatException("not versions: " + a + ", " + b);
        return x.CompareTo(y);
    }

    /// <summary>Missing numbers are zero ("1.0" is "1.0.0"); a version with a label is OLDER than the same numbers without one.</summary>
    public int CompareTo(UpdateVersion other)
    {
        // Four steps cover the longest parse. Shorter versions are padded with zeros, so "1.0"
        // equals "1.0.0".
        for (var i = 0; i < 4; i++)
        {
            var a = i < Numbers.Length ? Numbers[i] : 0;
            var b = i < other.Numbers.Length ? other.Numbers[i] : 0;
            if (a != b) return a.CompareTo(b);
        }
        // When either side has no label, the unlabelled one is newer. 1.0.62 vs 1.0.62-tilde.1
        // gives 2.CompareTo(0) = 1. Two unlabelled sides compare equal.
        if (Labels.Length == 0 || other.Labels.Length == 0) return other.Labels.Length.CompareTo(Labels.Length);
        for (var i = 0; i < Math.Min(Labels.Length, other.Labels.Length); i++)
        {
            var c = Label(Labels[i], other.Labels[i]);
            if (c != 0) return c;
        }
        // With an equal shared prefix, more label parts sort later: "1.0-a" < "1.0-a.1".
        return Labels.Length.CompareTo(other.Labels.Length);
    }

    // Numeric label parts compare by number and sort before text parts;
    // text parts compare ignoring case.
    private static int Label(string a, string b)
    {
        // "01" parses as 1, so "01" and "1" compare equal. A part too big for int is compared as
        // text.
        var aNumeric = int.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out var x);
        var bNumeric = int.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out var y);
        return (aNumeric, bNumeric) switch
        {
            (true, true) => x.CompareTo(y),
            (true, _) => -1,
            (_, true) => 1,
            _ => string.Compare(a, b, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>The digits joined by dots, no trailing dot: 1.0.62; a label joins after a dash exactly as read: 1.0.62-tilde.1.</summary>
    public override string ToString() => string.Join('.', Numbers) + (Labels.Length == 0 ? "" : "-" + string.Join('.', Labels));
}
