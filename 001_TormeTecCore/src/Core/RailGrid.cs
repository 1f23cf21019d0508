namespace TormeTec.Core;

/// <summary>
/// How the timeline fills: how wide its cells are, how many of them fit across, where
/// they start. Pure geometry, because it has to come out the same on every monitor and
/// be checked in a test — and because the grid has to agree with itself while its
/// width is still changing.
/// </summary>
public static class RailGrid
{
    /// <summary>
    /// The gap between the panel's edge and its content, and the inset at which the
    /// cells start inside it. Both count on both sides of a panel's width.
    /// </summary>
    public const double PanelInset = 10;
    /// <summary>
    /// Also where the first row starts from the top in Frames, and the left edge whenever there is
    /// no slack to center.
    /// </summary>
    public const double ThumbInset = 16;

    /// <summary>The default cell, and what one column costs beyond it. The grid opens at this.</summary>
    public const double ThumbWidth = 132, Gap = 18;

    /// <summary>
    /// The smallest the cells are allowed to get however wide the window is.
    ///
    /// Narrower than this and the thumbnails turn to noise — they are too small to tell
    /// one shot from the next, which is what they are there for.
    /// </summary>
    public const double Smallest = 96;

    /// <summary>
    /// The largest the cells are allowed to get however wide the window is.
    ///
    /// At very high resolutions thumbnails of this size are more useful than the sea of
    /// emptiness they used to create.
    /// </summary>
    public const double Largest = 360;

    /// <summary>
    /// The least the picture is allowed to lose to the timeline however narrow the window
    /// gets: the panel gives way until this much is showing again, unless it is already
    /// at its narrowest.
    /// </summary>
    public const double LeastCanvas = 520;

    /// <summary>A cell width held between `Smallest` and `Largest`.</summary>
    public static double ClampThumb(double width) => Math.Min(Math.Max(width, Smallest), Largest);

    /// <summary>How wide a panel is that holds `columns` cells of `thumb` across.</summary>
    public static double Width(int columns, double thumb = ThumbWidth)
    {
        // Zero or negative columns are priced as one. Width(1) is 2 × (10 + 16) + 132 = 184;
        // Width(2) adds 132 + 18 for 334.
        double n = Math.Max(columns, 1);
        return 2 * (PanelInset + ThumbInset) + n * thumb + (n - 1) * Gap;
    }

    /// <summary>The room a panel `width` wide leaves for its cells.</summary>
    public static double Inner(double width) => width - 2 * (PanelInset + ThumbInset);

    /// <summary>The narrowest a panel gets: one column of the smallest cells.</summary>
    public static double Narrowest => Width(1, Smallest);

    /// <summary>The widest a panel may get in a window `window` wide.</summary>
    public static double Widest(double window) => Math.Max(Narrowest, window - LeastCanvas);

    /// <summary>
    /// One timeline's shape: how wide the cells are and how wide the panel is to hold
    /// that many of them across.
    ///
    /// Every row starts on the left and every cell in a column is the same width, or the
    /// dot under a thumbnail stops lining up with the thumbnail. `Thumb` and `Width`
    /// belong to the same quotient — that is the whole contract — so the grid is built
    /// from one of these and only one of them is asked about again.
    /// </summary>
    public readonly record struct Shape(double Width, double Thumb, int Columns);

    /// <summary>
    /// The shape for cells of `thumb` asking for `asked` wide.
    ///
    /// `thumb` is clamped and rounded onto whole pixels and the width is worked out from
    /// *that*, then rounded again, so the two numbers this hands back agree to the pixel
    /// and a cell is never a fraction of one pixel short of the space it was given.
    ///
    /// `window` is the window's usable width, so the panel never takes more of it than
    /// leaves `LeastCanvas` for the picture, short of its narrowest.
    /// </summary>
    public static Shape Of(double asked, double thumb, double window)
    {
        var cell = Num.Round(ClampThumb(thumb));
        // Asked is raised to one whole cell and to Narrowest, then capped by the window. The cap
        // wins, so a narrow window can hand back less than one cell's panel.
        var width = Num.Round(Math.Min(Math.Max(Math.Max(asked, Width(1, cell)), Narrowest), Widest(window)));
        // When the cap leaves less room than the cell, the cell shrinks to that room rather than
        // overflowing the panel.
        var inner = Math.Min(cell, Inner(width));
        // n cells fit when n × cell + (n − 1) × Gap ≤ Inner. The 1e-6 keeps an exact fit from
        // losing a column to rounding: Inner 282 with cell 132 gives (282 + 18) / 150 = 2.
        var columns = Math.Max(1, (int)Math.Floor((Inner(width) + Gap) / (inner + Gap) + 1e-6));
        return new Shape(width, inner, columns);
    }

