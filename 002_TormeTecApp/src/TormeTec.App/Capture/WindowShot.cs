using System.Runtime.InteropServices;
using TormeTec.App.Native;
using SkiaSharp;

namespace TormeTec.App.Capture;

/// <summary>
/// A window's picture, kept whole. Shown whole on the frozen screen, the window is cut from it; where another
/// window covers part of it, or it runs past its monitor's edge, it is taken from the window itself with
/// PrintWindow, at the pixels of its whole frame.
/// </summary>
internal static class WindowShot
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    /// <summary>Draws what DWM shows, so windows drawn by the GPU come out too.</summary>
    private const uint PW_RENDERFULLCONTENT = 0x2;

    /// <summary>Whether the frozen screen does not hold the whole window: a window in front of it in
    /// <paramref name="all"/> (front to back) overlaps it, or it runs past the monitor's edge.</summary>
    public static bool NeedsOwnPixels(WindowFrame window, IReadOnlyList<WindowFrame> all, Win32.RECT monitor)
        => Covered(window, all) || OffMonitor(window, monitor);

    /// <summary>Whether a window in front of this one overlaps its frame.</summary>
    public static bool Covered(WindowFrame window, IReadOnlyList<WindowFrame> all)
    {
        foreach (var other in all)
        {
            if (other.Handle == window.Handle) return false;     // the rest are behind it
            if (Overlap(other.Frame, window.Frame)) return true;
        }
        return false;
    }

    /// <summary>Whether part of the window's frame lies past the monitor's edge.</summary>
    public static bool OffMonitor(WindowFrame window, Win32.RECT monitor)
        => window.Frame.Left < monitor.Left || window.Frame.Top < monitor.Top
           || window.Frame.Right > monitor.Right || window.Frame.Bottom > monitor.Bottom;

    private static bool Overlap(Win32.RECT a, Win32.RECT b)
        => a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    /// <summary>
    /// Whether a picture is one flat colour throughout, as PrintWindow gives back when the window would not draw
    /// itself: a picture with nothing in it.
    /// </summary>
    public static bool Empty(SKBitmap bitmap)
    {
        if (bitmap.Width == 0 || bitmap.Height == 0) return true;
        var pixels = bitmap.GetPixelSpan();
        int size = bitmap.BytesPerPixel, row = bitmap.RowBytes;
        if (size == 0 || pixels.Length < size) return true;
        var first = pixels[..size];
        for (var y = 0; y < bitmap.Height; y++)
        {
            var line = pixels.Slice(y * row, bitmap.Width * size);
            for (var x = 0; x < line.Length; x += size)
                if (!line.Slice(x, size).SequenceEqual(first)) return false;
        }
        return true;
    }

    /// <summary>
    /// The window drawn by itself, cut to its frame: the same size as <see cref="WindowFrame.Frame"/>. Null when the
    /// window is gone or would not draw, so the frozen crop is used in its place.
    /// </summary>
    public static SKBitmap? Take(WindowFrame window)
    {
        if (!Win32.GetWindowRect(window.Handle, out var whole) || whole.Width <= 0 || whole.Height <= 0) return null;
        var frame = window.Frame;
        // The frame, in the whole window rectangle's pixels: the rest is the invisible border around it.
        var cut = new SKRectI(frame.Left - whole.Left, frame.Top - whole.Top, frame.Right - whole.Left, frame.Bottom - whole.Top);
        cut.Intersect(new SKRectI(0, 0, whole.Width, whole.Height));
        if (cut.Width <= 0 || cut.Height <= 0) return null;

        nint screenDc = Win32.GetDC(nint.Zero);
        nint memDc = Win32.CreateCompatibleDC(screenDc);
        var bi = new Win32.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<Win32.BITMAPINFOHEADER>(),
            biWidth = whole.Width,
            biHeight = -whole.Height, // top-down
            biPlanes = 1,
            biBitCount = 32,
        };
        nint dib = Win32.CreateDIBSection(screenDc, ref bi, 0, out nint bits, nint.Zero, 0);
        nint old = Win32.SelectObject(memDc, dib);
        try
        {
            if (dib == nint.Zero || !PrintWindow(window.Handle, memDc, PW_RENDERFULLCONTENT))
            {
                AppLog.Write($"capture: PrintWindow refused the window (error {Marshal.GetLastWin32Error()})");
                return null;
            }
            // The window's own alpha is not kept by every program that draws into it, so the picture is opaque.
            using var drawn = new SKBitmap();
            drawn.InstallPixels(new SKImageInfo(whole.Width, whole.Height, SKColorType.Bgra8888, SKAlphaType.Opaque),
                bits, whole.Width * 4);
            using var framed = new SKBitmap();
            if (!drawn.ExtractSubset(framed, cut)) return null;
            var picture = framed.Copy();
            if (picture is null) return null;
            if (Empty(picture))
            {
                AppLog.Write("capture: PrintWindow gave back an empty picture");
                picture.Dispose();
                return null;
            }
            return picture;
        }
        finally
        {
            Win32.SelectObject(memDc, old);
            if (dib != nint.Zero) Win32.DeleteObject(dib);
            Win32.DeleteDC(memDc);
            Win32.ReleaseDC(nint.Zero, screenDc);
        }
    }
}
