using System.Windows;
using System.Windows.Media.Animation;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// The fold's own easing, run as EaseOut over <see cref="FoldCurve"/>.
/// </summary>
internal sealed class FoldEase : EasingFunctionBase
{
    public static readonly Duration Time = new(TimeSpan.FromSeconds(0.2));

    public FoldEase() => EasingMode = EasingMode.EaseOut;

    /// <summary>
    /// With EaseOut, the base class runs this curve mirrored: output = 1 − At(1 − t).
    /// </summary>
    protected override double EaseInCore(double normalizedTime) => FoldCurve.At(normalizedTime);

    /// <summary>
    /// Freezable copies start from this instance, and the constructor reapplies EaseOut.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new FoldEase();
}
