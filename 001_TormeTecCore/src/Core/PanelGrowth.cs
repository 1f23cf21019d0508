namespace TormeTec.Core;

/// <summary>
/// The panel's opening growth, shared so every shell shapes and times it the same way. The
/// easing is one cubic Bezier, cubic-bezier(.32, .72, 0, 1).
/// </summary>
public static class PanelGrowth
{
    public const double OpenSeconds = 0.32;

    public const double CloseSeconds = 0.24;

    public const double X1 = 0.32;
    public const double Y1 = 0.72;
    public const double X2 = 0.0;
    public const double Y2 = 1.0;

    // Radii: the card's and the finished panel's, interpolated like everything else.
    public const double CardRadius = 14.0;
    public const double PanelRadius = 26.0;
    public const double PanelAvatar = 48.0;

    // The combined head: its inset and corner radii.
    public const double HeadInset = 14.0;
    public const double HeadRadiusFrom = 14.0;
    public const double HeadRadiusTo = 20.0;

    // A value changed part-way along: linear between the two.
    public static double Lerp(double a, double b, double k) => a + (b - a) * k;

    /// <summary>
    /// Where the eased value is at <paramref name="t"/>: 0 at the start, 1 at the end, through the
    /// Bezier instead of linearly.
    /// </summary>
    public static double Ease(double t)
    {
        // t outside 0..1, such as a timer overshoot, gives exactly the end values.
        if (t <= 0)
        {
            return 0;
        }
        if (t >= 1)
        {
            return 1;
        }
        // The parameter whose x is t: Newton first, bisection for the few that do not converge.
        var u = t;
        for (var i = 0; i < 8; i++)
        {
            var d = Bez(u, X1, X2) - t;
            if (Math.Abs(d) < 1e-7)
            {
                return Bez(u, Y1, Y2);
            }
            var slope = Slope(u, X1, X2);
            // A near-flat slope would send the Newton step far outside 0..1, so bisection takes
            // over.
            if (Math.Abs(slope) < 1e-6)
            {
                break;
            }
            u -= d / slope;
        }
        // X1 and X2 lie within 0..1, so x rises with u. Forty halvings narrow the bracket to about
        // 1e-12.
        double lo = 0, hi = 1;
        u = t;
        for (var i = 0; i < 40; i++)
        {
            var x = Bez(u, X1, X2);
            if (Math.Abs(x - t) < 1e-7)
            {
                break;
            }
            if (x < t)
            {
                lo = u;
            }
            else
            {
                hi = u;
            }
            u = (lo + hi) / 2;
        }
        return Bez(u, Y1, Y2);
    }

    private static double Bez(double s, double p1, double p2)
    {
        var m = 1 - s;
        // A Bezier with end points 0 and 1. For x at s = 0.5: 3·0.25·0.5·0.32 + 0 + 0.125 = 0.245.
        return 3 * m * m * s * p1 + 3 * m * s * s * p2 + s * s * s;
    }

    private static double Slope(double s, double p1, double p2)
    {
        var m = 1 - s;
        // The derivative of Bez in s, used for the Newton step.
        return 3 * m * m * p1 + 6 * m * s * (p2 - p1) + 3 * s * s * (1 - p2);
    }

    /// <summary>One step of a timer: how far along the growth is after <paramref name="elapsed"/>.</summary>
    public static double Step(double from, double to, double elapsed, double seconds)
    {
        // A zero or negative duration jumps straight to the end. An elapsed time past the duration
        // is held at the end by Ease.
        return seconds <= 0 ? to : Lerp(from, to, Ease(elapsed / seconds));
    }

    // One shell's frame: the drawn size at fraction k, at the window's origin. The window never
    // moves; the shape grows inside it.
    public static Box Frame(double cardWidth, double cardHeight, double fullWidth, double fullHeight, double k)
    {
        return new Box(0, 0, Lerp(cardWidth, fullWidth, k), Lerp(cardHeight, fullHeight, k));
    }

    public static double Radius(double k) => Lerp(CardRadius, PanelRadius, k);

    public static Box Avatar(Box card, double outer, double k)
    {
        var size = Lerp(card.Width, PanelAvatar, k);
        // The avatar travels from the card's place to outer + HeadInset; with outer 8 that is 22.
        // It grows from the card's width to 48.
        return new Box(Lerp(card.X, outer + HeadInset, k), Lerp(card.Y, outer + HeadInset, k), size, size);
    }

    // The head's padding: from the card's own position to the head inset.
    public static (double Left, double Top) HeadPadding(Box card, double k)
    {
        return (Lerp(card.X, HeadInset, k), Lerp(card.Y, HeadInset, k));
    }

    // The menu's opacity: it fades over the middle of the travel, from 15% to 75% of the way.
    public static double MenuOpacity(double k) => Math.Clamp((k - 0.15) / 0.6, 0, 1);

    // The back link's opacity: with the column held bare it fades in over the first quarter of the
    // travel; otherwise it is there from the first frame.
    public static double BackOpacity(bool bare, double k) => bare ? Math.Clamp(k * 4, 0, 1) : 1;

    public readonly record struct Box(double X, double Y, double Width, double Height);
}
