/*
 * Checks the parts a report is built from: LogText.Tail trims a log to a byte budget on whole
 * lines, ReportUpload checks ids and builds URLs and digests, UsageStats names the Windows
 * version, builds the counts body and decides when a send is due, and PerfLog reads timing lines,
 * takes medians and 95th percentiles and compares them with budgets.
 */
namespace TormeTec.Core.Tests;

/// <summary>Core job 14: the parts a report is made of on its way out, and the performance log it reads.</summary>
public class ReportPartsTests
{
    [Fact]
    public void LogTailKeepsWholeLinesWithinTheBytes()
    {
        var log = "first line\nsecond line é\nthird\n";
        Assert.Equal(log, LogText.Tail(log, 1000));
        // Twelve bytes hold "third\n" at 6 bytes but not the second line too, which is 15 bytes
        // because "é" takes two in UTF-8, so only the last line is kept.
        var tail = LogText.Tail(log, 12);
        Assert.Equal("third\n", tail);
        // Each "é" takes two bytes, so the tail of a long run of them must still come to no more
        // than 21 bytes.
        Assert.True(System.Text.Encoding.UTF8.GetByteCount(LogText.Tail(new string('é', 50) + "\nend", 21)) <= 21);
    }

    [Fact]
    public void ReportUploadTakesOnlyReportIds()
    {
        var id = new Report().Id;
        Assert.True(ReportUpload.IsValidId(id));
        Assert.False(ReportUpload.IsValidId("../../etc"));
        // The lower-cased form of a valid id is refused, so ids are checked case by case.
        Assert.False(ReportUpload.IsValidId(id.ToLowerInvariant()));
        Assert.Equal("https://reports.example/v1/report/" + id + ".json", ReportUpload.Url(id, "https://reports.example/v1/report/").ToString());
        Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", ReportUpload.Sha256Hex([]));
    }

    [Fact]
    public void UsageStatsNamesWindowsAndCounts()
    {
        // Both versions are major 10; build 22631 is named 11.0 and 19045 is named 10.0.
        Assert.Equal("11.0", UsageStats.WindowsVersion(10, 0, 22631));
        Assert.Equal("10.0", UsageStats.WindowsVersion(10, 0, 19045));
        var counts = new Dictionary<string, int> { ["save"] = 0, ["capture"] = 2 };
        // The zero "save" count is left out of the body, and the null argument adds no field.
        Assert.Equal("{\"id\":\"x\",\"app\":\"1.0.0\",\"os\":\"11.0\",\"platform\":\"windows\",\"counts\":{\"capture\":2}}",
            UsageStats.Body("x", "1.0.0", "11.0", null, counts));
        var now = DateTimeOffset.UtcNow;
        // With no earlier send the stats are due; one hour after the last send they are not.
        Assert.True(UsageStats.Due(counts, null, now));
        Assert.False(UsageStats.Due(counts, now.AddHours(-1), now));
    }

    [Fact]
    public void PerfLogReadsSpansAndBudgets()
    {
        // A leading timestamp is allowed, and the "hang" line with no time in ms gives no sample.
        var samples = PerfLog.Samples(new[]
        {
            "2026-11-26T03:10:07.320Z perf: canvas render 6.0 ms", "perf: canvas render 7.0 ms", "perf: canvas render 30.0 ms",
            "perf: hang at: no span", "self-check ok: perf: drag 1.0 ms", PerfLog.Format("drag", 2.5),
        });
        Assert.Equal(new[] { "canvas render", "drag" }, samples.Keys);
        // Of 6, 7 and 30 the median is 7 and the 95th percentile is the top value, 30.
        Assert.Equal(7, PerfLog.Median(samples["canvas render"]));
        Assert.Equal(30, PerfLog.P95(samples["canvas render"]));
        // A plain number budgets the median only and an object budgets median and p95, while
        // "_about" adds nothing; drag's 2.5 is under its median budget of 5 but over its p95
        // budget of 2.
        var over = PerfLog.OverBudget(samples, PerfLog.Budgets("{\"_about\":\"x\",\"canvas render\":6,\"drag\":{\"median\":5,\"p95\":2}}"));
        Assert.Equal(new[] { "canvas render: median 7.0 ms over 6 ms", "drag: p95 2.5 ms over 2 ms" }, over);
        Assert.Contains("canvas warm-up", PerfLog.Names);
        Assert.True(PerfLog.Hot.All(PerfLog.Names.Contains));
    }
}
