namespace TormeTec.Core;

/// Rounded rectangles with continuous corners, drawn as cubic segments. A corner
/// blends from a circular arc toward the continuous shape as the side has room for it.
public static class Squircle
{
    public enum Op { Move, Line, Cubic, Close }
    /// <summary>
    /// For a Cubic, P is the end point and C1, C2 are the control points. Close uses none.
    /// </summary>
    public readonly record struct Step(Op Op, Pt P = default, Pt C1 = default, Pt C2 = default);

    /// How far along each edge a fully continuous corner reaches, in radii.
    public const double Extent = 1.52866483;

    /// One unit corner of the continuous shape: x, y pairs of the line's end and the
    /// three cubics that follow it.
    private static readonly double[] Continuous = [
        1.52866483, 0.00000000, 1.08849323, 0.00000000, 0.86840689, 0.00000000, 0.66993427, 0.06549600, 0.37282392, 0.16905460,
        0.16905460, 0.37282392, 0.06549600, 0.66993427, 0.00000000, 0.86840689, 0.00000000, 1.08849323, 0.00000000, 1.52866471];

    /// <summary>
    /// Same layout as Continuous. The two are blended value by value, so they must stay the same
    /// length.
    /// </summary>
    private static readonly double[] Circular = [
        1.00000000, 0.00000000, 0.82446433, 0.00000000, 0.65201702, 0.04620728, 0.50000000, 0.13397460, 0.34798298, 0.22174279,
        0.22174279, 0.34798298, 0.13397460, 0.50000000, 0.04620728, 0.65201702, 0.00000000, 0.82446433, 0.00000000, 1.00000000];

    /// The outline of r with the given corner radius, capped at half the shorter side.
    /// A radius of 0.01 or less gives the plain rectangle.
    public static IReadOnlyList<Step> Path(Rct r, double radius)
    {
        // Standardized so a negative width or height still gives MinX ≤ MaxX and MinY ≤ MaxY.
        r = r.Standardized;
        double half = Math.Min(r.Width, r.Height) / 2.0;
        radius = Math.Min(radius, half);
        // Written as !(>) so a NaN or negative radius also falls to the plain rectangle.
        if (!(radius > 0.01))
            return [new Step(Op.Move, new Pt(r.MinX, r.MinY)), new Step(Op.Line, new Pt(r.MaxX, r.MinY)),
                    new Step(Op.Line, new Pt(r.MaxX, r.MaxY)), new Step(Op.Line, new Pt(r.MinX, r.MaxY)), new Step(Op.Close)];

        // s grows with the room the side has beyond the radius. It is 0 when the radius is half
        // the shorter side and 1 once that half reaches Extent radii. Radius 10 with half 12 gives
        // (1.2 − 1) / 0.5287 ≈ 0.38.
        double s = Math.Clamp((half / radius - 1.0) / (Extent - 1.0), 0, 1);
        var n = new double[Continuous.Length];
        for (int i = 0; i < n.Length; i++) n[i] = (Circular[i] + (Continuous[i] - Circular[i]) * s) * radius;

        // There is one mapping per corner, in path order from the MaxX, MinY corner. x runs back
        // along the edge and y inward, swapped on alternate corners so each corner is traversed in
        // path order.
        var corners = new Func<double, double, Pt>[] {
            (x, y) => new Pt(r.MaxX - x, r.MinY + y), (x, y) => new Pt(r.MaxX - y, r.MaxY - x),
            (x, y) => new Pt(r.MinX + x, r.MaxY - y), (x, y) => new Pt(r.MinX + y, r.MinY + x) };
        var steps = new List<Step> { new(Op.Move, new Pt(r.MinX + n[0], r.MinY)) };
        foreach (var c in corners) {
            steps.Add(new(Op.Line, c(n[0], n[1])));
            // After the line's end pair, each cubic takes six values: first control, second
            // control, then end point. Starting at 2, 8 and 14 covers all 20.
            for (int i = 2; i < n.Length; i += 6)
                steps.Add(new(Op.Cubic, c(n[i + 4], n[i + 5]), c(n[i], n[i + 1]), c(n[i + 2], n[i + 3])));
        }
        steps.Add(new(Op.Close));
        return steps;
    }

    /// The outline flattened to points, perCurve of them for each cubic.
    public static IReadOnlyList<Pt> Points(Rct r, double radius, int perCurve = 8)
    {
        var pts = new List<Pt>();
        var cur = Pt.Zero;
        foreach (var st in Path(r, radius))
            switch (st.Op) {
                case Op.Move or Op.Line: pts.Add(st.P); cur = st.P; break;
                case Op.Cubic:
                    // Starts at t = 1/perCurve because the curve's start is already in pts. A
                    // perCurve of 0 or less adds no points for the curve.
                    for (int i = 1; i <= perCurve; i++) {
                        double t = i / (double)perCurve, u = 1 - t;
                        pts.Add(cur * (u * u * u) + st.C1 * (3 * u * u * t) + st.C2 * (3 * u * t * t) + st.P * (t * t * t));
                    }
                    cur = st.P; break;
            }
        return pts;
    }
}
