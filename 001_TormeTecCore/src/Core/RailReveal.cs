using System.Globalization;

namespace TormeTec.Core;

/// <summary>
/// Whether the dot for the open shot has already been brought to the middle, and the
/// pure facts that decide when one is. A shot the rail can bring to the middle is
/// brought there once, and the pane the user is reading stops being revealed again on
/// every unrelated layout.
/// </summary>
public static class RailReveal
{
    /// <summary>
    /// What the grid shows: query, project and view.
    ///
    /// `"|"` between them is what keeps two different lists apart: a bare concatenation
    /// let an empty column run into the next one and hand back the same key for lists
    /// that were not the same list.
    /// </summary>
    public static string ListKey(string query, string? project, string view)
        => $"{query}|{project ?? ""}|{view}";

    /// <summary>Whether this layout should reveal a shot it has not revealed yet.</summary>
    public static bool Should(string? open, string listNow, string? revealedOpen, string? revealedList)
        => open is not null && (open != revealedOpen || listNow != revealedList);

    /// <summary>Ctrl+A's passive status line, or null when it has nothing to say yet.</summary>
    public static string? AllPicked(int n) => n <= 1 ? null
        : $"{n} shots picked: Delete archives them, Ctrl+Delete deletes them";

    /// <summary>
    /// The time a shot was taken, read from the leading timestamp of its id with no disk
    /// access, or `DateTime.MinValue` when the id does not start with one.
    /// </summary>
    public static DateTime Taken(string id) =>
        id.Length >= 15 && DateTime.TryParseExact(id[..15], "yyyyMMdd-HHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t
            : DateTime.MinValue;

    /// <summary>
    /// The point after which a capture counts as new: `now`, unless the newest of `ids`
    /// was taken in the current second or later, in which case one second past it.
    /// </summary>
    public static DateTime After(IEnumerable<string> ids, DateTime now)
    {
        // Ids without a timestamp read as MinValue, so with none the answer is now.
        var newest = ids.Select(Taken).DefaultIfEmpty(DateTime.MinValue).Max();
        // Now cut down to its whole second, keeping its Kind.
        var cut = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, now.Kind);
        // Ids hold whole seconds, so a capture in the same second as the newest would share its
        // stamp. Now 12:00:05.4 with newest 12:00:05 gives 12:00:06.
        return newest >= cut ? newest.AddSeconds(1) : now;
    }
}
