namespace TormeTec.Core;

/// <summary>
/// The retry a handed tell runs when the site wasn't there to take it.
/// </summary>
public static class TellRetry
{
    /// <summary>How many times a tell is tried after the first miss before it lets go.</summary>
    public const int Times = 8;

    /// <summary>A miss that retrying helps: not there yet, or paused.</summary>
    public static bool NotUpYet(Exception error, bool paused) =>
        error is ProjectsFailure { Code: 404 } || paused;

    /// <summary>Try again after that miss, or let go.</summary>
    public static bool Again(Exception error, bool paused, int attempt) =>
        NotUpYet(error, paused) && attempt < Times;

    /// <summary>How long a retry waits before calling again: 8 seconds unless changed.</summary>
    public static TimeSpan After { get; set; } = TimeSpan.FromSeconds(8);
}
