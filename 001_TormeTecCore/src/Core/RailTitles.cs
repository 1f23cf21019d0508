namespace TormeTec.Core;

/// <summary>
/// What the timeline calls itself: the project's title while it is browsing shots, and the
/// whole subject when showing the archive or trash. Kept toolkit-free the same way
/// `RailWords` is, so a test pins the sentences a screen reader will read.
/// </summary>
public static class RailTitles
{
    /// <summary>
    /// Archive and Trash ignore the project in both Title and Empty; only Shots falls back to the
    /// project. A non-empty trimmed query makes Empty return its search sentence whichever of the
    /// three is showing.
    /// </summary>
    public enum Showing { Shots, Archive, Trash }

    /// <summary>The window title for what is on screen.</summary>
    public static string Title(Showing showing, string? project) => showing switch
    {
        Showing.Archive => "Archive",
        Showing.Trash => "Trash",
        _ => project ?? "All shots",
    };

    /// <summary>What every panel's empty canvas says when it has nothing to show.</summary>
    public static string Empty(
        string query, Showing showing, string? project, bool nothingCaptured, int trashDays,
        string? shortcut = null, string? shared = null) =>
        query.Trim().Length > 0
            ? $"No shots with “{query.Trim()}” in a comment or on screen"
            : nothingCaptured && showing == Showing.Shots
                ? EmptyHint.Line(shortcut)
            : showing switch
            {
                Showing.Archive =>
                    "Nothing archived yet. A shot you delete comes here, and Ctrl+Delete removes it for good.",
                Showing.Trash =>
                    $"The Trash is empty. Anything you delete waits here for {trashDays} days before it’s gone for good.",
                _ => project is null ? null
                    : shared ?? $"Nothing in {project} yet. Drag shots onto it, or take a screenshot while it’s open.",
            };
}
