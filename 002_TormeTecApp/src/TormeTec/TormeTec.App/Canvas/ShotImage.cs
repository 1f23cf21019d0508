/*
 * Pairs a shot's bitmap with its image pixels per canvas unit.
 */
using SkiaSharp;

namespace TormeTec.App.Canvas;

internal sealed record ShotImage(SKBitmap Image, double PixelScale)
{
    /// <summary>
    /// A zero native handle means the bitmap can no longer be drawn.
    /// </summary>
    public bool Alive => Image.Handle != IntPtr.Zero;
}
