using TormeTec.App.History;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// The rail's marks as they are kept: the pinned shots, in the order they were pinned and at most
/// <see cref="RailMarks.PinLimit"/>, and the locked ones, both by the name of a shot's first
/// picture the way the Mac keeps them. Also which shots an open canvas still holds, so a sync does
/// not write over one under the window it is open in.
/// </summary>
internal static class MarkStore
{
    /// <summary>
    /// Every read and write of holding takes this lock, and Held hands out a copy, so a caller
    /// never walks the live dictionary.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// One entry per window, keyed by the window object itself. A window that opens another shot
    /// overwrites its entry, and a null id removes it.
    /// </summary>
    private static readonly Dictionary<object, string> holding = [];

    /// <summary>The name a shot's marks are kept under: its first picture's, else its own id.</summary>
    public static string Name(string id) => Recents.ShelfName(id) ?? id;

    /// <summary>The pinned names, the first pin on top.</summary>
    public static List<string> Pinned
    {
        get => Prefs.Strings(RailMarks.PinnedKey);
        set => Prefs.SetStrings(RailMarks.PinnedKey, RailMarks.WritePinned(value));
    }

    /// <summary>The locked names.</summary>
    public static List<string> Locked
    {
        get => Prefs.Strings(RailMarks.LockedKey);
        set => Prefs.SetStrings(RailMarks.LockedKey, RailMarks.WriteLocked(value));
    }

    /// <summary>Where a shot sits among <paramref name="pins"/>; null when it is not pinned.</summary>
    public static int? PinPlace(string id, IReadOnlyList<string> pins)
    {
        // IndexOf compares strings ordinally, so a kept name must match exactly. A list that is
        // not a List<string> is copied first.
        int at = pins is List<string> list ? list.IndexOf(Name(id)) : pins.ToList().IndexOf(Name(id));
        return at < 0 ? null : at;
    }

    /// <summary>Whether a shot is locked.</summary>
    public static bool IsLocked(string id) => IsLocked(id, Locked);

    /// <summary>Whether a shot is among <paramref name="locks"/>, read once by the caller.</summary>
    public static bool IsLocked(string id, IReadOnlyCollection<string> locks) => locks.Contains(Name(id));

    /// <summary>Locks the shots, or unlocks them.</summary>
    public static void Lock(IReadOnlyCollection<string> ids, bool on)
    {
        // Names are compared ordinally, and ids sharing a first picture collapse to one name, so
        // the logged count is the number of distinct names.
        var names = ids.Select(Name).ToHashSet(StringComparer.Ordinal);
        var locks = Locked;
        // Union keeps the existing order, adds new names after it and drops any duplicates.
        Locked = on ? [.. locks.Union(names)] : [.. locks.Where(n => !names.Contains(n))];
        AppLog.Write($"rail: {names.Count} shot(s) {(on ? "locked" : "unlocked")}");
    }

    /// <summary>Pins the shots on top, or unpins them. False when the pins would run past the
    /// limit, and nothing is written.</summary>
    public static bool Pin(IReadOnlyCollection<string> ids, bool on)
    {
        // A null from RailMarks.Pin means the limit would be passed. Returning before the setter
        // leaves the stored pins untouched.
        var pins = RailMarks.Pin(Pinned, [.. ids.Select(Name)], on);
        if (pins is null) return false;
        Pinned = pins;
        return true;
    }

    /// <summary>The shots an open canvas holds, by the name of their first picture.</summary>
    public static IReadOnlySet<string> Held
    {
        // Two windows holding the same shot give one name here.
        get { lock (gate) return holding.Values.ToHashSet(StringComparer.Ordinal); }
    }

    /// <summary>A window now holds the shot kept as <paramref name="id"/>, or none when it is null.</summary>
    public static void Holding(object window, string? id)
    {
        string? name = id is null ? null : Name(id);
        lock (gate)
        {
            if (name is null) holding.Remove(window);
            else holding[window] = name;
        }
    }
}
