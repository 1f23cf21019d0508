/*
 * Keeps evidence of crashes, caught exceptions and unexpected exits on disk, and uploads it as
 * reports. Start reads the previous run record to get how the last run ended, overwrites it with a
 * record for this run, hooks the exception events, and arms a one-shot timer that marks the run
 * settled. Two seconds later it calls Review, which retries the outbox and then deals with what
 * the earlier run left. Caught exceptions become capped text files that Make folds into the next
 * report built. Fatal ones become a pending JSON report, and Send moves any report into the outbox
 * before one upload attempt, while ReportFlow attaches the person's words, sends or deletes
 * pending reports, and applies a rescue choice.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;

namespace TormeTec.App;

/// Crash and bug reports. Three kinds are kept: an exception caught while the app keeps
/// running, a fatal one, and the quiet kind: the process disappearing with its destructors
/// never running (power cut, watchdog kill, Task Manager, an OS shutdown that never tells us)
/// and no other evidence.
internal static class Reports
{
    public const string BundleID = "app.tormetec.windows";
    /// <summary>
    /// Pending and outbox files older than this are deleted the next time Pending or FlushOutbox
    /// looks at them.
    /// </summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);
    /// <summary>
    /// KeepPending caps the reports Pending returns. KeepExceptions caps both the exception files
    /// StoreCaught writes and the ones PendingExceptions reads.
    /// </summary>
    private const int KeepPending = 3, KeepExceptions = 5;

    /// <summary>
    /// Every path here is recomputed from Telemetry.Folder on each access.
    /// </summary>
    private static string Root => Path.Combine(Telemetry.Folder, "Reports");
    private static string RunFile => Path.Combine(Root, "run.json");
    internal static string PendingDir => Path.Combine(Root, "pending");
    internal static string OutboxDir => Path.Combine(Root, "outbox");
    private static string ExceptionsDir => Path.Combine(Root, "exceptions");

    private static string Install => Telemetry.Store.Id(s => s.Install, (s, v) => s.Install = v);
    /// <summary>
    /// An environment URL that Telemetry.EnvUrl accepts replaces the default endpoint.
    /// </summary>
    private static string Endpoint => Telemetry.EnvUrl("TORMETEC_REPORT_URL")?.ToString() ?? "https://reports.example/v1/report";
    /// <summary>
    /// A blocked network always wins. Otherwise, setting the override URL enables uploads even in
    /// test mode or a non-release build.
    /// </summary>
    private static bool UploadAllowed => !Telemetry.NetworkBlocked &&
        (Telemetry.EnvUrl("TORMETEC_REPORT_URL") != null || (Telemetry.ReleaseBuild && !Telemetry.TestMode));

    /// <summary>
    /// Set once in Start. It is copied into each report's state, and Review uses it to decide on a
    /// Quit report.
    /// </summary>
    private static TormeTec.Core.RunRecord.Ending ending;

    public static void Start()
    {
        foreach (var dir in new[] { Root, PendingDir, OutboxDir, ExceptionsDir })
            TryIO(() => Directory.CreateDirectory(dir));

        // A missing or unreadable run.json passes null to EndingOf.
        var previous = TryRead(RunFile) is { } text ? TormeTec.Core.RunRecord.Parse(text) : null;
        ending = TormeTec.Core.RunRecord.EndingOf(previous);
        // The streak is updated from the old ending before Save replaces the old record, so the
        // order of these two steps matters.
        Telemetry.Store.Change(s => s.EarlyDeaths = TormeTec.Core.RunRecord.Streak(s.EarlyDeaths, ending));
        // Overwriting run.json here is what lets the next launch see whether this run reached
        // MarkClean.
        Save(new TormeTec.Core.RunRecord(DateTimeOffset.UtcNow, Telemetry.AppVersion, Telemetry.AppBuild.ToString()));

        AppLog.Write($"telemetry: last run ended {ending}; crash reports {(Telemetry.SendCrashReports ? "automatic" : "ask first")}, " +
            $"uploads {(UploadAllowed ? "on" : "off")}{(Telemetry.TestMode ? " (test mode)" : "")}");

        AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
        TaskScheduler.UnobservedTaskException += OnUnobserved;
        // Uses the WPF application's event when one exists, otherwise the current thread's
        // dispatcher.
        var app = System.Windows.Application.Current;
        if (app != null) app.DispatcherUnhandledException += OnDispatcher;
        else System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += OnDispatcher;

        // Fires once after SettleTime, because the period is infinite. It copies run to a local
        // first and rewrites the record with Settled only if the run is not already clean, so a
        // callback racing MarkClean does not undo Clean.
        settle = new System.Threading.Timer(_ => { var r = run; if (r is { Clean: false }) Save(r with { Settled = true }); },
            null, TormeTec.Core.RunRecord.SettleTime, Timeout.InfiniteTimeSpan);

        if (Telemetry.KeepsDyingAtLaunch)
            AppLog.Write($"telemetry: {Telemetry.Store.Read(s => s.EarlyDeaths)} launches in a row ended early");

        // The task is discarded, so Start returns at once and Review runs on the thread pool.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            await Review().ConfigureAwait(false);
        });
    }

    private static System.Threading.Timer? settle;
    /// <summary>
    /// The last record passed to Save, which later rewrites derive from with `with`.
    /// </summary>
    private static TormeTec.Core.RunRecord? run;
    private static Exception? written;   // already saved as fatal; the handler skips it

    /// <summary>
    /// If Start never ran, run is null and only the log line is written.
    /// </summary>
    public static void MarkClean()
    {
        settle?.Dispose();
        if (run is { } r) Save(r with { Clean = true });
        AppLog.Write("quit");
    }

    /// <summary>
    /// The in-memory record is updated even when the file write fails.
    /// </summary>
    private static void Save(TormeTec.Core.RunRecord r) { run = r; TryIO(() => File.WriteAllText(RunFile, r.ToJson())); }

    /// Retries the outbox, then deals with what an earlier run left: kept crash reports go
    /// out when sending is automatic; otherwise a caught exception or a run that vanished
    /// is reported.
    private static async Task Review()
    {
        // The outbox is flushed before anything new is queued, so older reports go first.
        await FlushOutbox().ConfigureAwait(false);
        var pending = Pending();
        if (pending.Count > 0)
        {
            AppLog.Write($"telemetry: {pending.Count} crash report(s) from an earlier run: {pending[0].Summary}");
            // When asking first, pending reports are only logged here and left for the dialog. In
            // both modes the kept exceptions and a vanished run are not looked at.
            if (Telemetry.SendCrashReports) SendPending(null, null, true);
            return;
        }
        if (!Telemetry.SendCrashReports) return;   // asking first and nothing kept: nothing to ask
        // Make folds the kept exception texts into this report, and Send then deletes them. A
        // vanished run is reported only when no exceptions were kept.
        if (PendingExceptions().Count > 0) Send(Make(TormeTec.Core.ReportKind.Exception,
            "An error was caught while TormeTec kept running"));
        else if (ending == TormeTec.Core.RunRecord.Ending.Unexpected)
            Send(Make(TormeTec.Core.ReportKind.Quit, "The last run ended without a normal quit and without a crash report"));
    }

    // ---- an exception just caught -----------------------------------------------------

    private static void OnDispatcher(object? o, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // A dispatcher exception already marked handled is kept as caught evidence; an unhandled
        // one is treated as fatal.
        if (e.Handled) StoreCaught(e.Exception, "ui thread, handled");
        else StoreFatal(e.Exception, "ui thread");
    }
    private static void OnUnhandled(object? o, UnhandledExceptionEventArgs e)
    {
        // A thrown non-Exception object is wrapped so the rest of the path can treat it like an
        // exception.
        var ex = e.ExceptionObject as Exception ?? new Exception("non-exception thrown: " + e.ExceptionObject);
        // Reference comparison skips an exception that StoreFatal already wrote from the
        // dispatcher path and that then reaches the AppDomain event.
        if (ex == written) return;
        if (e.IsTerminating) StoreFatal(ex, "unhandled"); else StoreCaught(ex, "unhandled, not terminating");
    }
    private static void OnUnobserved(object? o, UnobservedTaskExceptionEventArgs e) => StoreCaught(e.Exception, "unobserved task");

    internal static void StoreFatal(Exception ex, string where)
    {
        // Set before anything can fail, so the AppDomain handler skips this exception even if
        // writing the report fails.
        written = ex;
        // The catch-all keeps a crash handler from throwing while the process is already failing.
        try
        {
            AppLog.Write($"uncaught exception ({where}) {ex.GetType().FullName}: {ex.Message}");
            var report = BuildCrash(ex, where);
            TryIO(() => Directory.CreateDirectory(PendingDir));
            TryIO(() => File.WriteAllBytes(Path.Combine(PendingDir, report.Id + ".json"), report.Encoded()));
            ClearExceptions();    // the kept evidence is already inside
        }
        catch { }
    }

    internal static void StoreCaught(Exception ex, string where)
    {
        try
        {
            AppLog.Write($"caught exception ({where}) {ex.GetType().FullName}: {ex.Message}");
            TryIO(() =>
            {
                Directory.CreateDirectory(ExceptionsDir);
                // Once five files exist, newer exceptions are dropped and the earliest are kept.
                if (Directory.GetFiles(ExceptionsDir).Length >= KeepExceptions) return;
                // The Unix-millisecond prefix makes the ordinal name sort in PendingExceptions
                // chronological.
                File.WriteAllText(Path.Combine(ExceptionsDir, $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid():N}.txt"),
                    Scrubbed(TormeTec.Core.ExceptionText.Describe(ex, fatal: false, where)));
            });
        }
        catch { }
    }

    internal static TormeTec.Core.Report BuildCrash(Exception ex, string where)
    {
        // Make already put any kept exceptions into r.Exception. For example, with two kept the
        // result is main, then e1, then e2, each separated by a blank line.
        var r = Make(TormeTec.Core.ReportKind.Crash, Scrubbed(TormeTec.Core.ExceptionText.Summary(ex)));
        var main = Scrubbed(TormeTec.Core.ExceptionText.Describe(ex, fatal: true, where));
        // the evidence kept along the way, in the order it was seen, first the fatal one
        r.Exception = r.Exception == null ? main : main + "\n\n" + r.Exception;
        return r;
    }

    internal static TormeTec.Core.Report Make(TormeTec.Core.ReportKind kind, string summary)
    {
        var os = Environment.OSVersion.Version;
        TormeTec.Core.Report r = new()
        {
            Kind = kind,
            App = new(Telemetry.AppVersion, Telemetry.AppBuild.ToString(), BundleID, Commit()),
            System = new($"Windows {TormeTec.Core.UsageStats.WindowsVersion(os.Major, os.Minor, os.Build)[..^2]} ({os.Major}.{os.Minor}.{os.Build})",
                Model(), Arch(RuntimeInformation.ProcessArchitecture),
                System.Globalization.CultureInfo.CurrentCulture.Name.Replace('-', '_'),
                (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0), Screens()),
            Install = Install, Summary = summary, Log = Scrubbed(LogTail()),
            State = new()
            {
                ["platform"] = "windows",
                ["osArch"] = Arch(RuntimeInformation.OSArchitecture),
                ["dotnet"] = RuntimeInformation.FrameworkDescription,
                ["lastRunEnded"] = ending.ToString(),
                ["uptime"] = $"{(int)(DateTimeOffset.UtcNow - Telemetry.Launched).TotalSeconds} s",
                ["sendAutomatically"] = Telemetry.SendCrashReports.ToString(),
                ["testMode"] = Telemetry.TestMode.ToString(),
            },
        };
        // The kept files are only read here; Send or StoreFatal deletes them afterwards.
        var evidence = PendingExceptions();
        if (evidence.Count > 0) r.Exception = string.Join("\n\n", evidence);
        return r;
    }

    /// <summary>
    /// Architectures not listed fall back to their lowercased enum name, for example Arm becomes
    /// arm.
    /// </summary>
    private static string Arch(Architecture a) => a switch
    {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        var other => other.ToString().ToLowerInvariant()
    };

    /// The short commit of this build, from the informational version
    /// (1.4.22+abcdef0).
    private static string Commit()
    {
        var v = typeof(Reports).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "";
        // Without a '+' the commit is empty. Otherwise hex digits are taken up to the first
        // non-hex character, at most 40, so "1.4.22+abc.x" gives "abc".
        var plus = v.IndexOf('+');
        return plus < 0 ? "" : new string(v[(plus + 1)..].TakeWhile(Uri.IsHexDigit).Take(40).ToArray());
    }

    private static string Model()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            var vendor = (key?.GetValue("SystemManufacturer") as string ?? "").Trim();
            var product = (key?.GetValue("SystemProductName") as string ?? "").Trim();
            // Empty parts are skipped, so a missing manufacturer leaves just the product name. Any
            // failure, or both parts empty, gives "unknown".
            var model = string.Join(" ", new[] { vendor, product }.Where(s => s.Length > 0));
            return model.Length > 0 ? model : "unknown";
        }
        catch { return "unknown"; }
    }

    private static List<string> Screens()
    {
        try
        {
            return Capture.Freezer.Monitors()
                .Select(m => $"{m.Bounds.Width}x{m.Bounds.Height}@{m.Scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}")
                .ToList();
        }
        catch { return new(); }
    }

    private static string LogTail(int bytes = 64000)
    {
        try
        {
            // The sharing flags let the log be read while its writer still has it open.
            using var fs = new FileStream(AppLog.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // For a 100000-byte log the read starts at 100000 - 64000 - 4 = 35996; a shorter log
            // is read from the start, and LogText.Tail trims the text.
            var start = Math.Max(0, fs.Length - bytes - 4);
            fs.Seek(start, SeekOrigin.Begin);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            return TormeTec.Core.LogText.Tail(sr.ReadToEnd(), bytes);
        }
        catch { return ""; }
    }

    /// <summary>
    /// The user profile path, user name and machine name are passed to Scrub.Windows for every text
    /// that goes into a report.
    /// </summary>
    internal static string Scrubbed(string text) =>
        TormeTec.Core.Scrub.Windows(text, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.UserName, Environment.MachineName);

    // ---- kept until they can be reported ---------------------------------------------

    private static List<string> PendingExceptions()
    {
        try
        {
            // A missing folder or an IO or permission error gives an empty list, so reports are
            // still built without the evidence.
            return !Directory.Exists(ExceptionsDir) ? new()
                : Directory.GetFiles(ExceptionsDir)
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .Take(KeepExceptions)
                    .Select(File.ReadAllText).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(); }
    }

    private static void ClearExceptions() => TryIO(() =>
    {
        if (!Directory.Exists(ExceptionsDir)) return;
        foreach (var file in Directory.GetFiles(ExceptionsDir)) File.Delete(file);
    });

    /// Reports waiting for an answer, oldest dropped past the cap so one bad install
    /// can't fill the user's disk.
    internal static List<TormeTec.Core.Report> Pending()
    {
        // Files come newest first. The first three files that are younger than MaxAge and parse
        // are kept, and every other file is deleted. For example, with five valid recent files the
        // two oldest are removed.
        var files = Files(PendingDir);
        var kept = new List<TormeTec.Core.Report>();
        foreach (var f in files)
        {
            if (kept.Count >= KeepPending || DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > MaxAge)
                TryIO(() => File.Delete(f));
            else if (TryRead(f) is { } json && TormeTec.Core.Report.Parse(json) is { } r) kept.Add(r);
            else TryIO(() => File.Delete(f));
        }
        return kept;
    }

    /// Adds the person's words and, for the always option, the setting, before anything
    /// leaves this machine.
    internal static void SendPending(string? comment, string? contact, bool always)
    {
        // This can only turn automatic sending on, never off.
        if (always) Telemetry.SendCrashReports = true;
        foreach (var r in Pending())
        {
            r.Comment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
            r.Contact = string.IsNullOrWhiteSpace(contact) ? null : contact.Trim();
            // Deleting the pending file before Send writes the outbox copy moves the report rather
            // than duplicating it.
            TryIO(() => File.Delete(Path.Combine(PendingDir, r.Id + ".json")));
            Send(r);
        }
    }

    /// The manual "Report a Problem".
    internal static void SendFeedback(string? comment, string? contact)
    {
        var r = Make(TormeTec.Core.ReportKind.Feedback, "Report a Problem");
        r.Comment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
        r.Contact = string.IsNullOrWhiteSpace(contact) ? null : contact.Trim();
        Send(r);
    }

    /// Writes the report to the outbox and tries once, off the calling thread. Nothing is
    /// lost if the send fails: it stays there and goes out on a later launch. Exceptions
    /// kept alongside are reported now, so they leave with this one.
    internal static void Send(TormeTec.Core.Report report)
    {
        // The report is on disk before the upload is attempted, so a failed or interrupted upload
        // leaves the outbox copy for FlushOutbox.
        var data = Queue(report);
        ClearExceptions();
        _ = Task.Run(async () =>
        {
            // On success the outbox copy is removed; otherwise it waits for a later launch or ages
            // out.
            var off = await Upload(data, report.Id).ConfigureAwait(false);
            if (off) TryIO(() => File.Delete(Path.Combine(OutboxDir, report.Id + ".json")));
            // The log uses the first eight characters of the report Id.
            AppLog.Write($"report {TormeTec.Core.Report.Kind2String(report.Kind)} {report.Id[..8]} {(off ? "sent" : UploadAllowed ? "kept for later" : "kept, uploads off")}");
        });
    }

    internal static byte[] Queue(TormeTec.Core.Report report)
    {
        // The bytes are returned even when the write fails, so Send still tries to upload them.
        var data = report.Encoded();
        TryIO(() =>
        {
            Directory.CreateDirectory(OutboxDir);
            File.WriteAllBytes(Path.Combine(OutboxDir, report.Id + ".json"), data);
        });
        return data;
    }

    /// Every kept report gets another try each launch, until it goes through or ages out.
    internal static async Task FlushOutbox()
    {
        // Uploads run one at a time, in the newest-first order Files returns.
        foreach (var f in Files(OutboxDir))
        {
            var id = Path.GetFileNameWithoutExtension(f);
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > MaxAge || !TormeTec.Core.ReportUpload.IsValidId(id))
            { TryIO(() => File.Delete(f)); continue; }   // a name that isn't ours must not shape the URL
            byte[] data;
            // A file that cannot be read is skipped but not deleted, so it is tried again next
            // launch.
            try { data = File.ReadAllBytes(f); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            if (await Upload(data, id).ConfigureAwait(false)) TryIO(() => File.Delete(f));
        }
    }

    internal static HttpRequestMessage Request(byte[] data, string id, string? endpoint = null)
    {
        // A PUT to the URL that ReportUpload.Url builds from the Id and the endpoint; the optional
        // endpoint argument overrides the configured one.
        var req = new HttpRequestMessage(HttpMethod.Put, TormeTec.Core.ReportUpload.Url(id, endpoint ?? Endpoint));
        req.Headers.Add("X-TormeTec-Report", "1");
        // The hex SHA-256 of the exact body bytes is sent in this header.
        req.Headers.Add("x-amz-content-sha256", TormeTec.Core.ReportUpload.Sha256Hex(data));
        req.Content = new ByteArrayContent(data);
        req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        req.Content.Headers.ContentLength = data.Length;
        return req;
    }

    private static async Task<bool> Upload(byte[] data, string id)
    {
        // Declined uploads return false without a request, so the report stays in the outbox until
        // it ages out. That happens when uploads are off, the Id is invalid, or the body exceeds 1
        // MiB (1048576 bytes).
        if (!UploadAllowed || !TormeTec.Core.ReportUpload.IsValidId(id) || data.Length > 1048576) return false;
        var status = await Telemetry.SendAsync(Request(data, id)).ConfigureAwait(false);
        // Any 2xx status counts as sent.
        return status is >= 200 and < 300;
    }

    private static List<string> Files(string dir)
    {
        try
        {
            // Only .json files are listed, newest first by write time; IO or permission errors
            // give an empty list.
            return !Directory.Exists(dir) ? new()
                : Directory.GetFiles(dir, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(); }
    }

    private static string? TryRead(string path) { try { return File.Exists(path) ? File.ReadAllText(path) : null; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; } }
    /// <summary>
    /// Only IO and permission errors are swallowed; any other exception propagates to the caller.
    /// </summary>
    private static void TryIO(Action a) { try { a(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}

/// The rest of the reporting flow: the person-facing toggle and dialog live in the
/// settings; this is everything underneath it.
internal static class ReportFlow
{
    public enum Rescue { SendAndCheck, ResetSettings, JustOpen }

    /// <summary>
    /// Stored in Prefs, so the contact is remembered across launches.
    /// </summary>
    public static string Contact { get => Prefs.ReportContact; set => Prefs.ReportContact = value; }

    public static TormeTec.Core.Report FeedbackReport() =>
        Reports.Make(TormeTec.Core.ReportKind.Feedback, "Report a Problem");

    public static IReadOnlyList<TormeTec.Core.Report> WithWords(IReadOnlyList<TormeTec.Core.Report> reports, string comment, string contact)
    {
        // The reports are changed in place and the same list is returned. Text that is empty after
        // trimming is stored as null.
        var c = comment.Trim(); var k = contact.Trim();
        foreach (var r in reports) { r.Comment = c.Length == 0 ? null : c; r.Contact = k.Length == 0 ? null : k; }
        return reports;
    }

    /// Exactly what leaves this machine, for the dialog to show under "What is sent".
    public static string Details(IReadOnlyList<TormeTec.Core.Report> reports) =>
        string.Join("\n\n", reports.Select(r => System.Text.Encoding.UTF8.GetString(r.Encoded(indent: true))));

    /// <summary>
    /// Unlike SendPending, this can also turn automatic sending off when always is false. The
    /// contact is saved even for feedback.
    /// </summary>
    public static void Send(IReadOnlyList<TormeTec.Core.Report> reports, string comment, string contact, bool crash, bool always)
    {
        if (crash) Telemetry.SendCrashReports = always;
        Contact = contact.Trim();
        foreach (var r in WithWords(reports, comment, contact))
        {
            // The pending copy is deleted before Reports.Send writes the outbox copy.
            if (crash) Forget(r);
            Reports.Send(r);
        }
        AppLog.Write($"report: {reports.Count} sent from the window{(crash ? $", automatic from now on: {always}" : "")}");
        App.Toast("Thank you: the report is on its way.");
    }

    public static void DontSend(IReadOnlyList<TormeTec.Core.Report> reports)
    {
        // declining deletes it: the person already answered, and the promise was that
        // nothing leaves this machine
        foreach (var r in reports) Forget(r);
        AppLog.Write($"report: {reports.Count} crash report(s) not sent");
    }

    /// <summary>
    /// A file that is already gone or locked is ignored.
    /// </summary>
    private static void Forget(TormeTec.Core.Report r)
    { try { File.Delete(Path.Combine(Reports.PendingDir, r.Id + ".json")); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }

    public static void Apply(Rescue choice)
    {
        AppLog.Write($"rescue: {choice}");
        // The early-death streak is cleared for every choice, including JustOpen, which does
        // nothing else.
        Telemetry.Store.Change(s => s.EarlyDeaths = 0);
        switch (choice)
        {
            case Rescue.SendAndCheck:
                // With nothing pending, a new Quit report describes the repeated launch failures.
                if (Reports.Pending().Count > 0) Telemetry.SendPending(null, null, false);
                else Reports.Send(Reports.Make(TormeTec.Core.ReportKind.Quit, "TormeTec quit at launch several times in a row"));
                // The returned task is not awaited.
                Updates.CheckAsync();
                break;
            case Rescue.ResetSettings:
                Prefs.Reset();
                break;
        }
    }
}
