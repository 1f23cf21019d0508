namespace TormeTec.Core;

using static TormeTec.Core.PlanNote;

/// <summary>A store that keeps the notes in memory only.</summary>
public sealed class MemoryNoteStore : IPlanNoteStore
{
  public readonly Dictionary<string, string> Values = new();
  public string? Get(string key) => Values.GetValueOrDefault(key);
  public void Set(string key, string? value)
  {
    // Setting null removes the key, so Get returns null just as for a key never set.
    if (value is null) Values.Remove(key);
    else Values[key] = value;
  }
}

/// <summary>A note about the plan: its kind, its words and the actions it offers.</summary>
public sealed record PlanNote(
  PlanNote.Kinds Kind,
  string Title,
  string Body,
  (string, PlanNote.Act) Primary,
  (string, PlanNote.Act) Secondary,
  string? PrimaryShort = null)
{
  /// <summary>
  /// The values are pinned, so reordering the members does not renumber them.
  /// </summary>
  public enum Act
  {
    GetPro = 0,
    FreeUpRoom = 1,
    Dismiss = 2,
  }

  /// <summary>
  /// The values are pinned, so reordering the members does not renumber them.
  /// </summary>
  public enum Kinds
  {
    HeadsUp = 0,
    Nearly = 1,
    Full = 2,
    Evicted = 3,
  }
}
