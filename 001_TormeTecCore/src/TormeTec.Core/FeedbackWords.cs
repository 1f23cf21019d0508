namespace TormeTec.Core;

/// <summary>
/// The words of the feedback surfaces (the send row, the "No Project (All
/// Shots)" destination pill, the drop feedback, the feedback switch in
/// Settings, the left-click menu, and the one-time tour).
/// </summary>
public static class FeedbackWords
{
    public const string Title = "TormeTec Feedback";
    public const string Send = "Send";
    public const string MoveElsewhere = "Move to Another Project…";
    /// <summary>
    /// Shown with the move choice to say that moving keeps the shot local.
    /// </summary>
    public const string MoveMessage = "Nothing is sent to the TormeTec™ team.";
    public const string NoProject = "No Project (All Shots)";
    public const string PickerPill = "Move to another project";

    /// <summary>Why a drop isn't sent.</summary>
    public const string KeptAsDraft = "Not sent. It waits in TormeTec Feedback as a draft until you press Send.";
    /// <summary>
    /// These three explain why a drop isn't sent. The shot itself is kept in every case.
    /// </summary>
    public const string SignInToSend = "Sign in to send feedback. This screenshot stays in your shots.";
    public const string NotOpenYet = "TormeTec Feedback isn’t open yet. This screenshot stays in your shots.";
    public const string SignInToDrop = "Sign in to send feedback to the TormeTec team.";

    /// <summary>The conversation's header and the draft pill.</summary>
    public const string Replies = "Replies";
    /// <summary>
    /// The draft pill's two lines. Drafts stay unsent until Send is pressed.
    /// </summary>
    public const string DraftBar = "Not sent yet: only you see it";
    public const string DraftButton = "Send to the TormeTec Team…";

    /// <summary>The one-time tour at the feedback surface.</summary>
    public const string TourTitle = "Tell us what to fix";
    public const string TourBody = "Found a bug or have an idea? Open TormeTec Feedback and take a screenshot. Only you and the TormeTec team see your shots, and we reply right here.";
    public const string TourHide = "Hide It";

    /// <summary>Settings, and the left-click menu.</summary>
    public const string SettingTitle = "Show TormeTec Feedback";
    public const string SettingNote = "A tile above the Archive for sending us ideas and bugs. Only you and the TormeTec team see what you send there.";
    public const string MenuTitle = "Send Feedback…";
    public const string MenuTip = "Opens TormeTec Feedback. Take a screenshot there to send us an idea or a bug. Only you and the team see it.";

    /// <summary>The send prompt's question, singular and plural.</summary>
    public static string Question(int count) => count == 1 ? "Send to the TormeTec team?" : $"Send {count} screenshots to the TormeTec team?";

    /// <summary>The send prompt's message, singular and plural.</summary>
    public static string QuestionMessage(int count) =>
        (count == 1 ? "This screenshot will be shared with the TormeTec team." : "These screenshots will be shared with the TormeTec team.") +
        " Only you and the team will see " + (count == 1 ? "it" : "them") + ". Redacted areas are removed before anything is sent.";

    /// <summary>The heading of the move-elsewhere picker.</summary>
    public static string MoveHeading(int count) => count == 1 ? "Move this screenshot to:" : $"Move these {count} screenshots to:";

    /// <summary>
    /// Only a count of exactly 1 takes the singular. Any other count, 0 included, is spelled with
    /// its number.
    /// </summary>
    public static string Sent(int count) => count == 1 ? "Sent to the TormeTec team. Thank you!" : $"{count} screenshots sent to the TormeTec team. Thank you!";

    /// <summary>
    /// The place is inserted as given, so the caller supplies its display name.
    /// </summary>
    public static string Moved(string place) => "Moved to " + place + ". Nothing was sent.";

    /// <summary>The picker's one tip line.</summary>
    public static string Tip(bool team) => team
        ? "Everyone’s ideas and bugs. Only the team sees them all."
        : "Send us ideas and bugs. Only you and the TormeTec team see your shots.";

