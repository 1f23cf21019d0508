namespace TormeTec.Core;

using System.Linq;

/// <summary>
/// The words for the moments layered over the cloud plans: the double check behind
/// “Continue to Payment”, the screen a subscriber sees when it goes through, and the note
/// shown when they close Stripe without paying.
///
/// TormeTec says what a plan costs and what someone will be charged; Stripe takes the
/// payment, so TormeTec does not take card details itself.
/// </summary>
public static class PlanMomentWords
{
  /// <summary>Icon glyphs (Segoe MDL2).</summary>
  public const string GlyphTag = "\uE8EC";             // Tag: the price
  public const string GlyphCalendar = "\uE787";        // Calendar: the first payment
  public const string GlyphLock = "\uE72E";            // Lock: Stripe takes the payment
  public const string GlyphMail = "\uE715";            // Mail: a one-time code by email (Link)
  public const string GlyphUndo = "\uE7A7";            // Undo: cancel any time
  public const string GlyphGift = "\uF133";            // Gift: the free trial
  public const string GlyphCard = "\uE8C7";            // Card: what your card is charged
  public const string GlyphInfo = "\uE946";            // Info: a gentle aside

  /// <summary>The “not paid” title.</summary>
  public const string NotPaidTitle = "No payment was made";

  /// <summary>“teams” → “Teams”: the plan as a sentence reads.</summary>
  public static string PlanName(string plan) => plan switch
  {
    "teams" => "Teams",
    "pro" => "Pro",
    _ => plan.Length == 0 ? plan : char.ToUpperInvariant(plan[0]) + plan[1..],
  };

  /// <summary>When a <c>card_trial</c> untouched ends: 14 days from the confirmation.</summary>
  public static DateTimeOffset TrialEnd(DateTimeOffset now) => now.AddDays(14);

  /// <summary>“9th”, “21st”, “22nd”: the ordinal, where the eleventh through thirteenth are different.</summary>
  public static string Ordinal(int n)
  {
    // The 11th to 13th of any hundred take "th" whatever their last digit, so 21 gives "21st" but
    // 111 gives "111th".
    var lastTwo = n % 100;
    var suffix = lastTwo is >= 11 and <= 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
    return n + suffix;
  }

  /// <summary>
  /// Days and ordinals are read in PlanInfo.Zone rather than in the offset the value carries, so a
  /// late-evening time can land on the next day.
  /// </summary>
  static DateTimeOffset Local(DateTimeOffset d) => TimeZoneInfo.ConvertTime(d, PlanInfo.Zone);

