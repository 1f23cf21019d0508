using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// What the app knows about one launch, kept next to it: when it started, which version and build it was,
/// whether it closed by itself, and whether it had run past <see cref="SettleTime"/>.
///
/// <c>ToJson</c> and <c>Parse</c> write and read it.
public sealed record RunRecord(DateTimeOffset Launched, string Version, string Build)
{
    public const int LoopLimit = 3;
    public bool Clean { get; init; }

    /// Whether the run lasted past <see cref="SettleTime"/>.
    public bool Settled { get; init; }

    public static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(20);

    public enum Ending { None, Clean, Unexpected, DiedAtLaunch }

    /// <summary>
    /// A run that neither closed by itself nor settled counts as dying at launch; one that settled
    /// but did not close counts as unexpected.
    /// </summary>
    public static Ending EndingOf(RunRecord? last) =>
        last == null ? Ending.None : last.Clean ? Ending.Clean : last.Settled ? Ending.Unexpected : Ending.DiedAtLaunch;

    /// <summary>
    /// Counts launches that died in a row: 2 before and DiedAtLaunch gives 3, and any other ending
    /// resets it to 0.
    /// </summary>
    public static int Streak(int before, Ending after) => after == Ending.DiedAtLaunch ? before + 1 : 0;

    public string ToJson() => new JsonObject
    {
        ["launched"] = Report.Iso(Launched), ["version"] = Version, ["build"] = Build, ["clean"] = Clean, ["settled"] = Settled,
    }.ToJsonString();

    public static RunRecord? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            // A missing or non-string launch time makes Parse return null, while a missing version
            // or build falls back to empty.
            return new RunRecord(DateTimeOffset.Parse((string)o["launched"]!, CultureInfo.InvariantCulture), (string?)o["version"] ?? "", (string?)o["build"] ?? "")
            {
                Clean = (bool?)o["clean"] ?? false,
                Settled = (bool?)o["settled"] ?? false
            };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or ArgumentNullException)
        {
            return null;
        }
    }
}
