/*
 * Holds what the canvas shows as an immutable Markup record, replaced whole through `with` copies,
 * and records each change for undo. Commit pushes the previous Markup onto the past stack and
 * clears the redo stack, while Undo and Redo move snapshots between the two stacks. Pointer work
 * is split into stages. Hit finds the topmost mark under a point, HandleAt finds a handle on the
 * one selected mark, and CropEdgeAt finds a shot edge. CropPressed or BorderPressed record a
 * press, and ClickTypeUp later decides on release whether that press was only a click that should
 * start a comment. Scene and Geometry pair the marks with pixel samplers built once in the
 * constructor, so outlines and plates can contrast with the picture beneath them.
 */
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// What the canvas is showing and the gesture it will run next — all of
/// the canvas's behaviour that isn't drawing.
///
/// It is not a control: it has no pixels and measures nothing, which lets
/// tests drive it and check the picture without a window.
/// </summary>
internal sealed partial class CanvasController
{
    private (CanvasTool Tool, double Zoom)? lastToolKey;
    /// <summary>
    /// Press point set by CropPressed or BorderPressed, and cleared by ClickTypeReset and
    /// ClickTypeUp. While it is set, a release near the press can turn the gesture into a new
    /// comment at this point.
    /// </summary>
    private Pt? clickTypesAt;
    private HashSet<Guid>? marqueeBase;

    /// <summary>
    /// The shot's rect at the moment of the press. ClickTypeUp puts it back when a crop drag barely
    /// moved, so a click on a crop handle leaves the crop unchanged.
    /// </summary>
    private Rct cropStartRect;
    /// <summary>
    /// shotTravelled latches: once the pointer leaves the click radius, the press stops counting as
    /// a click, even if the pointer comes back.
    /// </summary>
    private bool carryLinked = false,
        shotTravelled;
    private HashSet<Guid>? movingMarks;
    private Dictionary<Guid, HashSet<Guid>>? pickedMarks;

    private double? curveSign;

    private DragKind drag;
    private Pt pressAt, lastAt;
    private Mods pressMods;
    private Markup before;
    private Guid? dragItem;
    private int cropEdges;
    private Guid? cropShot;
    private bool? previousHeadAtEnd;
    private bool moved;

    private Guid? editOnRelease;
    private Markup sliderBefore;
    private CropStop? cropStop;
    public const double ControlSide = 22, ControlAppear = 4, ControlStay = 40;
    public const string OfferWords = "Enter text";
    private Guid? offered;

    public const double JoinGap = 56;
    private Guid? movingShot;
    private Rct movingFrom;
    private SpokenPlace spoken;
    private ItemKind? tool;

    /// <summary>
    /// Clears the click-type state of one press, so the next press starts with no recorded point
    /// and no latched travel.
    /// </summary>
    private void ClickTypeReset()
    {
        clickTypesAt = null;
        carryLinked = false;
        shotTravelled = false;
        movingMarks = null;
        pickedMarks = null;
    }

    /// <summary>
    /// Does nothing while selecting or when the shot id is unknown. Otherwise it stores the press
    /// point and the shot's current rect for ClickTypeUp.
    /// </summary>
    private void CropPressed(Guid shot, Pt p)
    {
        if (Selecting || Markup.FindShot(shot) is not { } s)
            return;
        clickTypesAt = p;
        cropStartRect = s.Rect;
    }

    private void BorderPressed(Pt p)
    {
        if (!Selecting)
            clickTypesAt = p;
    }

    /// <summary>
    /// The radius is 8 screen points turned into canvas points by dividing by the zoom, with 0.01
    /// as the floor so a zero zoom cannot divide by zero. At zoom 2 the radius is 4 canvas points,
    /// and at zoom 0.5 it is 16.
    /// </summary>
    private bool ShotStillAClick(Pt p)
    {
        if (shotTravelled)
            return false;
        if (pressAt.Distance(p) < 8 / Math.Max(ViewZoom, 0.01))
            return true;
        shotTravelled = true;
        return false;
    }

