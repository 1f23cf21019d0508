/*
 * Checks the geometry behind drawing and hit-testing: arrows that are straight, bent or too short
 * for a shaft, which end of an arrow gets the head relative to a shot, drag selection in plain,
 * square and centered modes, moving within bounds and picking the frontmost rect, window edge
 * grabbing, snapping to neighbours, rail grid sizing and squircle outlines.
 */
namespace TormeTec.Core.Tests;

/// <summary>Core job 2: the geometry the canvas draws and hit-tests with.</summary>
public class GeometryTests
{
    /// <summary>
    /// A shaft of 6 gives 3 either side of the line and a head 20 wide spreads 10 either side; the
    /// hit tests and the bounds below follow from these numbers.
    /// </summary>
    static readonly ArrowStyle Style = new(Shaft: 6, HeadLength: 24, HeadWidth: 20);

    [Fact]
    public void AnArrowIsDrawnAndHitWhereItLies()
    {
        var arrow = ArrowShape.Geometry(new Pt(0, 0), new Pt(100, 0), null, Style);
        Assert.Equal(new Pt(100, 0), arrow.Head);
        Assert.True(arrow.HasShaft);
        // (50,2) lies within the shaft's 3 units of the line, and (95,0) lies in the head.
        Assert.True(arrow.Contains(new Pt(50, 2)));
        Assert.True(arrow.Contains(new Pt(95, 0)));
        // (50,12) is past the shaft's 3 units, and x 50 is too far back for the head.
        Assert.False(arrow.Contains(new Pt(50, 12)));
        Assert.Equal(new Rct(-3, -10, 103, 20), arrow.Bounds);   // the shaft's stroke reaches past the tail

        // Bent: the shaft bows toward the bend and the hit test follows it.
        var bent = ArrowShape.Geometry(new Pt(0, 0), new Pt(100, 0), new Pt(0, 0.2), Style);
        Assert.NotNull(bent.ShaftControl);
        // ArrowCurve.Point at 0.5 gives the curve's middle from tail to notch through the shaft
        // control; the bend pulls it more than 5 off the axis, and its mirror across the axis must
        // miss.
        var middle = ArrowCurve.Point(bent.Tail, bent.ShaftControl!.Value, bent.Notch, 0.5);
        Assert.True(Math.Abs(middle.Y) > 5);
        Assert.True(bent.Contains(middle));
        Assert.False(bent.Contains(new Pt(middle.X, -middle.Y)));

        // Too short for a shaft: only the head, scaled down.
        Assert.False(ArrowShape.Geometry(new Pt(0, 0), new Pt(0.8, 0), null, Style).HasShaft);
    }

    [Fact]
    public void TheHeadGoesAtTheEndThatPointsIntoTheShot()
    {
        var shot = new Rct(100, 100, 200, 100);
        // The segment from (0,0) to (150,150) ends inside the shot, which spans 100..300 by
        // 100..200, so the head goes at the end; reversed, it goes at the start.
        Assert.True(ArrowDirection.HeadAtEnd(new Pt(0, 0), new Pt(150, 150), shot));
        Assert.False(ArrowDirection.HeadAtEnd(new Pt(150, 150), new Pt(0, 0), shot));
        // Dwelling within the dead zone keeps the earlier answer.
        Assert.False(ArrowDirection.HeadAtEnd(new Pt(0, 0), new Pt(101, 150), shot, previous: false));
    }

