namespace TormeTec.Core;

/// <summary>
/// Which parts of a shot's window react to the pointer, and to which gesture: strips along
/// each edge, corners that take both of their edges, and a band just outside the window.
/// </summary>
/// <param name="Inside">How far inward the grabbable strip reaches.</param>
/// <param name="Top">The height of the strip at the top of the window.</param>
/// <param name="Corner">How long each arm of a corner's two strips is.</param>
/// <param name="Outside">How far beyond the window's edges the grabbable band extends.</param>
public readonly record struct EdgeGrab(double Inside = 10, double Top = 6, double Corner = 26, double Outside = 4)
{
    /// <summary>
    /// Without this, new EdgeGrab() would zero every field; default(EdgeGrab) still does.
    /// </summary>
    public EdgeGrab() : this(10, 6, 26, 4) { }

    /// <summary>The edge the cursor grabs, or null if it isn't near the window at all.</summary>
    public WindowEdge? Edge(Pt p, Sz size)
    {
        //------ OUTSIDE THE BAND, NOTHING
        if (!(p.X >= -Outside) || !(p.Y >= -Outside) || !(p.X <= size.Width + Outside) || !(p.Y <= size.Height + Outside))
        {
            // The comparisons are negated, so a NaN coordinate also lands here.
            return null;
        }

        //------ WHICH STRIPS THIS IS NEAR
        bool left = p.X < Inside;
        // Y grows upward: the bottom strip is small Y, and the top strip is only Top high.
        bool right = p.X > size.Width - Inside;
        bool bottom = p.Y < Inside;
        bool top = p.Y > size.Height - Top;
        if (!(left || right || bottom || top))
        {
            // The point is inside the band but in the clear interior.
            return null;
        }

        //------ LONG ARM AND THE CORNERS
        bool longLeft = p.X < Corner;
        // A point in one edge's strip within Corner of the perpendicular edge counts as the
        // corner. In a 400x300 window, (5, 20) is left and 20 < 26, so BottomLeft.
        bool longRight = p.X > size.Width - Corner;
        bool longBottom = p.Y < Corner;
        bool longTop = p.Y > size.Height - Corner;
        // Top corners are tested first, so they win when a window is short enough for top and
        // bottom to overlap.
        if ((top && longLeft) || (left && longTop))
        {
            return WindowEdge.TopLeft;
        }

        if ((top && longRight) || (right && longTop))
        {
            return WindowEdge.TopRight;
        }

        if ((bottom && longLeft) || (left && longBottom))
        {
            return WindowEdge.BottomLeft;
        }

        if ((bottom && longRight) || (right && longBottom))
        {
            return WindowEdge.BottomRight;
        }

        // Only reached when no corner matched. Ties go top, then bottom, then left.
        return top ? WindowEdge.Top : bottom ? WindowEdge.Bottom : left ? WindowEdge.Left : WindowEdge.Right;
    }

    /// <summary>The clear interior inside the grabbable strips.</summary>
    public Rct Clear(Sz size)
    {
        // Height loses Inside at the bottom and Top at the top. A 400x300 window gives (10, 10,
        // 380, 284). Tiny sizes clamp to zero.
        return new Rct(Inside, Inside, Math.Max(size.Width - 2 * Inside, 0), Math.Max(size.Height - Inside - Top, 0));
    }

    /// <summary>
    /// The strips, for the window geometry hit test, with two for each corner. Empty when the
    /// window is too small to fit both corners along a side.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<(WindowEdge Edge, Rct Strip)> Strips(Sz size)
    {
        double w = size.Width;
        double h = size.Height;
        double l = Corner;
        // Both sides must exceed two corner arms, 52 by default. NaN sizes also fail here.
        if (!(w > 2 * l) || !(h > 2 * l))
        {
            return [];
        }
        // Side strips run between the corners. Each corner is an L of two rects, one along each
        // edge.
        return
        [
            (WindowEdge.Left, new Rct(0, l, Inside, h - 2 * l)),
            (WindowEdge.Right, new Rct(w - Inside, l, Inside, h - 2 * l)),
            (WindowEdge.Bottom, new Rct(l, 0, w - 2 * l, Inside)),
            (WindowEdge.Top, new Rct(l, h - Top, w - 2 * l, Top)),
            (WindowEdge.BottomLeft, new Rct(0, 0, l, Inside)), (WindowEdge.BottomLeft, new Rct(0, 0, Inside, l)),
            (WindowEdge.BottomRight, new Rct(w - l, 0, l, Inside)), (WindowEdge.BottomRight, new Rct(w - Inside, 0, Inside, l)),
            (WindowEdge.TopLeft, new Rct(0, h - Top, l, Top)), (WindowEdge.TopLeft, new Rct(0, h - l, Inside, l)),
            (WindowEdge.TopRight, new Rct(w - l, h - Top, l, Top)), (WindowEdge.TopRight, new Rct(w - Inside, h - l, Inside, l)),
        ];
    }

    /// <summary>
    /// The window's new rect for a gesture of <paramref name="dx"/>, <paramref name="dy"/>
    /// against its rect at the start. Dragging pulls the named edge; the far edge stays where
    /// it was. When <paramref name="mirrored"/> is set, both edges of each moved axis go
    /// apart about the centre instead. No side goes below <paramref name="min"/>, and a window
    /// that started below <paramref name="ceiling"/> has its top edge stopped there.
    /// </summary>
    public static Rct Resized(Rct start, WindowEdge edge, double dx, double dy, Sz min,
        bool mirrored = false, double? ceiling = null)
    {
        //------ THE EDGES THE GESTURE IS ASKING TO MOVE
        double x = start.X;
        double y = start.Y;
        double w = start.Width;
        double h = start.Height;
        // Mirrored moves both edges by the delta, so the size changes twice as fast. Width 200
        // with dx 10 gives 220, centred.
        double step = mirrored ? 2 : 1;
        if (WindowEdges.MovesLeft(edge) || WindowEdges.MovesRight(edge))
        {
            // Moving the left or bottom edge by a positive delta shrinks the window.
            double grow = WindowEdges.MovesRight(edge) ? dx : -dx;
            // The minimum is applied before the position, so a clamped drag keeps the far edge
            // fixed via MaxX - w.
            w = Math.Max(start.Width + step * grow, min.Width);
            if (mirrored)
            {
                x = start.MidX - w / 2;
            }
            else if (WindowEdges.MovesLeft(edge))
            {
                x = start.MaxX - w;
            }
        }
        if (WindowEdges.MovesTop(edge) || WindowEdges.MovesBottom(edge))
        {
            double grow = WindowEdges.MovesTop(edge) ? dy : -dy;
            h = Math.Max(start.Height + step * grow, min.Height);
            if (mirrored)
            {
                y = start.MidY - h / 2;
            }
            else if (WindowEdges.MovesBottom(edge))
            {
                y = start.MaxY - h;
            }
        }
        // Applies only if the top started at or under the ceiling. Start (0,0,100,100), ceiling
        // 110, top drag 30: h 130, overshoot 20, h becomes 110.
        if (ceiling is { } top && start.MaxY <= top && y + h > top && y + h - top < h - min.Height)
        {
            // Trim the height so the top edge lands on the ceiling, as long as that keeps it
            // above the minimum height.
            h -= y + h - ceiling.Value;
        }
        return new Rct(x, y, w, h);
    }

    /// <summary>
    /// A shot's rect with each edge the named edge moves pushed out to the screen's matching
    /// edge, never pulled back inside where it already was.
    /// </summary>
    public static Rct Expanded(Rct start, WindowEdge edge, Rct screen)
    {
        double left = start.MinX;
        double right = start.MaxX;
        double bottom = start.MinY;
        double top = start.MaxY;
        if (WindowEdges.MovesLeft(edge))
        {
            // Min and Max mean an edge already past the screen stays where it is.
            left = Math.Min(left, screen.MinX);
        }
        if (WindowEdges.MovesRight(edge))
        {
            right = Math.Max(right, screen.MaxX);
        }
        if (WindowEdges.MovesBottom(edge))
        {
            bottom = Math.Min(bottom, screen.MinY);
        }
        if (WindowEdges.MovesTop(edge))
        {
            top = Math.Max(top, screen.MaxY);
        }
        // Rct is built from its bottom-left corner, matching the upward Y.
        return new Rct(left, bottom, right - left, top - bottom);
    }
}
