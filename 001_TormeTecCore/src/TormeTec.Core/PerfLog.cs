using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TormeTec.Core;

/// <summary>
/// The performance lines of the app's log, written and read. A span is one line,
/// <c>perf: {name} {ms} ms</c>, after the log's time stamp; a hang is the span named <c>hang</c>. What
/// perf.sh compares with the budgets file is read here: the samples of each span, their median and
/// 95th percentile, and the spans over their budget.
/// </summary>
public static class PerfLog
{
    /// <summary>The spans that happen on every mouse move or keystroke: logged only in a perf run.</summary>
    public static readonly IReadOnlySet<string> Hot = new HashSet<string>(StringComparer.Ordinal)
    {
        "drag", "canvas render", "lens render", "edge glass render",
    };

    /// <summary>Every span the app writes, hot or not. A budget must name one of these.</summary>
    public static readonly IReadOnlySet<string> Names = new HashSet<string>(StringComparer.Ordinal)
    {
        "canvas render", "canvas warm-up", "colors", "drag", "edge glass render", "export render", "hang",
        "history open", "history save", "labels", "lens render", "ocr", "ocr-other", "open canvas",
        "open earlier capture", "overlay shown", "pdf import", "pdf overlay open", "png encode",
        "screen freeze", "share encode", "shot context", "thumbnail",
    };

    // The log's stamp (ISO, or date and time with a space) or nothing, then the span. A name never
    // holds a colon, so "perf: hang at: …" and "perf: loaded: …" are not spans, and the time is
    // written with a point.
    private static readonly Regex Line = new(
        @"^(?:\d{4}-\d{2}-\d{2}[T ][\d:.]+Z?\s+)?perf: (?<name>[^:]+?) (?<ms>\d+(?:\.\d+)?) ms\s*$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>One span as the log writes it.</summary>
    public static string Format(string name, double ms) =>
        "perf: " + name + " " + ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms";

    /// <summary>A line's span: its name and its time. False for any other line.</summary>
    public static bool TryParse(string line, out string name, out double ms)
    {
        var m = Line.Match(line ?? "");
        if (m.Success && double.TryParse(m.Groups["ms"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out ms))
        {
            name = m.Groups["name"].Value;
            return true;
        }
        name = "";
        ms = 0;
        return false;
    }

    /// <summary>Each span's times in the order they were written, by name in the order first seen.</summary>
    public static Dictionary<string, List<double>> Samples(IEnumerable<string> lines)
    {
        var samples = new Dictionary<string, List<double>>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            if (!TryParse(line, out var name, out var ms)) continue;
            if (!samples.TryGetValue(name, out var list)) samples[name] = list = new List<double>();
            list.Add(ms);
        }
        return samples;
    }

    /// <summary>The hangs written: how long each one held the UI thread, in ms.</summary>
    public static List<double> Hangs(IEnumerable<string> lines) =>
        Samples(lines).TryGetValue("hang", out var hangs) ? hangs : new List<double>();

    /// <summary>The middle time, or the mean of the two middle ones.</summary>
    public static double Median(IReadOnlyList<double> samples)
    {
        if (samples.Count == 0) return 0;
        var sorted = samples.OrderBy(s => s).ToList();
        var mid = sorted.Count / 2;
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }

    /// <summary>The 95th percentile, nearest rank: the time that 95 in 100 samples are at or under.</summary>
    public static double P95(IReadOnlyList<double> samples)
    {
        if (samples.Count == 0) return 0;
        var sorted = samples.OrderBy(s => s).ToList();
        var rank = (int)Math.Ceiling(0.95 * sorted.Count);
        return sorted[Math.Clamp(rank, 1, sorted.Count) - 1];
    }

    /// <summary>A span's budget: the median and the 95th percentile it may reach, either left open.</summary>
    public sealed record Budget(double? Median, double? P95);

    /// <summary>
    /// The budgets file: each span's name with a number (its median's budget) or an object with
    /// <c>median</c> and <c>p95</c>. Keys starting with an underscore are notes, not spans.
    /// </summary>
    public static Dictionary<string, Budget> Budgets(string json)
    {
        var budgets = new Dictionary<string, Budget>(StringComparer.Ordinal);
        using var doc = JsonDocument.Parse(json);
        foreach (var p in doc.RootElement.EnumerateObject())
        {
            if (p.Name.StartsWith('_')) continue;
            switch (p.Value.ValueKind)
            {
                case JsonValueKind.Number:
                    budgets[p.Name] = new Budget(p.Value.GetDouble(), null);
                    break;
                case JsonValueKind.Object:
                    budgets[p.Name] = new Budget(Number(p.Value, "median"), Number(p.Value, "p95"));
                    break;
            }
        }
        return budgets;
    }

    private static double? Number(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// Every budget a span's samples break, as perf.sh words it: <c>canvas render: median 7.0 ms over 6 ms</c>.
    /// A span with no samples breaks nothing.
    /// </summary>
    public static List<string> OverBudget(IReadOnlyDictionary<string, List<double>> samples, IReadOnlyDictionary<string, Budget> budgets)
    {
        var over = new List<string>();
        foreach (var (name, budget) in budgets)
        {
            if (!samples.TryGetValue(name, out var times) || times.Count == 0) continue;
            var median = Median(times);
            var p95 = P95(times);
            if (budget.Median is { } m && median > m) over.Add($"{name}: median {Ms(median)} ms over {Ms(m, false)} ms");
            if (budget.P95 is { } p && p95 > p) over.Add($"{name}: p95 {Ms(p95)} ms over {Ms(p, false)} ms");
        }
        return over;
    }

    private static string Ms(double ms, bool tenth = true) =>
        ms.ToString(tenth ? "0.0" : "0.##", CultureInfo.InvariantCulture);
}