  /// <summary>
  /// The double check between the Plans card and Stripe's form. A teams plan is priced
  /// per seat, and <paramref name="p"/>'s <see cref="PlanPurchase.Seats"/> are what the
  /// subscription will be for.
  /// </summary>
  public static (string Title, IReadOnlyList<Row> Rows) Confirm(PlanPurchase p, PlanInfo info, DateTimeOffset? at = null)
  {
    var now = at ?? DateTimeOffset.Now;
    var name = PlanName(p.Plan);
    var price = info?.PriceOf(p.Plan, p.Interval);
    // Only teams counts seats. Without a chosen count it falls back to the price's MinSeats, then
    // to 2. Every other plan is priced as one seat.
    var seats = p.Plan == "teams" ? (p.Seats ?? price?.MinSeats ?? 2) : 1;
    var each = price?.Amount;
    // This is the total for one interval, so a yearly price stays yearly. For example, 1200 per
    // seat for 3 seats gives 3600.
    var perMonth = price is null ? (int?)null : price.Amount * (price.PerSeat ? seats : 1);
    var period = p.Interval == "year" ? "a year" : "a month";

    // The yearly monthly figure uses integer division, so 9999 a year shows as 833 a month.
    var priced = perMonth is { } m && each is { } e
      ? p.Plan == "teams"
          ? $"{Money(m)} {period} for {seats} team members ({Money(e)} each)."
          : p.Interval == "year"
            ? $"{Money(m)} a year, which is {Money(m / 12)} a month."
            : $"{Money(m)} a month."
      : $"As shown on the {name} card.";
    priced += " Stripe may show it in your own currency.";

    var rows = new[]
    {
      new Row(GlyphLock, "Stripe takes the payment",
        "The next step is Stripe’s secure form, right here in TormeTec™. Your card goes to "
        + "Stripe; TormeTec™ never sees it."),
      new Row(GlyphMail, "If Stripe asks for a code",
        "If you’ve paid with Link (Stripe’s saved checkout) before, Stripe emails you a code to "
        + "fill in your saved card. Rather type a card? Choose “Pay without Link”."),
    };

    // A trial returns here. Its three rows come before the Stripe rows, and the upgrade and paying
    // wording below never applies to it.
    if (p.Trial)
    {
      var when = PlanInfo.Day(TrialEnd(now));
      var amount = perMonth is null
        ? "the price on the " + name + " card"
        : Money(perMonth.Value) + " " + period + (p.Plan == "teams" ? $" for {seats} team members" : "");
      var recurs = p.Interval == "year" ? "once a year" : "every month";
      var all = new List<Row>
      {
        new(GlyphGift, "Free for 14 days", $"You pay nothing today. Your trial runs until {when}."),
        new(GlyphCard, $"Then {amount}, unless you cancel",
          $"Stripe asks for a card now, so {name} carries straight on after your trial. The "
          + $"first charge is on {when}, then {recurs}. Stripe may show it in your own currency."),
        new(GlyphUndo, $"Cancel any time before {when}",
          $"Cancel in Plans and you won’t be charged a thing. You’d move back to Personal, with every shot and project kept."),
      };
      all.AddRange(rows);
      return ("Start your free " + name + " trial", all);
    }

    // Upgrading means trialing the very plan now being bought. IsTrialing can only be true when
    // info is not null.
    var upgrading = (info?.IsTrialing ?? false) && info.Plan == p.Plan;

    // What is charged today, and what changes.
    var fromTrial = upgrading && info!.CardTrial
      && info.TrialInfo?.End is { } trialEnd && trialEnd - now >= TimeSpan.FromHours(49);
    // Only a card trial with at least 49 hours left keeps its own end as the first charge.
    // Otherwise the charge is today and the billing day is anchored on now.
    var applied = fromTrial ? info!.TrialInfo!.End!.Value : now;
    // A yearly plan names the day and month. A monthly one names only the day, so a 21st gives
    // "every month on the 21st".
    var when2 = p.Interval == "year"
      ? "then once a year on " + Local(applied).ToString("d MMMM", PlanInfo.Culture)
      : "then every month on the " + Ordinal(Local(applied).Day);

    var first = fromTrial
      ? $"On {PlanInfo.Day(applied)}, when your free trial ends, {when2}. Nothing is charged today."
      : upgrading
        ? $"Today, and {when2}. {name} carries straight on as a paid plan, in place of the rest of your free trial."
        : $"Today, and {when2}.";

    // An existing paid plan takes precedence over an upgrade, both for the title and for the
    // charge row. That row then leaves the amounts to Stripe.
    var paying = info?.IsPaying ?? false;

    var title = paying ? "Change to " + name : upgrading ? "Keep " + name : "Subscribe to " + name;
    var price2 = new Row(GlyphTag, "The price", priced);
    var chargeRow = new Row(GlyphCalendar, paying ? "What you pay" : "Your first payment",
      paying ? "Stripe shows exactly what changes and what is charged today before you confirm." : first);
    var allRows = new[] { price2, chargeRow };
    // The row order is price, charge, Stripe's rows, then cancelling.
    return (title, allRows.Concat(rows).Append(
      new Row(GlyphUndo, "Change your mind any time", $"Cancel in Plans whenever you like; {name} " + "stays to the end of what you’ve paid for.")).ToList());

    // Without info the amount is shown in whole dollars, so 1999 becomes "$19".
    string Money(int cents) => info?.Money(cents) ?? $"${cents / 100}";
  }

  // The amount as the price it would renew at.
  static string? MonthlyAmount(PlanInfo? info)
  {
    // This returns null when there is no info or no amount, and callers then leave the amount out.
    if (info?.Amount is not { } amount) return null;
    return info.Money(amount) + (info.Interval == "year" ? " a year" : " a month");
  }

