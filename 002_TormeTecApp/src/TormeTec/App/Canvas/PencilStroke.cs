using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// A pencil line tidied once it is let go: the samples a shaking hand leaves a hair apart are
/// dropped, and the runs that are straight within half a screen point are kept as their two ends,
/// so the smoothing that draws the line has fewer, cleaner points to pass through.
/// </summary>
internal static class PencilStroke
{
    /// <summary>How far, in screen points, a sample may stray from the straight line and still
    /// be dropped.</summary>
    public const double Tolerance = 0.5;

    /// <summary>The line's points tidied at the zoom it was drawn at; a line of one or two points
    /// is left as it is.</summary>
    public static List<Pt> Tidy(IReadOnlyList<Pt> points, double zoom)
    {
        if (points.Count <= 2) return points.ToList();
        double z = Math.Max(zoom, 0.01);
        double near = 1 / z, tolerance = Tolerance / z;

        // The samples closer than a screen point to the last one kept go; the last sample stays.
        var spaced = new List<Pt> { points[0] };
        for (int i = 1; i < points.Count - 1; i++)
            if (points[i].Distance(spaced[^1]) >= near) spaced.Add(points[i]);
        spaced.Add(points[^1]);
        if (spaced.Count <= 2) return spaced;

        var keep = new bool[spaced.Count];
        keep[0] = keep[^1] = true;
        Simplify(spaced, 0, spaced.Count - 1, tolerance, keep);
        return spaced.Where((_, i) => keep[i]).ToList();
    }

    /// <summary>Keeps the sample farthest from the line between two kept ones when it is farther
    /// than the tolerance, and looks again on each side of it.</summary>
    private static void Simplify(List<Pt> pts, int first, int last, double tolerance, bool[] keep)
    {
        if (last - first < 2) return;
        double farthest = 0;
        int at = -1;
        for (int i = first + 1; i < last; i++)
        {
            double d = DistanceToSegment(pts[i], pts[first], pts[last]);
            if (d > farthest) { farthest = d; at = i; }
        }
        if (at < 0 || farthest <= tolerance) return;
        keep[at] = true;
        Simplify(pts, first, at, tolerance, keep);
        Simplify(pts, at, last, tolerance, keep);
    }

    private static double DistanceToSegment(Pt p, Pt a, Pt b)
    {
        var d = b - a;
        double length2 = d.X * d.X + d.Y * d.Y;
        if (length2 == 0) return p.Distance(a);
        double t = Math.Clamp(((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / length2, 0, 1);
        return p.Distance(a + d * t);
    }
}
