namespace TormeTec.Core;

/// <summary>
/// A thing you placed on a picture — an arrow, some text, a shape, the live blur.
/// Every item knows the colour and thickness it was drawn with, which is what lets
/// "only change what you selected" work.
///
/// <para>
/// Points are always in <b>image pixels</b>, never on-screen pixels.
/// </para>
///
/// <para>
/// It is one C# record with a <c>Kind</c> discriminator rather than an inheritance tree.
/// </para>
/// </summary>
public sealed record Item
{
    /// <summary>
    /// Copies made with `with` keep this Id, so an edited item is still the same item.
    /// </summary>
    public Guid Id { get; init; }
    public ItemKind Kind { get; init; }
    public int Color { get; init; }
    public int Size { get; init; }

    // arrow line (image-pixel tail→head, plus placement)
    public Pt Tail { get; init; }
    public Pt Head { get; init; }
    // Which way the arrowhead points. Toggling swaps the two ends.
    public bool Flipped { get; init; }
    // The point a curved arrow bends through. Absent, the item is a straight arrow,
    // so "no bend" stays distinguishable from "bend through the middle".
    public Pt? Bend { get; init; }
    // Whether the bend was dragged by hand.
    // Absent means false, so documents saved before this field keep the behaviour they were made with.
    public bool? BendByHand { get; init; }

    // text (anchor = opposite end of the arrow, in image px) + wrap width
    public string String { get; init; } = "";
    public Pt Anchor { get; init; }
    public TextSide Side { get; init; } = TextSide.Right;
    public double Width { get; init; }
    public string Font { get; init; } = "system-ui";

    // which arrow a text item belongs to (keeps them together when dragging)
    public Guid? ArrowId { get; init; }
    public Guid? ShotId { get; init; }
    // Whether someone placed this text themselves rather than it being placed automatically.
    // Optional rather than defaulted, like Bend: an absent field is what every document saved
    // before this existed holds.
    public bool? PlacedByHand { get; init; }

    // shape bounds
    public Rct Rect { get; init; }

    // box only
    public bool? Filled { get; init; }

    // highlight / pencil — the dabs joined up
    public Pts? Points { get; init; }

    // blur only
    public double? Dim { get; init; }
    public double? Blur { get; init; }
    public double? Zoom { get; init; }

    // "who put this here" — only items a script adds carry one.
    public string? By { get; init; }

    public const double DefaultDim = 0.45, DefaultBlur = 6, DefaultZoom = 2;

    /// <summary>
    /// A supplied id is kept, so an item can be rebuilt under the identity it already has.
    /// Otherwise a fresh Guid is drawn.
    /// </summary>
    public static Item New(ItemKind kind, int color, int size, Guid? id = null)
        => new() { Id = id ?? Guid.NewGuid(), Kind = kind, Color = color, Size = size };

    public static Item Arrow(Pt tail, Pt head, int color, int size)
        => New(ItemKind.Arrow, color, size) with { Tail = tail, Head = head };

    /// <summary>
    /// String stays empty until it is set afterwards. ArrowId ties the caption to its arrow so the
    /// two move together.
    /// </summary>
    public static Item Text(Pt anchor, TextSide side, double width, string font, int color, int size,
                            Guid? arrowId = null)
        => New(ItemKind.Text, color, size)
           with { Anchor = anchor, Side = side, Width = width, Font = font, ArrowId = arrowId };

    /// <summary>
    /// Shapes get only their bounds here. The kind decides which shape, and Filled stays absent
    /// until it is set.
    /// </summary>
    public static Item Shape(ItemKind kind, Rct rect, int color, int size)
        => New(kind, color, size) with { Rect = rect };

    /// <summary>
    /// The same item moved by <paramref name="d"/>, in image pixels. Everything an item
    /// knows about where it is — the two ends of a line, the anchor a caption hangs from,
    /// the box, and each point of a stroke — moves.
    /// </summary>
    public Item Translate(Pt d) => this with
    {
        Tail   = Tail + d,
        Head   = Head + d,
        Anchor = Anchor + d,
        Rect   = Rect.Offset(d.X, d.Y),
        Points = Points is { } q ? new Pts(q.Select(q => q + d)) : null,
    };

    /// <summary>
    /// A highlighter stroke, with its rectangle worked out from every dab, so the
    /// selection outline and the hit test fit the whole stroke.
    /// </summary>
    public static Item Highlight(IReadOnlyList<Pt> points, int color, int size)
        => New(ItemKind.Highlight, color, size) with { Points = new Pts(points), Rect = BoundsOf(points) };

    /// <summary>A pencil line, with the same bounding rule as the highlighter.</summary>
    public static Item Pencil(IReadOnlyList<Pt> points, int color, int size)
        => New(ItemKind.Pencil, color, size) with { Points = new Pts(points), Rect = BoundsOf(points) };

    /// <summary>
    /// Highlight and pencil are the kinds whose factories fill Points and work Rect out from them.
    /// </summary>
    public bool IsStroke => Kind is ItemKind.Highlight or ItemKind.Pencil;

    public static Rct BoundsOf(IReadOnlyList<Pt> points)
    {
        // A stroke with no dabs gets Rct.Zero, because reading points[0] would throw. Everything
        // below can rely on there being at least one point.
        if (points.Count == 0) return Rct.Zero;
        // Min and max both start from the first dab, so no sentinel values are needed. For dabs
        // (2,5), (8,1) and (4,3) the result is Rct(2, 1, 6, 4).
        var (x, y) = (points[0].X, points[0].Y);
        var (maxX, maxY) = (x, y);
        foreach (var q in points.Skip(1))
        {
            x = Math.Min(x, q.X); y = Math.Min(y, q.Y);
            maxX = Math.Max(maxX, q.X); maxY = Math.Max(maxY, q.Y);
        }
        // A single dab gives zero width and height, which is a point-sized box at that dab.
        return new Rct(x, y, maxX - x, maxY - y);
    }

    /// <summary>Whether a box is filled; only boxes can be.</summary>
    public bool IsFilled => Kind == ItemKind.Box && Filled == true;

    /// <summary>The straight-line distance between the two ends.</summary>
    public double Length => Tail.Distance(Head);

    /// <summary>Whether this is an arrow that bends through <see cref="Bend"/> rather than running straight.</summary>
    public bool IsCurved => Kind == ItemKind.Arrow && !ArrowCurve.IsStraight(Bend);

    /// <summary>
    /// The middle of the arrow's shape, for what hangs off it — the bend of a curved
    /// arrow, or the middle of a straight one.
    /// </summary>
    public Pt CurveMiddle => ArrowCurve.Middle(Tail, Head, IsCurved ? Bend : null);

    /// <summary>The points along the arrow's shape — see <c>ArrowCurve.Points</c>.</summary>
    public IReadOnlyList<Pt> ArrowPoints(int count)
        => ArrowCurve.Points(Tail, Head, IsCurved ? Bend : null, count);
}
