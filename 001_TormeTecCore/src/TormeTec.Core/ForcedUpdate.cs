using System.Text.RegularExpressions;

namespace TormeTec.Core;

/// <summary>
/// Decides whether a push (a new build on the /updates/ feed) is a forced
/// update, and works out the first line of that build's release notes.
/// </summary>
public static class ForcedUpdate
{
    /// <summary>
    /// A push is waiting when its stamp differs from the last one seen, or
    /// when the installed version is below the push's minimum; the latter
    /// also makes it forced.
    /// </summary>
    public static (bool push, bool forced) Decide(WindowsPush push, string? lastStamp, string currentVersion)
    {
        // Forced only when both texts parse. A current version or minimum that won't parse never
        // forces an update.
        var forced = push.MinimumVersion is not null
            && UpdateVersion.TryParse(currentVersion, out var version)
            && UpdateVersion.TryParse(push.MinimumVersion, out var minimum)
            && version.CompareTo(minimum) < 0;
        // A new stamp makes a push waiting without forcing it. A forced push stays waiting even
        // after its stamp has been seen.
        return (push.Stamp != lastStamp || forced, forced);
    }

    /// <summary>Never pops the window open on use.</summary>
    public static bool ShowWindowOnUse(bool forced, bool waiting) => false;

    /// <summary>
    /// The first line of a release notes HTML body, markup removed, for the
    /// prompt's "what's new". Null when there is nothing usable. Lists count,
    /// since dashboard notes start with <c>&lt;ul&gt;&lt;li&gt;</c>.
    /// </summary>
    public static string? FirstLine(string? notes)
    {
        // Breaks and closing list, paragraph and heading tags become newlines before the other
        // tags are stripped. So "<ul><li>A</li><li>B</li></ul>" yields "A". Entities are decoded
        // after stripping, so an escaped "&lt;b&gt;" survives as the text "<b>".
        var line = notes is null ? null : Regex.Replace(Regex.Replace(notes,
            @"<br\s*/?>|</li>|</p>|</h\d>", "\n", RegexOptions.IgnoreCase), @"<[^>]+>", "")
            .Replace("&amp;", "&").Replace("&#8482;", "™").Replace("&trade;", "™")
            .Replace("&quot;", "\"").Replace("&#39;", "'").Replace("&lt;", "<").Replace("&gt;", ">")
            .Split('\n').Select(l => l.Trim().TrimStart('#', '-', '*', ' ').Trim()).FirstOrDefault(l => l.Length > 0);
        // Only the first non-empty line is ever used. Later lines are not tried, even if the
        // prefixes below empty this one.
        if (line is null) return null;
        // The prefix match is case-sensitive. Only 7 to 40 lowercase hex characters count.
        line = Regex.Replace(line, @"^TormeTec™?\s+[0-9a-f]{7,40}:\s*", "");
        line = Regex.Replace(line, @"^(New|Better|Fixed):\s*", "");
        // A line that was only a prefix, such as "Fixed:", gives null.
        return line.Length == 0 ? null : line;
    }
}
