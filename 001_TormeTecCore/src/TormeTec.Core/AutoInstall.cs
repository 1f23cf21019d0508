namespace TormeTec.Core;

/// <summary>
/// When an update's restart may run: not during a capture, an open text editor, a drag or a dialog,
/// and only after the app has been idle for <see cref="IdleFor"/>. Past <see cref="Overdue"/> the
/// idle window shrinks to <see cref="OverdueIdle"/>, so steady use cannot hold the install back for good.
/// </summary>
public static class AutoInstall
{
    /// <summary>How long the app must be idle before the restart runs.</summary>
    public static readonly TimeSpan IdleFor = TimeSpan.FromMinutes(2);

    /// <summary>Past this wait the idle window shrinks to <see cref="OverdueIdle"/>.</summary>
    public static readonly TimeSpan Overdue = TimeSpan.FromHours(12);

    /// <summary>The idle window once <see cref="Overdue"/> has passed.</summary>
    public static readonly TimeSpan OverdueIdle = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The reason that keeps a restart from running now, or <c>null</c>: nothing in the way.
    /// </summary>
    /// <param name="capturing">A capture is under way.</param>
    /// <param name="typing">A text editor is open.</param>
    /// <param name="dragging">A drag is under way.</param>
    /// <param name="asking">A modal dialog is open.</param>
    /// <param name="idle">How long the app has been idle.</param>
    /// <param name="waited">How long the restart has waited already; past <see cref="Overdue"/> the idle window makes way for <see cref="OverdueIdle"/>.</param>
    public static string? Blocker(bool capturing, bool typing, bool dragging, bool asking, TimeSpan idle, TimeSpan waited)
    {
        // Blockers are checked in this order, and only the first is reported.
        if (capturing) return "a capture is under way";
        if (typing) return "text is being typed";
        if (dragging) return "a drag is under way";
        if (asking) return "a dialog is open";
        // At exactly Overdue the short window already applies.
        var window = waited >= Overdue ? OverdueIdle : IdleFor;
        // Idle equal to the window passes. With 15 s idle, 12 h waited gives null, while 1 h
        // waited gives "in use (15 s idle of 120)".
        return idle < window ? $"in use ({idle.TotalSeconds:0} s idle of {window.TotalSeconds:0})" : null;
    }
}
