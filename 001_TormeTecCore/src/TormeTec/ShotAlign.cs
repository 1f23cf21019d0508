using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeTec.Core;

/// <summary>While a shot is dragged, line up with the shots around it.
/// <para>
/// Two things at once, the way a drafting program does it. First the edges and the middle: when
/// the left, middle or right is close to another shot's, the drag snaps to it and a guide is drawn
/// along the two shots it joins. Then the spacing: when the gap to a neighbour in the same column
/// or row comes close to a gap the other shots already have, or the shot sits nearly centred
/// between two neighbours, the drag snaps to that as well.
/// </para><para>
/// What is matched is drawn too: the gaps that equal the one the moved shot now has, as measured
/// lines, once at least two of them agree. Without them a snap reads as a coincidence.
/// </para><para>
/// Everything here is about one kind of shot. Rectangles and a tolerance in, how far to move the
/// shot, where it lines up, and the lines to draw out.
/// </para>
/// </summary>
public static class ShotAlign
{
    /// <summary>Within this many points two sides count as lined up, for drawing guides, and two
    /// gaps count as the same.</summary>
    public const double Slack = 0.75;

    /// <summary>
    /// X is settled before Y, and lines and gaps are measured on the rectangle after both moves.
    /// With no others, or nothing within `within`, the offset is zero, X and Y are null and both
    /// lists are empty.
    /// </summary>
    public static Result Snap(Rct r, IReadOnlyList<Rct> others, double within)
    {
        // The nearest side on each axis, if there is one, and the nearest matching spacing. The
        // spacing works down the Y, so for the X it is run on the rectangles with their axes swapped.
        var edgesX = Best(new[] { r.MinX, r.MidX, r.MaxX },
            others.Select(o => new[] { o.MinX, o.MidX, o.MaxX }), within);
        // Run on swapped rectangles, this gives an X correction and a new left edge, not a Y.
        var spacingX = Spacing(T(r), [.. others.Select(T)], within);
        var x = Nearer(edgesX, spacingX);
        var movedX = r.Offset(x is { } va ? va.Item1 : 0, 0);
        var edgesY = Best(new[] { r.MinY, r.MidY, r.MaxY },
            others.Select(o => new[] { o.MinY, o.MidY, o.MaxY }), within);
        // The Y spacing is looked for with the shot already moved in X, since that move can change
        // which shots share its column.
        var spacingY = Spacing(movedX, others, within);
        var y = Nearer(edgesY, spacingY);
        var moved = movedX.Offset(0, y is { } vb ? vb.Item1 : 0);
        // For an edge snap, X or Y is the other shot's side or middle. For a spacing snap, it is
        // the moved shot's new left or top.
        return new Result(new Pt(x is { } vd ? vd.Item1 : 0, y is { } vf ? vf.Item1 : 0),
            x is { } vc ? vc.Item2 : null, y is { } ve ? ve.Item2 : null,
            Lines(moved, others), Gaps(moved, others));
    }

    // Of two searches run on the same axis, the one with the smaller correction. In a tie, or
    // within a hundredth, the first wins. Both the correction to apply and where the line is come
    // back together.
    private static (double, double)? Nearer((double, double)? a, (double, double)? b) =>
        a is null ? b
        : b is null ? a
        : Math.Abs(b.Value.Item1) < Math.Abs(a.Value.Item1) - 0.01 ? b.Value : a;

    // A rectangle with its axes swapped, so the spacing, which works down the Y, can be run along
    // the X the same way.
    private static Rct T(Rct r) => new(r.MinY, r.MinX, r.Height, r.Width);

    private static bool SideBySide(Rct a, Rct b) =>
        a.MaxX > b.MinX + .5 && b.MaxX > a.MinX + .5;   // Same column of shots, overlapping

