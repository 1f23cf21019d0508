namespace TormeTec.Core;

public static class SourcePlaces
{
    /// <summary>
    /// Numbers are 1-based positions in reading order, paired index by index with Shots.
    /// </summary>
    public sealed record Group(ShotSource Source, List<int> Numbers, List<Guid> Shots);

    /// True when two sources are the same place. A URL may carry a #fragment per
    /// shot, so it's left out of the comparison rather than splitting the place in two.
    /// With no URL on either side, what's left is the app and its window: two windows
    /// of one app are two places.
    ///
    /// A private window is only ever the same place as another private window of the
    /// same app.
    public static bool SamePlace(ShotSource a, ShotSource b)
    {
        string Strip(string u) => u.Split('#', 2)[0];
        // Checked before the URL, so a private window never joins a normal one, even on the same
        // URL. A null IsPrivate counts as not private.
        if (a.IsPrivate == true || b.IsPrivate == true)
            return a.IsPrivate == b.IsPrivate && a.Bundle == b.Bundle;
        if (a.Url is { } aUrl && b.Url is { } bUrl) return Strip(aUrl) == Strip(bUrl);
        // A URL on one side only never matches.
        return a.Url == null
            && b.Url == null
            && a.Bundle == b.Bundle
            && a.Window == b.Window;
    }

    /// The order the Shots are numbered by: rows 120 points tall from top to bottom,
    /// and left to right within a row.
    public static List<Shot> ReadingOrder(IEnumerable<Shot> shots) =>
        [.. shots.OrderBy(s => Math.Floor(s.Rect.MinY / 120)).ThenBy(s => s.Rect.MinX)];

    /// <summary>
    /// Gathers shots into places in reading order. Every shot takes a number, skipped ones
    /// included, so a group's numbers can have gaps.
    /// </summary>
    public static List<Group> Groups(IEnumerable<Shot> shots, Func<Guid, ShotSource?> sourceOf)
    {
        var groups = new List<Group>();
        var ordered = ReadingOrder(shots);
        for (int i = 0; i < ordered.Count; i++)
        {
            var shot = ordered[i];
            var src = sourceOf(shot.Id);
            // With no source, an empty one, or a "phone:" bundle, the shot goes into no group.
            if (src == null || src.IsEmpty || src.Bundle?.StartsWith("phone:", StringComparison.Ordinal) == true) continue;
            // A group keeps the source of its first shot, and later shots are compared against
            // that one.
            Group? place = groups.FirstOrDefault(g => SamePlace(g.Source, src));
            if (place != null) { place.Numbers.Add(i + 1); place.Shots.Add(shot.Id); }
            else groups.Add(new Group(src, [i + 1], [shot.Id]));
        }
        return groups;
    }

    /// What the rail shows for a source: the URL's host without its www., with the
    /// port only when it isn't the default, or else the app's name. A private window
    /// is named for what it is.
    public static string Place(ShotSource s)
    {
        if (s.IsPrivate == true) return "Private window";
        if (s.Url is { } u && Uri.TryCreate(u, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
        {
            string host = uri.Host.StartsWith("www.", StringComparison.Ordinal) ? uri.Host[4..] : uri.Host;
            if (!uri.IsDefaultPort) host += ":" + uri.Port;
            return host;
        }
        return s.App ?? "Unknown app";
    }

    /// The title the source shows, when it says more than the place. A private window
    /// has none, and a title that only repeats the place is left out.
    public static string? Title(ShotSource s)
    {
        if (s.IsPrivate != true
            && s.ShownTitle is { } title
            && !string.Equals(title, Place(s), StringComparison.OrdinalIgnoreCase)) return title;
        return null;
    }

    /// A place is at most three lines: what it's called, its title, and what is known
    /// about it, the last only when asked for and never for a private window.
    public static (string Place, string? Title, string? About) Line(ShotSource s, bool withAbout) =>
        (Place(s), Title(s), withAbout && s.IsPrivate != true ? s.About : null);

    public static string Ago(DateTime takenUtc, DateTime nowUtc)
    {
        static string N(int n, string unit) => $"{n} {unit}{(n == 1 ? "" : "s")} ago";

        var age = nowUtc - takenUtc;
        // A time taken after now, from clock skew, reads as "just now".
        if (age.TotalSeconds < 0) age = TimeSpan.Zero;

        if (age.TotalSeconds < 60) return "just now";
        if (age.TotalMinutes < 60) return N((int)age.TotalMinutes, "minute");
        if (age.TotalHours < 24) return N((int)age.TotalHours, "hour");
        if (age.TotalDays < 7) return N((int)age.TotalDays, "day");
        // Counts truncate: 90 seconds is "1 minute ago", 30 days is "4 weeks ago", and 45 days is
        // 45 / 30.44 = 1.48, so "1 month ago".
        if (age.TotalDays < 31) return N((int)(age.TotalDays / 7), "week");
        if (age.TotalDays < 365) return N((int)(age.TotalDays / 30.44), "month");
        return N((int)(age.TotalDays / 365.25), "year");
    }
}