    [Fact]
    public void ASelectionIsDraggedSquaredCenteredAndKeptOnScreen()
    {
        // From anchor (40,30) to (10,10) the rect is x 10, y 10, 30 by 20; square mode takes the
        // larger side 30 and keeps its corner at the anchor, so y becomes 0; centered mode mirrors
        // around the anchor and doubles the width to 60.
        Assert.Equal(new Rct(10, 10, 30, 20), Selection.Rect(new Pt(40, 30), new Pt(10, 10), false, false));
        Assert.Equal(new Rct(10, 0, 30, 30), Selection.Rect(new Pt(40, 30), new Pt(10, 10), true, false));
        Assert.Equal(new Rct(10, 20, 60, 20), Selection.Rect(new Pt(40, 30), new Pt(10, 20), false, true));
        // A move of (500,-50) is clamped, so the 30 by 20 rect stops at x 70 against the right
        // edge of the 100 by 100 area and at y 0.
        Assert.Equal(new Rct(70, 0, 30, 20), Selection.Moved(new Rct(10, 10, 30, 20), new Pt(500, -50), new Rct(0, 0, 100, 100)));
        // Both rects hold (10,10) and the 50 by 50 one is returned; (50,10) lies on that rect's
        // right edge and counts as outside.
        Assert.Equal(new Rct(0, 0, 50, 50), Selection.Frontmost([new Rct(0, 0, 50, 50), new Rct(0, 0, 80, 80)], new Pt(10, 10)));
        Assert.Null(Selection.Frontmost([new Rct(0, 0, 50, 50)], new Pt(50, 10)));
    }

    [Fact]
    public void WindowEdgesAreGrabbedCornersFirst()
    {
        var grab = new EdgeGrab();
        var size = new Sz(800, 600);
        // (2,2) is BottomLeft and (790,598) is TopRight, so y counts up from the bottom; a point
        // near two edges gives a corner, and a point outside the window gives null.
        Assert.Equal(WindowEdge.BottomLeft, grab.Edge(new Pt(2, 2), size));
        Assert.Equal(WindowEdge.TopRight, grab.Edge(new Pt(790, 598), size));
        Assert.Equal(WindowEdge.Left, grab.Edge(new Pt(2, 300), size));
        Assert.Null(grab.Edge(new Pt(400, 300), size));
        Assert.Null(grab.Edge(new Pt(-20, 300), size));
    }

    [Fact]
    public void AShotSnapsToItsNeighboursEdges()
    {
        // The left edge 103 is 3 from the neighbour's left edge 100, within 6, so the rect shifts
        // by -3 and reports a vertical guide at 100; at x 130 the right edges already meet at 180,
        // so the offset is zero.
        var snapped = ShotAlign.Snap(new Rct(103, 300, 50, 50), [new Rct(100, 100, 80, 80)], within: 6);
        Assert.Equal(new Pt(-3, 0), snapped.Offset);
        Assert.Equal(100, snapped.X);
        Assert.Contains(snapped.Lines, l => l.Vertical && l.At == 100);
        Assert.Equal(Pt.Zero, ShotAlign.Snap(new Rct(130, 300, 50, 50), [new Rct(100, 100, 80, 80)], within: 6).Offset);
    }

    [Fact]
    public void RailCellsAndSquircleOutlines()
    {
        // Asked for 2000 in a 1200 window, the rail is capped at the window less
        // RailGrid.LeastCanvas; a small request in a 300 window is raised to RailGrid.Narrowest.
        var shape = RailGrid.Of(asked: 2000, thumb: 132, window: 1200);
        Assert.Equal(1200 - RailGrid.LeastCanvas, shape.Width);
        Assert.True(shape.Columns >= 3);
        Assert.True(RailGrid.Width(shape.Columns, shape.Thumb) <= shape.Width);
        Assert.Equal(RailGrid.Narrowest, RailGrid.Of(10, 10, 300).Width);

        var path = Squircle.Path(new Rct(0, 0, 100, 60), 12);
        Assert.Equal(Squircle.Op.Move, path[0].Op);
        Assert.Equal(Squircle.Op.Close, path[^1].Op);
        Assert.All(Squircle.Points(new Rct(0, 0, 100, 60), 12), p => Assert.True(p.X >= -0.01 && p.X <= 100.01 && p.Y >= -0.01 && p.Y <= 60.01));
        // With a corner radius of 0 the path has exactly five entries.
        Assert.Equal(5, Squircle.Path(new Rct(0, 0, 100, 60), 0).Count);
    }
}
