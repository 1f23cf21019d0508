using SkiaSharp;
using TormeTec.App.Capture;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// Several shots on one canvas, and which is on top: a shot added joins beside the others and on top of
/// them, as one undo step; Bring to Front raises one above the rest and says when there is nothing to
/// raise; where shots overlap, the click and the frame go to the one drawn on top; and the order is kept
/// in canvas.json.
/// </summary>
internal static class StackingChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        using var red = Plain(800, 600, new SKColor(220, 60, 60));
        using var blue = Plain(600, 400, new SKColor(40, 110, 230));
        using var green = Plain(600, 400, new SKColor(40, 170, 90));

        var (markup, images) = CaptureSession.Document(new ShotImage(red, 2), new Rct(0, 0, 400, 300));
        var c = new CanvasController(markup, images) { Visible = new Rct(0, 0, 1400, 900) };
        var first = c.Markup.Shots[0].Id;

        var second = c.AddShot(new ShotImage(blue, 2), new Rct(0, 0, 300, 200), new Sz(1400, 900));
        var a = c.Markup.FindShot(first)!.Rect;
        var b = c.Markup.FindShot(second)!.Rect;
        check($"stacking: a shot added joins beside the first, clear of it, drawn last ({a} / {b})", () =>
            c.Markup.Shots.Count == 2 && !a.Intersects(b) && c.Markup.DrawOrder[^1].Id == second);

        c.Undo();
        var undone = c.Markup.Shots.Count;
        c.Redo();
        check("stacking: adding a shot is one undo step", () => undone == 1 && c.Markup.Shots.Count == 2);

        var raised = c.BringToFront(first);
        var again = c.BringToFront(first);
        check("stacking: Bring to Front draws the first shot over the second, and once on top there is nothing to do", () =>
            raised && !again && c.Markup.DrawOrder[^1].Id == first && c.Markup.DrawOrder[0].Id == second);

        // Two shots that overlap: the later one is on top until the other is raised.
        var under = new Shot(Pt.Zero, new Sz(300, 200), new Rct(0, 0, 300, 200));
        var over = new Shot(new Pt(150, 100), new Sz(300, 200), new Rct(150, 100, 300, 200));
        var pile = new CanvasController(new Markup([under, over], 1, []),
            new Dictionary<Guid, ShotImage> { [under.Id] = new(blue, 2), [over.Id] = new(green, 2) })
        { Visible = new Rct(0, 0, 1400, 900) };
        var middle = new Pt(225, 150);
        var topFirst = pile.Markup.ShotAt(middle)?.Id;
        var frameFirst = pile.ShotBorderAt(new Pt(150, 150), 4);
        pile.BringToFront(under.Id);
        var topAfter = pile.Markup.ShotAt(middle)?.Id;
        check("stacking: where two shots overlap, the click goes to the one on top, before and after it is raised", () =>
            topFirst == over.Id && topAfter == under.Id && frameFirst == over.Id);

        var saved = new CanvasFile(pile.Markup, 2, null, CanvasFile.ToCreated(DateTime.UtcNow), null, null).ToJson();
        var read = CanvasFile.Parse(saved).Markup;
        check("stacking: canvas.json keeps which shot is on top", () =>
            read.DrawOrder.Select(s => s.Id).SequenceEqual(pile.Markup.DrawOrder.Select(s => s.Id)) && read.DrawOrder[^1].Id == under.Id);
    }

    /// <summary>A picture of one colour.</summary>
    private static SKBitmap Plain(int width, int height, SKColor colour)
    {
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        bitmap.Erase(colour);
        return bitmap;
    }
}
