using System.Text.Json;
using TormeTec.App.Canvas;
using TormeTec.Core;
using Action = System.Action;

namespace TormeTec.App;

/// <summary>Self-checks for the performance log and the dev build line.</summary>
internal static class DevChecks
{
    /// <summary>Every check here is registered with the caller's own <c>(what, check)</c> shape, so the
    /// output reads the same as the rest of the run. <paramref name="folder"/> is a spot it can write to.</summary>
    public static void Run(System.Action<string, System.Func<bool>> check, string folder)
    {
        // Written counts only lines appended to app.log while the encode runs, so an older "png
        // encode" line from earlier in the run cannot satisfy this.
        check("perf: a real span (png encode) is written to app.log as perf.sh reads it", () =>
        {
            using var bitmap = new SkiaSharp.SKBitmap(8, 8);
            return Written(() => Exporter.Png(bitmap, false)).TryGetValue("png encode", out var samples)
                && samples.Count == 1 && samples[0] >= 0;
        });

        // Perf.Detailed is restored in finally, so later checks see the same setting as before.
        check("perf: hot spans (drag) are written only in a perf run (TORMETEC_PERF=1)", () =>
        {
            var was = Perf.Detailed;
            try
            {
                Perf.Detailed = false;
                var quiet = Written(() => { using var s = Perf.Begin("drag"); });
                Perf.Detailed = true;
                var loud = Written(() => { using var s = Perf.Begin("drag"); });
                return !quiet.ContainsKey("drag") && loud.TryGetValue("drag", out var samples) && samples.Count == 1;
            }
            finally { Perf.Detailed = was; }
        });

        // Only "canvas render" and "drag" count as spans here: the "loaded" summary, the "search
        // 4,5" line and the rest must not add keys. Canvas render is [6, 7, 30], which gives
        // median 7 and p95 30.
        check("perf: the budget parser and statistics on a sample", () =>
        {
            var samples = PerfLog.Samples(new[]
            {
                "2026-11-26 03:10:07.320 perf: canvas render 6.0 ms",
                "2026-11-26 03:10:07.330 perf: canvas render 7.0 ms",
                "2026-11-26 03:10:07.340 perf: canvas render 30.0 ms",
                "perf: drag 2.5 ms", "perf: loaded: scale 3 ms, rail 5 ms",
                "self-check ok: perf: drag 1.0 ms", "perf: search 4,5 ms",
            });
            // A bare number is a median budget: canvas render's median of 7 is over 6. An object
            // sets each limit, so drag's median of 2.5 passes 5, but its p95 of 2.5 fails 2.
            var budgets = PerfLog.Budgets("{\"_about\": \"x\", \"canvas render\": 6, \"drag\": {\"median\": 5, \"p95\": 2}}");
            var over = PerfLog.OverBudget(samples, budgets);
            return samples.Count == 2
                && PerfLog.Median(samples["canvas render"]) == 7
                && PerfLog.P95(samples["canvas render"]) == 30
                && over.SequenceEqual(new[] { "canvas render: median 7.0 ms over 6 ms", "drag: p95 2.5 ms over 2 ms" });
        });

        // The file perf.sh ships: the budget is shared, so a renamed span that the app stops
        // writing cannot go on passing against a stale name. The app has to be built from a
        // checkout to find it; installed beside the app, the check quietly steps aside rather
        // than blocking a release that cannot have anything there to test.
        var budgetsFile = BudgetsFile();
        // A missing file passes. Otherwise every key in the budgets file must be a span name the
        // app writes.
        check($"perf: every budget names a span the app writes ({(budgetsFile == null ? "budgets file not beside this build: skipped" : Path.GetFileName(budgetsFile))})", () =>
            budgetsFile == null || PerfLog.Budgets(File.ReadAllText(budgetsFile)).Keys.All(PerfLog.Names.Contains));

        // plain is the release text; devName is the version part a dev line starts with.
        var plain = DevBuild.VersionText(null);
        var devName = DevBuild.VersionText(DevBuildInfo.From(new Dictionary<string, string> { ["BSCommit"] = "1a2b3c4" }));
        // A fixed clock keeps the ages stable: built 09:00 gives "3 hours ago", and newest seen at
        // 11:40 gives "20 minutes ago".
        var now = DateTimeOffset.Parse("2026-11-26T12:00:00Z");
        // The newest commit 1a2b3c4d5e starts with the dev commit 1a2b3c4, and the checks below
        // expect that to count as the newest code.
        var newest = DevBuildInfo.ParseNewest("1a2b3c4d5e 2026-11-26T11:40:00Z origin/windows");
        // An empty BSCommit is still a release, even when a branch is given.
        check("dev build: a release (no BSCommit) shows the version alone and no dot", () =>
            DevBuildInfo.From(new Dictionary<string, string>()) == null
            && DevBuildInfo.From(new Dictionary<string, string> { ["BSCommit"] = "", ["BSBranch"] = "windows" }) == null
            && DevBuild.Line(null, newest, now) == plain
            && !DevBuild.Dot(null, newest).HasValue);
        check("dev build: a dev build shows its commit, and green on the newest, red behind, grey unknown", () =>
        {
            var dev = DevBuildInfo.From(new Dictionary<string, string> { ["BSCommit"] = "1a2b3c4", ["BSBranch"] = "windows", ["BSBuildDate"] = "2026-11-26T09:00:00Z" });
            var behind = DevBuildInfo.ParseNewest("9f9f9f9 2026-11-26T11:40:00Z origin/windows");
            return DevBuild.Line(dev, newest, now) == $"{devName} · dev 1a2b3c4 on windows, built 3 hours ago · newest code (seen 20 minutes ago)"
                && DevBuild.Dot(dev, newest) is (52, 199, 89)
                && DevBuild.Dot(dev, behind) is (255, 59, 48)
                && DevBuild.Dot(dev, null) is (142, 142, 147);
        });

        // The redirect is restored; the rest of the run reads the real file.
        var info = DevBuild.Info;
        check(info != null ? $"dev build: this build is {info.Commit}{(info.Edited ? "+changes" : "")} on {info.Branch ?? "?"}" : "dev build: this is a release build: no dev line", () =>
        {
            // The newest-file path is pointed into the scratch folder, so this check never
            // overwrites the real one.
            var real = DevBuild.NewestFile;
            try
            {
                DevBuild.NewestFile = Path.Combine(folder, "dev-newest.txt");
                if (info == null)
                    return DevBuild.Line() == plain;
                // The newest commit written here is this build's own commit, so the dot must come
                // out green.
                File.WriteAllText(DevBuild.NewestFile, $"{info.Commit} 2026-11-26T11:40:00Z origin/windows\n");
                return DevBuild.Line().StartsWith($"{devName} · dev {info.Commit}", StringComparison.Ordinal)
                    && DevBuild.Dot(info, DevBuild.ReadNewest()) is (52, 199, 89);
            }
            finally { DevBuild.NewestFile = real; }
        });
    }

    /// <summary>
    /// Returns the perf samples from lines added to app.log while work runs. The first flush puts
    /// earlier pending spans before the line count. The second flush makes sure work's own span
    /// reaches the file.
    /// </summary>
    private static Dictionary<string, List<double>> Written(Action work)
    {
        Perf.Flush();
        var before = File.Exists(AppLog.FilePath) ? File.ReadAllLines(AppLog.FilePath).Length : 0;
        work();
        Perf.Flush();
        var lines = File.Exists(AppLog.FilePath) ? File.ReadAllLines(AppLog.FilePath) : Array.Empty<string>();
        return PerfLog.Samples(lines.Skip(Math.Min(before, lines.Length)));
    }

    /// <summary>The perf budgets file of the checkout this build came from, found by walking up from
    /// the binaries; null when there is none.</summary>
    private static string? BudgetsFile()
    {
        // Walks up to the drive root, where Parent is null. The nearest folder holding the file
        // wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "scripts", "windows", "perf-budgets.json");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
