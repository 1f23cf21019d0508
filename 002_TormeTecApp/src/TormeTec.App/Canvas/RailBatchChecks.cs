using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TormeTec.App.History;
using TormeTec.Core;
using static TormeTec.Core.Shelves;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>
/// Checks about what rides with a shot from the rail : the
/// projects dash where an empty project used to stand and a new project had a
/// space in its count, saving the picked thumbnails where Ctrl+S used to save
/// one shot, combine keeping the project it was in, and a project's Archive
/// moving everything in it rather than only what was open. Done here while
/// every project in the user's own is this round's batch, removed and put back
/// the same way RailComingChecks puts the canvas back.
/// </summary>
internal static class RailBatchChecks
{
    /// <summary>
    /// A no-op until Run sets it, so a Check made outside Run reports nothing.
    /// </summary>
    private static Action<string, Func<bool>> check = static (_, _) => { };
    private static void Check(string name, Func<bool> test) => check(name, test);

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        RailBatchChecks.check = check;
        // Every global the round changes is captured first, so the finally block can put each one
        // back whether the round passes, fails or throws.
        string? over = Recents.FolderOverride, prof = Recents.ProfileOverride;
        bool paused = Prefs.HistoryPaused;
        var shelf = ShelfStore.Take();
        ShelfStore.View showing = ShelfStore.Showing;
        string? current = ShelfStore.Current;
        string? saveOverride = Exporter.SaveFolderOverride;
        Recents.FolderOverride = Path.Combine(folder, "railbatch");
        Recents.ProfileOverride = null;
        // The history folder starts empty. The counts below (3 in Batch design, at least 6 in All
        // shots, 2 in Batch web) hold only if no earlier shots are listed.
        if (Directory.Exists(Recents.Root)) Directory.Delete(Recents.Root, true);
        Prefs.HistoryPaused = false;
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        CanvasWindow? left = null;
        // Only these exception types become a single failed check; any other type propagates, and
        // the finally block still restores state.
        try { left = Round(folder); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NullReferenceException or ArgumentException or KeyNotFoundException)
        {
            Check("rail batch: the checks ran to the end (" + ex.GetType().Name + ": " + ex.Message + ")", () => false);
        }
        finally
        {
            // This is null when Round threw, so only a window that Round returned is closed here.
            left?.Close();
            Exporter.SaveFolderOverride = saveOverride;
            ShelfStore.Restore(shelf);
            ShelfStore.Showing = showing;
            ShelfStore.Current = current;
            Recents.FolderOverride = over;
            Recents.ProfileOverride = prof;
            Prefs.HistoryPaused = paused;
        }
    }

    /// <summary>A shot in history from a raster in memory, like the other
    /// phase 1.64 checks ; distinct pixels make the thumbnails distinguishable.</summary>
    static string Keep(int n, DateTime taken)
    {
        var bmp = new SKBitmap(new SKImageInfo(240, 160, SKColorType.Bgra8888, SKAlphaType.Premul));
        // The colour comes from n, so each shot draws differently; for example, n = 3 gives (111,
        // 17, 200) and n = 0 gives (0, 0, 200).
        using (var c = new SKCanvas(bmp)) c.Clear(new SKColor((byte)(n * 37 % 256), (byte)(n * 91 % 256), 200));
        var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(240, 160), new Rct(0, 0, 240, 160));
        return Recents.Save(new Markup(new[] { shot }, 1,
            new[] { Item.Arrow(new Pt(20, 20), new Pt(120, 90), 0, 2) }),
            new Dictionary<Guid, ShotImage> { [shot.Id] = new(bmp, 1) }, bmp, Recents.NewId(taken));
    }

    static string Name(string id) => Recents.ShelfName(id);

    static CanvasWindow Round(string folder)
    {
        DateTime start = DateTime.Now.AddMinutes(-30);
        var design = ShelfStore.AddProject("Batch design", null);
        var web = ShelfStore.AddProject("Batch web", null);
        var none = ShelfStore.AddProject("Batch none", null);
        // Six shots: d (0–2) go into Batch design, c (3) stays in no project and wb (4–5) go into
        // Batch web. Batch none gets nothing.
        List<string> d = Enumerable.Range(0, 3).Select(i => Keep(i, start.AddSeconds(i))).ToList();
        string c = Keep(3, start.AddSeconds(3));
        List<string> wb = Enumerable.Range(4, 2).Select(i => Keep(i, start.AddSeconds(i))).ToList();
        ShelfStore.File(d.Select(Name).ToList(), design.Id);
        ShelfStore.File(wb.Select(Name).ToList(), web.Id);

        // a window only to hold the strip and the canvas
        var w = new CanvasWindow(new CanvasController(
            new Markup(new[] { new Shot(Pt.Zero, new Sz(10, 10), new Rct(0, 0, 10, 10)) },
                1, Array.Empty<Item>()), new Dictionary<Guid, ShotImage>()),
            new Rct(0, 0, 10, 10), 1, null);
        w.Show();
        w.OpenEntry(d[0]);
        w.RelistForTest();
        RailComingChecks.Until(() => w.RailForTest.Ids.Count >= 6, 5);
        ProjectStrip strip = w.Projects;
        strip.SetExpanded(true);
        // This relists again after expanding, then forces layout so the tiles have sizes and
        // positions before they are measured.
        w.RelistForTest();
        strip.UpdateLayout();
        RailComingChecks.Until(() => strip.TileOf(none.Id) != null
            && ProjectStrip.CountOfForTest(strip.TileOf(none.Id)!) != null, 3);

        // 11. a project with nothing in it reads the same as the real strip's
        // Archive and Trash : a dash where a count goes ; a new project still
        // has no shots, so this one's count is exactly that.
        Dictionary<string, FrameworkElement> rows = strip.TilesForTest
            .Where(t => (string?)t.Tag is "Archive" or "Trash")
            .ToDictionary(t => (string)t.Tag!, t => t);
        string? noneCount = CountText(strip.TileOf(none.Id));
        string? designCount = CountText(strip.TileOf(design.Id));
        string? archiveCount = CountText(rows.GetValueOrDefault("Archive"));
        string? trashCount = CountText(rows.GetValueOrDefault("Trash"));
        // The dash is an en dash and is compared exactly, not a hyphen.
        Check($"projects dash: a project row with no shots shows \"–\" in the count column, one with shots its number ({noneCount}, {designCount})",
            () => noneCount == "–" && designCount == "3");
        Check($"projects dash: the Archive and Trash rows show nothing when empty, not a dash ({archiveCount ?? "none"}, {trashCount ?? "none"})",
            () => archiveCount == null && trashCount == null);
        Check("projects dash: All shots with none would show it too, and \"+\" never (Core ProjectStripCount)",
            () => ProjectStripCount.Text(0, ProjectStripCount.Row.All) == "–"
                && ProjectStripCount.Text(0, ProjectStripCount.Row.Add) == null);
        TextBlock? dashTile = strip.TileOf(none.Id) is { } dashFe ? ProjectStrip.CountOfForTest(dashFe) : null;
        TextBlock? threeTile = strip.TileOf(design.Id) is { } threeFe ? ProjectStrip.CountOfForTest(threeFe) : null;
        Rect Nrect(FrameworkElement e) => new(e.TranslatePoint(new System.Windows.Point(0, 0), strip),
            new System.Windows.Size(e.ActualWidth, e.ActualHeight));
        // A missing tile gives NaN, and any comparison with NaN is false, so the alignment check
        // fails rather than passing.
        double dashRight = dashTile is null ? double.NaN : Nrect(dashTile).Right;
        double numberRight = threeTile is null ? double.NaN : Nrect(threeTile).Right;
        Check($"projects dash: right-aligned like the numbers (right edges {dashRight:0.#} and {numberRight:0.#})",
            () => Math.Abs(dashRight - numberRight) <= 1.0);
        string spoken = strip.TileOf(none.Id) is { } dt ? AutomationProperties.GetName(dt) : "";
        string spokenThree = strip.TileOf(design.Id) is { } tt ? AutomationProperties.GetName(tt) : "";
        Check($"projects dash: Narrator hears an empty project's tile say no shots (\"{spoken}\", \"{spokenThree}\")",
            () => spoken == "Batch none, no shots" && spokenThree == "Batch design, 3 shots");
        RailPolishChecks.SaveAlone(strip, 272, 520, Path.Combine(folder, "projects-dash.png"),
            RailLook.Window(Theme.Current));
        // the strip collapsed again for the rest, as RailComingChecks leaves it ;
        // after the capture above, which needed it drawn
        strip.SetExpanded(false);

        // 12. combining in a project keeps it there : three shots from Batch
        // design, onto the open one, into a brand-new fourth. CombineRows puts
        // the combined one open and listed, in the project they were in.
        ShelfStore.Current = design.Id;
        w.ShowViewForTest();
        RailComingChecks.Until(() => w.RailForTest.Ids.Count == 3, 3);
        // CombineRows returning 2 means both rows went in; only then is the open entry taken as
        // the combined shot.
        string? made = w.CombineRows(new[] { d[1], d[2] }) == 2 ? w.EntryId : null;
        string? madeName = made is null ? null : Recents.ShelfName(made);
        RailComingChecks.Until(() => made is not null && w.RailForTest.Ids.Contains(made), 3);
        Check($"combine in a project: the combined shot stays in it, listed and open ({w.RailForTest.Ids.Count} listed)",
            () => madeName is not null
                && ShelfStore.Filed.GetValueOrDefault(madeName) == design.Id
                && w.RailForTest.Ids.Contains(made!)
                && w.EntryId == made
                && ShelfStore.Current == design.Id);
        // Undo runs before the next part, so d[1] and d[2] are back in Batch design and the
        // combined shot is gone.
        bool undone = w.RailForTest.UndoLast();
        Check("combine in a project: Undo takes it out with the canvas, the shots back in the project",
            () => undone && madeName is not null
                && !ShelfStore.Filed.ContainsKey(madeName)
                && ShelfStore.Filed.GetValueOrDefault(Name(d[1])) == design.Id
                && ShelfStore.Filed.GetValueOrDefault(Name(d[2])) == design.Id);

        // in All shots, combining shots already in different projects gives the
        // first shot's home, same as when none is open ; and shots in no
        // project make a shot in none
        ShelfStore.Current = null;
        w.ShowViewForTest();
        RailComingChecks.Until(() => w.RailForTest.Ids.Count >= 6, 3);
        // wb[0] is first, so the expected project is Batch web's. The check compares it against
        // both the store's rule and the Core rule.
        string? mixedName = w.CombineRows(new[] { wb[0], d[0] }) == 2 && w.EntryId is { } m
            ? Recents.ShelfName(m) : null;
        string? mixedInto = mixedName is null ? null : ShelfStore.Filed.GetValueOrDefault(mixedName);
        w.RailForTest.UndoLast();
        Check("combine in a project: from All shots, shots of several go into the first's project (" + mixedInto + ")",
            () => mixedInto is not null
                && mixedInto == ShelfStore.ProjectForCombined(new[] { Name(wb[0]), Name(d[0]) })
                && mixedInto == TormeTec.Core.Shelves.ProjectForCombined(new[] { Name(wb[0]), Name(d[0]) }, ShelfStore.Filed, ShelfStore.Projects, null));
        // A fresh shot filed nowhere, paired with c, which was never filed either.
        string loosePair = Keep(9, start.AddSeconds(9));
        w.RelistForTest();
        RailComingChecks.Until(() => w.RailForTest.Ids.Contains(loosePair), 3);
        string? looseMade = w.CombineRows(new[] { c, loosePair }) == 2 && w.EntryId is { } lm ? Recents.ShelfName(lm) : null;
        Check("combine in a project: shots in no project make a shot in none",
            () => looseMade is not null && !ShelfStore.Filed.ContainsKey(looseMade));
        w.RailForTest.UndoLast();

        // 13. Save picked saves every thumbnail picked into the save folder,
        // drawn a frame at a time with the app free, each one never over a file
        var many = Enumerable.Range(0, 50).Select(i => Keep(100 + i, start.AddMinutes(5).AddSeconds(i / 5))).ToList();
        ShelfStore.Current = null;
        w.ShowViewForTest();
        RailComingChecks.Until(() => many.All(w.RailForTest.Ids.Contains), 5);
        string saveTo = Path.Combine(folder, "railbatch-saved");
        string[] Saved() => Directory.Exists(saveTo) ? Directory.GetFiles(saveTo, "*.png") : Array.Empty<string>();
        if (Directory.Exists(saveTo)) Directory.Delete(saveTo, true);
        Exporter.SaveFolderOverride = saveTo;
        TimeSpan longest = TimeSpan.Zero;
        DateTime last = DateTime.UtcNow;
        // Runs at Input priority every 15 ms. The widest gap between ticks is how long the
        // dispatcher stayed busy during the save.
        var ticker = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(15),
            System.Windows.Threading.DispatcherPriority.Input,
            (_, _) =>
            {
                DateTime now = DateTime.UtcNow;
                if (now - last > longest) longest = now - last;
                last = now;
            }, System.Windows.Threading.Dispatcher.CurrentDispatcher);
        w.RailForTest.PickForTest(many);
        int picked = w.RailForTest.Picked.Count;
        // Reset just before starting, so time spent picking is not counted as a stall.
        last = DateTime.UtcNow;
        ticker.Start();
        w.SaveForTest();
        // Read straight after SaveForTest; true here shows the save is still running in the
        // background, not finished in the call.
        bool began = w.SavingPicked;
        RailComingChecks.Until(() => !w.SavingPicked, 60);
        ticker.Stop();
        string[] first = Saved();
        string? toast = w.ToastForTest;
        Regex named = new(@"^TormeTec \d{4}-\d\d-\d\d at \d\d\.\d\d\.\d\d( \d+)?\.png$");
        Check($"save picked: Ctrl+S with {picked} thumbnails picked saves every one into the save folder ({first.Length} files)",
            () => picked == 50 && began && first.Length == 50);
        Check($"save picked: each PNG named for when it was taken, \" 2\" for a clash ({first.Count(f => Path.GetFileName(f).Contains(" 2.png"))} with \" 2\")",
            () => first.All(f => named.IsMatch(Path.GetFileName(f)))
                && first.Any(f => Path.GetFileName(f).EndsWith(" 2.png", StringComparison.Ordinal))
                && first.Any(f => Path.GetFileName(f) == Exporter.FileName(start.AddMinutes(5))));
        Check("save picked: one toast with the count (\"" + toast + "\")", () => toast == "50 shots saved to railbatch-saved");
        TimeSpan longestDraw = w.SavePickedLongestDraw;
        Check($"save picked: drawn one at a time, the app free all the while (longest stall {longest.TotalMilliseconds:0} ms, under 500; the longest one shot's drawing {longestDraw.TotalMilliseconds:0} ms)",
            () => longest < TimeSpan.FromMilliseconds(500));
        // Sizes are kept so that after the second save the first 50 files can be shown unchanged:
        // 100 files in all, each original with its old length.
        var sizes = first.ToDictionary(f => f, f => new FileInfo(f).Length);
        w.SaveForTest();
        RailComingChecks.Until(() => !w.SavingPicked, 60);
        string[] second = Saved();
        Check($"save picked: saved again, never over a file ({second.Length} files, the first 50 untouched)",
            () => second.Length == 100
                && sizes.All(kv => File.Exists(kv.Key) && new FileInfo(kv.Key).Length == kv.Value));
        w.RailForTest.PickForTest(new[] { many[0] });
        // With a single shot picked, SavePicked returns false and does not save a batch.
        Check("save picked: one or none picked, the open shot as before", () => !w.SavePicked(saveTo));
        // A failed cleanup is ignored so it does not count against the round.
        try { Directory.Delete(saveTo, true); } catch (IOException) { }

        // 14. an archive all that moves every shot of a project stays in the
        // project : its canvas and the Archive the shots went into both say so
        ShelfStore.Current = web.Id;
        w.ShowViewForTest();
        // Batch web holds wb's two shots.
        RailComingChecks.Until(() => w.RailForTest.Ids.Count == 2, 3);
        w.RailForTest.PickForTest(wb);
        // Both of web's shots are picked, so this archives the whole project.
        bool took = w.RemoveOpenShot(false);
        w.RelistForTest();
        string? line = w.RailEmptyText;
        Check($"archive all: archiving every shot of a project stays in the project ({ShelfStore.Current == web.Id}, {ShelfStore.Showing})",
            () => took && ShelfStore.Current == web.Id && ShelfStore.Showing == ShelfStore.View.Shots
                && wb.All(id => ShelfStore.Archived.Contains(Name(id))));
        Check($"archive all: on its empty canvas and its own line (\"{line}\")",
            () => w.IsWelcome && w.RailForTest.Ids.Count == 0 && line is not null
                && line.StartsWith("Nothing in Batch web yet", StringComparison.Ordinal));
        ShelfStore.Showing = ShelfStore.View.Archive;
        w.ShowViewForTest();
        RailComingChecks.Until(() => w.RailForTest.Ids.Count == 2, 3);
        // All archived shots are picked; removing them from the Archive puts them back in use.
        w.RailForTest.PickForTest(w.RailForTest.Ids.ToList());
        bool back = w.RemoveOpenShot(false);
        Check($"archive all: emptying the Archive still goes back to the shots in use ({ShelfStore.Showing}, {w.EntryId})",
            () => back && ShelfStore.Showing == ShelfStore.View.Shots && !w.IsWelcome
                && w.EntryId is { } back2 && wb.Contains(back2)
                && wb.All(id => !ShelfStore.Archived.Contains(Name(id))));
        // The window goes back to Run, which closes it in its finally block.
        return w;
    }

    /// <summary>
    /// Null when there is no tile or the tile has no count text; the Archive and Trash rows are
    /// expected to give null when empty.
    /// </summary>
    static string? CountText(FrameworkElement? tile) => tile is null ? null : ProjectStrip.CountOfForTest(tile)?.Text;
}
