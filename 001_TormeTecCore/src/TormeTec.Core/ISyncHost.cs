using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// What syncing needs to ask of the host's client, so a client is unit-testable without a
/// window or a server.
/// </summary>
public interface ISyncHost
{
    /// <summary>Where the host's history is.</summary>
    string HistoryFolder { get; }

    /// <summary>Discard one of its own shots.</summary>
    void Trash(string id);

    /// <summary>
    /// Whether this shot is open in one of its own windows.
    /// </summary>
    bool IsOpen(string id);

    /// <summary>The shots that changed from the server's side.</summary>
    void Changed(IReadOnlyList<string> ids);

    /// <summary>The share link stored for the shot, keyed by its first shot.</summary>
    ShareLink? Link(string firstShot);

    /// <summary>Store a share link under the given first shot, where
    /// <see cref="Link"/> finds it again.</summary>
    void AdoptLink(string firstShot, ShareLink link);

    /// <summary>The keys of the preferences that are synced.</summary>
    IReadOnlyList<string> SyncedPrefs { get; }

    /// <summary>This window's current value for one of those.</summary>
    JsonNode? GetPref(string key);

    /// <summary>Set one of those.</summary>
    void SetPref(string key, JsonNode value);

    /// <summary>The ids an open window still holds.</summary>
    IReadOnlySet<string> Held { get; }
}
