using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using TormeTec.App.Native;

namespace TormeTec.App.Capture;

/// <summary>
/// What the capture does when a window is up above it.
///
/// Three checks run in turn: nothing up (the baseline), a WPF dialog shown with
/// ShowDialog(), and a MessageBox. In each, the shortcut is posted from a timer
/// running inside the modal window's own loop, the way a shortcut lands while
/// someone is reading an update notice. The capture must start, its selection
/// must take the mouse, Escape must give the front back, and the modal window
/// must then answer by its own button.
///
/// Every step is logged and written to a file of its own, and a watchdog on
/// another thread closes the check's windows when a step runs too long.
/// </summary>
internal static class ModalCaptureChecks
{
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowEnabled(nint hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string? cls, string title);
    [DllImport("user32.dll")] private static extern bool EnumThreadWindows(uint thread, EnumProc proc, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hWnd, System.Text.StringBuilder text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hWnd, System.Text.StringBuilder text, int max);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindowEx(nint parent, nint after, string? cls, string? title);
    [DllImport("user32.dll")] private static extern nint GetParent(nint hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

    private const int BM_CLICK = 0x00F5;
    private const int WM_COMMAND = 0x0111;
    private const int WM_CLOSE = 0x0010;
    private const int IDOK = 1;
    private const string DialogTitle = "TormeTec check: a dialog";
    private const string BoxTitle = "TormeTec check: a message";

    private delegate bool EnumProc(nint hWnd, nint data);

    /// <summary>How far the run had got: read when a step stops for good.</summary>
    private static volatile string step = "";
    /// <summary>
    /// Unlike step, this is never cleared, so the checks can still quote how far a run got after it
    /// ended.
    /// </summary>
    private static volatile string last = "";

    /// <summary>Where the steps are written down as they happen, from the first one on, so a run that
    /// stops still says how far it had got. Cleared before each run.</summary>
    private static string? stepsFile;

    /// <summary>When the run was last seen to move.</summary>
    private static long stepAt;

    /// <summary>The thread every check runs on.</summary>
    private static uint uiThread;

    /// <summary>
    /// Records a step: as the current one for the watchdog, in the log, and in
    /// the run's own steps file.
    /// </summary>
    private static void At(string name)
    {
        step = name;
        last = name;
        // stepAt is a 64-bit value written here and read on the timer thread, so it goes through
        // Interlocked on both sides.
        Interlocked.Exchange(ref stepAt, Environment.TickCount64);
        AppLog.Write("modal: " + name);
        Note(name);
    }

    private static void Note(string line)
    {
        try
        {
            // Each line is appended and the file closed straight away, so the file still holds
            // every step if FailFast ends the process.
            if (stepsFile != null) File.AppendAllText(stepsFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine);
        }
        catch (System.IO.IOException) { }
    }

    /// <summary>
    /// Runs every second on a timer thread. Twelve seconds into a step, the
    /// check's own windows and any visible dialog on the UI thread are closed by
    /// posting to them (a post cannot block behind the stuck thread). Sixty
    /// seconds into a step, the process ends.
    /// </summary>
    private static void Watch()
    {
        var s = step;
        // An empty step means no run is in progress: before the first At and after Run's finally,
        // the watchdog does nothing.
        if (s == "") return;
        var stuck = Environment.TickCount64 - Interlocked.Read(ref stepAt);
        // With the watchdog ticking every second, this 1.1 s window is met by about one tick per
        // stuck step, so the windows are closed once rather than on every later tick.
        if (stuck > 12000 && stuck < 13100)
        {
            AppLog.Write("modal: step \"" + s + "\" ran past 12 s: closing the check's windows");
            Note("step \"" + s + "\" ran past 12 s: closing the check's windows");
            foreach (var title in new[] { DialogTitle, BoxTitle })
            {
                var w = FindWindow(null, title);
                if (w != 0)
                {
                    // IDOK answers the dialog as its OK button would; WM_CLOSE follows in case
                    // that does nothing. Both are posted, so this thread never waits on the
                    // blocked one.
                    PostMessage(w, WM_COMMAND, IDOK, 0);
                    PostMessage(w, WM_CLOSE, 0, 0);
                }
            }
            // This also reaches a dialog whose title is neither of the check's own.
            EnumThreadWindows(uiThread, (h, _) =>
            {
                var cls = new System.Text.StringBuilder(64);
                GetClassName(h, cls, 64);
                if (cls.ToString() != "#32770" || !Native.Win32.IsWindowVisible(h)) return true;   // #32770: the dialog class (message boxes and .NET task dialogs alike)
                var title = new System.Text.StringBuilder(256);
                GetWindowText(h, title, 256);
                AppLog.Write($"modal: a dialog was up: \"{title}\"; closed");
                Note($"a dialog was up: \"{title}\"; closed");
                PostMessage(h, WM_COMMAND, IDOK, 0);
                PostMessage(h, WM_CLOSE, 0, 0);
                return true;
            }, 0);
        }

        // FailFast ends the process at once, with no finally blocks run and no further results
        // written.
        if (stuck > 60000)
        {
            AppLog.Write("modal: the UI thread stayed blocked in step \"" + s + "\" for 60 s: the self-check ends here");
            Note("the UI thread stayed blocked in step \"" + s + "\" for 60 s: the self-check ends here");
            Environment.FailFast("ModalCaptureChecks blocked in step: " + s);
        }
    }

    /// <summary>
    /// <paramref name="w"/>'s own parent chain reaches <paramref name="dialog"/>.
    /// </summary>
    private static bool IsOwnedBy(nint w, nint dialog)
    {
        // The window itself counts as the first step, and at most eight levels are walked, so a
        // cycle or a deep chain cannot loop forever.
        for (var i = 0; i < 8 && w != 0; i++, w = GetParent(w))
            if (w == dialog) return true;
        return false;
    }

    private static string Describe(nint w)
    {
        if (w == 0) return "nothing";
        var title = new System.Text.StringBuilder(128);
        GetWindowText(w, title, 128);
        var cls = new System.Text.StringBuilder(64);
        GetClassName(w, cls, 64);
        GetWindowThreadProcessId(w, out var pid);
        var name = "?";
        // The owning process may have gone, and then GetProcessById throws; the name stays "?".
        try { name = Process.GetProcessById((int)pid).ProcessName; } catch (ArgumentException) { }
        return $"0x{w.ToInt64():X} \"{title}\" {cls} {name}" + (pid == (uint)Environment.ProcessId ? " (ours)" : "");
    }

    /// <summary>
    /// A result is recorded and written the moment it exists.
    /// </summary>
    private static void Result(List<(string, bool)> results, string name, bool ok)
    {
        results.Add((name, ok));
        AppLog.Write("modal: " + (ok ? "ok" : "FAIL") + " " + name);
        Note((ok ? "ok" : "FAIL") + " " + name);
    }

    /// <summary>
    /// Presses the shortcut with <paramref name="dialog"/> up (<c>nint.Zero</c>:
    /// nothing, the baseline), then Escapes the capture. The shortcut arrives as
    /// a posted WM_HOTKEY. <paramref name="answer"/> is called once the whole check ran.
    /// </summary>
    private static void Drive(List<(string Name, bool Ok)> results, string label, HotKeys keys,
                              nint dialog, Action answer)
    {
        var tick = 0;
        nint before = 0;
        // The timer runs on whatever loop is pumping: the modal window's own loop, or the pushed
        // frame for the baseline.
        var timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += (_, _) =>
        {
            tick++;
            try
            {
                if (tick == 2)                                          // given a beat to settle
                {
                    before = Win32.GetForegroundWindow();
                    At(label + ": in front before the capture: " + Describe(before)
                       + (before == dialog || IsOwnedBy(before, dialog) ? " (the dialog)" : ""));
                    At(label + ": sending the shortcut");
                    // Posted rather than sent, so the shortcut is handled by the message loop that
                    // is running, as a real keypress would be. wParam carries the hotkey id 1.
                    PostMessage(keys.HandleForTest, HotKeys.WM_HOTKEY, 1, 0);
                }
                // The first tick (about 100 ms) only lets the window settle.
                if (tick < 2) return;

                // up to ~4 s for the selection to show
                var session = CaptureSession.Current;
                // 40 ticks of 100 ms give about 4 s; past that the checks run with no session and
                // record the failure.
                if (session == null && tick < 40) return;
                // Stopped first so the checks below run only once.
                timer.Stop();
                At(label + ": looking at the capture");

                Result(results, "with " + label + " up, the shortcut starts a capture",
                       session != null);
                var overlays = session?.OverlaysForTest.Select(o => new WindowInteropHelper(o).Handle).ToList()
                               ?? new List<nint>();
                Result(results, "with " + label + " up, the selection is not disabled by it (takes the mouse): "
                                + overlays.Count + " overlay(s)",
                       overlays.Count > 0 && overlays.All(IsWindowEnabled));
                if (dialog != 0)
                    Result(results, "with " + label + " up, it is one of the windows the capture can take",
                           session?.WindowsForTest.Any(w => w.Handle == dialog) == true);

                At(label + ": Escape");
                // Finishing with null stands in for Escape.
                session?.FinishForTest(null);
                if (dialog != 0)
                {
                    Result(results, label + " is still up after the capture", Win32.IsWindowVisible(dialog));
                    // The front comes back a beat after the capture closes: this waits
                    // up to half a second for it to return to where it was before.
                    var settle = 0;
                    var wait = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(50) };
                    wait.Tick += (_, _) =>
                    {
                        var after = Win32.GetForegroundWindow();
                        // At most 10 ticks of 50 ms, so about 500 ms; settle * 50 is the time
                        // logged, 0 ms when the front was already back.
                        if (after != before && ++settle < 10) return;
                        wait.Stop();
                        At($"{label}: in front after Escape ({settle * 50} ms): {Describe(after)}");
                        Result(results, $"{label}: the front is given back after Escape, for Enter (before: {Describe(before)}; after: {Describe(after)})",
                               after == before || (IsOwnedBy(after, dialog) && IsOwnedBy(before, dialog)));
                        At(label + ": answering");
                        answer();
                    };
                    wait.Start();
                    // The answer comes from the wait timer, so it must not run again below.
                    return;
                }
            }
            catch (Exception ex)
            {
                timer.Stop();
                Result(results, label + ": " + ex.GetType().Name + ": " + ex.Message, false);
                CaptureSession.Current?.FinishForTest(null);
            }
            // Reached for the baseline and after an exception, so answer runs exactly once on
            // every path.
            At(label + ": answering");
            answer();
        };
        timer.Start();
    }