    /// <summary>
    /// Returns false and changes nothing unless a press was recorded and the release matches one of
    /// two cases. The first case is a crop drag that moved less than 3/zoom, which restores the
    /// shot's starting rect. The second is a shot move that never travelled, which slides the
    /// shot's group back to where it started. Either way, the net change is committed against
    /// `before` as one undo step (Commit skips it if nothing changed), and a comment is begun above
    /// the original press point.
    /// </summary>
    private bool ClickTypeUp(Pt p)
    {
        if (clickTypesAt is not { } at)
            return false;
        if (drag == DragKind.Crop
            && cropShot is { } shot
            && pressAt.Distance(p) < 3 / Math.Max(ViewZoom, 0.01)
            && Markup.ShotIndex(shot) is { } i)
        {
            // The shots are copied into a list so the one at index i can be swapped for a copy
            // with the old rect, and then the whole Markup is replaced.
            var shots = Markup.Shots.ToList();
            shots[i] = shots[i] with
            {
                Rect = cropStartRect,
            };
            Markup = Markup with
            {
                Shots = shots,
            };
        }
        else if (drag == DragKind.MoveShot
            && !shotTravelled
            && movingShot is { } moving
            && Markup.FindShot(moving) is { } s)
        {
            // The offset returns the group to its start. A shot that began at (100,50) and now
            // sits at (103,52) is moved by (-3,-2).
            if (s.Rect.Origin != movingFrom.Origin)
                Markup = Markup.MoveGroup(moving, movingFrom.Origin - s.Rect.Origin, false);
            ShotPointerUp();
        }
        else return false;

        // The drag and press state are cleared before committing and opening the text, so no
        // further pointer event continues this gesture.
        drag = DragKind.None;
        clickTypesAt = null;
        Commit(before);

        AppLog.Write("canvas: a click by a shot's crop handle or border, a comment there");
        BeginText(at, TextSide.Above, null);
        JustDrawn = null;
        Changed?.Invoke();
        return true;
    }

    /// A double click while selecting: opens the comment under the pointer, or
    /// the comment of the arrow under it, or starts a new text there.
    private bool SelectDoubleClick(Pt p, Mods mods, double slack, int clicks)
    {
        // Only a plain double click (or more) in select mode counts. Any of Shift, Ctrl or Alt
        // leaves the click to other handling.
        if (!Selecting || clicks < 2 || (mods & (Mods.Shift | Mods.Ctrl | Mods.Alt)) != 0)
            return false;
        // Any open comment is finished and the selection and shot state are dropped before a
        // comment is opened, so the earlier edit is kept first.
        FinishText();
        Selected.Clear();
        ForgetShot();
        drag = DragKind.None;
        // A comment under the pointer wins over an arrow. An arrow with no comment, or empty
        // space, begins a new text at the point.
        if (Hit(p, slack) is { Kind: ItemKind.Text } comment)
            EditComment(comment.Id, p);
        else if (Hit(p, slack) is { Kind: ItemKind.Arrow } a
            && CommentOf(a.Id) is { } sticky)
            EditComment(sticky.Id);
        else BeginText(p, TextSide.Above, null);
        Changed?.Invoke();
        return true;
    }

    /// Arms a tool, for tests.
    internal void ArmForTest(CanvasTool t)
    {
        FinishText();
        SetArmed(t);
        Changed?.Invoke();
    }

    /// Whether a point is inside the editing comment or its controls — the test's
    /// way of checking a click landed in the right place, while the comment is
    /// open. A little wider than the paper, since the controls stand out past it.
    internal bool TypingNearForTest(Pt p)
    {
        // False when nothing is being edited or the edited item no longer exists. The controls box
        // is grown by ControlStay on every side, so a 100×30 box becomes 180×110. Only a Text item
        // can answer true.
        if (Editing is not { } id || Find(id) is not { } item)
            return false;
        if (ControlsBox(id) is not { } box
            || !box.Inset(-ControlStay, -ControlStay).Contains(p))
            return false;
        return item.Kind == ItemKind.Text;
    }

    public Markup Markup { get; private set; }

    public Dictionary<Guid, ShotImage> Images { get; }

    public HashSet<Guid> Selected { get; } = new();

    public int Color { get; set; } = 0;

    /// <summary>
    /// Picking a tool, or null, also leaves select mode and drops ToolStays.
    /// </summary>
    public ItemKind? Tool
    {
        get => tool;
        set
        {
            tool = value;
            Selecting = false;
            ToolStays = false;
        }
    }

    public Guid? Editing { get; private set; }

