/*
 * Captures the desktop as it looks at one moment: it enumerates monitors with their bounds, DPI
 * scale and device names, copies each monitor's pixels into a SkiaSharp bitmap through a GDI DIB
 * section, and lists on-screen top-level windows in enumeration order as candidate selection
 * frames. FreezeAll drives Monitors and then Freeze for each monitor, while VisibleWindows is
 * independent and filters out the shell, hidden, minimised, cloaked, tiny and tool windows. Every
 * GDI object created during a capture is released before Freeze returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using TormeTec.App.Native;

namespace TormeTec.App.Capture;

/// <summary>Freeze-the-Screen: one DIB-section snapshot per monitor + the visible-window list.</summary>
internal static class Freezer
{
    public sealed record Monitor(nint Handle, Win32.RECT Bounds, double Scale, string Device);

    public static List<Monitor> Monitors()
    {
        var list = new List<Monitor>();
        Win32.EnumDisplayMonitors(nint.Zero, nint.Zero, (h, _, ref _, _) =>
        {
            var info = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>() };
            Win32.GetMonitorInfo(h, ref info);
            // DPI 144 gives scale 1.5; if GetDpiForMonitor fails (non-zero result) the scale falls
            // back to 1.0.
            double scale = Win32.GetDpiForMonitor(h, 0, out uint dpiX, out _) == 0 ? dpiX / 96.0 : 1.0;
            list.Add(new Monitor(h, info.rcMonitor, scale, info.szDevice));
            return true;
        }, nint.Zero);
        return list;
    }

    /// <summary>Freezes ALL monitors.</summary>
    public static List<FrozenScreen> FreezeAll()
    {
        using var s = Perf.Begin("screen freeze");
        return Monitors().Select(Freeze).ToList();
    }

    /// <summary>BitBlt the monitor rect into a GDI DIB section, then copy the pixels into an SKBitmap.</summary>
    public static FrozenScreen Freeze(Monitor m)
    {
        var r = m.Bounds;
        nint screenDc = Win32.GetDC(nint.Zero);
        nint memDc = Win32.CreateCompatibleDC(screenDc);
        var bi = new Win32.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<Win32.BITMAPINFOHEADER>(),
            biWidth = r.Width,
            biHeight = -r.Height, // top-down
            biPlanes = 1,
            biBitCount = 32          // BGRA = SKColorType.Bgra8888 byte order.
        };
        // bits receives a pointer to the section's pixel memory, which is valid only as long as
        // dib exists.
        nint dib = Win32.CreateDIBSection(screenDc, ref bi, 0, out nint bits, nint.Zero, 0);
        nint oldBmp = Win32.SelectObject(memDc, dib);
        try
        {
            Win32.BitBlt(memDc, 0, 0, r.Width, r.Height, screenDc, r.Left, r.Top, 0x40CC0020u); // SRCCOPY | CAPTUREBLT
            // The DIB's pixels, one copy into a bitmap of their own (the project builds without unsafe code).
            using var dibPixels = new SkiaSharp.SKBitmap();
            // InstallPixels wraps that memory without copying it, with a row stride of width × 4
            // bytes for 32-bit pixels.
            dibPixels.InstallPixels(new SkiaSharp.SKImageInfo(r.Width, r.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul), bits, r.Width * 4);
            // Copy is required because the DIB is deleted in the finally block; the copy is what
            // the FrozenScreen owns.
            var bmp = dibPixels.Copy();
            return new FrozenScreen(r, m.Scale, bmp, m.Device);
        }
        finally
        {
            // The previous bitmap is selected back before DeleteObject, since a bitmap still
            // selected into a DC should not be deleted.
            Win32.SelectObject(memDc, oldBmp);
            Win32.DeleteObject(dib);
            Win32.DeleteDC(memDc);
            Win32.ReleaseDC(nint.Zero, screenDc);
        }
    }

    /// <summary>Visible normal top-level windows (Z-order), excluding the Program Manager shell and tool windows.</summary>
    public static List<WindowFrame> VisibleWindows(ISet<nint>? skip = null, bool includeOwn = false)
    {
        var list = new List<WindowFrame>();
        nint shell = Win32.GetShellWindow();
        uint ownPid = (uint)Environment.ProcessId;
        Win32.EnumWindows((h, _) =>
        {
            // Returning true keeps enumeration going, so each rejected window is simply skipped.
            if (h == shell || !Win32.IsWindowVisible(h) || Win32.IsIconic(h) || (skip?.Contains(h) ?? false))
                return true;
            int ex = Win32.GetWindowLong(h, Win32.GWL_EXSTYLE);
            // Tool windows are dropped unless they also carry WS_EX_APPWINDOW.
            if ((ex & Win32.WS_EX_TOOLWINDOW) != 0 && (ex & 0x40000) == 0) // WS_EX_APPWINDOW
                return true;
            // Cloaked windows, for example those on another virtual desktop, report a non-zero
            // value even though IsWindowVisible is true.
            if (Win32.DwmGetWindowAttribute(h, Win32.DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0)
                return true;
            Win32.GetWindowThreadProcessId(h, out uint pid);
            if (pid == ownPid && !includeOwn) // don't auto-select our own windows
                return true;
            // Extended frame bounds exclude the drop shadow; windows whose bounds cannot be read
            // are skipped.
            if (Win32.DwmGetWindowAttribute(h, Win32.DWMWA_EXTENDED_FRAME_BOUNDS, out Win32.RECT r, Marshal.SizeOf<Win32.RECT>()) != 0)
                return true;
            // Windows smaller than 40 × 30 pixels are not listed.
            if (r.Width < 40 || r.Height < 30)
                return true;
            string cls = Win32.ClassName(h);
            if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
                return true;
            list.Add(new WindowFrame(h, r, Win32.WindowText(h), pid));
            return true;
        }, nint.Zero);
        return list;
    }
}

internal sealed record WindowFrame(nint Handle, Win32.RECT Frame, string Title, uint ProcessId);

/// <summary>One monitor's frozen snapshot.</summary>
internal sealed class FrozenScreen : IDisposable
{
    public FrozenScreen(Win32.RECT bounds, double scale, SkiaSharp.SKBitmap image, string device)
    {
        Bounds = bounds;
        Scale = scale;
        Image = image;
        Device = device;
    }

    public Win32.RECT Bounds { get; } // virtual-desktop coords
    public double Scale { get; }
    /// <summary>
    /// The image belongs to this instance; Dispose releases it, so callers must not use Image
    /// afterwards.
    /// </summary>
    public SkiaSharp.SKBitmap Image { get; } // full monitor, top-left = Bounds.TopLeft (physical px)
    public string Device { get; }

    public void Dispose() => Image.Dispose();
}
