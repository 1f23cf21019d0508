using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using TormeTec.Core;
using SkiaSharp;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using PixelFormat = System.Windows.Media.PixelFormat;
using PixelFormats = System.Windows.Media.PixelFormats;
using SkiaPngOptions = SkiaSharp.SKPngEncoderOptions;

namespace TormeTec.App.Canvas;

/// <summary>Flattens the canvas into one image, all shots at native resolution.</summary>
internal static class Exporter
{
	/// <summary>When set, Copy writes the PNG to this path instead of the clipboard.</summary>
	public static string? ClipboardOverride { get; set; }

	/// <summary>
	/// The shots that have images, drawn over white at the export size, with a margin around the
	/// shots and the given annotation bounds.
	/// </summary>
	public static SKBitmap? Render(Scene scene, IReadOnlyList<Rct> annotationBounds, double marginPx = 16, bool? half = null)
	{
		using var span = Perf.Begin("export render");
		var halfSize = half ?? Prefs.HalfSize;
		// Shots without an image are left out; the first one left is the anchor.
		var chosen = scene.Markup.Shots.Where(s => scene.Images.ContainsKey(s.Id)).ToList();
		if (chosen.Count == 0) return null;

		// The sharpest shot sets the ratio. The margin is divided by it, so it comes out as
		// marginPx in output pixels.
		var sharpest = chosen.Max(s => scene.Images[s.Id].PixelScale);
		var ratio = ExportSize.Ratio(sharpest, halfSize);
		var contentRect = Trim.ExportRect(chosen.Select(s => s.Rect)
			.Aggregate(Rct.Null, (a, b) => a.Union(b)), annotationBounds, marginPx / ratio);
		// The first shot's corner lands on a whole pixel; the content is measured from there.
		var anchor = chosen[0];
		// For example, anchor x 10.3, content x 0, ratio 2: ax = ceil(20.6) = 21 and anchorX =
		// -0.2, so the anchor draws at pixel 21 exactly. Rounding up keeps the content's left edge
		// inside the bitmap.
		var ax = Math.Ceiling((anchor.Rect.X - contentRect.X) * ratio);
		var ay = Math.Ceiling((anchor.Rect.Y - contentRect.Y) * ratio);
		var anchorX = anchor.Rect.X - ax / ratio;
		var anchorY = anchor.Rect.Y - ay / ratio;
		var w = (int)Math.Ceiling((contentRect.X + contentRect.Width - anchorX) * ratio);
		var h = (int)Math.Ceiling((contentRect.Y + contentRect.Height - anchorY) * ratio);
		// Content that has no area gives no image.
		if (w <= 0 || h <= 0) return null;

		var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb()));
		using var canvas = new SKCanvas(bitmap);
		canvas.Clear(SKColors.White);
		canvas.Scale((float)ratio);
		canvas.Translate((float)-anchorX, (float)-anchorY);
		// Passes true only at full size when every shot's scale equals the ratio.
		Renderer.Draw(canvas, scene, !halfSize && chosen.All(s => scene.Images[s.Id].PixelScale == ratio), null);
		canvas.Flush();
		return bitmap;
	}

	public static byte[] Png(SKBitmap bitmap, bool fast = false)
	{
		using var span = Perf.Begin("png encode");
		// The Sub filter only, and a lower zlib level when speed matters.
		using var pixels = bitmap.PeekPixels();
		// PeekPixels is null when the pixels cannot be read directly; Encode handles those.
		if (pixels == null)
			using (var direct = bitmap.Encode(SKEncodedImageFormat.Png, 100))
				return direct.ToArray();
		using var encoded = pixels.Encode(
			new SkiaPngOptions(SKPngEncoderFilterFlags.Sub, fast ? 1 : 4));
		// Encode can return null for these options; the plain encoder then takes over.
		if (encoded != null) return encoded.ToArray();
		using var fallback = bitmap.Encode(SKEncodedImageFormat.Png, 100);
		return fallback.ToArray();
	}

	/// <summary>
	/// Copies the render to the clipboard, PNG first: the targets that take only PNG read the
	/// stream from there, and the bitmap sits alongside for whatever insists on one.
	/// </summary>
	public static void Copy(SKBitmap bitmap)
	{
		var png = Png(bitmap, fast: true);
		if (ClipboardOverride is { } path) { File.WriteAllBytes(path, png); return; }

		var data = new DataObject();
		// False: the stream is not converted into other formats.
		data.SetData("PNG", new MemoryStream(png), false);
		// A BGRA bitmap goes in over its own memory; anything else is decoded back from the PNG.
		if (bitmap.ColorType == SKColorType.Bgra8888 && bitmap.GetPixels() is var pixels && pixels != IntPtr.Zero)
		{
			var source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96,
				bitmap.AlphaType == SKAlphaType.Premul ? PixelFormats.Pbgra32 : PixelFormats.Bgra32,
				null, pixels, bitmap.RowBytes * bitmap.Height, bitmap.RowBytes);
			source.Freeze();
			data.SetImage(source);
		}
		else using (var stream = new MemoryStream(png))
		{
			var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
			data.SetImage(decoder.Frames[0]);
		}
		// True keeps the data on the clipboard after this process exits.
		Clipboard.SetDataObject(data, true);
	}

	/// <summary>
	/// Dots in the time because a colon may not appear in a Windows file name.
	/// </summary>
	public static string FileName(DateTime when) => $"TormeTec {when:yyyy-MM-dd} at {when:HH.mm.ss}.png";

	/// <summary>Writes the render, adding a number when the name is taken; returns the path.</summary>
	public static string Save(SKBitmap bitmap, string folder, DateTime when)
	{
		Directory.CreateDirectory(folder);
		var name = FileName(when);
		var path = Path.Combine(folder, name);
		// A taken name "X.png" becomes "X 2.png", then "X 3.png", until one is free.
		for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} {n}.png");
		File.WriteAllBytes(path, Png(bitmap));
		return path;
	}

	/// <summary>
	/// Where saves go: SaveFolderOverride when set, else the folder the user picked, falling back
	/// to the Desktop.
	/// </summary>
	public static string Desktop => SaveFolderOverride
		?? (string.IsNullOrEmpty(Prefs.SaveFolder) ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : Prefs.SaveFolder);

	/// <summary>Takes the place of the save folder when set.</summary>
	public static string? SaveFolderOverride { get; set; }

	/// <summary>
	/// Writes the render where a drag can hand the file onward: the target may open it after the
	/// drop has returned, so it stays until a later drag finds it an hour old; the name is the
	/// take's. Returns the path.
	/// </summary>
	public static string DragFile(SKBitmap bitmap, DateTime? taken = null)
	{
		var folder = Path.Combine(Path.GetTempPath(), "TormeTec", "Dragged");
		Directory.CreateDirectory(folder);
		// Goes by creation time. A file still in use fails to delete and is left for a later drag.
		foreach (var old in Directory.GetFiles(folder).Where(f => File.GetCreationTimeUtc(f) < DateTime.UtcNow.AddHours(-1)))
			try { File.Delete(old); } catch (IOException) { }
		return Packaged.Outward(Save(bitmap, folder, taken ?? DateTime.Now));
	}

}
