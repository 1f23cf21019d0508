using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using TormeTec.App.Canvas;
using TormeTec.App.Native;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using SkiaSharp;
using static TormeTec.App.Native.Win32;

namespace TormeTec.App.Capture;

/// <summary>
/// "Send to Claude" after a picture is copied: bring the target to the front, paste the picture into its text box
/// (<b>Alt+V</b> in a terminal, Ctrl+V elsewhere), wait for the send button where there is one, and press Enter.
/// Words the person already had in the box are left alone: the picture then goes in beside them and nothing is sent.
/// </summary>
internal static partial class ClaudeSend
{
    /// <summary>The longest edge of a picture put on the clipboard for a send that is not into a chat; a larger shot is reduced to it.</summary>
    public const int AiLongestEdge = 1568;

    /// <summary>The whole of the setting: the send is made, or it is not. What it sends to is <see cref="Terminal"/>, on its own line.</summary>
    public static event Action? Changed;
    public static bool ImmediateSubmit
    {
        get => Prefs.ImmediateSubmit;
        set
        {
            // Setting the same value again neither logs nor raises Changed.
            if (value == Prefs.ImmediateSubmit) return;
            Prefs.ImmediateSubmit = value;
            AppLog.Write($"capture: immediate submit {(value ? "on" : "off")}");
            Changed?.Invoke();
        }
    }

    /// <summary>The installed Claude Code, or null.</summary>
    public static string? ClaudeExe => KnownApps.Installed().FirstOrDefault(f => IsClaude(f.Exe))?.Exe;

    /// <summary>Whether a program is Claude Code.</summary>
    public static bool IsClaude(string? exe)
        => exe != null && Path.GetFileNameWithoutExtension(exe).Equals("claude", StringComparison.OrdinalIgnoreCase);

    /// <summary>The full path, or null for Claude itself. Its own line in the settings, because there it is the whole of the choice.</summary>
    public static string? Terminal
    {
        // An empty stored value means Claude itself, which reads as null.
        get => Prefs.ClaudeTarget is { Length: > 0 } t ? t : null;
        set
        {
            // null is stored as "", so the getter turns it back into null.
            Prefs.ClaudeTarget = value ?? "";
            AppLog.Write($"claude: sends to {Title(value)}");
            Changed?.Invoke();
        }
    }

    /// <summary>What the settings calls a program, passed through from core where a test can reach it.</summary>
    public static string Title(string? terminal)
        => ClaudeSendRules.Title(terminal is null ? null : Paste.NameOfApp(terminal));
    public static string TargetTitle => Title(Terminal);

    /// <summary>What a send to Claude can be pointed at: Claude itself, then the terminals that are installed or running.</summary>
    public static List<string?> Targets()
    {
        // The null first entry stands for Claude itself.
        var all = new List<string?> { null };
        // The list is what is installed or running and is a terminal. The choice itself goes at the end whatever it is,
        // because the setting has to be able to show what it is set to even when that program is closed.
        var running = KnownApps.Installed().Select(f => f.Exe)
            .Concat(Paste.ExtraApps).Concat(Paste.RunningApps(8)).Where(Paste.IsTerminal).Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        all.AddRange(running);
        var chosen = Terminal;
        // The chosen program is added even when it is closed or uninstalled, so the setting can
        // still show it.
        if (chosen != null && !all.Contains(chosen, StringComparer.OrdinalIgnoreCase)) all.Add(chosen);
        return all;
    }

    /// <summary>Whether a program submits on its own once given the picture, with the default read rather than stored.</summary>
    public static bool SubmitsAfterPaste(string? exe)
        => TormeTec.Core.SubmitAfterPaste.IsOn(Prefs.SubmitAfterPaste, exe, IsClaude(exe));
    /// <summary>Sets whether a program submits once given the picture.</summary>
    public static void SetSubmitsAfterPaste(string? exe, bool on)
    {
        Prefs.SubmitAfterPaste = TormeTec.Core.SubmitAfterPaste.With(Prefs.SubmitAfterPaste, exe, on);
        AppLog.Write($"send: submit after paste {(on ? "on" : "off")} for {TormeTec.Core.SendTo.NameOf(exe)}");
    }