    /// <summary>Nothing up: the baseline.</summary>
    private static void Plain(Action<string, Func<bool>> check, HotKeys keys)
    {
        At("nothing up");
        var results = new List<(string, bool)>();
        var frame = new DispatcherFrame();
        // With no modal window up, a pushed frame supplies the loop, and the answer ends it.
        Drive(results, "nothing", keys, 0, () => { frame.Continue = false; });
        // If answer never comes, the frame still ends after 10 s.
        var safety = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        safety.Tick += (_, _) => { safety.Stop(); frame.Continue = false; };
        safety.Start();
        Dispatcher.PushFrame(frame);
        safety.Stop();
        foreach (var (name, ok) in results) check(name, () => ok);
        // The baseline records two results, since the dialog-only checks are skipped.
        check("with nothing up, the check went round", () => results.Count >= 2);
    }

    private static void ShowDialog(Action<string, Func<bool>> check, HotKeys keys)
    {
        At("a dialog: showing it");
        var results = new List<(string, bool)>();
        var dialog = new Window
        {
            Title = DialogTitle,
            Width = 360, Height = 180, Left = 80, Top = 80,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ShowInTaskbar = false, Topmost = true,
            Content = new TextBlock { Text = "You’re up to date!", Margin = new Thickness(20) }
        };
        // Started on Loaded, so the handle exists and the timer runs inside ShowDialog's loop.
        dialog.Loaded += (_, _) => Drive(results, "a dialog (ShowDialog)", keys,
            new WindowInteropHelper(dialog).Handle,
            () => { if (dialog.IsVisible) dialog.DialogResult = true; });
        var safety = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        var dialogForced = false;
        // A close here leaves DialogResult unset, so ShowDialog returns false and the run counts
        // as failed.
        safety.Tick += (_, _) => { safety.Stop(); dialogForced = true; At("a dialog: closing it after 10 s"); if (dialog.IsVisible) dialog.Close(); };
        safety.Start();
        bool? answered;
        try { answered = dialog.ShowDialog(); }
        catch (Exception ex) { answered = null; Result(results, "a dialog (ShowDialog): " + ex.GetType().Name + ": " + ex.Message, false); }
        safety.Stop();
        At("a dialog: closed");
        foreach (var (name, ok) in results) check(name, () => ok);
        var last = ModalCaptureChecks.last;
        check("a dialog (ShowDialog) answers after the capture (got as far as: " + last + ")",
              () => answered == true && !dialogForced && results.Count >= 4);
    }

