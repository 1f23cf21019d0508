using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;
using ShapeKind = Core.ItemKind;

/// <summary>
/// Every method here that returns an SKPath hands it to the caller, who must dispose it.
/// </summary>
internal static class Renderer
{
    public static SKPoint P(Pt p) => new((float)p.X, (float)p.Y);
    public static SKRect R(Rct r) => new((float)r.X, (float)r.Y, (float)(r.X + r.Width), (float)(r.Y + r.Height));

    public static SKPath ArrowPath(Item item, double k)
    {
        var tail = item.Tail;
        var head = item.Head;
        // A bend that counts as straight is passed as null, so the geometry is built as a straight
        // arrow.
        Core.ArrowGeometry g = ArrowShape.Geometry(tail, head, ArrowCurve.IsStraight(item.Bend) ? null : item.Bend, Style.Arrow(k));

        var head_path = new SKPath();
        head_path.MoveTo(P(g.Head));
        head_path.LineTo(P(g.BaseLeft));
        head_path.LineTo(P(g.Notch));    // the reverse chevron
        head_path.LineTo(P(g.BaseRight));
        head_path.Close();
        if (!g.HasShaft)
            return head_path;

        // The shaft is one stroked ribbon along the centreline from the tail to
        // the notch, bent through the control point when the arrow is curved.
        using var shaft_centre = new SKPath();
        shaft_centre.MoveTo(P(g.Tail));
        if (g.ShaftControl is { } control)
            shaft_centre.QuadTo(P(control), P(g.Notch));
        else
            shaft_centre.LineTo(P(g.Notch));

        using var ribbon = new SKPaint {
            IsStroke = true, StrokeWidth = (float)g.ShaftWidth,
            StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
        };
        var outline = new SKPath();
        ribbon.GetFillPath(shaft_centre, outline);

        // The whole mark goes to the caller as ONE path, shaft and head joined:
        // it is one item, stroked once at its own width and coloured once.
        SKPath joined = outline.Op(head_path, SKPathOp.Union) ?? outline;
        if (joined != outline)
            outline.Dispose();
        head_path.Dispose();
        return joined;
    }

