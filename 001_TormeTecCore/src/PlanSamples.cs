/*
 * Builds canned billing payloads as fresh JsonObject trees on every call, so a caller can edit one
 * without touching another. Personal assembles the full object, embedding Prices and Features. Pro
 * starts from a Personal object and overwrites its plan, billing, limit, usage and trial fields.
 * The card-trial variants start from Personal or Pro and adjust a few keys.
 */
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>Canned billing payloads for previews — no account needed.</summary>
public static class PlanSamples
{
    public static JsonObject Features() => new()
    {
        ["personal"] = new JsonArray("Unlimited shots on your Mac or PC", "1 GB cloud storage", "3 projects", "Share links", "Collaborate live with anyone"),
        ["pro"] = new JsonArray("Everything in Personal", "10 GB cloud storage", "Unlimited projects", "Share links without the badge", "Collaborate live with anyone"),
        ["teams"] = new JsonArray("Everything in Pro", "Unlimited storage and history", "Collaborate live with anyone", "Team space with roles and admin", "One bill for the whole team"),
    };

    /// <summary>
    /// Teams rows are per seat and carry a minSeats of 2; Pro rows have no minSeats key at all.
    /// </summary>
    public static JsonArray Prices() => new()
    {
        new JsonObject { ["plan"] = "pro", ["interval"] = "month", ["amount"] = 900,   ["perSeat"] = false },
        new JsonObject { ["plan"] = "pro", ["interval"] = "year",  ["amount"] = 7200,  ["perSeat"] = false },
        new JsonObject { ["plan"] = "teams", ["interval"] = "month", ["amount"] = 1900,  ["perSeat"] = true, ["minSeats"] = 2 },
        new JsonObject { ["plan"] = "teams", ["interval"] = "year",  ["amount"] = 18000, ["perSeat"] = true, ["minSeats"] = 2 },
    };

    /// <summary>Personal plan, 92% full by default.</summary>
    public static JsonObject Personal(double fraction = 0.92, bool evicting = false, int evicted = 0, bool canBuy = true, bool live = true)
    {
        // Usage is the given share of the fixed 1,000,000,000-byte limit, truncated toward zero:
        // the default 0.92 gives 920,000,000.
        var bytes = (long)(fraction * 1_000_000_000);
        // Thresholds are checked from the top down: 1.0 or more is "full", 0.9 "nearly", 0.8
        // "heads-up", and anything lower is "calm", so 0.92 reads "nearly". The projects level is
        // always "full" because usage equals the limit of 3.
        var level = fraction >= 1.0 ? "full" : fraction >= 0.9 ? "nearly" : fraction >= 0.8 ? "heads-up" : "calm";
        return new JsonObject
        {
            ["plan"] = "personal",
            ["name"] = "Personal",
            ["interval"] = null,
            ["status"] = "none",
            ["renews"] = null,
            ["cancelAt"] = null,
            ["pausedUntil"] = null,
            ["seats"] = 1,
            ["amount"] = 0,
            ["currency"] = "usd",
            ["live"] = live,
            ["limits"] = new JsonObject { ["bytes"] = 1_000_000_000, ["projects"] = 3, ["people"] = null, ["badge"] = true },
            ["usage"] = new JsonObject { ["bytes"] = bytes, ["projects"] = 3 },
            ["level"] = new JsonObject { ["storage"] = level, ["projects"] = "full" },
            ["cloud"] = new JsonObject
            {
                ["limit"] = 1_000_000_000,
                ["bytes"] = bytes,
                ["fraction"] = fraction,
                ["evicting"] = evicting,
                ["evictFrom"] = evicting ? "2026-12-03T00:00:00Z" : null,
                ["evictedLast"] = evicted > 0 ? new JsonObject { ["count"] = evicted, ["at"] = "2026-12-04T10:00:00Z" } : null,
            },
            ["trial"] = null,
            ["trialsLeft"] = new JsonArray("pro", "teams"),
            ["canBuy"] = canBuy,
            ["prices"] = Prices(),
            ["features"] = Features(),
        };
    }

    /// <summary>Pro plan, room to spare.</summary>
    public static JsonObject Pro(
        string status = "active",
        string? cancelAt = null,
        string? paused = null,
        bool trial = false)
    {
        // Keys not replaced below keep Personal's values, such as seats 1, currency, live, canBuy,
        // prices and features.
        var value = Personal(fraction: 0.32, evicting: false);
        value["plan"] = "pro";
        value["name"] = "Pro";
        value["interval"] = "year";
        // A trial forces "trialing" whatever status was passed.
        value["status"] = trial ? "trialing" : status;
        value["renews"] = "2027-11-26T00:00:00Z";
        value["amount"] = 7200;
        value["cancelAt"] = cancelAt;
        value["pausedUntil"] = paused;
        value["limits"] = new JsonObject { ["bytes"] = 10_000_000_000L, ["projects"] = null, ["people"] = null, ["badge"] = false };
        value["usage"] = new JsonObject { ["bytes"] = 3_200_000_000, ["projects"] = 6 };
        value["level"] = new JsonObject { ["storage"] = "calm", ["projects"] = "calm" };
        // The whole cloud object is replaced, so the fraction passed to Personal never reaches it.
        value["cloud"] = new JsonObject
        {
            ["limit"] = 10_000_000_000L,
            ["bytes"] = 3_200_000_000,
            ["fraction"] = 0.32,
            ["evicting"] = false,
            ["evictFrom"] = null,
            ["evictedLast"] = null,
        };
        value["trial"] = trial
            ? new JsonObject { ["plan"] = "pro", ["start"] = "2026-11-26T00:00:00Z", ["end"] = "2026-12-10T00:00:00Z" }
            : null;
        // During a trial only Teams remains to try; otherwise no trials are left.
        value["trialsLeft"] = trial ? new JsonArray("teams") : new JsonArray();
        return value;
    }

    /// <summary>Personal upgraded with a card on trial.</summary>
    public static JsonObject PersonalCardTrial()
    {
        // A 0.4 fraction gives 400,000,000 bytes and a "calm" storage level.
        var value = Personal(0.4);
        // Only card-trial samples carry this key; other samples leave it out rather than setting
        // it to false.
        value["cardTrial"] = true;
        return value;
    }

    /// <summary>Pro carried in on a card trial, billed monthly.</summary>
    public static JsonObject ProCardTrial(string? cancelAt = null)
    {
        // Passing true for trial makes the status "trialing" and leaves "teams" as the only
        // remaining trial.
        var value = Pro("active", null, null, true);
        value["cardTrial"] = true;
        value["interval"] = "month";
        value["amount"] = 900;
        value["renews"] = "2026-12-16T00:00:00Z";
        // Pro already set this to null, so it is set again here to take the caller's value.
        value["cancelAt"] = cancelAt;
        // Replaces Pro's trial object with one whose dates match the monthly renewal and that is
        // flagged as a card trial.
        value["trial"] = new JsonObject { ["plan"] = "pro", ["start"] = "2026-12-02T00:00:00Z", ["end"] = "2026-12-16T00:00:00Z", ["card"] = true };
        return value;
    }
}
