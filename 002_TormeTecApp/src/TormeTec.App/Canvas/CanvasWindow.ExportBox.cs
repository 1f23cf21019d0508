using System.Linq;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

// The dashed frame showing how far an export reaches: the shots together with the marks that
// stick out past them. A single shot that the frame would match exactly gets none.
internal sealed partial class CanvasWindow
{
    internal Rct? ExportBoxNow()
    {
        if (!Prefs.ShowExportBox || Controller.Editing is not null) return null;
        // Cached per Markup instance: recomputed only when Controller.Markup is a different
        // object. InvalidateCanvas clears the cache to force it.
        if (!ReferenceEquals(exportBoxFor, Controller.Markup))
        {
            exportBoxFor = Controller.Markup;
            var markup = Controller.Markup;
            var shots = markup.Shots.Select(s => s.Rect).Aggregate(Rct.Null, (a, b) => a.Union(b));
            var scale = markup.Shots
                .Select(s => Controller.Images.TryGetValue(s.Id, out var image) ? image.PixelScale : 1.0)
                .DefaultIfEmpty(1.0).Max();
            // The 16 unit margin shrinks with the sharpest shot, e.g. pixel scale 2 gives 8.
            var box = shots.IsNull ? shots : Trim.ExportRect(shots, Controller.AnnotationBounds(), 16 / scale);
            // None when there are no shots, or one shot that the frame matches exactly.
            exportBox = shots.IsNull || (box == shots && markup.Shots.Count <= 1) ? null : box;
        }
        return exportBox;
    }

    // A thin dashed rectangle, one screen pixel wide at any zoom.
    private void DrawExportBox(SKCanvas c)
    {
        if (ExportBoxNow() is not { } u) return;
        var w = (float)(1 / zoom);
        using var dash = SKPathEffect.CreateDash([5 * w, 4 * w], 0);
        using var p = new SKPaint
        {
            Color = new SKColor(0, 0, 0, 71), IsStroke = true, StrokeWidth = w,
            IsAntialias = true, PathEffect = dash
        };
        // Grown by half a stroke so the line falls just outside the box's edge.
        c.DrawRect(Renderer.R(u.Inset(-.5 * w, -.5 * w)), p);
    }

    public void InvalidateCanvas() { exportBoxFor = null; Refresh(); }
}
