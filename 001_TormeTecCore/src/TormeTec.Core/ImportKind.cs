namespace TormeTec.Core;

/// <summary>
/// The importable container formats.
/// </summary>
public enum ImportKind
{
    /// <summary>
    /// Values follow declaration order, so add new formats at the end.
    /// </summary>
    Pdf,
    Document,
    Slides,
    Sheets,
    Video,
}
