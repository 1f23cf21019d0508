namespace TormeTec.Core;

/// <summary>Angle snapping for the rotation handle: hold Shift, turn in steps.</summary>
public static class Angle
{
    /// <summary>
    /// The point on the circle around <paramref name="a"/> through
    /// <paramref name="b"/> at the nearest multiple of <paramref name="stepDegrees"/>
    /// from the horizontal. A point on the center has no direction to snap and
    /// comes back unchanged.
    /// </summary>
    public static Pt Snapped(Pt a, Pt b, double stepDegrees = 15)
    {
        // Hypot computes the length without overflow or underflow in the squares.
        var delta = b - a;
        var radius = double.Hypot(delta.X, delta.Y);
        // Negated so that a NaN radius returns b unchanged, as a zero one does.
        if (!(radius > 0)) return b;
        var step = stepDegrees * Math.PI / 180;
        // With 15° steps a pointer at 40° lands on 45°, at the same radius.
        var snapped = Num.Round(Math.Atan2(delta.Y, delta.X) / step) * step;
        return new Pt(a.X + Math.Cos(snapped) * radius, a.Y + Math.Sin(snapped) * radius);
    }
}
