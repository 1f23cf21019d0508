using System;
using System.Globalization;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// The sentences for a limit the plan has reached, each with the number the server sent
/// read into it where there is one, and what to do about it.
public static class LimitWords
{
    /// The number a `limit` field carries, or null when it carries none.
    public static long? Number(JsonNode? n) => n switch
    {
        JsonValue v when v.TryGetValue(out long l) => l,
        JsonValue v when v.TryGetValue(out double d) && double.IsFinite(d) => (long)d,
        JsonValue v when v.TryGetValue(out string? s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) => p,
        _ => null,
    };

    /// The first name of someone's full name, or null when there is no name.
    public static string? FirstName(string? name) =>
        name?.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries) is [var first, ..] ? first : null;

    static string Count(long n) => n.ToString("#,0", CultureInfo.InvariantCulture);

    /// An account that owns all the projects it may.
    public static string OwnedProjects(int? limit) => limit is { } n
        ? $"You have {Count(n)} projects, the most an account can own. Delete one to make another."
        : "You have the most projects an account can own. Delete one to make another.";

    /// Today's invitations by email, all sent.
    public static string InvitesToday(int? limit) => limit is { } n
        ? $"You’ve sent today’s {Count(n)} invitations. Send more tomorrow, or share the invite link."
        : "You’ve sent today’s invitations. Send more tomorrow, or share the invite link.";

    /// A project whose cloud has no more room, with its size where it is known.
    public static string StorageFull(long? limit) => limit is { } bytes
        ? $"This project’s cloud is full ({PlanInfo.Size(bytes)}). New shots stay on your computer."
        : "This project’s cloud is full. New shots stay on your computer.";

    /// What a member who doesn't own the project can do: ask its owner, by first name.
    public static string StorageFullMember(string? ownerFirstName) =>
        $"Ask {(string.IsNullOrWhiteSpace(ownerFirstName) ? "the owner" : ownerFirstName)} to make room or upgrade.";

    /// A project that holds all the shots it may.
    public static string ShotsFull(int? limit) => limit is { } n
        ? $"This project holds {Count(n)} shots, the most it can. New shots stay on your computer."
        : "This project holds the most shots it can. New shots stay on your computer.";

    /// Whether Get more room is offered: only to the owner, and only on a plan with a bigger
    /// one above it (free, Personal or Pro).
    public static bool OffersMoreRoom(bool owner, string? plan) =>
        owner && plan is null or "free" or "personal" or "pro";
}
