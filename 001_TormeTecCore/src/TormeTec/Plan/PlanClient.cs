using System.Net.Http;

using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// The plan session.
///
///     One client owns the plan. It asks the firm, keeps the answer, and when
/// the answer changes it says so.
///
///     It is also the place that turns a failed action into words rather than
/// leaving a button that seems to do nothing.
/// </summary>
public sealed class PlanClient
{
    readonly IPlanTransport transport;
    readonly Func<string?> token;
    readonly Func<string?> readCache;
    readonly Action<string> writeCache;

    /// <summary>
    /// The view of the plan the client last read, from the firm or from the
    /// cache before the firm answers. Null until a read reaches here.
    /// </summary>
    PlanInfo? info;

    /// <summary>
    /// What the client last wrote, in firm form, so a fresh copy that is the
    /// same thing again wakes nobody.
    /// </summary>
    string? raw;

    /// <summary>
    /// This guards Refresh only. Act keeps its own guard through Working.
    /// </summary>
    bool asking;

    /// <summary>The client’s last reading of the plan.</summary>
    public PlanInfo? Info => info;

    /// <summary>
    /// What the client is doing to the plan right now, in a few words, or
    /// null.
    /// </summary>
    public string? Working { get; private set; }

    string? problem;

    /// <summary>
    /// What last went wrong, in a sentence a person can read and do
    /// something about.
    ///
    ///     Setting it to null clears its title and its retry as well.
    /// </summary>
    public string? Problem
    {
        get => problem;
        set
        {
            problem = value;
            if (value is null)
            {
                ProblemTitle = null;
                Retry = null;
            }
        }
    }

    /// <summary>
    /// The title the problem sits under. It names the action that went
    /// wrong.
    /// </summary>
    public string? ProblemTitle { get; private set; }

    /// <summary>
    /// The action that failed, ready to run again, when running it again may
    /// help. Null where trying again would only say the same thing.
    /// </summary>
    public Func<Task>? Retry { get; private set; }

    /// <summary>Clear a problem the person has dealt with, without saying it again.</summary>
    public void DismissProblem()
    {
        Problem = null;
        Say();
    }

    /// <summary>
    /// Something different is true now: the plan changed, the working
    /// changed, or the problem changed.
    ///
    ///     It fires on the thread the change came from.
    /// </summary>
    public event Action? Changed;

    /// <summary>Where the client writes what went wrong.</summary>
    public Action<string> Log { get; set; } = (_) => { };

    /// <summary>
    /// The constructor reads the cache once, so Info can be shown before any call to the firm.
    /// </summary>
    public PlanClient(
        IPlanTransport transport,
        Func<string?> token,
        Func<string?> readCache,
        Action<string> writeCache)
    {
        this.transport = transport;
        this.token = token;
        this.readCache = readCache;
        this.writeCache = writeCache;

        // The last account shown at once, so a window opened a second later is
        // not blank while the firm answers.
        var cached = readCache();
        if (cached is { Length: > 0 })
        {
            try
            {
                // Only a JSON object is used. An array, a scalar or the literal null leaves info
                // and raw unset.
                if (JsonNode.Parse(cached) is JsonObject saved)
                {
                    info = PlanInfo.From(saved);
                    // Holding the cached text means a first answer identical to it writes nothing
                    // and raises no event.
                    raw = cached;
                }
            }
            catch (JsonException)
            {
                // A damaged cache is no head start; the firm's answer replaces it.
            }
        }
    }

    /// <summary>Whether there is a sign-in to ask the firm with.</summary>
    public bool SignedIn => token() is not null;

    /// <summary>
    /// Whether plans show: always in preview, otherwise when the firm says
    /// they are live.
    /// </summary>
    public bool Visible(bool preview) => preview || (info?.Live ?? false);

    /// <summary>
    /// With ConfigureAwait(false) above it, this can fire on a pool thread.
    /// </summary>
    void Say() => Changed?.Invoke();

    /// <summary>Read the plan from the firm again, if signed in.</summary>
    public async Task Refresh()
    {
        // Overlapping refreshes return at once instead of queuing. The flag is reset in finally,
        // so a failed read never blocks later ones.
        if (!SignedIn || asking)
        {
            return;
        }

        asking = true;
        try
        {
            var got = await Call("get").ConfigureAwait(false);
            Take(got);
        }
        catch (Exception e) when (
            e is PlanFailure or HttpRequestException or TaskCanceledException)
        {
            // The account showing is the last read; saying that again would
            // say nothing new.
            Log("plan: get failed " + LogWord(e));
        }
        finally
        {
            asking = false;
        }
    }