    /// <summary>
    /// Where each cell goes when `heights` wrap into rows of `columns` across a panel
    /// `width` wide.
    ///
    /// A wider panel centers the same rows with slack on both sides, the left edge
    /// floored onto a whole pixel; `width = null` keeps the shrink-wrapped top-left.
    /// Each cell sits vertically centered against the tallest in its row. The height
    /// handed back is where the next row would start.
    /// </summary>
    public static (List<Rct> Child, double Height) Frames(
        IReadOnlyList<double> heights, int columns, double thumb = ThumbWidth,
        double? width = null)
    {
        var n = Math.Max(columns, 1);
        var row = n * thumb + (n - 1) * Gap;
        // Only the slack beyond the row is split, and never below zero: width 400 and two cells of
        // 132 leave 348 − 282 = 66, so left is 16 + 33 = 49.
        var left = ThumbInset + Math.Floor(Math.Max(0, ((width is { } w ? Inner(w) : row) - row) / 2));
        var cells = new List<Rct>();
        var y = ThumbInset;
        for (var start = 0; start < heights.Count; start += n)
        {
            // The last row may hold fewer than n cells; it still starts at the shared left edge
            // rather than being centered on its own.
            var rowCells = heights.Skip(start).Take(n).ToList();
            var tallest = rowCells.Max();
            for (var c = 0; c < rowCells.Count; c++)
                cells.Add(new Rct(left + c * (thumb + Gap),
                    y + Math.Floor((tallest - rowCells[c]) / 2), thumb, rowCells[c]));
            // The returned height includes this trailing gap; with no heights it is ThumbInset
            // alone.
            y += tallest + Gap;
        }
        return (cells, y);
    }

    /// <summary>
    /// A cell's height from its shape's width given the picture's, with the ratio held
    /// between a wide 0.27 and a portrait 15:11, rounded onto whole pixels.
    /// </summary>
    public static double Height(double thumb, double ratio) =>
        Num.Round(thumb * Math.Min(Math.Max(ratio, 0.27), 1.3636363636363635));

    /// <summary>
    /// Which shot an arrow key moves to, if any.
    ///
    /// Arrows walk the visible order and stop at either end rather than wrapping:
    /// Left and Up go back one, Right and Down go on one.
    /// </summary>
    public static int? Step(int i, Move move, int count, int columns)
    {
        // An index outside the list has nowhere to move from.
        if (i < 0 || i >= count) return null;
        if (move is Move.Up or Move.Left) return i > 0 ? i - 1 : null;
        return i + 1 < count ? i + 1 : null;
    }

    public enum Move { Left, Right, Up, Down }

    /// <summary>
    /// The shots between `a` and `b` in the order the rail draws them, both ends inclusive.
    ///
    /// Returns `[b]` alone when `a` is not in the order being drawn, so the key still
    /// lands somewhere it can grow from, and nothing when `b` is not in it either.
    ///
    /// `order` is what the rail computes, not generic plumbing: a filter, a project's
    /// manual order or the pins each decide which shots stand next to which, and a span
    /// that ignored them would select shots their dots had already been pulled away from.
    /// </summary>
    public static List<T> Range<T>(T? a, T b, IReadOnlyList<T> order)
    {
        var list = order.ToList();
        var ai = list.IndexOf(a!);
        var bi = list.IndexOf(b);
        if (bi < 0) return [];
        // The span follows the list order whichever end came first; with duplicates, the first
        // occurrence of each counts.
        return ai < 0 ? [list[bi]] : list.GetRange(Math.Min(ai, bi), Math.Abs(ai - bi) + 1);
    }
}