    public static SKPath BoxPath(Item item, double k)
    {
        Rct rect = item.Rect.Standardized;
        // A flat or empty rectangle gets a plain rect path, so the squircle never receives a
        // radius of zero or less.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            var degenerate = new SKPath();
            degenerate.AddRect(R(rect));
            return degenerate;
        }
        // The squircle's radius, clamped so the arcs meet exactly instead of
        // overlapping.
        return Shapes.Squircle(rect, Math.Min(Style.BoxCorner(k), Math.Min(rect.Width / 2, rect.Height / 2)));
    }

    /// <summary>
    /// The centreline a freehand shape follows, SMOOTHED: every inner sample is
    /// a control point, and the curve runs through the midpoints between
    /// neighbouring samples, from the first sample to the last.
    /// </summary>
    public static SKPath HighlightLine(Item item)
    {
        // Missing points are treated as no points, giving an empty path.
        var pts = item.Points ?? new Pts(Array.Empty<Pt>());
        var path = new SKPath();
        if (pts.Count == 0) return path;
        path.MoveTo(P(pts[0]));
        if (pts.Count < 3)
        {
            foreach (Pt p in pts.Skip(1))
                path.LineTo(P(p));
            if (pts.Count == 1)
                path.LineTo(P(pts[0]));   // a lone sample is a point, not a dot
            return path;
        }
        // For samples A, B, C, D: quad through B to mid(B,C), quad through C to mid(C,D), then a
        // line to D, so the ends are reached exactly.
        for (int i = 1; i < pts.Count - 1; i++)
        {
            Pt mid = new((pts[i].X + pts[i + 1].X) / 2, (pts[i].Y + pts[i + 1].Y) / 2);
            path.QuadTo(P(pts[i]), P(mid));
        }
        path.LineTo(P(pts[^1]));
        return path;
    }

    /// <summary>
    /// The band the highlighter actually lays down: the smooth line, FILLED.
    /// Stroking translucent paint over itself leaves darker lines where a stroke
    /// crosses or bends back on itself; filling the final stroke shape removes
    /// overlaps inside that same stroke. The ends are butt-capped. The
    /// unsimplified path is disposed once the simplified one exists.
    /// </summary>
    public static SKPath HighlightBand(Item item, double k)
    {
        using SKPath drawn = HighlightLine(item);
        using var stroke = new SKPaint {
            IsStroke = true, StrokeWidth = (float)Style.HighlightWidth(k),
            StrokeCap = SKStrokeCap.Butt, StrokeJoin = SKStrokeJoin.Round,
        };
        var band = new SKPath();
        stroke.GetFillPath(drawn, band);
        // Simplify returns null when it fails; the unsimplified band is returned then.
        var simplified = band.Simplify();
        if (simplified == null) return band;
        band.Dispose();
        return simplified;
    }

    /// <summary>
    /// The ink a PENCIL STROKE actually lays down, FILLED over the smoothed
    /// line, exactly as HighlightBand is. Stroking a self-crossing line leaves a
    /// seam where it crosses; filling the final stroke shape removes the overlap
    /// it can have with itself. The unsimplified path is disposed once the
    /// simplified one exists.
    ///
    /// width is the width to draw at; when it is not positive, the pencil's
    /// width at this scale is used.
    /// </summary>
    public static SKPath PencilShape(Item item, double k, double width = 0)
    {
        using SKPath drawn = HighlightLine(item);
        using var stroke = new SKPaint {
            IsStroke = true,
            StrokeWidth = (float)(width > 0 ? width : Style.PencilWidth(k)),
            StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
        };
        var ink = new SKPath();
        stroke.GetFillPath(drawn, ink);
        var simplified = ink.Simplify();
        if (simplified == null) return ink;
        ink.Dispose();
        return simplified;
    }

    public static void DrawHighlights(SKCanvas c, Markup m)
    {
        // Each highlight is filled separately with Multiply, so two different highlights that
        // overlap still darken where they meet.
        foreach (Item h in m.Items.Where(i => i.Kind == ShapeKind.Highlight))
        {
            using SKPath band = HighlightBand(h, m.ScaleOf(h));
            using SKPaint paint = new() {
                Color = Style.Highlighter(h.Color).WithAlpha((byte)Math.Round(0.8 * 255)),
                BlendMode = SKBlendMode.Multiply, IsAntialias = true
            };
            c.DrawPath(band, paint);
        }
    }

    /// <summary>
    /// The rectangle a shape's inked pixels can reach. With outlined, the
    /// outline drawn around an arrow or a box is counted too; a comment takes
    /// the box of its words when a layout is given.
    /// </summary>
    public static Rct DrawnBounds(Item item, double k, bool outlined, CommentLayout? layout = null)
    {
        switch (item.Kind)
        {
            case ShapeKind.Arrow:
            {
                using SKPath path = ArrowPath(item, k);
                // The stroke is centred on the path, so half its width, the outline and half a
                // pixel of antialiasing fringe show outside it. For example, an edge of 4 and an
                // outline of 2 give 2 + 2 + 0.5 = 4.5 on every side.
                double outline = Style.EdgeWidth(k) / 2 + (outlined ? Style.OutlineWidth(k) : 0) + 0.5;
                SKRect b = path.Bounds;
                return new Rct(b.Left - outline, b.Top - outline, b.Width + 2 * outline, b.Height + 2 * outline);
            }
            case ShapeKind.Box:
            {
                // The squircle's bounding rectangle never grows past the rectangle
                // dragged out, so half the stroke and the outline are all it adds.
                double outline = Style.BoxWidth(k) / 2 + (outlined ? Style.OutlineWidth(k) : 0) + 0.5;
                Rct r = item.Rect.Standardized;
                return new Rct(r.X - outline, r.Y - outline, r.Width + 2 * outline, r.Height + 2 * outline);
            }
            case ShapeKind.Text:
                // The layout's own box of the words.
                return layout?.Words ?? item.Rect;
            // A light's OWN frame, never the rectangle it is dragged out over.
            case ShapeKind.Spotlight:
                return Lights.EdgeFrame(item, k);
            case ShapeKind.Magnifier:
                return Lights.LensFrame(item);
            case ShapeKind.Highlight:
            {
                // The stroke's visible band — the smoothed centreline at the
                // highlighter's width, butt-capped.
                using SKPath band = HighlightBand(item, k);
                SKRect b = band.Bounds;
                // Half a pixel on each side covers the antialiased edge of the fill.
                return new Rct(b.Left - 0.5, b.Top - 0.5, b.Width + 1, b.Height + 1);
            }
            case ShapeKind.Pencil:
            {
                // The SMOOTHED line at the pencil's width, not the loose one.
                using SKPath ink = PencilShape(item, k);
                SKRect b = ink.Bounds;
                return new Rct(b.Left - 0.5, b.Top - 0.5, b.Width + 1, b.Height + 1);
            }
            default:
                // Any other kind is bounded by its standardized rectangle.
                return item.Rect.Standardized;
        }
    }

    /// <summary>
    /// The whole scene: everything under the ink, then the ink over it.
    /// </summary>
    public static void Draw(SKCanvas c, Scene scene, bool sharpShots, Dictionary<Guid, CommentLayout>? layouts = null)
    {
        // The order matters: the ink must be painted after the shots, mosaics and veils it sits
        // over.
        DrawUnder(c, scene, sharpShots);
        DrawOver(c, scene, layouts);
    }

    /// <summary>
    /// EVERYTHING UNDER THE INK: the shots, every redaction mosaic over them,
    /// the spotlight veils and the lens effects. With leadingEdges, the leading
    /// marks that LeadingEdges counts are drawn here too, without an outline.
    /// </summary>
    public static void DrawUnder(SKCanvas c, Scene scene, bool sharpShots, bool leadingEdges = false)
    {
        Markup m = scene.Markup;
        foreach (Shot shot in m.DrawOrder)
            DrawShot(c, shot, scene, sharpShots);
        // A part is mosaicked only when its shot has an image in the scene.
        foreach (Item region in m.Items.Where(i => i.Kind == ShapeKind.Redaction))
            foreach ((Shot shot, Rct part) in m.RedactionParts(region))
                if (scene.Images.TryGetValue(shot.Id, out ShotImage? img))
                    DrawMosaic(c, img, shot, part);
        Spotlight.DrawVeils(c, scene);
        Lens.DrawAll(c, scene);

        // A caller passing leadingEdges must pass leadingEdgesDrawn to DrawOver too, or those
        // marks are drawn twice, once with an outline.
        if (leadingEdges)
            foreach (Item mark in Marks(m).Take(LeadingEdges(m)))
                DrawMark(c, mark, m.ScaleOf(mark), null);
    }

    /// <summary>
    /// The marks drawn by DrawMark, in markup order: arrows, boxes, lights and
    /// pencil strokes.
    /// </summary>
    private static IEnumerable<Item> Marks(Markup m) =>
        m.Items.Where(i => i.Kind is ShapeKind.Arrow or ShapeKind.Box
            or ShapeKind.Spotlight or ShapeKind.Pencil);

    /// <summary>
    /// How many lights lead the marks; none when the markup has a highlight.
    /// </summary>
    public static int LeadingEdges(Markup m) =>
        m.Items.Any(i => i.Kind == ShapeKind.Highlight) ? 0
        : Marks(m).TakeWhile(i => i.Kind == ShapeKind.Spotlight).Count();

    public static void DrawOver(SKCanvas c, Scene scene, Dictionary<Guid, CommentLayout>? layouts = null, bool leadingEdgesDrawn = false)
    {
        Markup m = scene.Markup;
        DrawHighlights(c, m);
        // Every mark, skipping the leading ones when DrawUnder already drew them.
        foreach (Item item in leadingEdgesDrawn ? Marks(m).Skip(LeadingEdges(m)) : Marks(m))
            DrawMark(c, item, m.ScaleOf(item), scene.Outlines.TryGetValue(item.Id, out SKColor outline) ? outline : null);
        foreach (Item comment in m.Items.Where(i => i.Kind == ShapeKind.Text))
            if (scene.Hidden != comment.Id && !String.IsNullOrEmpty(comment.String))
            {
                double k = m.ScaleOf(comment);
                // A cached layout is used when given; otherwise one is built at this comment's
                // scale.
                CommentLayout painted = layouts != null && layouts.TryGetValue(comment.Id, out CommentLayout? cached)
                                          ? cached : new CommentLayout(comment, k);
                // THE PLATE before the words, in the colour chosen for that spot.
                if (scene.Plates.TryGetValue(comment.Id, out SKColor plate))
                {
                    Rct wr = painted.Words;
                    // The plate extends 7k left and right and 3k above and below the words; at k =
                    // 2 that is 14 and 6.
                    var rect = new SKRect((float)(wr.X - 7 * k), (float)(wr.Y - 3 * k),
                                          (float)(wr.X + wr.Width + 7 * k), (float)(wr.Y + wr.Height + 3 * k));
                    // Alpha 229 is about 90%, so a little of the capture shows through the plate.
                    using var fill = new SKPaint { Color = plate.WithAlpha(229), IsAntialias = true };
                    c.DrawRoundRect(rect, (float)Style.PlateCorner(k), (float)Style.PlateCorner(k), fill);
                }
                painted.Draw(c, Style.Palette[comment.Color]);
            }
    }

    private static void DrawShot(SKCanvas c, Shot shot, Scene scene, bool sharp)
    {
        if (!scene.Images.TryGetValue(shot.Id, out ShotImage? img) || !img.Alive) return;
        double s = img.PixelScale;
        // Rect minus Origin is the offset inside the capture, and PixelScale turns it into image
        // pixels. For example, Rect.X 110, Origin.X 100 and scale 2 give a source left of 20.
        SKRectI src = SKRectI.Round(new SKRect(
            (float)((shot.Rect.X - shot.Origin.X) * s), (float)((shot.Rect.Y - shot.Origin.Y) * s),
            (float)((shot.Rect.X - shot.Origin.X + shot.Rect.Width) * s),
            (float)((shot.Rect.Y - shot.Origin.Y + shot.Rect.Height) * s)));
        // The source is clipped to the bitmap, so a shot rectangle reaching past the capture draws
        // only the part that exists.
        src.Intersect(new SKRectI(0, 0, img.Image.Width, img.Image.Height));
        if (src.IsEmpty) return;
        using SKImage bitmap = ImageOf(img.Image);
        // Sharp shots keep hard pixels with nearest sampling; others are smoothed with Mitchell
        // cubic.
        SKSamplingOptions sampling = sharp
            ? new SKSamplingOptions(SKFilterMode.Nearest)
            : new SKSamplingOptions(SKCubicResampler.Mitchell);
        c.DrawImage(bitmap, src, R(shot.Rect), sampling, null);
    }

    // The bitmap is marked immutable so the image can share its pixels instead
    // of copying them.
    private static SKImage ImageOf(SKBitmap bitmap)
    {
        if (!bitmap.IsImmutable) bitmap.SetImmutable();
        return SKImage.FromBitmap(bitmap);
    }

    // One redacted part of a shot: its pixels shrunk to a few blocks and drawn
    // back over the part, each block a hard square.
    internal static void DrawMosaic(SKCanvas c, ShotImage img, Shot shot, Rct part)
    {
        if (part.Width < 1 || part.Height < 1 || !img.Alive) return;
        double s = img.PixelScale;
        SKRectI src = SKRectI.Round(new SKRect(
            (float)((part.X - shot.Origin.X) * s), (float)((part.Y - shot.Origin.Y) * s),
            (float)((part.X - shot.Origin.X + part.Width) * s), (float)((part.Y - shot.Origin.Y + part.Height) * s)));
        src.Intersect(new SKRectI(0, 0, img.Image.Width, img.Image.Height));
        if (src.IsEmpty) return;

        // The block size for this part, in image pixels, so the mosaic scales
        // with the capture.
        double target = Style.MosaicBlock(part) * s;
        // For example, a source 300 pixels wide with 20-pixel blocks gives 15 blocks; a part
        // smaller than one block still gets one.
        int w = Math.Max(1, (int)Math.Round(src.Width / target)), h = Math.Max(1, (int)Math.Round(src.Height / target));
        using var copy = new SKBitmap();
        if (!img.Image.ExtractSubset(copy, src)) return;
        // Linear with mipmaps down, nearest up.
        using SKBitmap? small = copy.Resize(new SKImageInfo(w, h), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        if (small == null) return;
        using SKImage smallImage = SKImage.FromBitmap(small);
        // Nearest sampling upscales each small pixel to a hard square block.
        c.DrawImage(smallImage, new SKRect(0, 0, w, h), R(part), new SKSamplingOptions(SKFilterMode.Nearest), null);
    }

    // One mark in its palette colour; an arrow or a box gets a halo in the
    // outline colour first when one is given.
    public static void DrawMark(SKCanvas c, Item item, double k, SKColor? outline)
    {
        // An out-of-range colour index is clamped into the palette.
        SKColor fill = Style.Palette[Math.Clamp(item.Color, 0, Style.Palette.Length - 1)];
        switch (item.Kind)
        {
            case ShapeKind.Pencil:
            {
                // THE COLOUR ITSELF, filled over the stroke's shape, never an
                // outline under it.
                using SKPath ink = PencilShape(item, k);
                using var paint = new SKPaint { Color = fill, Style = SKPaintStyle.Fill, IsAntialias = true };
                c.DrawPath(ink, paint);
                break;
            }
            case ShapeKind.Arrow:
            {
                using SKPath path = ArrowPath(item, k);
                if (outline.HasValue)
                {
                    // The halo is drawn first and wider than the ink, so it shows the outline
                    // width past each side of the arrow.
                    using var halo = new SKPaint { Color = outline.Value, IsStroke = true,
                        StrokeWidth = (float)(Style.OutlineWidth(k) * 2 + Style.EdgeWidth(k)), StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
                    c.DrawPath(path, halo);
                }
                using var paint = new SKPaint { Color = fill, Style = SKPaintStyle.StrokeAndFill,
                    StrokeWidth = (float)Style.EdgeWidth(k), StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
                c.DrawPath(path, paint);
                break;
            }
            case ShapeKind.Box:
            {
                using SKPath path = BoxPath(item, k);
                if (outline.HasValue)
                {
                    using var halo = new SKPaint { Color = outline.Value, IsStroke = true,
                        StrokeWidth = (float)(Style.BoxWidth(k) + Style.OutlineWidth(k) * 2), IsAntialias = true };
                    c.DrawPath(path, halo);
                }
                using var paint = new SKPaint { Color = fill,
                    Style = item.IsFilled ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Stroke,
                    StrokeWidth = (float)Style.BoxWidth(k), IsAntialias = true };
                c.DrawPath(path, paint);
                break;
            }
            case ShapeKind.Spotlight:
            {
                Spotlight.DrawEdge(c, item, k);
                break;
            }
        }
    }
}
