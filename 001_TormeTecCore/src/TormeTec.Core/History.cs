namespace TormeTec.Core;

/// <summary>
/// Undo and redo over «new markup is undoable»: every change to the
/// screenshot's markup entry is one step, and new work forgets what you had
/// undone. A step is the whole before/after; one drag is one step (the caller
/// records when it begins and when it lets go). Tools keep separate histories:
/// the screenshot's marking is itself a step of the Screenshot tool, so
/// switching tools does not undo it. The screenshot's own history
/// is this same class over <c>Markup.Entry?</c>.
/// </summary>
public sealed class History<T>
{
    private readonly List<T> past = [];
    private readonly List<T> future = [];

    public IReadOnlyList<T> Past => past;
    public IReadOnlyList<T> Future => future;

    /// <summary>Record what the markup changed from and to. Nothing changed, nothing recorded.</summary>
    public void Record(T before, T after)
    {
        // An unchanged record neither adds a step nor clears redo.
        if (EqualityComparer<T>.Default.Equals(before, after)) return;
        past.Add(before);
        // New work makes anything undone unreachable.
        future.Clear();
    }

    public bool CanUndo => past.Count > 0;
    public bool CanRedo => future.Count > 0;

    /// <summary>Step back: <paramref name="current"/> becomes redoable, the previous step comes back.</summary>
    public bool TryUndo(T current, out T previous) => Pop(past, future, current, out previous);

    /// <summary>Step forward again: the reverse of <see cref="TryUndo"/>.</summary>
    public bool TryRedo(T current, out T next) => Pop(future, past, current, out next);

    /// <summary>
    /// The value handed in moves to the other list, so undo then redo comes back to it. Example:
    /// with past [A] and current B, undo returns A and leaves future [B].
    /// </summary>
    private static bool Pop(List<T> from, List<T> to, T current, out T value)
    {
        if (from.Count == 0)
        {
            // On an empty list nothing moves and the caller gets false.
            value = default!;
            return false;
        }

        value = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(current);
        return true;
    }
}
