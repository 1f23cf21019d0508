// Before pasting into certain apps, their open picture viewer is closed first, so the
// paste lands in the conversation's text box instead of on the viewer. Elements are
// found by name inside the one chosen window, through UI Automation.

using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace TormeTec.App.Canvas;

internal static class ViewerCloser {
    // Process names of the apps whose picture viewer is closed before a paste.
    static readonly HashSet<string> Apps = new(System.StringComparer.OrdinalIgnoreCase) { "claude" };

    /// <summary>
    /// Only the file name without extension is compared, in any case, so a full path ending in
    /// ".exe" matches the bare name.
    /// </summary>
    public static bool Knows(string? exe) => exe != null &&
        Apps.Contains(System.IO.Path.GetFileNameWithoutExtension(exe));

    // False when there is nothing to close, or the click could not be made: the paste
    // goes on either way.
    public static async Task<bool> CloseViewer(System.IntPtr window, string? exe) {
        if (!Knows(exe) || window == System.IntPtr.Zero) return false;
        // The automation calls have no time limit of their own, so they run off this thread
        // and the delay beside them bounds the wait.
        Task<bool> work = Task.Run(() => Close(window));
        // After 1.5 s the paste goes on without waiting. The automation task is not cancelled.
        if (await Task.WhenAny(work, Task.Delay(1500)) != work) {
            AppLog.Write("paste: the app's page was slow to answer; no viewer closed");
            return false;
        }
        // Reading Result does not block here, because work has already finished.
        if (!work.Result) return false;
        await Task.Delay(150);                       // let the viewer finish closing
        // Focus is moved back to the message box so the paste lands there, not wherever focus fell
        // once the viewer went away.
        await Task.Run(() => FocusMessageBox(window));
        AppLog.Write("paste: closed the app's picture viewer first");
        return true;
    }

    // Finds a "Close" button that sits inside a picture viewer and invokes it.
    static bool Close(System.IntPtr window) {
        try {
            AutomationElement root = AutomationElement.FromHandle(window);
            var cond = new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                new PropertyCondition(AutomationElement.NameProperty, "Close"));
            // Only the first Close button that passes the check is invoked.
            foreach (AutomationElement b in root.FindAll(TreeScope.Descendants, cond))
                if (InPictureViewer(b, root) && b.TryGetCurrentPattern(InvokePattern.Pattern, out object p)) {
                    ((InvokePattern)p).Invoke();
                    return true;
                }
        } catch (System.Exception ex) when (ex is ElementNotAvailableException or System.InvalidOperationException
            or COMException or System.ArgumentException) { }
        return false;
    }

    // True when the nearest dialog above the element (within ten levels, below the root)
    // is named as an image or contains an image control.
    static bool InPictureViewer(AutomationElement e, AutomationElement root) {
        var walker = TreeWalker.ControlViewWalker;
        AutomationElement? parent = walker.GetParent(e);
        for (int up = 0; parent != null && up < 10 && !Automation.Compare(parent, root);
             parent = walker.GetParent(parent), up++) {
            // Only the nearest dialog decides. A Close button outside any dialog is never pressed,
            // so the app's own window stays open.
            if ((parent.Current.LocalizedControlType ?? "")
                    .Equals("dialog", System.StringComparison.OrdinalIgnoreCase))
                return (parent.Current.Name ?? "").Contains("image", System.StringComparison.OrdinalIgnoreCase)
                    || parent.FindFirst(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.ControlTypeProperty,
                        ControlType.Image)) != null;
        }
        return false;
    }

    // Focuses the first focusable edit box whose name mentions a prompt or a message.
    static void FocusMessageBox(System.IntPtr window) {
        try {
            foreach (AutomationElement e in AutomationElement.FromHandle(window)
                    .FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty,
                    ControlType.Edit))) {
                string name = e.Current.Name ?? "";
                if ((name.Contains("prompt", System.StringComparison.OrdinalIgnoreCase) ||
                     name.Contains("message", System.StringComparison.OrdinalIgnoreCase))
                    && e.Current.IsKeyboardFocusable) {
                    e.SetFocus();
                    return;
                }
            }
        } catch (System.Exception ex) when (ex is ElementNotAvailableException or System.InvalidOperationException
            or COMException or System.ArgumentException) { }
    }
}
