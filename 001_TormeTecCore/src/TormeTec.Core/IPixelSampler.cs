namespace TormeTec.Core;

/// <summary>
/// Reading the colour at a point.
/// </summary>
public interface IPixelSampler
{
    /// <summary>
    /// The point is passed as given; the sampler does any conversion itself.
    /// </summary>
    Rgb ColorAtUnit(Pt p);
}
