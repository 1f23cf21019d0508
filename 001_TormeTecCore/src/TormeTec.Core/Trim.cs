using System.Collections.Generic;
using System.Linq;

namespace TormeTec.Core;

public static class Trim
{
    /// <summary>
    /// A mark reaching less than half a unit past an edge does not grow that edge.
    /// </summary>
    public const double Slack = 0.5;

    /// The export rectangle: the shot, grown by the margin past each side a mark reaches beyond it. A mark above or below the shot also widens it to the mark's own sides plus the margin.
    public static Rct ExportRect(Rct shot, IEnumerable<Rct> annotations, double margin)
    {
        // Null and empty rectangles are dropped so they cannot pull an edge.
        var cuts = annotations.Where(b => !b.IsNull && !b.IsEmpty).ToList();
        double left = shot.MinX, top = shot.MinY, right = shot.MaxX, bottom = shot.MaxY;
        if (cuts.Count > 0)
        {
            double leftmost = cuts.Min(b => b.MinX);
            if (leftmost < shot.MinX - Slack) left = leftmost - margin;
            double topmost = cuts.Min(b => b.MinY);
            if (topmost < shot.MinY - Slack) top = topmost - margin;
            double rightmost = cuts.Max(b => b.MaxX);
            if (rightmost > shot.MaxX + Slack) right = rightmost + margin;
            double bottommost = cuts.Max(b => b.MaxY);
            if (bottommost > shot.MaxY + Slack) bottom = bottommost + margin;
        }
        // This applies even to a mark inside the shot's sides. For example, with shot 0..100,
        // margin 30 and a mark at 20..60 above it, left becomes -10.
        foreach (var b in cuts.Where(b => b.MinY < shot.MinY - Slack || b.MaxY > shot.MaxY + Slack))
        {
            left = System.Math.Min(left, b.MinX - margin);
            right = System.Math.Max(right, b.MaxX + margin);
        }
        return new Rct(left, top, right - left, bottom - top);
    }
}
