using System.Collections.Generic;
using System.Linq;

namespace TormeTec.Core;

public static class Trim
{
    public const double Slack = 0.5;

    /// The export rectangle: the shot, grown by the margin past each side a mark reaches beyond it. A mark above or below the shot also widens it to the mark's own sides plus the margin.
    public static Rct ExportRect(Rct shot, IEnumerable<Rct> annotations, double margin)
    {
        var cuts = annotations.Where(b => !b.IsNull && !b.IsEmpty).ToList();
        double left = shot.MinX, top = shot.MinY, right = shot.MaxX, bottom = shot.MaxY;
        if (cuts.Count > 0)
        {
            double least = cuts.Min(b => b.MinX);
            if (least < shot.MinX - Slack) left = least - margin;
            double tallest = cuts.Min(b => b.MinY);
            if (tallest < shot.MinY - Slack) top = tallest - margin;
            double most = cuts.Max(b => b.MaxX);
            if (most > shot.MaxX + Slack) right = most + margin;
            double lowest = cuts.Max(b => b.MaxY);
            if (lowest > shot.MaxY + Slack) bottom = lowest + margin;
        }
        foreach (var b in cuts.Where(b => b.MinY < shot.MinY - Slack || b.MaxY > shot.MaxY + Slack))
        {
            left = System.Math.Min(left, b.MinX - margin);
            right = System.Math.Max(right, b.MaxX + margin);
        }
        return new Rct(left, top, right - left, bottom - top);
    }
}