    /// <summary>What an immediate submit sends to, read the moment the shot is taken: the chosen app, or the program of the
    /// window that was in front. Empty for Claude itself.</summary>
    public static string? ImmediateTarget(IntPtr previous)
    {
        var how = Paste.Choice;
        // A stored app path that no longer exists is tried at the place KnownApps reports it moved
        // to; if neither exists, the source is null.
        string? source = how.How == SendTo.Kind.App && how.App is { } text
            ? File.Exists(text) ? text
            : KnownApps.Moved(text) is { } moved && File.Exists(moved) ? moved : null
            : null;
        var running = how.How == SendTo.Kind.PreviousApp && previous != IntPtr.Zero && Win32.IsWindow(previous)
            ? Paste.ExeOf(previous) : null;
        // The installed list is read only when it can matter, i.e. for the previous app.
        var installed = how.How == SendTo.Kind.PreviousApp ? KnownApps.Installed() : [];
        var target = ImmediateSubmitRules.Target(how, source, running,
            e => installed.Any(k => string.Equals(k.Exe, e, StringComparison.OrdinalIgnoreCase)));
        // Both "no target" and a Claude path collapse to "", which callers read as Claude itself.
        return target is not null && !IsClaude(target) ? target : "";
    }
    /// <summary>The name a shot is sent to, with a terminal read for what it is: the blue card cannot be about Claude when it is about Edge.</summary>
    public static string DisplayName(string to)
        => ImmediateSubmitRules.Name(to.Length == 0 || IsClaude(to), Paste.IsTerminal(to),
            to.Length == 0 ? "Claude" : Paste.NameOfApp(to), AICoders.ToolName(Prefs.OnboardingCoder));

    /// <summary>The line shown for an immediate submit, worded for a chat or for a paste.</summary>
    public static string ImmediateCaption(string to)
        => ImmediateSubmitRules.Caption(DisplayName(to), ImmediateSubmitRules.IsChat(to));
    /// <summary>The line under the open, read fresh: the same target the send will settle on, with the place the person is in now.</summary>
    public static string ImmediateCaption()
        => ImmediateCaption(ImmediateTarget(Paste.FrontAppWindow()));
    /// <summary>Whether a send card is on the screen, for the hot key that otherwise would queue a second shot behind it.</summary>
    public static bool CardUp => ImmediateSubmitCard.Showing is not null || SignInNudge.Showing is not null;

    /// <summary>The clipboard's contents as a data object, and how many formats it has.</summary>
    public sealed record Saved(System.Windows.DataObject Data, int Formats);