    // For each shot, the nearest one below it in the same column and the space between them. The
    // 0.5 is so a hairline touch is not read as a gap.
    private static List<(int, int, double)> GapsDown(IReadOnlyList<Rct> rects)
    {
        var pairs = new List<(int, int, double)>();
        for (var i = 0; i < rects.Count; i++)
        {
            (int Item1, double Item2)? b = null;
            for (var j = 0; j < rects.Count; j++)
            {
                if (j != i && SideBySide(rects[i], rects[j]))
                {
                    var g = rects[j].MinY - rects[i].MaxY;
                    // Only gaps over half a point count, so overlapping or touching shots pair
                    // with nothing. Of equal nearest gaps, the first is kept.
                    if (g > .5 && (b is null || g < b.Value.Item2)) { b = (j, g); }
                }
            }
            if (b is { } v) { pairs.Add((i, v.Item1, v.Item2)); }
        }
        return pairs;
    }

    /// <summary>Where a rectangle's top can be moved so its gap to the neighbour above or below it
    /// in its column matches a gap already between the others, or so it sits centred between the
    /// two. Gives the correction and the new top for the nearest of these within the tolerance,
    /// or null when there is none.</summary>
    private static (double, double)? Spacing(Rct r, IReadOnlyList<Rct> others, double tolerance)
    {
        var ws = GapsDown(others).Select(g => g.Item3).ToList();
        // The tolerance lets a neighbour that slightly overlaps the shot still count as above or
        // below.
        var all = others.Where(o => SideBySide(o, r)).ToList();
        var above = Num.FirstMax(all.Where(o => o.MaxY <= r.MinY + tolerance), (a, b) => a.MaxY < b.MaxY);
        var below = Num.FirstMin(all.Where(o => o.MinY >= r.MaxY - tolerance), (a, b) => a.MinY < b.MinY);
        var py = new List<double>();
        if (above is { } p)
        {
            // The top goes that gap below the neighbour above. With its bottom at 100 and a gap of
            // 20, the top goes to 120.
            py.AddRange(ws.Select(w => p.MaxY + w));
        }
        if (below is { } n)
        {
            // The bottom goes that gap above the neighbour below. With its top at 300, a height of
            // 80 and a gap of 20, the top goes to 200.
            py.AddRange(ws.Select(w => n.MinY - w - r.Height));
        }
        // A shot dragged into the space between two neighbours can also sit centred, with the
        // same gap on both sides.
        if (above is { } p2 && below is { } n2 && n2.MinY - p2.MaxY - r.Height is var g && g > 1)
        {
            // With the bottom above at 100, the top below at 300 and a height of 80, g is 120 and
            // the top goes to 160, leaving 60 on each side.
            py.Add(p2.MaxY + g / 2);
        }
        (double, double)? best = null;
        foreach (var p3 in py)
        {
            var c = p3 - r.MinY;
            // Strict comparison, so among equal corrections the first candidate is kept. There is
            // no hundredth margin here, unlike in Best.
            if (Math.Abs(c) <= tolerance && (best is null || Math.Abs(c) < Math.Abs(best.Value.Item1)))
            {
                best = (c, p3);
            }
        }
        return best;
    }

    /// <summary>The gaps to draw, on both axes: every gap between neighbouring shots that matches
    /// a gap the given shot has to one of its neighbours, once at least two such gaps agree.
    /// <para>
    /// Each runs from one shot to the next, placed at the middle of where the two overlap.
    /// </para></summary>
    public static IReadOnlyList<Gap> Gaps(Rct r, IReadOnlyList<Rct> others) =>
        [.. Equal(r, others, true), .. Equal(T(r), [.. others.Select(T)], false)];

