/*
 * Keeps a thread-safe record of image hashes whose upload was put off, each with a deadline 30
 * minutes after it was last deferred. All access goes through one lock. Changed is raised after
 * the lock is released, and only when the set actually changed.
 */
namespace TormeTec.Core;

/// <summary>
/// Images put off for later, by hash. Each lapses after <see cref="Wait"/>.
/// </summary>
public sealed class UploadAllowance
{
    public static UploadAllowance Shared { get; } = new();

    private readonly object gate = new();
    private readonly Dictionary<string, DateTime> waiting = new();

    public static readonly TimeSpan Wait = TimeSpan.FromMinutes(30);
    public event Action? Changed;

    /// <summary>
    /// The clock can be swapped, which fixes time for tests.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    public void Later(IEnumerable<string> hashes)
    {
        var changed = false;
        // Deferring a hash again restarts its deadline. An empty sequence raises no event.
        lock (gate) foreach (var h in hashes) { waiting[h] = Now() + Wait; changed = true; }
        if (changed) Changed?.Invoke();
    }

    public bool Waits(string hash)
    {
        // Expired entries are not removed here. They stay until Sent or Clear, so Used still
        // counts them.
        lock (gate) return waiting.TryGetValue(hash, out var until) && Now() < until;
    }

    public void Sent(IEnumerable<string> hashes)
    {
        var changed = false;
        lock (gate) foreach (var h in hashes) changed |= waiting.Remove(h);
        if (changed) Changed?.Invoke();
    }

    /// <summary>Whether anything is waiting.</summary>
    public bool Used { get { lock (gate) return waiting.Count > 0; } }

    public void Clear()
    {
        bool changed;
        lock (gate) { changed = waiting.Count > 0; waiting.Clear(); }
        if (changed) Changed?.Invoke();
    }
}
