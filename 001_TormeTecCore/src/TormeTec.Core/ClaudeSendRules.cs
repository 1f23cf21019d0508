namespace TormeTec.Core;

/// <summary>
/// The decisions behind Send to Claude, without the windows: which box is Claude's, which moment is the right one to
/// press Enter, and what to say when it cannot be done. Pure, so they are tested, and shared, so the two terminal
/// apps promise the same thing in the same words.
/// </summary>
public static class ClaudeSendRules
{
    /// <summary>
    /// These strings are the action's wording in both terminal apps, since both read them from
    /// here. A change shows up in both at once.
    /// </summary>
    public const string ActionTitle = "Send to Claude";
    /// <summary>
    /// Shown beside the action title. It promises that markup is skipped, which the send path has
    /// to keep true.
    /// </summary>
    public const string ActionDetail = "Select an area, then skip markup and send straight to Claude for processing.";
    /// <summary>
    /// Label for the option that presses Enter after the paste rather than leaving the shot for the
    /// owner to send.
    /// </summary>
    public const string SubmitTitle = "Immediate submit";
    /// <summary>
    /// Heading for the target setting. TargetDetail below explains it and Title() supplies the
    /// value.
    /// </summary>
    public const string TargetLabel = "Send to Claude goes to";
    /// <summary>
    /// Tells the owner which app receives the shot: whichever is in front. In a terminal, that only
    /// reaches Claude if Claude Code is running there.
    /// </summary>
    public const string TargetDetail =
        "The app in front of the others gets the shot, pasted and sent. In a terminal, run Claude Code in it.";

    /// <summary>Claude's message box could not be found, so the shot is left on the clipboard.</summary>
    public const string NoPromptBox = "Copied. Click in Claude’s message box and press Ctrl+V.";

    /// <summary>The paste landed, but the box never read ready for Enter.</summary>
    public const string NeverReady = "Pasted into Claude. Press Enter to send it.";

    /// <summary>What the menu says the action uses; honest when no terminal is running.</summary>
    public static string Title(string? terminalName) =>
        terminalName is null ? "Claude" : "Claude Code in " + terminalName;

    /// <summary>
    /// How many polls to wait for Claude's message box to accept the paste before giving up.
    /// </summary>
    public const int AttachTicks = 400;

    /// <summary>
    /// When the box already read ready before the paste, how many polls to wait before its ready state counts again,
    /// so Enter lands once rather than twice.
    /// </summary>
    public const int ReadyAgainTicks = 20;

    /// <summary>Claude's message box: an Edit or Document whose name mentions the prompt.</summary>
    public static bool IsPromptBox(string controlType, string name) =>
        (controlType is "Edit" or "Document") && (name ?? "").Contains("prompt", StringComparison.OrdinalIgnoreCase);

    /// <summary>The Send button: a Button named Send or "send message".</summary>
    public static bool IsSendButton(string controlType, string name) =>
        controlType == "Button" &&
        ((name ?? "").Trim().Equals("Send", StringComparison.OrdinalIgnoreCase) ||
         (name ?? "").Contains("send message", StringComparison.OrdinalIgnoreCase));

    /// <summary>Type goes here: an Edit or Document, or any control that takes text.</summary>
    public static bool IsTextInput(string controlType, bool hasText) =>
        controlType is "Edit" or "Document" || hasText;

    /// <summary>
    /// The outcomes of AfterPaste, checked in order. Readiness is checked before the give-up limit,
    /// so a box that reads ready at 400 tries still gets Submit. With wasReady true, tries 5 gives
    /// Wait and tries 20 gives Submit. A box that never reads ready gives Wait through 399 and
    /// GiveUp from 400.
    /// </summary>
    public enum Attach { Wait, Submit, GiveUp }

    /// <summary>
    /// What the overlay does on each poll after the paste, given whether Claude's box reads ready. Submit once it reads
    /// ready, or, if it already read ready before, only after ReadyAgainTicks polls; give up after AttachTicks. The
    /// tries counter is passed in so the rule stays testable with plain numbers.
    /// </summary>
    public static Attach AfterPaste(bool ready, bool wasReady, int tries) =>
        ready && (!wasReady || tries >= ReadyAgainTicks)
            ? Attach.Submit
            : tries >= AttachTicks ? Attach.GiveUp : Attach.Wait;

    /// <summary>
    /// Restore the old clipboard only if nobody copied something else while it waited.
    /// </summary>
    public static bool Restore(uint sequenceAfterPicture, uint sequenceNow) => sequenceAfterPicture == sequenceNow;

    /// <summary>The wording when nothing is installed, so there is nothing to send to.</summary>
    public static string NotInstalled(string? terminalName) =>
        terminalName is null ? "Copied. The Claude app is not installed." : "Copied. " + terminalName + " is not installed.";

    /// <summary>The window never came to the front, so sending would have gone to whatever app had it.</summary>
    public static string NotInFront(string name) => "Copied. " + name + " did not come to the front, so nothing was sent.";

    /// <summary>The window came up but keys are still held, so the shot stays on the clipboard to finish.</summary>
    public static string KeysHeld(string name, string keys) =>
        $"Copied. Let go of the keys, then press {keys} in {name}.";

    /// <summary>The app we brought up is no longer in front.</summary>
    public static string LostFront(string name) => "Copied. " + name + " is no longer in front, so nothing was sent.";

    /// <summary>No text area was found, so the owner is told where to paste.</summary>
    public static string NoTextArea(string terminalName, string keys) =>
        $"Copied. Click in {terminalName} and press {keys}.";

    /// <summary>The app came up with no window, so there was nowhere to send to.</summary>
    public static string NoWindow(string name) =>
        $"Copied. {name} didn’t open a window, so nothing was sent. Open {name}, then try again.";

    /// <summary>The window came up but Windows would not let input reach it, because it runs elevated.</summary>
    public static string Elevated(string name) =>
        $"Copied. {name} is running as administrator, so Windows won’t let TormeTec type into it. " +
        $"Close {name}, open it normally, then try again.";

    /// <summary>The paste landed but the message box could not be seen, so the owner finishes.</summary>
    public static string PastedNoBox(string name) =>
        "Pasted into " + name + ", not sent: TormeTec couldn’t see its message box. Press Enter to send it.";

    /// <summary>The clipboard could not be opened, so there is no screenshot and nothing to send.</summary>
    public static string NoClipboard => "Couldn’t put the screenshot on the clipboard (another app is holding it). Try again.";

    /// <summary>Other words were already in the box, so Enter would have sent words nobody approved.</summary>
    public static string BesideDraft(string name) =>
        "Pasted beside your words in " + name + ". Press Enter to send.";

    /// <summary>The app was no longer in front when the key was about to go.</summary>
    public static string LostFrontBeforeEnter(string name) =>
        "Pasted into " + name + ", not sent: it is no longer in front.";

    /// <summary>The paste landed, but keys are still held.</summary>
    public static string PastedKeysHeld(string name) =>
        "Pasted into " + name + ". Let go of the keys, then press Enter to send it.";

    /// <summary>The paste landed, but the caret left the message box.</summary>
    public static string CaretLeft(string name) => "Pasted into " + name + ", not sent: the caret left the message box.";

    /// <summary>Sent.</summary>
    public static string Sent(string name) => "Sent to " + name;
}
