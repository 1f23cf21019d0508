using TormeTec.Core;
using SkiaSharp;
namespace TormeTec.App.Projects.Shared;

// Burns redactions into a copy of a shot's picture.
internal static class Burner
{
    /// <summary>
    /// Returns null when the shot has no redaction or the bytes don't decode. Otherwise it returns
    /// a new PNG with the mosaics drawn in, scaled by px.
    /// </summary>
    public static byte[]? Burn(byte[] png, Shot shot, Markup markup, double px)
    {
        // Only redaction parts that fall on this shot count. A redaction spanning two shots adds
        // only its part on this one.
        var covered = markup.Items.Where(i => i.Kind == ItemKind.Redaction)
            .SelectMany(markup.RedactionParts)
            .Where(p => p.Item1.Id == shot.Id)
            .ToList();
        if (covered.Count == 0) { return null; }
        using var decoded = SKBitmap.Decode(png);
        if (decoded is null) { return null; }
        var pixels = decoded.Copy();                      // never draw onto the decoded source
        try
        {
            var image = new Canvas.ShotImage(decoded, px);
            using (var surface = new SKCanvas(pixels))
            {
                // Scale comes first and the translate is applied inside it, so a canvas point
                // moves by the shot's origin and then by px. With px 2 and origin (100, 50), the
                // point (110, 60) lands on pixel (20, 20).
                surface.Scale((float)px);
                surface.Translate((float)-shot.Origin.X, (float)-shot.Origin.Y);
                // the same call the editor makes, so what is sent away is what is on screen
                foreach (var (Item1, Item2) in covered)
                { Canvas.Renderer.DrawMosaic(surface, image, Item1, Item2); }
            }
            return Canvas.Exporter.Png(pixels);
        }
        finally { pixels.Dispose(); }
    }
}
