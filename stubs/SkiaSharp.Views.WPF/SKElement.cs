// Stand-in for SkiaSharp.Views.WPF's SKElement (the package is not served by the registry): a WPF element
// that lets its PaintSurface handlers draw with SkiaSharp into a bitmap of the element's size, then shows it.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.WPF;

public class SKElement : FrameworkElement
{
    WriteableBitmap? bitmap;

    /// <summary>Raised on every render with a surface over the element's pixels.</summary>
    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

    /// <summary>True draws in device-independent units; false (the default) in the screen's pixels.</summary>
    public bool IgnorePixelScaling { get; set; }

    /// <summary>The size of the last surface drawn, in pixels.</summary>
    public SKSize CanvasSize { get; private set; }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (ActualWidth <= 0 || ActualHeight <= 0 || Visibility != Visibility.Visible) return;

        var dpi = VisualTreeHelper.GetDpi(this);
        double sx = IgnorePixelScaling ? 1 : dpi.DpiScaleX, sy = IgnorePixelScaling ? 1 : dpi.DpiScaleY;
        int width = Math.Max(1, (int)Math.Ceiling(ActualWidth * sx));
        int height = Math.Max(1, (int)Math.Ceiling(ActualHeight * sy));
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        CanvasSize = new SKSize(width, height);

        if (bitmap is null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
            bitmap = new WriteableBitmap(width, height, 96 * sx, 96 * sy, PixelFormats.Pbgra32, null);

        bitmap.Lock();
        try
        {
            using (var surface = SKSurface.Create(info, bitmap.BackBuffer, bitmap.BackBufferStride))
            {
                surface.Canvas.Clear(SKColors.Transparent);
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
            }
            bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
        }
        finally
        {
            bitmap.Unlock();
        }
        drawingContext.DrawImage(bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }
}
