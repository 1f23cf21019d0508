using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.App.Pdf;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Capture;

/// <summary>
/// Pictures from outside a capture: a file chosen or dropped, or the image on the clipboard, each read at the
/// pixels a point its file says it has, and opened on a canvas of its own.
/// </summary>
internal static class Importer
{
    /// <summary>A picture read in: its pixels, and how many of them make a point.</summary>
    public sealed record Picture(SKBitmap Image, double PixelScale)
    {
        /// <summary>Its size in points.</summary>
        public Sz Size => new(Image.Width / PixelScale, Image.Height / PixelScale);
    }

    /// <summary>When set, the clipboard is read from this file instead, so the checks never touch the person's
    /// own clipboard.</summary>
    public static string? ClipboardOverride { get; set; }

    /// <summary>
    /// Pixels a point for a file written at <paramref name="dpi"/>. Windows writes 96 (a file that says nothing
    /// reads as 96, and a bitmap's pixels a metre round to a little over it), which is one pixel a point, and so is
    /// anything less; well above it, the file was written in points of 1/72 inch, as a 144 dpi screenshot is two
    /// pixels a point.
    /// </summary>
    public static double PixelScaleFor(double dpi)
        => double.IsFinite(dpi) && dpi >= 110 ? Math.Round(dpi / 72 * 4) / 4 : 1;

    /// <summary>The picture a file holds, whatever its format; null for a missing file, a folder or a file that is not
    /// a picture.</summary>
    public static Picture? FromFile(string path)
    {
        byte[] bytes;
        try
        {
            if (!File.Exists(path)) return null;
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
        if (bytes.Length == 0) return null;

        // Windows' own decoder reads the resolution the file was written at, and the formats SkiaSharp leaves out.
        BitmapFrame? frame = null;
        try
        {
            frame = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames.FirstOrDefault();
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or IOException or ArgumentException
                                      or InvalidOperationException or System.Runtime.InteropServices.COMException
                                      or OverflowException)
        {
            frame = null;
        }
        var image = Pictures.Decode(bytes) ?? Pictures.FromSource(frame);
        if (image is null) return null;
        return new Picture(image, frame is null ? 1 : PixelScaleFor(frame.DpiX));
    }

    /// <summary>The pictures among the files, in their order, and how many of the files were not pictures.</summary>
    public static (List<Picture> Pictures, int NotPictures) FromFiles(IEnumerable<string> files)
    {
        var pictures = new List<Picture>();
        var not = 0;
        foreach (var file in files)
        {
            if (FromFile(file) is { } picture) pictures.Add(picture);
            else not++;
        }
        return (pictures, not);
    }

    /// <summary>The image on the clipboard: a copied picture file, or the picture itself; null when there is none.</summary>
    public static Picture? FromClipboard()
    {
        if (ClipboardOverride is { } file) return FromFile(file);
        try
        {
            var data = Clipboard.GetDataObject();
            if (data is null) return null;
            if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files)
                foreach (var path in files)
                    if (FromFile(path) is { } picture) return picture;
            return Pictures.From(data) is { } bitmap ? new Picture(bitmap, 1) : null;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.ExternalException or InvalidOperationException
                                      or OutOfMemoryException)
        {
            AppLog.Write($"import: the clipboard would not open ({e.GetType().Name})");
            return null;
        }
    }

    /// <summary>
    /// A canvas of one shot, the whole picture. Marks on it are drawn larger in step with how far the picture has to
    /// shrink to fit <paramref name="view"/>, so they read the same size as on a picture that fits.
    /// </summary>
    public static (Markup Markup, Dictionary<Guid, ShotImage> Images) Document(Picture picture, Sz view)
    {
        var size = picture.Size;
        var unit = view.Width > 0 && view.Height > 0
            ? Math.Max(1, Math.Max(size.Width / view.Width, size.Height / view.Height))
            : 1;
        var id = Guid.NewGuid();
        var markup = new Markup([new Shot(id, Pt.Zero, size, new Rct(0, 0, size.Width, size.Height))], unit, []);
        return (markup, new Dictionary<Guid, ShotImage> { [id] = new ShotImage(picture.Image, picture.PixelScale) });
    }

    /// <summary>The room a fresh canvas has for its picture: the work area less the canvas's own chrome.</summary>
    private static Sz View => new(Math.Max(SystemParameters.WorkArea.Width - 400, 400),
                                  Math.Max(SystemParameters.WorkArea.Height - 260, 300));

    /// <summary>Opens a picture on a canvas of its own, on the screen the pointer is on.</summary>
    public static CanvasWindow Open(Picture picture)
    {
        var (markup, images) = Document(picture, View);
        CaptureSession.LeaveArchive();
        var window = CaptureSession.OpenOnPointerScreen(markup, images);
        AppLog.Write($"import: a picture opened, {picture.Image.Width}x{picture.Image.Height} px at {picture.PixelScale}x");
        return window;
    }

    /// <summary>
    /// Opens files: the documents and videos among them go to their import, one after another; the pictures open on
    /// one canvas, the first as its shot and the rest joining it. Says so when none of them could be read.
    /// </summary>
    public static void OpenFiles(IReadOnlyList<string> files)
    {
        var documents = PdfImport.Pdfs(files);
        if (documents.Count > 0) PdfImport.Ask(documents);
        var (pictures, notPictures) = FromFiles(files.Except(documents));
        if (pictures.Count == 0)
        {
            if (documents.Count == 0 && notPictures > 0)
                App.Say(notPictures == 1 ? "TormeTec™ cannot read that image" : "TormeTec™ cannot read those images");
            return;
        }
        var window = Open(pictures[0]);
        foreach (var more in pictures.Skip(1))
            window.JoinShot(new ShotImage(more.Image, more.PixelScale), new Rct(0, 0, more.Size.Width, more.Size.Height));
        if (pictures.Count > 1 || notPictures > 0) App.Say(ImportRules.Summary(pictures.Count, notPictures));
    }

    /// <summary>Open Image…: the pictures, documents and videos TormeTec™ opens, chosen in a file dialog.</summary>
    public static void ChooseAndOpen()
    {
        var kinds = string.Join(";", ImportRules.Extensions.Select(e => "*" + e));
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open Image",
            Filter = $"Pictures and documents|{kinds}|All files|*.*",
            Multiselect = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        var over = CanvasWindow.Open();
        if ((over is null ? dialog.ShowDialog() : dialog.ShowDialog(over)) != true) return;
        AppLog.Write($"import: {dialog.FileNames.Length} file(s) chosen to open");
        OpenFiles(dialog.FileNames);
    }

    /// <summary>Mark Up Clipboard Image: the image copied, on a canvas of its own, or a word that there is none.</summary>
    public static void MarkUpClipboard()
    {
        if (FromClipboard() is { } picture) { Open(picture); return; }
        AppLog.Write("import: no image on the clipboard to mark up");
        App.Say("No image on the clipboard");
    }
}
