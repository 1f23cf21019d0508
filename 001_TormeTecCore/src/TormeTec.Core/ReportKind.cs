namespace TormeTec.Core;

/// <summary>
/// Which moment produced a report.
/// </summary>
public enum ReportKind
{
    /// <summary>
    /// Values follow declaration order, so reordering renumbers existing kinds.
    /// </summary>
    Crash,
    Exception,
    Hang,
    Quit,
    Feedback,
}
