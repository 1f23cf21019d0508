using System.Collections.Generic;
using System.Linq;

namespace TormeTec.Core;

/// <summary>The resolved arrow ready to draw: a filled head polygon, and an optional shaft line.</summary>
/// <param name="Head">Pointed end of the head.</param>
/// <param name="BaseLeft">One outside corner at the base.</param>
/// <param name="Notch">Centre of the base, cut back toward the head.</param>
/// <param name="BaseRight">Other outside corner at the base.</param>
/// <param name="Tail">Far end of the shaft.</param>
/// <param name="ShaftControl">Control point of the curved shaft from tail to notch; null when the connector is straight.</param>
/// <param name="ShaftWidth">Stroke width of the shaft line.</param>
/// <param name="HasShaft">False when the two points are too close to leave a visible shaft.</param>
public sealed record ArrowGeometry(Pt Head, Pt BaseLeft, Pt Notch, Pt BaseRight, Pt Tail, Pt? ShaftControl, double ShaftWidth, bool HasShaft)
{
    /// <summary>Head polygon in draw order: head, left base corner, notch, right base corner.</summary>
    public IReadOnlyList<Pt> HeadPolygon => new[] { Head, BaseLeft, Notch, BaseRight };

    /// <summary>
    /// The connector's line from tail to notch: a <b>straight</b> connector is the two points; a
    /// curved one is <paramref name="segments"/> + 1 points at even parameter steps of the curve.
    /// </summary>
    public IReadOnlyList<Pt> ShaftLine(int segments = 64) => ShaftControl is not { } c
        ? new[] { Tail, Notch }
        : Enumerable.Range(0, segments + 1).Select(i => ArrowCurve.Point(Tail, c, Notch, (double)i / segments)).ToList();

    /// <summary>Bounding rectangle of everything the arrow will draw, shaft stroke included so a dirty-rect updater covers the whole repaint.</summary>
    public Rct Bounds
    {
        get
        {
            // Each head corner starts as a zero-size rectangle, so the union spans the whole
            // polygon.
            var b = Rct.UnionAll(HeadPolygon.Select(p => new Rct(p, Sz.Zero)));
            if (!HasShaft) return b;
            double h = ShaftWidth / 2;
            // Every shaft sample is padded by half the stroke width on each side. These are the
            // same 64 segments the shaft is drawn with.
            return b.Union(Rct.UnionAll(ShaftLine().Select(p => new Rct(p.X - h, p.Y - h, 2 * h, 2 * h))));
        }
    }

    /// <summary>Hit test covering both the filled head polygon and the shaft stroke.</summary>
    public bool Contains(Pt p)
    {
        if (InPolygon(HeadPolygon, p)) return true;
        if (!HasShaft) return false;
        // Hits on a curve are tested against the 64-segment polyline, not the exact curve.
        var pts = ShaftLine();
        for (int i = 0; i + 1 < pts.Count; i++)
            if (SegmentDistance(p, pts[i], pts[i + 1]) <= ShaftWidth / 2) return true;
        return false;
    }

    private static double SegmentDistance(Pt p, Pt a, Pt b)
    {
        var ab = b - a;
        double denom = ab.X * ab.X + ab.Y * ab.Y;
        // With a zero-length segment (a == b) the distance is to a. The clamp keeps the projection
        // between a and b.
        double t = denom > 0 ? Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / denom, 0, 1) : 0;
        return p.Distance(a + ab * t);
    }

    // Non-zero winding rule.
    private static bool InPolygon(IReadOnlyList<Pt> poly, Pt p)
    {
        int winding = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            double cross = (b.X - a.X) * (p.Y - a.Y) - (p.X - a.X) * (b.Y - a.Y);
            // Edges going up with p on their left add one and edges going down with p on their
            // right subtract one. The half-open Y tests count a shared vertex only once.
            if (a.Y <= p.Y) { if (b.Y > p.Y && cross > 0) winding++; }
            else if (b.Y <= p.Y && cross < 0) winding--;
        }
        return winding != 0;
    }
}
