namespace TormeTec.Core;

/// A plan at a glance: its name, a line about it, and whether it can be upgraded.
public sealed record PlanTier(string Name, string Line, bool CanUpgrade)
{
    /// <summary>
    /// Any plan other than personal or pro, teams included, can't be upgraded. Its line counts
    /// seats, and one seat or fewer reads as a solo account.
    /// </summary>
    public static PlanTier From(PlanInfo info)
    {
        // A trialing Pro reads "Pro trial".
        var name = info.Name + (info.IsTrialing ? " trial" : "");
        return info.Plan switch
        {
            "personal" => new PlanTier(name, "More room with Pro.", CanUpgrade: true),
            "pro" => new PlanTier(name, "Work together on Teams.", CanUpgrade: true),
            _ => new PlanTier(name, info.Seats <= 1
                ? "Everything TormeTec\u2060™ has is yours."
                : $"{info.Seats} people work in TormeTec\u2060™ with you.", CanUpgrade: false),
        };
    }
}

/// Overlay geometry and spoken-price rules.
public static class PlansOverlayRules
{
    /// The largest sheet the overlay lays out.
    public const double MaxWidth = 1120;
    public const double MaxHeight = 980;
    public const double ContentMax = 1040;
    /// <summary>
    /// Columns counts each card as CardMin plus one Gap: width 800 fits (800 + 14) / 264 = 3
    /// columns, and width 500 fits 1.
    /// </summary>
    public const double CardMin = 250;
    public const double CardMax = 420;
    public const double Gap = 14;

    public const string SpokenPersonal = "Personal, free";

    /// The room kept around the sheet: less on a small window.
    public static double Margin(double width, double height) => width < 900 || height < 640 ? 12 : 28;

    /// The sheet within `width × height`: capped at `MaxWidth × MaxHeight`, with a margin kept around it.
    public static (double Width, double Height) Card(double width, double height)
    {
        // The margin is taken from both sides, and anything below zero is held at 0. An 800 × 600
        // window gets margin 12 and a 776 × 576 sheet. A 1400 × 1000 window gets margin 28 and a
        // 1120 × 944 sheet.
        var edge = Margin(width, height);
        return (Math.Max(0, Math.Min(width - 2 * edge, MaxWidth)), Math.Max(0, Math.Min(height - 2 * edge, MaxHeight)));
    }

    /// Cards that fit across `width`, at least one and at most `cards`.
    public static int Columns(double width, int cards = 3) =>
        Math.Clamp((int)Math.Floor((width + Gap) / (CardMin + Gap)), 1, Math.Max(1, cards));

    /// <summary>
    /// The leading space lets Spoken append it straight after the number.
    /// </summary>
    private const string SpokenDollars = " dollars";

    /// A dollar amount read in words: "$9" becomes "9 dollars", "$9.50" becomes "9 dollars 50".
    public static string Spoken(string money) =>
        money.StartsWith('$')
            ? money[1..].Split('.') is [var dollars, var cents]
                ? $"{dollars}{SpokenDollars} {cents}"
                : money[1..].Split('.')[0] + SpokenDollars
            : money;

    /// A plan card's price said in words: "Pro, 9 dollars a month, billed yearly, 72 dollars a year".
    public static string SpokenPrice(string title, string perMonth, bool perSeat, bool yearly, string perYear) =>
        $"{title}, {Spoken(perMonth)} {(perSeat ? "per person " : "")}a month, " +
        (yearly ? $"billed yearly, {Spoken(perYear)} a year{(perSeat ? " each" : "")}" : "billed monthly");

    /// A plan card announced as a group: its name with, where it is theirs, "your plan" — so an
    /// account holder doesn't pick it as the one waiting to be chosen.
    public static string Group(string title, bool current) => $"{title} plan" + (current ? ", your plan" : "");
}
