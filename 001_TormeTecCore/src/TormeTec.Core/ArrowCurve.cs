namespace TormeTec.Core;

/// <summary>
/// One connector drawn as a quadratic Bezier curve: a bend pushes the middle of the line out along
/// and across the tail/head chord, and with no bend the connector is the straight chord.
///
/// The bend is carried as the middle point's two offsets along and across the chord, in chord
/// lengths, so a point picked on the curve can be turned back into the same bend.
///
/// The <b>auto curve</b> (<see cref="ArrowCurve.AutoBend"/>) chooses a bend on its own from how busy
/// the area under the line is.
/// </summary>
public static class ArrowCurve
{
    /// <summary>The clamp on the <b>across</b> component of the bend (fraction of chord length).</summary>
    public const double MaxAcross = 0.7;

    /// <summary>The clamp on the <b>along</b> component of the bend (fraction of chord length).</summary>
    public const double MaxAlong = 0.35;

    /// <summary>Below this combined bend the curve counts as straight; see <see cref="IsStraight"/>.</summary>
    public const double StraightEnough = 0.012;

    /// <summary>
    /// Chords shorter than this many points get no real auto curve, only the <see cref="Slight"/> bend.
    /// </summary>
    public const double AutoMinLength = 140;

    /// <summary>The slight across bend, in chord lengths, that the auto curve falls back to.</summary>
    public const double Slight = 0.07;

    public const double TurnOver = 0.5;

    /// <summary>
    /// The candidate bends, "across" components of the chord, in the order the auto curve tries them:
    /// three heights, each side, lowest first. See <see cref="AutoBend"/> for which one wins.
    /// </summary>
    public static readonly double[] Candidates = { 0.08, -0.08, 0.14, -0.14, 0.2, -0.2 };

    /// <summary>The orthonormal pair along and across the tail→head chord, and its length; a fixed pair and length zero when the ends coincide.</summary>
    private static (Pt along, Pt across, double length) Frame(Pt tail, Pt head)
    {
        var d = head - tail;
        double len = Hypot(d.X, d.Y);
        // Below 1e-4 points the chord has no usable direction, so a fixed pair is returned with
        // length zero. Any bend then scales to nothing and the middle stays at the midpoint.
        if (len <= 1e-4) return (new Pt(1, 0), new Pt(0, 1), 0);
        var a = new Pt(d.X / len, d.Y / len);
        // Across is along turned a quarter turn. For tail (0,0) and head (10,0), along is (1,0)
        // and across is (0,1).
        return (a, new Pt(-a.Y, a.X), len);
    }

    internal static double Hypot(double x, double y) => double.Hypot(x, y);

    /// <summary>
    /// Whether the bend is small enough to draw the connector as the straight chord.
    /// <paramref name="bend"/> <b>null</b> is straight.
    /// </summary>
    public static bool IsStraight(Pt? bend) => bend is not { } b || Hypot(b.X, b.Y) < StraightEnough;

    /// <summary>
    /// Clamps a bend to |along| ≤ 0.35 and |across| ≤ 0.7, fractions of the chord.
    /// </summary>
    public static Pt Clamp(Pt b) => new(Math.Min(Math.Max(b.X, -MaxAlong), MaxAlong), Math.Min(Math.Max(b.Y, -MaxAcross), MaxAcross));

    /// <summary>The middle of the line: the chord's midpoint when <paramref name="bend"/> is <b>null</b>, otherwise moved by the bend's along and across components.</summary>
    public static Pt Middle(Pt tail, Pt head, Pt? bend)
    {
        var mid = (tail + head) * 0.5;
        if (bend is not { } b) return mid;
        var (along, across, length) = Frame(tail, head);
        // For tail (0,0), head (100,0) and bend (0.1, 0.2), the middle is (50,0) + (10,0) + (0,20)
        // = (60,20).
        return mid + along * (b.X * length) + across * (b.Y * length);
    }

    /// <summary>
    /// The bend that puts the middle of the curve at <paramref name="p"/>, in along/across chord lengths,
    /// clamped to |along| ≤ 0.35, |across| ≤ 0.7.
    /// </summary>
    public static Pt Bend(Pt tail, Pt head, Pt p)
    {
        var (along, across, length) = Frame(tail, head);
        // With coincident ends there is no chord to measure against, so the bend is zero.
        if (length <= 0) return Pt.Zero;
        var m = p - (tail + head) * 0.5;
        // The offset from the midpoint is projected on each axis and divided by the length, which
        // makes this the inverse of Middle until the clamp cuts in.
        return Clamp(new Pt((m.X * along.X + m.Y * along.Y) / length,
                            (m.X * across.X + m.Y * across.Y) / length));
    }

    /// <summary>The quadratic Bezier control point realising <paramref name="bend"/>, so the curve passes through the bent middle.</summary>
    public static Pt Control(Pt tail, Pt head, Pt? bend) => Middle(tail, head, bend) * 2 - (tail + head) * 0.5;

    /// <summary>The point at <paramref name="t"/> along the quadratic from <paramref name="tail"/> through <paramref name="control"/> to <paramref name="head"/>.</summary>
    public static Pt Point(Pt tail, Pt control, Pt head, double t)
    {
        double u = 1 - t;
        return tail * (u * u) + control * (2 * u * t) + head * (t * t);
    }

    /// <summary>The curve's points from tail to head: <paramref name="count"/> (at least two) evenly spaced along the parameter.</summary>
    public static IReadOnlyList<Pt> Points(Pt tail, Pt head, Pt? bend, int count)
    {
        var c = Control(tail, head, bend);
        int n = Math.Max(count, 2);
        // Since n is at least 2, n - 1 is never zero. The first point is the tail (t = 0) and the
        // last is the head (t = 1).
        return Enumerable.Range(0, n).Select(i => Point(tail, c, head, (double)i / (n - 1))).ToList();
    }

