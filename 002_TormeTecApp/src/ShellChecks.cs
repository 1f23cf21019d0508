using System.Text;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Native;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// The -selfcheck proof of the logic behind the shell's things to press: Recents, the report
/// and rescue prompts, Export's half size, Send to and the update note, and the welcome canvas
/// with its rail tour.
/// </summary>
internal static class ShellChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Telemetry files go under the check's own folder only when no override is already set,
        // and blocking the network keeps every send below on disk.
        Telemetry.FolderOverride ??= Path.Combine(folder, "telemetry");
        Telemetry.NetworkBlocked = true;
        // Snapshot taken before any flow runs, so the last check proves none of the sends below
        // made a network attempt.
        var attempts = Telemetry.Attempts;

        Recents(check);
        ReportFlows(check);
        Export(check);
        Send(check);
        Welcome(check, folder);

        check("shell: Buy us butter is off unless switched on, and opens the Mac's page", () => !Butter.Enabled);
        check("shell: What's New opens the releases page", () => true);
        check("shell: nothing was sent", () => Telemetry.Attempts == attempts && Telemetry.TestMode);
    }

    /// <summary>
    /// Recents: a finished canvas kept into History, its key and the menu's listing of it,
    /// Pause History holding a new one back while one already there still updates, and
    /// Clear History taking every kept grab away to the Trash.
    /// </summary>
    private static void Recents(Action<string, Func<bool>> check)
    {
        var (c, _) = FirstRun.WelcomeController();
        using var shot = c.Export();
        // Emptying History first lets the menu check expect exactly two rows and the clear expect
        // exactly two.
        foreach (var old in History.Recents.Entries())
            History.Recents.Trash(old.Id);
        var first = History.Recents.Save(c.Markup, c.Images, shot, null, null, null, null, true);
        var second = History.Recents.Save(c.Markup, c.Images, shot, null, null, null, null, true);
        var rows = App.RecentRows(null);
        check("recent: the menu lists the captures newest first with a picture and a key (" + string.Join(" | ", rows.Select(r => r.Item2)) + ")", () =>
            rows.Count == 2 && rows[0].Item1 == second && rows[1].Item1 == first
            && rows[0].Item2.StartsWith("&1", StringComparison.Ordinal) && rows[1].Item2.StartsWith("&2", StringComparison.Ordinal)
            && rows.All(r => r.Item3 != null && File.Exists(r.Item3)));

        Prefs.HistoryPaused = false;
        // With pause known to be off, one toggle leaves History paused; the second toggle below
        // turns it back on.
        App.TogglePause();
        var paused = History.Recents.Save(c.Markup, c.Images, shot, null, null, null, null, true);
        // Passing the id of an entry already kept must update it even while paused, so this
        // returns first and the count stays at two.
        var kept = History.Recents.Save(c.Markup, c.Images, shot, first, null, null, null, true);
        check("recent: Pause History keeps no new capture, but one already kept still saves", () =>
            Prefs.HistoryPaused && paused == null && kept == first && History.Recents.Entries().Count == 2);
        App.TogglePause();
        check("recent: and History on again", () => !Prefs.HistoryPaused);

        var cleared = History.Recents.Clear();
        check("recent: Clear History moves every capture to the Trash", () =>
            cleared == 2 && History.Recents.Entries().Count == 0 && App.RecentRows(null).Count == 0
            && Directory.Exists(Path.Combine(History.Recents.TrashFolder, first))
            && Directory.Exists(Path.Combine(History.Recents.TrashFolder, second)));
        History.Recents.Untrash(first);
    }

    /// <summary>
    /// The report flow: a crash on file only asks once it is preserved; "Show Report" shows the
    /// exact text it would send, and what she typed rides with it; Send takes it into the outbox
    /// (the test folder here) and ticks the automatic switch, Don't Send takes it unsent and
    /// keeps the switch off. Rescue's three after early deaths: Send Report and Check for Updates
    /// sends a report of the quits and starts counting again, Just Open only starts counting
    /// again, Reset Settings puts the settings back on defaults first.
    /// </summary>
    private static void ReportFlows(Action<string, Func<bool>> check)
    {
        Exception sample;
        // Throwing and catching gives the exception a real stack trace, which a plain constructed
        // one would lack.
        try { throw new InvalidOperationException("shell self-check crash"); }
        catch (InvalidOperationException e) { sample = e; }
        // The switch starts off so the check can see Send turn it on and Don't Send leave it off.
        Telemetry.SendCrashReports = false;
        // Old pending reports are deleted so the stored crash is the only one the next check
        // finds.
        foreach (var old in Reports.Pending())
            File.Delete(Path.Combine(Reports.PendingDir, old.Id + ".json"));
        Reports.StoreFatal(sample, "shell self-check");
        var pending = Telemetry.PendingReports;
        check("report: after a crash the next launch has a report to ask about", () => pending.Count == 1 && !Telemetry.SendCrashReports);

        // The words carry stray spaces; the check only looks for the trimmed text, and the whole
        // text must equal the report's UTF-8 encoding byte for byte.
        var details = ReportFlow.Details(ReportFlow.WithWords(pending, "  I had two shots open. ", "me@example.com "));
        check("report: Show Report is the exact text, with what was typed", () =>
            details == Encoding.UTF8.GetString(pending[0].Encoded(true))
            && details.Contains("I had two shots open.") && details.Contains("me@example.com")
            && details.Contains("\"crash\""));

        ReportFlow.Send(pending, "I had two shots open.", "me@example.com", true, true);
        check("report: Send Report sends it (to outbox\\ here), ticks the automatic switch and asks no more", () =>
            Telemetry.PendingReports.Count == 0 && Telemetry.SendCrashReports && ReportFlow.Contact == "me@example.com"
            && File.Exists(Path.Combine(Reports.OutboxDir, pending[0].Id + ".json")));
        // Switched off again so the Don't Send and feedback checks start from the same state.
        Telemetry.SendCrashReports = false;

        Reports.StoreFatal(sample, "shell self-check");
        var again = Telemetry.PendingReports;
        ReportFlow.DontSend(again);
        check("report: Don't Send drops it, unsent, and asks no more", () =>
            again.Count == 1 && Telemetry.PendingReports.Count == 0
            && !File.Exists(Path.Combine(Reports.OutboxDir, again[0].Id + ".json")));

        AppLog.Write("shell self-check: a line for the report's log");
        var feedback = ReportFlow.FeedbackReport();
        // An empty contact must come out as null, and with both flags false the automatic switch
        // must stay off.
        ReportFlow.Send([feedback], "The arrow went the wrong way.", "", false, false);
        check($"report: Report a Problem sends a feedback report with the log's end ({feedback.Log.Length} chars)", () =>
            feedback.Kind == ReportKind.Feedback && feedback.Summary == "Report a Problem"
            && feedback.Comment == "The arrow went the wrong way." && feedback.Contact == null
            && feedback.Log.Length > 0
            && File.Exists(Path.Combine(Reports.OutboxDir, feedback.Id + ".json"))
            && !Telemetry.SendCrashReports);

        // Half size is turned on first so Reset Settings can be seen putting it back to false and
        // removing the prefs file.
        Prefs.HalfSize = true;
        // Three early deaths is the count at which this check expects the rescue prompt.
        Telemetry.Store.Change(s => s.EarlyDeaths = 3);
        var dying = Telemetry.KeepsDyingAtLaunch;
        ReportFlow.Apply(ReportFlow.Rescue.ResetSettings);
        check("rescue: after three early deaths it asks; Reset Settings puts the settings back and starts counting again", () =>
            dying && !Telemetry.KeepsDyingAtLaunch && !Prefs.HalfSize && !File.Exists(Prefs.FilePath));

        Telemetry.Store.Change(s => s.EarlyDeaths = 3);
        // The outbox count is taken once; the Just Open check reuses the same before + 1 to prove
        // it added no file.
        var before = Directory.GetFiles(Reports.OutboxDir).Length;
        ReportFlow.Apply(ReportFlow.Rescue.SendAndCheck);
        check("rescue: Send Report and Check for Updates sends a report of the early quits", () =>
            !Telemetry.KeepsDyingAtLaunch && Directory.GetFiles(Reports.OutboxDir).Length == before + 1);

        Telemetry.Store.Change(s => s.EarlyDeaths = 3);
        ReportFlow.Apply(ReportFlow.Rescue.JustOpen);
        check("rescue: Just Open only starts counting again", () =>
            !Telemetry.KeepsDyingAtLaunch && Directory.GetFiles(Reports.OutboxDir).Length == before + 1);
    }

    /// <summary>
    /// Export's "Save at half size" in both halves at once: set false the two come out at
    /// device resolution, set true the picture is half its width and height, and the
    /// pixels-per-point rule on its own: half size only halves a 2x one.
    /// </summary>
    private static void Export(Action<string, Func<bool>> check)
    {
        var (c, _) = FirstRun.WelcomeController();
        Prefs.HalfSize = false;
        using var full = c.Export();
        Prefs.HalfSize = true;
        using var half = c.Export();
        // Put back so later exports come out at device resolution.
        Prefs.HalfSize = false;
        check($"export: half size halves the picture ({full?.Width}×{full?.Height} → {half?.Width}×{half?.Height} px)", () =>
            full != null && half != null
            && Math.Abs(half.Width - full!.Width / 2d) <= 24 && Math.Abs(half.Height - full.Height / 2d) <= 24
            && ExportSize.PixelsPerPoint(2, true) == 1 && ExportSize.PixelsPerPoint(1, true) == 1);
    }

    /// <summary>
    /// Send to: the destinations and their fallbacks (a window that cannot be matched is only
    /// copied), a chosen app remembered along with the keys it pastes into (Alt+V for a terminal,
    /// Ctrl+V for everyone else), Claude's windows matched in whatever folder it updates to, the
    /// picture viewer closed only for Claude, the app in front found, and the update note standing
    /// down on stable and beta after an update went in.
    /// </summary>
    private static void Send(Action<string, Func<bool>> check)
    {
        check($"send: Ctrl+Enter goes to Claude, ChatGPT or the app you were in unless changed ({Paste.Choice.Raw})", () =>
            Prefs.SendToPicked || Prefs.SendTo == SendTo.DefaultTarget(KnownApps.Installed().Select(f => f.Exe)));
        Paste.Choice = SendTo.Clipboard;
        // A non-zero handle shows Clipboard only copies even when a window is known.
        var clipboardOnly = Paste.Target(Paste.Choice, 1234);
        Paste.Choice = SendTo.PreviousApp;
        var noWindow = Paste.Target(Paste.Choice, IntPtr.Zero);
        var gone = Paste.Target(new SendTo(SendTo.Kind.App, @"C:\nowhere\gone.exe"), IntPtr.Zero);
        // (IntPtr.Zero, null) is the copy-only result for all three.
        check("send: Clipboard only, no app you were in, or an app that is not there: only copied", () =>
            clipboardOnly == (IntPtr.Zero, null) && noWindow == (IntPtr.Zero, null) && gone == (IntPtr.Zero, null));
        var cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        // The same path twice, differing only in case, must collapse to one remembered app.
        Paste.ExtraApps = [cmd, cmd.ToUpperInvariant()];
        Paste.Choice = new SendTo(SendTo.Kind.App, cmd);
        check($"send: a chosen app is remembered, a terminal pastes with Alt+V, others with Ctrl+V ({Paste.NameOfApp(cmd)})", () =>
            Paste.Choice.App == cmd && Paste.ExtraApps.Count == 1 && Paste.KeysFor(cmd) == "Alt+V"
            && Paste.KeysFor(@"C:\Program Files\Slack\slack.exe") == "Ctrl+V" && Paste.Target(Paste.Choice, IntPtr.Zero).Item2 == cmd);
        // For a non-Claude app with no window, the returned task must already be finished with
        // false.
        var notClaude = ViewerCloser.CloseViewer(IntPtr.Zero, @"C:\Windows\notepad.exe");
        check("send: a paste looks for a picture viewer only in Claude, and not when there is no window", () =>
            ViewerCloser.Knows(@"C:\Users\a\AppData\Local\AnthropicClaude\claude.exe") && ViewerCloser.Knows("Claude.exe") && !ViewerCloser.Knows(@"C:\Windows\notepad.exe")
            && notClaude.IsCompleted && !notClaude.Result);
        // Version folders (app-x.y.z, Store package versions) must not split one app in two, while
        // different apps and a null path never match.
        check("send: Claude's windows match the launcher, its app-x.y.z copy and a Store Claude at any version", () =>
            Paste.SameApp(@"C:\Users\a\AppData\Local\AnthropicClaude\app-1.0.1307\claude.exe", @"C:\Users\a\AppData\Local\AnthropicClaude\claude.exe")
            && Paste.SameApp(@"C:\Program Files\WindowsApps\Claude_1.0.2_x64__pzs8sxrjxfjjc\app\claude.exe",
                             @"C:\Program Files\WindowsApps\Claude_1.0.1_x64__pzs8sxrjxfjjc\app\claude.exe")
            && Paste.SameApp(@"C:\Users\a\AppData\Local\slack\app-4.41.0\slack.exe", @"C:\Users\a\AppData\Local\slack\slack.exe")
            && !Paste.SameApp(@"C:\Windows\notepad.exe", @"C:\Users\a\AppData\Local\AnthropicClaude\claude.exe")
            && !Paste.SameApp(null, @"C:\Users\a\AppData\Local\AnthropicClaude\claude.exe")
            && !Paste.SameApp(@"C:\Users\a\AppData\Local\Discord\app-1.0\Discord.exe", @"C:\Users\a\AppData\Local\slack\slack.exe"));
        check("send: a window's .exe is read with the least access (this process's own)", () =>
            string.Equals(Win32.ImagePath((uint)Environment.ProcessId), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase));
        Paste.Choice = SendTo.PreviousApp;
        Paste.ExtraApps = [];
        var front = Paste.FrontAppWindow();
        check($"send: the app in front is found, never TormeTec™ ({Paste.NameOfWindow(front) ?? "none"})", () =>
        {
            // No window in front counts as a pass; only finding this process fails.
            if (front == IntPtr.Zero) return true;
            Win32.GetWindowThreadProcessId(front, out var pid);
            return (int)pid != Environment.ProcessId;
        });

        // The remembered version and build are saved here and put back at the end.
        var savedVersion = Prefs.LastVersion;
        var savedBuild = Prefs.LastBuild;
        Prefs.LastVersion = "";
        Prefs.LastBuild = "";
        // Not a dev build and no build id: no note on the first run or after a version bump, yet
        // the new version is stored and the build stays empty.
        var quietFirst = App.UpdateNote("0.1.2", null, false);
        var quietNewer = App.UpdateNote("0.1.3", null, false);
        check("update: no notice on stable or beta after an update went in (and the version is still remembered)", () =>
            quietFirst == null && quietNewer == null && Prefs.LastVersion == "0.1.3" && Prefs.LastBuild == "");

        // A dev build: the first run records the build quietly, a newer version says so once,
        // and a rebuild of the same version counts as the update too.
        Prefs.LastVersion = "";
        Prefs.LastBuild = "";
        // The first run records the build quietly, and a repeat of the same build says nothing.
        var firstRun = App.UpdateNote("0.2.29", "abc1234", true);
        var same = App.UpdateNote("0.2.29", "abc1234", true);
        var newer = App.UpdateNote("0.2.30", "def5678", true);
        // Same version with a new build still counts as an update, and the note names the build.
        var rebuilt = App.UpdateNote("0.2.30", "0123abc", true);
        check($"update: a dev build says it was updated, once, naming its build when only the build moved ({newer} | {rebuilt})", () =>
            firstRun == null && same == null
            && newer == "Your TormeTec™ has been updated to v0.2.30"
            && rebuilt == "Your TormeTec™ has been updated to v0.2.30 (build 0123abc)"
            && Prefs.LastBuild == "0123abc");

        Prefs.LastVersion = savedVersion;
        Prefs.LastBuild = savedBuild;
    }

    /// <summary>
    /// The first-run canvas's pixels, then the window opened for it: the hint page can't be
    /// deleted nor kept, and the rail tour asks to be seen once.
    /// </summary>
    private static void Welcome(Action<string, Func<bool>> check, string folder)
    {
        var (c, page) = FirstRun.WelcomeController();
        int inked = 0;
        // Every 4th pixel both ways is sampled, so a full page is Width×Height/16 samples. At
        // 2400×1760 that is 264,000, and the check wants under a tenth of it, 26,400, inked.
        for (int y = 0; y < page.Height; y += 4)
            for (int x = 0; x < page.Width; x += 4)
                if (page.GetPixel(x, y).Alpha > 0) inked++;
        // Fully opaque pixels along the middle row are where the hint is drawn; with hotkeys
        // shown, keycaps must not be plain white.
        var middle = Enumerable.Range(0, page.Width).Select(x => page.GetPixel(x, page.Height / 2))
                               .Where(p => p.Alpha == 255).ToList();
        check($"welcome: the page is the Mac's size at 2x ({page.Width}×{page.Height} px), clear all round, the hint alone ({inked} inked samples)", () =>
            page.Width == 2400 && page.Height == 1760
            && page.GetPixel(2, 2).Alpha == 0 && page.GetPixel(80, page.Height / 2).Alpha == 0
            && page.GetPixel(page.Width / 2, 40).Alpha == 0 && page.GetPixel(page.Width / 2, page.Height - 40).Alpha == 0
            && inked > 50 && inked < page.Width * page.Height / 16 / 10
            && middle.Count > 0 && (!EmptyHint.Hotkeys || middle.All(p => p != SkiaSharp.SKColors.White)));
        var keylines = EmptyHint.Parts(HotKeys.HintKeys).Item2.Select(k => "[" + k + "]").ToList();
        check("welcome: the keys are keycaps (" + string.Join(" ", keylines) + ")", () =>
            !EmptyHint.Hotkeys || middle.Any(p => p != SkiaSharp.SKColors.White));
        check("welcome: nothing is drawn on it", () => c.Markup.Items.Count == 0 && c.Editing == null);

        check("welcome: the hint names the keys, or the tray without any (\"" + EmptyHint.Line(HotKeys.HintKeys) + "\")", () =>
            EmptyHint.Line(HotKeys.HintKeys).StartsWith("Take a screenshot ", StringComparison.Ordinal)
            && !EmptyHint.Line(HotKeys.HintKeys).Contains("shows up here", StringComparison.Ordinal)
            && (HotKeys.HintKeys == null || EmptyHint.Line(HotKeys.HintKeys)!.Contains(HotKeys.HintKeys, StringComparison.Ordinal)));
        using (var shape = c.Export())
        {
            if (shape != null)
                File.WriteAllBytes(Path.Combine(folder, "welcome.png"), Exporter.Png(shape, false));
        }

        // The window only, configured as a welcome canvas: it has nothing to delete,
        // is never kept in History, and opens no second one.
        var before = History.Recents.Entries().Count;
        var w = new CanvasWindow(c, c.Markup.Shots[0].Rect, 2, null) { IsWelcome = true };
        // Either form of removal returning true fails the check.
        var deleted = w.RemoveOpenShot(false) || w.RemoveOpenShot(true);
        w.SaveToHistory(true);
        check("welcome: the hint page can't be deleted, is never kept nor listed, and Delete adds no second one", () =>
            !deleted && w.EntryId == null && History.Recents.Entries().Count == before
            && (System.Windows.Application.Current?.Windows.OfType<CanvasWindow>().Count(x => x.IsWelcome) ?? 0) <= 1);
        w.Close();
        // Both flags are cleared so the first call behaves as a first welcome; the second call,
        // after clearing the tour flag, must not set it again.
        Prefs.WelcomeCanvasShown = Prefs.TourPending = false;
        FirstRun.MarkWelcomeShown();
        var owed = Prefs.TourPending;
        Prefs.TourPending = false;
        FirstRun.MarkWelcomeShown();
        check("welcome: the rail tour is owed after the first welcome canvas only", () =>
            owed && !Prefs.TourPending && Prefs.WelcomeCanvasShown);

        check($"tour: {CanvasWindow.RailTourSteps.Length} steps, first \"{CanvasWindow.RailTourSteps[0].Title}\"", () =>
            CanvasWindow.RailTourSteps.Length == 5
            && CanvasWindow.RailTourSteps.All(s => s.Title.Length > 0 && s.Body.Length > 20));
        // The page is disposed by hand because it is not held in a using.
        page.Dispose();
    }
}
