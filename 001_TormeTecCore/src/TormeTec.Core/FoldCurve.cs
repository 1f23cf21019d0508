namespace TormeTec.Core;

/// <summary>
/// The easing of the fold animation.
/// </summary>
public static class FoldCurve
{
    /// <summary>How long the fold takes.</summary>
    public const double Seconds = 0.2;

    /// <summary>The spring's stiffness.</summary>
    public const double Stiffness = 7;

    /// <summary>
    /// A critically damped ease, 1 − (1 + k·t)·e^(−k·t), scaled so that it is
    /// 0 at t = 0 and exactly 1 at t = 1. The input is clamped to [0, 1].
    /// </summary>
    public static double At(double t)
    {
        // Times outside 0 to 1 are held at the ends, so the curve never overshoots or runs
        // backwards.
        t = Math.Clamp(t, 0, 1);
        return (1 - (1 + Stiffness * t) * Math.Exp(-Stiffness * t)) / End;
    }

    /// <summary>
    /// The numerator's value at t = 1. The 8 is 1 + Stiffness, so it must change with Stiffness.
    /// With 7 this gives 1 − 8·e^−7 ≈ 0.9927.
    /// </summary>
    private static readonly double End = 1 - 8 * Math.Exp(-Stiffness);
}
