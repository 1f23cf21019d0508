using System;
using System.Globalization;

namespace TormeTec.Core;

/// <summary>
/// The Recent window's row labels: the culture's short time, prefixed with "Yesterday" or
/// a day-month-year date when the shot is older than today. The first nine rows carry the
/// &amp;1..&amp;9 prefix.
/// </summary>
public static class RecentLabel
{
    public static string Title(DateTime when, DateTime now, CultureInfo? culture = null)
    {
        var c = culture ?? CultureInfo.CurrentCulture;
        var time = when.ToString(c.DateTimeFormat.ShortTimePattern, c);
        // Compares calendar days, not 24-hour spans, so a shot at 23:59 reads "Yesterday" one
        // minute after midnight.
        if (when.Date == now.Date) return time;
        if (when.Date == now.Date.AddDays(-1)) return "Yesterday, " + time;
        // Older shots always use day-month-year order, whatever the culture's own date pattern.
        return when.ToString("d MMM yyyy", c) + ", " + time;
    }

    /// <summary>Unnumbered rows reserve the same width, so the names stay in a column.</summary>
    public static string Numbered(int index, string title) =>
        index < 9 ? $"&{index + 1}   {title}" : "     " + title;
}