  /// <summary>After Stripe reports the plan: celebrate a paying subscription, or say a trial has started.</summary>
  public static Celebration Celebrate(string plan, bool paid, PlanInfo info, DateTimeOffset? at = null)
  {
    var now = at ?? DateTimeOffset.Now;
    var name = PlanName(plan);
    // A plan with no listed features gives an empty list.
    var features = (info?.Features.GetValueOrDefault(plan) ?? Array.Empty<string>())
      // The plan card spells the inheritance out itself, so leading with it here says it twice.
      .Where(f => !f.StartsWith("Everything in", StringComparison.Ordinal)).ToList();
    if (paid)
    {
      // The renewal text appears only once info already shows this plan paid with a renewal date.
      // Before that, the subscriber is told the plan switches on in a moment.
      var renews = info?.Plan == plan && info.IsPaying ? info.Renews is { } r
        ? $"Renews on {PlanInfo.Day(r)}" + (MonthlyAmount(info) is { } newAmount ? $" ({newAmount})" : "") + ". "
          + "Receipts, your card and cancelling are in Manage billing, at the top of Plans."
        : null : null;
      return new Celebration(
        "Welcome to " + name + "!",
        "Thank you for supporting TormeTec™. It means a lot.",
        features,
        info?.Plan == plan && info.IsPaying ? "What happens next" : "Nearly there",
        info?.Plan == plan && info.IsPaying
          ? renews ?? ("Your payment went through. " + name + " switches on in a moment, as soon as Stripe lets us know.")
          : "Your payment went through. " + name + " switches on in a moment, as soon as Stripe lets us know.");
    }

    // A trial. A <c>card_trial</c> one was taken with a card on file, and its untouched
    // ending charges that card.
    if (info?.CardTrial ?? false)
    {
      // The trial's own end is used only once info reflects this card trial. Otherwise the end is
      // estimated as 14 days from now.
      var ends = info.IsCardTrial && info.Plan == plan && info.TrialInfo?.End is { } e
        ? e : TrialEnd(now);
      var nd = PlanInfo.Day(ends);
      var renews = info.IsCardTrial && info.Plan == plan ? MonthlyAmount(info) : null;
      return new Celebration(
        "You’re on " + name + "!",
        "Your 14-day free trial has started. Enjoy!",
        features,
        "What happens next",
        $"Your free trial runs until {nd}. Then {name} carries on"
        + (renews is null ? "" : " at " + renews)
        + ", charged to the card you added. Cancel any time before then in Plans and you won’t be charged.");
    }

    // This is a trial with no card on file, so it lapses back to Personal rather than charging.
    return new Celebration(
      "You’re on " + name + "!",
      "Your 14-day free trial has started. Enjoy!",
      features,
      "What happens next",
      (info?.TrialInfo?.End is { } end ? $"Your free trial runs until {PlanInfo.Day(end)}." : "Your free trial runs for 14 days.")
      + " Then you move back to Personal, with every shot and project kept, unless you choose to keep " + name
      + ". There’s no card on file, so there’s nothing to cancel.");
  }

  /// <summary>
  /// The note left when someone opens Stripe and closes it without paying. Ends with what
  /// the subscriber still has: a trial, or their current plan.
  /// </summary>
  public static string NotPaid(PlanInfo? info)
  {
    var s = "You closed the payment form, so nothing was charged.";
    // With no info, only the first sentence is returned.
    if (info is not null && info.IsTrialing && info.TrialInfo?.End is { } end)
      s += $" You’re still on the {info.Name} trial until {PlanInfo.Day(end)}.";
    else if (info is not null)
      s += " You’re still on " + info.Name + ".";
    return s;
  }

  /// <summary>
  /// The moment as plain text: <paramref name="info"/> is what it was set against, to say
  /// the right thing about the renewal and the trial.
  /// </summary>
  public static string Spoken(PlanMoment moment, PlanInfo info)
  {
    // Every moment is worded at the current time, and an unrecognised moment yields an empty
    // string.
    switch (moment)
    {
      case PlanMoment.Confirm c:
        var (title, rows) = Confirm(c.Purchase, info);
        return title + ". " + string.Join(" ", rows.Select(r => r.Title + ". " + r.Text));
      case PlanMoment.TrialStarted t:
        var trial = Celebrate(t.Plan, false, info);
        return $"{trial.Title} {trial.Lead} {trial.Next}";
      case PlanMoment.Subscribed s:
        var subscribed = Celebrate(s.Plan, true, info);
        return $"{subscribed.Title} {subscribed.Lead} {subscribed.Next}";
      case PlanMoment.NotPaid:
        return NotPaid(info);
      default:
        return "";
    }
  }

  /// <summary>“Continue to Payment” states where it goes; a free trial goes to Stripe too, so it says so.</summary>
  public static string ContinueTitle(PlanPurchase p) =>
    p.Trial ? "Continue to Stripe" : "Continue to Payment";

  /// <summary>“Start Using” and the plan's name.</summary>
  public static string StartUsing(string plan) => "Start Using " + PlanName(plan);

  /// <summary>A line of the confirmation or the celebration: a glyph, a short title, a sentence.</summary>
  public sealed record Row(string Glyph, string Title, string Text);

  /// <summary>What the subscriber is shown once the result is known.</summary>
  public sealed record Celebration(string Title, string Lead, IReadOnlyList<string> Features, string NextTitle, string Next);
}
