using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>Where "Invite friends and team" takes you: the project open on the rail, or a new
/// project when none is open or the one open cannot take people (TormeTec Feedback).</summary>
internal readonly record struct InviteTarget(string? Project)
{
    /// <summary>Whether the invite starts a new project instead.</summary>
    public bool NewProject => Project is null;

    public static InviteTarget For(string? current) =>
        new(current is { Length: > 0 } id && !SharedProjects.IsFeedback(id) ? id : null);
}