    public Guid? JustDrawn { get; private set; }

    public Rct Visible { get; set; }

    public int HighlightColor { get; set; } = Prefs.HighlightColor;

    /// <summary>
    /// Size starts from the saved preference only when styles are remembered, and otherwise at 2.
    /// NewScale clamps it before using it as an index.
    /// </summary>
    public int Size { get; set; } = Prefs.RememberStyle ? Prefs.Size : 2;

    public string Font { get; set; } = Prefs.RememberStyle ? Prefs.Font : "Menlo-Bold";
    public string EditText { get; private set; } = "";
    /// <summary>
    /// Undo snapshots: the last entry of `past` is the most recent state before the current one.
    /// `future` holds states undone since the last commit.
    /// </summary>
    private readonly List<Markup> past = new(), future = new();
    private readonly Dictionary<Guid, IPixelSampler> samplers = new();

    public double ClickSlop { get; set; } = 3;

    public double ViewZoom { get; set; } = 1;
    private CropStop.Armed joltArmed = new CropStop.Armed();
    public double ChromeUnit { get; set; } = 1;
    private DateTime trashedAt = DateTime.MinValue;

    public Rct FreeArea { get; set; } = Rct.Null;

    public IReadOnlyList<ShotAlign.Line> AlignLines { get; private set; } = Array.Empty<ShotAlign.Line>();
    private double pressSlack = 4;

    private readonly List<Guid> alsoPicked = new();
    public double DoubleClickTime { get; set; } = 0.5;

    /// <summary>
    /// `before` starts as the initial markup, so the first Commit compares against it. Visible
    /// starts as the union of all shot rects, grown by 400 horizontally and 300 vertically (a
    /// negative inset grows a rect).
    /// </summary>
    public CanvasController(Markup markup, Dictionary<Guid, ShotImage> images)
    {
        Markup = markup;
        before = markup;
        Images = images;
        foreach (var (id, shot) in images)
            samplers[id] = SamplerFor(shot.Image);
        Visible = Rct.UnionAll(markup.Shots.Select(s => s.Rect)).Inset(-400, -300);
    }