    /// <summary>
    /// Expression-bodied, unlike the constants above: each read returns the same text.
    /// </summary>
    public static string Hide => "Hide TormeTec Feedback";
    public static string Hidden => "TormeTec Feedback hidden. Show it again in Settings or the TormeTec menu.";

    /// <summary>The paragraph under the small empty card.</summary>
    public static string EmptyLine(bool signedIn, bool listed, bool team) =>
        !signedIn ? "Sign in at the top left to send us ideas and bugs. Only you and the TormeTec team will see your screenshots here."
        : listed ? team
            ? "No feedback yet. New shots from everyone will appear here, newest first."
            : "Found a bug or have an idea? Take a screenshot while Feedback is open, and only you and the TormeTec team will see it."
        : "TormeTec Feedback is still opening and will be ready in a moment.";

    /// <summary>
    /// The centered nothing-here-yet card on an empty window. Null while
    /// signed in and the list is not there yet. With a bound screenshot key
    /// the start sentence names its keys; without one it names the tray.
    /// </summary>
    public static EmptyCardWords? EmptyCard(bool signedIn, bool listed, bool team, string shortcut) =>
        !listed
            ? signedIn ? null
            : new EmptyCardWords("Help shape TormeTec\u2060™", "What would you love next? What’s bugging you? Every screenshot here goes straight to the team, and only you and the team see it.",
                "Sign in at the top left to send us your screenshots.", [], "", "", "")
        : team
            ? new EmptyCardWords("No feedback yet", "Ideas and bugs from everyone who uses TormeTec\u2060™ show up here, newest first. Each sender sees only their own; you see them all.", "", [], "", "Reply on any shot: “@” offers its sender first.", "")
        : EmptyHint.Caps(shortcut) is { Count: > 0 } caps
            ? new EmptyCardWords("Help shape TormeTec\u2060™", "What would you love next? What’s bugging you? Every screenshot here goes straight to the team, and only you and the team see it.",
                "Take a screenshot with ", caps, " while Feedback is open.", "", shortcut.Trim())
        : new EmptyCardWords("Help shape TormeTec\u2060™", "What would you love next? What’s bugging you? Every screenshot here goes straight to the team, and only you and the team see it.",
            "Take a screenshot from the butter in the tray while Feedback is open.", [], "", "", "");

    /// <summary>The conversation header's note and the waiting line's titles.</summary>
    public static string Header(bool team) => team
        ? "Everyone’s feedback. Only the team sees it all."
        : "Only you and the TormeTec team see your shots here.";

    /// <summary>
    /// Falls back to "you" when no sender name is known, even for the team.
    /// </summary>
    public static string RepliesLine(bool team, string? senderFirstName) => team && senderFirstName is not null
        ? "Only " + senderFirstName + " and the TormeTec team see these."
        : "Only you and the TormeTec team see these.";

    public static string NoRepliesTitle(bool team) => team ? "No replies yet" : "Thanks for sending this";

    /// <summary>
    /// Only the team branch names the sender. The sender-facing branch never reads the name.
    /// </summary>
    public static string NoRepliesBody(bool team, string? senderFirstName) => !team
        ? "The team reads every one. Add anything that helps: what you expected, and what happened instead."
        : "Reply to " + senderFirstName + ". Type @ to mention them; they get a notification.";

    public static string ReplyHint(bool team, string? senderFirstName) => !team
        ? "Reply to the TormeTec team…"
        : "Reply to " + senderFirstName + "…";
}

/// <summary>
/// What the small empty card says: its headline, its paragraph, one sentence
/// built around the screenshot key's names (<see cref="Keys"/>, spoken as
/// <see cref="KeyWords"/>), and the short note that follows it.
/// </summary>
public sealed record EmptyCardWords(
    string Headline, string Body, string StartBefore, IReadOnlyList<string> Keys, string StartAfter, string Note, string KeyWords)
{
    /// <summary>The start sentence, with the key words only when there are keys.</summary>
    public string Start => StartBefore + (Keys.Count > 0 ? KeyWords : "") + StartAfter;

    /// <summary>The whole of what the card says, in reading order, the empty parts never leaving a gap.</summary>
    public string Spoken => string.Join(" ", new[] { Headline, Body, Start, Note }.Where(s => s.Length > 0));
}
