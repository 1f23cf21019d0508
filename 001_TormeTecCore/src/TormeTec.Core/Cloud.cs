using System.Globalization;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

// What the service says about a person’s plan, and the wording shown for it.
public sealed record PlanInfo {
    /// <summary>
    /// Culture and Zone are static, so setting either one changes the dates and money of every
    /// PlanInfo at once. Culture is also the first culture tried for a currency other than dollars.
    /// </summary>
    public static CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;
    public static TimeZoneInfo Zone { get; set; } = TimeZoneInfo.Local;

    public string Plan { get; init; } = "personal";
    public string Name { get; init; } = "Personal";
    public string? Interval { get; init; }
    public string Status { get; init; } = "none";
    public DateTimeOffset? Renews { get; init; }
    public DateTimeOffset? CancelAt { get; init; }
    public DateTimeOffset? PausedUntil { get; init; }
    public int Seats { get; init; } = 1;
    public int? Amount { get; init; }
    public string Currency { get; init; } = "usd";

    public long? LimitBytes { get; init; }
    public int? LimitProjects { get; init; }
    public int? LimitPeople { get; init; }
    public bool Badge { get; init; } = true;
    public long UsedBytes { get; init; }
    public int UsedProjects { get; init; }
    public string StorageLevel { get; init; } = "calm";
    public string ProjectsLevel { get; init; } = "calm";

    // The cloud room's own numbers, when the service has sent them; null until then, and the
    // flat LimitBytes/UsedBytes above stand in.
    public Cloud? CloudRoom { get; init; }

    // Trials: where one is running (plan, its dates, and whether a card is on file), and
    // which plans are still to be had.
    public Trial? TrialInfo { get; init; }
    public IReadOnlyList<string> TrialsLeft { get; init; } = [];

