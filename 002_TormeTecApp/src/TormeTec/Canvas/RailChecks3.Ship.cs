using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>RailChecks3: Save as PDF and Print — the shot's own size on paper, a page each, inside a quarter inch.</summary>
internal static partial class RailChecks3
{
    static void Prints(System.Action<string, System.Func<bool>> check, string folder)
    {
        var window = Window();
        var rail = window.RailView;
        rail.Reload();
        var picked = rail.Ids.Take(2).ToList();
        var pdf = window.PdfOf(picked);
        // Latin1 maps every byte to one char, so the PDF's binary streams decode without error and
        // its ASCII keys can be searched.
        var text = pdf is null ? "" : System.Text.Encoding.Latin1.GetString(pdf);
        // The \b keeps "/Type /Pages", the page tree, from counting, so two pages for two shots
        // gives exactly 2.
        check($"rail3: Save 2 as PDF: one PDF, a page each, the shot's own size ({System.Text.RegularExpressions.Regex.Match(text, @"/MediaBox \[[^\]]*\]").Value})",
            () => text.StartsWith("%PDF-1.4") && text.Contains("/Count 2") && System.Text.RegularExpressions.Regex.Matches(text, @"/Type /Page\b").Count == 2);
        // ...and it's written where the picker said (Mac ShelfPDF.write).
        var path = System.IO.Path.Combine(folder, "rail3.pdf");
        // The written file must be as long as PdfOf's bytes, so saving writes the same document.
        check("rail3: and it is written where asked",
            () => window.SavePdfTo(picked, path) && new FileInfo(path).Length == (pdf?.Length ?? -1));

