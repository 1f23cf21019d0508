using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// Where message feedback goes, and the pure half of sending it: who may send, and what the request says. Split from the
/// window so the rules are decided where a test can reach them.
/// </summary>
public static class ContactForm
{
    public const string Endpoint = "https://feedback.example/v1/contact";
    public const string Address = "hello@feedback.example";
    /// <summary>
    /// FeedbackBody puts this mailbox in email when the sender gave no reply address.
    /// </summary>
    public const string Ideas = "ideas@feedback.example";

    /// <summary>
    /// The shape behind the address field: one @ with something before it, a dot after it that neither starts nor ends
    /// the domain, and no spaces.
    /// </summary>
    public static bool LooksLikeEmail(string text)
    {
        var parts = text.Split('@');
        return parts.Length == 2
            && parts[0].Length > 0
            && parts[1].Contains('.')
            && !parts[1].StartsWith('.')
            && !parts[1].EndsWith('.')
            && !text.Contains(' ');
    }

    /// <summary>
    /// Send needs both fields and no send already in flight, so double-clicking cannot send two messages.
    /// </summary>
    public static bool CanSend(string email, string message, bool sending) =>
        !sending && LooksLikeEmail(email.Trim()) && message.Trim().Length > 0;

    /// <summary>
    /// The contact request:
    ///
    ///     {"email":"…","message":"…","source":"app","app":"…","os":"…","website":""}
    ///
    /// source says the message came from the app; website is sent empty.
    /// </summary>
    public static string Body(string email, string message, string appVersionAndBuild, string os) =>
        new JsonObject
        {
            ["email"] = email.Trim(),
            ["message"] = message.Trim(),
            ["source"] = "app",
            ["app"] = appVersionAndBuild,
            ["os"] = os,
            ["website"] = "",
        }.ToJsonString();

    /// <summary>
    /// The feedback request. email falls back to the ideas mailbox when there is no reply address; reply, name,
    /// account and signedIn are included only when known.
    /// </summary>
    public static string FeedbackBody(string message, FeedbackReply reply, string appVersionAndBuild, string os)
    {
        // email is always present, even without a reply address.
        var body = new JsonObject
        {
            ["email"] = reply.Email ?? Ideas,
            ["message"] = message.Trim(),
            ["source"] = "app",
            ["app"] = appVersionAndBuild,
            ["os"] = os,
            ["website"] = "",
        };
        // reply appears only alongside a real address, so a request without reply carries the
        // fallback mailbox in email.
        if (reply.Email is { } withReply) body["reply"] = withReply;
        // An empty name or account is left out just like null, so the request never carries an
        // empty string for them.
        if (reply.Name is { Length: > 0 } withName) body["name"] = withName;
        if (reply.Account is { Length: > 0 } withAccount) body["account"] = withAccount;
        // signedIn is written only when true. A missing key stands for false.
        if (reply.SignedIn) body["signedIn"] = true;
        return body.ToJsonString();
    }

    /// <summary>
    /// The version line everywhere the app reports what it is (About, feedback): the version with its build number,
    /// or with the commit when there is no build number, and the plain version where neither exists.
    /// Pure, so the rule is tested once instead of in two windows' code.
    /// </summary>
    public static string VersionLine(string version, int build, string? commit = null) =>
        build <= 0 ? (commit is { Length: > 0 } id ? $"{version} ({id})" : version) : $"{version} ({build})";
}

/// <summary>
/// Who a feedback post says it is from.
/// </summary>
public sealed record FeedbackReply(string? Email = null, string? Name = null, string? Account = null, bool SignedIn = false)
{
    /// <summary>Not signed in: no email, no name, no account.</summary>
    public static readonly FeedbackReply None = new(null, null, null);

    /// <summary>How long after a person declines the offer before it is offered again: a week.</summary>
    public static readonly TimeSpan PitchAgain = TimeSpan.FromDays(7);

    /// <summary>Whether the offer may be made at all: never declined, or declined long enough ago to try again.</summary>
    public static bool PitchDue(DateTime? declined, DateTime now) =>
        declined is not { } at || now - at >= PitchAgain;
}
