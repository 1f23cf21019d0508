using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>
/// What a spotlight draws: the veil over the capture outside every spotlight — what is already
/// painted there blurred and darkened, so a redaction stays a redaction under it — and the rim
/// that marks the spotlight's own edge.
/// </summary>
internal static class Spotlight
{
    /// <summary>The rounded outline a spotlight leaves clear.</summary>
    public static SKPath Outline(Item item, double k)
    {
        var r = item.Rect.Standardized;
        if (r.Width <= 0 || r.Height <= 0)
        {
            var flat = new SKPath();
            flat.AddRect(Renderer.R(r));
            return flat;
        }
        return Shapes.Squircle(r, Math.Min(Style.BoxCorner(k), Math.Min(r.Width / 2, r.Height / 2)));
    }

    /// <summary>
    /// Veils every shot outside the spotlights: what lies under the veil is blurred by the
    /// spotlights' blur and darkened by their darkness. Nothing is veiled when the markup has no
    /// spotlight.
    /// </summary>
    public static void DrawVeils(SKCanvas c, Scene scene)
    {
        Markup m = scene.Markup;
        var lights = m.Items.Where(i => i.Kind == ItemKind.Spotlight && i.Rect.Standardized is { Width: > 0, Height: > 0 }).ToList();
        if (lights.Count == 0) return;
        var (dim, blur) = Lights.Settings(m);

        using var holes = new SKPath { FillType = SKPathFillType.Winding };
        foreach (var light in lights)
            using (var outline = Outline(light, m.ScaleOf(light)))
                holes.AddPath(outline);

        foreach (Shot shot in m.DrawOrder)
        {
            c.Save();
            c.ClipRect(Renderer.R(shot.Rect), SKClipOperation.Intersect, true);
            c.ClipPath(holes, SKClipOperation.Difference, true);
            if (blur > 0.05)
            {
                // What is already painted here, blurred in place: the shot and any mosaic over it.
                using var soften = SKImageFilter.CreateBlur((float)blur, (float)blur, SKShaderTileMode.Clamp);
                c.SaveLayer(new SKCanvasSaveLayerRec { Backdrop = soften });
                c.Restore();
            }
            if (dim > 0)
            {
                using var shade = new SKPaint { Color = new SKColor(0, 0, 0, (byte)Math.Round(255 * dim)), IsAntialias = true };
                c.DrawRect(Renderer.R(shot.Rect), shade);
            }
            c.Restore();
        }
    }

    /// <summary>The rim of one spotlight: a thin light line along its rounded edge over a soft
    /// dark shadow, so the edge reads on a bright capture and on a dark one.</summary>
    public static void DrawEdge(SKCanvas c, Item item, double k)
    {
        var r = item.Rect.Standardized;
        if (r.Width <= 0 || r.Height <= 0) return;
        using var outline = Outline(item, k);
        float width = (float)Lights.RimWidth(k);
        using (var shadow = new SKPaint
        {
            Color = new SKColor(0, 0, 0, 90), IsStroke = true, StrokeWidth = width * 2, IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(Lights.ShadowReach(k) / 2)),
        })
            c.DrawPath(outline, shadow);
        using var rim = new SKPaint { Color = new SKColor(255, 255, 255, 230), IsStroke = true, StrokeWidth = width, IsAntialias = true };
        c.DrawPath(outline, rim);
    }
}
