/*
 * Runs the rail checks against a throwaway history folder. Run saves the global stores (Recents
 * folder and profile overrides, MarkStore pins and locks, the clipboard override), points them at
 * fresh values, calls each check group in a fixed order and restores the saved values in a finally
 * block. The groups share state through that folder: Pins saves five entries with Keep, and the
 * later groups reload a rail over those same entries. Each group hands check a label and a
 * predicate; the label is built straight away, while the predicate is passed as a Func for check
 * to evaluate.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>
/// Pins, locks, archive, the thumbnail menu, combine, trash, send, print and the new-comment prompt; the Mac's keys are its rail.* defaults.
/// </summary>
internal static partial class RailChecks3
{
    public static void Run(System.Action<string, System.Func<bool>> check, string folder)
    {
        // Save everything the groups overwrite, so that the finally block can put it back even if
        // a group throws.
        var savedFolder = Recents.FolderOverride;
        var savedProject = Recents.ProfileOverride;
        var savedPinned = MarkStore.Pinned;
        var savedLocked  = MarkStore.Locked;
        var savedBoard   = Exporter.ClipboardOverride;
        Recents.FolderOverride     = Path.Combine(folder, "rail3");
        Recents.ProfileOverride    = null;
        // Deleting the root first means the rail holds only the entries these checks save. Ids
        // from an earlier run would shift every position the checks assert.
        if (Directory.Exists(Recents.Root)) Directory.Delete(Recents.Root, true);
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        MarkStore.Pinned   = new();
        MarkStore.Locked = new();
        // The clipboard goes to a file under the folder, so Sends can decode the copied picture
        // from disk.
        Exporter.ClipboardOverride = Path.Combine(folder, "rail3-clipboard.png");
        try
        {
            // The order matters. Pins creates the five entries that every later group reads
            // through rail.Ids. Each group is meant to leave pins, locks and the Shots view as it
            // found them for the next group.
            Pins(check);
            Locks(check);
            Menus(check);
            Combines(check);
            Trash(check);
            Sends(check, folder);
            Prints(check, folder);
            Offers(check);
        }
        finally
        {
            // Showing and Current are reset to Shots and null, not to values saved before the run.
            Recents.FolderOverride = savedFolder;
            Recents.ProfileOverride = savedProject;
            ShelfStore.Showing     = ShelfStore.View.Shots;
            ShelfStore.Current     = null;
            MarkStore.Pinned       = savedPinned;
            MarkStore.Locked     = savedLocked;
            Exporter.ClipboardOverride = savedBoard;
        }
    }

    /// <summary>A real entry, saved n seconds after a fixed time, so the ids run oldest to newest.</summary>
    static string Keep(int n, int width = 240, int height = 160)
    {
        // The tile is saved both as the shot's image and as the entry's thumbnail.
        var tile = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        // The colour depends on n: n = 1 gives (37, 91, 200) and n = 40 gives (200, 56, 200), so
        // each entry is told apart.
        using (var canvas = new SKCanvas(tile)) canvas.Clear(new SKColor((byte)(n * 37 % 256), (byte)(n * 91 % 256), 200));
        var shot = new Shot(System.Guid.NewGuid(), Pt.Zero, new Sz(width, height), new Rct(0, 0, width, height));
        var save = new Markup([shot], 1.0, [Item.Arrow(new Pt(20, 20), new Pt(120, 90), 0, 2)]);
        // Each id comes from a fixed base time plus n seconds, so a larger n is a newer entry.
        // Sends checks saved file names against that same time.
        var entry = Recents.NewId(new System.DateTime(2026, 11, 20, 10, 0, 0).AddSeconds(n));
        return Recents.Save(save, new Dictionary<System.Guid, ShotImage> { [shot.Id] = new ShotImage(tile, 2.0) }, tile, entry);
    }

    /// <summary>
    /// A window over a 10 × 10 placeholder shot with no images. The groups use it for its RailView
    /// and for window-level actions such as SendRows and CombineRows.
    /// </summary>
    static CanvasWindow Window() => new(
        new CanvasController(new Markup([new Shot(Pt.Zero, new Sz(10, 10), new Rct(0, 0, 10, 10))], 1.0,
            System.Array.Empty<Item>()), new System.Collections.Generic.Dictionary<System.Guid, ShotImage>()),
        new Rct(0, 0, 10, 10), 1.0);

    /// <summary>
    /// Keeps only the title from each menu entry. Rules show up as empty strings, which the order
    /// checks in Menus and Trash depend on.
    /// </summary>
    static List<string> Titles(Rail rail, IReadOnlyList<string> ids) =>
        Rail.MenuTitles(rail.MenuFor(ids)).Select(t => t.Item1).ToList();

    /// <summary>
    /// When the title is absent, FirstOrDefault returns a default tuple whose Item2 is false, so a
    /// missing item reads as greyed out.
    /// </summary>
    static bool Enabled(Rail rail, IReadOnlyList<string> ids, string title) =>
        Rail.MenuTitles(rail.MenuFor(ids)).FirstOrDefault(t => t.Item1 == title).Item2;

    // ---------- Pin ----------

    static void Pins(System.Action<string, System.Func<bool>> check)
    {
        // Keep(0) through Keep(4) are saved oldest to newest, so the rail should show them in
        // reverse.
        var ids = Enumerable.Range(0, 5).Select(i => Keep(i)).ToList();
        var rail = new Rail();
        var said = new List<string>();
        rail.Said += said.Add;
        rail.Reload();
        // Only the last four characters of each id go into the label, to keep it short.
        check($"rail3: five captures, newest first ({string.Join(" ", rail.Ids.Select(i => i[^4..]))})",
            () => rail.Ids.SequenceEqual(ids.AsEnumerable().Reverse()));

        // Pin the second one: it leads the rail, says so, and is kept as the Mac keeps it.
        rail.SetPinned([ids[1]], true);
        check($"rail3: Pin puts a shot at the top of the rail and says \"{said.LastOrDefault()}\"",
            () => rail.Ids[0] == ids[1] && said.LastOrDefault() == "Pinned to top");
        // The preference holds shelf names from Recents.ShelfName, not entry ids.
        var saved = Prefs.Raw("rail.pinned") as JsonArray;
        check($"rail3: kept as the Mac keeps it (rail.pinned: first shot ids, {saved?.ToJsonString()})",
            () => saved is { Count: 1 } && (string?)saved[0] == Recents.ShelfName(ids[1]));

        // A newer pin goes above the earlier one; the pin shows in the corner, the menu says "Unpin".
        rail.SetPinned([ids[3]], true);
        // Expected order: the newer pin ids[3], then the older pin ids[1], then the newest
        // unpinned entry ids[4].
        check("rail3: a newer pin goes above the earlier one",
            () => rail.Ids[0] == ids[3] && rail.Ids[1] == ids[1] && rail.Ids[2] == ids[4]);
        check($"rail3: a pinned thumbnail shows a pin ({string.Join(",", rail.MarksOn(ids[3]))})",
            () => rail.MarksOn(ids[3]).Contains("pin") && !rail.MarksOn(ids[4]).Contains("pin"));
        check("rail3: a pinned shot's menu says Unpin; several picked say Pin 2 Shots",
            () => Titles(rail, [ids[3]]).Contains("Unpin")
                && Titles(rail, [ids[3], ids[4]]).Contains("Pin 2 Shots")
                && Titles(rail, [ids[1], ids[3]]).Contains("Unpin 2 Shots"));

        // Ctrl+Z on the rail takes the last one back (Mac undoManager).
        rail.UndoLast();
        // Undo takes back only the second pin, which leaves ids[1] as the one pin and back at the
        // top.
        check("rail3: Ctrl+Z on the rail takes the last pin back",
            () => MarkStore.Pinned.Count == 1 && rail.Ids[0] == ids[1]);
        rail.SetPinned([ids[1]], false);
        // With no pins left, the rail returns to plain newest-first order, led by ids[4].
        check($"rail3: Unpin puts it back in its place and says \"{said.LastOrDefault()}\"",
            () => MarkStore.Pinned.Count == 0 && rail.Ids[0] == ids[4] && said.LastOrDefault() == "Unpinned");

        // Thirty at most, in and out of the menu (Mac CanvasToolbar.shelfPin).
        MarkStore.Pinned = Enumerable.Range(0, 29).Select(_ => System.Guid.NewGuid().ToString().ToUpperInvariant()).ToList();
        // With 29 pinned, two more would make 31, over the limit of 30. The title carries the
        // limit and the item is disabled.
        check("rail3: with 29 pinned, two more can't be: \"Pin 2 Shots (30 at most)\", greyed out",
            () => Titles(rail, [ids[0], ids[2]]).Contains("Pin 2 Shots (30 at most)")
                && !Enabled(rail, [ids[0], ids[2]], "Pin 2 Shots (30 at most)"));
        check("rail3: and Pin refuses them (a beep)", () => !rail.SetPinned([ids[0], ids[2]], true) && MarkStore.Pinned.Count == 29);
        // A single one brings the count to exactly 30, which is still allowed.
        check("rail3: one more still fits, the 30th",
            () => rail.SetPinned([ids[0]], true) && MarkStore.Pinned.Count == 30 && rail.Ids[0] == ids[0]);
        // Clearing the pins and reloading leaves a plain rail for Locks.
        MarkStore.Pinned = new(); rail.Reload();
    }

    // ---------- Lock ----------

    static void Locks(System.Action<string, System.Func<bool>> check)
    {
        var rail = new Rail();
        var said = new List<string>();
        rail.Said += said.Add;
        var deleted = new List<string>();
        // The handler records what the rail asks to delete and moves it to the trash, so the
        // checks can see which ids actually went.
        rail.Delete += ids => { deleted.AddRange(ids); foreach (var id in ids) Recents.Trash(id); };
        // Ids without a shelf name are dropped by OfType<string> before they reach ShelfStore.
        rail.Archive += (ids, on) => ShelfStore.Archive(ids.Select(Recents.ShelfName).OfType<string>().ToList(), on);
        rail.Reload();

        // After Pins clears its pins, these are the two newest entries from Pins.
        var locked = rail.Ids[0];
        var free = rail.Ids[1];
        rail.SetLocked([locked], true);
        check($"rail3: Lock locks a shot, says \"{said.LastOrDefault()}\" and shows a lock",
            () => MarkStore.IsLocked(locked) && said.LastOrDefault() == "Locked" && rail.MarksOn(locked).Contains("lock"));
        var saved = Prefs.Raw("rail.locked") as JsonArray;
        check("rail3: kept as the Mac keeps it (rail.locked: first shot ids, sorted)",
            () => saved is { Count: 1 } && (string?)saved[0] == Recents.ShelfName(locked));

        // The menu: "(Locked)" greyed out when only the locked one is picked, "Unlock" when all picked are
        // locked, and counts of the free ones when several are picked.
        check($"rail3: a locked shot's menu: \"Archive (Locked)\" and \"Delete (Locked)\" greyed out, \"Unlock\" ({string.Join(", ", Titles(rail, [locked]).Where(t => t.Length > 0).Take(4))})",
            () => Titles(rail, [locked]).Contains("Delete (Locked)") && !Enabled(rail, [locked], "Delete (Locked)")
                && Titles(rail, [locked]).Contains("Archive (Locked)") && !Enabled(rail, [locked], "Archive (Locked)")
                && Titles(rail, [locked]).Contains("Unlock"));
        // Delete and Archive count only the free shot, while Lock counts both picked shots.
        check("rail3: with a free one picked too: \"Delete 1 Shot\", \"Archive 1 Shot\", \"Lock 2 Shots\"",
            () => { var t = Titles(rail, [locked, free]);
                return t.Contains("Delete 1 Shot") && t.Contains("Archive 1 Shot") && t.Contains("Lock 2 Shots"); });

        // The menu leaves a locked shot alone (Mac deleteImage/archiveShelfImage skip it).
        rail.TrashPicked([locked]);
        // Both trash attempts go through the Delete handler, so an empty deleted list shows the
        // locked shot was filtered out before the handler ran.
        check($"rail3: Ctrl+Delete on a locked shot keeps it and says \"{said.LastOrDefault()}\"",
            () => deleted.Count == 0 && Recents.Load(locked) is not null && said.LastOrDefault() == "Locked — unlock it to delete");
        rail.ArchivePicked([locked], true);
        check($"rail3: Delete (archive) on a locked shot keeps it out of the Archive: \"{said.LastOrDefault()}\"",
            () => !ShelfStore.Archived.Contains(Recents.ShelfName(locked)) && said.LastOrDefault() == "Locked — unlock it to archive");
        // With a free one picked too, only the free one goes.
        rail.TrashPicked([locked, free]);
        // Only the free id reached the handler, and the message counts the one locked shot that
        // was left alone.
        check($"rail3: with a free one, only the free one goes: \"{said.LastOrDefault()}\"",
            () => deleted.SequenceEqual([free]) && Recents.Load(locked) is not null && said.LastOrDefault() == "1 locked shot kept");
        rail.UndoLast();
        rail.SetLocked([locked], false);
        check($"rail3: Unlock: \"{said.LastOrDefault()}\", and Delete takes it again",
            () => !MarkStore.IsLocked(locked) && said.LastOrDefault() == "Unlocked" && Titles(rail, [locked]).Contains("Delete"));
    }

    // ---------- The menu ----------

    static void Menus(System.Action<string, System.Func<bool>> check)
    {
        var window = Window();
        var rail = window.RailView;
        rail.Reload();
        var one = rail.Ids[0];

        var titles = Titles(rail, [one]);
        // The Mac's order (contextMenuActions): Send to ▸ / Copy, a rule, then Archive, Delete, Lock, Pin,
        // Move to Project, Duplicate, a rule, Print, Save as PDF.
        var tail = titles.SkipWhile(t => t.StartsWith("Send to ") || t == "Copy" || t == "").ToList();
        // The first item is either a send or a copy, followed by a rule. tail drops those leading
        // entries and compares the rest in order, including the second rule.
        check($"rail3: a thumbnail's menu is in the Mac's order ({string.Join(" | ", titles)})",
            () => (titles[0].StartsWith("Send to ") || titles[0] == "Copy") && titles[1] == ""
                && tail.SequenceEqual(["Archive", "Delete", "Lock", "Pin", "Move to Project", "Duplicate", "", "Print", "Save as PDF"]));

        var picked = rail.Ids.Take(3).ToList();
        var picked3 = Titles(rail, picked);
        // With several picked, each title takes the count, as in "Send 3 to" or "Copy 3 Shots".
        check($"rail3: three picked: {string.Join(" | ", picked3)}",
            () => (picked3[0].StartsWith("Send 3 to ") || picked3[0] == "Copy 3 Shots")
                && picked3.Contains("Combine 3 Shots") && picked3.Contains("Print 3 Shots")
                && picked3.Contains("Save 3 as PDF") && picked3.Contains("Duplicate 3 Shots")
                && picked3.Contains("Move 3 Shots to Project"));
    }

    // ---------- Combine ----------

    static void Combines(System.Action<string, System.Func<bool>> check)
    {
        var window = Window();
        var rail = window.RailView;
        rail.Reload();
        var ids = rail.Ids;

        // The combine inherits the Marks: one pinned first shot leaves the result pinned where it was, and a
        // locked shot carries over.
        rail.SetPinned([ids[2]], true);
        // Pinning ids[0] after ids[2] makes it the newer pin, at index 0 of MarkStore.Pinned. The
        // combined entry is expected to take that place.
        rail.SetPinned([ids[0]], true);
        rail.SetLocked([ids[1]], true);
        // CombineRows returns how many rows it merged. Only when both were merged is the window's
        // EntryId taken as the new entry.
        string? made = window.CombineRows([ids[0], ids[1]]) == 2 ? window.EntryId : null;
        string? name = made is null ? null : MarkStore.Name(made);
        check($"rail3: a Combine with a pinned shot and a locked one is pinned and locked, where the pin was " +
              $"({string.Join(" ", MarkStore.Pinned.Select(p => p[..4]))})",
            () => made is not null && MarkStore.Pinned.IndexOf(name!) == 0 && MarkStore.Locked.Contains(name!)
                && rail.Ids[0] == made);
        // Undo and cleared marks leave the rail unpinned and unlocked for Trash and Sends.
        rail.UndoLast();
        MarkStore.Pinned = new(); MarkStore.Locked = new();
        rail.Reload();
    }

    // ---------- Trash ----------

    static void Trash(System.Action<string, System.Func<bool>> check)
    {
        // Keep(40) is newer than the five entries from Pins, and it goes straight to the trash.
        var id = Keep(40);
        Recents.Trash(id);
        // A Rail built after this reads the Trash view, so the trashed entry shows.
        ShelfStore.Showing = ShelfStore.View.Trash;
        var rail = new Rail();
        rail.Reload();
        var titles = Titles(rail, [id]);
        // A trashed shot's menu ends with when it goes for good, greyed out.
        check($"rail3: a shot's menu in the Trash ends \"Goes for good in 3 days\" ({string.Join(" | ", titles)})",
            () => titles.SequenceEqual(["Put Back", "Delete Now…", "", "Goes for good in 3 days"])
                && !Enabled(rail, [id], "Goes for good in 3 days"));
        // This falls back to the same id if the trash holds nothing else.
        var two = rail.Ids.FirstOrDefault(x => x != id) ?? id;
        var t2 = Titles(rail, [id, two]);
        check("rail3: several picked in the Trash: no note",
            () => t2.All(t => !t.StartsWith("Goes for good")));
        // Sends and the later groups build rails that read the Shots view, so it is put back here.
        ShelfStore.Showing = ShelfStore.View.Shots;
    }

}
