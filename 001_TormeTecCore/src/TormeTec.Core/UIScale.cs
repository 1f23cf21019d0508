/*
 * Holds the allowed interface scale steps, from 0.67 to 1.25. It clamps any value into that range,
 * moves up or down one step at a time and formats the scale as a percent.
 */
using System.Globalization;

namespace TormeTec.Core;

/// <summary>
/// How big the interface is, as a fraction of its designed size. 1 is 100 %.
/// </summary>
public static class UIScale
{
    public static readonly double[] Steps = [0.67, 0.75, 0.8, 0.85, 0.9, 1, 1.1, 1.25];
    public static double Smallest => Steps[0];
    public static double Largest => Steps[^1];

    /// <summary>
    /// NaN, infinity, zero and negative values all become 1.
    /// </summary>
    public static double Clamp(double s) =>
        double.IsFinite(s) && s > 0 ? Math.Min(Math.Max(s, Smallest), Largest) : 1;

    public static double Step(double s, bool larger)
    {
        s = Clamp(s);
        // The 0.001 margin makes a value already on a step move to the next one, so 1 becomes 1.1.
        // The cast to double? lets "no match" come back as null and fall back to the end step.
        if (larger) return Steps.Cast<double?>().FirstOrDefault(x => x > s + 0.001) ?? Largest;
        return Steps.Cast<double?>().LastOrDefault(x => x < s - 0.001) ?? Smallest;
    }

    public static string Percent(double s) => ((int)Num.Round(Clamp(s) * 100)).ToString(CultureInfo.InvariantCulture) + "%";
}
