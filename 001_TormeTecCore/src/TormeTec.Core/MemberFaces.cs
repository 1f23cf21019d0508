namespace TormeTec.Core;

using static SharedProjects;

/// <summary>
/// The people on a shared project: every member but yourself, green-dot ones
/// first, at most four shown and the fifth being «+N». Pure logic.
/// </summary>
public static class MemberFaces
{
    /// <summary>One person to draw: who, whether they are on the project right now, and when they were last seen (<c>null</c> if never).</summary>
    public sealed record Person(
        string Acct,
        string Name,
        string Email,
        string Picture,
        bool Online,
        DateTimeOffset? Seen);

    /// <summary>Diameter of one face with its ring, and how far apart they sit.</summary>
    public const double Face = 22, Step = 15;

    /// <summary>The green ring's thickness, and the extra space before the «+N».</summary>
    public const double Ring = 2, Gap = 8;

    /// <summary>How far under the toolbar's edge the faces sit.</summary>
    public const double BelowGap = 4;

    /// <summary>How many faces show before the «+N»: at most four.</summary>
    public const int Most = 4;

    /// <summary>
    /// Every member of <paramref name="p"/> but its <c>You</c> row, green-dot ones
    /// first, each side in the order the roster lists it. <paramref name="online"/>
    /// is the project's open connections' accounts, <paramref name="seen"/> when the
    /// catalogue saw each account last. Empty for a project whose roster is the
    /// owner alone.
    /// </summary>
    public static List<Person> Of(
        Project? p,
        IReadOnlySet<string> online,
        IReadOnlyDictionary<string, DateTimeOffset>? seen)
    {
        // The count includes your own row, so a roster of one shows nobody.
        if (p is null || p.Members.Count <= 1) return [];
        var all = p.Members
            .Where(m => !m.You)
            .Select(m => new Person(m.Acct, m.ShownName, m.Email, m.Picture, online.Contains(m.Acct),
                seen is not null && seen.TryGetValue(m.Acct, out var t) ? t : null))
            .ToList();
        // A stable split: online members first, and each half stays in roster order.
        return [.. all.Where(m => m.Online), .. all.Where(m => !m.Online)];
    }

    /// <summary>
    /// How many faces show: all of them, or four and the «+N» for the rest.
    /// <c>0</c> with nobody else, which draws no «+N» either.
    /// </summary>
    public static int Shown(int n) => n <= Most ? n : Most + 1;

    /// <summary>How wide the whole cluster reaches: from nothing with nobody there, a face with one, then a <see cref="Step"/> for each more.</summary>
    public static double Width(int n) => Shown(n) == 0 ? 0 : Face + Step * (Shown(n) - 1);

    /// <summary>One person's name or email, then its state: «Online», «Offline», or «Last seen a time ago».</summary>
    public static (string Who, string State) Tip(Person m, DateTimeOffset now)
    {
        // An empty name falls back to the email.
        var who = m.Name.Length > 0 ? m.Name : m.Email;
        if (m.Online) return (who, "Online");
        // Online wins over any seen time. Never seen reads as «Offline».
        if (m.Seen is not { } at) return (who, "Offline");
        return (who, "Last seen " + Ago(now - at));
    }

    /// <summary>The +N face's tooltip: how many more, then the rest's name or email.</summary>
    public static (string More, string Others) MoreTip(IReadOnlyList<Person> all) =>
        ($"{all.Count - Most} more",
            string.Join(", ", all.Skip(Most).Select(m => m.Name.Length > 0 ? m.Name : m.Email)));

    /// <summary>How long ago, in words.</summary>
    public static string Ago(TimeSpan ago)
    {
        // Singular only at exactly 1: «1 hour ago», «2 hours ago».
        string N(int n, string unit) => $"{n} {unit}{(n == 1 ? "" : "s")} ago";
        // Under two minutes, including a negative span from a clock ahead of now, is «just now»,
        // so minutes start at 2.
        if (ago.TotalSeconds < 120) return "just now";
        if (ago.TotalMinutes < 60) return N((int)ago.TotalMinutes, "minute");
        if (ago.TotalHours < 24) return N((int)ago.TotalHours, "hour");
        if (ago.TotalDays < 7) return N((int)ago.TotalDays, "day");
        // 7 to 29 days gives 1 to 4 weeks.
        if (ago.TotalDays < 30) return N((int)(ago.TotalDays / 7), "week");
        // 30 days is 0.98 of 30.4 and would read «0 months», so the floor is 1. 364 days gives 11
        // months.
        if (ago.TotalDays < 365) return N(Math.Max(1, (int)(ago.TotalDays / 30.4)), "month");
        return N((int)(ago.TotalDays / 365), "year");
    }
}
