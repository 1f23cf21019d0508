/*
 * Eight grab targets, four sides and four corners, listed clockwise from top-left.
 */
namespace TormeTec.Core;

public enum WindowEdge
{
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
}
