using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Windows;
using Microsoft.Win32;
using Velopack;
using Velopack.Sources;
using TormeTec.App.Native;
using TormeTec.Core;
using TormeTec.App;

// Self-updating through Velopack from the channel feed. Store builds are updated by the
// Store instead.
namespace TormeTec.App
{
    // Checks for, downloads and stages updates. A forced update never interrupts a capture:
    // it goes in when the app is idle, on Quit or at the next start.
    internal static class Updates
    {
        // How often an installed copy asks the version host whether a release has gone out.
        static readonly TimeSpan PushEvery = TimeSpan.FromMinutes(3);
        /// <summary>
        /// The general push file; its stamp is compared with Prefs.PushStamp.
        /// </summary>
        public const string PushUrl = "https://downloads.example/updates/now.json";
        // The push for the Windows line only; it may also say that an update is forced.
        public const string WindowsPushUrl = "https://downloads.example/updates/windows.json";
        // One shared client for the push checks (socket reuse, no per-check DNS/TLS), with a
        // short timeout so a stalled host never pins the background thread.
        static readonly System.Net.Http.HttpClient pushHttp =
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Non-null once armed; PushStarted reads this.
        /// </summary>
        static Timer pushTimer;
        /// <summary>
        /// Set only by StartPush or StageForCheck. Used logs only while it is set.
        /// </summary>
        static bool PushAllowed;

        // Arm the push checker, once. Called only from Start() (installed Windows copies);
        // a no-op under tests or a custom feed.
        static void StartPush()
        {
            if (pushTimer != null) return;
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORMETEC_TEST"))
                || FeedOverride != null) return;
            PushAllowed = true;
            // First read 20 s after start, then every 3 minutes.
            pushTimer = new Timer(_ => ReadPush(), null, FirstCheckAfter, PushEvery);
        }

        // Read the two push files and ask for the releases they say to ask about. Only new
        // stamps count - one that has already been asked about is not asked about again
        // (UpdatePush.ShouldCheck).
        static async Task ReadPush()
        {
            // Both files are always read, and either one can ask for the check.
            bool check = false;
            var text = await Fetch(PushUrl).ConfigureAwait(false);
            if (text != null)
            {
                var stamp = UpdatePush.Stamp(text);
                if (UpdatePush.ShouldCheck(stamp, Prefs.PushStamp))
                {
                    // Saved before the check runs, so this stamp never asks again, whether or not
                    // the check succeeds.
                    Prefs.PushStamp = stamp;
                    AppLog.Write("update: pushed " + stamp + ", checking now");
                    check = true;
                }
            }
            var raw = await Fetch(WindowsPushUrl).ConfigureAwait(false);
            if (raw != null && WindowsPush.Parse(raw) is { } push)
                check |= ApplyWindowsPush(push, CurrentVersion);
            if (!check) return;
            await CheckAsync().ConfigureAwait(false);
        }

        // What a Windows-line push means to this copy: a fresh stamp asks for a check, and
        // may mark the update as forced past the version running now.
        internal static bool ApplyWindowsPush(WindowsPush push, string current)
        {
            var (fresh, forced) = ForcedUpdate.Decide(push, Prefs.WindowsPushStamp, current);
            if (!fresh) return false;
            Prefs.WindowsPushStamp = push.Stamp;
            // Or-ed in: within a run Forced only goes from false to true, apart from
            // StageForCheck.
            Forced |= forced;
            AppLog.Write("update: windows push " + push.Stamp
                + (forced ? $", must update past {current} (minimum {push.MinimumVersion})" : "")
                + ", checking now");
            return true;
        }

        // The text at a version-host URL, or null when there is nothing there or it cannot
        // be reached: a push that cannot be read costs nothing more than this check.
        static async Task<string> Fetch(string url)
        {
            try
            {
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                // no-cache, so a cache along the way doesn't serve an old stamp.
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using var response = await pushHttp.SendAsync(request).ConfigureAwait(false);
                return response.IsSuccessStatusCode
                    ? await response.Content.ReadAsStringAsync().ConfigureAwait(false)
                    : null;
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException
                or TaskCanceledException or InvalidOperationException)
            {
                return null;
            }
        }

        // "stable" or "beta"; anything else counts as beta. Changing it takes effect
        // on the next check.
        public static string Channel
        {
            get => channel;
            // Null and any other value become beta.
            set => channel = value == "stable" ? "stable" : "beta";
        }

        // Which channel this running copy was installed from, as written in sq.version.
        // Empty means none was written.
        //
        // Read once and remembered: the directory it lives in does not change under
        // a running copy.
        static string installedChannel;
        /// <summary>
        /// "" when there is no file or no channel. That is not null, so the file is read at most
        /// once.
        /// </summary>
        public static string InstalledChannel => installedChannel ??= ReadInstalledChannel() ?? "";

