namespace TormeTec.Core;

/// <summary>
/// What a shot can be dropped on in the project strip, and whether that drop does anything.
/// </summary>
/// <remarks>
/// A shot is only ever somewhere with its own project, so only the project tile takes one, and
/// only while the shot can change places (not in Archive or Trash). The rail's projects are
/// sets of shots and take either.
/// </remarks>
public static class ProjectStripDrop
{
    public enum Tile { All, Project, Plus, Archive, Trash }

    /// <summary>
    /// Anything from the rail is taken on every tile, Archive and Trash included. Otherwise only an
    /// image onto Project, and only while it can change.
    /// </summary>
    public static bool Accepts(Tile tile, bool fromRail, bool image, bool canChange)
        => fromRail || (tile == Tile.Project && image && canChange);
}
