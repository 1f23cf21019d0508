namespace TormeTec.Core;

/// <summary>
/// A once-only memory of ids: the first offer of an id is accepted, a repeat is
/// refused until the memory is cleared.
/// </summary>
public sealed class SeenOnce
{
    /// <summary>
    /// The set is also the lock. Add returns false for a repeat, so concurrent offers accept
    /// exactly one.
    /// </summary>
    private readonly HashSet<string> seen = [];

    /// <summary>True the first time an id is offered; a repeat is refused.</summary>
    public bool First(string id) { lock (seen) return seen.Add(id); }

    /// <summary>Forget every id seen so far.</summary>
    public void Clear() { lock (seen) seen.Clear(); }
}