        /// <summary>
        /// `file` is for the self-checks; by default it is sq.version next to the app.
        /// </summary>
        internal static string ReadInstalledChannel(string file = null)
        {
            try
            {
                var manifest = File.ReadAllText(file ?? Path.Combine(AppContext.BaseDirectory,
                    "sq.version"));
                // A regex, not an XML parse: the first <channel> element's text, trimmed.
                // "<channel> beta </channel>" gives "beta", and an empty element gives null.
                var match = System.Text.RegularExpressions.Regex.Match(
                    manifest, "<channel>([^<]+)</channel>");
                return match.Success ? match.Groups[1].Value.Trim() : null;
            }
            catch { return null; }
        }

        // Set once a check found a newer build.
        public static string Available { get; private set; }

        // Whether a push has said the available update must go in.
        public static bool Forced { get; private set; }

        // The first line of the available update's release notes.
        public static string AvailableNews { get; private set; }

        public static event Action Changed;

        public const string FeedRoot = "https://downloads.example/windows";

        // The update feed for the current channel and this machine.
        public static string FeedUrl => $"{FeedRoot}/{Channel}/{Rid}";

        /// <summary>
        /// Every process that isn't Arm64, x86 included, uses win-x64.
        /// </summary>
        static string Rid => RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "win-arm64" : "win-x64";

        internal static string CurrentVersion
        {
            get
            {
                // App.Version when there is no manager or Velopack can't say.
                try { return Manager()?.CurrentVersion?.ToString() ?? App.Version; }
                catch (InvalidOperationException) { return App.Version; }
                catch (NotSupportedException) { return App.Version; }
            }
        }

        /// <summary>
        /// HTML notes when they are not blank, otherwise Markdown.
        /// </summary>
        static string News(VelopackAsset asset) =>
            ForcedUpdate.FirstLine(
                        !string.IsNullOrWhiteSpace(asset.NotesHTML)
                            ? asset.NotesHTML : asset.NotesMarkdown);

        // Whether a pending update holds a capture back. It never does: a forced update
        // only notes that it goes in once the app is idle.
        public static bool Used()
        {
            // Only logs; the answer is always false.
            if (Available != null && Forced && PushAllowed)
                AppLog.Write("update: a capture goes ahead, " + Available
                    + " (forced) goes in when TormeTec™ is idle");
            return false;
        }

        // Shows the required-update window for the available version, if there is one.
        internal static void ShowAskedFor()
        {
            if (Available is not { } version) return;
            RequiredUpdateWindow.ShowOnce(CurrentVersion, version, AvailableNews, App.RestartToUpdate);
        }

        internal static bool PushStarted => pushTimer != null;

        // Puts the update state in a given shape and returns what puts it back.
        internal static Action StageForCheck(bool pushAllowed, bool forced, string available = null, string news = null)
        {
            // A snapshot of all four, put back by the returned action.
            var was = (PushAllowed, Forced, Available, AvailableNews);
            (PushAllowed, Forced, Available, AvailableNews) = (pushAllowed, forced, available, news);
            return () => (PushAllowed, Forced, Available, AvailableNews) = was;
        }

        // True when a staged forced update changes nothing on screen: no window opens or
        // closes, the required-update window stays away and the foreground window stays.
        internal static bool SilentForCheck()
        {
            static int Visible() =>
                Application.Current?.Windows.OfType<Window>().Count(w => w.IsVisible) ?? 0;

            var restore = StageForCheck(true, true, "9.9.9", "Something new");
            var foreground = Win32.GetForegroundWindow();
            var visibleBefore = Visible();
            try
            {
                // Listeners see a forced update as if one had just arrived. The check is that none
                // of them shows anything.
                Changed?.Invoke();
                var used = Used();
                var asked = Application.Current?.Windows.OfType<RequiredUpdateWindow>()
                    .Any(w => w.IsVisible) ?? false;
                return !used && !asked && Visible() == visibleBefore
                    && Win32.GetForegroundWindow() == foreground;
            }
            finally
            {
                // Put back, and listeners told again so they return to the real state.
                restore();
                Changed?.Invoke();
            }
        }

        internal static bool IsAutopilot => Environment.GetCommandLineArgs().Contains("--autopilot");