    /// <summary>
    /// Do something to the plan, tell the person while it runs, and put a
    /// true sentence on the window if it cannot be done.
    ///
    /// Every button that changes a plan goes through here, so no button ever
    /// does nothing — it runs, it works, or it says why not.
    /// </summary>
    public async Task<bool> Act(string what, Func<Task> work)
    {
        if (Working is not null)
        {
            // One change at a time, so two windows cannot both read the plan
            // and both decide what to do with it.
            return false;
        }

        Working = what;
        // Assigning null through the setter also clears the previous title and retry, so the
        // window drops the old failure while this one runs.
        Problem = null;
        Say();

        try
        {
            await work().ConfigureAwait(false);
            return true;
        }
        catch (Exception e) when (
            e is PlanFailure or HttpRequestException or TaskCanceledException)
        {
            Problem = Words(e);
            ProblemTitle = Title(what);
            // The retry re-enters Act with the same name and work, so it obeys the one-at-a-time
            // rule and clears this problem when it starts. Problem is non-null here, so its setter
            // leaves the title and retry in place, and Say in the finally publishes all three
            // together.
            Retry = CanRetry(e) ? (() => Act(what, work)) : null;
            Log("plan: " + what + " failed " + LogWord(e));
            return false;
        }
        finally
        {
            // This runs on success and on failure. Working is null again before the caller sees
            // the result.
            Working = null;
            Say();
        }
    }

    /// <summary>Start the free trial on a plan. Null when it did not start.</summary>
    public async Task<string?> StartTrial(string plan)
    {
        // This stays null when Act refuses or the trial fails. The failure itself is on Problem.
        string? said = null;

        await Act("trial-" + plan, async () =>
        {
            var got = await Call("trial", new JsonObject { ["plan"] = plan }).ConfigureAwait(false);
            Take(got);
            // Any plan other than "teams" is called Pro here.
            said = "Your 14-day " + (plan == "teams" ? "Teams" : "Pro") + " trial has started";
        }).ConfigureAwait(false);

        return said;
    }

    /// <summary>
    /// Take a plan: make the checkout, put it on screen, and confirm it from
    /// the firm rather than believing the way the screen closed.
    ///
    /// The screen is shown by whoever called.
    ///
    /// It returns what to say on a screen of its own, or null.
    /// </summary>
    public async Task<string?> Checkout(
        string plan,
        string? interval,
        int? seats,
        Func<CheckoutPage, string, Task<CheckoutOutcome>> present,
        int tries = 10,
        TimeSpan? every = null,
        bool embedded = true,
        bool trial = false)
    {
        string? said = null;

        // Forget where the last checkout landed before asking again.
        Landed = null;
        await Act(trial ? "trial-" + plan : "checkout-" + plan, async () =>
        {
            var request = new JsonObject { ["plan"] = plan, ["interval"] = interval };
            // CheckoutLink never sets this, so the browser always gets the normal link.
            if (embedded)
            {
                // The firm hands the in-app checkout link, the only one the
                // embedded page opens. A real browser gets the normal link.
                request["ui"] = "embedded";
            }
            if (seats is { } n)
            {
                request["seats"] = n;
            }
            if (trial)
            {
                request["trial"] = true;
            }

            var got = await Call("checkout", request).ConfigureAwait(false);
            var page = CheckoutPage.From(got) ?? throw PlanFailure.NoLink;

            // Taken before present runs, so a change made while the screen is open shows up in the
            // comparison below.
            var before = (info?.Plan, info?.Status);
            var outcome = await present(page, CheckoutPage.Title(plan, interval, seats, info, trial)).ConfigureAwait(false);

            if (outcome == CheckoutOutcome.Closed)
            {
                // The screen went away, and they may have paid: read again. If
                // the read comes back as something else now, they paid, and
                // saying so is the honest receipt the window's own closing
                // could not give.
                try
                {
                    Take(await Call("get").ConfigureAwait(false));
                }
                catch (Exception e) when (
                    e is PlanFailure or HttpRequestException or TaskCanceledException)
                {
                    // The read failed; the plan already showing decides.
                }

                // Payment counts only when the read shows a subscription to the plan asked for,
                // and plan or status differs from the snapshot taken before the screen opened. For
                // example, ("pro", "trialing") before and ("pro", "active") after counts. An
                // account already on an active pro subscription with nothing changed lands as
                // NotPaid.
                if (info is { Plan: var now, HasSubscription: true }
                    && now == plan
                    && (now, info.Status) != before)
                {
                    Landed = trial ? new PlanMoment.TrialStarted(plan) : new PlanMoment.Subscribed(plan);
                    said = trial
                        ? "Your 14-day " + info.Name + " trial has started"
                        : "Welcome to " + info.Name + ". Thank you!";
                }
                else
                {
                    Landed = new PlanMoment.NotPaid(plan);
                }
                // This leaves only the work lambda. Act still returns true, and `said` stays null
                // when the payment was not seen.
                return;
            }

            if (outcome == CheckoutOutcome.Failed)
            {
                throw PlanFailure.CheckoutFailed;
            }

            // Any outcome other than Closed or Failed is taken as done. Poll only picks the
            // wording, and Landed is set even when Poll finds nothing.
            var welcome = await Poll(tries, every, plan).ConfigureAwait(false);

            if (trial)
            {
                Landed = new PlanMoment.TrialStarted(plan);
                // The name comes from the requested plan, not from info, because the poll may have
                // ended before the firm showed the new plan.
                said = "Your 14-day " + PlanMomentWords.PlanName(plan) + " trial has started";
            }
            else
            {
                Landed = new PlanMoment.Subscribed(plan);
                said = welcome ?? "Welcome to " + PlanMomentWords.PlanName(plan) + ". Thank you!";
            }
        }).ConfigureAwait(false);

        return said;
    }

