using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace TormeTec.App;

/// What leaves this machine on its own, and what it may leave with: the two switches on the Privacy
/// page (usage statistics, crash reports sent without asking), the counts behind the statistics, the
/// install's random id and the launches that died early, kept in telemetry.json beside the reports.
/// Every request goes through <see cref="SendAsync"/>, which counts it and holds it back while the
/// network is blocked, so a self-check can prove nothing was sent.
internal static class Telemetry
{
    /// Set by the self-checks: the folder kept instead of the app's own.
    public static string? FolderOverride { get; set; }

    /// Where the reports and telemetry.json live.
    public static string Folder => FolderOverride ?? AppLog.Folder;

    /// Set by the self-checks: nothing goes out, and nothing counts as an attempt.
    public static bool NetworkBlocked { get; set; }

    /// How many requests were really tried since launch.
    public static int Attempts => Volatile.Read(ref attempts);
    private static int attempts;

    /// When this process started.
    public static readonly DateTimeOffset Launched = StartTime();

    /// A self-check run, or a run told it is one: nothing may go to the real services.
    public static bool TestMode => Updates.IsAutopilot || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORMETEC_TEST"));

    /// A build made for people: optimised, and not a development build.
    public static bool ReleaseBuild =>
#if DEBUG
        false;
#else
        DevBuild.Info is null;
#endif

    /// The app's version, three parts.
    public static string AppVersion => App.Version;

    /// The build number the release carries as the fourth part of its file version; 0 on a build made
    /// without one.
    public static int AppBuild { get; } = BuildNumber();

    /// A service address from the environment, for pointing a debug run at a local server: only an
    /// absolute http or https address counts.
    public static Uri? EnvUrl(string name) =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(name), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri : null;

    /// "Share anonymous usage statistics", on the Privacy page.
    public static bool ShareStats
    {
        get => Store.Read(s => s.ShareStats);
        set
        {
            Store.Change(s => s.ShareStats = value);
            AppLog.Write($"telemetry: usage statistics {(value ? "shared" : "not shared")}");
        }
    }

    /// "Send crash reports automatically"; off, the person is asked each time.
    public static bool SendCrashReports
    {
        get => Store.Read(s => s.SendCrashReports);
        set => Store.Change(s => s.SendCrashReports = value);
    }

    /// Three launches in a row ended before they settled: the rescue is offered.
    public static bool KeepsDyingAtLaunch => Store.Read(s => s.EarlyDeaths) >= TormeTec.Core.RunRecord.LoopLimit;

    /// The crash reports an earlier run kept, waiting for the person's answer.
    public static List<TormeTec.Core.Report> PendingReports => Reports.Pending();

    /// Sends the kept crash reports with what the person added.
    public static void SendPending(string? comment, string? contact, bool always) => Reports.SendPending(comment, contact, always);

    /// Counts one use of something the statistics count (a capture, a copy, a save, a comment), and sends
    /// the counts when they are due and the person shares them.
    public static void Record(string what)
    {
        Store.Change(s => s.Counts[what] = s.Counts.GetValueOrDefault(what) + 1);
        if (!ShareStats || !StatsAllowed) return;
        var (counts, since) = Store.Read(s => (new Dictionary<string, int>(s.Counts), s.StatsSent));
        if (!TormeTec.Core.UsageStats.Due(counts, since, DateTimeOffset.UtcNow)) return;
        Store.Change(s => { s.Counts.Clear(); s.StatsSent = DateTimeOffset.UtcNow; });
        _ = SendStats(counts, since);
    }

    private static bool StatsAllowed => !NetworkBlocked &&
        (EnvUrl("TORMETEC_STATS_URL") != null || (ReleaseBuild && !TestMode));

    private static async Task SendStats(Dictionary<string, int> counts, DateTimeOffset? since)
    {
        var os = Environment.OSVersion.Version;
        var body = TormeTec.Core.UsageStats.Body(Store.Id(s => s.Stats, (s, v) => s.Stats = v), AppVersion,
            TormeTec.Core.UsageStats.WindowsVersion(os.Major, os.Minor, os.Build), since, counts);
        var req = new HttpRequestMessage(HttpMethod.Post, EnvUrl("TORMETEC_STATS_URL") ?? new Uri("https://stats.example/v1/usage"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        var status = await SendAsync(req).ConfigureAwait(false);
        if (status is >= 200 and < 300) return;
        // Not taken: the counts go back, to leave with the next send.
        Store.Change(s =>
        {
            foreach (var (what, n) in counts) s.Counts[what] = s.Counts.GetValueOrDefault(what) + n;
            s.StatsSent = since;
        });
        AppLog.Write($"telemetry: usage statistics kept for later ({(status == 0 ? "no answer" : status.ToString())})");
    }

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// Sends one request and answers its status, 0 when there was no answer or the network is blocked.
    public static async Task<int> SendAsync(HttpRequestMessage request)
    {
        using (request)
        {
            if (NetworkBlocked) return 0;
            Interlocked.Increment(ref attempts);
            try
            {
                using var response = await http.SendAsync(request).ConfigureAwait(false);
                return (int)response.StatusCode;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                AppLog.Write($"telemetry: {request.RequestUri?.Host} not reached ({e.GetType().Name})");
                return 0;
            }
        }
    }

    private static DateTimeOffset StartTime()
    {
        try { return new DateTimeOffset(System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime(), TimeSpan.Zero); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { return DateTimeOffset.UtcNow; }
    }

    private static int BuildNumber()
    {
        var file = typeof(Telemetry).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        return Version.TryParse(file, out var v) && v.Revision > 0 ? v.Revision : 0;
    }

    /// What telemetry.json keeps.
    internal sealed class State
    {
        public string? Install { get; set; }
        public string? Stats { get; set; }
        public int EarlyDeaths { get; set; }
        public bool ShareStats { get; set; } = true;
        public bool SendCrashReports { get; set; }
        public Dictionary<string, int> Counts { get; set; } = new();
        public DateTimeOffset? StatsSent { get; set; }
    }

    /// telemetry.json, read and written whole under one lock, in whichever folder is current.
    public static readonly StateStore Store = new();

    internal sealed class StateStore
    {
        private readonly object gate = new();
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        private static string FilePath => Path.Combine(Folder, "telemetry.json");

        public T Read<T>(Func<State, T> read)
        {
            lock (gate) return read(Load());
        }

        public void Change(Action<State> change)
        {
            lock (gate)
            {
                var s = Load();
                change(s);
                try
                {
                    Directory.CreateDirectory(Folder);
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(s, Options));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    AppLog.Write("telemetry: telemetry.json not written: " + e.Message);
                }
            }
        }

        /// A random id kept under one of the state's names, made the first time it is asked for.
        public string Id(Func<State, string?> get, Action<State, string> set)
        {
            lock (gate)
            {
                if (Read(get) is { Length: > 0 } kept) return kept;
                var made = Guid.NewGuid().ToString("D").ToUpperInvariant();
                Change(s => set(s, made));
                return made;
            }
        }

        private static State Load()
        {
            try
            {
                return File.Exists(FilePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) ?? new State() : new State();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                return new State();
            }
        }
    }
}
