using System.Text.Json;
using System.Text.Json.Serialization;

namespace TormeTec.Core;

/// <summary>
/// What is on screen right now, by content: enough to bring back the same work after a crash or
/// an update.
/// </summary>
public sealed record RestartState([property: JsonPropertyName("at")] DateTime At,
                                  [property: JsonPropertyName("windows")] List<RestartState.Canvas> Windows,
                                  [property: JsonPropertyName("front")] bool Front,
                                  [property: JsonPropertyName("view")] string View)
{
    /// <summary>How long after writing a saved state still counts as this session's.</summary>
    public static readonly TimeSpan Within = TimeSpan.FromMinutes(15);

    public sealed record Canvas([property: JsonPropertyName("entry")] string Entry,
                                [property: JsonPropertyName("left")] int Left,
                                [property: JsonPropertyName("top")] int Top,
                                [property: JsonPropertyName("right")] int Right,
                                [property: JsonPropertyName("bottom")] int Bottom,
                                [property: JsonPropertyName("maximized")] bool Maximized,
                                [property: JsonPropertyName("minimized")] bool Minimized,
                                [property: JsonPropertyName("active")] bool Active);

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Null unless the text is a state from just now: a leftover after a logout or reboot
    /// is stale and would reopen yesterday's work.</summary>
    public static RestartState? Parse(string json, DateTime nowUtc)
    {
        try
        {
            RestartState? state = JsonSerializer.Deserialize<RestartState>(json);
            // The text "null" gives a null state, and a missing "windows" leaves Windows null;
            // both are rejected here.
            if (state?.Windows is null) return null;
            // ToUniversalTime reads a time without an offset as local time.
            TimeSpan age = nowUtc - state.At.ToUniversalTime();
            // Up to one minute in the future still counts. A state written at 10:00 is kept when
            // parsed at 10:15, but not at 10:16 or at 9:58.
            return age >= TimeSpan.Zero - TimeSpan.FromMinutes(1) && age <= Within ? state : null;
        }
        catch (JsonException) { return null; }
    }
}
