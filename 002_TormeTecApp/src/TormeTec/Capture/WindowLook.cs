using TormeTec.App.Native;
using SkiaSharp;

namespace TormeTec.App.Capture;

/// <summary>
/// A selected window as a picture of its own: taken from the window itself (see <see cref="WindowShot"/>) when the
/// frozen screen does not hold all of it, and laid on a clear background with a shadow of its own, so what is
/// behind it on the screen does not come with it.
/// </summary>
internal static class WindowLook
{
    /// <summary>The shadow's softness, how far it falls, and how dark it is, in points.</summary>
    private const double Blur = 10, Drop = 4, Darkness = 0.32;

    /// <summary>The corners Windows 11 rounds its windows to, in points.</summary>
    private const double Corner = 8;

    /// <summary>Why the last window taken on its own was: covered by another window, or past the monitor's edge.</summary>
    public static string? LastHow { get; private set; }

    /// <summary>
    /// The window, whole, with its shadow on a clear background at <paramref name="scale"/> pixels a point; null when
    /// the frozen screen shows it whole, or it would not draw itself, so the crop of the frozen screen is used.
    /// </summary>
    public static SKBitmap? Take(WindowFrame window, double scale, IReadOnlyList<WindowFrame> windows, Win32.RECT monitor)
    {
        // Null here, or when the window gives no pixels, leaves the caller with the crop of the
        // frozen screen.
        if (!WindowShot.NeedsOwnPixels(window, windows, monitor)) return null;
        using var own = WindowShot.Take(window);
        if (own is null) return null;
        // LastHow changes only when the window's own pixels were taken; the returns above leave
        // the earlier reason standing.
        LastHow = WindowShot.Covered(window, windows)
            ? WindowShot.OffMonitor(window, monitor) ? "covered and past the monitor's edge" : "covered by another window"
            : "past the monitor's edge";
        return WithShadow(own, scale);
    }

    /// <summary>The picture on a clear background with room round it for its shadow, its corners rounded as
    /// Windows 11 rounds a window's.</summary>
    public static SKBitmap WithShadow(SKBitmap window, double scale)
    {
        float blur = (float)(Blur * scale), drop = (float)(Drop * scale);
        // Three times the blur plus the drop keeps the blurred shadow inside the bitmap. At scale
        // 2: blur 20, drop 8, so 68 pixels on every side.
        var margin = (int)Math.Ceiling(blur * 3 + drop);
        var result = new SKBitmap(new SKImageInfo(window.Width + margin * 2, window.Height + margin * 2,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
        var frame = SKRect.Create(margin, margin, window.Width, window.Height);
        // Build 22000 is where Windows 11 begins; earlier builds keep square window corners, so
        // the radius is 0.
        var radius = Environment.OSVersion.Version.Build >= 22000 ? (float)(Corner * scale) : 0f;
        using (var shadow = new SKPaint
               {
                   Color = new SKColor(0, 0, 0, (byte)Math.Round(255 * Darkness)),
                   IsAntialias = true,
                   MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, blur),
               })
            canvas.DrawRoundRect(frame.Left, frame.Top + drop, frame.Width, frame.Height, radius, radius, shadow);
        // Save and Restore keep the rounded clip to the window's pixels alone.
        canvas.Save();
        canvas.ClipRoundRect(new SKRoundRect(frame, radius, radius), antialias: true);
        canvas.DrawBitmap(window, frame.Left, frame.Top);
        canvas.Restore();
        canvas.Flush();
        return result;
    }
}
