using System.Globalization;

namespace TormeTec.Core;

/// <summary>
/// What the shot rail's dots and their timeline say to a screen reader — and what the
/// visible number beside one says. Kept free of toolkit types so a test can pin the
/// sentences.
/// </summary>
public static class RailWords
{
    /// <summary>What a cell tells a screen reader, given how long ago its shot was taken.</summary>
    public static string Tip(int number, bool open, bool done, DateTime taken, DateTime now)
    {
        if (!open)
            return $"Shot {number}, taken {Ago(taken, now)}. Open it here to keep working on it (Shift-click picks several)";
        // An open cell's tip gives its done state and the keys in place of its age.
        return $"Shot {number}{(done ? ", done" : "")}  (Up and Down move between shots; Shift-click picks several)";
    }

    /// <summary>
    /// The cell's accessible name: which shot it is, when it was taken, and whether it is
    /// open or done, so each cell reads differently.
    /// </summary>
    public static string Spoken(int number, bool open, bool done, DateTime taken, DateTime now) =>
        $"Shot {number}, taken {Ago(taken, now)}" + (open ? ", open" : "") + (done ? ", done" : "");

    /// <summary>
    /// The visible number the rail paints on a cell — the same one `Tip` and `Spoken`
    /// say, with a ✓ before it when the shot is done.
    /// </summary>
    public static string Badge(int number, bool done) =>
        done ? $"✓ {number}" : $"{number}";

    /// <summary>
    /// The timestamp at the start of a shot's id (`yyyyMMdd-HHmmss`). Null for anything
    /// else.
    /// </summary>
    public static DateTime? Taken(string id) =>
        id.Length >= 15 && DateTime.TryParseExact(id[..15], "yyyyMMdd-HHmmss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;

    /// <summary>
    /// The timestamp a dot carries, worded at a glance: "now", minutes, hours, "yesterday",
    /// days, then the date itself. A time in the future counts as "now".
    /// </summary>
    public static string Ago(DateTime taken, DateTime now, CultureInfo? culture = null)
    {
        // A future time gives a negative age, which clamps to zero and so reads as now. Minutes
        // and hours truncate, so 119 s is 1 min ago.
        var age = Math.Max(0, (now - taken).TotalSeconds);
        if (age < 60) return "now";
        if (age < 3600) return $"{(int)(age / 60)} min ago";
        if (age < 86400) return $"{(int)(age / 3600)} h ago";
        // Past a day, calendar dates decide: taken 23:00 and now 23:30 the next day is yesterday,
        // though 24.5 hours have passed.
        var days = (now.Date - taken.Date).Days;
        if (days <= 1) return "yesterday";
        if (days < 7) return $"{days} days ago";
        // Seven or more days show the short date in the given culture, or the current one.
        return taken.ToString("d", culture ?? CultureInfo.CurrentCulture);
    }
}
