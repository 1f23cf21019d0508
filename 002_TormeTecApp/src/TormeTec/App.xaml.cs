using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Native;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Shell;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// The app: lives in the notification area and starts what the arguments ask for. <c>--version</c> prints the
/// version and quits, <c>--autopilot &lt;folder&gt;</c> runs the self-checks into that folder and quits with
/// their result, <c>--claude-send</c> comes from the Send to Claude entry in Explorer.
/// </summary>
public partial class App : Application
{
    /// <summary>The version of this build, three parts.</summary>
    public static string Version { get; } =
        (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    /// <summary>
    /// With -1 this attaches to the console of the process that started this one, if it has one.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId);

    /// <summary>The global shortcuts; none under the autopilot, whose checks make their own.</summary>
    HotKeys? hotkeys;

    /// <summary>The pipe a second launch hands its arguments to.</summary>
    CancellationTokenSource? serving;

    /// <summary>Asks every so often whether a downloaded update may go in now.</summary>
    DispatcherTimer? installWhenIdle;

    /// <summary>When the update waiting now was first seen downloaded.</summary>
    DateTime? updateSince;

    /// <summary>Whether this run was a real start (reports kept, a clean quit to note).</summary>
    bool started;

    /// <summary>
    /// The order matters: --version and the autopilot return before the single-instance claim and
    /// before `started` is set. They never take the pipe, hotkeys, tray or updates, and OnExit
    /// neither applies an update nor marks a clean run for them.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        AppLog.Write($"start {Version} {string.Join(' ', args)}".TrimEnd());
        if (args is ["--version", ..])
        {
            AttachConsole(-1);                       // a WinExe has no console of its own: print to the caller's
            Console.WriteLine(Version);
            Shutdown(0);
            return;
        }
        MacScroll.Install(Resources);
        MacToolTip.Install(Resources);
        StripMenu.Install(Resources);
        KeyboardReach.NoMouseFocusInCanvasAndPopups();
        if (args is ["--autopilot", ..])
        {
            // A relative folder, including the default, is taken against the working directory,
            // the same one Path.GetFullPath reports below.
            var folder = args.Length > 1 ? args[1] : "autopilot";
            // Once the dispatcher runs, so the checks' windows and frames have it to run on.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                var code = Autopilot.Run(folder);
                AppLog.Write($"autopilot: {(code == 0 ? "every check passed" : "checks failed")}, results in {Path.GetFullPath(folder)}");
                Shutdown(code);
            });
            return;
        }
        LinkScheme.Refresh();
        // The rewritten arguments are what a second launch hands over, so the running copy sees
        // the same list this one would have handled.
        args = PackagedRules.LaunchArgs(args, StartedAtSignIn());

        // One running copy: a second launch hands over what it was asked and goes.
        if (!SingleInstance.Claim())
        {
            var handed = SingleInstance.Send(args);
            AppLog.Write(handed ? "start: TormeTec™ already runs, handed over" : "start: TormeTec™ already runs and did not answer");
            Shutdown(0);
            return;
        }
        Serve();

        // Set only once this copy holds the single instance, so a second launch that hands over
        // and quits leaves reports and updates alone.
        started = true;
        Reports.Start();
        // What an earlier run left: the rescue after launches that kept dying, else the kept crash reports to ask about.
        if (Telemetry.KeepsDyingAtLaunch) ReportWindow.ShowRescue();
        else if (!Telemetry.SendCrashReports) ReportWindow.ShowPending();
        HangWatch.Start(Dispatcher);
        ShellEntry.Refresh();
        // Subscribed before FirstRunSteps, which may show the guide whose Done raises it.
        WelcomeWindow.Finished += AfterGuide;
        SettingsWindow.ShowTour = ShowTourAsked;

        StartHotKeys();
        StartTray();
        StartUpdates();
        Sync.Syncing.Start();
        // Runs before Handle, so the restart note is read and its canvases reopened before
        // anything this launch asks for.
        RestoreAfterUpdate();
        if (UpdateNote(Version, DevBuild.Info?.Commit, DevBuild.Info is not null) is { } note)
            Toast(note, VersionNote.DevToastLasting);
        FirstRunSteps(args);
        Handle(args, true);
        CanvasWarmUp.Soon();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (started) Updates.ApplyOnExit();
        EndCleanly();
        AppLog.Write($"exit {e.ApplicationExitCode}");
        base.OnExit(e);
    }

    /// <summary>Answers a second launch: what it hands over is handled here.</summary>
    void Serve() => serving = SingleInstance.Serve(handed => Dispatcher.BeginInvoke(() => Handle(handed, false)));

    /// <summary>A clean end: the timers, the second-launch server, the tray icon and the hotkeys let go,
    /// and the run marked clean so the next start does not count it as a quit.</summary>
    void EndCleanly()
    {
        // The same parts RestartIntoUpdate brings back when the update does not start; a part
        // added here needs undoing there too.
        installWhenIdle?.Stop();
        serving?.Cancel();
        tray?.Dispose();
        hotkeys?.Dispose();
        if (started) Reports.MarkClean();
    }

    /// <summary>Into the downloaded update, which ends this process at once, after the clean end
    /// <see cref="OnExit"/> would make. False when no update waits to go in.</summary>
    bool RestartIntoUpdate()
    {
        if (!Updates.Pending) return false;
        EndCleanly();
        // Success ends the process at once. On failure, everything EndCleanly let go comes back,
        // and the second-launch server gets a new token source.
        if (Updates.RestartToApply(["--background"])) return true;
        Serve();
        StartHotKeys();
        StartTray();
        // Null when the build does not update itself, since no timer was ever made.
        installWhenIdle?.Start();
        return false;
    }

    /// <summary>Whether Windows started this copy at sign-in (the Store build's Startup task).</summary>
    static bool StartedAtSignIn()
    {
        if (!Packaged.IsPackaged) return false;
        try
        {
            return global::Windows.ApplicationModel.AppInstance.GetActivatedEventArgs()?.Kind
                == global::Windows.ApplicationModel.Activation.ActivationKind.StartupTask;
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            AppLog.Write($"start: how this copy was started is unknown ({e.GetType().Name})");
            return false;
        }
    }

    // ---- what a launch asks for ----------------------------------------------------------------

    /// <summary>
    /// What a launch asked for, this one's or a second one's: tormetec:// links, <c>--claude-send</c> with the
    /// picture it names, files to open (pictures onto a canvas, documents to import). Asked for nothing, a
    /// launch opens the menu, unless it is a start at sign-in (<c>--background</c>), which stays in the tray.
    /// </summary>
    void Handle(IReadOnlyList<string> args, bool atLaunch)
    {
        var files = new List<string>();
        var asked = false;
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            if (arg == "--background")
                asked = true;
            else if (arg == "--claude-send")
            {
                asked = true;
                // The next argument counts as the picture only when it does not start with "--".
                // With "--claude-send --background", no picture is named, a capture starts, and
                // --background is still read.
                var picture = i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : null;
                SendToClaude(picture);
            }
            else if (arg == "--update-card")
            {
                // UpdateCard reads it, and the version after it, from the command line itself.
                if (i + 1 < args.Count && !args[i + 1].StartsWith('-')) i++;
            }
            else if (arg.StartsWith("--", StringComparison.Ordinal))
                AppLog.Write($"start: {arg} is not an argument this version knows");
            else if (arg.StartsWith("tormetec:", StringComparison.OrdinalIgnoreCase))
            {
                asked = true;
                OpenAppLink(arg, true);
            }
            else
                files.Add(arg);
        }
        if (files.Count > 0)
        {
            asked = true;
            OpenFiles(files);
        }
        // At launch before onboarding is finished, the guide shows instead of the menu. A second
        // launch that asked for nothing always gets the menu. ApplicationIdle lets the startup
        // work settle first.
        if (!asked && (!atLaunch || Prefs.OnboardingFinished))
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, ShowTrayMenu);
    }

    /// <summary>
    /// Opens a tormetec:// link: back from the plan pages, the sign-in card, or a join link. Only the links this version
    /// knows do anything. <paramref name="visible"/> puts what it opens on the screen; without, it is made
    /// and not shown. Returns whether the link was one it knows.
    /// </summary>
    internal static bool OpenAppLink(string text, bool visible)
    {
        if (AppLinkRules.Parse(text) is not { } link)
        {
            AppLog.Write("links: not a link this version knows, nothing done");
            return false;
        }
        AppLog.Write($"links: {link.Kind}{(link.Code is null ? "" : " " + link.Code)}");
        switch (link.Kind)
        {
            case AppLinkRules.Kind.Plan:
                _ = Plans.Planning.Back(link.Code ?? "");
                break;
            case AppLinkRules.Kind.SignInCard:
                // Not visible and no canvas open: null is handed on, and nothing is opened.
                SignInNudge.ShowWhenUp(CanvasWindow.Open() ?? (visible ? OpenCanvas() : null), visible);
                break;
            case AppLinkRules.Kind.Join:
                (CanvasWindow.Open() ?? (visible ? OpenCanvas() : null))?.JoinFromLink(link.Code!);
                break;
        }
        return true;
    }

    /// <summary>Files from Explorer (Open with TormeTec™, or a second launch): documents go to the import,
    /// pictures onto the canvas that is open, else a new one.</summary>
    static void OpenFiles(List<string> files)
    {
        AppLog.Write($"start: {files.Count} file(s) to open");
        // With no canvas open, every file, documents included, goes to Importer. The split below
        // happens only when a canvas is open.
        if (CanvasWindow.Open() is not { } open)
        {
            Importer.OpenFiles(files);
            return;
        }
        var documents = Pdf.PdfImport.Pdfs(files);
        if (documents.Count > 0) Pdf.PdfImport.Ask(documents);
        // Except also drops repeated paths, so a picture named twice is dropped once.
        var pictures = files.Except(documents).ToList();
        if (pictures.Count == 0) return;
        open.ShowAgain();
        open.DropFiles(pictures);
    }

    /// <summary><c>--claude-send</c>: the picture named goes to Claude as Send to Claude sends a shot, the
    /// clipboard put back after; with none named, a Send to Claude capture starts.</summary>
    static void SendToClaude(string? picture)
    {
        if (picture is null)
        {
            Run(HotKeys.Action.AreaToClaude);
            return;
        }
        _ = ClaudeSend.FromExplorer([picture]);
    }

    // ---- the app's own windows -----------------------------------------------------------------

    /// <summary>Open TormeTec™: the canvas window if one is open, otherwise the latest capture with the recent
    /// ones beside it, otherwise the welcome page. Brought to the front.</summary>
    internal static CanvasWindow OpenCanvas()
    {
        // The fallback finds any CanvasWindow the app holds, even one CanvasWindow.Open does not
        // return.
        var window = CanvasWindow.Open() ?? Current?.Windows.OfType<CanvasWindow>().LastOrDefault();
        if (window is not null)
        {
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.ShowAgain();
            return window;
        }
        if (Recents.Entries().FirstOrDefault() is { } latest && CaptureSession.OpenEntry(latest.Id) is { } opened)
            return opened;
        return FirstRun.OpenWelcomeCanvas();
    }

    /// <summary>The first run's steps: the guide until it is done, and the welcome page once.</summary>
    static void FirstRunSteps(string[] args)
    {
        // A start at sign-in skips the guide and the welcome page; they wait for a launch without
        // it.
        if (args.Contains("--background")) return;
        if (!Prefs.OnboardingFinished) WelcomeWindow.ShowOnce();
        else if (!Prefs.WelcomeCanvasShown && Recents.Entries().Count == 0) FirstRun.OpenWelcomeCanvas();
    }

    /// <summary>After the guide's Done: the welcome page if it was never shown, and the tray's tip, once.</summary>
    void AfterGuide()
    {
        if (!Prefs.WelcomeCanvasShown) FirstRun.OpenWelcomeCanvas();
        TrayTip.ShowOnce(tray, HotKeys.HintKeys, startTour: ShowTourAsked);
    }

    /// <summary>Opens a page in the browser, or a folder in File Explorer.</summary>
    internal static void OpenLink(string url)
    {
        try
        {
            // UseShellExecute is needed for a URL or folder to open in its handler; the returned
            // handle is only released.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            AppLog.Write("link opened: " + url);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            AppLog.Write($"link not opened ({e.GetType().Name}): {url}");
            Toast("Couldn’t open " + url, 3);
        }
    }

    /// <summary>A line on the capsule for a moment: what was just done.</summary>
    internal static void Say(string text, double? seconds = null)
    {
        Capsule.Show(text, seconds);
    }

    /// <summary>A line on the capsule that may stay longer: news, or why something did not happen.</summary>
    internal static void Toast(string text, double? seconds = null)
    {
        // Only Toast sets LastToast, so a check can tell a toast from a Say.
        LastToast = text;
        Capsule.Show(text, seconds);
    }

    /// <summary>
    /// The update note of this launch: a dev build that replaced an older version, or the same version from
    /// another build, says so once; a release says nothing. The version and build are remembered either way.
    /// </summary>
    internal static string? UpdateNote(string version, string? build, bool dev)
    {
        // Worked out from the remembered version and build before they are overwritten. A null
        // build is kept as "".
        var note = VersionNote.Updated(Prefs.LastVersion, Prefs.LastBuild, version, build, dev);
        Prefs.LastVersion = version;
        Prefs.LastBuild = build ?? "";
        if (note is not null) AppLog.Write("update: " + note);
        return note;
    }

    // ---- quitting, restarting, updating --------------------------------------------------------

    /// <summary>Quit TormeTec™: the canvases close (and keep what is in them), a downloaded update goes in
    /// once the process is gone.</summary>
    internal static void QuitAsked()
    {
        AppLog.Write("quit asked");
        Current?.Shutdown(0);
    }

    /// <summary>Restart TormeTec™: what is open is noted, and a new copy opens it again: the update, when one
    /// is downloaded, else this version.</summary>
    internal static void RestartAsked()
    {
        if (Current is not App app) return;
        app.KeepForRestart();
        if (app.RestartIntoUpdate()) return;
        // The pipe and the instance are given up so the new copy can claim them. If it fails to
        // start, both are taken back and this copy keeps running.
        app.serving?.Cancel();
        SingleInstance.Release();
        try
        {
            // UseShellExecute is false, so this runs the executable itself with --background,
            // which keeps the new copy in the tray.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? "TormeTec.exe", "--background") { UseShellExecute = false })?.Dispose();
            AppLog.Write("restart: a new copy started");
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Write($"restart: the new copy did not start ({e.GetType().Name}), this one stays");
            SingleInstance.Claim();
            app.Serve();
            return;
        }
        app.Shutdown(0);
    }

    /// <summary>The required-update window's Update now.</summary>
    internal static void RestartToUpdate() => (Current as App)?.UpdateNow();

    /// <summary>Goes into the downloaded update now: what is open is noted and comes back after.</summary>
    public void UpdateNow()
    {
        if (Updates.Available is null)
        {
            AppLog.Write("update: nothing downloaded to go into");
            return;
        }
        KeepForRestart();
        // Also false when Updates.Pending is not set although Available is.
        if (!RestartIntoUpdate())
            AppLog.Write("update: the update could not be applied now; it goes in on Quit or at the next start");
    }

    /// <summary>Why a downloaded update cannot go in by itself now, or null when nothing is in the way.</summary>
    public string? AutoInstallBlocker()
    {
        var canvases = Windows.OfType<CanvasWindow>().ToList();
        // Zero while no update has been seen, so only the other conditions can hold it back then.
        var waited = updateSince is { } since ? DateTime.UtcNow - since : TimeSpan.Zero;
        return AutoInstall.Blocker(
            capturing: CaptureSession.Current is not null,
            typing: canvases.Any(w => w.Controller.Editing is not null),
            dragging: Mouse.LeftButton == MouseButtonState.Pressed && Mouse.Captured is not null,
            asking: ComponentDispatcher.IsThreadModal,
            idle: IdleTime(),
            waited: waited);
    }

    /// <summary>Where the open canvases are noted for the restart an update makes.</summary>
    static string RestartFile => Path.Combine(Recents.Root, "restart.json");

    /// <summary>Saves every open canvas and notes where its window is, so the restart brings each back
    /// where it was.</summary>
    public void KeepForRestart()
    {
        var kept = new List<RestartState.Canvas>();
        // Hidden windows and the welcome canvas are skipped. A canvas with no entry or no window
        // rect is saved but not noted.
        foreach (var window in Windows.OfType<CanvasWindow>().Where(w => w.IsVisible && !w.IsWelcome))
        {
            window.SaveToHistory(false);
            if (window.EntryId is not { } entry) continue;
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == 0 || !Win32.GetWindowRect(hwnd, out var r)) continue;
            kept.Add(new RestartState.Canvas(entry, r.Left, r.Top, r.Right, r.Bottom,
                window.WindowState == WindowState.Maximized, window.WindowState == WindowState.Minimized, window.IsActive));
        }
        var front = Win32.GetForegroundWindow();
        Win32.GetWindowThreadProcessId(front, out var pid);
        // Front is true only when the foreground window belongs to this process.
        var state = new RestartState(DateTime.UtcNow, kept, front != 0 && pid == (uint)Environment.ProcessId,
            ShelfStore.Showing.ToString());
        try
        {
            Directory.CreateDirectory(Recents.Root);
            File.WriteAllText(RestartFile, state.ToJson());
            AppLog.Write($"restart: {kept.Count} canvas(es) noted");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Write($"restart: not noted ({e.Message})");
        }
    }

    /// <summary>After a restart: the canvases noted come back where their windows were, behind the app in
    /// use unless TormeTec™ was in front. The note is read once.</summary>
    public void RestoreAfterUpdate()
    {
        if (!File.Exists(RestartFile)) return;
        RestartState? state;
        try
        {
            var text = File.ReadAllText(RestartFile);
            // Deleted before parsing, so a note that is stale or will not parse is never tried
            // again.
            File.Delete(RestartFile);
            // Null when the note is too old for the current time.
            state = RestartState.Parse(text, DateTime.UtcNow);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Write($"restart: the note could not be read ({e.Message})");
            return;
        }
        if (state is null)
        {
            AppLog.Write("restart: the note was stale, nothing reopened");
            return;
        }
        if (Enum.TryParse<ShelfStore.View>(state.View, out var view)) ShelfStore.Showing = view;
        foreach (var kept in state.Windows)
        {
            // A canvas is activated only if it was active and TormeTec™ was in front; otherwise it
            // opens behind the app in use.
            var activate = state.Front && kept.Active;
            if (CaptureSession.OpenEntry(kept.Entry, activate) is not { } window) continue;
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd != 0)
                Win32.SetWindowPos(hwnd, 0, kept.Left, kept.Top, kept.Right - kept.Left, kept.Bottom - kept.Top,
                    Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
            if (kept.Maximized) window.WindowState = WindowState.Maximized;
            else if (kept.Minimized) window.WindowState = WindowState.Minimized;
        }
        AppLog.Write($"restart: {state.Windows.Count} canvas(es) back");
    }

    /// <summary>Update checks on the channel picked, and a downloaded update put in once TormeTec™ is idle.</summary>
    void StartUpdates()
    {
        Updates.Channel = Prefs.BetaUpdates ? "beta" : "stable";
        SettingsWindow.CheckForUpdates = CheckForUpdatesAsked;
        Updates.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            // The first sighting is kept while an update stays available and cleared when none is,
            // so the wait counts from when it first appeared. Dispatched so updateSince is touched
            // only on the UI thread.
            updateSince = Updates.Available is null ? null : updateSince ?? DateTime.UtcNow;
            if (Updates.Available is { } version) AppLog.Write($"update: {version} waits{(Updates.Forced ? " (forced)" : "")}");
        });
        Updates.Start();
        if (!Updates.SelfUpdates) return;
        // Every 10 s; does nothing while nothing is downloaded or AutoInstallBlocker names a
        // reason.
        installWhenIdle = new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Background, (_, _) =>
        {
            if (Updates.Available is null) return;
            if (AutoInstallBlocker() is { } why) return;
            AppLog.Write("update: TormeTec™ is idle, the update goes in now");
            UpdateNow();
        }, Dispatcher);
        installWhenIdle.Start();
    }
}
