namespace TormeTec.Core;

/// <summary>
/// The geometry of dragging out an area and then moving it, with the platform-free parts of
/// coordinate conversion.
/// </summary>
public static class Selection
{
    /// <summary>The rectangle dragged from anchor to pointer. Square holds a square; fromCenter measures
    /// from the anchor as the center.</summary>
    public static Rct Rect(Pt anchor, Pt pointer, bool square, bool fromCenter)
    {
        double dx = pointer.X - anchor.X, dy = pointer.Y - anchor.Y;
        if (square)
        {
            double side = Math.Max(Math.Abs(dx), Math.Abs(dy));
            // The side is the larger extent, with the signs kept: dx 30, dy -10 gives 30, -30.
            dx = dx < 0 ? -side : side;
            dy = dy < 0 ? -side : side;
        }
        // Using the anchor as center doubles the size: anchor (100,100) and pointer (130,90) give
        // (70,90), sized 60 by 20.
        if (fromCenter) return new Rct(anchor.X - Math.Abs(dx), anchor.Y - Math.Abs(dy),
            2 * Math.Abs(dx), 2 * Math.Abs(dy));
        return Rct.FromCorners(anchor, new Pt(anchor.X + dx, anchor.Y + dy));
    }

    /// <summary>A displaced selection, clamped so it stays inside the given area.</summary>
    public static Rct Moved(Rct r, Pt d, Rct within)
    {
        double x = r.MinX + d.X, y = r.MinY + d.Y;
        // Min applies last, so a selection wider than the area lines up with its right edge and
        // extends past MinX.
        x = Math.Min(Math.Max(x, within.MinX), within.MaxX - r.Width);
        y = Math.Min(Math.Max(y, within.MinY), within.MaxY - r.Height);
        return new Rct(x, y, r.Width, r.Height);
    }

    /// <summary>A window's bounds brought into a view's own space, origin top left at its screen's top
    /// left. screenFrame is bottom-left based; primaryHeight flips it.</summary>
    public static Rct ViewRect(Rct windowBounds, Rct screenFrame, double primaryHeight)
    {
        // This is the screen's top in top-left space: primaryHeight 1080 and MaxY 2160 give -1080.
        double flippedBottom = primaryHeight - screenFrame.MaxY;
        return new Rct(
            windowBounds.MinX - screenFrame.MinX,
            windowBounds.MinY - flippedBottom,
            windowBounds.Width,
            windowBounds.Height);
    }

    /// <summary>The first of the given rects (front first) containing p, or null when none does.</summary>
    public static Rct? Frontmost(IEnumerable<Rct> rects, Pt p)
    {
        foreach (Rct r in rects)
            if (r.Contains(p)) return r;
        return null;
    }
}
