using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeTec.Core;

/// The shots' rectangles and pixels as one canvas: a point is read against the last shot containing it, and off every shot it is the canvas colour.
public sealed class CanvasGeometry
{
    /// The shots and their pixels, in the order they are drawn, so a point tests against the last rectangle containing it.
    public IReadOnlyList<Layer> Layers { get; }

    /// The canvas's own colour outside every layer.
    public Rgb CanvasColor { get; }

    public CanvasGeometry(IReadOnlyList<Layer> layers, Rgb? canvasColor = null)
    {
        Layers = layers;
        CanvasColor = canvasColor ?? Rgb.White;
    }

    /// The single-layer form: the shot and its pixels.
    public CanvasGeometry(Rct shot, Rct imageFrame, IPixelSampler sampler, Rgb? canvasColor = null)
        : this(new[] { new Layer(shot, imageFrame, sampler) }, canvasColor) { }

    /// The shots' rectangles, in the layers' order.
    public IReadOnlyList<Rct> Shots => Layers.Select(l => l.Rect).ToList();

    /// Whether a canvas point is on some shot's rectangle.
    public bool OnShot(Pt p) => Layers.Any(l => l.Rect.Contains(p));

    /// What sits behind a canvas point: the last layer's pixels over it. Off every layer, or without pixels, the canvas colour.
    public Rgb Background(Pt p)
    {
        var l = Layers.LastOrDefault(l => l.Rect.Contains(p));
        // The last layer containing the point wins, so later layers cover earlier ones. A layer
        // without pixels, or an image frame with no width or height, gives the canvas colour
        // rather than dividing by zero.
        if (l?.Sampler is not { } ink || l.ImageFrame.Width <= 0 || l.ImageFrame.Height <= 0) return CanvasColor;
        // The point is found against the layer's Rect but mapped through its ImageFrame into unit
        // coordinates. For example, with MinX 100, width 200 and X 150, the unit x is 0.25.
        return ink.ColorAtUnit(new Pt((p.X - l.ImageFrame.MinX) / l.ImageFrame.Width, (p.Y - l.ImageFrame.MinY) / l.ImageFrame.Height));
    }

    /// The pixels between two canvas points.
    public IReadOnlyList<Rgb> BackgroundSamples(Pt a, Pt b, int count = 28) => Enumerable.Range(0, count).Select(i => Background(a + (b - a) * ((double)i / (count - 1)))).ToList();

    /// The outline colour for a segment, read against the pixels along it.
    public Rgb? Outline(Rgb color, Pt tail, Pt head) => Contrast.Outline(color, BackgroundSamples(tail, head));

    /// The outline for a piecewise line, along every bend.
    public Rgb? Outline(Rgb color, IReadOnlyList<Pt> along)
    {
        // An empty list or a single point has no segment to read, so there is no outline.
        if (along.Count <= 1) return null;
        var samples = new List<Rgb>();
        // This aims at about 28 samples in all. For example, three points give 28 / 2 + 1 = 15 per
        // segment. The floor of 2 means a long polyline still reads each segment's start.
        int per = System.Math.Max(2, 28 / (along.Count - 1) + 1);
        for (int s = 0; s < along.Count - 1; s++)
        {
            var a = along[s];
            var b = along[s + 1];
            // Each segment adds its start but not its end, so a shared bend is read once. The
            // final end is added after the loop.
            for (int i = 0; i < per - 1; i++) samples.Add(Background(a + (b - a) * ((double)i / (per - 1))));
        }
        samples.Add(Background(along[^1]));
        return Contrast.Outline(color, samples);
    }

    /// The relaxed curve for an arrow: the detail read at the given radius on the shots, none off them.
    public Pt? AutoBend(Pt tail, Pt head, double radius, double minLength, double? side = null)
    {
        // Off the shots, or with no layer holding pixels, the detail reads 0.
        bool sampled = Sampled;
        return ArrowCurve.AutoBend(tail, head, p => sampled && OnShot(p) ? Detail(p, radius) : 0, minLength, 0.6, 0.03, side);
    }

    /// <summary>
    /// Whether any layer has pixels. Without one, Resolve passes no detail reading at all.
    /// </summary>
    private bool Sampled => Layers.Any(l => l.Sampler is not null);

    /// Which end of a drag is the arrow's head, answered with the last answer and the shots' detail.
    public (Pt Tail, Pt Head, bool Swapped) Resolve(Pt start, Pt end, bool? previous, double radius = 14)
        => ArrowDirection.HeadAtEnd(start, end, Shots, previous, 4, Sampled ? p => Detail(p, radius) : null) ? (start, end, true) : (end, start, false);

    /// The detail reading at a canvas point: a 5 x 5 field spaced half the radius apart.
    public double Detail(Pt p, double radius)
    {
        // This reads 25 points with offsets -r, -r/2, 0, r/2 and r on each axis. For example,
        // radius 14 gives steps of 7. a moves Y and b moves X.
        var real = new List<Rgb>();
        for (int a = -2; a <= 2; a++)
            for (int b = -2; b <= 2; b++)
                real.Add(Background(new Pt(p.X + (b * radius / 2), p.Y + (a * radius / 2))));
        return Contrast.Detail(real);
    }

    /// The plate to clear words over: read from the pixels of the rectangle the words are drawn in. A rectangle on no shot gets no plate.
    public Rgb? Plate(Rgb color, Rct rect)
    {
        // A rectangle with no area, or one touching no layer, gets no plate.
        if (!Layers.Any(l => rect.Intersects(l.Rect)) || rect.Width <= 0 || rect.Height <= 0) return null;
        var samples = new List<Rgb>();
        // There is about one column per 12 units, between 4 and 16, and rows between 2 and 6. The
        // loops are inclusive, so both edges are read. For example, a 120 x 36 rectangle gives 11
        // x 4 = 44 points.
        int cols = System.Math.Max(4, System.Math.Min(16, (int)(rect.Width / 12)));
        int rows = System.Math.Max(2, System.Math.Min(6, (int)(rect.Height / 12)));
        for (int i = 0; i <= rows; i++)
            for (int j = 0; j <= cols; j++)
            {
                var p = new Pt(rect.MinX + (rect.Width * j / cols), rect.MinY + (rect.Height * i / rows));
                // Points off every shot are skipped so the canvas colour does not weigh on the
                // plate.
                if (OnShot(p)) samples.Add(Background(p));
            }
        return Contrast.Plate(color, samples);
    }

    /// One of the canvas's shots: its rectangle and the pixels it draws.
    public sealed record Layer(Rct Rect, Rct ImageFrame, IPixelSampler? Sampler);
}