    // For one axis: the gaps between the shots as they now stand, the moved one included, and of
    // those the ones that match a gap the moved shot has to a neighbour.
    private static List<Gap> Equal(Rct r, IReadOnlyList<Rct> others, bool vertical)
    {
        var all = others.Append(r).ToList();
        var ws = GapsDown(all);
        var gaps = ws.Select(g =>
        {
            var a = all[g.Item1];
            var b = all[g.Item2];
            return new Gap(vertical, a.MaxY, b.MinY, (Math.Max(a.MinX, b.MinX) + Math.Min(a.MaxX, b.MaxX)) / 2);
        }).ToList();
        // Index others.Count is the moved shot, appended last, so these are only the gaps above
        // and below it.
        var equal = ws.Where(g => g.Item1 == others.Count || g.Item2 == others.Count).Select(g => g.Item3);
        var drawn = new List<Gap>();
        foreach (var w in equal)
        {
            var m = gaps.Where(g => Math.Abs(g.To - g.From - w) <= Slack).ToList();
            // The moved shot's own gap always matches itself, so two means at least one other gap
            // agrees.
            if (m.Count >= 2)
            {
                foreach (var g in m)
                {
                    // Value equality on the record struct, so a gap matched by two of the moved
                    // shot's widths is drawn once.
                    if (!drawn.Contains(g)) { drawn.Add(g); }
                }
            }
        }
        return drawn;
    }

    // For every other shot, every way of lining the two up: each edge of one against each edge of
    // the other, and the middle against the middle, on both axes. Anything within `Slack` makes a
    // line across both shots.
    public static IReadOnlyList<Line> Lines(Rct r, IReadOnlyList<Rct> others)
    {
        var lines = new List<Line>();
        foreach (var o in others)
        {
            // Only edge against edge and middle against middle. A middle is never matched to an
            // edge.
            foreach (var (me, them) in Pairs([r.MinX, r.MidX, r.MaxX], [o.MinX, o.MidX, o.MaxX]))
            {
                if (Math.Abs(me - them) > Slack)
                {
                    continue;
                }

                // From the top of the higher shot to the bottom of the lower one, so the line
                // covers both shots it joins.
                lines.Add(new Line(true, them, Math.Min(r.MinY, o.MinY), Math.Max(r.MaxY, o.MaxY)));
            }

            foreach (var (me, them) in Pairs([r.MinY, r.MidY, r.MaxY], [o.MinY, o.MidY, o.MaxY]))
            {
                if (Math.Abs(me - them) > Slack)
                {
                    continue;
                }

                lines.Add(new Line(false, them, Math.Min(r.MinX, o.MinX), Math.Max(r.MaxX, o.MaxX)));
            }
        }
        return lines;
    }

    // Each of the dragged picture's edges against each of the other one's, and the middle against
    // the middle.
    private static (double, double)[] Pairs(double[] m, double[] t) =>
        [(m[0], t[0]), (m[0], t[2]), (m[2], t[0]), (m[2], t[2]), (m[1], t[1])];

    // The closest of these to a point to snap to: the smallest correction that is within
    // `tolerance`, as the offset to move by, and the line to draw at the same time. A later pair
    // has to beat the best by more than a hundredth to replace it.
    private static (double, double)? Best(double[] mine, IEnumerable<double[]> theirs, double tolerance)
    {
        (double, double)? best = null;
        foreach (var them in theirs)
        {
            foreach (var (me, other) in Pairs(mine, them))
            {
                // Measured as other minus mine, so adding it to the shot puts its side exactly on
                // the other one's.
                var difference = other - me;
                if (Math.Abs(difference) <= tolerance
                    && (best is null || Math.Abs(difference) < Math.Abs(best.Value.Item1) - .01))
                {
                    best = (difference, other);
                }
            }
        }
        return best;
    }

    /// <summary>A guide the shot lines up with: whether it runs up and down, where it sits on the
    /// other axis, and the span it runs along, covering both shots it joins.</summary>
    public readonly record struct Line(bool Vertical, double At, double From, double To);

    /// <summary>A space between two shots that matches a gap the moved shot has. Lets a caller
    /// draw the gaps between the shots, where a person can see the spacing was what this snapped
    /// to, and not just a line somewhere by itself.</summary>
    public readonly record struct Gap(bool Vertical, double From, double To, double At);

    /// <summary>How far to move the shot, where it lines up on each axis if it does, and the
    /// guides and gaps to draw.</summary>
    public sealed record Result(Pt Offset, double? X, double? Y, IReadOnlyList<Line> Lines,
        IReadOnlyList<Gap> Gaps);
}
