namespace TormeTec.Core;

/// <summary>
/// Number helpers: away-from-zero rounding, exact grid stepping, and
/// min/max picks that return null on an empty sequence instead of throwing.
/// </summary>
public static class Num
{
    /// <summary>Rounds half away from zero (<c>Round(0.5) == 1.0</c>,
    /// <c>Round(-0.5) == -1.0</c>), not <see cref="Math.Round(double)"/>'s
    /// banker's rounding.</summary>
    public static double Round(double x) => Math.Round(x, MidpointRounding.AwayFromZero);

    /// <summary>The grid values <c>from + i·by</c> up to and including
    /// <c>through</c> (rising) or down to it (falling).</summary>
    /// <remarks>Each value is computed with <c>Math.FusedMultiplyAdd</c>, so it
    /// is the correctly-rounded <c>from + i·by</c> rather than an accumulated
    /// sum.</remarks>
    public static IEnumerable<double> StrideThrough(double from, double through, double by)
    {
        for (int i = 0; ; ++i)
        {
            double v = Math.FusedMultiplyAdd(i, by, from);
            // The sign of by sets the direction, so a from already past through yields nothing.
            // StrideThrough(0, 1, 0.25) yields 0, 0.25, 0.5, 0.75, 1.
            if (by > 0 ? v > through : v < through)
                yield break;

            yield return v;
            // An exact hit stops here; with by of 0 and from equal to through, this ends the
            // sequence after one value.
            if (v == through)
                yield break;
        }
    }

    /// <summary>The first item no other item is less than, or null for an
    /// empty sequence.</summary>
    public static T? FirstMin<T>(IEnumerable<T> items, Func<T, T, bool> less)
        where T : struct
    {
        T? best = default;
        // A strictly less test keeps the earlier of equal items, so ties go to the first.
        foreach (var item in items)
            if (!best.HasValue || less(item, best.Value))
                best = item;
        return best;
    }

    /// <summary>Max counterpart to <see cref="FirstMin{T}"/>.</summary>
    public static T? FirstMax<T>(IEnumerable<T> items, Func<T, T, bool> less)
        where T : struct
    {
        T? best = default;
        // Only a strictly greater item replaces best, so the first of equal maxima wins.
        foreach (var item in items)
            if (!best.HasValue || less(best.Value, item))
                best = item;
        return best;
    }
}
