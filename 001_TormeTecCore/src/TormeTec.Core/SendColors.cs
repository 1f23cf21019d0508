namespace TormeTec.Core;

/// <summary>
/// What the send button paints: a known app's logo color, a color measured from a logo's pixels,
/// or the clipboard color.
/// </summary>
public static class SendColors
{
    /// <summary>Known apps by exe basename without extension; zero means no logo color.</summary>
    private static readonly Dictionary<string, uint> logos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["claude"] = 0xD97757,
        ["chatgpt"] = 0, ["codex"] = 0,
        ["cursor"] = 0, ["code"] = 0x007ACC,
        ["windowsterminal"] = 0, ["wt"] = 0, ["cmd"] = 0, ["powershell"] = 0, ["pwsh"] = 0,
        ["warp"] = 0x01A4FF,
        ["whatsapp"] = 0x25D366, ["whatsapp.root"] = 0x25D366,
        ["slack"] = 0xE01E5A,
        ["telegram"] = 0x2AABEE,
        ["discord"] = 0x5865F2,
        ["ms-teams"] = 0x5059C9, ["teams"] = 0x5059C9,
        ["olk"] = 0x0078D4, ["outlook"] = 0x0078D4,
        ["signal"] = 0x3A76F0,
        ["zoom"] = 0x0B5CFF,
        ["windsurf"] = 0x0B100F,
        ["perplexity"] = 0x1FB8CD,
        ["notion"] = 0,
        ["linear"] = 0x5E6AD2,
        ["figma"] = 0xF24E1E,
    };

    /// <summary>Null for an app with no registration, which the caller paints as the clipboard color.</summary>
    public static uint? Known(string? exe) =>
        exe is not null && exe.LastIndexOfAny(['\\', '/']) is int cut
        && logos.TryGetValue(Path.GetFileNameWithoutExtension(exe[(cut + 1)..]), out uint color)
            ? color : null;

    /// <summary>Picks a logo's color from RGBA8 pixels, row-major, four bytes per pixel with the alpha
    /// unassociated. Null for an image with no opaque pixels or no clear hue.</summary>
    public static uint? Dominant(ReadOnlySpan<byte> rgba)
    {
        Span<double> wHi = stackalloc double[NHue],
                     rHi = stackalloc double[NHue], gHi = stackalloc double[NHue], bHi = stackalloc double[NHue];
        double near = 0, solid = 0;
        for (int i = 0; i + 3 < rgba.Length; i += 4)
        {
            if (rgba[i + 3] <= 200) continue; // antialiased edges wash any hue out toward the backing's color
            double r = rgba[i] / 255.0, g = rgba[i + 1] / 255.0, b = rgba[i + 2] / 255.0;
            // Every opaque pixel counts here, dark and gray ones included; solid is the
            // denominator of the ratios below.
            solid++;
            double hi = Math.Max(r, Math.Max(g, b)), lo = Math.Min(r, Math.Min(g, b));
            // Near-black is a floor or a face's letters, never the mark's identity.
            if (hi < 0.2) { near++; continue; }
            // Low saturation is gray, not a hue.
            double sat = hi == 0 ? 0 : (hi - lo) / hi;
            if (sat <= 0.35) continue;
            // The weight favors vivid, bright pixels: pure orange (1, 0.5, 0) weighs 1, and the
            // same hue at half brightness weighs 0.5.
            double w = sat * hi;
            // There are 24 bins of 15 degrees each. The cap keeps a hue that wraps to exactly 1.0
            // in the last bin.
            int h = Math.Min(NHue - 1, (int)(Hue(r, g, b, hi, lo) * NHue));
            // Weighted channel sums make the result the mean color of the winning bin, not the
            // bin's center.
            wHi[h] += w; rHi[h] += w * r; gHi[h] += w * g; bHi[h] += w * b;
        }
        if (solid == 0) return null;
        int best = 0; for (int h = 1; h < NHue; h++) if (wHi[h] > wHi[best]) best = h;
        // A mostly dark image, or one without a strong hue, has no dominant color.
        if (near / solid > 0.45 || wHi[best] < solid * 0.08)
            return near / solid > 0.3 ? 0u : null;
        double n = wHi[best];
        return Pack(rHi[best] / n, gHi[best] / n, bHi[best] / n);
    }

    const int NHue = 24;

    /// <summary>Relative luminance above 0.75.</summary>
    public static bool IsLight(uint c)
    {
        double lum = (0.2126 * ((c >> 16) & 0xff) + 0.7152 * ((c >> 8) & 0xff) + 0.0722 * (c & 0xff)) / 255;
        return lum > 0.75;
    }

    /// <summary>
    /// f is the fraction taken toward black: Darker(0x007ACC, 0.5) is 0x003D66.
    /// </summary>
    public static uint Darker(uint c, double f) => Pack(((c >> 16) & 0xff) / 255.0 * (1 - f),
                                                        ((c >> 8) & 0xff) / 255.0 * (1 - f),
                                                        (c & 0xff) / 255.0 * (1 - f));

    /// <summary>Hue in 0..1, from the usual RGB-to-HSV conversion.</summary>
    static double Hue(double r, double g, double b, double max, double min)
    {
        double d = max - min;
        if (d == 0) return 0;
        // C#'s % keeps the sign, so a red-max hue can come out negative and is wrapped below: (1,
        // 0, 0.5) gives -1/12, then 11/12.
        double h = max == r ? (g - b) / d % 6 : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
        h /= 6;
        return h < 0 ? h + 1 : h;
    }

    static uint Pack(double r, double g, double b) =>
        ((uint)Math.Round(Math.Clamp(r, 0, 1) * 255) << 16)
        | ((uint)Math.Round(Math.Clamp(g, 0, 1) * 255) << 8)
        | (uint)Math.Round(Math.Clamp(b, 0, 1) * 255);

    public const uint Clipboard = 0x3D3D42;
}
