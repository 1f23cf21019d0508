using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// A shot's pixels, kept small, for reading the colour under a point: what picks an outline that
/// reads against the capture and a plate for a comment's words. The bytes are RGBA, four to a
/// pixel, not premultiplied; a see-through pixel reads as the white page it lies on.
/// </summary>
internal sealed class PixelSampler : IPixelSampler
{
    private readonly int width, height;
    private readonly byte[] rgba;

    public PixelSampler(int width, int height, byte[] rgba)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "A sampler needs at least one pixel.");
        if (rgba.Length < width * height * 4) throw new ArgumentException($"{width}×{height} pixels need {width * height * 4} bytes, not {rgba.Length}.", nameof(rgba));
        this.width = width;
        this.height = height;
        this.rgba = rgba;
    }

    /// <summary>The size a picture is read at: its own when its longer edge fits, else scaled
    /// down, keeping its shape, until the longer edge is <paramref name="maxLongEdge"/>.</summary>
    public static (int Width, int Height) FitSize(int width, int height, int maxLongEdge)
    {
        int w = Math.Max(1, width), h = Math.Max(1, height);
        int longest = Math.Max(w, h);
        if (longest <= maxLongEdge) return (w, h);
        double scale = (double)maxLongEdge / longest;
        return (Math.Max(1, (int)Math.Round(w * scale)), Math.Max(1, (int)Math.Round(h * scale)));
    }

    /// <summary>The colour at a point given from 0 to 1 across and down the picture; points past
    /// the edges read the nearest edge pixel.</summary>
    public Rgb ColorAtUnit(Pt p)
    {
        int x = Math.Clamp((int)Math.Floor(p.X * width), 0, width - 1);
        int y = Math.Clamp((int)Math.Floor(p.Y * height), 0, height - 1);
        int i = (y * width + x) * 4;
        double a = rgba[i + 3] / 255.0;
        double Channel(byte v) => (v * a + 255 * (1 - a)) / 255.0;
        return new Rgb(Channel(rgba[i]), Channel(rgba[i + 1]), Channel(rgba[i + 2]));
    }
}
