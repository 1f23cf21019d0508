using System;
using System.Globalization;
using System.Linq;

namespace TormeTec.Core;

/// <summary>
/// The first-run update note: a dev build that replaced an older version, or the same
/// version from another build, says so once in a toast. Shipping builds stay silent.
/// </summary>
public static class VersionNote
{
    /// <summary>How long the dev toast stays up.</summary>
    public const double DevToastLasting = 5.0;

    /// <summary>
    /// True when current is a higher dotted version than last. Anything after '+' or '-' is
    /// ignored; missing parts count as zero; unparseable versions are never newer.
    /// </summary>
    public static bool IsNewer(string? last, string current)
    {
        // An empty last version is never older, so a run with no recorded version stays silent.
        if (string.IsNullOrEmpty(last)) return false;
        if (Parts(last) is not { } a || Parts(current) is not { } b) return false;
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            // Compared numerically part by part, so 1.10 is newer than 1.9, and 1.2 equals 1.2.0.
            if (x != y) return x < y;
        }
        return false;
    }

    public static string? Updated(string? lastVersion, string? lastBuild, string version, string? build, bool dev)
    {
        if (!dev) return null;
        var newer = IsNewer(lastVersion, version);
        var rebuilt = !string.IsNullOrEmpty(lastBuild) && !string.IsNullOrEmpty(build) &&
                      lastBuild != build && !string.IsNullOrEmpty(lastVersion);
        if (!newer && !rebuilt) return null;
        // A newer version omits the build; a same-version rebuild names it, e.g. "v1.2 (build 7)".
        return "Your TormeTec™ has been updated to v" + version + (newer ? "" : " (build " + build + ")");
    }

    internal static int[]? Parts(string v)
    {
        // "1.2.3-beta" reads as 1, 2, 3. NumberStyles.None rejects signs, spaces and empty parts,
        // so "1..2" or "1.x" is unparseable, as is a part too large for int.
        var parts = v.Split('+', '-')[0].Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return null;
        }
        return numbers;
    }
}