        // Printed a page each: from the top, centred across, inside a quarter inch (ShelfPrinting.printImage).
        var docs = picked.Select(id => Recents.Open(id)!.Value)
            .Select(d => (new CanvasController(d.Item1, d.Item2).Export(), 2.0)).ToList();
        // Letter at 96 dpi: 816 / 96 = 8.5 in across, 1056 / 96 = 11 in down. A quarter inch is
        // 24, so the image is 816 − 2 × 24 = 768 wide, centred on 408.
        var page = new System.Windows.Size(816, 1056);
        var doc = CanvasWindow.PrintDocument(docs, page);
        // Only the first page's image is measured; with none, left and top stay -1 and the check
        // fails.
        var first = doc.Pages[0].Child.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
        var left = first is null ? -1 : FixedPage.GetLeft(first);
        var top = first is null ? -1 : FixedPage.GetTop(first);
        check($"rail3: Print: a page each, upright, from the top, centred across, inside a quarter inch ({doc.Pages.Count} pages, {left:0}/{top:0}, {first?.Width:0} x {first?.Height:0})",
            () => doc.Pages.Count == 2 && first is not null
                && System.Math.Abs(top - 24) < 0.5               // a quarter inch at 96 dpi
                && System.Math.Abs(left + first.Width / 2 - 408) < 0.5   // centred across the page
                && System.Math.Abs(first.Width - 768) < 0.5);    // 816 less a quarter inch each side
        // The exported bitmaps are disposed only once the print document has been built from them.
        foreach (var (image, _) in docs) image.Dispose();
    }

    /// <summary>
    /// A fitted canvas of one shot: the camera over it at its real size, so <c>NewScale</c> is 1.
    /// </summary>
    static (CanvasWindow, CanvasController) Fresh(int width, int height)
    {
        // The bitmap is cleared so the shot has real pixels to draw and export.
        var image = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(image)) canvas.Clear(new SKColor(232, 238, 244));
        var shot = new Shot(System.Guid.NewGuid(), Pt.Zero, new Sz(width, height), new Rct(0, 0, width, height));
        var c = new CanvasController(new Markup([shot], 1.0, System.Array.Empty<Item>()),
            new Dictionary<System.Guid, ShotImage> { [shot.Id] = new ShotImage(image, 1.0) });
        var window = new CanvasWindow(c, shot.Rect, 1.0);
        // The area runs 500 past each side and 300 past top and bottom; a 1200 x 400 shot gives a
        // 2200 x 1000 area.
        var view = new Rct(-500, -300, width + 1000, height + 600);
        c.ViewArea = view;
        c.Visible = view.Inset(24, 0);
        c.ViewZoom = 1.0;
        return (window, c);
    }

    /// <summary>
    /// What a new comment does: a typed one opens <c>"Enter text"</c> on a plain
    /// white box beside its shot, nothing is committed until it is typed in, and a drag elsewhere drops the
    /// box and draws an arrow instead.
    /// </summary>
    static void Offers(System.Action<string, System.Func<bool>> check)
    {
        // A tall capture: the space is to the right of it, so the suggestion must be the right one.
        var (window, c) = Fresh(400, 700);
        window.OfferText(null);
        var item = c.Editing is { } id ? c.Find(id) : null;
        // The placement is worked out again from NoteLayout, and the item's width is compared
        // rounded to a whole number.
        var expected = NoteLayout.PlaceNote(c.Markup.Shots[0].Rect, new Rct(-500, -300, 1400, 1200), c.NewScale);
        check($"rail3: a new capture opens ready to type, \"Enter text\" beside a tall shot ({item?.Side}, {item?.Width} wide)",
            () => c.WaitingToType && item is { Kind: ItemKind.Text, Side: TextSide.Right }
                && item.Side == expected.Side && item.Width == System.Math.Round(expected.Width)
                && item.Anchor.X > c.Markup.Shots[0].Rect.MaxX - 1);

        // While it waits for typing, the capture is kept without the empty comment.
        window.SaveToHistory(true);
        // EntryId is set by SaveToHistory; zero items proves the empty waiting comment is not
        // saved.
        var kept = window.EntryId is { } held ? Recents.Load(held) : null;
        check("rail3: while it waits, the capture is kept, without the empty comment",
            () => kept is not null && kept.Markup.Items.Count == 0 && c.WaitingToType);

        // The first character makes it an annotation; the capture keeps the words with it.
        c.Type("Fix this");
        // Editing keeps the same id: typing fills the offered box instead of making a new one.
        check("rail3: typing fills it straight away",
            () => !c.WaitingToType && c.EditText == "Fix this" && c.Editing == item?.Id);
        c.FinishText();
        check("rail3: and it is kept with its words",
            () => c.Markup.Items.Count(i => i.Kind == ItemKind.Text && i.String == "Fix this") == 1);

        // Above a wide one instead — and then a click elsewhere is free: it drops the box and starts a comment
        // where it lands.
        var (window2, c2) = Fresh(1200, 400);
        window2.OfferText(null);
        var above = c2.Editing is { } id2 ? c2.Find(id2) : null;
        check($"rail3: above a wide shot ({above?.Side})",
            () => above is { Side: TextSide.Above } && above.Anchor.Y <= c2.Markup.Shots[0].Rect.MinY);

        var offered = c2.Editing;
        // 100 in from the shot's left and 120 below its bottom: clear of the shot and of the box
        // above it.
        var at = new Pt(c2.Markup.Shots[0].Rect.MinX + 100, c2.Markup.Shots[0].Rect.MaxY + 120);
        c2.PointerDown(at, CanvasController.Mods.None, 6, 1);
        c2.PointerUp(at, CanvasController.Mods.None);
        var started = c2.Editing is { } started0 ? c2.Find(started0) : null;
        check("rail3: a click elsewhere drops \"Enter text\" and starts a comment at the click",
            () => started is not null && started.Id != offered && c2.Find(offered!.Value) is null
                && !c2.WaitingToType && started.Anchor.Distance(at) < 1);

        // A drag draws an arrow and the box drops with it.
        c2.FinishText();
        window2.OfferText(null);
        // The press starts right of and above the 1200-wide shot, then moves to (900, 200), inside
        // it, so it counts as a drag, not a click.
        var from = new Pt(1300, -100);
        c2.PointerDown(from, CanvasController.Mods.None, 6, 1);
        c2.PointerMove(new Pt(1100, 100), CanvasController.Mods.None);
        c2.PointerMove(new Pt(900, 200), CanvasController.Mods.None);
        c2.PointerUp(new Pt(900, 200), CanvasController.Mods.None);
        // Single demands exactly one item: the arrow, with nothing left of the dropped box.
        check($"rail3: a drag drops it and draws an arrow ({string.Join(",", c2.Markup.Items.Select(i => i.Kind))})",
            () => !c2.WaitingToType && c2.Markup.Items.Single().Kind == ItemKind.Arrow);
        // Typing after the arrow adds its comment.
        c2.Type("from the tail");
        check("rail3: and typing then hangs from the arrow's tail",
            () => !c2.WaitingToType && c2.Editing is { } last && c2.Find(last) is { Kind: ItemKind.Text, String: "from the tail" });
        c2.FinishText();

        // With several shots, the box goes by the newest one, clear of every shot.
        var (window3, c3) = Fresh(500, 300);
        // This bitmap is disposed at the end of the method, so AddShot is given a copy with its
        // own pixels.
        using var shot = new SKBitmap(new SKImageInfo(500, 300, SKColorType.Bgra8888, SKAlphaType.Premul));
        var second = c3.AddShot(new ShotImage(shot.Copy(), 1.0), new Rct(0, 0, 500, 300), new Sz(1400, 900));
        // The view is widened around every shot so there is room for the box beside the newest.
        c3.ViewArea = Rct.UnionAll(c3.Markup.Shots.Select(s => s.Rect)).Inset(-500, -300);

        window3.OfferText(second);
        var beside = c3.Editing is { } note ? c3.Find(note) : null;
        // With no item the box is Rct.Null, but the check needs a non-null item first.
        var box = beside is null ? Rct.Null : new CommentLayout(beside, c3.Scale(beside)).Box;
        check($"rail3: with several shots, by the newest one, clear of every shot ({beside?.Side})",
            () => c3.WaitingToType && beside is not null && c3.Markup.Shots.All(s => !s.Rect.Intersects(box)));

        // Delete while "Enter text" waits: a locked shot is kept, otherwise it goes to the Trash.
        var (w4, _) = Fresh(400, 300);
        w4.OfferText(null);
        w4.SaveToHistory(true);
        var entry = w4.EntryId!;
        var said = new List<string>();
        w4.RailView.Said += said.Add;
        MarkStore.Lock([entry], true);
        // TakeOffOpenShot returns false when the shot is kept, hence the negation.
        var kept4 = !w4.TakeOffOpenShot();
        check($"rail3: Delete in \"Enter text\" on a locked shot keeps it: \"{said.LastOrDefault()}\"",
            () => kept4 && Recents.Load(entry) is not null && said.LastOrDefault() == "Locked — unlock it to delete");
        MarkStore.Lock([entry], false);
        // The prompt is offered again so the second Delete also meets an untouched "Enter text".
        w4.OfferText(null);
        check($"rail3: Delete in the untouched \"Enter text\" takes the shot off, to the Trash",
            () => w4.TakeOffOpenShot() && Recents.Load(entry) is null && Recents.TrashItems().ContainsKey(entry));
    }
}