    /// <summary>
    /// The image is resized so its longer edge is at most 1280 through FitSize, into straight,
    /// unpremultiplied RGBA, so each pixel's four bytes can be read as plain colour. The resized
    /// bitmap is disposed when the method returns.
    /// </summary>
    private static IPixelSampler SamplerFor(SkiaSharp.SKBitmap image)
    {
        var (w, h) = PixelSampler.FitSize(image.Width, image.Height, maxLongEdge: 1280);
        using var bitmap = image.Resize(
            new SkiaSharp.SKImageInfo(w, h,
                SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Unpremul),
            new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear));
        return new PixelSampler(w, h, bitmap.Bytes!);
    }

    /// The shots in draw order, with their pixels where they are known.
    public Core.CanvasGeometry Geometry() => new(
        Markup.DrawOrder.Select(s => new Core.CanvasGeometry.Layer(s.Rect,
            new Rct(s.Origin, s.ImageSize),
            samplers.TryGetValue(s.Id, out var p) ? p : null)).ToList());

    /// The scale a mark is drawn at.
    public double Scale(Item item) => Markup.ScaleOf(item);

    /// The scale a new mark starts at, from [Size].
    public double NewScale => Markup.Unit * Markup.SizeFactors[Math.Clamp(Size, 0, Markup.SizeFactors.Length - 1)];
    public bool CanUndo => past.Count > 0;
    public bool CanRedo => future.Count > 0;

    /// How many undo steps there are, for tests.
    internal int UndoStepsForTest => past.Count;

    /// <summary>
    /// No undo step is recorded when the old and new markup are the same object or hold equal
    /// contents. Otherwise the old one is pushed and the redo stack is cleared, so a fresh edit
    /// drops any undone states. Changed is raised only when a step was recorded.
    /// </summary>
    private void Commit(Markup was)
    {
        GuardShared(was);
        if (was == Markup || Same(was, Markup))
            return;
        past.Add(was);
        future.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// SequenceEqual compares shots and items element by element with their own Equals, so a
    /// rebuilt list with equal entries counts as no change.
    /// </summary>
    private static bool Same(Markup a, Markup b) =>
        a.Unit == b.Unit
        && a.Shots.SequenceEqual(b.Shots)
        && a.Items.SequenceEqual(b.Items);

    public static int Undos { get; private set; }

    /// <summary>
    /// Undos counts every call, including calls with nothing to undo. The open comment is finished
    /// first, so its text is part of the state being left. Selected ids that no longer exist after
    /// the swap are dropped.
    /// </summary>
    public void Undo()
    {
        Undos++;
        FinishText();
        if (past.Count == 0)
            return;
        future.Add(Markup);
        Markup = past[^1];
        past.RemoveAt(past.Count - 1);
        Selected.RemoveWhere(id => Find(id) == null);
        ForgetShot();
        Changed?.Invoke();
    }

    public void Redo()
    {
        FinishText();
        if (future.Count == 0)
            return;
        past.Add(Markup);
        Markup = future[^1];
        future.RemoveAt(future.Count - 1);
        Changed?.Invoke();
    }

    public Item? Find(Guid id) => Markup.Items.FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// Swaps in the item with the same Id where it stands, so draw order and hit order stay the
    /// same.
    /// </summary>
    private void Replace(Item item) =>
        Markup = Markup with
        {
            Items = Markup.Items.Select(i => i.Id == item.Id ? item : i).ToList(),
        };

    /// <summary>
    /// New items go last, and Hit walks from the end, so the newest mark is the topmost.
    /// </summary>
    private void Add(Item item) =>
        Markup = Markup with { Items = [.. Markup.Items, item] };

    private void Remove(IEnumerable<Guid> ids) =>
        Markup = Markup with { Items = Markup.Items.Where(i => !ids.Contains(i.Id)).ToList() };

    /// <summary>
    /// The first Text item whose ArrowId names the arrow, or null when the arrow has no comment.
    /// </summary>
    public Item? CommentOf(Guid arrowId) =>
        Markup.Items.FirstOrDefault(i => i.Kind == ItemKind.Text && i.ArrowId == arrowId);

    public event Action? Changed;

    /// A comment was finished with these words.
    public event Action<Guid, string>? TextFinished;

    /// <summary>
    /// The comment being edited is laid out with the live EditText instead of its stored string, so
    /// its layout follows the typing.
    /// </summary>
    public Dictionary<Guid, CommentLayout> Layouts()
    {
        var layouts = new Dictionary<Guid, CommentLayout>();
        foreach (var c in Markup.Items.Where(i => i.Kind == ItemKind.Text))
        {
            var subject = c.Id == Editing ? c with { String = EditText } : c;
            layouts[c.Id] = CommentLayouts.Of(subject, Scale(c));
        }
        return layouts;
    }

    /// <summary>
    /// The scene shows either every mark or only Shown, and hides the edited comment unless told
    /// not to. Outline and plate colours are still worked out for every item in Markup. Arrows and
    /// boxes get outlines and comments get plates, each added only when the geometry or contrast
    /// helper returns a colour.
    /// </summary>
    public Scene Scene(bool hideEditing = true, bool everyMark = false)
    {
        var scene = new Scene(everyMark ? Markup : Shown, Images) { Hidden = hideEditing ? Editing : null };
        var geom = Geometry();
        foreach (var item in Markup.Items)
        {
            var color = ToRgb(Style.Palette[item.Color]);
            switch (item.Kind)
            {
                case ItemKind.Arrow:
                    if (geom.Outline(color, item.Tail, item.Head) is { } ar)
                        scene.Outlines[item.Id] = FromRgb(ar);
                    break;
                case ItemKind.Box:
                {
                    var r = item.Rect.Standardized;
                    var corners = new[]
                    {
                        new Pt(r.MinX, r.MinY), new Pt(r.MaxX, r.MinY),
                        new Pt(r.MaxX, r.MaxY), new Pt(r.MinX, r.MaxY)
                    };
                    var samples = new List<Rgb>();
                    for (var i = 0; i < 4; i++)
                        samples.AddRange(geom.BackgroundSamples(corners[i], corners[(i + 1) % 4]));
                    if (Contrast.Outline(color, samples) is { } b)
                        scene.Outlines[item.Id] = FromRgb(b);
                    break;
                }
                case ItemKind.Text:
                    var cl = CommentLayouts.Of(item, Scale(item));
                    if (geom.Plate(color, cl.Words) is { } p)
                        scene.Plates[item.Id] = FromRgb(p);
                    break;
            }
        }
        return scene;
    }

    /// <summary>
    /// Scales 0–255 channels into 0–1, so 255 becomes 1.0 and 51 becomes 0.2.
    /// </summary>
    public static Rgb ToRgb(SkiaSharp.SKColor c) => new(c.Red / 255.0, c.Green / 255.0, c.Blue / 255.0);
    public static SkiaSharp.SKColor FromRgb(Rgb c) => Style.Rgb(c.R, c.G, c.B);

    public List<Rct> AnnotationBounds()
    {
        // The edited comment is kept in the scene here so its bounds are counted. Comments with no
        // text, judged by EditText for the one being edited, add no bounds.
        var scene = Scene(hideEditing: false);
        var layouts = Layouts();
        return Markup.Items
            .Where(i => i.Kind != ItemKind.Text || !string.IsNullOrEmpty(i.Id == Editing ? EditText : i.String))
            .Select(i => Renderer.DrawnBounds(i, Scale(i),
                scene.Outlines.ContainsKey(i.Id), layouts.GetValueOrDefault(i.Id)))
            .ToList();
    }

    /// The topmost annotation under a point, in canvas points. [slack] is how
    /// near the pointer may miss a visible part.
    public Item? Hit(Pt p, double slack = 4)
    {
        var layouts = Layouts();
        // Items are walked from last to first, so the topmost touchable mark wins when several
        // overlap.
        foreach (var i in Markup.Items.AsEnumerable().Reverse())
        {
            if (!Touchable(i))
                continue;
            var scale = Scale(i);
            switch (i.Kind)
            {
                case ItemKind.Text:
                    if (!layouts.TryGetValue(i.Id, out var l))
                        continue;
                    var words = l.Words.Inset(-slack, -slack);
                    if (!words.Contains(p)) continue;
                    return i;
                case ItemKind.Arrow:
                    using (var path = Renderer.ArrowPath(i, scale))
                    {
                        // A hit is a point inside the drawn arrow or within half the shaft plus
                        // slack of the straight tail-to-head line.
                        if (path.Contains((float)p.X, (float)p.Y) || DistanceToArrow(i, p) <= Style.Arrow(scale).Shaft / 2 + slack)
                            return i;
                        break;
                    }
                case ItemKind.Box:
                    // A filled box is hit anywhere in its rect grown by its border width plus
                    // slack. An empty box is hit only on a ring: inside the grown rect but not
                    // inside the rect shrunk by the same amount. With a 0–100 box, width 2 and
                    // slack 4, x from -6 to 106 counts, except for 6 to 94.
                    if (i.IsFilled)
                    {
                        var painted = i.Rect.Standardized.Inset(-slack - Style.BoxWidth(scale), -slack - Style.BoxWidth(scale));
                        if (!painted.Contains(p))
                            break;
                        return i;
                    }
                    var bounds = i.Rect.Standardized;
                    if (!bounds.Inset(-slack - Style.BoxWidth(scale), -slack - Style.BoxWidth(scale)).Contains(p))
                        break;
                    if (!bounds.Inset(slack + Style.BoxWidth(scale), slack + Style.BoxWidth(scale)).Contains(p))
                        return i;
                    break;
                case ItemKind.Pencil:
                    // The ink, grown by how far the pointer may miss it — the band itself, not its
                    // box, so the empty corner of the box holds no mark.
                    using (var ink = Renderer.PencilShape(i, scale, Math.Max(Style.PencilWidth(scale), 12 * scale) + 2 * slack))
                        if (ink.Contains((float)p.X, (float)p.Y))
                            return i;
                        break;
                case ItemKind.Highlight:
                    // The band itself grows by how far the pointer may miss it, not by
                    // the box around it: otherwise the empty corner of the box would
                    // still hold the mark, where nothing has been pointed.
                    using (var band = Renderer.HighlightBand(i, scale))
                    {
                        if (band.Contains((float)p.X, (float)p.Y))
                            return i;
                        // When the point misses the band, the highlight's line is stroked at the
                        // highlight width plus twice the slack and tested as a filled shape. Butt
                        // caps keep that widened shape from reaching past the line's ends.
                        using (var line = Renderer.HighlightLine(i))
                        using (var paint = new SkiaSharp.SKPaint
                        {
                            IsStroke = true,
                            StrokeWidth = (float)(Style.HighlightWidth(scale) + 2 * slack),
                            StrokeCap = SkiaSharp.SKStrokeCap.Butt
                        })
                        using (var widened = new SkiaSharp.SKPath())
                        {
                            paint.GetFillPath(line, widened);
                            if (widened.Contains((float)p.X, (float)p.Y))
                                return i;
                        }
                        break;
                    }
                case ItemKind.Redaction:
                    // A redaction is hit anywhere in its rect grown by the slack alone, with no
                    // border width added.
                    if (!i.Rect.Standardized.Inset(-slack, -slack).Contains(p))
                        break;
                    return i;
                case ItemKind.Spotlight:
                case ItemKind.Magnifier:
                    if (!HitsLight(i, p, slack))
                        break;
                    return i;
            }
        }
        return null;
    }

    /// The distance from a point to the straight line from an arrow's tail to its head.
    private static double DistanceToArrow(Item a, Pt p)
    {
        var dir = a.Head - a.Tail;
        var len2 = dir.X * dir.X + dir.Y * dir.Y;
        var t = len2 == 0 ? 0 : Math.Clamp(((p.X - a.Tail.X) * dir.X + (p.Y - a.Tail.Y) * dir.Y) / len2, 0, 1);
        return p.Distance(a.Tail + dir * t);
    }

    /// Finds where to start dragging — an endpoint or a box's corner of the
    /// selected annotation, if the press is on the handle.
    private (DragKind Kind, int Edges)? HandleAt(Pt p, double slack)
    {
        // Handles exist only when exactly one item is selected and still exists.
        if (Selected.Count != 1
            || Find(Selected.First()) is not { } item)
            return null;
        if (item.Kind == ItemKind.Arrow)
        {
            (DragKind, int)? best = null;
            double bestDist = double.MaxValue;
            foreach (var (kind, pt, reach) in new[]
            {
                (DragKind.ArrowHead, item.Head, slack),
                (DragKind.ArrowTail, item.Tail, slack),
                (DragKind.ArrowBend, CurveMiddle(item), slack * 0.8)
            })
                if (p.Distance(pt) <= reach && p.Distance(pt) < bestDist)
                {
                    best = (kind, 0);
                    bestDist = p.Distance(pt);
                }
            if (best != null)
                return best;
        }
        if (item.Kind is ItemKind.Box or ItemKind.Redaction or ItemKind.Spotlight or ItemKind.Magnifier)
        {
            var r = item.Rect.Standardized;
            var corners = new[]
            {
                new Pt(r.MinX, r.MinY), new Pt(r.MaxX, r.MinY),
                new Pt(r.MaxX, r.MaxY), new Pt(r.MinX, r.MaxY)
            };
            // Corner indexes are 0 at (MinX,MinY), 1 at (MaxX,MinY), 2 at (MaxX,MaxY) and 3 at
            // (MinX,MaxY). The first corner within slack is the one chosen.
            for (var i = 0; i < 4; i++)
                if (p.Distance(corners[i]) <= slack)
                    return (DragKind.BoxCorner, i);
        }
        return null;
    }

    /// <summary>
    /// Shots are tried topmost first. A press inside a grown rect but not near any of its edges
    /// moves on to the shots below instead of stopping.
    /// </summary>
    private (Guid Id, int Edges)? CropEdgeAt(Pt p, double slack)
    {
        foreach (var shot in Markup.DrawOrder.Reverse())
        {
            var r = shot.Rect;
            var grown = r.Inset(-slack, -slack);
            if (!grown.Contains(p))
                continue;
            // Edge bits: 1 for MinX, 2 for MinY, 4 for MaxX and 8 for MaxY. A press near both MinX
            // and MaxY gives 9, meaning that corner.
            var edges = 0;
            if (Math.Abs(p.X - r.MinX) <= slack) edges |= 1;
            if (Math.Abs(p.Y - r.MinY) <= slack) edges |= 2;
            if (Math.Abs(p.X - r.MaxX) <= slack) edges |= 4;
            if (Math.Abs(p.Y - r.MaxY) <= slack) edges |= 8;
            if (edges != 0)
                return (shot.Id, edges);
        }
        return null;
    }

}
