using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// What the app knows of an available release from an update push.
/// </summary>
public static class UpdatePush
{
    /// <summary>The push's non-empty "stamp" string, or null when absent or not valid JSON.</summary>
    public static string? Stamp(string json)
    {
        try
        {
            // A non-string stamp, such as a number, counts as absent, and so does an empty one.
            // Only malformed JSON is caught; other exceptions propagate.
            return JsonNode.Parse(json) is JsonObject o && o["stamp"] is JsonValue v &&
                   v.TryGetValue(out string? s) && s.Length > 0
                ? s
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A push is actionable only when the stamp differs from the one last checked.
    /// </summary>
    public static bool ShouldCheck(string? stamp, string? lastStamp) => stamp is not null && stamp != lastStamp;
}
