using TormeTec.App.Sync;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// The per-project addresses this device's rail links to — Core's <see cref="ProjectLinks"/>, kept
/// in this app's string pref "rail.urls". Reads are live, so every read sees the latest write;
/// assigning writes the whole set back.
internal static class ProjectAddresses
{
    /// <summary>
    /// Each get parses a fresh dictionary. Editing it stores nothing until it is assigned back.
    /// </summary>
    public static Dictionary<string, string> All
    {
        get => ProjectLinks.Read(Prefs.Strings("rail.urls"));
        set
        {
            Prefs.SetStrings("rail.urls", ProjectLinks.Write(value));
            // every write tells sync that the lists changed on this device
            Syncing.ListsChangedHere();
        }
    }

    /// <summary>
    /// Null when the id has no entry.
    /// </summary>
    public static string Of(string id)
        => All.GetValueOrDefault(id);

    /// Setting `null` removes the entry (the project is gone).
    public static void Set(string url, string id)
    {
        var all = All;
        if (url is null) all.Remove(id);
        else all[id] = url;
        // The assignment is what persists the change and notifies sync. Set without it would lose
        // the edit.
        All = all;
    }
}