    public bool CanBuy { get; init; }
    public bool CardTrial { get; init; }   // a card-backed trial is on offer
    public bool Live { get; init; }
    public IReadOnlyList<Price> Prices { get; init; } = [];
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Features { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>();

    public sealed record Price(string Plan, string Interval, int Amount, bool PerSeat, int MinSeats);

    public sealed record Trial(string Plan, DateTimeOffset? Start, DateTimeOffset? End, bool Card = false);

    public sealed record Cloud(long? Limit, long Bytes, double Fraction, DateTimeOffset? EvictFrom,
                               bool Evicting, int EvictedCount, string? EvictedAt);

    public static PlanInfo From(JsonObject j)
    {
        string plan = Str(j["plan"]) ?? "personal";
        var limits = j["limits"] as JsonObject ?? new JsonObject();
        var usage  = j["usage"]  as JsonObject ?? new JsonObject();
        var levels = j["level"]  as JsonObject ?? new JsonObject();

        Cloud? cloudRoom = null;
        if (j["cloud"] is JsonObject c)
        {
            var evicted = c["evictedLast"] as JsonObject;
            cloudRoom = new Cloud(
                Limit: Long(c["limit"]),
                Bytes: Long(c["bytes"]) ?? 0,
                Fraction: Num(c["fraction"]) ?? 0,
                EvictFrom: Date(c["evictFrom"]),
                Evicting: Bool(c["evicting"]) ?? false,
                EvictedCount: (int)(Long(evicted?["count"]) ?? 0),
                EvictedAt: Str(evicted?["at"]));
        }

        Trial? trial = j["trial"] is JsonObject tr
            ? new(Str(tr["plan"]) ?? "pro", Date(tr["start"]), Date(tr["end"]), Bool(tr["card"]) ?? false)
            : null;

        var prices = new List<Price>();
        foreach (var p in j["prices"] as JsonArray ?? [])
        {
            if (p is not JsonObject o) continue;
            string? plan2 = Str(o["plan"]), ivl = Str(o["interval"]);
            // A price missing its plan, interval or amount is skipped rather than defaulted.
            if (plan2 == null || ivl == null || Long(o["amount"]) is not { } amount) continue;
            prices.Add(new(plan2, ivl, (int)amount, Bool(o["perSeat"]) ?? false,
                           (int)(Long(o["minSeats"]) ?? 1)));
        }

        var features = new Dictionary<string, IReadOnlyList<string>>();
        if (j["features"] is JsonObject f)
            foreach (var (planName, v) in f)
                if (v is JsonArray a)
                    features[planName] = a.Select(Str!).OfType<string>().ToList();

        return new PlanInfo
        {
            Plan = plan,
            Name = Str(j["name"]) ?? (plan.Length > 0 ? char.ToUpperInvariant(plan[0]) + plan[1..] : plan),
            Interval = Str(j["interval"]),
            Status = Str(j["status"]) ?? "none",
            Live = Bool(j["live"]) ?? false,
            Renews = Date(j["renews"]),
            CancelAt = Date(j["cancelAt"]),
            PausedUntil = Date(j["pausedUntil"]),
            Seats = (int)(Long(j["seats"]) ?? 1),
            Amount = Long(j["amount"]) is { } am ? (int)am : null,
            Currency = (Str(j["currency"]) ?? "usd").ToLowerInvariant(),
            LimitBytes = Long(limits["bytes"]),
            LimitProjects = Long(limits["projects"]) is { } lp ? (int)lp : null,
            LimitPeople = Long(limits["people"]) is { } lpp ? (int)lpp : null,
            Badge = Bool(limits["badge"]) ?? true,
            UsedBytes = Long(usage["bytes"]) ?? 0,
            UsedProjects = (int)(Long(usage["projects"]) ?? 0),
            StorageLevel = Str(levels["storage"]) ?? "calm",
            ProjectsLevel = Str(levels["projects"]) ?? "calm",
            CloudRoom = cloudRoom,
            TrialInfo = trial,
            TrialsLeft = (j["trialsLeft"] as JsonArray ?? []).Select(Str!).OfType<string>().ToList(),
            CanBuy = Bool(j["canBuy"]) ?? false,
            CardTrial = Bool(j["cardTrial"]) ?? false,
            Prices = prices,
            Features = features,
        };
    }

    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    static bool? Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    static double? Num(JsonNode? n)
        => n switch
        {
            JsonValue v when v.TryGetValue(out double d) => d,
            JsonValue v when v.TryGetValue(out long l) => l,
            JsonValue v when v.TryGetValue(out int i) => i,
            _ => null,
        };

    /// <summary>
    /// Every number goes through Num as a double first, so a fractional 2.9 truncates to 2 rather
    /// than rounding.
    /// </summary>
    static long? Long(JsonNode? n) => Num(n) is { } d ? (long)d : null;
    public static DateTimeOffset? Date(JsonNode? n)
        => Str(n) is { Length: > 0 } s
           && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                                      DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                      out var d) ? d : null;

    public bool IsFree => Plan == "personal";
    public bool IsTrialing => Status == "trialing";
    /// <summary>
    /// A personal plan never counts as paying, whatever its status.
    /// </summary>
    public bool IsPaying => !IsFree && Status is "active" or "past_due" or "paused";
    public bool IsCardTrial => IsTrialing && TrialInfo?.Card == true;
    public bool IsFreeTrial => IsTrialing && TrialInfo?.Card != true;
    public bool HasSubscription => IsPaying || IsCardTrial;
    public bool IsPaused => Status == "paused";
    // The projects the plan allows are all made: the service says so, or the count has reached the limit.
    public bool ProjectsFull => ProjectsLevel is "full" or "over" || LimitProjects is { } lp && UsedProjects >= lp;
    public Price? PriceOf(string plan, string interval)
        => Prices.FirstOrDefault(p => p.Plan == plan && p.Interval == interval);

    // A month against the year's twelfth, the share the year saves, when there is one to name.
    public int? Saving(string plan)
    {
        var m = PriceOf(plan, "month"); var y = PriceOf(plan, "year");
        if (m is not { Amount: > 0 } || y is null) return null;
        // A month at 1000 and a year at 9600 give 1 - 9600/12000 = 0.2, which is 20. The cast
        // truncates, so 19.9 reads 19. A year that saves nothing or costs more gives null.
        int s = (int)((1 - y.Amount / (m.Amount * 12.0)) * 100);
        return s > 0 ? s : null;
    }

