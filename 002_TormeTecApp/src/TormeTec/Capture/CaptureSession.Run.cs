using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.Core;

namespace TormeTec.App.Capture;

internal sealed partial class CaptureSession
{
    /// <summary>
    /// Does what a global shortcut, or its entry in the Capture menu, names: the capture it asks for and where its
    /// shot goes. With Immediate submit on, Mark up a screenshot sends to Claude; while a send card is up, Send to
    /// Claude only captures (<see cref="ImmediateSubmitRules.Route"/>).
    /// </summary>
    public static void Run(HotKeys.Action action)
    {
        // Print Screen counts as a canvas capture here, so Route can turn it into a send just as
        // it does Area to canvas.
        var asked = action switch
        {
            HotKeys.Action.AreaToCanvas or HotKeys.Action.PrintScreen => ImmediateSubmitRules.Shortcut.Capture,
            HotKeys.Action.AreaToClaude => ImmediateSubmitRules.Shortcut.SendToClaude,
            _ => ImmediateSubmitRules.Shortcut.Other,
        };
        var route = ImmediateSubmitRules.Route(asked, ClaudeSend.ImmediateSubmit, ClaudeSend.CardUp);
        // The log names the route only when Route changed what was asked.
        AppLog.Write($"shortcut: {action}{(route == asked ? "" : $", taken as {route}")}");
        switch (route)
        {
            case ImmediateSubmitRules.Shortcut.SendToClaude:
                // Send to Claude goes to the target chosen for it; an immediate submit to what was in front, read now.
                var to = asked == ImmediateSubmitRules.Shortcut.SendToClaude
                    ? null
                    : ClaudeSend.ImmediateTarget(Paste.FrontAppWindow());
                Start(Mode.Canvas, toClaude: true, sendTo: to);
                return;
            case ImmediateSubmitRules.Shortcut.Capture:
                Start(Mode.Canvas);
                return;
        }
        // Reached only when Route gave neither a send nor a capture, so each remaining action
        // starts its own way.
        switch (action)
        {
            case HotKeys.Action.AddToCanvas:
                Start(Mode.Canvas, join: true);
                break;
            case HotKeys.Action.FullScreenToCanvas:
                Start(Mode.Canvas, fullScreen: true);
                break;
            case HotKeys.Action.AreaToClipboard:
                Start(Mode.Clipboard);
                break;
            case HotKeys.Action.RepeatLastArea:
                Start(Mode.Canvas, lastArea: true);
                break;
            case HotKeys.Action.MarkUpClipboard:
                Importer.MarkUpClipboard();
                break;
            case HotKeys.Action.ReopenLast:
                ReopenLast();
                break;
            default:
                Start(Mode.Canvas);
                break;
        }
    }

    /// <summary>Reopen last capture: the newest canvas on file, in the canvas that is open or on a fresh one.</summary>
    public static void ReopenLast()
    {
        // No entry at all shows a message and opens nothing.
        if (Recents.Entries().FirstOrDefault() is not { } last)
        {
            App.Say("No captures yet");
            return;
        }
        LeaveArchive();
        // A canvas already open loads the entry itself and is brought forward, so no second canvas
        // opens.
        if (CanvasWindow.Open() is { } open)
        {
            open.OpenEntry(last.Id);
            open.Activate();
            return;
        }
        // Null from OpenEntry means nothing opened, so the user is told instead of seeing nothing
        // happen.
        if (OpenEntry(last.Id) is null) App.Say("The last capture could not be opened");
    }
}
