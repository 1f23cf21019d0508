using System.Collections;

namespace TormeTec.Core;

/// <summary>A point.</summary>
public readonly record struct Pt(double X, double Y)
{
    public static readonly Pt Zero = new(0, 0);

    public static Pt operator +(Pt a, Pt b) => new(a.X + b.X, a.Y + b.Y);
    public static Pt operator -(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
    public static Pt operator *(Pt a, double k) => new(a.X * k, a.Y * k);

    /// <summary>Straight-line distance to <paramref name="o"/>.</summary>
    public double Distance(Pt o) => double.Hypot(X - o.X, Y - o.Y);
}

/// <summary>A size.</summary>
public readonly record struct Sz(double Width, double Height)
{
    public static readonly Sz Zero = new(0, 0);
}

/// <summary>
/// Origin + size, with the "null" / "standardized" / "integral" vocabulary
/// because a selection rectangle is drag-created and therefore may be
/// negative-sized mid-gesture.
/// </summary>
/// <remarks>
/// Max edges are exclusive: <c>MaxX = X + Width</c> is the first column past
/// the rectangle, so adjacent rectangles partition with no double-counted edge.
/// </remarks>
public readonly record struct Rct(double X, double Y, double Width, double Height)
{
    /// <summary>Origin zero, size zero.</summary>
    public static readonly Rct Zero = new(0, 0, 0, 0);

    /// <summary>The null rectangle: an origin at positive infinity, size zero.
    /// <see cref="IsNull"/> tests for it.</summary>
    public static readonly Rct Null = new(
        double.PositiveInfinity, double.PositiveInfinity, 0, 0);

    public Rct(Pt origin, Sz size) : this(origin.X, origin.Y, size.Width, size.Height) {}

    public override string ToString() => $"Rct {{ X = {X}, Y = {Y}, Width = {Width}, Height = {Height} }}";

    /// <summary>The rectangle spanned by two corners in any orientation.</summary>
    public static Rct FromCorners(Pt a, Pt b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    public Pt Origin => new(X, Y);
    public Sz Size => new(Width, Height);

    // Width/Height may be negative, so Min/Max normalize rather than reading
    // Width/Height raw.
    public bool IsNull  => double.IsPositiveInfinity(X) || double.IsPositiveInfinity(Y);
    /// <summary>
    /// A negative size is not empty; only a zero side or null is.
    /// </summary>
    public bool IsEmpty => IsNull || Width == 0 || Height == 0;

    /// <summary>
    /// Width -4 at X 10 gives MinX 6 and MaxX 10.
    /// </summary>
    public double MinX => Width < 0 ? X + Width : X;
    public double MaxX => Width < 0 ? X : X + Width;
    /// <summary>
    /// X + Width/2 is the middle whatever the sign of Width.
    /// </summary>
    public double MidX => X + Width / 2.0;

    public double MinY => Height < 0 ? Y + Height : Y;
    public double MaxY => Height < 0 ? Y : Y + Height;
    public double MidY => Y + Height / 2.0;

    /// <summary>Corners reordered so width/height are non-negative.</summary>
    public Rct Standardized => IsNull
        ? Null
        : new Rct(MinX, MinY, Math.Abs(Width), Math.Abs(Height));

    /// <summary>The rectangle moved by (dx, dy); the null rectangle stays null.</summary>
    public Rct Offset(double dx, double dy) =>
        IsNull ? Null : new Rct(X + dx, Y + dy, Width, Height);

    /// <summary>Positive inset shrinks; if the result would have
    /// negative Width or Height it becomes <see cref="Null"/>.</summary>
    public Rct Inset(double dx, double dy)
    {
        // A negative dx/dy grows the rect.
        if (IsNull) return Null;
        // Standardized first, so a positive inset shrinks a negative-sized rectangle instead of
        // growing it. Width 10 with dx 3 leaves 4, and dx 6 gives Null.
        var s = Standardized;
        double w = s.Width - 2 * dx;
        double h = s.Height - 2 * dy;
        // A side of exactly zero is kept as an empty rectangle; only a negative one becomes Null.
        return w < 0 || h < 0 ? Null : new Rct(s.X + dx, s.Y + dy, w, h);
    }

    /// <summary>The smallest rectangle containing both, not set union.
    /// <see cref="Null"/> is the identity; <see cref="Zero"/> is not.</summary>
    public Rct Union(Rct o)
    {
        // The other rectangle is returned as it is, not standardized.
        if (IsNull) return o;
        if (o.IsNull) return this;
        double x0 = Math.Min(MinX, o.MinX), y0 = Math.Min(MinY, o.MinY);
        return new Rct(x0, y0, Math.Max(MaxX, o.MaxX) - x0, Math.Max(MaxY, o.MaxY) - y0);
    }

    /// <summary>The overlap of both, or <see cref="Null"/> if they are disjoint.</summary>
    public Rct Intersection(Rct o)
    {
        if (IsNull || o.IsNull) return Null;
        // Touching rectangles pass this test and give a zero-width overlap, which Intersects
        // reports as not intersecting.
        if (MaxX < o.MinX || o.MaxX < MinX || MaxY < o.MinY || o.MaxY < MinY)
            return Null;
        double x0 = Math.Max(MinX, o.MinX), y0 = Math.Max(MinY, o.MinY);
        return new Rct(x0, y0, Math.Min(MaxX, o.MaxX) - x0, Math.Min(MaxY, o.MaxY) - y0);
    }

    public bool Intersects(Rct o) => !Intersection(o).IsEmpty;

    /// <summary>Half-open: <c>MaxX</c> is the first column outside.
    /// NaN is false (comparisons), so a NaN query never hits a real rect.</summary>
    public bool Contains(Pt p) =>
        !IsNull && p.X >= MinX && p.X < MaxX && p.Y >= MinY && p.Y < MaxY;

    /// <summary>Whole-rect containment, max edges inclusive. Returns false if
    /// either argument is null.</summary>
    public bool Contains(Rct r) =>
        !IsNull && !r.IsNull
        && r.MinX >= MinX && r.MinY >= MinY && r.MaxX <= MaxX && r.MaxY <= MaxY;

    /// <summary>The smallest integer-aligned rectangle containing this one,
    /// built from the min/max edges. The null rectangle stays null.</summary>
    public Rct Integral()
    {
        if (IsNull) return Null;
        // (0.5, 0.5, 1, 1) becomes (0, 0, 2, 2).
        double x0 = Math.Floor(MinX), y0 = Math.Floor(MinY);
        return new Rct(x0, y0, Math.Ceiling(MaxX) - x0, Math.Ceiling(MaxY) - y0);
    }

    /// <summary>Distance from the point to the nearest point of the rectangle;
    /// 0 for points inside.</summary>
    public double Distance(Pt p)
    {
        // Only one side can be positive: for a span 0..10 and X 13, dx is 3; inside, both are 0.
        double dx = Math.Max(Math.Max(MinX - p.X, 0), p.X - MaxX);
        double dy = Math.Max(Math.Max(MinY - p.Y, 0), p.Y - MaxY);
        return double.Hypot(dx, dy);
    }

    /// <summary>Distance from the point to the nearest edge: for points
    /// inside, the smallest distance to any edge; otherwise
    /// <see cref="Distance"/>.</summary>
    public double EdgeDistance(Pt p) => Contains(p)
        ? Math.Min(Math.Min(p.X - MinX, MaxX - p.X),
                   Math.Min(p.Y - MinY, MaxY - p.Y))
        : Distance(p);

    /// <summary>Union of all rects; null inputs are simply skipped.</summary>
    public static Rct UnionAll(IEnumerable<Rct> rects) =>
        rects.Aggregate(Null, (a, b) => a.Union(b));
}
