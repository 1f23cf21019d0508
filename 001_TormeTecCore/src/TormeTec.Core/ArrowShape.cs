namespace TormeTec.Core;

/// <summary>
/// Builds the arrow's drawable parts from two points and a <see cref="ArrowStyle"/>.
///
/// The notch sits 0.78 of the head length back from the tip.
/// </summary>
public static class ArrowShape
{
    /// <summary>Geometry of an arrow from <paramref name="tail"/> to <paramref name="head"/>, with the notch cut back toward the tail. A null or near-zero <paramref name="bend"/> is the straight chord.</summary>
    public static ArrowGeometry Geometry(Pt tail, Pt head, Pt? bend, ArrowStyle style)
    {
        if (!ArrowCurve.IsStraight(bend)) return Curved(tail, head, bend, style);
        var d = head - tail;
        // The 0.001 floor avoids dividing by zero when the ends coincide.
        double length = Math.Max(ArrowCurve.Hypot(d.X, d.Y), 0.001);
        var dir = new Pt(d.X / length, d.Y / length);
        var perp = new Pt(-dir.Y, dir.X);

        // Short arrows: scale the whole head down proportionally rather than letting the notch invert.
        double headLength = Math.Min(style.HeadLength, length * 0.62);
        // Width shrinks by the same ratio as length. Style 20×16 on a 20-point arrow gives head
        // 12.4, width 9.92 and notch 9.672.
        double headWidth = style.HeadWidth * (headLength / style.HeadLength);
        double notchDepth = headLength * 0.78;

        // Because 0.78 < 1, the notch lies between the base centre and the tip, so the base
        // corners reach behind it.
        Pt baseCenter = head - dir * headLength;
        Pt notch = head - dir * notchDepth;
        Pt baseLeft = baseCenter + perp * (headWidth / 2);
        Pt baseRight = baseCenter - perp * (headWidth / 2);

        // A shaft is drawn only when more than half a point of line remains behind the notch.
        var hasShaft = length - notchDepth > 0.5;

        // The shaft is capped at 0.6 of the head width so it never outgrows a shrunk head.
        return new ArrowGeometry(head, baseLeft, notch, baseRight, tail, null,
            Math.Min(style.Shaft, headWidth * 0.6), hasShaft);
    }

    /// <summary>Geometry of an arrow whose shaft is the quadratic <see cref="ArrowCurve"/> through <paramref name="bend"/>; the head is laid along the line from the notch on the curve to the tip.</summary>
    private static ArrowGeometry Curved(Pt tail, Pt head, Pt? bend, ArrowStyle style)
    {
        var c = ArrowCurve.Control(tail, head, bend);
        // The head is sized from the straight tail-to-head distance, not the curve's length.
        double length = Math.Max(tail.Distance(head), 0.001);
        double headLength = Math.Min(style.HeadLength, length * 0.62);
        double headWidth = style.HeadWidth * (headLength / style.HeadLength);
        double notchDepth = headLength * 0.78;

        // Where along the curve the notch lands.
        double t = ArrowCurve.TBefore(head, notchDepth, tail, c);
        var notch = ArrowCurve.Point(tail, c, head, t);
        var du = head - notch;
        double dl = Math.Max(ArrowCurve.Hypot(du.X, du.Y), 0.001);
        // The head points from the notch to the tip, following the end of the curve rather than
        // the chord.
        var dir = new Pt(du.X / dl, du.Y / dl);
        var perp = new Pt(-dir.Y, dir.X);

        Pt baseCenter = head - dir * headLength;
        Pt baseLeft = baseCenter + perp * (headWidth / 2);
        Pt baseRight = baseCenter - perp * (headWidth / 2);
        // tail + (c - tail) * t is the control point of the curve cut at t, so the tail-to-notch
        // shaft traces the same curve. A shaft is kept only when t > 0.01.
        return new ArrowGeometry(head, baseLeft, notch, baseRight, tail,
            tail + (c - tail) * t, Math.Min(style.Shaft, headWidth * 0.6), t > 0.01);
    }
}
