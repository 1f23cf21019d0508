/*
 * Draws each magnifier item as a round, pre-rendered glass plate showing the markup beneath it
 * magnified. Render sets a pixel density and builds a hash of the geometry, zoom, density and
 * everything under the disc, and returns the cached plate when that hash matches. On a miss,
 * Underneath paints the shots and redaction mosaics of the disc rect into a bitmap. Refract then
 * resamples that bitmap through a radial lens distortion, and Finish composites shadows,
 * highlights and a rim around it. The static cache is shared across all calls and owns every plate
 * it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SkiaSharp;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>The magnifier: a round pocket of the markup magnified <c>zoom</c>-fold.
/// Redactions show through magnified, so the loupe never un-redacts.</summary>
internal static class Lens
{
    /// <summary>Longest plate edge in pixels.</summary>
    private const double MaxPixels = 1600;

    /// <summary>
    /// Plates are drawn into the rect Lights.LensFrame gives, in item order. Magnifiers too small
    /// to render come back null and are skipped.
    /// </summary>
    public static void DrawAll(SKCanvas c, Scene scene)
    {
        foreach (var lens in scene.Markup.Items.Where(i => i.Kind == ItemKind.Magnifier))
        {
            var plate = Render(lens, scene.Markup, scene.Images);
            if (plate != null)
                c.DrawImage(plate, Renderer.R(Lights.LensFrame(lens)),
                    new SKSamplingOptions(SKCubicResampler.Mitchell), null);
        }
    }

    /// <summary>Hash of whatever the disc covers — the shots under it and the
    /// redactions over them — so the cached plate is rebuilt exactly when its
    /// content would change.</summary>
    internal static int UnderKey(Rct rect, Markup m, IReadOnlyDictionary<Guid, ShotImage> images, HashCode h)
    {
        // Only shots intersecting the disc count. The reference-identity hash of the image object
        // makes the key change when a shot gets a new bitmap object, even though its id stays the
        // same.
        foreach (var s in m.DrawOrder.Where(s => s.Rect.Intersects(rect)))
        {
            h.Add(s.Id); h.Add(s.Origin); h.Add(s.Rect);
            if (images.TryGetValue(s.Id, out var img)) h.Add(RuntimeHelpers.GetHashCode(img.Image));
        }
        // h arrives already seeded by Render with rect, zoom and px, so the result covers geometry
        // and content together.
        foreach (var i in m.Items)
            if (i.Kind == ItemKind.Redaction && i.Rect.Intersects(rect)) h.Add(i.Rect);
        return h.ToHashCode();
    }

    public static SKImage? Render(Item item, Markup m, IReadOnlyDictionary<Guid, ShotImage> images)
    {
        var rect = item.Rect.Standardized;
        // A rect under 2 logical units on either side gets no plate.
        if (rect.Width < 2 || rect.Height < 2) return null;
        // px is the highest PixelScale among the shots under the disc. A shot with no loaded image
        // counts as 0, and DefaultIfEmpty gives 0 when no shot intersects.
        var px = m.Shots.Where(s => s.Rect.Intersects(rect)).ToList()
            .Select(s => images.TryGetValue(s.Id, out var img) ? img.PixelScale : 0d).DefaultIfEmpty(0).Max();
        if (px <= 0) px = 2;                              // no pixels yet: logical floor
        // Caps the plate so its longest edge stays within MaxPixels. For example, a 1000-unit-wide
        // rect at px 2 drops to px 1.6, which gives 1600 pixels.
        px = Math.Min(px, MaxPixels / Math.Max(rect.Width, rect.Height));
        var zoom = Lights.ClampZoom(item.Zoom);
        var key = new HashCode(); key.Add(rect); key.Add(zoom); key.Add(px);
        var full = UnderKey(rect, m, images, key);
        // A hit returns the cached SKImage itself. The cache disposes it later, so callers must
        // not.
        if (cache.TryGetValue(item.Id, out var hit) && hit.Key == full) return hit.Image;
        using var _ = Perf.Begin("lens render");
        using var under = Underneath(rect, m, images, px);
        if (under == null) return null;
        using var plate = Refract(under, zoom);
        var image = Finish(plate, rect, px);
        // Past 64 entries, every cached plate is disposed and the whole cache is emptied. Entries
        // for other items are dropped only here.
        if (cache.Count > 64) { foreach (var v in cache.Values) v.Image.Dispose(); cache.Clear(); }
        // The previous plate for this item is disposed before its slot is overwritten.
        if (cache.TryGetValue(item.Id, out var old)) old.Image.Dispose();
        cache[item.Id] = (full, image);
        return image;
    }

    /// <summary>The disc's rect of the markup, full res, mosaics in so the loupe
    /// respects redactions. One plate of at most MaxPixels edge.</summary>
    internal static SKBitmap Underneath(Rct rect, Markup m, IReadOnlyDictionary<Guid, ShotImage> images, double px)
    {
        // The bitmap is the logical rect times px, at least 1×1. A 100×50 rect at px 2 gives
        // 200×100.
        var w = Math.Max(1, (int)Math.Round(rect.Width * px));
        var h = Math.Max(1, (int)Math.Round(rect.Height * px));
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var c = new SKCanvas(bmp);
        c.Clear(SKColors.Transparent);
        // Scale runs before translate, so the rect's top-left corner lands at pixel (0,0) and one
        // logical unit spans px pixels.
        c.Scale((float)(w / rect.Width), (float)(h / rect.Height));
        c.Translate((float)-rect.MinX, (float)-rect.MinY);
        foreach (var s in m.DrawOrder.Where(s => s.Rect.Intersects(rect)))
        {
            // Shots with no image, or whose image is not Alive, are left transparent.
            if (!images.TryGetValue(s.Id, out var img) || !img.Alive) continue;
            c.Save();
            // The image is drawn at its Origin and ImageSize but clipped to the shot's own Rect,
            // so only the visible part of the shot shows.
            c.ClipRect(Renderer.R(s.Rect));
            using var snap = SKImage.FromBitmap(img.Image);
            c.DrawImage(snap, Renderer.R(new Rct(s.Origin, s.ImageSize)),
                new SKSamplingOptions(SKCubicResampler.Mitchell), null);
            c.Restore();
        }
        // Mosaics go on after every shot, so any redacted region in the plate holds only mosaic
        // pixels before it is magnified.
        foreach (var red in m.Items.Where(i => i.Kind == ItemKind.Redaction && i.Rect.Intersects(rect)))
            foreach (var (s, part) in m.RedactionParts(red))
                if (images.TryGetValue(s.Id, out var img)) Renderer.DrawMosaic(c, img, s, part);
        c.Flush();
        return bmp;
    }

    internal static byte[] Bytes(SKBitmap b)
    {
        // Copies the bitmap's pixels at 4 bytes each and assumes no row padding, as with the
        // bitmaps Underneath and FromBytes create.
        var o = new byte[b.Width * b.Height * 4];
        Marshal.Copy(b.GetPixels(), o, 0, o.Length);
        return o;
    }

    internal static SKBitmap FromBytes(byte[] bytes, int w, int h)
    {
        var b = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        // bytes must hold exactly w×h×4 values. NotifyPixelsChanged tells Skia that the pixels
        // were written directly.
        Marshal.Copy(bytes, 0, b.GetPixels(), bytes.Length);
        b.NotifyPixelsChanged();
        return b;
    }

    /// <summary>bilinear sample of channel ch at pixel-center (x, y), edges clamped</summary>
    internal static float Sample(byte[] s, int w, int h, float x, float y, int ch)
    {
        // Subtracting 0.5 turns a pixel-centre coordinate into index space. x = 3.5 reads pixel 3
        // exactly, while x = 3.75 mixes pixels 3 and 4 at 0.75/0.25.
        var u = Math.Min(Math.Max(x - 0.5f, 0), w - 1);
        var v = Math.Min(Math.Max(y - 0.5f, 0), h - 1);
        var x0 = (int)u; var y0 = (int)v;
        // On the last row or column, the neighbour clamps to the same pixel, so edges repeat
        // rather than reading out of range.
        var x1 = Math.Min(x0 + 1, w - 1); var y1 = Math.Min(y0 + 1, h - 1);
        float fx = u - x0, fy = v - y0;
        float v00 = s[(y0 * w + x0) * 4 + ch], v10 = s[(y0 * w + x1) * 4 + ch];
        float v01 = s[(y1 * w + x0) * 4 + ch], v11 = s[(y1 * w + x1) * 4 + ch];
        return (v00 * (1 - fx) + v10 * fx) * (1 - fy) + (v01 * (1 - fx) + v11 * fx) * fy;
    }

    /// <summary>
    /// Clamps to 0–255, then truncates.
    /// </summary>
    private static byte Byte(float v) => (byte)Math.Min(Math.Max(v, 0), 255);

    /// <summary>thin-lens refraction through flat glass: the sample pitch grows
    /// toward the rim and chromatic aberration follows, none at the center.</summary>
    private static SKBitmap Refract(SKBitmap src, double zoom)
    {
        int w = src.Width, h = src.Height;
        byte[] s = Bytes(src), o = new byte[s.Length];
        // Dividing by rx and ry maps the ellipse that fits the plate to rn = 1. The plate is
        // circular when it is square.
        float cx = w / 2f, cy = h / 2f, rx = w / 2f, ry = h / 2f;
        // Turns normalized distance into pixels for a one-pixel antialias ramp: cov is 0.5 at rn =
        // 1 and reaches 0 half a pixel further out.
        float radiusPx = Math.Min(rx, ry);                // edge one ramp inside the mask
        var inv = (float)(1 / zoom);
        // Zoom 1 gives no fringe, zoom 2 gives 0.018, and the spread stops growing at zoom 3 with
        // 0.036.
        var fringe = (float)(0.018 * Math.Min(zoom - 1, 2));  // R/B pitch spread at the rim
        // Each row reads only s and writes only its own slice of o, so rows can run in parallel.
        Parallel.For(0, h, y =>
        {
            float dy = (y + 0.5f - cy) / ry;
            for (int x = 0; x < w; x++)
            {
                float dx = (x + 0.5f - cx) / rx;
                var rn = MathF.Sqrt(dx * dx + dy * dy);
                var cov = Math.Min(Math.Max((1 - rn) * radiusPx + 0.5f, 0f), 1f);   // edge ramp
                // Pixels outside the disc keep o's zeros and stay fully transparent.
                if (cov <= 0) continue;
                var curve = rn * rn * rn;                 // aberration ~ r³
                // The pitch runs from 1/zoom at the centre to 1 at the rim. At zoom 2 and rn =
                // 0.5, pitch = 0.5 + 0.5 × 0.125 = 0.5625.
                var pitch = inv + (1 - inv) * curve;
                // f grows as rn⁴, so red samples slightly outward and blue slightly inward, and
                // the two match at the centre.
                var f = fringe * curve * rn;
                // rim is 0 inside rn = 0.8 and reaches 1 at the edge. The smoothstep on the next
                // line dims the edge to 70%.
                var rim = Math.Min(Math.Max((rn - 0.8f) / 0.2f, 0f), 1f);
                var vig = 1 - 0.3f * rim * rim * (3 - 2 * rim);               // dims off the pocket
                // A Gaussian ring peaking at rn = 0.955 with a 0.22 weight. Multiplying it by A
                // keeps it off transparent areas and keeps the premultiplied colour within alpha.
                var gl = MathF.Exp(-MathF.Pow((rn - 0.955f) / 0.018f, 2)) * 0.22f;  // glint; s's alpha masks it
                var i = (y * w + x) * 4;
                float ox = dx * rx * pitch, oy = dy * ry * pitch;
                var R = Sample(s, w, h, cx + ox * (1 + f), cy + oy * (1 + f), 0);
                var G = Sample(s, w, h, cx + ox, cy + oy, 1);
                var B = Sample(s, w, h, cx + ox * (1 - f), cy + oy * (1 - f), 2);
                var A = Sample(s, w, h, cx + ox, cy + oy, 3);
                var add = gl * A;
                // Every channel, alpha included, is scaled by cov, so the premultiplied values
                // fade out together at the edge.
                o[i + 0] = Byte((R * vig + add) * cov);
                o[i + 1] = Byte((G * vig + add) * cov);
                o[i + 2] = Byte((B * vig + add) * cov);
                o[i + 3] = Byte(A * cov);
            }
        });
        return FromBytes(o, w, h);
    }

    private static SKColor White(double a) => new SKColor(255, 255, 255, (byte)Math.Round(255 * a));
    private static SKColor Black(double a) => new SKColor(0, 0, 0, (byte)Math.Round(255 * a));
    private static SKColor Rgba(double r, double g, double b, double a) =>
        new SKColor((byte)Math.Round(255 * r), (byte)Math.Round(255 * g), (byte)Math.Round(255 * b),
            (byte)Math.Round(255 * a));

    /// <summary>blurred drop shadow, the plate (bicubic) with its own close shadow,
    /// then the light clipped to the disc: inner curvature glow, primary cap, a
    /// rebound crescent, sparkle and horizon glint; last a lit rim band and a thin
    /// occlusion line.</summary>
    private static SKImage Finish(SKBitmap glass, Rct rect, double px)
    {
        // The output surface matches the frame that DrawAll draws into, at the same px, so one
        // plate pixel lands on one frame pixel.
        var frame = Lights.LensFrame(new Item { Kind = ItemKind.Magnifier, Rect = rect });
        var w = Math.Max(1, (int)Math.Round(frame.Width * px));
        var h = Math.Max(1, (int)Math.Round(frame.Height * px));
        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        var c = surface.Canvas;
        c.Clear(SKColors.Transparent);
        // The horizontal margin is used for both the left and top inset of the disc inside the
        // frame.
        var off = (float)((rect.MinX - frame.MinX) * px);
        var dest = new SKRect(off, off, off + (float)(rect.Width * px), off + (float)(rect.Height * px));
        // s is the disc radius in pixels, and every effect below is sized from it.
        var s = Math.Min(dest.Width, dest.Height) / 2;
        var center = new SKPoint(dest.MidX, dest.MidY);
        using var snap = SKImage.FromBitmap(glass);
        var cubic = new SKSamplingOptions(SKCubicResampler.Mitchell);
        // CreateDropShadow draws its input as well as the shadow. The stroked ring and this first
        // plate are therefore both drawn, and the clean plates drawn later cover them.
        using (var blur = SKImageFilter.CreateDropShadow(0, s * 0.1f, s * 0.15f, s * 0.15f, Black(0.32)))
        {
            using (var cast = new SKPaint
            {
                Color = Black(0.18), IsStroke = true, StrokeWidth = Math.Max(1, s * 0.02f),
                IsAntialias = true, ImageFilter = blur
            })
                c.DrawOval(SKRect.Inflate(dest, -s * 0.01f, -s * 0.01f), cast);
            using (var bp = new SKPaint { ImageFilter = blur })
                c.DrawImage(snap, dest, cubic, bp);
        }
        using (var lift = SKImageFilter.CreateDropShadow(0, s * 0.03f, s * 0.03f, s * 0.03f, Black(0.3)))
        using (var op = new SKPaint { ImageFilter = lift })
            c.DrawImage(snap, dest, cubic, op);                       // own shadow under the plate
        // The unfiltered plate goes on top of both shadowed copies.
        c.DrawImage(snap, dest, cubic);
        c.Save();
        using (var clip = new SKPath())
        {
            clip.AddOval(dest);
            // Every glint until the Restore after the horizon glint stays inside the antialiased
            // disc.
            c.ClipPath(clip, SKClipOperation.Intersect, true);
        }
        // Transparent out to 55% of the radius, then a faint blue-white tint toward the edge.
        Glint(c, new[] { Rgba(0.85, 0.93, 1, 0), Rgba(0.85, 0.93, 1, 0.1) }, new float[] { 0.55f, 1 },
            center, s);                                               // inner curvature glow
        // An ellipse at the upper left, squashed to 0.52 and turned −π/5 radians.
        Glint(c, new[] { White(0.42), White(0.16), White(0) }, new[] { 0f, 0.45f, 1 },
            new SKPoint(center.X - s * 0.34f, center.Y - s * 0.4f), s * 0.52f, 0.52f, -0.62831855f);  // primary cap
        c.Save();
        // Even-odd filling of two ovals offset by (0.05s, 0.06s) keeps only the slivers where they
        // do not overlap.
        using (var ring = new SKPath { FillType = SKPathFillType.EvenOdd })
        {
            var rim = SKRect.Inflate(dest, -s * 0.035f, -s * 0.035f);
            ring.AddOval(rim);
            rim.Offset(s * 0.05f, s * 0.06f);
            ring.AddOval(rim);                                        // inside the lower-right cut
            c.ClipPath(ring, SKClipOperation.Intersect, true);
        }
        // The gradient fades to nothing at the centre and is decal beyond it, so only the
        // upper-left sliver lights up.
        using (var cap = SKShader.CreateLinearGradient(
                   new SKPoint(center.X - s * 0.7f, center.Y - s * 0.7f), center,
                   new[] { White(0.75), White(0) }, new float[] { 0, 1 }, SKShaderTileMode.Decal))
        using (var cp = new SKPaint { Shader = cap })
            c.DrawRect(dest, cp);
        c.Restore();                                                  // rebound confined to the crescent
        Glint(c, new[] { White(0.95), White(0.5), White(0) }, new[] { 0f, 0.35f, 1 },
            new SKPoint(center.X - s * 0.48f, center.Y - s * 0.52f), s * 0.075f, 0.7f, -0.7853982f); // sparkle
        Glint(c, new[] { White(0.3), White(0) }, new[] { 0f, 1 },
            new SKPoint(center.X + s * 0.3f, center.Y + s * 0.8f), s * 0.4f, 0.35f, 0.34906587f);    // horizon
        c.Restore();                                                  // left the plate clip
        // The rim band is at least 1.5 pixels wide.
        var rs = Math.Max(1.5f, s * 0.035f);
        using (var edge = new SKPaint { IsStroke = true, StrokeWidth = rs })
        using (var band = new SKPath())
        using (var gp = new SKPath())
        {
            band.AddOval(SKRect.Inflate(dest, -rs / 2, -rs / 2));    // rim curve down the middle of the band
            // GetFillPath turns the oval stroke, inset by half a band, into an outline lying just
            // inside the disc. The gradient is clipped to it.
            edge.GetFillPath(band, gp);
            c.Save();
            c.ClipPath(gp, SKClipOperation.Intersect, true);
            using (var band_ = SKShader.CreateLinearGradient(
                       new SKPoint(center.X - s * 0.7f, center.Y - s * 0.7f),          // light from top-left
                       new SKPoint(center.X + s * 0.7f, center.Y + s * 0.7f),
                       new[] { White(0.95), White(0.55), Rgba(0.55, 0.58, 0.62, 0.75), White(0.65) },
                       new float[] { 0, 0.4f, 0.8f, 1 }, SKShaderTileMode.Clamp))        // lit top to unlit bottom
            using (var bp = new SKPaint { Shader = band_ })
                c.DrawRect(dest, bp);
            c.Restore();
        }
        using (var ao = new SKPaint
        {
            Color = Black(0.28), IsStroke = true, StrokeWidth = Math.Max(0.75f, s * 0.006f), IsAntialias = true
        })
            c.DrawOval(SKRect.Inflate(dest, -0.25f, -0.25f), ao);    // crisp occlusion line at the edge
        c.Flush();
        // The snapshot outlives the surface, which is disposed when the method returns.
        return surface.Snapshot();
    }

    /// <summary>
    /// Plates are keyed by item id. The int is the hash that was current when the plate was built.
    /// </summary>
    private static readonly Dictionary<Guid, (int Key, SKImage Image)> cache = new();

    /// <summary>
    /// Scale applies to the geometry first, then rotation, so the circle becomes an ellipse
    /// squashed vertically by squash before it is turned by angle radians around p.
    /// </summary>
    private static void Glint(SKCanvas c, SKColor[] colors, float[] at, SKPoint p, float radius,
        float squash = 1, float angle = 0)
    {
        c.Save();
        c.Translate(p.X, p.Y);
        c.RotateRadians(angle);
        c.Scale(1, squash);
        using (var sh = SKShader.CreateRadialGradient(SKPoint.Empty, radius, colors, at, SKShaderTileMode.Decal))
        using (var paint = new SKPaint { Shader = sh, IsAntialias = true })
            c.DrawCircle(0, 0, radius, paint);
        c.Restore();
    }
}
