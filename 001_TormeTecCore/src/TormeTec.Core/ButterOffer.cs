namespace TormeTec.Core;

/// <summary>
/// The tip jar: a page offering a few fixed amounts, and a banner that a dismissal keeps away for
/// ninety days.
/// </summary>
public static class ButterOffer
{
    /// <summary>The amounts offered - $3 to $100, no others.</summary>
    public static readonly IReadOnlyList<int> Amounts = new[] { 3, 5, 10, 100 };

    /// <summary>How long a dismissed banner stays away, in days.</summary>
    public const int SnoozeDays = 90;

    /// <summary>
    /// How far apart two taps may fall, in seconds, to count as one run.
    /// </summary>
    public const double TapGap = 0.8;

    /// <summary>The one host the tip jar lives on.</summary>
    public const string Site = "tipjar.example";

    /// <summary>
    /// The page opened when no other address is given.
    /// </summary>
    public const string DefaultPage = "https://tipjar.example/tip/";

    /// <summary>The label for an amount: "$3", "$5", "$10", "$100".</summary>
    public static string Label(int amount) => $"${amount}";

    /// <summary>
    /// Records one tap at <paramref name="time"/> (seconds): a tap more than <see cref="TapGap"/>
    /// after the last one in <paramref name="run"/> starts a new run, any other extends it. The third
    /// tap of a run clears it and answers <c>true</c>.
    /// </summary>
    public static (List<double> Run, bool HypoOffer) Tap(double time, IReadOnlyList<double> run)
    {
        // The gap is measured from the last tap, not the first. The caller's list is copied, never
        // changed. Taps at 0, 0.5, 1.2 make one run, while 0 then 1.0 starts a fresh run at 1.0.
        var next = run.Count > 0 && time - run[^1] > TapGap ? new List<double>() : run.ToList();
        next.Add(time);
        // The third tap empties the run, so the next tap starts over.
        return next.Count < 3 ? (next, false) : (new List<double>(), true);
    }

    /// <summary>The page, with the amount, the <c>app=1</c> mark and the app's version in its query.</summary>
    public static Uri Page(int amount, string version, string page = DefaultPage)
        => new UriBuilder(page) { Query = $"amount={amount}&app=1&v={Uri.EscapeDataString(version)}" }.Uri;

    /// <summary>Whether a snooze keeps the banner away right now. <c>null</c> is no snooze, and an expiry already passed is not one either.</summary>
    public static bool IsSnoozed(DateTime? until, DateTime now) => until is { } u && now < u;

    /// <summary>
    /// When a snooze started at <paramref name="now"/> ends.
    /// </summary>
    public static DateTime SnoozedUntil(DateTime now) => now.AddDays(SnoozeDays);

    /// <summary>A link is the app's to open only when it is https on <see cref="Site"/> or at Stripe; other http(s) links go to the browser, and anything else nowhere.</summary>
    public static Place PlaceOf(Uri url)
    {
        // Relative and host-less addresses open nowhere.
        if (!url.IsAbsoluteUri || string.IsNullOrEmpty(url.Host)) return Place.Nowhere;
        var scheme = url.Scheme.ToLowerInvariant();
        var host = url.Host.ToLowerInvariant();
        // Only an exact Site host, stripe.com or its subdomains count. The leading dot keeps a
        // host such as "notstripe.com" out. Plain http, even on Site, goes to the browser.
        return scheme == "https" && (host == Site || host == "stripe.com" || host.EndsWith(".stripe.com", StringComparison.Ordinal))
            ? Place.Inside
            : scheme == "http" || scheme == "https" ? Place.Browser : Place.Nowhere;
    }

    /// <summary>A link string's place, after the same parse <see cref="PlaceOf(Uri)"/> makes.</summary>
    public static Place PlaceOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? PlaceOf(uri) : Place.Nowhere;

    /// <summary>Where a link belongs.</summary>
    public enum Place
    {
        /// <summary>The app's own window.</summary>
        Inside,

        /// <summary>The default browser: another HTTP(S) address.</summary>
        Browser,

        /// <summary>Neither; not an address this app will open.</summary>
        Nowhere,
    }
}