    /// <summary>
    /// A MessageBox owned by a plain window: the capture is started while it
    /// waits for an answer, and its OK button is the one clicked.
    /// </summary>
    private static void MessageBoxUp(Action<string, Func<bool>> check, HotKeys keys)
    {
        At("a MessageBox: showing it");
        var results = new List<(string, bool)>();
        var dialog = new Window { Title = "TormeTec check: owner", Width = 300, Height = 160, Left = 120, Top = 120, WindowStartupLocation = WindowStartupLocation.Manual, ShowInTaskbar = false };
        // The MessageBox needs an owner window that is already on screen.
        dialog.Show();
        // the capture is started once the MessageBox is on screen and its own loop is waiting for an answer
        var started = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
        var waited = 0;
        started.Tick += (_, _) =>
        {
            var box = FindWindow("#32770", BoxTitle);
            if (box == 0 && ++waited < 50) return;
            started.Stop();
            // Without the box there is nothing to answer it, so it is left for the safety timer,
            // and the run then counts as forced.
            if (box == 0) { Result(results, "a MessageBox: found on screen", false); return; }
            Drive(results, "a MessageBox", keys, box, () =>
            {
                // The first Button child of the box; with MessageBoxButton.OK it is the only one.
                var ok = FindWindowEx(box, 0, "Button", null);
                if (ok != 0) PostMessage(ok, BM_CLICK, 0, 0);
                else AppLog.Write("modal: the MessageBox has no button to click");
            });
        };
        started.Start();
        var safety = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        var forced = false;                                             // only a close forced by this timer counts against the check
        safety.Tick += (_, _) => { safety.Stop(); forced = true; At("a MessageBox: closing it after 10 s"); var b = FindWindow("#32770", BoxTitle); if (b != 0) { PostMessage(b, WM_COMMAND, IDOK, 0); PostMessage(b, WM_CLOSE, 0, 0); } };
        safety.Start();
        var answer = System.Windows.MessageBox.Show(dialog, "You’re up to date!", BoxTitle, MessageBoxButton.OK);
        started.Stop();
        safety.Stop();
        At("a MessageBox: closed");
        // The owner is closed only once the box has returned.
        dialog.Close();
        foreach (var (name, ok) in results) check(name, () => ok);
        var last = ModalCaptureChecks.last;
        check("a MessageBox answers OK after the capture, by its own button (got as far as: " + last + ")",
              () => answer == MessageBoxResult.OK && !forced && results.Count >= 4);
    }

