using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// What the Windows build knows of a push to /updates/: the build's stamp
/// and the minimum build it needs.
/// </summary>
public sealed record WindowsPush(string Stamp, string? MinimumVersion)
{
    /// <summary>
    /// Null on invalid JSON, on anything but an object, and on a missing,
    /// non-string or empty stamp; a minimum that won't parse drops just the
    /// minimum, not the stamp.
    /// </summary>
    public static WindowsPush? Parse(string json)
    {
        try
        {
            // The stamp must be a non-empty JSON string. A numeric or empty stamp gives null.
            if (JsonNode.Parse(json) is not JsonObject o
                || o["stamp"] is not JsonValue s || !s.TryGetValue<string>(out var stamp) || stamp.Length == 0)
                return null;
            // The minimum is kept as the original text, not normalised. One that won't parse
            // becomes null, so it can never force an update.
            var minimum = o["minimumVersion"] is JsonValue v && v.TryGetValue<string>(out var m) && UpdateVersion.TryParse(m, out _) ? m : null;
            return new(stamp, minimum);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
