using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using SkiaSharp;
namespace TormeTec.App.Canvas;

/// <summary>What Explorer shows for a file, as pixels: the shell's icon for it at the asked size,
/// and the associated icon when the shell gives nothing usable.</summary>
static class ShellIcon
{
    // GetObject fills a DIBSECTION: 84 bytes on 32-bit, 104 on 64-bit.
    [StructLayout(LayoutKind.Sequential)]
    private struct DibSection
    {
        public int BmType, BmWidth, BmHeight, BmWidthBytes;
        public ushort BmPlanes, BmBitsPixel;
        public IntPtr BmBits;
        public uint BiSize;
        public int BiWidth, BiHeight;
        public ushort BiPlanes, BiBitCount;
        public uint BiCompression, BiSizeImage;
        public int BiXPelsPerMeter, BiYPelsPerMeter;
        public uint BiClrUsed, BiClrImportant;
        public uint Field0, Field1, Field2;
        public IntPtr Section;
        public uint Offset;
    }

    // Exact pixel size for the image. Passed by value, so it must stay two ints.
    [StructLayout(LayoutKind.Sequential)]
    private struct Size
    {
        public int Cx, Cy;
    }

    // The shell's COM interface for an item's image.
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(Size size, int flags, out IntPtr bitmap);
    }

    private const int IconOnly = 4;   // SIIGBF_ICONONLY: the extension's own icon, never a thumbnail.

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext,
        ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")] private static extern int GetObject(IntPtr obj, int size, out DibSection section);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);

    /// <summary>The file's icon as pixels, or null - the file has gone, the shell would not
    /// say, the dll is not there.</summary>
    public static SKBitmap Of(string path, int side = 256)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var thumb = Shell(path, side);
            if (thumb is not null) return thumb;
        }
        catch (Exception e) when (e is COMException or InvalidCastException
                                    or EntryPointNotFoundException or DllNotFoundException) { }
        // The associated program's icon, when the shell gave nothing.
        return Associated(path);
    }

    private static SKBitmap Shell(string path, int side)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        // A failing HRESULT or a null factory both mean nothing from the shell, and Of then falls
        // back to the associated icon.
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var factory) != 0 || factory is null) return null;
        try
        {
            if (factory.GetImage(new Size { Cx = side, Cy = side }, IconOnly, out var hbm) != 0 || hbm == IntPtr.Zero) return null;
            // The bitmap handle is freed here once its pixels are copied, and also when FromDib
            // fails or throws.
            try { return FromDib(hbm); }
            finally { DeleteObject(hbm); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    /// <summary>The pixels out of a 32-bit DIB section, the section's own channel order kept.</summary>
    private static SKBitmap FromDib(IntPtr hbm)
    {
        // The size comes from the marshalled struct, so the layout asked for matches the process's
        // bitness. A return of 0 means GetObject failed.
        if (GetObject(hbm, Marshal.SizeOf<DibSection>(), out var dib) == 0) return null;
        if (dib.BmBits == IntPtr.Zero || dib.BmBitsPixel != 32) return null;

        // Height is negative for a top-down section, hence Abs. The stride may be more than w * 4.
        int w = dib.BmWidth, h = Math.Abs(dib.BmHeight), stride = dib.BmWidthBytes;
        if (w <= 0 || h <= 0 || w > 1024 || h > 1024) return null;   // the 256 ask, with room over
        bool bottomUp = dib.BiHeight > 0;   // positive: the last scan line comes first

        // The bytes go across unchanged, so they are taken as BGRA with alpha already multiplied
        // in.
        var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        // Only w * 4 bytes per line are read, so any padding past them in the stride is left
        // behind.
        var row = new byte[w * 4];
        var destination = bitmap.GetPixels();
        bool hasAlpha = false;
        // With BiHeight 256, output row 0 is read from offset 255 * stride. With BiHeight -256, it
        // is read from offset 0.
        for (int y = 0; y < h; y++)
        {
            // One line at a time, off the section Windows owns, into the bitmap's own storage.
            Marshal.Copy(dib.BmBits + (bottomUp ? h - 1 - y : y) * stride, row, 0, row.Length);
            // Once one non-zero alpha byte is found, the scan stops for all later lines, but the
            // copying goes on.
            for (int p = 3; p < row.Length && !hasAlpha; p += 4) hasAlpha = row[p] != 0;
            // The bitmap's RowBytes, not w * 4, sets where each line starts in its storage.
            Marshal.Copy(row, 0, destination + y * bitmap.RowBytes, row.Length);
        }

        // No alpha ever set: nothing would show, so the fallback's icon is used instead.
        if (!hasAlpha) { bitmap.Dispose(); return null; }
        return bitmap;
    }

    private static SKBitmap Associated(string path)
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            return icon is null ? null
                 : Pictures.FromSource(System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                       icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()));
        }
        catch (Exception e) when (e is ArgumentException or IOException
                                    or System.ComponentModel.Win32Exception or COMException) { return null; }
    }
}