    /// <param name="folder">Where the run is written: a file of its own (modal-steps.txt) every step lands in as it happens.</param>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        stepsFile = Path.Combine(folder, "modal-steps.txt");
        // An old file from a previous run is removed; a locked one is left in place.
        try { File.Delete(stepsFile); } catch (IOException) { }
        // Kept so the watchdog can list this thread's windows from its own thread.
        uiThread = GetCurrentThreadId();
        At("start");
        // The whole run is watched from its own thread (so a step stuck on this one still goes), and its
        // checks run inside a finally that closes whatever capture is left.
        using (new System.Threading.Timer(_ => Watch(), null, 1000, 1000))
        try
        {
            // Cleared first so the baseline starts with no capture open.
            CaptureSession.Current?.FinishForTest(null);                // anything a previous check left open
            using var keys = new HotKeys(key =>
            {
                At("the shortcut arrived: starting a capture");
                // what the capture throws is logged; the check rides through
                try { CaptureSession.Start(CaptureSession.Mode.Clipboard, null, false, false, false, false, false, null); }
                catch (Exception ex) { AppLog.Write("modal: the capture threw " + ex.GetType().Name + ": " + ex.Message); }
                At("the capture started");
            }, false);
            Plain(check, keys);
            ShowDialog(check, keys);
            MessageBoxUp(check, keys);
        }
        finally
        {
            CaptureSession.Current?.FinishForTest(null);
            At("done");
            // Clearing step silences the watchdog in the short time before its timer is disposed.
            step = "";
        }
    }
}
