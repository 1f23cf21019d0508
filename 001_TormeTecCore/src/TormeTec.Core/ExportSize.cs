using System;

namespace TormeTec.Core;

/// <summary>
/// The export size arithmetic, kept apart from the UI so it can be tested on its own.
/// </summary>
public static class ExportSize
{
    /// <summary>
    /// No floor here, unlike PixelsPerPoint; e.g. scale 1.5 at half gives 0.75.
    /// </summary>
    public static double Ratio(double pixelScale, bool half) => pixelScale * (half ? 0.5 : 1.0);

    /// <summary>The pixel density the export opens at; half size never drops below 1.</summary>
    public static double PixelsPerPoint(double pixelScale, bool half) =>
        half ? Math.Max(pixelScale / 2.0, 1.0) : pixelScale;
}
