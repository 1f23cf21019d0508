using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>
/// Pure decoding, no window a test could leave open.
/// </summary>
static class Pictures
{
    /// <summary>Bytes that decode to no pixels see as nothing at all —
    /// a bad post to an answered picture, an empty stream on the
    /// clipboard, a file that isn't a picture after all.</summary>
    public static SKBitmap? Decode(byte[] data)
    {
        // Empty input returns null before SkiaSharp is called.
        if (data.Length == 0) return null;
        try
        {
            SKBitmap? bitmap = SKBitmap.Decode(data);
            // A bitmap with zero width or height counts as no picture, the same as a failed
            // decode.
            return bitmap is { Width: > 0, Height: > 0 } ? bitmap : null;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The image a file holds, whatever format; nothing when the file
    /// is missing or can't be read.
    /// </summary>
    public static SKBitmap? FromFile(string path)
    {
        try
        {
            // The file can vanish between Exists and the read; the resulting FileNotFoundException
            // is an IOException and is caught below.
            return File.Exists(path) ? Decode(File.ReadAllBytes(path)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A decoded source to bitmap, top-left origin, premultiplied alpha.
    /// </summary>
    public static SKBitmap? FromSource(BitmapSource? source)
    {
        if (source is null || source.PixelWidth <= 0 || source.PixelHeight <= 0) return null;
        // Converted to Pbgra32 so its bytes match Bgra8888 premultiplied exactly. For example, 100
        // pixels wide is 400 bytes per row.
        BitmapSource converted = source.Format == System.Windows.Media.PixelFormats.Pbgra32
            ? source
            : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        SKBitmap bitmap = new(new SKImageInfo(converted.PixelWidth, converted.PixelHeight,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        // Int32Rect.Empty copies the whole image. The buffer size is RowBytes × Height, and the
        // stride is RowBytes.
        converted.CopyPixels(Int32Rect.Empty, bitmap.GetPixels(), bitmap.RowBytes * bitmap.Height, bitmap.RowBytes);
        return bitmap;
    }

    /// <summary>
    /// Encoded bytes as a frozen, screen-decoded image — null for no
    /// bytes or bytes that carry no picture, so a bad post to an
    /// answered picture shows as nothing.
    /// Screen-free otherwise: no window, so a test can't leave one
    /// open.
    /// </summary>
    public static BitmapSource? ToSource(byte[] encoded)
    {
        if (encoded.Length == 0) return null;
        try
        {
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the stream isn't needed afterwards.
            // Freeze makes the image usable from other threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(encoded);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or IOException or ArgumentException)
        {
            return null;
        }
    }

    // A bitmap as a frozen image, by way of its PNG bytes.
    public static BitmapSource? ToSource(SKBitmap bitmap) => ToSource(Exporter.Png(bitmap, false));

    /// <summary>
    /// The extension is lowered so ".PNG" matches. A name with no extension gives "" and never
    /// matches.
    /// </summary>
    static bool IsImageFile(string path) =>
        ImageExtensions.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Whether the data holds a picture <see cref="From"/> can read —
    /// never the app's own entries, and a dropped file only when it is
    /// an image.
    /// </summary>
    public static bool Carries(System.Windows.IDataObject data)
    {
        try
        {
            // The app's own entries are refused first, even when they also carry an image format.
            if (data.GetDataPresent("TormeTec.Entries")) return false;
            if (data.GetData(System.Windows.DataFormats.FileDrop) is string[] files)
                return files.Length != 0 && IsImageFile(files[0]);
            return data.GetDataPresent("PNG")
                || data.GetDataPresent(System.Windows.DataFormats.Bitmap)
                || data.GetDataPresent(System.Windows.DataFormats.Dib);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// The picture the data holds: the first dropped image file that
    /// decodes, then PNG bytes, then a bitmap.
    /// </summary>
    public static SKBitmap? From(System.Windows.IDataObject data)
    {
        try
        {
            if (data.GetDataPresent("TormeTec.Entries")) return null;
            if (data.GetData(System.Windows.DataFormats.FileDrop) is string[] files)
            {
                foreach (string file in files.Where(IsImageFile))
                {
                    SKBitmap? fromFile = FromFile(file);
                    if (fromFile is not null) return fromFile;
                }
            }
            // A PNG that fails to decode falls through to the bitmap format.
            if (data.GetData("PNG") is MemoryStream png)
            {
                SKBitmap? decoded = Decode(png.ToArray());
                if (decoded is not null) return decoded;
            }
            if (data.GetData(System.Windows.DataFormats.Bitmap) is BitmapSource source)
                return FromSource(source);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or OutOfMemoryException)
        {
            // A busy clipboard or data too large: nothing to paste.
        }
        return null;
    }

    /// <summary>
    /// The clipboard's picture, or the exporter's override (a test's
    /// picture) in its place.
    /// </summary>
    public static SKBitmap? Clipboard()
    {
        // A set override replaces the clipboard entirely; the clipboard isn't read at all.
        string? file = Exporter.ClipboardOverride;
        if (file is not null) return FromFile(file);
        try
        {
            System.Windows.IDataObject? data = System.Windows.Clipboard.GetDataObject();
            return data is not null ? From(data) : null;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the clipboard carries anything <see cref="From"/> would
    /// take — a file is only worth offering when it is an image. The
    /// exporter's own override (a test's picture) counts the same as
    /// the real clipboard.
    /// </summary>
    public static bool ClipboardHasImage()
    {
        string? file = Exporter.ClipboardOverride;
        // The override counts when its file exists, without decoding it, so Clipboard() can still
        // return null for it.
        if (file is not null) return File.Exists(file);
        try
        {
            System.Windows.IDataObject? data = System.Windows.Clipboard.GetDataObject();
            return data is not null && Carries(data);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// Kept lower-case to match the lowered extension in IsImageFile.
    /// </summary>
    static readonly string[] ImageExtensions =
        [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico", ".tif", ".tiff", ".heic", ".avif"];
}