    /// <summary>Reads the clipboard into a standalone data object, so that changing the clipboard later cannot disturb it.
    /// Null when the clipboard cannot be read.</summary>
    public static Saved? SaveClipboard()
    {
        try
        {
            var kept = new System.Windows.DataObject();
            var formats = 0;
            var source = System.Windows.Clipboard.GetDataObject();
            if (source is not null)
                foreach (var format in source.GetFormats(autoConvert: false))
                {
                    try
                    {
                        var data = source.GetData(format, autoConvert: false);
                        // Only formats that gave data are counted. A count of 0 makes Restore
                        // clear the clipboard rather than set an empty object.
                        if (data is not null) { kept.SetData(format, data, autoConvert: false); formats++; }
                    }
                    catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or OutOfMemoryException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.ExternalException)
                    {
                        // a format that cannot be read is left out
                    }
                }
            return new Saved(kept, formats);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            AppLog.Write($"claude: the clipboard could not be read to keep ({ex.GetType().Name})");
            return null;
        }
    }
    private static void Restore(Saved saved)
    {
        try
        {
            if (saved.Formats == 0) System.Windows.Clipboard.Clear();
            else System.Windows.Clipboard.SetDataObject(saved.Data, copy: true);
            AppLog.Write($"claude: put the clipboard back ({saved.Formats} format{(saved.Formats == 1 ? "" : "s")})");
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            AppLog.Write($"claude: the clipboard could not be put back ({ex.GetType().Name})");
        }
    }

    public static DateTime Clock = DateTime.UtcNow;
    private static string Since => $"+{(int)(DateTime.UtcNow - Clock).TotalMilliseconds} ms";
    /// <summary>Copies the shot as PNG and as a bitmap. When the target is not a chat, a picture whose longest edge is over
    /// <see cref="AiLongestEdge"/> is reduced to it first.
    /// Returns false when the clipboard could not be given the picture.</summary>
    public static bool CopyForSending(SKBitmap bitmap, string to)
    {
        var longest = Math.Max(bitmap.Width, bitmap.Height);
        // the reduced copy is disposed after the copy
        SKBitmap? resized = null;
        if (!ImmediateSubmitRules.IsChat(to) && longest > AiLongestEdge)
        {
            // For a 3000x2000 shot the scale is 1568/3000 ≈ 0.523, giving 1568x1045. Math.Max
            // keeps a very thin shot at least 1 px wide or high, e.g. 4000x1 gives 1568x1 rather
            // than 0.
            var scale = (double)AiLongestEdge / longest;
            resized = bitmap.Resize(
                new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * scale)), Math.Max(1, (int)Math.Round(bitmap.Height * scale))),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        var picture = resized ?? bitmap;
        // The clipboard has one owner at a time: another app holding it for a moment is not the copy failing,
        // so it is tried a few times, 30 ms apart.
        var copied = false;
        // Each failed try sleeps 30 ms, including the last one, so six failures block this thread
        // for about 180 ms.
        for (var i = 0; i < 6 && !copied; i++)
        {
            try
            {
                Exporter.Copy(picture);
                copied = true;
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException)
            {
                AppLog.Write($"claude: clipboard busy ({ex.Message}), try {i + 1}");
                System.Threading.Thread.Sleep(30);
            }
        }
        AppLog.Write(copied
            ? $"claude: picture {picture.Width}x{picture.Height} (shot {bitmap.Width}x{bitmap.Height}) on the clipboard as PNG and bitmap, {Since}"
            : "claude: stopped, could not put the picture on the clipboard");
        // Only the reduced copy is disposed; the bitmap passed in belongs to the caller and is
        // left alone.
        resized?.Dispose();
        return copied;
    }

    /// <summary>True while this is already sending: a second call then is dropped and logged.</summary>
    public static bool Busy { get; private set; }
    /// <summary>What the last send ended with: "sent", "beside a draft", "pasted, box not seen", "not installed", or why it stopped.</summary>
    internal static string? LastOutcome { get; private set; }

    /// <summary>Brings the target to the front, pastes the picture into its text box and, where the box was empty, sends it.
    /// Returns true when the picture was pasted.</summary>
    /// <param name="saved">The clipboard the caller found, to be put back once the shot is pasted.</param>
    public static async Task<bool> Send(Saved? saved, string? to = null)
    {
        // null is the chosen target; empty or a Claude path is Claude itself, which has to be found rather than named.
        var app = to is null ? Terminal : to.Length == 0 || IsClaude(to) ? null : to;
        // For Claude itself, a Claude path passed in is used when it exists; otherwise the
        // installed Claude Code is looked up. It stays null when none is found, and the check
        // below then reports it as not installed.
        var exe = app ?? (to is { Length: > 0 } named && IsClaude(named) && File.Exists(named) ? named : ClaudeExe);
        // The way is read from app: no app means Claude itself, and anything else is either a
        // terminal or a plain app text box.
        var kind = app is null ? Way.Claude : Paste.IsTerminal(app) ? Way.Terminal : Way.App;
        // With no target passed, the name is the setting's title; with one, it is the display
        // name, which reads "" as Claude.
        var name = to is null ? Title(app) : DisplayName(app ?? "");

        if (Busy)
        {
            AppLog.Write("claude: already sending, dropped");
            return false;
        }

        if (exe is null || !File.Exists(exe))
        {
            LastOutcome = "not installed";
            App.Toast(ClaudeSendRules.NotInstalled(app is null ? null : Paste.NameOfApp(app)), 2.5); return false;
        }
        // Busy is set before the first await, so a call that arrives while Run is awaiting sees it
        // and is dropped. The not-installed exit returns before this line and never sets it.
        Busy = true;

        // The caller may set Clock at the moment of the shot. A Clock more than 10 s old is from
        // an earlier shot, so it is reset here and the logged "+ms" times stay meaningful.
        if ((DateTime.UtcNow - Clock).TotalSeconds > 10) Clock = DateTime.UtcNow;
        AppLog.Write($"claude: sending to {SendTo.NameOf(exe)}" + (kind == Way.App ? " (an app's text box)" : ""));
        bool sent;
        try
        {
            sent = await Run(exe, kind, name);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The person is told what to do about it, not which of the ways the work can fail this is.
            sent = Stop(ClaudeSendRules.NotInFront(name), $"failed ({ex.GetType().Name}: {ex.Message})");
        }
        finally { Busy = false; }

        // The clipboard goes back once the pasted picture has had time to be taken, unless something else was copied since.
        if (sent && saved is not null)
        {
            // Busy is already false here, so a new send can start during the 1.5 s wait before the
            // clipboard is put back.
            var changed = Win32.GetClipboardSequenceNumber();
            await Task.Delay(1500);
            // The sequence number is read just after the paste and compared after 1.5 s. The saved
            // clipboard goes back only if the rules see no other copy in between, so whatever the
            // person copied meanwhile is kept.
            if (ClaudeSendRules.Restore(changed, Win32.GetClipboardSequenceNumber())) Restore(saved);
            else AppLog.Write("claude: something else was copied since, the clipboard stays as it is");
        }
        return sent;
    }

    private static bool Front(IntPtr window)
        // the top-level window of whatever is in front
        => GetAncestor(GetForegroundWindow(), GA_ROOT) == window;

    // ---- the target: pasting -------------------------------------------------

    /// <summary>Pastes into <paramref name="exe"/>'s window; <paramref name="kind"/> decides the shortcut and how the text box is found.</summary>
    private static async Task<bool> Run(string exe, Way kind, string name)
    {
        var terminal = kind == Way.Terminal;
        var claude = kind == Way.Claude;
        // a terminal running Claude Code takes a picture on Alt+V; any other text box pastes on Ctrl+V
        var keys = terminal ? "Alt+V" : "Ctrl+V";
        var window = Paste.WindowOf(exe);
        // True when there was no window and the target had to be started first: it then gets longer to come to the front.
        var slow = false;
        if (window == 0) { window = await Paste.Open(exe, name); slow = true; }  // no window there: start it and wait for its first
        if (window == 0)
        {
            var note = ClaudeSendRules.NoWindow(name);
            return Stop(note, $"{name} has no window (looked for {exe}{(slow ? ", opened it and waited 10 s" : "")})");
        }

        // The pid is used both for the elevation check and to match UI Automation elements to the
        // target.
        GetWindowThreadProcessId(window, out var pid);
        // The title is read once here and used to reject elements that merely carry the window's
        // name.
        var title = WindowText(window);
        AppLog.Write($"claude: window of {ImagePath(pid) ?? "?"}{(IsIconic(window) ? ", minimized" : "")}{(slow ? ", just opened" : "")}, {Since}");
        // Windows drops keys sent to a process running with higher privileges than the sender.
        if (IsElevated(pid) == true && IsElevated((uint)Environment.ProcessId) != true)
            return Stop(ClaudeSendRules.Elevated(name), "the target runs as administrator and TormeTec does not: Windows would drop the keys");

        BringForward(window);
        var tries = 0;
        while (true)
        {
            var front = Front(window);
            // The hot key's own modifiers may still be down. Pasting while Ctrl or Shift is held
            // would turn Alt+V or Ctrl+V into a different chord, so the wait also covers key
            // release.
            if (front && !ModifiersHeld()) break;
            // At 20 ms a turn, 600 tries is about 12 s for a window that was just started and 200
            // is about 4 s otherwise, not counting the time each check takes.
            if (tries >= (slow ? 600 : 200))
            {
                var note = front ? ClaudeSendRules.KeysHeld(name, keys) : ClaudeSendRules.NotInFront(name);
                return Stop(note, front ? "keys still held" : $"the target did not come to the front (in front: {Paste.ExeOf(Win32.GetForegroundWindow()) ?? "nothing"})");
            }
            // Every 25th turn (about every 500 ms) the target is asked to come forward again, in
            // case the first request was refused.
            if (!front && tries % 25 == 24) BringForward(window);
            await Task.Delay(20); tries++;
        }
        AppLog.Write($"claude: in front, {Since}");
        if (slow) await Task.Delay(1000); // a new window takes a moment to give the keyboard to its text box
        // The viewer is closed only for Claude itself, after the window is in front and before the
        // prompt box is looked for.
        if (claude) await ViewerCloser.CloseViewer(window, exe);

        AutomationElement? box = null;
        string focused;
        var blind = false; // no prompt box seen: pasted into regardless
        // The focus is given 2.5 s to settle on a text box before the search gives up, or before
        // Claude is pasted into blind.
        var looking = Stopwatch.StartNew();
        tries = 0;
        while (true)
        {
            if (!Front(window)) return Stop(ClaudeSendRules.LostFront(name), "lost the front before the paste");
            // read off this thread: a hung target can hold UI Automation calls for seconds
            (box, focused) = await Ask(() => FocusedBox(window, (int)pid, !claude, title), (null, "no answer"));
            // Each Ask takes up to 1.5 s, so against a hung target the loop can run well past 2.5
            // s.
            if (box is not null) break;
            // Claude is asked to put the caret in its prompt box, at the start of the wait and once more part way through.
            if (claude && (tries == 0 || tries == 25) && await Ask(() => FocusPromptBox(window, title), false))
            { AppLog.Write($"claude: put the caret in the prompt box, {Since}"); await Task.Delay(30); }
            else if (looking.ElapsedMilliseconds < 2500) await Task.Delay(20); // the focus settles a moment after the window comes up
            else
            {
                // Only Claude is pasted into without a box seen. Any other target stops here, so
                // keys never go into an unknown control.
                if (!claude) return Stop(ClaudeSendRules.NoTextArea(Paste.NameOfApp(exe), keys), $"no text area with the caret (focused: {focused})");

                // Claude may not put its prompt box on the UI Automation tree: it is pasted into regardless.
                AppLog.Write($"claude: no prompt box seen (focused: {focused}), pasting anyway, {Since}");
                // With blind set, box stays null, so the focus check before Enter is skipped.
                blind = true;
                break;
            }
            tries++;
        }

        var sendButton = claude ? await Ask(() => FindSendButton(window), null) : null; // only Claude has a Send button to watch
        AppLog.Write($"claude: {(box is null ? "no box" : $"box {Describe(box)}")}, Send button {(sendButton is null ? "not found" : "found")}, {Since}");

        if (!Front(window)) return Stop(ClaudeSendRules.LostFront(name), "lost the front before the paste");
        // Send already enabled before the paste means the box already holds the person's own words.
        var wasReady = sendButton is not null && await Ask(() => Enabled(sendButton), false);
        // true picks Alt+V, matching the keys named in the log and toasts.
        Paste.Press(terminal);
        AppLog.Write($"claude: pasted with {keys}{(wasReady ? " (the box already had something in it)" : "")}{(sendButton is null & claude ? ", no Send button found" : "")}, {Since}");

        // Pasted without a box seen: not sent unless the Send button can show the picture arrived.
        if (blind && (sendButton is null || wasReady))
        {
            // A blind paste returns true without Enter: nothing showed the picture arrived, and
            // any words already in the box must not be sent.
            LastOutcome = "pasted, box not seen";
            App.Toast(ClaudeSendRules.PastedNoBox(name), 4); return true;
        }
        if (wasReady) // the person's own words are never sent on their behalf
        {
            AppLog.Write("claude: the box had words of the person's own, so the picture was pasted beside them and not sent");
            LastOutcome = "beside a draft";
            App.Toast(ClaudeSendRules.BesideDraft(name), 3); return true;
        }

        // Send comes on once the picture has been taken in; Enter before that would send without it.
        if (!terminal && sendButton is not null)
        {
            // This loop has no bound of its own. It ends only when AfterPaste returns Submit or
            // GiveUp, which takes the wait count so it can give up. Each turn takes at least 20
            // ms, plus up to 1.5 s per Ask.
            for (var wait = 0; ; wait++)
            {
                var c = ClaudeSendRules.AfterPaste(await Ask(() => Enabled(sendButton), false), wasReady, wait);
                if (c == ClaudeSendRules.Attach.Submit) { AppLog.Write($"claude: attached, Send on, {Since}"); await Task.Delay(30); break; } // settled before Enter
                if (c == ClaudeSendRules.Attach.GiveUp) return Stop("Pasted into Claude. Press Enter to send it.", "Send never came on");
                await Task.Delay(20);
            }
        }
        else await Task.Delay(terminal ? 250 : 500); // the target's caret settles between the paste and the Enter
        tries = 0;
        while (true)
        {
            if (!Front(window)) return Stop(ClaudeSendRules.LostFrontBeforeEnter(name), "lost the front before Enter");
            // the caret may have left the box since the paste
            if (box is not null && !await Ask(() => StillIn(box, window, (int)pid, anyText: !claude, title), false))
                return Stop(ClaudeSendRules.CaretLeft(name), "focus moved before Enter");
            // The modifier check comes after the front and focus checks, so each 30 ms turn
            // re-confirms the target before Enter is pressed.
            if (!ModifiersHeld()) break; // a modifier still down would turn the Enter below into another shortcut
            // 160 turns of 30 ms is about 4.8 s.
            if (tries >= 160) // about five seconds
                return Stop(ClaudeSendRules.PastedKeysHeld(name), "keys still held before Enter");
            await Task.Delay(30); tries++;
        }

        PressEnter();
        AppLog.Write($"claude: pressed Enter, {Since} after the shot");
        LastOutcome = "sent";
        App.Toast(ClaudeSendRules.Sent(name), 1.2);
        return true;
    }

    /// <summary>The exit of a send that got no further: toast, log, and <c>false</c> for the caller to return at once.</summary>
    private static bool Stop(string toast, string log)
    {
        // The log text becomes LastOutcome, so a stopped send reports why it stopped.
        LastOutcome = log;
        AppLog.Write($"claude: stopped, {log}"); App.Toast(toast, 3.0); return false;
    }

    // ---- the target: pressing the enter key ---------------------------------

    private static void PressEnter()
    {
        // The test hook replaces the real key press, and nothing is sent to Windows.
        if (Paste.PressedForTest is { } pressed) { pressed("Enter"); return; }
        var keys = new[] { Win32.Key(Win32.VK_RETURN, up: false), Win32.Key(Win32.VK_RETURN, up: true) };
        var sent = Win32.SendInput((uint)keys.Length, keys, Marshal.SizeOf<Win32.INPUT>());
        // SendInput returns how many events it inserted; fewer than two means Windows blocked part
        // of the input.
        if (sent != keys.Length) AppLog.Write($"claude: SendInput sent fewer keys (error {Marshal.GetLastWin32Error()})");
    }

    // ---- UI Automation ---------------------------------------------------------

    /// <summary>Runs UI Automation work off this thread and answers with its result, or with <paramref name="fallback"/> when it
    /// fails or takes longer than 1.5 s.</summary>
    private static async Task<T> Ask<T>(Func<T> work, T fallback)
    {
        var job = Task.Run(() =>
        {
            try { return work(); }
            catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or COMException or ArgumentException)
            {
                return fallback;
            }
        });
        // The timed-out job is not cancelled; it keeps running in the background and its result is
        // thrown away. An exception type not caught inside the job surfaces from job.Result as an
        // AggregateException and reaches the catch in Send.
        return await Task.WhenAny(job, Task.Delay(1500)) == job ? job.Result : fallback;
    }
    /// <summary>
    /// "ControlType.Edit" becomes "Edit"; an element with no control type gives "".
    /// </summary>
    private static string Kind(AutomationElement e) => (e.Current.ControlType?.ProgrammaticName ?? "").Replace("ControlType.", "");
    private static string Describe(AutomationElement? e) => e is null ? "nothing" : $"{Kind(e)} “{e.Current.Name}”";
    private static bool HasText(AutomationElement e) => e.TryGetCurrentPattern(TextPattern.Pattern, out _);

    /// <summary>Whether an element is Claude's prompt box: one the rules accept, and not merely named after the window.</summary>
    private static bool IsPromptBox(AutomationElement e, string title)
        => ClaudeSendRules.IsPromptBox(Kind(e), e.Current.Name) && e.Current.Name != title;

    private static bool InWindow(AutomationElement e, IntPtr window, int pid)
    {
        if (e.Current.ProcessId == pid) return true;
        var walker = TreeWalker.ControlViewWalker;
        var root = AutomationElement.FromHandle(window);
        var node = walker.GetParent(e); // an element of another process can still sit inside the window: walk up to it
        var up = 0;
        // At most 40 ancestors are walked, so a deep or cyclic tree cannot hold the check for
        // long.
        while (node is not null && up++ < 40) { if (Automation.Compare(node, root)) return true; node = walker.GetParent(node); }
        return false;
    }

    private static (AutomationElement? box, string focused) FocusedBox(IntPtr window, int pid, bool anyText, string title)
    {
        var focus = AutomationElement.FocusedElement;
        if (focus is null || !InWindow(focus, window, pid)) return (null, $"{Describe(focus)} (not in the target)");

        if (anyText) // an app's text box: any text input will do
            return (ClaudeSendRules.IsTextInput(Kind(focus), HasText(focus)) ? focus : null, Describe(focus));

        // Claude: the focus may sit a few levels inside the prompt box, so its parents are looked at too.
        var node = focus;
        // The focused element and up to four of its ancestors are checked, five elements in all.
        for (var up = 0; node is not null && up < 5; up++)
        {
            if (IsPromptBox(node, title)) return (node, Describe(focus));
            node = TreeWalker.ControlViewWalker.GetParent(node);
        }
        return (null, Describe(focus));
    }

    /// <summary>Gives the keyboard focus to Claude's prompt box, when an edit or document element on the window is one.</summary>
    private static bool FocusPromptBox(IntPtr window, string title)
    {
        // Searching all descendants can be slow on a large window; callers run this through Ask.
        foreach (AutomationElement node in AutomationElement.FromHandle(window).FindAll(TreeScope.Descendants,
            new OrCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document))))
        {
            if (IsPromptBox(node, title) && node.Current.IsKeyboardFocusable) { node.SetFocus(); return true; }
        }
        return false;
    }

    /// <summary>Claude's Send message button.</summary>
    private static AutomationElement? FindSendButton(IntPtr window)
    {
        // first by its name, then any button the rules take for it
        var root = AutomationElement.FromHandle(window);
        var named = root.FindFirst(TreeScope.Descendants, new AndCondition(
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
            new PropertyCondition(AutomationElement.NameProperty, "Send message", PropertyConditionFlags.IgnoreCase)));
        if (named is not null) return named;
        var all = root.FindAll(TreeScope.Descendants,
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
        foreach (AutomationElement b in all)
        {
            // The fallback search takes the first button the rules accept, in tree order.
            if (ClaudeSendRules.IsSendButton("Button", b.Current.Name)) return b;
        }
        return null;
    }

    private static bool Enabled(AutomationElement e) => e.Current.IsEnabled;

    /// <summary>Whether the focus is still in the box the paste went into.</summary>
    private static bool StillIn(AutomationElement? box, IntPtr window, int pid, bool anyText, string title)
    {
        var focused = FocusedBox(window, pid, anyText, title).box;
        // The box must be the very element found before the paste; another text box in the same
        // window does not count.
        return focused is not null && Automation.Compare(focused, box);
    }

    private enum Way
    {
        Claude,
        Terminal,
        App,
    }
}
