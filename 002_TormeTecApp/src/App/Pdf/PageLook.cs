namespace TormeTec.App.Pdf;

/// <summary>
/// How a drawn page looks: how light it is on the whole, how much of it is dark, and how much is white,
/// so a dark slide with white words can be told from one drawn black on white.
/// </summary>
internal static class PageLook
{
    /// <summary>What a page's pixels come to: mean luminance from 0 to 1, the share of dark pixels, and how many were white, out of how many looked at.</summary>
    public readonly record struct Look(double Mean, double Dark, int White, int Seen);

    /// <summary>Below this luminance a pixel is dark; above <see cref="Light"/> it is white.</summary>
    const double Deep = 0.25, Light = 0.85;

    /// <summary>
    /// Looks at every <paramref name="step"/>th pixel across and down of a 32-bit picture, four bytes a
    /// pixel with red and blue either way round (they weigh the same here), opaque or not.
    /// </summary>
    public static Look Measure(ReadOnlySpan<byte> pixels, int width, int height, int rowBytes, int step)
    {
        step = Math.Max(1, step);
        double sum = 0;
        int dark = 0, white = 0, seen = 0;
        for (int y = 0; y < height; y += step)
        {
            var row = pixels.Slice(y * rowBytes, Math.Min(rowBytes, pixels.Length - y * rowBytes));
            for (int x = 0; x < width && x * 4 + 3 < row.Length; x += step)
            {
                var p = row.Slice(x * 4, 4);
                double alpha = p[3] / 255.0;
                // Over white, as the page is shown.
                double Channel(byte c) => c / 255.0 + (1 - alpha);
                double luminance = Math.Min(1, 0.25 * Channel(p[0]) + 0.5 * Channel(p[1]) + 0.25 * Channel(p[2]));
                sum += luminance;
                if (luminance < Deep) dark++;
                else if (luminance > Light) white++;
                seen++;
            }
        }
        return seen == 0 ? new Look(0, 0, 0, 0) : new Look(sum / seen, dark / (double)seen, white, seen);
    }

    /// <summary>Whether the page is dark, most of it, with white on it: a dark slide whose words came through.</summary>
    public static bool DarkWithWhite(Look look) =>
        look.Seen > 0 && look.Mean < 0.35 && look.Dark > 0.5 && look.White >= Math.Max(1, look.Seen / 1000);
}
