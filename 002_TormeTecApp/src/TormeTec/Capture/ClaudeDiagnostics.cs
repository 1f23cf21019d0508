/*
 * Builds a plain-text report of how TormeTec sees the Claude app and sends it as a feedback
 * report. Collect gathers lines in a fixed order: the app's own state and shortcuts, the monitors,
 * the Claude executable lookup, its install folders, running processes, its window, the foreground
 * app, and finally a UI Automation probe of the prompt box and Send button. Each step runs through
 * Step, so a step that throws adds one "failed" line and the later steps still run. The steps
 * share the exe and w locals: the window step needs exe from the lookup, and the automation probe
 * runs only when a window was found.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using TormeTec.App.Canvas;
using TormeTec.App.Native;
using TormeTec.Core;

namespace TormeTec.App.Capture;

/// <summary>
/// Answers "is Claude demanding admin or does TormeTec just not see it?" by sending
/// what TormeTec can see of the Claude app right now - how it was found, whether it
/// is elevated, its window, and the prompt box UI Automation can or cannot reach.
/// A report, not a screenshot.
/// </summary>
internal static class ClaudeDiagnostics
{
    public const string ItemTitle = "Send Diagnostics for Send to Claude";
    public const string ItemTip =
        "Sends a short technical report on how TormeTec sees the Claude app on this PC, to fix Send to Claude and Immediate submit.";

    /// <summary>
    /// Collects before building the report, joins the lines with newlines into a single
    /// "diagnostics" state entry, and logs only how many lines went, not their text.
    /// </summary>
    public static void SendNow()
    {
        var r = Reports.Make(ReportKind.Feedback, "Send to Claude diagnostics");
        r.Comment = "Send to Claude diagnostics";
        var diagnostics = Collect();
        r.State["diagnostics"] = string.Join("\n", diagnostics);
        Reports.Send(r);
        AppLog.Write($"claude: diagnostics sent ({diagnostics.Count} lines)");
        App.Toast("Sent. Thank you: this shows us why Send to Claude didn't work here.", 3);
    }

    /// <summary>Everything worth knowing about Claude from here, line by line.</summary>
    public static List<string> Collect()
    {
        var lines = new List<string>();
        // TormeTec's own process id, so the first line can say whether TormeTec itself runs
        // elevated; a null answer from IsElevated is shown as "unknown".
        uint me = (uint)Environment.ProcessId;
        lines.Add($"TormeTec {Telemetry.AppVersion} ({RuntimeInformation.ProcessArchitecture}) on {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), elevated {Win32.IsElevated(me)?.ToString() ?? "unknown"}");
        lines.Add($"Immediate submit {(ClaudeSend.ImmediateSubmit ? "on" : "off")}; Send to Claude goes to {ClaudeSend.TargetTitle}; its shortcut {HotKeys.Keys(HotKeys.Action.AreaToClaude)?.ToString() ?? "none"}; capture shortcut {HotKeys.Keys(HotKeys.Action.AreaToCanvas)?.ToString() ?? "none"}");
        lines.Add("last send: " + (ClaudeSend.LastOutcome ?? "none since launch") + (ClaudeSend.Busy ? ", one under way" : ""));

        Step("monitors", () =>
        {
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                lines.Add($"monitor {screen.DeviceName}{(screen.Primary ? " (main)" : "")}: {screen.Bounds.Width}x{screen.Bounds.Height} at {screen.Bounds.X},{screen.Bounds.Y}");
        });
        // Filled by the lookup step and read by the processes and window steps; if the lookup
        // throws it stays null, so "same app" reads False and the window step reports none found.
        string? exe = null;
        Step("Claude lookup", () =>
        {
            exe = ClaudeSend.ClaudeExe;
            lines.Add($"Claude app: {exe ?? "not found"}{(exe is null ? "" : File.Exists(exe) ? " (exists)" : " (MISSING)")}; Store id {KnownApps.AumidOf(exe) ?? "none"}");
            foreach (var f in KnownApps.Installed().Where(f => ClaudeSend.IsClaude(f.Exe)))
                lines.Add("  known: " + f.Exe + " " + (f.Aumid is { } s ? "(Store " + s + ")" : "(classic)"));
        });
        Step("classic folder", () =>
        {
            // What is actually installed, so a changed folder layout shows up here
            // rather than as a feature that quietly stopped finding the app.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Only folders that exist add a line, each listing at most 12 entry names.
            foreach (var dir in new[] { Path.Combine(local, "AnthropicClaude"), Path.Combine(local, "Programs", "Claude") })
                if (Directory.Exists(dir))
                    lines.Add("  folder " + dir + ": " + string.Join(", ", Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Take(12)));
        });
        Step("processes", () =>
        {
            // The count covers every matching process, while the per-process detail lines stop at
            // the first 12.
            var procs = Process.GetProcessesByName("claude");
            lines.Add($"claude processes: {procs.Length}");
            foreach (var p in procs.Take(12))
            {
                string? path = Win32.ImagePath((uint)p.Id);
                lines.Add($"  pid {p.Id}: {path ?? "(path unreadable)"}, elevated {Win32.IsElevated((uint)p.Id)?.ToString() ?? "unknown"}, main window {(p.MainWindowHandle != IntPtr.Zero ? "yes" : "no")}, same app {exe != null && Paste.SameApp(path, exe)}");
                p.Dispose();
            }
        });
        // Stays zero when the window step finds nothing or fails, and that zero skips the
        // automation probe below.
        IntPtr w = IntPtr.Zero;
        Step("window", () =>
        {
            w = exe is null ? IntPtr.Zero : Paste.WindowOf(exe);
            if (w == IntPtr.Zero) { lines.Add("Claude window: none found (closed to the tray, or not running)"); return; }
            Win32.GetWindowRect(w, out var rc);
            // A nonzero cloaked value means DWM is keeping the window from being shown even though
            // it exists.
            Win32.DwmGetWindowAttribute(w, Win32.DWMWA_CLOAKED, out int cloaked, 4);
            lines.Add($"Claude window: class {Win32.ClassName(w)}, title {Win32.WindowText(w).Length} chars, {(Win32.IsIconic(w) ? "minimized" : "showing")}, cloaked {cloaked}, at {rc.Left},{rc.Top} {rc.Width}x{rc.Height}");
        });
        Step("front", () => lines.Add("in front now: " + (Paste.ExeOf(Win32.GetForegroundWindow()) ?? "nothing")));
        if (w != IntPtr.Zero)
        {
            // Automation crosses the process boundary, so it gets its own time box: a
            // hung Claude must not be able to stall the report itself.
            var task = Task.Run(() =>
            {
                // The probe writes to its own list, which is copied into lines only when the task
                // finishes within the time box, so a late task never touches the returned list.
                var part = new List<string>();
                var root = System.Windows.Automation.AutomationElement.FromHandle(w);
                var edits = root.FindAll(System.Windows.Automation.TreeScope.Descendants,
                    new System.Windows.Automation.OrCondition(
                        new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Edit),
                        new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Document)));
                part.Add($"UI Automation: {edits.Count} edit/document elements");
                // At most eight elements are listed; the control type name loses its
                // "ControlType." prefix, so "ControlType.Edit" becomes "Edit", the same form
                // IsPromptBox is given.
                foreach (var e in edits.Cast<System.Windows.Automation.AutomationElement>().Take(8))
                    part.Add($"  {e.Current.ControlType.ProgrammaticName.Replace("ControlType.", "")} “{e.Current.Name}” prompt box {TormeTec.Core.ClaudeSendRules.IsPromptBox(e.Current.ControlType.ProgrammaticName.Replace("ControlType.", ""), e.Current.Name)}");
                var buttons = root.FindAll(System.Windows.Automation.TreeScope.Descendants,
                    new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty, System.Windows.Automation.ControlType.Button));
                // The first button that IsSendButton accepts, or whose name is "Send message" in
                // any letter case, counts as the Send button.
                var send = buttons.Cast<System.Windows.Automation.AutomationElement>()
                    .FirstOrDefault(b => TormeTec.Core.ClaudeSendRules.IsSendButton("Button", b.Current.Name) || b.Current.Name.Equals("Send message", StringComparison.OrdinalIgnoreCase));
                part.Add($"UI Automation: {buttons.Count} buttons; Send button {(send is not null ? $"“{send.Current.Name}”, enabled {send.Current.IsEnabled}" : "not found")}");
                return part;
            });
            // After 5 s without an answer the report goes on without the probe's lines; an
            // exception inside the task surfaces as an AggregateException and is reported with its
            // inner exception's type and message.
            try { if (task.Wait(TimeSpan.FromSeconds(5))) lines.AddRange(task.Result); else lines.Add("UI Automation: no answer in 5 s"); }
            catch (AggregateException ae) { lines.Add($"UI Automation: failed ({ae.InnerException?.GetType().Name}: {ae.InnerException?.Message})"); }
        }
        return lines;

        // Runs one step and turns any exception into a "what: failed (Type: message)" line, so one
        // failing step never stops the rest of the report.
        void Step(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { lines.Add($"{what}: failed ({e.GetType().Name}: {e.Message})"); }
        }
    }
}
