using System.Globalization;

namespace TormeTec.Core;

/// <summary>
/// The colours people are drawn in. Every account has one colour of its own, the same on every
/// machine and in every session (live presence, and a face that has no ink); and across the
/// projects' teams each person gets one of the markup palette's inks, so that no two people who
/// share a team mark in the same one. Pure logic.
/// </summary>
public static class Faces
{
    /// <summary>How many of the markup palette's inks go to people: red, yellow, green and blue.
    /// Black and white stay the shots' own.</summary>
    public const int InkCount = 4;

    /// <summary>The colours an account may get as its own, as 0xRRGGBB.</summary>
    private static readonly uint[] Colors =
    [
        0x2F80ED, 0xEB5757, 0x27AE60, 0xF2994A, 0x9B51E0, 0x00A3A3, 0xD6336C, 0x8D6E63,
    ];

    /// <summary>One project's team: its owner and its members' accounts.</summary>
    public sealed record Team(string Owner, IReadOnlyList<string> Members);

    /// <summary>
    /// An account's own colour, as 0xRRGGBB: a multiply-by-31 fold over its codepoints, mod the
    /// colours — not the string's hash, which the runtime changes on every run.
    /// </summary>
    public static uint ColorOf(string acct)
    {
        var hash = 0;
        foreach (var rune in acct.EnumerateRunes()) hash = (hash * 31 + rune.Value) & 0xFFFF;
        return Colors[hash % Colors.Length];
    }

    /// <summary>An account's own colour as the live relay stamps it on everyone it passes on: "#RRGGBB".</summary>
    public static string LiveColorOf(string acct) => "#" + ColorOf(acct).ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each account's ink across every team: taken in the order the teams come, each team's owner
    /// first, each person gets the first ink nobody they share a team with has yet. Someone left
    /// without one — more people around them than inks — is not in the answer and keeps
    /// <see cref="ColorOf"/>.
    /// </summary>
    public static Dictionary<string, int> Inks(IEnumerable<Team> teams)
    {
        var all = teams.Select(t => t.Members.Prepend(t.Owner).Distinct().ToList()).ToList();
        var inks = new Dictionary<string, int>();
        foreach (var acct in all.SelectMany(t => t))
        {
            if (inks.ContainsKey(acct)) continue;
            var taken = all.Where(t => t.Contains(acct)).SelectMany(t => t)
                .Where(inks.ContainsKey).Select(a => inks[a]).ToHashSet();
            for (var ink = 0; ink < InkCount; ink++)
                if (!taken.Contains(ink))
                {
                    inks[acct] = ink;
                    break;
                }
        }
        return inks;
    }
}
