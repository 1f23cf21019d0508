/*
 * Drives the canvas editor through simulated pointer, keyboard, slider and menu calls against a
 * synthetic captured screen, then asserts on the markup, the selection, the undo history and the
 * rendered pixels. Run stores the reporting callback and the output folder in static fields, so it
 * must come before any group, because Check and Save read them. Run builds one frozen screen
 * shared by most groups. Each group makes its own controller through Canvas, so edits made in one
 * group do not reach the next. Fonts and WindowScale also change the global Prefs, and WindowScale
 * puts the scale back to 1 when it ends.
 */
using System.IO;
using System.Windows.Input;
using TormeTec.App.Capture;
using RECT = TormeTec.App.Native.Win32.RECT;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>The window's behaviour, and the renderer's: comments (editing, copying, pasting, undoing), arrows and
/// boxes (bending, duplicating), the crop, colour, font, scale, and the tools and gestures that could be lost in a
/// refactor.</summary>
internal static class CanvasChecks
{
    private const CanvasController.Mods None = CanvasController.Mods.None;

    /// <summary>
    /// Does nothing until Run replaces it. Each check hands over its test as a delegate, so the
    /// caller decides when, or whether, the test is evaluated. The interpolated names are built
    /// before that happens.
    /// </summary>
    private static Action<string, Func<bool>> check = (_, _) => { };
    private static string folder = ".";

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        CanvasChecks.check = check;
        CanvasChecks.folder = folder;

        // The screen is disposed only after every group has finished. Corners and Chips build
        // their own items and do not use it.
        using var screen = Screen();
        Comments(screen);
        Duplicates(screen);
        Bend(screen);
        Corners();
        Crop(screen);

