using System.IO;
using System.Text.Json.Nodes;
using TormeTec.App.Capture;
using TormeTec.App.Native;
using static TormeTec.App.Native.Win32;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>Checks of what a click decides to do - on a shot it opens a comment there, never taking
/// its picture apart - that need a document and no screen.</summary>
internal static class MarkupChecks
{
    static Action<string, Func<bool>> check = (_, _) => { };
    static string folder = ".";
    const double Slack = 6;

    static void Check(string name, Func<bool> test) => check($"markup: {name}", test);

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        MarkupChecks.check = check;
        MarkupChecks.folder = folder;
        foreach (var (name, body) in new (string, Action)[]
        {
            ("click, type", ClickToType),
            ("several shots", ClickOnSeveral),
            ("marks", MarksOfAShot),
            ("linked comment", LinkedComment),
        })
        {
            try { body(); }
            catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException or ArgumentException
                or IOException or KeyNotFoundException)
            {
                Check($"the {name} checks ran ({ex.GetType().Name}: {ex.Message})", () => false);
            }
        }
    }

    static SKBitmap Picture(int w, int h, SKColor color)
    {
        var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(color);
        using var line = new SKPaint { Color = new SKColor(48, 48, 56) };
        for (int y = 40; y < h - 40; y += 44) canvas.DrawRect(40, y, w - 120 - y % 90, 14, line);
        return bitmap;
    }

    /// <summary>One or two shots on a fake screen, with the view holding them.</summary>
    static CanvasController Canvas(bool two)
    {
        var first = Picture(1600, 1000, new SKColor(244, 245, 247));
        (Markup start, var pictures) = CaptureSession.Document(
            new FrozenScreen(new RECT { Left = 0, Top = 0, Right = 1600, Bottom = 1000 }, 2, first, "fake"),
            new SKRectI(200, 200, 1000, 700));
        var controller = new CanvasController(start, pictures) { ChromeUnit = 1 };
        if (two)
            controller.AddShot(new ShotImage(Picture(700, 500, new SKColor(232, 238, 246)), 2),
                new Rct(0, 0, 350, 250), new Sz(2000, 1200));
        var view = Rct.UnionAll(controller.Markup.Shots.Select(s => s.Rect)).Inset(-900, -700);
        controller.Visible = view;
        controller.ViewArea = view;
        return controller;
    }

    static Pt Mid(Rct r) => new(r.MidX, r.MidY);

    static bool Near(Pt? a, Pt b) => a is { } p && p.Distance(b) < 0.01;

    /// <summary>Putting the pointer down and up where a comment is asked for: a click.</summary>
    static void Click(CanvasController c, Pt p, int clicks = 1)
    {
        c.Hover(p, Slack, false, true);
        c.PointerDown(p, CanvasController.Mods.None, Slack, clicks);
        c.PointerUp(p, CanvasController.Mods.None);
    }

    static void Drag(CanvasController c, Pt from, Pt by, CanvasController.Mods mods = CanvasController.Mods.None)
    {
        c.Hover(from, Slack, false, true);
        c.PointerDown(from, CanvasController.Mods.None, Slack, 1);
        for (int i = 1; i <= 8; i++) c.PointerMove(from + new Pt(by.X * i / 8, by.Y * i / 8), mods);
        c.PointerUp(from + by, mods);
    }

    /// <summary>Typing where the comment is being edited puts the words in, not a new comment.</summary>
    static void Type(CanvasController c, string words)
    {
        if (c.Editing == null) c.Type(words);
        else c.SetEditText(words);
        c.FinishText();
    }

    /// <summary>A spot in the right haze neither on a shot, nor on a comment or anything else the
    /// canvas carries - the clicks under test need to find a shot there rather than something left.</summary>
    static Pt Free(CanvasController c, params Pt[] spots)
    {
        var marks = c.AnnotationBounds().Where(r => !r.IsNull).Select(r => r.Inset(-40, -40)).ToList();
        return spots.FirstOrDefault(p => c.Markup.ShotAt(p) == null && !marks.Any(r => r.Contains(p)), spots[0]);
    }

    static void ClickToType()
    {
        var c = Canvas(false);
        var shot = c.Markup.Shots[0];
        var id = shot.Id;
        var middle = Mid(shot.Rect);

        // A click on the shot opens a comment where it was clicked, and what is typed stays there.
        Click(c, middle);
        Check("click, type: a click on a shot opens a comment where it was clicked",
            () => c.TypingNearForTest(middle));
        Type(c, "on the shot");
        var typed = c.Markup.Items.LastOrDefault(i => i.Kind == ItemKind.Text);
        Check("and what is typed stays there", () => typed?.String == "on the shot");

        // By a corner handle, all the same.
        var byCorner = c.Markup.Shots[0].Rect;
        var corner = new Pt(shot.Rect.MinX + 10, shot.Rect.MaxY - 8);
        var before = c.Markup.Shots[0].Rect;
        Click(c, corner);
        var after = c.Markup.Shots[0].Rect;
        Check($"a click by a crop handle opens a comment too, and crops nothing ({before} -> {after})",
            () => c.TypingNearForTest(corner) && after == byCorner);
        c.FinishText();

        // A drag from it still crops - and types nothing.
        var from = new Pt(byCorner.MaxX + 10, byCorner.MidY);
        Drag(c, from, new Pt(-80, 0));
        var cropped = c.Markup.Shots[0].Rect.Width;
        Check($"and a drag from it still crops ({byCorner.Width:0} -> {cropped:0}), no comment",
            () => cropped < byCorner.Width - 40 && c.Editing == null);
        c.Undo();

        // With a mark on the shot, a click on it still opens a comment - and lets the mark go.
        if (typed != null)
        {
            c.Selected.Clear();
            c.Selected.Add(typed.Id);
            var low = new Pt(shot.Rect.MidX, shot.Rect.MaxY - 60);
            Click(c, low);
            Check($"with a mark selected, a click on the shot still opens a comment, and lets go of the mark " +
                $"({c.Selected.Count} picked)",
                () => c.TypingNearForTest(low) && c.Selected.Count == 0);
            c.FinishText();
        }

        // With Select a click picks the shot; a double-click opens a comment where it was clicked
        // and lets the shot go.
        c.ArmForTest(CanvasTool.Select);
        var upper = new Pt(shot.Rect.MidX, shot.Rect.MinY + 60);
        Click(c, upper);
        Check($"with Select a click on a shot picks it, no comment ({c.PickedShots.Count} picked)",
            () => c.Editing == null && c.PickedShots.SequenceEqual(new[] { id }));
        Click(c, upper, 2);
        Check($"with Select a double-click on a shot opens a comment there, the shot let go " +
            $"({c.PickedShots.Count} picked)",
            () => c.TypingNearForTest(upper) && c.PickedShots.Count == 0 && c.Armed == CanvasTool.Select);
        Type(c, "double");

        // And on the empty canvas too.
        var off = new Pt(shot.Rect.MinX - 220, shot.Rect.MidY);
        Click(c, off);
        Click(c, off, 2);
        Check("and on the empty canvas too", () => c.TypingNearForTest(off));
        c.FinishText();

        // A double-click on a comment with Select opens it again to be edited where it is.
        var held = c.Markup.Items.LastOrDefault(i => i.String == "double");
        if (held != null && c.ControlsBox(held.Id) is { } panel)
        {
            Click(c, new Pt(panel.MinX + 14, panel.MidY));
            Click(c, new Pt(panel.MinX + 14, panel.MidY), 2);
            Check($"a double-click on a comment with Select opens that comment " +
                $"({c.Editing == held.Id})", () => c.Editing == held.Id);
            c.FinishText();
        }
        else Check("a comment typed after a double-click with Select", () => false);

        c.ArmForTest(CanvasTool.Arrow);
    }

    static void ClickOnSeveral()
    {
        var c = Canvas(true);
        var second = c.Markup.Shots[1];
        var before = second.Rect;

        // On the border of the second shot, a click opens a comment there and crops nothing.
        var border = new Pt(second.Rect.MidX + 30, second.Rect.MinY + 1);
        Click(c, border);
        var after = c.Markup.FindShot(second.Id).Rect;
        Check($"a click on a shot's border opens a comment there, the shot where it was " +
            $"({before} -> {after})",
            () => c.TypingNearForTest(border) && after == before);
        c.FinishText();

        var corner = new Pt(second.Rect.MaxX - 6, second.Rect.MaxY - 6);
        Click(c, corner);
        after = c.Markup.FindShot(second.Id).Rect;
        Check($"a click by its crop grip opens a comment, and crops nothing ({before} -> {after})",
            () => c.TypingNearForTest(corner) && after == before);
        c.FinishText();

        // While the click opens a comment, a drag from the same place still moves it.
        Drag(c, border, new Pt(40, 30), CanvasController.Mods.Ctrl);
        after = c.Markup.FindShot(second.Id).Rect;
        Check($"a drag from its border still moves it ({after.X - before.X:0.#}, {after.Y - before.Y:0.#}), " +
            $"no comment",
            () => Math.Abs(after.X - before.X - 40) < 0.5 && Math.Abs(after.Y - before.Y - 30) < 0.5
                && c.Editing == null);
        c.Undo();

        // And Select still picks what is there.
        c.ArmForTest(CanvasTool.Select);
        Click(c, border);
        Check("with Select a click on a shot's border picks it, no comment",
            () => c.Editing == null && c.SelectedShot == second.Id);
        c.ArmForTest(CanvasTool.Arrow);
    }

    /// <summary>What is drawn on a shot is its marks, never the comment beside it.</summary>
    static void MarksOfAShot()
    {
        var c = Canvas(true);
        var shot = c.Markup.Shots[1];
        var id = shot.Id;
        var before = c.Markup;

        var spots = new[]
        {
            new Pt(shot.Rect.MinX + 20, shot.Rect.MaxY + 70),
            new Pt(shot.Rect.MinX + 20, shot.Rect.MinY - 140),
            new Pt(shot.Rect.MaxX + 120, shot.Rect.MidY - 80),
        };

        // A comment typed beside it is not one of its marks - not on the picture.
        var at = Free(c, spots);
        Click(c, at);
        Type(c, "typed beside it");
        var note = c.Markup.Items.LastOrDefault(i => i.Kind == ItemKind.Text && i.String == "typed beside it");

        // An arrow into it, and the comment typed on that arrow, are its marks.
        var from = new Pt(at.X, at.Y + 60);
        Drag(c, from, Mid(shot.Rect) - from);
        Type(c, "points in");
        var arrow = c.Markup.Items.LastOrDefault(i => i.Kind == ItemKind.Arrow);
        var arrowNote = arrow == null ? null : c.Markup.TextOf(arrow.Id);
        if (note == null || arrow == null || arrowNote == null)
        {
            Check($"a comment and an arrow drawn beside a shot (note {note != null} arrow {arrow != null} its note {arrowNote != null})",
                () => false);
            return;
        }
        var marks = c.Markup.Marks(id);
        Check($"a comment typed beside a shot is not one of its marks; an arrow into it and its comment are " +
            $"({marks.Count} marks)",
            () => c.Markup.ShotAt(note.Anchor) == null && !marks.Contains(note.Id)
                && marks.Contains(arrow.Id) && marks.Contains(arrowNote.Id));

        // Its own grip moves the picture and what is drawn on it, not the comment beside it.
        c.Hover(Mid(shot.Rect), Slack, false, true);
        if (c.ControlPointForTest(id, CanvasController.ControlPart.Grip) is { } grip)
        {
            var by = new Pt(40, 30);
            Drag(c, grip, by, CanvasController.Mods.Ctrl);
            var moved = c.Markup.FindShot(id).Rect.Origin - shot.Rect.Origin;
            Check($"moved by its own grip, the shot leaves the comment beside it where it was, its arrow going " +
                $"along ({moved.X:0.#}, {moved.Y:0.#})",
                () => moved.Distance(by) < 1 && c.Find(note.Id)?.Anchor == note.Anchor
                    && Near(c.Find(arrow.Id)?.Head, arrow.Head + moved)
                    && Near(c.Find(arrowNote.Id)?.Anchor, arrowNote.Anchor + moved));
            c.Undo();
        }
        else Check("a screenshot's grip is placed", () => false);

        // Its own bin takes the picture and what is drawn on it - never the comment beside it.
        c.Hover(Mid(shot.Rect), Slack, false, true);
        if (c.ControlPointForTest(id, CanvasController.ControlPart.Trash) is { } bin)
        {
            Click(c, bin);
            Check("its own bin takes the shot and what is drawn on it, never the comment beside it",
                () => c.Markup.FindShot(id) == null && c.Find(note.Id) != null && c.Find(arrow.Id) == null);
            c.Undo();
        }
        else Check("a screenshot's bin is placed", () => false);

        for (int i = 0; i < 16 && !Same(c.Markup, before); i++) c.Undo();
        Check($"and Undo takes the comment and the arrow away again ({c.Markup.Items.Count} marks)",
            () => Same(c.Markup, before));
    }

    static bool Same(Markup a, Markup b) =>
        a.Shots.SequenceEqual(b.Shots) && a.Items.SequenceEqual(b.Items);

    /// <summary>What a comment and its shot stay to one another: a comment typed as a shot comes in
    /// is linked to it and keeps that link in the saved canvas; dragged by its tab the shot takes it
    /// along, while its own grip and its own bin leave it where it is.</summary>
    static void LinkedComment()
    {
        var c = Canvas(true);
        var before = c.Markup;

        // A comment typed as a shot is put in is linked to that shot.
        var id = c.AddShot(new ShotImage(Picture(720, 320, new SKColor(246, 236, 216)), 2),
            new Rct(0, 0, 360, 160), new Sz(2000, 1200));
        c.OfferText(id);
        var editing = c.Editing;
        Type(c, "typed as it came in");
        if (editing is not { } note0 || c.Find(note0) is not { } note || c.Markup.FindShot(id) is not { } shot)
        {
            Check($"a comment typed as a shot comes in (editing {editing != null})", () => false);
            return;
        }
        Check($"the comment typed as a shot comes in is linked to that shot, saved with the canvas " +
            $"(linked {note.ShotId == id}, on a shot {c.Markup.ShotAt(note.Anchor) != null})",
            () => note.ShotId == id && c.Markup.ShotAt(note.Anchor) == null
                && !c.Markup.Marks(id).Contains(note.Id)
                // What the shot carries with it, kept through the saved canvas.
                && c.Markup.CarriedBy(id).Contains(note.Id)
                && Markup.FromJson(JsonNode.Parse(FoundationJson.Write(c.Markup.ToJson(),
                    FoundationJson.NumberStyle.Compact))!.AsObject(), null)[note.Id]?.ShotId == id);

        // One typed beside it later is not linked.
        var at = Free(c, new Pt(shot.Rect.MinX + 20, shot.Rect.MaxY + 120), new Pt(shot.Rect.MinX + 20, shot.Rect.MinY - 140),
            new Pt(shot.Rect.MaxX + 120, shot.Rect.MidY), new Pt(shot.Rect.MinX - 420, shot.Rect.MidY));
        Click(c, at);
        Type(c, "typed beside it later");
        var later = c.Markup.Items.LastOrDefault(i => i.String == "typed beside it later");
        Check("a comment typed beside it later is not linked",
            () => later is { ShotId: null } && !c.Markup.CarriedBy(id).Contains(later.Id));

        var moving = new Pt(30, 260);

        // Dragged by its tab, the shot takes the comment typed with it.
        c.Hover(Mid(shot.Rect), Slack, false, true);
        if (c.GroupTab(id) is { } tab && c.GroupBox(id) is { } box)
        {
            Check($"its group box takes in that comment ({box})", () => box.Contains(note.Anchor));
            Draw(c, id, box, tab);
            Drag(c, Mid(tab), moving, CanvasController.Mods.Ctrl);
            var moved = c.Markup.FindShot(id).Rect.Origin - shot.Rect.Origin;
            var noteMoved = (c.Find(note.Id)?.Anchor ?? note.Anchor) - note.Anchor;
            var laterMoved = later == null ? Pt.Zero : (c.Find(later.Id)?.Anchor ?? later.Anchor) - later.Anchor;
            Check($"dragged by its tab, the shot takes the comment typed with it " +
                $"(shot {moved.X:0.###}, {moved.Y:0.###}; comment {noteMoved.X:0.###}, {noteMoved.Y:0.###}; " +
                $"later one {laterMoved.X:0.###}, {laterMoved.Y:0.###})",
                () => moved.Distance(moving) < 1 && Near(c.Find(note.Id)?.Anchor, note.Anchor + moved)
                    && later is { } l && Near(c.Find(l.Id)?.Anchor, l.Anchor));
            c.Undo();
        }
        else Check("a tab on the new shot", () => false);

        // Its own grip goes alone.
        c.Hover(Mid(shot.Rect), Slack, false, true);
        if (c.ControlPointForTest(id, CanvasController.ControlPart.Grip) is { } grip)
        {
            Drag(c, grip, moving, CanvasController.Mods.Ctrl);
            var moved = c.Markup.FindShot(id).Rect.Origin - shot.Rect.Origin;
            Check($"by its own grip the shot goes alone, the comment typed with it staying put " +
                $"({moved.X:0.#}, {moved.Y:0.#})",
                () => moved.Distance(moving) < 1 && c.Find(note.Id)?.Anchor == note.Anchor);
            c.Undo();
        }
        else Check("a grip on the new shot", () => false);

        // Its own bin takes the shot alone, leaving the comment.
        c.Hover(Mid(shot.Rect), Slack, false, true);
        if (c.ControlPointForTest(id, CanvasController.ControlPart.Trash) is { } bin)
        {
            Click(c, bin);
            Check("its own bin takes the shot alone, never the comment typed with it",
                () => c.Markup.FindShot(id) == null && c.Find(note.Id) != null);
            c.Undo();
        }
        else Check("a bin on the new shot", () => false);

        for (int i = 0; i < 16 && !Same(c.Markup, before); i++) c.Undo();
        Check($"and Undo takes that shot and its comment away again ({c.Markup.Shots.Count} shots)",
            () => Same(c.Markup, before));
    }

    /// <summary>The shot and its comment in a picture of their own.</summary>
    static void Draw(CanvasController c, Guid id, Rct box, Rct tab)
    {
        try
        {
            var everything = Rct.UnionAll(c.Markup.Shots.Select(s => s.Rect)).Union(box);
            var area = everything.Inset(-60, -60);
            using var surface = SKSurface.Create(new SKImageInfo((int)(area.Width * 2), (int)(area.Height * 2)));
            var canvas = surface.Canvas;
            canvas.Clear(new SKColor(255, 255, 255));
            canvas.Scale(2);
            canvas.Translate((float)-area.X, (float)-area.Y);
            var scene = c.Scene(true, false);
            CanvasWindow.Page(canvas, scene, c.Markup.Shots, 1, true);
            Renderer.DrawOver(canvas, scene, c.Layouts(), true);
            CanvasWindow.DrawGroupBox(canvas, box, tab, true, 1);
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(Path.Combine(folder, "markup-linked-comment.png"), data.ToArray());
            Check("markup-linked-comment.png drawn", () => File.Exists(Path.Combine(folder, "markup-linked-comment.png")));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
        {
            AppLog.Write($"markup check: {"markup-linked-comment.png"} not written ({ex.Message})");
        }
    }
}