    // The Fraction the service sends wins; otherwise bytes against the limit, or 0 with no limit.
    public double Fraction
    {
        get
        {
            // The service's Fraction and the cloud room's own bytes count only when the cloud room
            // has a positive limit. Otherwise the flat numbers are used. A limit of zero or none
            // never divides.
            if (CloudRoom is { } cr && cr.Limit is > 0 and var limit)
                return cr.Fraction > 0 ? cr.Fraction : cr.Bytes / (double)limit;
            return LimitBytes is > 0 and var l ? UsedBytes / (double)l : 0;
        }
    }

    /// <summary>
    /// The larger of the two byte counts is shown, so the cloud room can't read lower than the flat
    /// usage.
    /// </summary>
    public long CloudBytes => CloudRoom is { } cr ? Math.Max(cr.Bytes, UsedBytes) : UsedBytes;
    public long? CloudLimit => CloudRoom?.Limit ?? LimitBytes;

    // Reads as "8.4 GB of 10 GB", or "8.4 GB used" when there is no limit.
    public string UsedOfLimit => CloudLimit is { } l ? $"{Size(CloudBytes)} of {Size(l)}" : Size(CloudBytes) + " used";
    public string PercentOfLimit
        => CloudLimit is { } l && l > 0
            ? $"{(int)Math.Floor(CloudBytes / (double)l * 100)}% of {Size(l)}"
            : UsedOfLimit;

    // 1 MB = 1,000,000 bytes, 1 GB = 1,000,000,000 bytes, 1 TB = 1,000,000,000,000 bytes.
    public static string Size(long bytes)
    {
        // For example, 8,400,000,000 reads "8.4 GB", 50,000,000 reads "50 MB", 1,500,000,000,000
        // reads "1.5 TB", and 0 reads "0 GB" rather than "0 MB".
        double gb = bytes / 1_000_000_000.0;
        if (gb >= 1000) return Trim(gb / 1000) + " TB";
        if (gb >= 0.1 || bytes == 0)
            return (bytes == 0 ? "0" : Trim(gb)) + " GB";
        return $"{(long)Math.Round(bytes / 1_000_000.0, MidpointRounding.AwayFromZero)} MB";
    }

