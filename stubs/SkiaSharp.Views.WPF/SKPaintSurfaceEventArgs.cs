// Stand-in for SkiaSharp.Views.Desktop's SKPaintSurfaceEventArgs (the package is not served by the registry).
namespace SkiaSharp.Views.Desktop;

/// <summary>What a PaintSurface handler draws on: the surface and the size of its pixels.</summary>
public class SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) : EventArgs
{
    public SKSurface Surface { get; } = surface;
    public SKImageInfo Info { get; } = info;
}