    /// <summary>
    /// The parameter at which the curve is <paramref name="distance"/> away from <paramref name="head"/>,
    /// found by bisection. 0 when the tail is already within that distance.
    /// </summary>
    public static double TBefore(Pt head, double distance, Pt tail, Pt control)
    {
        double lo = 0, hi = 1;
        // Bisection assumes the distance to the head shrinks as t grows. Thirty halvings narrow t
        // to about 2^-30, roughly 1e-9.
        if (Point(tail, control, head, 0).Distance(head) <= distance) return 0;
        for (int i = 0; i < 30; i++)
        {
            double m = (lo + hi) / 2;
            // Still too far from the head means the wanted point lies later, so the lower bound
            // moves up.
            if (Point(tail, control, head, m).Distance(head) > distance) lo = m; else hi = m;
        }
        return (lo + hi) / 2;
    }

    /// <summary>
    /// How busy the area the curve crosses is: the average of <paramref name="busy"/> over the middle
    /// stretch (0.18-0.82 of the way along, steps of 0.04) - the ends are skipped.
    /// </summary>
    public static double Coverage(Pt tail, Pt head, Pt? bend, Func<Pt, double> busy)
    {
        var c = Control(tail, head, bend);
        var samples = Num.StrideThrough(0.18, 0.82, 0.04).Select(t => busy(Point(tail, c, head, t))).ToList();
        // An empty sample list averages to 0 instead of dividing by zero.
        double s = 0; foreach (var v in samples) s += v; return s / Math.Max(samples.Count, 1);
    }

    /// <summary>Which side a curve with none yet drawn takes: 1 when the head lies right of (or level with) the tail, -1 when it lies to the left.</summary>
    public static double DefaultSide(Pt tail, Pt head)
    {
        var (along, _, _) = Frame(tail, head);
        // A vertical chord, and coincident ends (along is (1,0)), count as right, giving 1.
        return along.X >= 0 ? 1 : -1;
    }

    /// <summary>
    /// The side a connector's curve is drawn on. <paramref name="current"/> is the side now drawn
    /// (<b>null</b>/0 when none, giving <see cref="DefaultSide"/>). A drawn side that differs from the
    /// default is kept while the chord is shorter than <paramref name="steadyBelow"/> or runs mostly
    /// up or down; otherwise the default wins.
    /// </summary>
    public static double Side(Pt tail, Pt head, double? current, double steadyBelow = 40)
    {
        double d = DefaultSide(tail, head);
        // No side drawn yet, or 0, means no side, so the default applies.
        if (current is not { } cur || cur == 0) return d;
        // Any negative value counts as -1 and any positive one as 1.
        double cs = cur < 0 ? -1 : 1;
        if (cs == d) return cs;
        var (along, _, length) = Frame(tail, head);
        // |along.X| < 0.5 means the chord is more than 60° off horizontal. Short or steep chords
        // keep their side so it does not flip as the head crosses above or below the tail.
        return length < steadyBelow || Math.Abs(along.X) < 0.5 ? cs : d;
    }

    /// <summary>
    /// The bend a connector takes on its own: among the <see cref="Candidates"/> on the requested
    /// side, the one with the least coverage, provided it keeps at most <paramref name="keep"/> of the
    /// straight chord's coverage, gains at least <paramref name="margin"/> over it and beats the
    /// <see cref="Slight"/> bend; of the candidates about as good, the lowest wins. Otherwise - and for
    /// a chord shorter than <paramref name="minLength"/> or a straight chord hardly over anything -
    /// the answer is the slight bend. <b>null</b> when the ends (nearly) coincide.
    /// </summary>
    public static Pt? AutoBend(Pt tail, Pt head, Func<Pt, double> busy,
        double minLength = AutoMinLength, double keep = 0.6, double margin = 0.03, double? side = null)
    {
        if (tail.Distance(head) <= 0.5) return null;
        // Any negative requested side counts as -1.
        double s = side != null ? (side.Value < 0 ? -1 : 1) : DefaultSide(tail, head);
        double near = Slight * s;
        // Coverage of one candidate bend against the same busyness, so candidates are comparable.
        double Cov(double y) => Coverage(tail, head, new Pt(0, y), busy);
        // Short chords skip scoring and take the slight bend on the chosen side.
        if (tail.Distance(head) < minLength) return new Pt(0, near);
        double straight = Coverage(tail, head, null, busy);
        // A straight chord that hardly covers anything has nothing to avoid.
        if (straight <= margin) return new Pt(0, near);
        // Only the three candidates on the chosen side are scored (y * s > 0).
        var scored = Candidates.Where(y => y * s > 0).Select(y => (y, c: Cov(y))).ToList();
        var best = Num.FirstMin(scored, (a, b) => a.c < b.c);
        // The best must also beat the slight bend by a third of the margin. With margin 0.03 that
        // is 0.01.
        if (best == null || best.Value.c > straight * keep || straight - best.Value.c < margin
            || best.Value.c >= Cov(near) - margin / 3) return new Pt(0, near);
        // Among candidates within a third of the margin of the best, the smallest height wins, so
        // the curve bends no more than it needs.
        var chosen = Num.FirstMin(scored.Where(x => x.c <= best.Value.c + margin / 3), (a, b) => Math.Abs(a.y) < Math.Abs(b.y)) ?? best.Value;
        return new Pt(0, chosen.y);
    }
}
