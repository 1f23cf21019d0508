namespace TormeTec.Core;

/// <summary>
/// Which sides of a window each grabbed edge moves: a side edge moves its own side, and a corner
/// moves both of the sides it joins.
/// </summary>
public static class WindowEdges
{
    /// <summary>Whether grabbing <paramref name="edge"/> moves the left side.</summary>
    public static bool MovesLeft(this WindowEdge edge) => edge is WindowEdge.Left or WindowEdge.TopLeft or WindowEdge.BottomLeft;

    /// <summary>Whether grabbing <paramref name="edge"/> moves the right side.</summary>
    public static bool MovesRight(this WindowEdge edge) => edge is WindowEdge.Right or WindowEdge.TopRight or WindowEdge.BottomRight;

    /// <summary>Whether grabbing <paramref name="edge"/> moves the top.</summary>
    public static bool MovesTop(this WindowEdge edge) => edge is WindowEdge.Top or WindowEdge.TopLeft or WindowEdge.TopRight;

    /// <summary>Whether grabbing <paramref name="edge"/> moves the bottom.</summary>
    public static bool MovesBottom(this WindowEdge edge) => edge is WindowEdge.Bottom or WindowEdge.BottomLeft or WindowEdge.BottomRight;
}