        Lights(screen);
        MacLights(screen);
        Chips();
        Fonts(screen);
        WindowScale(screen);
    }

    private static void Check(string name, Func<bool> test) => check("canvas edit: " + name, test);

    /// <summary>A screen of colour, one shot, frozen.</summary>
    private static FrozenScreen Screen()
    {
        // 2400 by 1500 pixels at the pixel scale of 2 passed below, which is 1200 by 750 points:
        // the same imageSize that MacLights writes into its JSON.
        var bitmap = new SKBitmap(new SKImageInfo(2400, 1500, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(244, 245, 247));
            using var stripe = new SKPaint { Color = new SKColor(48, 48, 56) };
            // This draws 25 dark stripes, one every 44 pixels from y 200. The modulo binds before
            // the addition: at y 200, 200 × 7 % 500 is 400, so the stripe is 1300 wide.
            for (var y = 200; y < 1300; y += 44)
                canvas.DrawRect(620, y, 900 + y * 7 % 500, 16, stripe);
            // A fixed seed gives the same 300 blocks on every run, so comparisons between two
            // renders stay repeatable.
            var random = new Random(11);
            for (var i = 0; i < 300; i++)
            {
                using var block = new SKPaint { Color = new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)) };
                // The blocks land between x 1700 and 2279 and y 300 and 839.
                canvas.DrawRect(1700 + random.Next(500), 300 + random.Next(500), 40, 40, block);
            }
        }
        return new FrozenScreen(new RECT { Left = 0, Top = 0, Right = 2400, Bottom = 1500 }, 2, bitmap, "fake");
    }

    /// <summary>A canvas over the upper middle of the screen, to work on.</summary>
    private static CanvasController Canvas(FrozenScreen screen)
    {
        // The crop is pixels 560,200 to 1640,1000. At two pixels to the point this is the shot
        // 280,100 and 540 by 400 points that MacLights writes out by hand.
        var (markup, images) = CaptureSession.Document(screen, new SKRectI(560, 200, 1640, 1000));
        // The view is pinned at zoom 1 over a fixed 1400 by 900 area, so every group sees the same
        // view without a real window.
        return new CanvasController(markup, images) { Visible = new Rct(0, 0, 1400, 900), ViewArea = new Rct(0, 0, 1400, 900), ViewZoom = 1 };
    }

    private static void Click(CanvasController c, Pt p, int clicks = 1, CanvasController.Mods mods = None)
    {
        // The same 4 is passed to every PointerDown here, and to Hit and Affordance below.
        c.PointerDown(p, mods, 4, clicks);
        c.PointerUp(p, mods);
    }

    private static void Drag(CanvasController c, Pt from, Pt to, CanvasController.Mods mods = None)
    {
        c.PointerDown(from, mods, 4, 1);
        // A move halfway first, so the controller sees a drag in progress made of more than one
        // move, not a single jump.
        c.PointerMove(from + (to - from) * 0.5, mods);
        c.PointerMove(to, mods);
        c.PointerUp(to, mods);
    }

    private static Item ArrowWithComment(CanvasController c, Pt from, Pt to, string words)
    {
        Drag(c, from, to);
        // Read straight after the drag, before typing. The words typed then become the arrow's
        // comment, which callers reach through CommentOf.
        var arrow = c.Markup.Items.Last(i => i.Kind == ItemKind.Arrow);
        c.Type(words);
        c.FinishText();
        return arrow;
    }

    /// <summary>Where a curve's middle handle is, following its bend.</summary>
    private static Pt Middle(Item a) => CanvasController.CurveMiddle(a);

    private static void Comments(FrozenScreen screen)
    {
        var c = Canvas(screen);
        var arrow = ArrowWithComment(c, new Pt(900, 200), new Pt(600, 300), "Fix this");
        var comment = c.CommentOf(arrow.Id);

        // The first click selects the arrow at its middle handle. The following click, with a
        // count of 2, is the double click that should open the comment.
        Click(c, Middle(c.Find(arrow.Id)), 1);
        Click(c, Middle(c.Find(arrow.Id)), 2);
        Check($"a double click on an arrow opens its comment, caret at the end ({c.EditCaret})", () =>
            c.Editing == comment.Id && c.EditText == "Fix this" && c.EditCaret == "Fix this".Length);

        // The edit is committed through FinishText, so the Undo after it must reverse the whole
        // edit in one step.
        c.SetEditText(c.EditText + " now");
        c.FinishText();
        var edited = c.Find(comment.Id)!;
        Check("the words change; its place, side and width stay", () =>
            edited.String == "Fix this now" && edited.Anchor == comment.Anchor && edited.Side == comment.Side
            && edited.Width == comment.Width && edited.ArrowId == arrow.Id);
        c.Undo();
        Check("one Undo takes the whole edit back", () => c.Find(comment.Id)?.String == "Fix this");

        // The layout is rebuilt at the comment's own scale, so the click points below fall on its
        // words as they are drawn.
        var layout = new CommentLayout(c.Find(comment.Id)!, c.Scale(comment));
        var words = layout.Words;
        // This clicks 1 point inside each end of the words. "Fix this" has 8 characters, so the
        // caret is expected at 0 and at 8. On a right-to-left line the caret at the start may
        // differ, so the check excuses it.
        Click(c, new Pt(words.MinX + 1, words.MidY), 1);
        var first = c.EditCaret;
        c.FinishText();
        Click(c, new Pt(words.MaxX - 1, words.MidY), 1);
        var last = c.EditCaret;
        c.FinishText();
        // And the middle.
        var x = layout.Lines[0].Runs.First().TextX + (float)(words.Width * 5.0 / 8);
        Click(c, new Pt(layout.Origin.X + x, words.MidY), 2);
        var middle = c.EditCaret;
        Check($"the caret lands where the words were clicked: {first}, {middle}, {last} of 8", () =>
            (first == 0 || layout.Lines[0].RightToLeft) && last == 8 && middle > 0 && middle < 8);
        // Whitespace only counts as emptied: the comment should be removed while its arrow stays.
        c.SetEditText("   ");
        c.FinishText();
        Check("emptied, an existing comment goes and its arrow stays; Undo brings it back", () =>
            c.Find(comment.Id) == null && c.Find(arrow.Id) != null && Undone(c, () => c.Find(comment.Id) != null));
    }

    /// <summary>
    /// This undoes as a side effect inside a check. Because &amp;&amp; short-circuits, the Undo
    /// happens only if the conditions before it held.
    /// </summary>
    private static bool Undone(CanvasController c, Func<bool> after)
    {
        c.Undo();
        return after();
    }

    private static void Duplicates(FrozenScreen screen)
    {
        var c = Canvas(screen);
        var arrow = ArrowWithComment(c, new Pt(900, 200), new Pt(600, 300), "Copy me");

        // Selects the arrow. DuplicateSelection is expected to copy the arrow and its comment, 2
        // new items, move 16 points down and right, and select the copies.
        Click(c, Middle(c.Find(arrow.Id)), 1);
        var count = c.Markup.Items.Count;
        var made = c.DuplicateSelection();
        var copyArrow = c.Markup.Items.LastOrDefault(i => i.Kind == ItemKind.Arrow && i.Id != arrow.Id);
        var copyNote = copyArrow == null ? null : c.CommentOf(copyArrow.Id);
        Check($"Ctrl+D duplicates an arrow with its comment, 16 points along: {copyArrow?.Tail}", () =>
            made && c.Markup.Items.Count == count + 2 && copyArrow != null && copyNote?.String == "Copy me"
            && copyArrow.Tail == arrow.Tail + new Pt(16, 16)
            && c.Selected.SetEquals([copyArrow.Id, copyNote.Id]));
        c.ClearSelection();
        Check("Ctrl+D with nothing selected does nothing", () => !c.DuplicateSelection());

        // A box, and Alt-dragging it leaves it behind.
        Drag(c, new Pt(320, 130), new Pt(520, 260), CanvasController.Mods.Ctrl);
        var box = c.Markup.Items.Last(i => i.Kind == ItemKind.Box);
        c.ClearSelection();
        count = c.Markup.Items.Count;
        // The press lands on the box's left edge. The Alt moves total 40,40, from 320,190 to
        // 360,230, which is the offset the copy should have while the original stays put.
        c.PointerDown(new Pt(320, 190), CanvasController.Mods.Alt, 4, 1);
        c.PointerMove(new Pt(340, 200), CanvasController.Mods.Alt);
        c.PointerMove(new Pt(360, 230), CanvasController.Mods.Alt);
        c.PointerUp(new Pt(360, 230), CanvasController.Mods.Alt);
        var copy = c.Markup.Items.LastOrDefault(i => i.Kind == ItemKind.Box && i.Id != box.Id);
        Check($"Alt-drag on a box leaves it and carries a copy: {copy?.Rect}", () =>
            c.Markup.Items.Count == count + 1 && c.Find(box.Id).Rect == box.Rect
            && copy?.Rect == box.Rect.Offset(40, 40));
        c.Undo();
        Check("one Undo takes the copy back", () => c.Markup.Items.Count == count);
    }

    private static void Bend(FrozenScreen screen)
    {
        var c = Canvas(screen);

        // The line curves while it is being drawn, not only once it has been drawn.
        var spot = new Pt(300, 600);
        // Samples the arrow after the first move, after the second, and after release. The first
        // bend must be 0.07 across, on either side, and the later ones must keep that side.
        c.PointerDown(spot, None, 4, 1);
        c.PointerMove(new Pt(420, 640), None);
        var drawing = c.Markup.Items.LastOrDefault(i => i.Kind == ItemKind.Arrow);
        c.PointerMove(new Pt(560, 660), None);
        var later = c.Markup.Items.LastOrDefault(i => i.Kind == ItemKind.Arrow);
        var end = new Pt(560, 660);
        c.PointerUp(end, None);
        var let = c.Markup.Items.LastOrDefault(i => i.Kind == ItemKind.Arrow);
        Check($"an arrow curves while it is drawn, not only when let go (bend {drawing?.Bend}, then {later?.Bend}, let go {let?.Bend})",
            () => drawing?.Bend is { } u && Math.Abs(Math.Abs(u.Y) - 0.07) < 1e-9 && later?.Bend is { } v && Math.Sign(v.Y) == Math.Sign(u.Y) && let?.Bend is { } w && Math.Sign(w.Y) == Math.Sign(u.Y));
        // Ends any text editing the drawn arrow left open, as ArrowWithComment relies on typing
        // straight after a drag.
        c.FinishText();

        Drag(c, new Pt(900, 200), new Pt(600, 300), None);
        var arrow = c.Markup.Items.Last(i => i.Kind == ItemKind.Arrow);
        c.FinishText();
        Click(c, Middle(c.Find(arrow.Id)), 1);
        // The middle handle bends it through wherever it is let go, so that it stays where it was put.
        var straight = (arrow.Tail + arrow.Head) * 0.5;
        var was = Middle(c.Find(arrow.Id));
        var to = straight + new Pt(-30, -60);
        c.PointerDown(was, None, 4, 1);
        c.PointerMove(was + (to - was) * 0.5, None);
        c.PointerUp(to, None);
        var bent = c.Find(arrow.Id);
        // The curve must pass within 1 point of the release point, be marked as bent by hand, and
        // leave the arrow selected.
        Check($"dragging the middle handle bends the arrow through the pointer: middle {Middle(bent)}", () =>
            bent.BendByHand == true && bent.Bend != null && Middle(bent).Distance(to) < 1 && c.Selected.Contains(arrow.Id));

        // Moving an end keeps the same curve.
        c.PointerDown(bent.Head, None, 4, 1);
        c.PointerMove(bent.Head + new Pt(5, 10), None);
        c.PointerUp(bent.Head + new Pt(10, 20), None);
        Check("an arrow bent by hand keeps its curve when an end moves", () => c.Find(arrow.Id).Bend == bent.Bend);

        // Released over where it is straight, it is straight again.
        var current = c.Find(arrow.Id);
        // Two points off the straight middle is expected to count as near enough to clear the
        // bend.
        var there = (current.Tail + current.Head) * 0.5 + new Pt(2, 2);
        c.PointerDown(Middle(current), None, 4, 1);
        c.PointerMove(there, None);
        c.PointerUp(there, None);
        Check("near the straight middle it snaps straight", () => c.Find(arrow.Id).Bend == null);

        // A line has a handle at its middle, to say that you can drag it.
        Check("the middle handle shows as one to grab", () => c.Affordance(Middle(c.Find(arrow.Id)), 4) == "handle");
    }

    /// <summary>A box's corners are roundings to match the circle at the same size, not a browser's rounded corner — and they
    /// are drawn, not only stored.</summary>
    private static void Corners()
    {
        // Rct takes x, y, width and height, so the box spans 100 to 400 across and 100 to 300
        // down, the bounds the check expects.
        var box = new Item { Kind = ItemKind.Box, Rect = new Rct(100, 100, 300, 200), Size = 2 };   // At a bar of 1.
        const double bar = 1;
        using var path = Renderer.BoxPath(box, bar)!;
        var bounds = path.TightBounds;
        var corner = Style.BoxCorner(bar);

        // It starts just along the top edge, not at the corner or far along it.
        var start = path.GetPoint(0);

        // The path must fill exactly the box's bounds and leave 101,101 outside, because the
        // corner is cut away. It must begin on the top edge at 100 plus corner × 1.52866483.
        Check($"a box's corners are continuous: bounds {bounds}, the top edge straight from {start.X - 100:0.##} points in (a circle's: {corner})",
            () => Math.Abs(bounds.Left - 100) < 0.01 && Math.Abs(bounds.Right - 400) < 0.01 && Math.Abs(bounds.Top - 100) < 0.01 && Math.Abs(bounds.Bottom - 300) < 0.01
                && !path.Contains(101, 101) && path.Contains(200, 101)   // Notched off at the corner.
                && Math.Abs(start.X - (100 + corner * 1.52866483)) < 0.01 && start.Y == 100);

        // Only saved for viewing. No check reads these pixels.
        using var bitmap = new SKBitmap(420, 320, false);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            Renderer.DrawMark(canvas, box, bar, null);
        }
        Save(bitmap, "edit-box-corners.png");
    }

    private static void Crop(FrozenScreen screen)
    {
        var c = Canvas(screen);
        // Rect is the current crop. frame is the whole picture in points, from the shot's origin
        // and image size.
        var original = c.Markup.Shots[0].Rect;
        var frame = new Rct(c.Markup.Shots[0].Origin, c.Markup.Shots[0].ImageSize);
        var middle = original.MidY;

        // Pushed past the picture, its recorded extent: it stops there and jolts once.
        c.PointerDown(new Pt(original.MaxX, middle), None, 4, 1);
        for (var x = original.MaxX + 100; x <= frame.MaxX + 300; x += 100)
            c.PointerMove(new Pt(x, middle), None);
        c.PointerMove(new Pt(frame.MaxX + 320, middle), None);
        c.PointerUp(new Pt(frame.MaxX + 320, middle), None);
        var rect = c.Markup.Shots[0].Rect;
        Check($"a crop edge stops where the picture ends ({rect.MaxX} of {frame.MaxX}) and jolts once ({c.Jolts})",
            () => Math.Abs(rect.MaxX - frame.MaxX) < 0.01 && c.Jolts == 1);

        // Slightly short of the edge: it snaps to the image's pixels (a half point of shot is one of the picture's).
        c.PointerDown(new Pt(rect.MaxX, middle), None, 4, 1);
        // At two pixels to the point, 1000.3 doubles to 2000.6, which rounds to 2001, so the edge
        // is expected at 1000.5.
        c.PointerMove(new Pt(1000.3, middle), None);
        c.PointerUp(new Pt(1000.3, middle), None);
        var snapped = c.Markup.Shots[0].Rect.MaxX;
        Check($"the crop snaps to the image's pixels: {snapped}", () => Math.Abs(snapped * 2 - Math.Round(snapped * 2)) < 1e-9 && Math.Abs(snapped - 1000.5) < 0.01);

        // With nothing selected, the arrows move the crop edge one of the picture's pixels.
        c.ClearSelection();
        // One step is one pixel, half a point; the large step is 5 points. So 1000.5 goes to 1000,
        // then to 995.
        var moved = c.NudgeCrop(-1, 0, false);
        var one = c.Markup.Shots[0].Rect.MaxX;
        c.NudgeCrop(-1, 0, true);
        var ten = c.Markup.Shots[0].Rect.MaxX;
        // No level edge has been chosen yet. The two Undos below return to 1000.5 only if this
        // vertical nudge leaves the edge alone and records no undo step.
        c.NudgeCrop(0, 1, false);
        Check($"left and right nudge the crop edge: {snapped} → {one} → {ten}",
            () => moved && Math.Abs(one - (snapped - 0.5)) < 1e-9 && Math.Abs(ten - (one - 5)) < 1e-9 && c.Markup.Shots[0].Rect.MaxX == ten);
        c.Undo();
        c.Undo();
        Check("each nudge is one Undo step", () => Math.Abs(c.Markup.Shots[0].Rect.MaxX - snapped) < 1e-9);

        // Up and down move a level edge, once it has been clicked.
        c.PointerDown(new Pt(c.Markup.Shots[0].Rect.MidX, c.Markup.Shots[0].Rect.MaxY), None, 4, 1);
        c.PointerUp(new Pt(c.Markup.Shots[0].Rect.MidX, c.Markup.Shots[0].Rect.MaxY), None);
        var bottom = c.Markup.Shots[0].Rect.MaxY;
        c.NudgeCrop(0, 1, false);
        Check("Alt with up and down nudges a level edge",
            () => Math.Abs(c.Markup.Shots[0].Rect.MaxY - (bottom + 0.5)) < 1e-9);
    }

    /// <summary>The canvas drawn into a bitmap, two pixels to the point.</summary>
    private static SKBitmap Draw(CanvasController c)
    {
        var shot = c.Markup.Shots[0].Rect;
        // The bitmap is sized to the crop at two pixels to the point. Scaling before translating
        // makes the shift in points, so the crop's top-left corner lands at pixel 0,0.
        var bitmap = new SKBitmap((int)(shot.Width * 2), (int)(shot.Height * 2), false);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        canvas.Scale(2);
        canvas.Translate((float)-shot.X, (float)-shot.Y);
        Renderer.Draw(canvas, c.Scene(true, false), true, c.Layouts());
        return bitmap;
    }

    /// <summary>
    /// The inverse of Draw's mapping, truncated to whole pixels. With the shot at 280,100, the
    /// point 400,190 reads pixel 240,180.
    /// </summary>
    private static SKColor At(SKBitmap bitmap, Rct shot, Pt p) =>
        bitmap.GetPixel((int)((p.X - shot.X) * 2), (int)((p.Y - shot.Y) * 2));

    /// <summary>How bright a colour is, 0 for black to 255.</summary>
    private static double Light(SKColor c) => (c.Red + c.Green + c.Blue) / 3.0;

    private static void Lights(FrozenScreen screen)
    {
        var c = Canvas(screen);
        var shot = c.Markup.Shots[0].Rect;
        // A render with no lights, to compare the later renders against.
        using var plain = Draw(c);

        // S: a spotlight, dragged, at the canvas's darkness and blur.
        c.Tool = ItemKind.Spotlight;
        // The drag from 300,120 to 500,260 gives the rect 300,120, 200 by 140. The tool is
        // expected to disarm after one use.
        Drag(c, new Pt(300, 120), new Pt(500, 260));
        var spot = c.Markup.Items.LastOrDefault(i => i.Kind == ItemKind.Spotlight);
        Check($"S then drag makes a spotlight, selected, at the canvas's darkness and blur: {spot?.Rect}", () =>
            spot != null && spot.Rect == new Rct(300, 120, 200, 140) && spot.Dim == 0.45
            && spot.Blur == 6 && c.Selected.Contains(spot.Id) && c.Tool == null);

        using var veiled = Draw(c);
        Save(veiled, "edit-spotlight.png");
        var outside = new Pt(700, 400);
        var inside = new Pt(400, 190);
        // Outside the hole the pixel must be at least a quarter darker. Inside, it must match the
        // plain render exactly.
        Check($"outside the hole the shot is darker ({Light(At(veiled, shot, outside)):0} vs {Light(At(plain, shot, outside)):0}), inside it is as taken", () =>
            Light(At(veiled, shot, outside)) < Light(At(plain, shot, outside)) * 0.75
            && At(veiled, shot, inside) == At(plain, shot, inside));
        // 300,190 lies on the hole's left edge, so it hits the spotlight while the hole's middle
        // does not.
        Check("the hole's middle is free: a click there is not on the spotlight", () => c.Hit(inside, 4) == null && c.Hit(new Pt(300, 190), 4)?.Id == spot.Id);

        // The sliders: both spotlights at once, and Undo takes a whole drag of one back.
        c.SetSpotlight(0.8, 12, false);
        c.SetSpotlight(0.85, 14, true);
        Check("the sliders set every spotlight, one Undo step per drag", () =>
            c.Find(spot.Id).Dim == 0.85 && Undone(c, () => c.Find(spot.Id).Dim == 0.45));

        // M: a magnifier, drawn out from its middle; it enlarges what is under it.
        c.Tool = ItemKind.Magnifier;
        // Drawn out from 700,380. The larger offset, 40, becomes the radius, so the rect is
        // 660,340, 80 by 80.
        Drag(c, new Pt(700, 380), new Pt(740, 400));
        var lens = c.Markup.Items.LastOrDefault(i => i.Kind == ItemKind.Magnifier);
        Check($"M then drag makes a round magnifier drawn out from its middle: {lens?.Rect}", () =>
            lens != null && lens.Rect == new Rct(660, 340, 80, 80) && lens.Zoom == 2);
        using var zoomed = Draw(c);
        Save(zoomed, "edit-magnifier.png");
        var changed = 0;
        // 24 points, 15 degrees apart on a circle of radius 25 about the lens centre, compared
        // with the render made before the lens. At least half must differ.
        for (var i = 0; i < 360; i += 15)
        {
            var p = new Pt(700 + 25 * Math.Cos(i * Math.PI / 180), 380 + 25 * Math.Sin(i * Math.PI / 180));
            if (At(zoomed, shot, p) != At(veiled, shot, p)) changed++;
        }
        Check($"the magnifier enlarges what is under it ({changed} of 24 points changed)", () => changed >= 12);

        // Its Zoom slider, and the handle keeps it round.
        c.SetLensZoom(3, true);
        Check("the Zoom slider sets every magnifier", () => c.Find(lens.Id).Zoom == 3);

        c.ClearSelection();
        // Clicks the centre to select the lens, then drags its bottom-right handle 40 across and
        // 10 down. The result must stay square and grow.
        Click(c, new Pt(700, 380), 1);
        var r = c.Find(lens.Id).Rect;
        c.PointerDown(new Pt(r.MaxX, r.MaxY), None, 4, 1);
        c.PointerMove(new Pt(r.MaxX + 40, r.MaxY + 10), None);
        c.PointerUp(new Pt(r.MaxX + 40, r.MaxY + 10), None);
        var grown = c.Find(lens.Id).Rect;
        Check($"a magnifier's handle keeps it round: {grown}", () => Math.Abs(grown.Width - grown.Height) < 1e-9 && grown.Width > r.Width);

        // Export can return null, and the check then fails rather than throwing.
        using var export = c.Export();
        if (export != null) Save(export, "edit-lights-export.png");
        Check("the export has the veil and the lens too", () => export != null && c.AnnotationBounds().Count == c.Markup.Items.Count);
    }

    /// <summary>What a Mac client has written: a shot without "scale", and lights. Decoded, drawn, and encoded back as it
    /// was read.</summary>
    private static void MacLights(FrozenScreen screen)
    {
        var (_, images) = CaptureSession.Document(screen, new SKRectI(560, 200, 1640, 1000));
        // The single captured image's id is written into the JSON, so the parsed shot draws the
        // captured pixels.
        var id = images.Keys.Single();
        // The double dollar makes single braces literal JSON. Only the doubled braces interpolate.
        var json = $$"""
            {"markup":{"shots":[{"id":"{{Markup.Uuid(id)}}","rect":[[280,100],[540,400]],"imageSize":[1200,750],"origin":[0,0]}],"unit":1,
             "items":[{"id":"6D562CD7-79C5-4D89-929C-1DCC408F9E30","kind":"spotlight","color":0,"size":2,"tail":[0,0],"head":[0,0],"flipped":false,
                       "string":"","anchor":[0,0],"side":"right","width":0,"font":"","rect":[[320,140],[180,120]],"dim":0.6,"blur":10},
                      {"id":"6D562CD7-79C5-4D89-929C-1DCC408F9E31","kind":"magnifier","color":0,"size":2,"tail":[0,0],"head":[0,0],"flipped":false,
                       "string":"","anchor":[0,0],"side":"right","width":0,"font":"","rect":[[640,320],[120,120]],"zoom":2.5}]},
             "pixelScale":2,"created":817294511.028144}
            """;
        var file = CanvasFile.Parse(json);
        var c = new CanvasController(file.Markup, images) { Visible = new Rct(0, 0, 1400, 900) };
        using var drawn = Draw(c);
        Save(drawn, "edit-mac-lights.png");
        var shot = c.Markup.Shots[0].Rect;
        // The same markup with no items, copied with a with expression, serves as the baseline.
        using var bare = Draw(new CanvasController(file.Markup with { Items = [] }, images));
        // 600,161 is in the shot but outside the spotlight's hole (320 to 500, 140 to 260), so it
        // must be darker. 410,200 is inside the hole, so it must be unchanged. 700,400 is under
        // the magnifier (640 to 760, 320 to 440), so it must differ.
        Check("a Mac canvas with a spotlight and a magnifier draws them", () =>
            Light(At(drawn, shot, new Pt(600, 161))) < Light(At(bare, shot, new Pt(600, 161))) * 0.75
            && At(drawn, shot, new Pt(410, 200)) == At(bare, shot, new Pt(410, 200))
            && At(drawn, shot, new Pt(700, 400)) != At(bare, shot, new Pt(700, 400)));
        // The round trip is compared through ContentKey.Of, not by raw string equality.
        Check("and writes them back as it read them", () => ContentKey.Of(json) == ContentKey.Of(file.ToJson()));
    }

    /// <summary>@mentions and #tags: drawn as chips, the words themselves otherwise.</summary>
    private static void Chips()
    {
        var item = new Item
        {
            Id = Guid.NewGuid(), Kind = ItemKind.Text, Color = 3, Size = 2, Anchor = new Pt(10, 30), Side = TextSide.Below, Width = 400,
            Font = "Menlo-Bold", String = "ask @robin about #checkout-flow."
        };
        var layout = new CommentLayout(item, 1);
        var plainLayout = new CommentLayout(item with { String = "ask robin about checkout-flow." }, 1);
        // The index overload passes each line's position to Chips.
        var chips = layout.Lines.SelectMany((_, line) => layout.Chips(line)).ToList();
        // Runs that carry a tag and have no text: one is expected for each chip.
        var marks = layout.Lines.SelectMany(l => l.Runs).Where(r => r.Tag >= 0 && r.Text.Length == 0).ToList();
        // The chip version must be wider, take more lines, or be at least as tall as the same
        // words without @ and #.
        Check($"@mentions and #tags are chips, their @ and # not drawn: {chips.Count} chips", () =>
            chips.Count == 2 && marks.Count == 2
            && layout.Lines.SelectMany(l => l.Runs).All(r => !r.Text.Contains('@') && !r.Text.Contains('#'))
            && (layout.Words.Width > plainLayout.Words.Width || layout.Lines.Count > plainLayout.Lines.Count
                || layout.Words.Height >= plainLayout.Words.Height));

        using var bitmap = new SKBitmap(460, 70, false);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            layout.Draw(canvas, Style.Palette[3]);
        }
        Save(bitmap, "edit-chips.png");
        // The layout is drawn at scale 1 with no transform, so its coordinates are pixels. This
        // samples 2 pixels inside the first chip at mid height. The tolerance of 30 per channel
        // allows for anti-aliasing.
        var fill = bitmap.GetPixel((int)(chips[0].MinX + 2), (int)chips[0].MidY);
        var blue = Style.Palette[3];
        Check($"a chip is solid in the comment's colour ({fill})", () =>
            Math.Abs(fill.Red - blue.Red) < 30 && Math.Abs(fill.Green - blue.Green) < 30 && Math.Abs(fill.Blue - blue.Blue) < 30);
        Check("its words are white on blue, dark on yellow",
            () => CommentLayout.ChipInk(Style.Palette[3]) == SKColors.White && CommentLayout.ChipInk(Style.Palette[1]) != SKColors.White);

        // An email address in a comment is not a mention: there is no word boundary before the @.
        var email = new CommentLayout(item with { String = "mail dina@example.com" }, 1);
        Check("an email address is not a tag", () => email.Chips(0).Count() == 0);
    }

    private static void Fonts(FrozenScreen screen)
    {
        var c = Canvas(screen);

        // A comment, to restyle.
        Click(c, new Pt(320, 450));
        c.Type("Georgia please");
        c.FinishText();
        var note = c.Markup.Items.Last(i => i.Kind == ItemKind.Text);

        // With the comment selected, a font from the menu restyles it, and it is what the next comment takes.
        c.ClearSelection();
        var words = new CommentLayout(note, c.Scale(note)).Words;
        // Selection is cleared first, so a Shift click on the words selects only this comment.
        Click(c, new Pt(words.MidX, words.MidY), 1, CanvasController.Mods.Shift);
        // This writes the global Prefs as well as the comment and the controller, so the change
        // outlives this controller.
        c.SetFont("Georgia-Bold");
        Check("a font from the menu restyles the selected comment and is remembered (" + FontMenu.Display("Georgia-Bold") + ")", () =>
            c.Find(note.Id).Font == "Georgia-Bold" && Prefs.Font == "Georgia-Bold"
            && Prefs.RecentFonts[0] == "Georgia-Bold" && c.Font == "Georgia-Bold");

        Click(c, new Pt(320, 600));
        c.Type("next");
        c.FinishText();
        Check("the next comment takes it", () => c.Markup.Items.Last(i => i.Kind == ItemKind.Text).Font == "Georgia-Bold");

        // And the last five it keeps.
        foreach (var font in FontMenu.Suggested) c.SetFont(font);
        Check($"the menu keeps the last five, newest first: {string.Join(", ", Prefs.RecentFonts)}",
            () => Prefs.RecentFonts.Count == 5 && Prefs.RecentFonts[0] == FontMenu.Suggested[^1]);
        var (recent, more) = FontMenu.Lists();
        // Display names must be unique regardless of case across both lists.
        Check($"the menu lists each Windows font once: {string.Join(", ", recent.Concat(more).Select(FontMenu.Display))}", () =>
            recent.Concat(more).Select(FontMenu.Display).Distinct(StringComparer.OrdinalIgnoreCase).Count() == recent.Count + more.Count);

        Check($"Menlo, the default, is drawn in {FontMenu.Display("Menlo-Bold")}", () =>
            FontMenu.Display("Menlo-Bold").StartsWith("Cascadia Mono", StringComparison.Ordinal) || FontMenu.Display("Menlo-Bold").StartsWith("Consolas", StringComparison.Ordinal));
        // Puts the default font back in the controller and in Prefs for the groups after this one.
        c.SetFont("Menlo-Bold");
    }

    /// <summary>Ctrl+= larger and Ctrl+- smaller, a step at a time, and back to 100 % by Ctrl+0; with Alt those keys stay
    /// the canvas's, and Ctrl+D still duplicates.</summary>
    private static void WindowScale(FrozenScreen screen)
    {
        // The global scale is reset, so the steps below start from 100 %.
        Prefs.UIScale = 1;
        var c = Canvas(screen);
        var window = new CanvasWindow(c, c.Markup.Shots[0].Rect, 2);

        // Going by the check names, the second argument is Ctrl and the fourth is Alt. The steps
        // are uneven: 1, then 0.9, then 0.85.
        window.PressForTest(Key.OemMinus, true, false, false);
        var smaller = window.WindowScale;
        window.PressForTest(Key.OemMinus, true, false, false);
        Check($"Ctrl+− makes the window smaller a step at a time: {UIScale.Percent(smaller)}, {UIScale.Percent(window.WindowScale)}; " +
            $"the bars follow ({window.BarScaleForTest})",
            () => smaller == 0.9 && window.WindowScale == 0.85 && Math.Abs(window.BarScaleForTest - 0.85) < 1e-9 && Prefs.UIScale == 0.85);
        window.PressForTest(Key.OemPlus, true, false, false);
        Check("Ctrl+= larger", () => window.WindowScale == 0.9);
        window.PressForTest(Key.D0, true, false, false);
        Check("Ctrl+0 puts it back to 100 %", () => window.WindowScale == 1 && Prefs.UIScale == 1 && window.BarScaleForTest == 1);

        // Three steps up from 1 are expected to reach Largest and stop there.
        for (var i = 0; i < 3; i++) window.PressForTest(Key.OemPlus, true, false, false);
        Check($"it stops at {UIScale.Percent(UIScale.Largest)}", () => window.WindowScale == UIScale.Largest);
        window.PressForTest(Key.D0, true, false, false);
        // PressForTest reports whether the key was handled. With Alt the canvas takes it and the
        // window's scale stays at 1.
        Check("Ctrl+Alt+0 and Ctrl+Alt+= are the canvas's, not the window's",
            () => window.PressForTest(Key.D0, true, false, true) && window.PressForTest(Key.OemPlus, true, false, true) && window.WindowScale == 1);

        // And the canvas's own Ctrl+D still does its job.
        Drag(c, new Pt(320, 130), new Pt(520, 260), CanvasController.Mods.Ctrl);
        Click(c, new Pt(320, 190), 1);
        var n = c.Markup.Items.Count;
        window.PressForTest(Key.D, true, false, false);
        Check("Ctrl+D in the window duplicates", () => c.Markup.Items.Count == n + 1);
        window.PressForTest(Key.S, false, false, false);
        Check("S arms the spotlight, M the magnifier", () =>
            c.Tool == ItemKind.Spotlight && window.PressForTest(Key.M, false, false, false) && c.Tool == ItemKind.Magnifier);
        // Clears the armed tool and the global scale before closing, so later groups start clean.
        c.Tool = null;
        Prefs.UIScale = 1;
        window.Close();
    }

    private static void Save(SKBitmap bitmap, string name) =>
        File.WriteAllBytes(Path.Combine(folder, name), Exporter.Png(bitmap, false));
}
