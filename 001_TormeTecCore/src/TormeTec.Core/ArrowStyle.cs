namespace TormeTec.Core;

/// <summary>Size of the arrow's drawable parts.</summary>
/// <param name="Shaft">Width of the shaft.</param>
/// <param name="HeadLength">Head length in points.</param>
/// <param name="HeadWidth">Head width in points.</param>
public sealed record ArrowStyle(double Shaft, double HeadLength, double HeadWidth);
