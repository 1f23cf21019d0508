namespace TormeTec.Core;

/// <summary>sRGB in 0–1. Carries just enough colour science for readability decisions: perceptual distance and WCAG contrast.</summary>
public readonly record struct Rgb(double R, double G, double B)
{
    public static readonly Rgb White = new(1, 1, 1);
    public static readonly Rgb Ink = new(0.07, 0.07, 0.09);

    /// <summary>
    /// sRGB decoding: a straight segment at or below 0.04045, and a 2.4 power curve above it.
    /// </summary>
    static double Linear(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

    /// <summary>Oklab. In it, red–green and yellow–blue are their own axes and distance tracks how different colours look.</summary>
    public (double L, double A, double B) Oklab
    {
        get
        {
            var r = Linear(R);
            var g = Linear(G);
            var b = Linear(B);
            // The cube roots come after the linear mix. Every distance threshold in Contrast is
            // measured in this space.
            var l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
            var m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
            var s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
            return (
                0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s,
                1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s,
                0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s);
        }
    }

    /// <summary>
    /// The weights sum to 1, so White has luminance 1 and black has 0.
    /// </summary>
    public double Luminance => 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);

    public double Distance(Rgb o)
    {
        var (l1, a1, b1) = Oklab;
        var (l2, a2, b2) = o.Oklab;
        return Math.Sqrt(Math.Pow(l1 - l2, 2) + Math.Pow(a1 - a2, 2) + Math.Pow(b1 - b2, 2));
    }

    /// <summary>WCAG contrast ratio, 1–21.</summary>
    public double ContrastRatio(Rgb o)
    {
        // Ordering the pair makes the ratio symmetric and never below 1.
        var (hi, lo) = Luminance >= o.Luminance ? (Luminance, o.Luminance) : (o.Luminance, Luminance);
        // The 0.05 offset keeps black from dividing by zero. White against black gives 1.05 / 0.05
        // = 21, and identical colours give 1.
        return (hi + 0.05) / (lo + 0.05);
    }
}
