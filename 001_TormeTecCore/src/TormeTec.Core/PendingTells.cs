namespace TormeTec.Core;

/// <summary>
/// For each saved item, at most one pending tell, which runs after
/// <see cref="Delay"/>. Scheduling again replaces the
/// whole wait: never two at once. An item reopened by the time the wait ends is
/// not told.
/// </summary>
public sealed class PendingTells
{
    /// <summary>How long a tell waits before it runs. Settable so a test can shorten it.</summary>
    public TimeSpan Delay { get; set; } = TimeSpan.FromSeconds(12);

    private readonly Dictionary<string, CancellationTokenSource> waiting = [];
    private readonly object gate = new();

    public int Count { get { lock (gate) return waiting.Count; } }
    public bool IsWaiting(string key) { lock (gate) return waiting.ContainsKey(key); }

    /// <summary>
    /// Begin (or restart) waiting on <paramref name="key"/>: when the
    /// <see cref="Delay"/> passes, <paramref name="tell"/> runs unless
    /// <paramref name="reopened"/> says the item was reopened by then. A restart
    /// forgets the old wait entirely, so the latest decision wins and no earlier
    /// one ever tells.
    /// </summary>
    public Task Schedule(string key, Func<bool> reopened, Func<Task> tell)
    {
        var cts = new CancellationTokenSource();
        lock (gate)
        {
            // The replaced wait is cancelled, and its Wait returns through the catch.
            if (waiting.Remove(key, out var old)) old.Cancel();
            waiting[key] = cts;
        }
        // The task ends when this wait ends, whether it was cancelled, skipped as reopened, or
        // told.
        return Wait(key, cts, reopened, tell);
    }

    private async Task Wait(string key, CancellationTokenSource mine, Func<bool> reopened, Func<Task> tell)
    {
        try { await Task.Delay(Delay, mine.Token); }
        catch (TaskCanceledException) { return; }
        lock (gate)
        {
            // A delay can finish just as a reschedule replaces it. Only the wait that still owns
            // the entry may go on.
            if (!waiting.TryGetValue(key, out var current) || !ReferenceEquals(current, mine)) return;
            waiting.Remove(key);
        }
        // Disposed only once removed from the map, so nothing else can cancel it afterwards.
        mine.Dispose();
        // Checked after the wait, outside the lock, so it sees the item's latest state.
        if (reopened()) return;
        await tell();
    }

    /// <summary>Sign out: a pending tell cannot outlive the signed-in hub.</summary>
    public void CancelAll()
    {
        lock (gate)
        {
            foreach (var cts in waiting.Values) cts.Cancel();
            waiting.Clear();
        }
    }
}
