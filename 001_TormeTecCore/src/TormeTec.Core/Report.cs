using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// One crash, exception or feedback report: what happened, the app and the computer it
/// happened on, the end of the log, and what the person added before sending it.
///
/// <c>Encoded</c> is exactly what leaves the machine, and <c>Parse</c> reads a kept one back.
public sealed class Report
{
    /// The app that wrote it: its version, build, bundle id and commit.
    public sealed record AppInfo(string Version, string Build, string Bundle, string Commit);

    /// The computer: its system, model, architecture, locale, memory in GB, and its screens.
    public sealed record SystemInfo(string Os, string Model, string Arch, string Locale, int MemoryGB, List<string> Screens);

    /// <summary>
    /// The upper-case "D" form is 36 characters, hyphens included, and Parse keeps whatever id it
    /// reads.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("D").ToUpperInvariant();
    public DateTimeOffset At { get; init; } = DateTimeOffset.UtcNow;
    public ReportKind Kind { get; set; }
    public AppInfo App { get; set; } = new("", "", "", "");
    public SystemInfo System { get; set; } = new("", "", "", "", 0, []);
    public string Install { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Log { get; set; } = "";
    public Dictionary<string, string> State { get; set; } = [];

    /// The exceptions kept as evidence, as text; null when there are none.
    public string? Exception { get; set; }

    /// What the person wrote, and where to answer them; null when they left it empty.
    public string? Comment { get; set; }
    public string? Contact { get; set; }

    /// An instant as the reports spell it: ISO 8601, UTC, to the second.
    public static string Iso(DateTimeOffset at) =>
        at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// The kind as the report names it: "crash", "exception", "feedback" and so on.
    public static string Kind2String(ReportKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>
    /// State is sorted by ordinal key, so the same state always encodes to the same bytes, whatever
    /// order the dictionary holds it in.
    /// </summary>
    JsonObject ToNode()
    {
        var o = new JsonObject
        {
            ["id"] = Id,
            ["kind"] = Kind2String(Kind),
            ["at"] = Iso(At),
            ["app"] = new JsonObject { ["version"] = App.Version, ["build"] = App.Build, ["bundle"] = App.Bundle, ["commit"] = App.Commit },
            ["system"] = new JsonObject
            {
                ["os"] = System.Os, ["model"] = System.Model, ["arch"] = System.Arch, ["locale"] = System.Locale,
                ["memoryGB"] = System.MemoryGB, ["screens"] = new JsonArray(System.Screens.Select(s => (JsonNode?)s).ToArray()),
            },
            ["install"] = Install,
            ["summary"] = Summary,
            ["log"] = Log,
            ["state"] = new JsonObject(State.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
        };
        // Absent optional fields are left out, not written as null, and Parse reads a missing
        // field back as null.
        if (Exception is not null) o["exception"] = Exception;
        if (Comment is not null) o["comment"] = Comment;
        if (Contact is not null) o["contact"] = Contact;
        return o;
    }

    /// The report's bytes, UTF-8 JSON; indented for a person to read, with text left as it is.
    public byte[] Encoded(bool indent = false) => Encoding.UTF8.GetBytes(ToNode().ToJsonString(new JsonSerializerOptions
    {
        WriteIndented = indent,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    }));

    /// A kept report read back, or null when the text isn't one.
    public static Report? Parse(string json)
    {
        try
        {
            // Only a non-empty string id and a known kind are required. The kind matches
            // case-insensitively, so "crash" from Kind2String reads back.
            if (JsonNode.Parse(json) is not JsonObject o || Text(o["id"]) is not { Length: > 0 } id
                || !Enum.TryParse<ReportKind>(Text(o["kind"]), true, out var kind)) return null;
            var app = o["app"] as JsonObject;
            var system = o["system"] as JsonObject;
            // Anything else missing or of the wrong type falls back: "at" to MinValue, text to "",
            // memory to 0. Screens and state values that aren't strings are dropped.
            return new Report
            {
                Id = id,
                Kind = kind,
                At = DateTimeOffset.TryParse(Text(o["at"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : DateTimeOffset.MinValue,
                App = new(Text(app?["version"]) ?? "", Text(app?["build"]) ?? "", Text(app?["bundle"]) ?? "", Text(app?["commit"]) ?? ""),
                System = new(Text(system?["os"]) ?? "", Text(system?["model"]) ?? "", Text(system?["arch"]) ?? "", Text(system?["locale"]) ?? "",
                    system?["memoryGB"] is JsonValue m && m.TryGetValue(out int memory) ? memory : 0,
                    (system?["screens"] as JsonArray ?? []).Select(Text).OfType<string>().ToList()),
                Install = Text(o["install"]) ?? "",
                Summary = Text(o["summary"]) ?? "",
                Log = Text(o["log"]) ?? "",
                State = (o["state"] as JsonObject ?? []).Where(p => Text(p.Value) is not null).ToDictionary(p => p.Key, p => Text(p.Value)!),
                Exception = Text(o["exception"]),
                Comment = Text(o["comment"]),
                Contact = Text(o["contact"]),
            };
        }
        catch (JsonException)
        {
            // Only malformed JSON becomes null here; any other exception still reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// Only JSON strings count, so a number or bool gives null. An "id" of 5 is rejected.
    /// </summary>
    static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
