using System;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// The server's HTTP 429 rate limit, implemented as a silent exponential backoff —
/// the user is never shown the error, the app just waits longer between calls until
/// the server stops complaining.
///
/// One instance, shared by every connection and every library. The connections all draw
/// from one per-user quota, so a pause earned arguing with the history poll has to stop
/// the journal's reads too.
public sealed class ServerPause
{
    public static ServerPause Shared { get; } = new();
    public const string RetryAfterKey = "_retryAfter";

    /// 20 seconds, doubling, capped at 10 minutes.
    public static readonly TimeSpan First = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan Cap = TimeSpan.FromMinutes(10);

    /// A server that names how long to wait is trusted up to this; past it, Cap stands.
    /// Without the bound a `Retry-After: 86400` would mute the app for the rest of the day.
    public static readonly TimeSpan RetryAfterCap = Cap;

    /// Injectable so a test needn't wait out real time.
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// Where inside its window a delay lands, in [0,1] — injectable for the same reason.
    public Func<double> Random { get; set; } = () => System.Random.Shared.NextDouble();

    /// <summary>
    /// Guards both `failures` and `until`. `Shared` is hit from every connection at once.
    /// </summary>
    readonly object gate = new();
    int failures;
    /// <summary>
    /// MinValue means no pause; `Succeeded` puts it back here.
    /// </summary>
    DateTime until = DateTime.MinValue;

    public int Failures { get { lock (gate) return failures; } }
    public bool Paused { get { lock (gate) return Now() < until; } }

    public TimeSpan Left
    {
        // Clamped, so a pause that has lapsed reads as zero, never negative.
        get { lock (gate) { var t = until - Now(); return t > TimeSpan.Zero ? t : TimeSpan.Zero; } }
    }

    /// 20s doubling to 10min. Fail jitters it by ± 20% so a crowd of clients that all
    /// tripped the limit together doesn't all come back together.
    public static TimeSpan Step(int n)
        => TimeSpan.FromSeconds(Math.Min(First.TotalSeconds * Math.Pow(2, Math.Max(0, n - 1)), Cap.TotalSeconds));

    /// A 429 arrived. Returns how long to wait before touching the server again.
    ///
    /// When the server says how long, that wins whenever it's longer than our own
    /// step-up, up to RetryAfterCap.
    public TimeSpan Fail(TimeSpan? retryAfter = null)
    {
        lock (gate)
        {
            // Counted before stepping, so the first 429 uses Step(1) = 20s.
            failures++;
            // Multiplier lies in [0.8, 1.2]. The fifth failure is Step(5) = 320s, so 256–384s. The
            // jitter applies after the cap, so a capped step lands at 480–720s.
            var wait = Step(failures) * (0.8 + 0.4 * Math.Clamp(Random(), 0, 1));
            // A hint only ever lengthens the wait, and never past `RetryAfterCap`; a shorter hint
            // is ignored.
            if (retryAfter is { } hint && hint > wait)
                wait = hint < RetryAfterCap ? hint : RetryAfterCap;
            var next = Now() + wait;
            // `until` only moves forward, so a shorter wait worked out by another call never cuts
            // short a pause already running.
            if (next > until) until = next;
            // Time left to the latest `until`, which can be longer than this call's own wait.
            return until - Now();
        }
    }

    public void Succeeded()
    {
        // One success clears both the count and the pause, so the next 429 starts again at 20s.
        lock (gate) { failures = 0; until = DateTime.MinValue; }
    }

    /// 429 and server errors are the ones to back off from; a 404 means "not this
    /// instant", never "not this account".
    public static bool Holds(int status) => status == 429 || status >= 500;

    /// The seconds a 429 may name. The key never crosses the wire — it's stashed under a
    /// name no API field can have.
    public static TimeSpan? RetryAfterOf(JsonObject? json)
    {
        // Null json, a missing key or a non-value node all mean no hint.
        if (json?[RetryAfterKey] is not JsonValue v)
            return null;
        // A value that is none of these numeric types counts as 0.
        var s = v.TryGetValue<double>(out var d) ? d
              : v.TryGetValue<long>(out var l) ? (double)l
              : v.TryGetValue<int>(out var n) ? n : 0;
        // Zero or negative seconds mean no hint.
        return s > 0 ? TimeSpan.FromSeconds(s) : null;
    }

    /// How long to wait between refreshes of an open project — between 30 minutes and
    /// an hour.
    ///
    /// ONE MINUTE IS 43,200 CALLS A MONTH for whoever left a project open. A change lands
    /// on screen at once through the push; the poll is only the backstop. Jittered, because
    /// people all open their project at once and should not come back in lockstep.
    public static TimeSpan FullPullEvery(Func<double>? random = null)
        => TimeSpan.FromSeconds(1800 + 1800 * Math.Clamp((random ?? System.Random.Shared.NextDouble)(), 0, 1));

    /// How long after someone opens a project its first follow-up read waits.
    ///
    /// Without it, a class of thirty walking into the room opens the same project in the
    /// same second and every one of them asks at once. Catching up is spread over up to
    /// 30 seconds instead; the steady follow-ups after it carry their own jitter via
    /// FullPullEvery.
    public static TimeSpan LaunchSpread(Func<double>? random = null)
        => TimeSpan.FromSeconds(30 * Math.Clamp((random ?? System.Random.Shared.NextDouble)(), 0, 1));

    /// A read that arrived before the write it reports finishing — 404 — can simply be
    /// asked again: half a second, doubling with each one in a row, up to 30 seconds.
    public static TimeSpan Again(int inRow)
        => TimeSpan.FromSeconds(Math.Min(0.5 * Math.Pow(2, Math.Max(0, inRow - 1)), 30));
}
