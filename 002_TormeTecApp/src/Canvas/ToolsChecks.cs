using System.IO;
using System.Windows;
using System.Windows.Input;
using TormeTec.App.Capture;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>
/// Checks for the canvas's toolbar and its tools: a tool's button arms the tool, armed twice it stays on,
/// Text writes a comment where it is clicked, Select picks and moves marks and shots, and what the tools
/// draw is checked in the exported picture.
/// </summary>
internal static class ToolsChecks
{
    const CanvasController.Mods None = CanvasController.Mods.None;

    /// <summary>
    /// A no-op until Run sets it, so a check made earlier does nothing.
    /// </summary>
    static Action<string, Func<bool>> check = (_, _) => { };
    static string folder = ".";

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        ToolsChecks.check = check;
        ToolsChecks.folder = folder;
        using var screen = Screen(0);
        using var other = Screen(1);
        Toolbar(screen);
        Lock(screen);
        Text(screen);
        Select(screen, other);
        Glass(screen);
        Highlighter(screen);
        Pencil(screen);
    }

    /// <summary>
    /// Every name gets the "tools: " prefix.
    /// </summary>
    static void Check(string name, Func<bool> test) => check($"tools: {name}", test);

    /// <summary>A screen with plenty of detail for marks to land on, in its own colours.</summary>
    static FrozenScreen Screen(int seed)
    {
        var bitmap = new SKBitmap(new SKImageInfo(2400, 1500, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(seed == 0 ? new SKColor(0xF4, 0xF5, 0xF7) : new SKColor(0xE8, 0xF0, 0xFA));
            using var ink = new SKPaint { Color = new SKColor(0x30, 0x30, 0x38) };
            // Bars standing in for lines of text
            for (var y = 200; y < 1300; y += 44)
                canvas.DrawRect(620, y, 900 + (y * 7 % 500), 16, ink);
            // Seeded, so the noise is the same on every run and differs between the two screens.
            var random = new Random(11 + seed);
            for (var i = 0; i < 300; i++)                                     // a patch of noisy colour
            {
                using var dot = new SKPaint { Color = new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)) };
                canvas.DrawRect(1700 + random.Next(500), 300 + random.Next(500), 40, 40, dot);
            }
        }
        return new FrozenScreen(new Native.Win32.RECT { Left = 0, Top = 0, Right = 2400, Bottom = 1500 }, 2, bitmap, "fake");
    }

    /// <summary>A canvas over one region of the screen, in a 1400×900 view at zoom 1.</summary>
    static CanvasController Canvas(FrozenScreen screen)
    {
        // An 1080×800 region, from 560,200 to 1640,1000 of the screen.
        var (markup, images) = CaptureSession.Document(screen, new SKRectI(560, 200, 1640, 1000));
        // At zoom 1 the points here are the artwork's.
        return new CanvasController(markup, images) { Visible = new Core.Rct(0, 0, 1400, 900),
            ViewArea = new Core.Rct(0, 0, 1400, 900), ViewZoom = 1 };
    }

    static void Click(CanvasController c, Core.Pt p, CanvasController.Mods mods = None)
    {
        c.PointerDown(p, mods);
        c.PointerUp(p, mods);
    }

    /// <summary>A drag: the press, the moves along the way, the let-go.</summary>
    static void Drag(CanvasController c, Core.Pt from, Core.Pt to, CanvasController.Mods mods = None, int steps = 4)
    {
        c.PointerDown(from, mods);
        // Each move goes a further 1/steps of the way, so the last move lands exactly on the
        // let-go point. With 4 steps: 25%, 50%, 75%, 100%.
        for (var i = 1; i <= steps; i++) c.PointerMove(from + (to - from) * ((double)i / steps), mods);
        c.PointerUp(to, mods);
    }

    static int Count(CanvasController c, Core.ItemKind kind) => c.Markup.Items.Count(i => i.Kind == kind);

    /// <summary>The bar holds every tool's button, in the Mac's order, with a lock mark at the corner of a tool kept on.</summary>
    static void Toolbar(FrozenScreen screen)
    {
        var c = Canvas(screen);
        // The window is closed in the finally below, even when a step throws.
        var w = new CanvasWindow(c, c.Markup.Shots[0].Rect, 2);
        try
        {
            w.LayoutForTest(1400, 800);
            var bar = w.ToolbarForTest;
            var tools = w.ToolButtonsForTest;
            string[] order = ["Select", "Arrow", "Pencil", "Text", "Box", "Redaction", "Spotlight", "Magnifier", "Highlighter"];
            // Read across the bar.
            var xs = order.Select(name => !tools.TryGetValue(name, out var b) || !b.IsDescendantOf(bar)
                ? double.NaN : b.TransformToAncestor(bar).Transform(new(0, 0)).X).ToList();
            Check($"the bar's tools in the Mac's order, Select left of Arrow, Text after it ({string.Join(", ", xs.Select(x => x.ToString("0")))})", () =>
                xs.All(x => !double.IsNaN(x)) &&
                xs.Zip(xs.Skip(1)).All(p => p.First < p.Second));
            Check("with nothing armed the Arrow is on", () => c.Armed == CanvasTool.Arrow && !c.Selecting && !c.Tool.HasValue);
            Press(tools["Select"]);
            // Taken now, because the next press changes what is armed.
            var picked = c.Armed == CanvasTool.Select && c.Selecting && !c.Tool.HasValue;
            Press(tools["Select"]);
            Check("Select's button arms Select; clicked again it goes back to the arrow",
                () => picked && c.Armed == CanvasTool.Arrow);
            Press(tools["Text"]);
            Check("Text's button arms Text", () => c.Armed == CanvasTool.Text && c.Tool == Core.ItemKind.Text);
            Press(tools["Box"]);
            Check("another tool's button takes over", () => c.Armed == CanvasTool.Box && c.Tool == Core.ItemKind.Box);

            // Kept on, a tool shows a lock at its button's corner; arming the Arrow takes it away.
            c.ArmToStay(CanvasTool.Box);
            // The window must refresh before lock visibility is read; otherwise it still shows the
            // state from before ArmToStay.
            w.RefreshForTest();
            // Read before the Arrow is armed, which takes the lock away.
            var locked = w.LockShownForTest(CanvasTool.Box) == Visibility.Visible && w.LockShownForTest(CanvasTool.Text) == Visibility.Collapsed;
            Render(bar, "tools-toolbar-locked.png");
            c.Arm(CanvasTool.Arrow);
            w.RefreshForTest();
            Check("a tool kept on shows a lock at its corner, and only it; it goes with the tool",
                () => locked && w.LockShownForTest(CanvasTool.Box) == Visibility.Collapsed);
            Press(tools["Select"]);
            Render(bar, "tools-toolbar-select.png");
            // Disarmed so the key checks below start from the Arrow.
            c.Disarm();

            // The keys take their default letters: V arms Select, T arms Text, A arms the Arrow.
            w.ToolKeyForTest(Key.V);
            var afterV = c.Armed;
            w.ToolKeyForTest(Key.T);
            var afterT = c.Armed;
            w.ToolKeyForTest(Key.A);
            Check($"V arms Select, T Text, A the arrow ({afterV}, {afterT}, {c.Armed})",
                () => afterV == CanvasTool.Select && afterT == CanvasTool.Text && c.Armed == CanvasTool.Arrow);

            // A tool's key twice keeps it on, and Escape's first press is the same as the arrow's.
            w.ToolKeyForTest(Key.B);
            w.ToolKeyForTest(Key.B);
            Check("B twice keeps Box on", () => c.Armed == CanvasTool.Box && c.ToolStays);
            // Order matters inside the test: the first Disarm must report that it put something
            // down, and the second must find nothing left and return false.
            Check("Escape's first press disarms, back to the arrow",
                () => c.Disarm() && c.Armed == CanvasTool.Arrow && !c.ToolStays && !c.Disarm());
        }
        finally { w.Close(); }
    }

    /// <summary>A click, the button's own way: the click event, which is what the mouse raises.</summary>
    static void Press(System.Windows.Controls.Button b) => b.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

    /// <summary>A tool armed once goes back to the arrow after one mark; kept on, it stays for mark after mark.</summary>
    static void Lock(FrozenScreen screen)
    {
        var c = Canvas(screen);
        c.Arm(CanvasTool.Box);
        Drag(c, new Core.Pt(300, 120), new Core.Pt(380, 180));
        Check("a tool armed once goes back to the arrow after one mark",
            () => Count(c, Core.ItemKind.Box) == 1 && c.Armed == CanvasTool.Arrow);

        c.ArmToStay(CanvasTool.Box);
        Drag(c, new Core.Pt(400, 120), new Core.Pt(480, 180));
        Drag(c, new Core.Pt(500, 120), new Core.Pt(580, 180));
        Check("a double-clicked tool stays on for shape after shape",
            () => Count(c, Core.ItemKind.Box) == 3 && c.Armed == CanvasTool.Box && c.ToolStays);

        c.Arm(CanvasTool.Redaction);
        Check("picking another tool ends the lock", () => c.Armed == CanvasTool.Redaction && !c.ToolStays);
        // The second argument is when the key was pressed. Two presses 0.2 apart count as a double
        // press and keep the tool on; at 200 and 201 below, one apart, they count as two single
        // presses.
        c.ArmByKey(CanvasTool.Spotlight, 100);
        c.ArmByKey(CanvasTool.Spotlight, 100.2);                // the key pressed twice, fast
        Drag(c, new Core.Pt(300, 300), new Core.Pt(360, 350));
        Drag(c, new Core.Pt(400, 300), new Core.Pt(460, 350));
        Check("S twice keeps Spotlight on: two spotlights",
            () => Count(c, Core.ItemKind.Spotlight) == 2 && c.Armed == CanvasTool.Spotlight && c.ToolStays);
        c.ArmByKey(CanvasTool.Select, 200);
        c.ArmByKey(CanvasTool.Select, 201);                      // the key again, a second later
        Check("V again later keeps Select, never back to the arrow",
            () => c.Armed == CanvasTool.Select && !c.ToolStays);
        c.ArmToStay(CanvasTool.Arrow);
        Check("the arrow has nothing to keep on", () => c.Armed == CanvasTool.Arrow && !c.ToolStays);

        // Setting the tool directly lets the lock go.
        c.ArmToStay(CanvasTool.Magnifier);
        c.Tool = null;
        Check("setting a tool from code lets the lock go", () => !c.ToolStays && c.Armed == CanvasTool.Arrow);
    }

    static void Text(FrozenScreen screen)
    {
        var c = Canvas(screen);

        // With the Arrow, a Ctrl-drag draws a box.
        Drag(c, new Core.Pt(300, 120), new Core.Pt(420, 220), CanvasController.Mods.Ctrl);
        c.FinishText();
        // The box is left picked, so fill, style and colour act on it at once.
        var box = c.Markup.Items.Last();
        Check("a box just drawn is picked (Fill, style and colour act on it at once, as on the Mac)",
            () => c.Selected.SetEquals([box.Id]));
        c.ClearSelection();
        c.Arm(CanvasTool.Text);
        Click(c, new Core.Pt(300, 170));                        // on the box just drawn
        // Editing is taken before typing; it names the comment the click started, and it is null
        // if no comment was started.
        var written = c.Editing;
        c.Type("Text tool");
        c.FinishText();
        // A null id leaves note null, so the check fails instead of throwing.
        var note = written is { } id ? c.Find(id) : null;
        Check($"with Text a click writes a comment right there, even on a mark ({note?.Anchor})",
            () => note != null && note.Kind == Core.ItemKind.Text && note.String == "Text tool"
                && note.Anchor == new Core.Pt(300, 170) && !c.Selected.Contains(box.Id));
        Check("and Text goes back to the arrow", () => c.Armed == CanvasTool.Arrow);

        // Kept on (double-clicked) the tool writes comment after comment.
        c.ArmToStay(CanvasTool.Text);
        Click(c, new Core.Pt(500, 300));
        c.Type("one");
        // A click elsewhere while writing "one" is expected to end it and start "two", so exactly
        // two comments result.
        Click(c, new Core.Pt(500, 400));
        c.Type("two");
        c.FinishText();
        Check("Text kept on writes comment after comment",
            () => c.Markup.Items.Count(i => i is { Kind: Core.ItemKind.Text, String: "one" or "two" }) == 2
                && c.Armed == CanvasTool.Text);

        // The pointer says what clicking will do: where a comment would be written, it is a text cursor.
        Check("the pointer is a text cursor with Text, an arrow with Select",
            () => { var over = c.Affordance(new Core.Pt(700, 450), 4); c.Arm(CanvasTool.Select);
                    // The check arms Select as a side effect, so the text-cursor reading has to
                    // come first.
                    return over == "text" && c.Affordance(new Core.Pt(700, 450), 4) == "select"; });
    }

    static void Select(FrozenScreen screen, FrozenScreen other)
    {
        var c = Canvas(screen);
        // With the Arrow a plain drag draws an arrow; the Ctrl-drag after it draws a box.
        Drag(c, new Core.Pt(320, 140), new Core.Pt(420, 220));
        c.FinishText();
        Drag(c, new Core.Pt(500, 300), new Core.Pt(600, 380), CanvasController.Mods.Ctrl);

        // A second screenshot, with a box drawn over it, to be picked and moved as well.
        var added = c.AddShot(new ShotImage(other.Image, 2), new Core.Rct(100, 100, 500, 300), new Core.Sz(1280, 690));
        var second = c.Markup.FindShot(added);
        // The box is placed from the second shot's rect as found after AddShot, 60 in from its
        // top-left corner, so it lies over that shot.
        Drag(c, new Core.Pt(second.Rect.MinX + 60, second.Rect.MinY + 60),
            new Core.Pt(second.Rect.MinX + 160, second.Rect.MinY + 120), CanvasController.Mods.Ctrl);
        // Ids are taken once every mark and shot exists, so the marquee checks compare against all
        // of them.
        var everything = c.Markup.Items.Select(i => i.Id).ToHashSet();
        var shots = c.Markup.Shots.Select(s => s.Id).ToHashSet();

        // Select's drag from empty canvas is a marquee: it picks every mark it touches as it moves,
        // and Select stays on.
        c.Arm(CanvasTool.Select);
        // Both corners lie far outside anything on the canvas, so the marquee between them covers
        // every mark and shot.
        var hold = new Core.Pt(-2000, -2000);
        var end = new Core.Pt(6000, 6000);
        c.PointerDown(hold, None);
        c.PointerMove(hold + (end - hold) * 0.5, None);
        // Read mid-drag: halfway from -2000 to 6000 is 2000,2000, already round every mark. The
        // marquee must exist now and be gone after the let-go.
        var live = c.MarqueeRect is not null && c.Selected.SetEquals(everything);
        c.PointerMove(end, None);
        c.PointerUp(end, None);
        Check("Select's marquee picks every mark it crosses, as it is dragged, and Select stays on",
            () => live && c.Selected.SetEquals(everything) && c.Armed == CanvasTool.Select && c.MarqueeRect is null);
        Check($"a marquee round the whole canvas picks every shot too ({c.PickedShots.Count} of {shots.Count})",
            () => c.PickedShots.ToHashSet().SetEquals(shots));

        // Picking the screenshots and dragging one moves them and the marks over them together.
        var was = c.Markup;
        // 40 in from the first shot's bottom-left corner, on a picked shot.
        var grab = new Core.Pt(c.Markup.Shots[0].Rect.MinX + 40, c.Markup.Shots[0].Rect.MaxY - 40);
        var by = new Core.Pt(40, 30);
        Check($"over what is picked the pointer is a grab hand ({c.Affordance(grab, 4)})", () => c.Affordance(grab, 4) == "grab");
        Drag(c, grab, grab + by, steps: 8);
        var allMoved = c.Markup.Shots.All(s => s.Rect == was.FindShot(s.Id).Rect.Offset(by.X, by.Y))
            && c.Markup.Items.Where(i => i.Kind != Core.ItemKind.Text).All(i => i.Rect == was.Items.First(x => x.Id == i.Id).Rect.Offset(by.X, by.Y)
                && i.Tail == was.Items.First(x => x.Id == i.Id).Tail + by);
        Check("with Select a drag on what is picked moves the shots and their marks together",
            () => allMoved && c.Armed == CanvasTool.Select);
        c.Undo();
        Check("one Undo puts it all back", () => c.Markup.Shots.SequenceEqual(was.Shots) && c.Markup.Items.SequenceEqual(was.Items));

        // Clicking a shot picks the shot (not a mark) and the arrow keys nudge it.
        c.ClearSelection();
        var first = c.Markup.Shots[0].Rect;
        // A marquee over the two screenshots, below every mark, picks both.
        var start = new Core.Pt(Math.Min(first.MinX, second.Rect.MinX) - 40, Math.Min(first.MidY, second.Rect.MidY));
        var stop = new Core.Pt(Math.Max(first.MidX, second.Rect.MidX), Math.Max(first.MidY, second.Rect.MidY) + 1);
        Drag(c, start, stop, steps: 8);
        Check($"a marquee that only touches two screenshots picks both ({c.PickedShots.Count})",
            () => c.PickedShots.ToHashSet().SetEquals(shots));
        c.ClearSelection();
        // 20 in from the bottom-right corner of the first shot.
        Click(c, new Core.Pt(first.MaxX - 20, first.MaxY - 20));                // over the first screenshot only
        Check("with Select a click on a shot picks the shot",
            () => c.PickedShots.Count == 1 && c.PickedShots[0] == c.Markup.Shots[0].Id && c.Selected.Count == 0);
        c.Nudge(1, 0);
        Check("and the arrow keys nudge it", () => c.Markup.Shots[0].Rect == first.Offset(1, 0));
        // Undoes the nudge, so the marquee below starts from the shot's own place.
        c.Undo();

        // Delete removes what is picked (several marks at once, and shots).
        Drag(c, hold, end);                                                      // marks and both shots are under this marquee
        var before = c.Markup;
        c.DeleteSelection();
        Check($"Delete takes every mark and shot picked ({c.Markup.Items.Count} marks, {c.Markup.Shots.Count} shot left)",
            () => c.Markup.Items.Count == 0 && c.Markup.Shots.Count == 1 && c.PickedShots.Count == 0);
        c.Undo();
        Check("and Undo brings them all back",
            () => c.Markup.Shots.SequenceEqual(before.Shots) && c.Markup.Items.SequenceEqual(before.Items));

        // Escape puts the tool down, back to the arrow.
        c.Disarm();
        Check("Escape puts Select down; a plain drag draws an arrow again", () =>
        {
            var arrows = Count(c, Core.ItemKind.Arrow);
            Drag(c, new Core.Pt(700, 600), new Core.Pt(760, 660));
            c.FinishText();
            return Count(c, Core.ItemKind.Arrow) == arrows + 1;
        });

        // And the export, saved to look at.
        using var picture = c.Export();
        if (picture != null) Save(picture, "tools-select-export.png");
    }

    /// <summary>Spotlight and Magnifier, each drawn by a drag, and in the exported picture.</summary>
    static void Glass(FrozenScreen screen)
    {
        var c = Canvas(screen);
        c.Arm(CanvasTool.Spotlight);
        Drag(c, new Core.Pt(560, 140), new Core.Pt(780, 300));          // a spotlight
        c.Arm(CanvasTool.Magnifier);
        Drag(c, new Core.Pt(420, 380), new Core.Pt(480, 420));          // and a magnifier

        c.ClearSelection();
        using var picture = c.Export();
        Check($"an export with a glass spotlight and a magnifier ({picture?.Width}×{picture?.Height})",
            () => picture is { Width: > 0, Height: > 0 });
        if (picture != null) Save(picture, "tools-glass-export.png");
    }

    /// <summary>The pencil: presses, moves and a release on one line, in the bar's colour, thinned when let go; picked and recoloured, undone one step; and in the picture.</summary>
    static void Pencil(FrozenScreen screen)
    {
        var c = Canvas(screen);
        c.SetColor(3);
        var ink = c.Color;
        c.ArmByKey(CanvasTool.Pencil, 100);
        Check("pencil: P arms the pencil", () => c.Armed == CanvasTool.Pencil);
        Check("pencil: the colour well is the bar's, not the highlighter's", () => !c.Highlighting);
        var start = c.Markup.Items.Count;
        c.PointerDown(new Core.Pt(320, 300));
        // Forty moves plus the press give 41 points, running x 320 to 560 in steps of 6. The
        // alternating ±0.5 keeps the points from sitting on a smooth curve.
        for (var i = 1; i <= 40; i++)                           // a wiggly line, as a hand draws
            c.PointerMove(new Core.Pt(320 + i * 6, 300 + (Math.Sin(i / 4.0) * 30) + (i % 2 == 0 ? 0.5 : -0.5)));
        // The let-go is where the 40th move would be without its +0.5.
        c.PointerUp(new Core.Pt(560, 300 + (Math.Sin(10) * 30)));
        var line = c.Markup.Items[^1];
        Check($"pencil: a drag draws a pencil line in the bar's colour ({line.Kind}, colour {line.Color})",
            () => line.Kind == Core.ItemKind.Pencil && line.Color == ink && c.Markup.Items.Count == start + 1);
        Check($"pencil: the line is smoothed and thinned when let go ({line.Points?.Count ?? 0} points from 41)",
            () => line.Points is { Count: >= 4 and < 30 });
        Check("pencil: it stays in hand for the next line, nothing picked",
            () => c.Armed == CanvasTool.Pencil && c.Selected.Count == 0);
        Drag(c, new Core.Pt(320, 380), new Core.Pt(420, 410));
        Check("pencil: a second line while it is in hand",
            () => c.Markup.Items.Count == start + 2 && c.Markup.Items[^1].Kind == Core.ItemKind.Pencil);
        c.Undo();
        // Only the second line goes; the first is still found.
        Check("pencil: undo takes the last line away, one step", () => c.Markup.Items.Count == start + 1 && c.Find(line.Id) != null);
        Check("pencil: Esc puts it down", () => c.Disarm() && c.Armed == CanvasTool.Arrow);

        // A stored point of the line's own, so the hit test is on the stroke.
        var on = line.Points![line.Points.Count / 2];                   // a point where the line itself is
        Check("pencil: a press on the line picks it", () => c.Hit(on)?.Id == line.Id);
        c.Selected.Clear();
        c.Selected.Add(line.Id);
        c.SetColor(1);                                                  // orange: the mark, not the bar, changes
        Check("pencil: a colour picked recolours it", () => c.Find(line.Id)!.Color == 1);
        // A short line through 300,303; the sample at 300,302.5 falls inside it at size 2. Each
        // channel may be off by 2 for antialiasing.
        var lit = Pixel(c, [Core.Item.Pencil([new(280, 300), new(300, 303), new(320, 300)], color: 1, size: 2)], new Core.Pt(300, 302.5));
        var want = Style.Palette[1];
        Check($"pencil: the line is in the picture, in its colour ({lit})",
            () => Math.Abs(lit.Red - want.Red) <= 2 && Math.Abs(lit.Green - want.Green) <= 2 && Math.Abs(lit.Blue - want.Blue) <= 2);
        c.DeleteSelection();
        Check("pencil: Delete removes a picked line", () => c.Find(line.Id) == null);
        c.Undo();
        Check("pencil: and undo brings it back", () => c.Find(line.Id) != null);
    }

    /// <summary>One pixel of the artwork of an export with <paramref name="items"/> drawn over the canvas's own shot, in the same code as the export.</summary>
    static SKColor Pixel(CanvasController c, IReadOnlyList<Core.Item> items, Core.Pt at)
    {
        var shot = c.Markup.Shots[0];
        // A copy of the markup with only the first shot and the given items, so the canvas's own
        // marks don't reach the sampled pixel.
        var markup = c.Markup with { Shots = [shot], Items = items };
        using var bitmap = new SKBitmap(new SKImageInfo((int)(shot.Rect.Width * 2), (int)(shot.Rect.Height * 2), SKColorType.Bgra8888));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            // The scale of 2 matches the bitmap, which is twice the shot's size in points.
            canvas.Scale(2);                                            // the picture is in artwork points, as the export is
            canvas.Translate((float)-shot.Rect.X, (float)-shot.Rect.Y);
            Renderer.Draw(canvas, new Scene(markup, c.Images), sharpShots: true);
        }
        // Artwork point to bitmap pixel: subtract the shot's origin, double, truncate. A point
        // 20.3 right of the shot's left edge lands in pixel column 40. The point must lie inside
        // the shot, or GetPixel reads outside the bitmap.
        return bitmap.GetPixel((int)((at.X - shot.Rect.X) * 2), (int)((at.Y - shot.Rect.Y) * 2));
    }

    /// <summary>The highlighter: a drag of it is one pickable, undoable mark in the chosen colour; a press on the band picks it; its colour is the bar's second well; and in the picture it multiplies the screenshot, where a filled box covers it whole.</summary>
    static void Highlighter(FrozenScreen screen)
    {
        var c = Canvas(screen);
        var barColor = c.Color;
        c.ArmByKey(CanvasTool.Highlighter, 100);
        Check("H arms the highlighter, and the colour well is its then", () => c.Armed == CanvasTool.Highlighter && c.Highlighting);

        // While the highlighter is in hand, a colour goes to its own well, index 1, and the bar's
        // colour stays.
        c.SetColor(1);                                            // a second well of its own: orange
        Check("2 picks the highlighter's orange, and the bar's colour stays", () => c.HighlightColor == 1 && c.Color == barColor);
        c.SetColor(4);                                            // the highlighter has nothing for colours beyond its three
        Check("5 means nothing to the highlighter", () => c.HighlightColor == 1 && c.Color == barColor);

        // The press and 20 moves of 12 run x from 320 to 560, wavering by at most 4 in y.
        c.PointerDown(new Core.Pt(320, 150));                       // along a bar of type, a little wavy
        for (var i = 1; i <= 20; i++) c.PointerMove(new Core.Pt(320 + i * 12, 150 + (Math.Sin(i / 3.0) * 4)));
        c.PointerUp(new Core.Pt(560, 152));
        var mark = c.Markup.Items[^1];
        Check($"a drag with the highlighter draws a highlight ({mark.Kind}, {mark.Points?.Count ?? 0} points, colour {mark.Color})",
            () => mark.Kind == Core.ItemKind.Highlight && mark.Points is { Count: > 10 } && mark.Color == 1);
        Check("and it is picked, the tool going back to the arrow",
            () => c.Selected.SetEquals([mark.Id]) && c.Armed == CanvasTool.Arrow);
        Check("a picked highlight shows the highlighter's colours", () => c.Highlighting);
        c.SetColor(2);                                            // green: the mark, not the bar, changes
        Check("a colour picked recolours it", () => c.Find(mark.Id)!.Color == 2 && c.Color == barColor);
        c.Undo();
        Check("undo takes the colour back", () => c.Find(mark.Id)!.Color == 1);
        // 440 is midway along the band, and y 151 is within its waver.
        Check("a press on the band picks it", () => c.Hit(new Core.Pt(440, 151))?.Id == mark.Id);

        // At 200, a hundred after the first H, so this is a fresh arming and not a double press
        // that would keep the highlighter on.
        c.ArmByKey(CanvasTool.Highlighter, 200);                     // a second one, drawn with Shift
        c.PointerDown(new Core.Pt(330, 200));
        // Shift is held on the moves and the let-go only, not on the press.
        for (var i = 1; i <= 6; i++) c.PointerMove(new Core.Pt(330 + i * 30, 200 + i * 3), CanvasController.Mods.Shift);
        c.PointerUp(new Core.Pt(510, 218), CanvasController.Mods.Shift);
        var straight = c.Markup.Items[^1];
        Check("Shift makes a straight highlight",
            () => straight.Kind == Core.ItemKind.Highlight && straight.Points is [var a, var b] && Math.Abs(a.Y - b.Y) < 0.01);

        // In the picture: over the artwork where the screenshot is, so the multiply shows against something.
        var at = new Core.Pt(300, 300);
        // No items: the shot alone, for the multiply to be compared with.
        var there = Pixel(c, [], at);
        var wide = Core.Item.Highlight([new(290, 300), new(300, 300), new(310, 300)], color: 0, size: 2);
        // Passes over 291 to 309 twice, which would darken twice if each pass were multiplied
        // separately.
        var turned = wide with { Points = new Core.Pts([new(290, 300), new(310, 300), new(291, 300), new(309, 300)]) };  // back and forth over the same part
        var lit = Pixel(c, [wide], at);
        var again = Pixel(c, [turned], at);
        // Each channel may be 1 above the plain shot for rounding, but the pixel must change.
        Check($"a highlight in the picture is multiplied over the shot ({there} -> {lit})",
            () => lit.Red <= there.Red + 1 && lit.Green <= there.Green + 1 && lit.Blue <= there.Blue + 1 && lit != there);
        Check($"and where it crosses itself it is no darker ({lit} vs {again})", () => lit == again);
        // Covers x 280 to 340 and y 280 to 320.
        var fill = Core.Item.Shape(Core.ItemKind.Box, new Core.Rct(280, 280, 60, 40), color: 4, size: 2) with { Filled = true };
        var covered = Pixel(c, [fill], at);                         // 300,300 is inside it
        var ink = Style.Palette[4];
        Check($"a filled box covers the shot's pixels in the picture ({covered})",
            () => Math.Abs(covered.Red - ink.Red) <= 1 && Math.Abs(covered.Green - ink.Green) <= 1 && Math.Abs(covered.Blue - ink.Blue) <= 1);

        // The Box's Fill switch: it fills a picked box, and the next box drawn comes filled.
        var was = Prefs.BoxFill;
        Prefs.BoxFill = false;                         // boxes outline by default
        c.ClearSelection();
        c.Arm(CanvasTool.Box);
        Drag(c, new Core.Pt(720, 380), new Core.Pt(800, 450));
        var toFill = c.Markup.Items[^1];
        Check("a box just drawn with the Box tool is picked", () => c.Selected.SetEquals([toFill.Id]));
        Check($"a new box is an outline, the switch showing off ({toFill.Kind}, filled {toFill.IsFilled}, switch {(c.BoxFillShown is { } s ? s.ToString() : "hidden")})",
            () => toFill.Kind == Core.ItemKind.Box && !toFill.IsFilled && c.BoxFillShown == false);
        c.SetBoxFill(true);                                            // Fill fills the picked box
        Check($"Fill fills the picked box (filled {c.Find(toFill.Id)?.IsFilled}, switch {(c.BoxFillShown is { } on ? on.ToString() : "hidden")})",
            () => c.Find(toFill.Id)!.IsFilled && c.BoxFillShown == true);
        // The middle of the box drawn from 720,380 to 800,450.
        var over = new Core.Pt(760, 415);                              // inside the box
        Check($"a filled box is picked anywhere inside it ({c.Hit(over)?.Kind.ToString() ?? "nothing"})",
            () => c.Hit(over)?.Id == toFill.Id);
        Drag(c, new Core.Pt(830, 380), new Core.Pt(890, 430), CanvasController.Mods.Ctrl);   // a Ctrl-drag draws the next box
        Check($"and the next box comes filled ({c.Markup.Items[^1].Kind}, filled {c.Markup.Items[^1].IsFilled})",
            () => c.Markup.Items[^1].Kind == Core.ItemKind.Box && c.Markup.Items[^1].IsFilled);
        c.Undo();
        c.Undo();                                       // the filled box, and the switching of it
        Check($"undo empties the box again (filled {c.Find(toFill.Id)?.IsFilled.ToString() ?? "gone"})",
            () => c.Find(toFill.Id) is { } f && !f.IsFilled);
        c.SetBoxFill(false);
        c.ClearSelection();
        Check("with no box in hand the switch does not show", () => c.BoxFillShown is null);
        c.Arm(CanvasTool.Box);
        Check("with the Box tool armed it shows how the next box comes", () => c.BoxFillShown == false);
        c.Arm(CanvasTool.Box);
        Prefs.BoxFill = was;
    }

    /// <summary>
    /// An existing file of that name in the folder is overwritten.
    /// </summary>
    static void Save(SKBitmap b, string name) => File.WriteAllBytes(Path.Combine(folder, name), Exporter.Png(b));

    static void Render(System.Windows.FrameworkElement e, string name)
    {
        try
        {
            // The element on white, with a margin round it.
            var size = new System.Windows.Size(Math.Max(1, e.ActualWidth), Math.Max(1, e.ActualHeight));
            // At 192 dpi one unit is two pixels. The extra 40 pixels are 20 units, a 10-unit
            // margin each side that matches the translate below. A 300×40 element gives a 640×120
            // bitmap.
            var target = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)Math.Ceiling(size.Width * 2) + 40, (int)Math.Ceiling(size.Height * 2) + 40, 192, 192,
                System.Windows.Media.PixelFormats.Pbgra32);
            var visual = new System.Windows.Media.DrawingVisual();
            using (var drawing = visual.RenderOpen())
            {
                drawing.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, size.Width + 20, size.Height + 20));
                drawing.PushTransform(new System.Windows.Media.TranslateTransform(10, 10));
                drawing.DrawRectangle(new System.Windows.Media.VisualBrush(e), null, new System.Windows.Rect(size));
            }
            target.Render(visual);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
            using var stream = File.Create(Path.Combine(folder, name));
            encoder.Save(stream);
        }
        catch (Exception ex) { Check($"{name} rendered ({ex.GetType().Name}: {ex.Message})", () => false); }
    }
}
