using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TormeTec.App.Canvas;

/// The rounded background behind all the rail controls. Inset, so there is a gap around it. Recolored when Theme changes.
internal sealed class RailHost : DockPanel
{
    /// <summary>
    /// Light theme colors until Paint is first called.
    /// </summary>
    Brush panel = Theme.B(RailLook.Panel(Theme.Light));
    Pen edge = new(Theme.B(RailLook.PanelEdge(Theme.Light)), 1);

    public void Paint(Theme t, bool mica)
    {
        var c = RailLook.Panel(t);
        // With mica the panel alpha is 224 of 255, about 88%, so the backdrop shows through
        // slightly.
        panel = Theme.B(mica ? Color.FromArgb(224, c.R, c.G, c.B) : c);
        edge = new Pen(Theme.B(RailLook.PanelEdge(t)), 1);
        edge.Freeze();
        InvalidateVisual();
    }

    /// The rounded rectangle.
    public Rect PanelRect => new(10, 10, Math.Max(0, ActualWidth - 20), Math.Max(0, ActualHeight - 20));

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var r = PanelRect;
        // Nothing is drawn while the host is 20 or less in either size, because the inset leaves
        // no area.
        if (r.Width <= 0 || r.Height <= 0) return;
        r.Inflate(-0.5, -0.5); // Crisp 1px edge
        dc.DrawRoundedRectangle(panel, edge, r, RailLook.PanelCorner, RailLook.PanelCorner);
    }
}