        public static void Start()
        {
            // A set timer means Start already ran to the end.
            if (IsAutopilot || timer != null) return;
            if (!SelfUpdates)
            {
                AppLog.Write("update: the Microsoft Store updates this copy");
                return;
            }
            var manager = Manager();
            if (manager is not { IsInstalled: true })
            {
                AppLog.Write("update: not installed by Setup, no update checks");
                return;
            }
            AppLog.Write($"update: {manager.CurrentVersion} on {Channel}, feed {FeedUrl}");

            // Picks up an update that finished downloading but was never applied.
            if (manager.UpdatePendingRestart is { } pending)
            {
                AvailableNews = News(pending);
                SetAvailable(pending.Version.ToString());
            }

            // First check 20 s in, then hourly. The Task is discarded because CheckAsync logs its
            // own failures.
            timer = new Timer(_ => _ = CheckAsync(), null, FirstCheckAfter, CheckEvery);
            // After the machine wakes up, or the network comes back, check again soon rather
            // than waiting for the rest of the hour.
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode != PowerModes.Resume) return;
                AppLog.Write("update: awake, looking for an update soon");
                // Change restarts the countdown: the next check comes 30 s after resume, then
                // hourly again.
                timer?.Change(TimeSpan.FromSeconds(30), CheckEvery);
            };
            NetworkChange.NetworkAvailabilityChanged += (_, e) =>
            {
                if (!e.IsAvailable) return;
                // 10 s after the network comes back.
                timer?.Change(TimeSpan.FromSeconds(10), CheckEvery);
            };
            // A pushed "check now" on the same host, for when an hour is too long.
            StartPush();
        }

        // Check, download and stage. One check runs at a time: a second one while a download
        // is still going would work on the same package file. A version already found is
        // not downloaded again.
        static int checking;
        public static async Task CheckAsync()
        {
            // Exchange returns the old value, so 1 means a check is already running. The finally
            // resets it, also on failure.
            if (Interlocked.Exchange(ref checking, 1) == 1) return;
            try
            {
                var manager = Manager();
                if (manager is not { IsInstalled: true }) return;

                var info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
                if (info is null) return;
                var version = info.TargetFullRelease.Version.ToString();
                // Already downloaded in this run, so it isn't downloaded again.
                if (version == Available)
                    return;
                AppLog.Write($"update: {version} found on {Channel}, downloading");
                await manager.DownloadUpdatesAsync(info).ConfigureAwait(false);
                AppLog.Write($"update: {version} downloaded, goes in quietly when TormeTec is idle, on Quit or at the next start");
                // Available is set only after the download finishes, so it names a downloaded
                // version, not one merely found.
                AvailableNews = News(info.TargetFullRelease);
                SetAvailable(version);
            }
            catch (Exception ex)
            {
                // Any failure ends as a log line, so a timer-run check doesn't throw.
                AppLog.Write("update: check failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally { Interlocked.Exchange(ref checking, 0); }
        }

        // Whether a downloaded update is staged, ready to restart into.
        public static bool Pending => Manager()?.UpdatePendingRestart is not null;

        // True when a staged update was found and the app restarts into it.
        // False when nothing is staged or there is no update manager.
        public static bool RestartToApply(string[] restartArgs = null)
        {
            var manager = Manager();
            // Nothing staged, or no manager: no restart.
            if (manager?.UpdatePendingRestart is not { } asset) return false;
            AppLog.Write($"update: restarting into {asset.Version}");
            manager.ApplyUpdatesAndRestart(asset, restartArgs);
            return true;
        }

        // Installs a staged update once this process has exited, silently and without
        // restarting.
        public static void ApplyOnExit()
        {
            try
            {
                var manager = Manager();
                if (manager?.UpdatePendingRestart is { } asset)
                    manager.WaitExitThenApplyUpdates(asset, silent: true, restart: false);
            }
            catch (Exception ex)
            { AppLog.Write("update: install on quit failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        static void SetAvailable(string version)
        {
            Available = version;
            Changed?.Invoke();
        }

        // A feed that overrides the channel feed: a local directory of `vpk pack` output,
        // or any http(s) root serving the same layout. None in this build.
        static string FeedOverride => null;

        static Velopack.Sources.IUpdateSource Source()
        {
            var feed = FeedOverride;
            if (feed == null) return new SimpleWebSource(FeedUrl);

            // http(s) points at a server rather than a directory.
            AppLog.Write("update: reading releases from " + feed + " (test)");
            var isWeb = Uri.TryCreate(feed, UriKind.Absolute, out var uri)
                && uri.Scheme is "http" or "https";
            // http or https is read over the web; anything else is taken as a local directory.
            return isWeb ? new SimpleWebSource(feed) : new SimpleFileSource(new DirectoryInfo(feed));
        }

        static UpdateManager Manager()
        {
            if (!SelfUpdates) return null;
            lock (gate)
            {
                // Reused while the channel is unchanged; a Channel change builds a new manager on
                // the next call. Locked because timer threads, system events and the UI thread all
                // get here.
                if (manager != null && managerChannel == Channel) return manager;
                try
                {
                    manager = new UpdateManager(Source(),
                        new UpdateOptions { ExplicitChannel = Channel, AllowVersionDowngrade = false });
                    managerChannel = Channel;
                }
                catch (Exception ex)
                {
                    AppLog.Write("update: no update manager: " + ex.GetType().Name + ": " + ex.Message);
                    // Callers treat null as no update, and the next call tries again.
                    manager = null;
                }
                return manager;
            }
        }

        // Whether this copy updates itself at all. A Store install is updated by the Store.
        public static bool SelfUpdates => Packaged.Plan.SelfUpdates;
        public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);
        static readonly TimeSpan FirstCheckAfter = TimeSpan.FromSeconds(20);
        static readonly object gate = new();
        static UpdateManager manager;
        static string channel = "beta";
        static string managerChannel;
        static Timer timer;
    }
}
