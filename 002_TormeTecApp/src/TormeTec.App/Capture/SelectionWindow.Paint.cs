using SkiaSharp;
using SkiaSharp.Views.Desktop;

namespace TormeTec.App.Capture;

internal sealed partial class SelectionWindow
{
    /// <summary>How dark the frozen screen is outside what would be taken.</summary>
    private static readonly SKColor Shade = new(0, 0, 0, 90);

    // --- Drawing: the frozen screen, dimmed but for what a release would take ---

    /// <summary>
    /// Draws the frozen screen in its own pixels, dimmed, with what a release would take shown clear and edged in
    /// the accent: the area being dragged with its size under it, or before a drag the window under the pointer.
    /// The pointer's position rides beside it once the mouse has moved.
    /// </summary>
    private void Paint(object? sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Black);
        canvas.Save();
        // The surface is the element's pixels; the drawing is in the screen's.
        canvas.Scale(e.Info.Width / (float)Math.Max(1, screen.Bounds.Width),
                     e.Info.Height / (float)Math.Max(1, screen.Bounds.Height));
        var whole = SKRect.Create(0, 0, screen.Bounds.Width, screen.Bounds.Height);
        using (var sampling = new SKPaint { IsAntialias = false })
            canvas.DrawImage(frozen, whole, sampling);

        SKRect? taken = null;
        if (start is not null && dragging)
        {
            var area = Area();
            if (!area.IsEmpty) taken = new SKRect(area.Left, area.Top, area.Right, area.Bottom);
        }
        else if (start is null && hovered is { } w)
        {
            var frame = new SKRect(w.Frame.Left - screen.Bounds.Left, w.Frame.Top - screen.Bounds.Top,
                                   w.Frame.Right - screen.Bounds.Left, w.Frame.Bottom - screen.Bounds.Top);
            frame.Intersect(whole);
            if (!frame.IsEmpty) taken = frame;
        }

        // Everything but what would be taken goes darker.
        using (var shade = new SKPaint { Color = Shade })
        {
            canvas.Save();
            if (taken is { } clear) canvas.ClipRect(clear, SKClipOperation.Difference);
            canvas.DrawRect(whole, shade);
            canvas.Restore();
        }

        if (taken is { } r)
        {
            float s = (float)screen.Scale;
            using var edge = new SKPaint
            {
                Color = Accent, IsStroke = true, StrokeWidth = (dragging ? 1.5f : 3f) * s, IsAntialias = true,
            };
            var inset = edge.StrokeWidth / 2;
            canvas.DrawRect(new SKRect(r.Left + inset, r.Top + inset, r.Right - inset, r.Bottom - inset), edge);
            if (dragging) DrawSize(canvas, r);
        }
        if (pointerSeen) DrawPointer(canvas);
        canvas.Restore();
    }
}
