namespace TormeTec.Core;

/// <summary>The wording of the card that introduces immediate submit: a shortcut that captures and
/// sends the capture straight on, skipping markup.</summary>
public static class ImmediateSubmitCardText
{
    public const string HiddenKey = "immediateSubmit.card.hidden";

    public const string Badge = "Saves time";
    public const string Title = "Screenshot in, answer out";
    /// <summary>
    /// target is the destination's name, placed into the body text.
    /// </summary>
    public static string Body(string target) =>
        $"When a screenshot speaks for itself in the conversation you’re already having, skip "
        + $"markup. Each one goes straight to {target} and is sent, so the answer starts while you "
        + $"get on with your work.";

    /// <summary>
    /// Only the first point uses reader; the other two never change.
    /// </summary>
    public static IReadOnlyList<string> Points(string reader) =>
    [
        $"Best when {reader} will understand the screenshot from the conversation you’re already in",
        "No markup, no paste, no Enter: one shortcut and it’s sent",
        "Turn it off any time in the sidebar or in Settings",
    ];
    public const string Button = "Got it";
    public const string Cancel = "Cancel";
    public const string Never = "Don’t show this again";
}