    /// <summary>
    /// Where the last checkout landed, null while one is in progress.
    /// </summary>
    public PlanMoment? Landed { get; private set; }

    /// <summary>Manage an existing subscription in Stripe’s hosted portal.</summary>
    public async Task Portal(Func<CheckoutPage, string, Task<CheckoutOutcome>> present)
    {
        await Act("portal", async () =>
        {
            // The firm hands the portal back as a hosted page.
            var page = CheckoutPage.From(await Call("portal").ConfigureAwait(false)) as CheckoutPage.Hosted
                ?? throw PlanFailure.NoLink;

            // The outcome is ignored, because the read below decides what changed.
            _ = await present(page, "Billing").ConfigureAwait(false);

            try
            {
                // No matter how the portal closes — Escape or the window’s
                // button — what was done there is already on the firm.
                Take(await Call("get").ConfigureAwait(false));
            }
            catch (Exception e) when (
                e is PlanFailure or HttpRequestException or TaskCanceledException)
            {
                // The read failed; the plan already showing stays.
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Take a plan in a real browser rather than a window of our own: make
    /// the checkout, hand the link back, and let the caller look for the
    /// rest.
    /// </summary>
    public async Task<string?> CheckoutLink(string plan, string? interval, int? seats)
    {
        string? link = null;

        await Act("checkout-" + plan, async () =>
        {
            var request = new JsonObject { ["plan"] = plan, ["interval"] = interval };
            if (seats is { } n)
            {
                request["seats"] = n;
            }

            var got = await Call("checkout", request).ConfigureAwait(false);
            link = Link(got);
        }).ConfigureAwait(false);

        return link;
    }

    /// <summary>The billing portal's link, for a real browser.</summary>
    public async Task<string?> PortalLink()
    {
        string? link = null;

        await Act("portal", async () =>
        {
            var got = await Call("portal").ConfigureAwait(false);
            link = Link(got);
        }).ConfigureAwait(false);

        return link;
    }

    /// <summary>
    /// Only an absolute https link is returned. Anything else becomes NoLink.
    /// </summary>
    static string Link(JsonObject got)
    {
        var url = got["url"]?.GetValue<string>();
        if (url is null
            || !Uri.TryCreate(url, UriKind.Absolute, out var address)
            || address.Scheme != Uri.UriSchemeHttps)
        {
            throw PlanFailure.NoLink;
        }

        return url;
    }

    /// <summary>
    /// After a checkout opens in the browser, read the plan until it
    /// changes. Returns a welcome for the plan found, or null when the
    /// account never showed the one wanted.
    /// </summary>
    public Task<string?> AfterCheckout(int tries = 10, TimeSpan? every = null, string? wanted = null)
        => Poll(tries, every, wanted);

    async Task<string?> Poll(int tries, TimeSpan? every, string? wanted)
    {
        var before = (info?.Plan, info?.Status);

        for (var i = 0; i < tries; i++)
        {
            // The wait comes before each read. With the defaults, an account that never changes
            // costs about ten seconds of waiting plus ten reads.
            await Task.Delay(every ?? TimeSpan.FromSeconds(1)).ConfigureAwait(false);

            try
            {
                Take(await Call("get").ConfigureAwait(false));
                // The loop stops at the first read whose plan or status differs from the start. A
                // read that changes nothing keeps the loop going.
                if ((info?.Plan, info?.Status) != before)
                {
                    break;
                }
            }
            catch (Exception e) when (
                e is PlanFailure or HttpRequestException or TaskCanceledException)
            {
                // A failed read is tried again on the next turn.
            }
        }

        // Free does not count as an account: asked for Pro, it is Free that
        // needs attention, not Free that counts as welcome.
        return info is { } found && (wanted is null ? !found.IsFree : found.Plan == wanted)
            ? "Welcome to " + found.Name + ". Thank you!"
            : null;
    }

    /// <summary>Undo a scheduled cancellation.</summary>
    public async Task<string?> Resume()
    {
        string? said = null;

        await Act("resume", async () =>
        {
            var got = await Call("resume").ConfigureAwait(false);
            Take(got);
            said = "Your plan carries on";
        }).ConfigureAwait(false);

        return said;
    }

    /// <summary>
    /// The offers the firm makes before a cancellation for this reason (only
    /// `pause`, `free3` and `half3` are kept), and when the current period
    /// ends.
    /// </summary>
    public async Task<(IReadOnlyList<string> Offers, DateTimeOffset? PeriodEnd)> CancelOptions(string reason)
    {
        // This does not go through Act. Failures reach the caller as exceptions, and no Working or
        // Problem is set.
        var got = await Call("cancel-options", new JsonObject { ["reason"] = reason }).ConfigureAwait(false);

        // A missing "offers" array gives an empty list. Entries that are not strings, and names
        // outside the three kept, are dropped.
        var offers = (got["offers"] as JsonArray ?? new JsonArray())
            .Select(((JsonNode? o) => (o as JsonValue) is { } value && value.TryGetValue(out string? name) ? name : null))
            .OfType<string>()
            .Where((o) => o is "pause" or "free3" or "half3")
            .ToList();

        return (offers, PlanInfo.Date(got["periodEnd"]));
    }

    /// <summary>
    /// End a subscription for a reason, with the person's own words if any,
    /// taking the offer named (see <see cref="CancelOptions"/>), or none when
    /// offer is null.
    /// </summary>
    public async Task Cancel(string reason, string? text, string? offer)
    {
        var request = new JsonObject { ["reason"] = reason };
        if (!string.IsNullOrEmpty(text))
        {
            request["text"] = text;
        }
        if (offer is not null)
        {
            request["offer"] = offer;
        }

        // Like CancelOptions, this bypasses Act, so errors go to the caller, not to Problem.
        var got = await Call("cancel", request).ConfigureAwait(false);
        Take(got);
    }

    /// <summary>
    /// One written call to the firm, signed in, resolving to what it said.
    ///
    ///     A status other than 200 becomes <see cref="PlanFailure"/>.
    /// </summary>
    public async Task<JsonObject> Call(string op, JsonObject? extra = null)
    {
        // The token is read again on every call, so a sign-out takes effect on the next call.
        var token = this.token() ?? throw PlanFailure.SignedOut;
        // The caller's object is reused, not copied. "op" and "token" are written into it and
        // replace any keys of those names.
        var request = extra ?? new JsonObject();
        request["op"] = op;
        request["token"] = token;

        var (status, body) = await transport.Call(request).ConfigureAwait(false);
        if (status != 200)
        {
            // Why is taken only when "error" is a string. Any other shape leaves it null, and
            // Words then falls back on the status.
            throw new PlanFailure(status, body["error"] is (JsonValue v) && v.TryGetValue(out string? text) ? text : null);
        }

        return body;
    }

    void Take(JsonObject got)
    {
        // Problem is cleared on every successful read, even one that matches the last.
        var raw = got.ToJsonString();
        Problem = null;

        // Nothing changed: no write, no event, nobody woken.
        if (raw == this.raw)
        {
            return;
        }

        // Stored before the cache write, so a failed write still counts as taken and the same
        // answer is not written again. Only IOException is caught here.
        this.raw = raw;
        info = PlanInfo.From(got);

        try
        {
            writeCache(raw);
        }
        catch (IOException)
        {
            // The cache is only a head start; failing to write it changes nothing.
        }

        Say();
    }

    /// <summary>
    /// The sentence a person reads for a failure: what happened, and what to
    /// do about it.
    /// </summary>
    /// <remarks>
    /// Pure, so the wording can be tested without a window or a firm.
    /// </remarks>
    public static string Words(Exception e) => e switch
    {
        PlanFailure { Status: 401 } => SignInAgain,

        // 409 says why this cannot be done on the account as it is now. The
        // firm's reason picks the sentence.
        PlanFailure { Status: 409 } f => f.Why is { } why
            ? (why.Contains("trial", StringComparison.Ordinal)
                ? "You’ve already had this free trial."
                : why.Contains("update", StringComparison.Ordinal)
                    ? "Please update TormeTec™ to start your free trial."
                    : why.Contains("this plan", StringComparison.Ordinal)
                        ? "You’re already on this plan, so there’s nothing to pay."
                        : why.Contains("plan", StringComparison.Ordinal)
                            ? "You’re already on a plan."
                            : why.Contains("subscribed", StringComparison.Ordinal)
                                ? "You already pay for a plan, and it can’t be switched from here right now. Write to hello@vendor.example and we’ll switch it for you."
                                : NotPossible)
            : NotPossible,

        PlanFailure { Status: 503 } => NotReady,
        PlanFailure { Status: 400 } => SomethingOff,
        PlanFailure { Why: "no link" } => NoPage,
        PlanFailure { Why: "checkout failed" } => StripeDown,
        PlanFailure => Couldnt,
        HttpRequestException or TaskCanceledException => NotReached,
        _ => Couldnt
    };

    /// <summary>
    /// The title put over the problem, naming the act that failed.
    /// </summary>
    public static string Title(string what) => what switch
    {
        _ when what.StartsWith("trial-", StringComparison.Ordinal) => TrialDidNotStart,
        _ when what.StartsWith("checkout-", StringComparison.Ordinal) => FormDidNotOpen,
        "portal" => BillingDidNotOpen,
        "resume" => PlanWasNotResumed,
        _ => ThatDidntWork
    };

    /// <summary>
    /// Whether running the action again may help. A refusal the firm gave
    /// below 500 would only come back the same; anything else may pass.
    /// </summary>
    public static bool CanRetry(Exception e) => e switch
    {
        PlanFailure { Status: > 0 and < 500 } => false,

        _ => true
    };

    /// <summary>
    /// A PlanFailure is logged as its status and reason, and any other exception as its type name
    /// only.
    /// </summary>
    static string LogWord(Exception e) => e is PlanFailure f ? $"{f.Status} {f.Why}" : e.GetType().Name;

    // The sentences a person reads.

    const string SignInAgain = "Please sign in again, then try once more.";
    const string Couldnt = "Something went wrong. Please try again.";
    const string NotPossible = "That isn’t possible on your plan right now.";
    const string NotReady = "Buying plans opens very soon. Please try again in a little while.";
    const string SomethingOff = "Something didn’t look right. Please try again.";
    const string NoPage = "The payment page didn’t open. Please try again.";
    const string StripeDown = "TormeTec™ couldn’t reach Stripe, who handle the payment. Check your internet connection, then try again.";
    const string NotReached = "TormeTec™ can’t reach the internet right now. Please try again.";
    const string TrialDidNotStart = "Your free trial didn’t start";
    const string FormDidNotOpen = "The payment form didn’t open";
    const string BillingDidNotOpen = "Billing didn’t open";
    const string PlanWasNotResumed = "Your plan wasn’t resumed";
    const string ThatDidntWork = "That didn’t work";
}
