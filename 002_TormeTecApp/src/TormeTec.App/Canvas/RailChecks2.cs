/*
 * Runs the rail checks against a recents folder named rail2 under the given folder, with no
 * profile override, and resets the shelf to the Shots view with no project. The groups run in a
 * fixed order, because the later ones open, copy and combine the 75 captures that Thumbnails
 * saves. Keep saves one capture, and Window builds a small canvas window whose RailView and keys
 * the checks drive. Each check passes a label and a predicate to the callback; the label's numbers
 * are filled in when check is called. The finally block puts the recents overrides and shelf view
 * back even if a check throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>
/// Checks of the thumbnail rail: how many captures it lists, scrolling to the open shot,
/// Ctrl+A, archiving and its undo, Ctrl+D, Ctrl+E and Ctrl+V, project pictures and the
/// capture log. They run against a recents folder of their own.
/// </summary>
internal static class RailChecks2
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Both overrides are saved as one tuple so the finally block restores them exactly as they
        // were, null included.
        var saved = (Recents.FolderOverride, Recents.ProfileOverride);
        Recents.FolderOverride = Path.Combine(folder, "rail2");
        Recents.ProfileOverride = null;
        // Deletes whatever Recents.Root now resolves to, so the capture counts below start from
        // nothing.
        if (Directory.Exists(Recents.Root)) Directory.Delete(Recents.Root, true);
        // Shots view with no current project, so the rail lists every unarchived capture rather
        // than one project's.
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        try
        {
            // Order matters: Duplicates and Combines read rail.Ids, which are the captures
            // Thumbnails kept.
            Thumbnails(check);
            Duplicates(check);
            Combines(check);
            Pastes(check, folder);
            ProjectPictures(check);
            CaptureLogs(check, folder);
        }
        finally
        {
            (Recents.FolderOverride, Recents.ProfileOverride) = saved;
            ShelfStore.Showing = ShelfStore.View.Shots;
            ShelfStore.Current = null;
        }
    }

    /// <summary>
    /// Saves one 240x160 capture with a single arrow and returns what Recents.Save gives back,
    /// asserted not null. The fill varies with n; for n = 3 it is red 111, green 273 % 256 = 17,
    /// blue 200.
    /// </summary>
    static string Keep(int n)
    {
        var bitmap = new SKBitmap(new SKImageInfo(240, 160, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var sk = new SKCanvas(bitmap)) sk.Clear(new SKColor((byte)(n * 37 % 256), (byte)(n * 91 % 256), 200));
        var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(240, 160), new Rct(0, 0, 240, 160));
        var markup = new Markup(new[] { shot }, 1, new[] { Item.Arrow(new Pt(20, 20), new Pt(120, 90), 0, 2) });
        return Recents.Save(markup, new Dictionary<Guid, ShotImage> { [shot.Id] = new ShotImage(bitmap, 1) },
            bitmap, null, null, null, null, true)!;
    }

    /// <summary>
    /// A throwaway window around a 10x10 shot with no marks and no images, used for its rail and
    /// its key handlers.
    /// </summary>
    static CanvasWindow Window() => new(
        new CanvasController(new Markup(new[] { new Shot(Pt.Zero, new Sz(10, 10), new Rct(0, 0, 10, 10)) }, 1, Array.Empty<Item>()),
            new Dictionary<Guid, ShotImage>()), new Rct(0, 0, 10, 10), 1, null);

    static void Thumbnails(Action<string, Func<bool>> check)
    {
        const int total = 75; // past the 60 the strip shows, as a real folder of captures gets past it
        // The ids Keep returns are not needed; the rail reads the folder itself on Reload.
        for (var n = 0; n < total; n++) Keep(n);
        var rail = new Rail();
        rail.Reload();
        // MatchingIds counts every capture that matches, while Items holds only the ones the strip
        // shows, so 75 against 60 is expected.
        check($"rail2: {total} captures kept, the rail lists the first {60} ({rail.Items.Count} of {rail.MatchingIds.Count})",
            () => rail.MatchingIds.Count == total && rail.Items.Count == 60);

        // Opening a shot is what brings it into view. Only on a change of shot, not on every
        // refresh of the same list, which would jump back to it after the user has scrolled away.
        var opened = rail.Ids[0];
        // Passing an id marks that shot as open, which is what sets RevealedForTest.
        rail.Reload(opened);
        check("rail2: a shot opened is scrolled into view", () => rail.RevealedForTest);
        // Stepping to the last id makes the rail list everything up to it, which is why listed is
        // expected to equal all 75.
        rail.Step(rail.Ids[^1], 1); // the last shot
        var listed = rail.Items.Count;
        rail.Reload(opened); // and the same list reloaded
        check($"rail2: a refresh of the same list does not jump back to the open shot, and keeps the {listed} listed",
            () => !rail.RevealedForTest && rail.Items.Count == listed && listed == total);
        rail.Reload(rail.Ids[5]);
        check("rail2: another shot opened is scrolled into view", () => rail.RevealedForTest);
        // A search that matches nothing, then an empty one, counts as a new list, so the open shot
        // is revealed again and the strip is back to 60.
        rail.Search("nothing is called this");
        rail.Search("");
        check($"rail2: another list (a search, a project) starts again at the open one ({rail.Items.Count} listed)",
            () => rail.RevealedForTest && rail.Items.Count == 60);

        // Ctrl+A with the thumbnails in charge picks every shot, the ones past the 60 shown too.
        var window = Window();
        var thumbs = window.RailView;
        thumbs.Reload();
        var told = 0;
        thumbs.AllPicked += n => told = n;
        // Two thumbnail picks put the thumbnails in charge, so the following SelectAllKey goes to
        // the rail and not to the canvas.
        thumbs.Pick(thumbs.Ids[0], false, false, false);
        thumbs.Pick(thumbs.Ids[1], false, true, false);
        window.SelectAllKey();
        check($"rail2: Ctrl+A with thumbnails picked picks every shot, the unlisted ones too ({thumbs.Picked.Count} of {total})",
            () => thumbs.Picked.Count == total && thumbs.Items.Count == total && told == total);
        // The message is built from the count alone; with 75 it must read exactly as written.
        check($"rail2: and says so: \"{RailReveal.AllPicked(told)}\"",
            () => RailReveal.AllPicked(told) == $"{total} shots picked: Delete archives them, Ctrl+Delete deletes them");
        // Archived captures leave the Shots view, so MatchingIds should drop to zero.
        thumbs.ArchivePicked(thumbs.Picked, true);
        check($"rail2: then Delete archives them all ({thumbs.MatchingIds.Count} left in Shots)",
            () => thumbs.MatchingIds.Count == 0);
        thumbs.UndoLast();
        check("rail2: and Ctrl+Z brings them all back", () => thumbs.MatchingIds.Count == total);
        // With the thumbnails not in charge, Ctrl+A picks the canvas's marks instead.
        thumbs.Pick(thumbs.Ids[0], false, false, false);
        var marks = window.Controller.Markup.Items.Count;
        window.SelectAllKey();
        check($"rail2: with the thumbnails not in charge, Ctrl+A picks the canvas's marks instead ({window.Controller.Selected.Count} of {marks})",
            () => thumbs.Picked.Count == 1 && marks > 0 && window.Controller.Selected.Count == marks);
    }

    static void Duplicates(Action<string, Func<bool>> check)
    {
        // The picture is 1200x800 for a 600x400 shot at scale 2, so the copy is checked by bitmap
        // identity, not by size.
        var bitmap = new SKBitmap(new SKImageInfo(1200, 800, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var sk = new SKCanvas(bitmap)) sk.Clear(new SKColor(244, 244, 248));
        var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(600, 400), new Rct(0, 0, 600, 400));
        // Where it was taken travels with it to the copy.
        var source = new ShotSource { App = "Notepad", Bundle = "notepad.exe", Taken = CanvasFile.ToCreated(DateTime.UtcNow) };
        // Registered under the shot's id; the check below expects the copy's id to answer with the
        // same source.
        ShotSources.Set(shot.Id, source);
        var controller = new CanvasController(
            new Markup(new[] { shot }, 1, new[] { Item.Arrow(new Pt(100, 100), new Pt(220, 180), 0, 2) }),
            new Dictionary<Guid, ShotImage> { [shot.Id] = new ShotImage(bitmap, 2) })
        {
            // Visible and ViewArea are 1400x900 at zoom 1, so screen points land on the canvas
            // unchanged.
            Visible = new Rct(0, 0, 1400, 900), ViewArea = new Rct(0, 0, 1400, 900), ViewZoom = 1
        };
        controller.Arm(CanvasTool.Select);
        // The point (560, 360) lies inside the shot but away from the arrow between (100, 100) and
        // (220, 180), so the click picks the shot, not the mark.
        controller.PointerDown(new Pt(560, 360), CanvasController.Mods.None, 4, 1);
        controller.PointerUp(new Pt(560, 360), CanvasController.Mods.None);
        var picked = controller.PickedShots.Count == 1;
        var was = controller.Markup;
        // Returns how many shots were copied; the copy is found next as the one shot whose id
        // differs from the original.
        var made = controller.DuplicatePickedShots(new Sz(1280, 690));
        var copy = controller.Markup.Shots.FirstOrDefault(s => s.Id != shot.Id);
        check($"rail2: Ctrl+D with a shot picked copies it with its arrow ({controller.Markup.Shots.Count} shots, {controller.Markup.Items.Count} marks)",
            () => picked && made == 1 && controller.Markup.Shots.Count == 2 && controller.Markup.Items.Count == 2 && copy != null);
        check($"rail2: the copy stands beside the shot, not on it ({copy?.Rect.MinX:0},{copy?.Rect.MinY:0})",
            () => copy != null && !copy.Rect.Intersects(shot.Rect) && copy.Rect.Size == shot.Rect.Size);
        check("rail2: the copy has the shot's picture and where it was taken, and is picked",
            () => copy != null && ReferenceEquals(controller.Images[copy.Id].Image, bitmap)
                && ShotSources.Source(copy.Id) == source && controller.PickedShots.SequenceEqual(new[] { copy.Id }));
        controller.Undo();
        // was holds the markup from before the copy, so one Undo must bring back both its shots
        // and its items.
        check("rail2: one Undo takes the copy away",
            () => controller.Markup.Shots.SequenceEqual(was.Shots) && controller.Markup.Items.SequenceEqual(was.Items));
        controller.ClearSelection();
        // With nothing picked the count is 0 and no shot is added.
        check("rail2: nothing picked, no copy (a beep)",
            () => controller.DuplicatePickedShots(new Sz(1280, 690)) == 0);

        // Ctrl+D on a thumbnail makes a capture of the shot's own in the recents: a complete
        // new set with a new id, listed at the top of the rail and open in the editor.
        var window = Window();
        var rail = window.RailView;
        rail.Reload();
        // The last id the rail lists is the one copied.
        var first = rail.Ids[^1];
        // Filed in a project, so the copy can be checked to belong in the same one.
        var project = ShelfStore.AddProject("Rail check");
        var shelf = Recents.ShelfName(first);
        // ShelfName can come back null, and AddProject too, so filing is skipped in either case
        // and the project check then fails.
        if (shelf != null && project != null) ShelfStore.File(new[] { shelf }, project.Id);
        var before = Recents.Entries().Count;
        var made2 = window.DuplicateRows(new[] { first });
        var top = rail.Ids.FirstOrDefault();
        // `?? default` turns a null from Open into a tuple of nulls, so m and images are
        // null-checked inside the predicate.
        var (m, images) = Recents.Open(first) ?? default;
        var (copyMarkup, copyImages) = top != null ? Recents.Open(top) ?? default : default;
        check($"rail2: Ctrl+D on a thumbnail makes a capture of its own, at the top of the rail, and opens it ({made2}, "
            + $"{Recents.Entries().Count - before} new; top {top}, copied {first}, open {window.EntryId}, "
            + $"listed {string.Join(" ", rail.Ids.Take(3))})",
            () => made2 == 1 && Recents.Entries().Count == before + 1 && top != null && top != first && window.EntryId == top);
        check($"rail2: with the same marks and picture, new ids",
            () => m != null && copyMarkup != null && copyMarkup.Items.Count == m.Items.Count
                && copyMarkup.Shots.Count == m.Shots.Count && copyMarkup.Shots[0].Id != m.Shots[0].Id
                && copyImages!.Values.First().Image.Width == images!.Values.First().Image.Width);
        check("rail2: in the same project as the one it copies",
            () => project != null && top != null && Recents.ShelfName(top) is { } name
                && ShelfStore.Filed.GetValueOrDefault(name) == project.Id);
        // Removing the project keeps it from showing up in the groups that follow.
        if (project != null) ShelfStore.RemoveProject(project.Id, false);
    }

    static void Combines(Action<string, Func<bool>> check)
    {
        var window = Window();
        var rail = window.RailView;
        rail.Reload();
        var three = rail.Ids.Take(3).ToList();
        rail.Pick(three[0], false, false, false);
        // The second pick, with its first flag set, spans from three[0] to three[2], so all three
        // are picked.
        rail.Pick(three[2], true, false, false); // a range across the strip
        var before = Recents.Entries().Count;
        var made = window.CombinePicked();
        var combined = window.EntryId;
        var doc = combined != null ? Recents.Open(combined) : null;
        var rects = doc?.Markup.Shots.Select(x => x.Rect).ToList() ?? new List<Rct>();
        // Compares each rect with every later one; for three rects that is three pairs, 0-1, 0-2
        // and 1-2, none of which may overlap.
        var apart = rects.Count == 3 && rects.SelectMany((r, i) => rects.Skip(i + 1).Select(o => !r.Intersects(o))).All(x => x);
        check($"rail2: Ctrl+E makes one canvas of three thumbnails, every shot and mark, side by side ("
            + $"{doc?.Markup.Shots.Count} shots, {doc?.Markup.Items.Count} marks)",
            () => made == 3 && doc != null && doc.Value.Markup.Shots.Count == 3 && doc.Value.Markup.Items.Count == 3 && apart);
        var trash = Recents.TrashItems();
        // Three entries go to the Trash and one combined entry is added, so the net change is -2;
        // the format shows the sign either way.
        check($"rail2: it opens at the top of the rail and the three go to the Trash ({Recents.Entries().Count - before:+0;-0} entries)",
            () => rail.Ids.FirstOrDefault() == combined && Recents.Entries().Count == before - 2
                && three.All(trash.ContainsKey) && !three.Any(rail.Ids.Contains));
        rail.UndoLast();
        // Undo must also drop the combined canvas for good, not move it to the Trash, and reopen
        // the first of the three.
        check("rail2: one Ctrl+Z brings the three back and the combined canvas goes",
            () => Recents.Entries().Count == before && three.All(rail.Ids.Contains) && combined != null
                && !rail.Ids.Contains(combined) && Recents.TrashItems().ContainsKey(combined) is false
                && window.EntryId == three[0]);
        // One thumbnail picked means Ctrl+E has nothing to combine, and makes no capture.
        rail.Pick(three[1], false, false, false);
        // A single pick gives CombinePicked nothing to join, so it returns 0 and makes no capture.
        check("rail2: one thumbnail picked: Ctrl+E has nothing to combine (a beep)", () => window.CombinePicked() == 0);
    }

    static void Pastes(Action<string, Func<bool>> check, string folder)
    {
        // Ctrl+V with a picture copied opens it as a capture of its own, in its own size.
        var window = Window();
        var rail = window.RailView;
        rail.Reload();
        // The file sits in the check folder, outside the recents, so only the paste itself adds an
        // entry.
        var png = Path.Combine(folder, "rail2-paste.png");
        using (var bitmap = new SKBitmap(new SKImageInfo(300, 200, SKColorType.Bgra8888, SKAlphaType.Premul)))
        {
            using (var sk = new SKCanvas(bitmap)) sk.Clear(new SKColor(48, 144, 224));
            File.WriteAllBytes(png, Exporter.Png(bitmap, false));
        }
        try
        {
            // The importer reads the clipboard picture from this path while the override is set.
            Importer.ClipboardOverride = png;
            var before = Recents.Entries().Count;
            var pasted = window.PasteKey();
            var top = rail.Ids.FirstOrDefault();
            var opened = top != null ? Recents.Open(top) : null;
            var px = opened?.Images.Values.FirstOrDefault()?.Image;
            // The new capture must keep the pasted picture's own 300x200 pixels and be both at the
            // top and open.
            check($"rail2: Ctrl+V with a picture copied opens it as a capture of its own at the top ({px?.Width}x{px?.Height} px, "
                + $"{opened?.Markup.Shots[0].Rect.Width}x{opened?.Markup.Shots[0].Rect.Height} pt; top {top}, open {window.EntryId})",
                () => pasted && Recents.Entries().Count == before + 1 && window.EntryId == top && px != null && px.Width == 300 && px.Height == 200);
            // With words copied instead, a comment of them lands at the middle of the view,
            // and one Undo takes it away.
            Importer.ClipboardOverride = Path.Combine(folder, "rail2-no-picture.txt"); // a place with nothing at it
            // This path names no file, so there is no picture, and the override text stands in for
            // copied words.
            CanvasWindow.PasteTextOverride = "Check the total";
            // FinishText is called before the marks are counted, so the count taken is the one
            // Ctrl+V is expected to add to.
            window.Controller.FinishText();
            var marks = window.Controller.Markup.Items.Count;
            var words = window.PasteKey();
            // The pasted comment is expected to be the last item, text kind, with the copied
            // words, and the only one selected.
            var made = window.Controller.Markup.Items.LastOrDefault();
            check("rail2: Ctrl+V with words copied makes a comment of them, picked, in the middle of the view",
                () => words && window.Controller.Markup.Items.Count == marks + 1 && made != null
                    && made.Kind == ItemKind.Text && made.String == "Check the total"
                    && window.Controller.Selected.SetEquals(new[] { made.Id }));
            window.Controller.Undo();
            check("rail2: and one Undo takes it away", () => window.Controller.Markup.Items.Count == marks);
            // Nothing at all on the clipboard: a beep, and nothing changed.
            CanvasWindow.PasteTextOverride = "  ";
            check("rail2: nothing on the clipboard: Ctrl+V does nothing (a beep)", () => !window.PasteKey());
        }
        finally
        {
            // Clearing both overrides lets later code read the real clipboard; a failed delete of
            // the PNG is ignored.
            Importer.ClipboardOverride = null;
            CanvasWindow.PasteTextOverride = null;
            try { File.Delete(png); } catch (IOException) { }
        }
    }

    static void ProjectPictures(Action<string, Func<bool>> check)
    {
        // A busy project picture, past the old 60 kB, still comes out a PNG. Pixels of a few
        // random shades each are drawn until the file lands between 70 and 110 kB.
        var rand = new Random(7);
        // Both stay null if no shade count gives a PNG in range; the check then reports "?" and
        // fails.
        int? size = null;
        byte[]? made = null;
        // More shades per channel make the pixels less regular, so the PNG grows as the list goes
        // on; the first size in range is used.
        foreach (var levels in new[] { 4, 6, 8, 12, 16, 24, 32 })
        {
            using var bitmap = new SKBitmap(new SKImageInfo(256, 256, SKColorType.Rgba8888, SKAlphaType.Premul));
            // Spreads the random level evenly over 0 to 255; with 4 levels the shades are 0, 85,
            // 170 and 255.
            byte Shade() => (byte)(rand.Next(levels) * 255 / (levels - 1)); // a few shades each, few enough to pack
            for (var y = 0; y < bitmap.Height; y++)
                for (var x = 0; x < bitmap.Width; x++)
                    bitmap.SetPixel(x, y, new SKColor(Shade(), Shade(), Shade()));
            var n = Exporter.Png(bitmap, false).Length;
            // Sizes of 70000 bytes or less, or over 110000, are skipped and the next shade count
            // is tried.
            if (n is <= 70000 or > 110000) continue;
            size = n;
            made = ProjectImages.Normalize(bitmap, false);
            break;
        }
        // A PNG starts with the 8-byte signature whose first two bytes are 137 and 80, so more
        // than 8 bytes with those two means Normalize kept PNG.
        check($"rail2: a busy project picture of {size?.ToString() ?? "?"} bytes (over the old 60 kB) stays a PNG",
            () => made is { Length: > 8 } && made[0] == 137 && made[1] == 80);
    }

    static void CaptureLogs(Action<string, Func<bool>> check, string folder)
    {
        // Each capture leaves a line in capture.log, the way the Mac writes it.
        var saved = CaptureLog.FileOverride;
        // Redirected into the check folder so the real capture.log is not touched.
        CaptureLog.FileOverride = Path.Combine(folder, "capture.log");
        try
        {
            // Deleted first so the file holds exactly the two lines recorded here.
            if (File.Exists(CaptureLog.FilePath)) File.Delete(CaptureLog.FilePath);
            // The timings are rounded in the line, 38.2 to 38 and 71.6 to 72, and each display's
            // pixel size is listed, comma separated, after its count.
            CaptureLog.Record(38.2, 71.6, new[] { (2560, 1440), (1920, 1080) });
            CaptureLog.Record(12, 30, new[] { (1920, 1080) });
            // The first line must match in full, including a UTC timestamp ending in Z; the second
            // is checked only by its ending.
            var lines = File.ReadAllLines(CaptureLog.FilePath);
            check($"rail2: each capture adds a line to capture.log, as the Mac writes it ({(lines.Length != 0 ? lines[0] : "none")})",
                () => lines.Length == 2
                    && Regex.IsMatch(lines[0], @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ frozen in 38 ms, overlay up in 72 ms displays=2 pixels=2560x1440,1920x1080$")
                    && lines[1].EndsWith(" frozen in 12 ms, overlay up in 30 ms displays=1 pixels=1920x1080"));
        }
        finally { CaptureLog.FileOverride = saved; }
        // capture.log lives beside app.log.
        check($"rail2: capture.log lives beside app.log ({CaptureLog.FilePath})",
            () => Path.GetDirectoryName(CaptureLog.FilePath) == AppLog.Folder);
    }
}
