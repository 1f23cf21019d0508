/*
 * Exercises telemetry with the network blocked and its files redirected under folder, checking
 * each piece through check. Attempts is read at the start and compared after counting and at the
 * end, to show nothing tried to leave. ShareStats and the early-death count are put back in
 * finally blocks, while the capture count and the install id stay. The install id is read first
 * because the report made later must carry it.
 */
using System.IO;
using System.Net.Http;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// What leaves this machine on its own, checked without anything leaving: the kept state and its
/// random id, the counts behind the usage statistics, the early-death count that brings up the
/// rescue, and a report's trip out (its address, its hash, the outbox that keeps it while it can't
/// go), all with the network blocked.
/// </summary>
internal static class TelemetryChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // ??= keeps a folder override that is already set.
        Telemetry.FolderOverride ??= Path.Combine(folder, "telemetry");
        Telemetry.NetworkBlocked = true;
        var attempts = Telemetry.Attempts;

        // The first call creates and saves the id if there is none; the second must return the
        // same one, and telemetry.json must exist.
        var install = Telemetry.Store.Id(s => s.Install, (s, v) => s.Install = v);
        check($"telemetry: the install has one random id, kept ({install[..8]}…)", () =>
            ReportUpload.IsValidId(install) && Telemetry.Store.Id(s => s.Install, (s, v) => s.Install = v) == install
            && File.Exists(Path.Combine(Telemetry.Folder, "telemetry.json")));

        var shared = Telemetry.ShareStats;
        try
        {
            Telemetry.ShareStats = false;
            var off = Telemetry.ShareStats;
            Telemetry.ShareStats = true;
            check("telemetry: Share anonymous usage statistics is kept as switched", () => !off && Telemetry.ShareStats);
        }
        finally { Telemetry.ShareStats = shared; }

        // Compared relative to what is stored, so two Records turn 5 into 7.
        var before = Telemetry.Store.Read(s => s.Counts.GetValueOrDefault("capture"));
        Telemetry.Record("capture");
        Telemetry.Record("capture");
        var after = Telemetry.Store.Read(s => s.Counts.GetValueOrDefault("capture"));
        check($"telemetry: a capture is counted, and nothing else about it ({before} → {after})", () =>
            after == before + 2 && Telemetry.Attempts == attempts);

        var deaths = Telemetry.Store.Read(s => s.EarlyDeaths);
        try
        {
            // The streak starts from LoopLimit - 2 plus one death and must not yet trigger; one
            // more death must trigger it, and a Clean ending must clear it.
            Telemetry.Store.Change(s => s.EarlyDeaths = RunRecord.Streak(RunRecord.LoopLimit - 2, RunRecord.Ending.DiedAtLaunch));
            var twice = Telemetry.KeepsDyingAtLaunch;
            Telemetry.Store.Change(s => s.EarlyDeaths = RunRecord.Streak(s.EarlyDeaths, RunRecord.Ending.DiedAtLaunch));
            var thrice = Telemetry.KeepsDyingAtLaunch;
            Telemetry.Store.Change(s => s.EarlyDeaths = RunRecord.Streak(s.EarlyDeaths, RunRecord.Ending.Clean));
            check("telemetry: three early deaths in a row bring the rescue, and a clean run ends the streak", () =>
                !twice && thrice && !Telemetry.KeepsDyingAtLaunch);
        }
        finally { Telemetry.Store.Change(s => s.EarlyDeaths = deaths); }

        // Written before Make so the report's log contains this line.
        AppLog.Write("telemetry self-check: a line for the report's log");
        var report = Reports.Make(ReportKind.Feedback, "telemetry self-check");
        var data = report.Encoded();
        // The request is disposed after the check, which needs the PUT method, the URL from
        // ReportUpload.Url, the SHA-256 header of the encoded bytes, and a log of at most 64000
        // UTF-8 bytes.
        using (var request = Reports.Request(data, report.Id, "https://reports.selfcheck.test/v1/report"))
            check("telemetry: a report is put to its own address with its hash, and carries the log's end", () =>
                request.Method == HttpMethod.Put
                && request.RequestUri == ReportUpload.Url(report.Id, "https://reports.selfcheck.test/v1/report")
                && request.Headers.GetValues("x-amz-content-sha256").Single() == ReportUpload.Sha256Hex(data)
                && report.Install == install && report.Log.Contains("telemetry self-check")
                && System.Text.Encoding.UTF8.GetByteCount(report.Log) <= 64000);

        Reports.Queue(report);
        var kept = Path.Combine(Reports.OutboxDir, report.Id + ".json");
        // With the network blocked the flush cannot send, so the queued file must remain byte for
        // byte.
        Reports.FlushOutbox().GetAwaiter().GetResult();
        check("telemetry: with the network off a report stays in the outbox for a later launch", () =>
            File.Exists(kept) && File.ReadAllBytes(kept).SequenceEqual(data));
        // Removed so this report does not sit in the outbox after the check.
        File.Delete(kept);

        check("telemetry: nothing was sent", () => Telemetry.Attempts == attempts);
    }
}
