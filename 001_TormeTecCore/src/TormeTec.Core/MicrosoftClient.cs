using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>Which Microsoft client id to sign in with.</summary>
public static class MicrosoftClient
{
    // There is no built-in default: without an id from the environment or the settings, nothing is found.
    public const string BuiltInId = "";

    /// <summary>Whether the text is a client id, i.e. a GUID, so a partial or corrupt value falls through to the next source.</summary>
    public static bool IsClientId(string id) => Guid.TryParseExact(id?.Trim() ?? "", "D", out _);

    /// <summary>
    /// The client id, taken in order from the TORMETEC_MICROSOFT_CLIENT_ID environment variable, the "microsoft.clientId" key of the settings text, and the built-in default; the first valid one wins, and null when there is none.
    /// </summary>
    public static string Find(Func<string, string?> env, string? settings)
    {
        // The environment variable is checked first, so it overrides whatever the settings hold.
        var direct = env("TORMETEC_MICROSOFT_CLIENT_ID");
        // Whitespace is trimmed from the returned id, just as IsClientId ignores it when checking.
        if (direct != null && IsClientId(direct)) return direct.Trim();
        // Settings that are JSON but not an object, or whose key holds a non-string, are skipped
        // like a missing key.
        if (Read(settings) is JsonObject o && o["microsoft.clientId"] is JsonValue dev
            && dev.TryGetValue<string>(out var devId) && IsClientId(devId)) return devId.Trim();
        // With BuiltInId empty, this line always yields null.
        return IsClientId(BuiltInId) ? BuiltInId : null!;
    }

    /// <summary>The settings text parsed, if it holds JSON: absent, empty or malformed text reads the same as the keys simply not being there.</summary>
    private static System.Text.Json.Nodes.JsonNode? Read(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only malformed JSON is caught here; blank text never reaches the parser.
        try { return System.Text.Json.Nodes.JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { return null; }
    }
}