    // Ten and over round to the whole number. Below ten one decimal is kept (floored, never
    // rounded up), and a trailing ".0" is dropped so exactly 2 reads "2".
    static string Trim(double v)
    {
        // 12.5 rounds away from zero to "13". Below ten, 9.99 floors to "9.9".
        if (v >= 10)
            return ((long)Math.Round(v, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
        string s = (Math.Floor(v * 10) / 10).ToString("0.0", CultureInfo.InvariantCulture);
        return s.EndsWith(".0", StringComparison.Ordinal) ? s[..^2] : s;
    }

    // What an amount reads as: the currency's own symbol through a culture that uses it. A
    // currency no culture knows falls back to number-then-code.
    public string Money(int cents)
    {
        // Whole amounts drop the cents: 1200 reads "$12" and 1250 reads "$12.50".
        bool whole = cents % 100 == 0;
        decimal amount = cents / 100m;
        return CurrencyCulture(Currency) is { } locale
            ? amount.ToString(whole ? "C0" : "C2", locale)
            : amount.ToString(whole ? "0" : "0.00", CultureInfo.InvariantCulture) + " " + Currency.ToUpperInvariant();
    }

    // The culture whose currency is this code: US English for dollars, otherwise the current
    // culture when it uses it, else the first of the OS's cultures that does, else nothing.
    static CultureInfo? CurrencyCulture(string code)
    {
        // Dollars are pinned to US English, so they always read with "$" whatever Culture is.
        if (code == "usd") return CultureInfo.GetCultureInfo("en-US");
        if (IsLocaleOf(Culture, code)) return Culture;
        // A full scan of the OS cultures on each call. The first match decides how the symbol and
        // separators look.
        return CultureInfo
            .GetCultures(CultureTypes.SpecificCultures)
            .FirstOrDefault(c => IsLocaleOf(c, code));
    }

    // Neutral and nameless cultures, and names the RegionInfo constructor throws on, are not
    // this code's locale.
    internal static bool IsLocaleOf(CultureInfo c, string code)
    {
        try
        {
            // The neutral and empty-name checks run first, so RegionInfo is only built for
            // specific cultures.
            return !c.IsNeutralCulture && c.Name.Length > 0 &&
                   new RegionInfo(c.Name).ISOCurrencySymbol.Equals(
                       code, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
    }

    // The first size named in Pro's feature list ("1 TB"), or nothing.
    public string? ProRoom
    {
        get
        {
            foreach (var x in Features.GetValueOrDefault("pro") ?? [])
                if (System.Text.RegularExpressions.Regex.Match(x, @"\d+(\.\d+)?\s?[GT]B") is { Success: true } m)
                    return m.Value;
            return null;
        }
    }

    // The line pitching Pro on a free plan: the year's monthly share, the month when there is no
    // yearly price, and nothing when neither the room nor a price is known.
    public string? ProPitch
    {
        get
        {
            if (!IsFree) return null;
            // Integer division to the cent: 9600 / 12 is 800, which reads "$8", and 10000 / 12 is
            // 833, which reads "$8.33".
            string? step = PriceOf("pro", "year") is { } y ? Money(y.Amount / 12)
                         : PriceOf("pro", "month") is { } m ? Money(m.Amount) : null;
            var (room, from) = (ProRoom, step);
            return (room, from) switch
            {
                (not null, not null) => $"Pro has {room} from {from} a month.",
                (not null, null)     => $"Pro has {room} of room.",
                (null, not null)     => $"Pro has more room from {from} a month.",
                _                    => null,
            };
        }
    }

    public static string Day(DateTimeOffset d)
        => TimeZoneInfo.ConvertTime(d, Zone).ToString("d MMM yyyy", Culture);

    // "12 Mar", with no year.
    public static string ShortDay(DateTimeOffset d)
        => TimeZoneInfo.ConvertTime(d, Zone).ToString("d MMM", Culture);

    // The line under the picture. Describes whatever the service says is true.
    public string StatusLine
    {
        get
        {
            // Any interval other than "month", including none, reads as "a year".
            string? money = Amount is { } c ? Money(c) + (Interval == "month" ? " a month" : " a year") : null;
            // The order matters. A card trial comes before the plain trial test, because both are
            // trialing. Trials and pauses come before CancelAt, so they keep their own wording.
            // CancelAt comes before past_due.
            if (IsCardTrial)
                return CancelAt is { } c2
                       ? $"Your free trial ends on {Day(c2)} and won’t renew, so you won’t be charged. Then you’re on Personal; nothing is deleted."
                       : $"Your free trial ends{(TrialInfo?.End is { } e ? " on " + Day(e) : " soon")}. Then {Name} carries on" +
                         $"{(money == null ? "" : " at " + money)}, unless you cancel before.";
            if (IsTrialing)
                return $"Your free trial ends{(TrialInfo?.End is { } e ? " on " + Day(e) : " soon")}. After that you’re " +
                       "on Personal unless you upgrade; nothing is deleted.";
            if (IsPaused)
                return $"Paused{(PausedUntil is { } p ? " until " + Day(p) : "")}. Your plan and shots are right where you left them.";
            if (CancelAt is { } c3)
                return $"Cancels on {Day(c3)}. After that you’re on Personal; nothing is deleted.";
            if (Status == "past_due")
                return "Your last payment didn’t go through. Please update your card in Manage billing.";
            if (IsFree)
                return "Free, for as long as you like. Shots on this computer never count.";
            if (Renews is { } r)
            {
                string people = Seats > 1 ? $", {Seats} team members" : "";
                return $"Renews on {Day(r)}" + (money == null ? "" : $" ({money}{people})") + ".";
            }
            return "Thanks for supporting TormeTec™.";
        }
    }

    // The small print under the plans.
    public string? FootLine
        => CanBuy
            ? CardTrial
                ? "Pro and Teams are free for 14 days, then billed to the card you add. Cancel any time " +
                  "before the trial ends and you won’t be charged. Nothing is ever deleted from your " +
                  "computer."
                : "The free trials need no card. Cancel any time; nothing is ever deleted from your " +
                  "computer."
            : "The free trials need no card. Buying a plan opens very soon.";
}
