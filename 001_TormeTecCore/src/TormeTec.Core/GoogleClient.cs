using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>Which Google client to sign in with: a Desktop app client's id, and its secret (which Google hands every
/// desktop install, and so is no secret).</summary>
public sealed record GoogleClient(string Id, string Secret)
{
    // There is no built-in client: without one from the environment, google-client.json or the settings, nothing is found.
    public const string BuiltInId = "";
    public const string BuiltInSecret = "";

    /// <summary>The client built into this app, or null when it carries none.</summary>
    public static GoogleClient? BuiltIn => IsClientId(BuiltInId) ? new GoogleClient(BuiltInId, BuiltInSecret) : null;

    /// <summary>Whether the text is a Google OAuth client id ("digits-letters.apps.googleusercontent.com"), so a partial
    /// or corrupt value falls through to the next source.</summary>
    public static bool IsClientId(string? id)
    {
        const string Tail = ".apps.googleusercontent.com";
        var s = id?.Trim() ?? "";
        if (!s.EndsWith(Tail, StringComparison.Ordinal)) return false;
        var head = s[..^Tail.Length];
        var dash = head.IndexOf('-');
        return dash > 0 && dash < head.Length - 1
            && head[..dash].All(char.IsAsciiDigit)
            && head[(dash + 1)..].All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c));
    }

    /// <summary>
    /// The client, taken in order from the TORMETEC_GOOGLE_CLIENT_ID and TORMETEC_GOOGLE_CLIENT_SECRET environment
    /// variables, the client file Google's console downloads (its "installed" or "web" part), the "google.clientId" and
    /// "google.clientSecret" keys of the settings text, and the built-in one; the first valid id wins, and null when there is none.
    /// </summary>
    public static GoogleClient? Find(Func<string, string?> env, string? clientFile, string? settings)
    {
        if (env("TORMETEC_GOOGLE_CLIENT_ID") is { } direct && IsClientId(direct))
            return new GoogleClient(direct.Trim(), env("TORMETEC_GOOGLE_CLIENT_SECRET")?.Trim() ?? "");
        if (Read(clientFile) is JsonObject file && (file["installed"] ?? file["web"]) is JsonObject part
            && Text(part["client_id"]) is { } fileId && IsClientId(fileId))
            return new GoogleClient(fileId.Trim(), Text(part["client_secret"])?.Trim() ?? "");
        if (Read(settings) is JsonObject o && Text(o["google.clientId"]) is { } devId && IsClientId(devId))
            return new GoogleClient(devId.Trim(), Text(o["google.clientSecret"])?.Trim() ?? "");
        return BuiltIn;
    }

    private static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>The text parsed, if it holds JSON: absent, empty or malformed text reads the same as the keys simply not being there.</summary>
    private static JsonNode? Read(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { return null; }
    }
}
