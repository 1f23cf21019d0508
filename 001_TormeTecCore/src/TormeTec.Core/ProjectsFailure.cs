using System;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// What the server said — beside the status code. `limit` accompanies the answers whose
/// fix is removing something rather than waiting: "too many projects", "too many invites
/// today" and "full", so each sentence can read the number into itself.
public sealed class ProjectsFailure : Exception
{
    public int Code { get; }
    public string Error { get; } // the machine part; Message is the human one it's written into
    public JsonObject? Answer { get; }

    public ProjectsFailure(int code, string error, JsonObject? answer = null)
    {
        Code = code;
        Error = error;
        Answer = answer;
    }

    /// The human one: `Text`, the sentence the machine part is written into.
    public override string Message => Text;

    /// <summary>
    /// Null Answer, or no "limit" field in it, hands null on to LimitWords.Number.
    /// </summary>
    public long? Limit => LimitWords.Number(Answer?["limit"]);

    /// <summary>
    /// Ordinal and case-blind, so "Full" and "full" count as the same error.
    /// </summary>
    bool Is(string error) => string.Equals(Error, error, StringComparison.OrdinalIgnoreCase);

    /// Said by invite when the account has sent too many invitations today or invitations
    /// are paused — the command itself failed, so no invitation is left to mark refused.
    public bool InvitesHeld => Code == 429 && (Is("too many invites today") || Is("invites paused"));

    /// <summary>
    /// Arms run top to bottom. The guarded arms come before the plain status codes, so a 403 "too
    /// many projects" gets its limit sentence rather than the generic 403 line. "email", "domain"
    /// and "owner" are matched exactly as sent, unlike `Is`, which ignores case.
    /// </summary>
    public string Text => Code switch
    {
        _ when Code == 403 && Is("too many projects") => LimitWords.OwnedProjects(Limit is { } l ? (int)l : null),
        _ when Code == 429 && Is("too many invites today") => LimitWords.InvitesToday(Limit is { } l ? (int)l : null),
        _ when Code == 429 && Is("invites paused") => "Invitations by email are paused for a moment. Share the invite link for now.",
        _ when Code == 413 && Is("full") => LimitWords.StorageFull(Limit),
        _ when Error == "email" => "This invitation is for another email address.",
        _ when Error == "domain" => "This link is only for people with another email domain.",
        _ when Error == "owner" => "The owner can’t leave. Make someone else the owner first, or delete the project.",
        401 => "Connect with Google first.",
        403 => "You don’t have permission for that.",
        404 => "That project or invitation doesn’t exist.",
        410 => "That invitation was turned off or has expired.",
        429 => "Too many tries. Wait a minute and try again.",
        _ => $"Something went wrong ({Code}). Try again.",
    };
}
