using System.Runtime.InteropServices;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>
/// Refracting glass for a <c>GlassKind.Edge</c> item. Distortion (and a faint
/// fresnel tint brightening toward the rim) is applied through a band along
/// the rim, inward from the rounded corner. The corner arc itself is NOT drawn
/// as a separate ring—instead the lensed content curves around the corner,
/// letting it read as the same single interface as the straight edges (a
/// stroked ring there would read as part of whatever it curves around). The
/// displacement is the signed distance to that curve (the rounded-rect SDF),
/// so the edge runs continuously around every corner including rectangular
/// selections. Cached per-item until its geometry or the content beneath
/// changes.
/// </summary>
internal static class EdgeGlass
{
    private static readonly Dictionary<Guid, (int Key, SKImage Image)> cache = new();

    /// <summary>
    /// The lensed edge strip for <paramref name="item"/>, or null when there is
    /// nothing beneath it. Not owned by the caller—cached until the content
    /// changes.
    /// </summary>
    public static SKImage? Render(
        Item item,
        double k,
        Markup m,
        IReadOnlyDictionary<Guid, ShotImage> images)
    {
        Rct rect = item.Rect.Standardized;
        if (rect.Width < 8 || rect.Height < 8)
            return null;
        List<Core.Shot> under = [.. m.Shots.Where(x => x.Rect.Intersects(rect))];
        if (under.Count == 0)
            return null;
        // If no shot beneath has a loaded image, the scale falls back to 2.
        double shotScale = under.Select(s => images.TryGetValue(s.Id, out ShotImage? i) ? i.PixelScale : 0).DefaultIfEmpty(0).Max();
        if (shotScale <= 0)
            shotScale = 2;
        // Caps the backing bitmap's longer side at 2400 pixels. For example, a 4800 DIP wide rect
        // with shot scale 2 renders at scale 0.5.
        double scale = Math.Min(shotScale, 2400 / Math.Max(rect.Width, rect.Height));

        HashCode key = new();
        key.Add(rect);                  // exact doubles: any amount changes the pixels
        key.Add(k);
        key.Add(scale);
        // The fingerprint also covers the content beneath, so moving or changing a shot underneath
        // invalidates the cached image.
        int fingerprint = Lens.UnderKey(rect, m, images, key);
        if (cache.TryGetValue(item.Id, out (int Key, SKImage Image) hit) && hit.Key == fingerprint)
            return hit.Image;

        using Perf.Span _perf = Perf.Begin("edge glass render");

        // Own small surface (not SKSurface.Create, whose GPU path risks the known
        // 4-render-context D3D exhaustion on composed backdrops like LensGlass).
        using SKBitmap? under_ = Lens.Underneath(rect, m, images, scale);
        if (under_ is null)
            return null;
        int w = under_.Width, h = under_.Height;
        byte[] s = Lens.Bytes(under_);
        float px = (float)(w / rect.Width);     // backing pixels per DIP
        float B = (float)Lights.Band(rect, k) * px;
        // The corner is clamped to half the shorter side so opposite corner arcs never overlap.
        float corner = (float)Math.Min(Style.BoxCorner(k), Math.Min(rect.Width / 2, rect.Height / 2)) * px;
        // The rounded rectangle's signed-distance field: negative inside, zero
        // on the rim (straight edges AND corner arcs). Quadrants beyond a corner
        // using the corner circle's SDF instead make the edge truly continuous
        // inside the rounded corners, so content bows around the corner rather
        // than stopping at the straight edge and picking up again past it.
        float hx = w / 2f, hy = h / 2f;
        byte[] o = new byte[w * h * 4];
        Parallel.For(0, h, y =>
        {
            float yy = y + 0.5f - hy;
            for (int x = 0; x < w; x++)
            {
                float xx = x + 0.5f - hx;
                float qx = MathF.Abs(xx) - (hx - corner);
                float qy = MathF.Abs(yy) - (hy - corner);
                float d, nx, ny;
                if (qx > 0 && qy > 0)                       // in a rounded corner quadrant
                {
                    float cl = MathF.Sqrt(qx * qx + qy * qy);
                    d = corner - cl;                        // SDF vs the corner circle
                    // The floor on cl avoids dividing by zero at the corner circle's centre. The
                    // normal points back toward the interior.
                    nx = -qx / Math.Max(cl, 0.001f) * (xx < 0 ? -1 : 1);
                    ny = -qy / Math.Max(cl, 0.001f) * (yy < 0 ? -1 : 1);
                }
                else if (qx > qy)                           // vertical straight edge
                {
                    d = corner - qx;
                    nx = xx < 0 ? 1 : -1;
                    ny = 0;
                }
                else                                        // horizontal straight edge (or centre; unused there)
                {
                    d = corner - qy;
                    nx = 0;
                    ny = yy < 0 ? 1 : -1;
                }
                // Only pixels strictly inside the band are written. All others keep the array's
                // zero bytes and stay transparent.
                if (!(d > 0 && d < B))
                    continue;
                float p = d / B;
                float q = 1 - p;
                // Magnifying profile across the band: near-identity at the rim,
                // bending monotonically further inward; red and blue are sampled
                // slightly beyond and short of green for a faint colour fringe.
                float mag = B * (0.42f + (1 - 0.42f) * MathF.Pow(p, 1.7241378f)) - d;
                float fringe = 0.06f * q;
                float alpha = Math.Min(d, 1f);          // AA at the rim's outer edge
                float ex = x + 0.5f, ey = y + 0.5f;     // backing coordinates
                float r = Lens.Sample(s, w, h, ex + nx * mag * (1 + fringe), ey + ny * mag * (1 + fringe), 0);
                float gg = Lens.Sample(s, w, h, ex + nx * mag, ey + ny * mag, 1);
                float b = Lens.Sample(s, w, h, ex + nx * mag * (1 - fringe), ey + ny * mag * (1 - fringe), 2);
                float a = Lens.Sample(s, w, h, ex + nx * mag, ey + ny * mag, 3);
                float lift = 1f + 0.1f * q * q;         // fresnel tint, brightest at the rim
                int o_ = (y * w + x) * 4;
                // The lift can push a channel above 255, so each channel is clamped to the byte
                // range.
                o[o_] = (byte)Math.Min(Math.Max(r * lift * alpha, 0), 255);
                o[o_ + 1] = (byte)Math.Min(Math.Max(gg * lift * alpha, 0), 255);
                o[o_ + 2] = (byte)Math.Min(Math.Max(b * lift * alpha, 0), 255);
                o[o_ + 3] = (byte)Math.Min(Math.Max(a * alpha, 0), 255);
            }
        });
        using SKBitmap bmp = Lens.FromBytes(o, w, h);
        using SKPixmap pix = bmp.PeekPixels();
        // The pixels are copied, so the image outlives the bitmap disposed at the end of the
        // method.
        SKImage result = SKImage.FromPixelCopy(pix);
        // Past 48 entries the whole cache is dropped and every image disposed. Callers must
        // therefore not keep a returned image past a later Render call.
        if (cache.Count > 48)                           // bound growth over a session
        {
            foreach ((int Key, SKImage Image) v in cache.Values)
                v.Image.Dispose();
            cache.Clear();
        }
        // The previous image for this item is disposed before it is replaced, so only the newest
        // result stays valid.
        if (cache.TryGetValue(item.Id, out (int Key, SKImage Image) old))
            old.Image.Dispose();
        cache[item.Id] = (fingerprint, result);
        return result;
    }
}
