namespace TormeTec.App.Sync;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TormeTec.Core;

/// <summary>The settings the sync client carries between computers: the rail's lists, the feedback
/// choice, and the pen's colour and size. Each one's key is the same on every computer.</summary>
internal static class SyncPrefs {
    public static readonly IReadOnlyList<string> Synced = [
        Shelves.ArchivedKey, Shelves.ProjectsKey, Shelves.FiledKey, ProjectImageRules.Key, ProjectOrder.Key,
        SiteRoute.Key, ProjectLinks.Key, RailMarks.PinnedKey, RailMarks.LockedKey,
        SiteRoute.OwnApp.Key, SiteRoute.OwnApp.QuietKey,
        "style.color", "style.size",
    ];
}

/// <summary>The settings that belong to an account rather than to the computer: its rail lists, the
/// project it had open and its feedback choice. Each account keeps them in a file in its own folder, and
/// they change when the account does.</summary>
internal static class AccountPrefs {
    public static readonly IReadOnlyList<string> Keys =
        SyncPrefs.Synced.Where(k => SyncState.Shared.Contains(k.Split('.')[0]) || k.StartsWith("feedback.", StringComparison.Ordinal))
            .Append(Shelves.CurrentKey).ToList();

    /// <summary>Where an account's settings are kept under its folder.</summary>
    public static string FilePath(string profileRoot) => Path.Combine(profileRoot, "AccountSettings.json");

    /// <summary>The kept file's text for these values; a null value is kept as null.</summary>
    public static string Write(IReadOnlyDictionary<string, JsonNode?> values) {
        var o = new JsonObject();
        foreach (var (key, value) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
            o[key] = value?.DeepClone();
        return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>The values in a kept file's text, or null when there is no file or it is not one.</summary>
    public static Dictionary<string, JsonNode?>? Parse(string? text) {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try {
            if (JsonNode.Parse(text) is not JsonObject o) return null;
            return o.ToDictionary(p => p.Key, p => p.Value?.DeepClone());
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>What an account's live settings become: its own kept file when it has one; for an account
    /// without one, what its sync state last sent or took, so it starts from the values its cloud already
    /// holds and has nothing new to send; otherwise nothing. Also says which it was, for the log.</summary>
    public static (Dictionary<string, JsonNode?> Values, string From) Choose(string? kept, bool isAccount, string? syncState) {
        if (Parse(kept) is { } own)
            return (own.Where(p => Keys.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value), "its own file");
        if (!isAccount || string.IsNullOrWhiteSpace(syncState)) return (new(), "nothing kept");
        var state = SyncState.Parse(syncState);
        var values = new Dictionary<string, JsonNode?>();
        foreach (string key in Keys)
            if (state.PrefSent.TryGetValue(key, out var sent))
                try { values[key] = JsonNode.Parse(sent); } catch (JsonException) { }
        return (values, values.Count > 0 ? "its sync state" : "nothing kept");
    }
}
