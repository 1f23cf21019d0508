using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.Core;
using static TormeTec.Core.SyncClient;
using SkiaSharp;
using Path = System.Windows.Shapes.Path;

namespace TormeTec.App.Canvas;

/// <summary>The project strip against its drawing, the archive, the letters and the tips:
/// the same checks the Mac draws against its own screen (ProjectStripTests, ShelfNestingTests).</summary>
internal static class ProjectStripChecks
{
    /// <summary>
    /// Letters must run first: it makes the "TormeTec" project, so made[0] is that project, and
    /// Menu, RailTitle, Capture and PasteKey all rely on it. RailTitle and Capture compare against
    /// the name "TormeTec". The other checks only add to made, so moving any of them ahead of
    /// Letters changes made[0].
    /// </summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Reload first, so that before holds the order as stored now; the finally puts that order
        // back after the checks reorder tiles.
        Prefs.Reload();
        var before = ProjectStrip.Order;
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        var made = new List<string>();
        try
        {
            Letters(check, folder, made);
            Symbols(check);
            PlusInSight(check, made);
            Menu(check, folder, made);
            Order(check, folder, made);
            Tip(check, folder);
            RailTitle(check, made);
            Search(check);
            Tags(check, folder);
            Capture(check, made);
            PasteKey(check, made);
        }
        finally
        {
            // A flyout left open by a check that threw part way is closed here, before its project
            // is removed.
            ProjectImageFlyout.Open?.Close();
            foreach (var id in made) ShelfStore.RemoveProject(id);
            // This runs after the made projects are removed, so the order found at the start is
            // the last one set.
            ProjectStrip.Order = before;
            ShelfStore.Showing = ShelfStore.View.Shots;
            ShelfStore.Current = null;
        }
    }

    private static string Project(string name, List<string> made)
    {
        // AddProject is taken as non-null. The id goes into made so Run's finally removes the
        // project.
        var project = ShelfStore.AddProject(name)!;
        made.Add(project.Id);
        return project.Id;
    }

    private static ProjectStrip Strip()
    {
        var strip = new ProjectStrip();
        strip.Refresh(ShelfStore.Counts(Recents.Entries().Select(e => Recents.ShelfName(e.Id))), 0, 0);
        return strip;
    }

    /// <summary>The + as the first tile (right above All), proper-sized at any height,
    /// open or closed, and the last project clear of the Archive when you scroll to the end
    /// (the tile list inserts and moves nothing, so each tile keeps the Mac's 8pt gap).</summary>
    private static void PlusInSight(Action<string, Func<bool>> check, List<string> made)
    {
        // Twelve projects make the list longer than 500 units, so the short height has something
        // to scroll.
        for (var i = 0; i < 12; i++) Project($"zplus {i}", made);
        foreach (var open in new[] { false, true })
        foreach (var height in new[] { 500.0, 2400.0 })
        {
            var strip = Strip();
            strip.SetExpandedForTest(open);
            strip.Measure(new Size(strip.Width, height));
            strip.Arrange(new Rect(0, 0, strip.Width, height));
            strip.UpdateLayout();
            var tiles = strip.TilesForTest;
            var plus = strip.PlusTile!;
            var all = tiles[1];
            // The indices assume the tile list runs +, All, the projects, Archive, then one tile
            // more. [^3] is therefore the last project.
            var archive = tiles[^2];
            double Top(FrameworkElement e) => e.TranslatePoint(default, strip).Y;
            var tag = $"{(open ? "open" : "closed")} at {height}";
            // The + must sit exactly on All, within 0.5: the bottom of +, plus its bottom margin,
            // lands on the top of All.
            check($"{tag}: + is the first tile, right above All (+ {Top(plus):0}, All {Top(all):0})",
                () => tiles[0] == plus && Top(plus) > 0
                    && Math.Abs(Top(plus) + plus.ActualHeight + plus.Margin.Bottom - Top(all)) < 0.5);
            check($"{tag}: the pointer over + hits +", () => Hits(strip,
                new Point(strip.ActualWidth / 2, Top(plus) + plus.ActualHeight / 2), plus));
            var lastProject = tiles[^3];
            // Only a tile inside a ScrollViewer is scrolled. With no scroller the positions are
            // taken as laid out.
            if (FindUp<ScrollViewer>(lastProject) is { } scroller)
            {
                scroller.ScrollToEnd();
                strip.UpdateLayout();
            }
            // Top goes negative for a tile scrolled partly off the top. Clamping to 0 keeps the
            // hit point inside the part that shows.
            var lastTop = Math.Max(Top(lastProject), 0);
            var lastBottom = Top(lastProject) + lastProject.ActualHeight;
            check($"{tag}: scrolled to the end, the last project shows whole above the Archive (ends {lastBottom:0}, Archive {Top(archive):0})",
                () => lastBottom <= Top(archive) + 0.5);
            var at = new Point(strip.ActualWidth / 2, (lastTop + lastBottom) / 2);
            // At least 8 units of the tile must show, or a hit test at its middle proves little.
            check($"{tag}: the pointer over the last project (at {at.Y:0}) hits it",
                () => lastBottom - lastTop > 8 && Hits(strip, at, lastProject));
        }
    }

    /// <summary>The first element of T at or above the point in the visual tree.</summary>
    private static T? FindUp<T>(DependencyObject? o) where T : DependencyObject
    {
        // This starts at o itself, so o counts when it is already a T.
        for (; o != null; o = System.Windows.Media.VisualTreeHelper.GetParent(o))
            if (o is T match) return match;
        return null;
    }

    private static bool Hits(FrameworkElement strip, Point at, DependencyObject tile)
    {
        // A hit on any visual inside the tile counts as the tile. A missed hit test gives null and
        // returns false.
        DependencyObject? hit = System.Windows.Media.VisualTreeHelper.HitTest(strip, at)?.VisualHit;
        while (hit != null)
        {
            if (hit == tile) return true;
            hit = System.Windows.Media.VisualTreeHelper.GetParent(hit);
        }
        return false;
    }

    /// <summary>The Mac's heavier glyphs and their two inks: a couple of tiles off while
    /// you point, never off the ones you are pointing at.</summary>
    private static void Symbols(Action<string, Func<bool>> check)
    {
        var strip = Strip();
        var heavy = Descendants(strip).OfType<Path>().Where(p => p.StrokeThickness == 0.7).ToList();
        check($"the strip's symbols are drawn heavier ({heavy.Count}: +, Archive, Trash)", () => heavy.Count >= 3);
        check("they are outlined and filled in one ink", () => heavy.All(p => p.Fill == p.Stroke && p.Fill is SolidColorBrush));
        var quiet = heavy.Select(p => ((SolidColorBrush)p.Fill!).Color).Where(c => c.A < 255).ToList();
        check("quiet ones are the Mac's secondary label ink (" + string.Join(" ", quiet.Select(c => c.ToString())) + ")",
            () => quiet.Count > 0 && quiet.All(c => (c.A == 127 && c.R == 0 && c.G == 0 && c.B == 0)
                || (c.A == 140 && c.R == 255 && c.G == 255 && c.B == 255)));
        // This takes the last heavy glyph and its logical parent's first TextBlock. It needs at
        // least one heavy glyph to exist.
        var words = LogicalTreeHelper.GetChildren(LogicalTreeHelper.GetParent(heavy[^1])).OfType<TextBlock>().First();
        words.Foreground = Brushes.Red;
        // The brush set on the text must reach the glyph as the same instance, with the text
        // itself hidden at opacity 0. That is how a change of colour on hover shows on the glyph.
        check("the ink follows the glyph's colour (the hover's change shows)", () => heavy[^1].Fill == Brushes.Red && words.Opacity == 0);
    }

    /// <summary>The tile letters, the Mac's: the project's two letters, fitting the tile
    /// whatever they are.</summary>
    private static void Letters(Action<string, Func<bool>> check, string folder, List<string> made)
    {
        var ordinary = Project("TormeTec", made);
        // The full-width characters give letters wider than ordinary ones at the same size.
        var wide = Project("WM ＷＭ", made);
        var strip = Strip();
        check("a project with no picture shows its two letters, as the Mac draws them (\"Bu\")", () => strip.TileNames.Contains("Bu"));
        foreach (var (id, label) in new[] { (ordinary, "TormeTec"), (wide, "wide letters") })
        {
            var box = strip.LettersOf(id);
            check($"{label}: the letters fit inside the tile, never cut ({box?.Item1.Width:0.#}×{box?.Item1.Height:0.#} in {box?.Item2.Width:0.#}×{box?.Item2.Height:0.#})",
                () => box is { } b && b.Item1.Width > 4 && b.Item1.Width <= b.Item2.Width * 0.85 + 0.5
                    && b.Item1.Height <= b.Item2.Height * 0.85 + 0.5);
        }
        ProjectChecks.SavePicture(strip, 72, 420, folder, "strip-letters.png");
    }

    /// <summary>The right-click menu, the Mac's items with their icons and its gesture
    /// (ProjectStripTests.projectTileMenu): Rename, Avatar, Auto-File Sites, Delete.</summary>
    private static void Menu(Action<string, Func<bool>> check, string folder, List<string> made)
    {
        var id = made[0];
        var strip = Strip();
        var menu = strip.TileOf(id)?.ContextMenu;
        check("the project menu is the Mac's (" + string.Join(", ", strip.MenuOf(id)) + ")",
            () => strip.MenuOf(id).SequenceEqual(new[] { "Rename Project…", "Avatar…", "Auto-File Sites", "Delete Project" }));
        check("each item has its icon, as the Mac's pencil, photo and bin", () => menu != null
            && menu.Items.OfType<MenuItem>().All(i => i.Icon is TextBlock { Text.Length: 1 }));
        check("drawn as a rounded card, not WPF's square grey menu", () => menu != null
            && StripMenu.Card(menu) is { CornerRadius.TopLeft: 8 });
        if (menu != null) ProjectChecks.SavePicture(menu, double.NaN, double.NaN, folder, "strip-menu.png");
    }

    /// <summary>Projects keep the order you give them, as the Mac keeps it: a new project comes
    /// last, dragging a tile onto another puts the dragged one in its place, and the order
    /// survives a fresh strip (ProjectStripTests.projectOrderKept).</summary>
    private static void Order(Action<string, Func<bool>> check, string folder, List<string> made)
    {
        var first = Project("Alpha", made);
        var second = Project("Bravo", made);
        var strip = Strip();
        var before = strip.ProjectIdsShown;
        check("new projects come last, in the order they were made",
            () => before.IndexOf(first) < before.IndexOf(second) && before[^1] == second);

        strip.MoveForTest(second, strip.CentreOf(first) - 4);   // the middle of the first tile: where a downward drag lands
        var after = strip.ProjectIdsShown;
        check("dragging a project tile up puts it above the one it passed",
            () => after.IndexOf(second) == before.IndexOf(first) && after.IndexOf(first) == before.IndexOf(first) + 1);

        var settings = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Prefs.FilePath));
        check("the new order is kept as the Mac keeps it (rail.order: project ids, top first)",
            () => settings?["rail.order"] is System.Text.Json.Nodes.JsonArray order
                && order.Select(n => (string)n!).ToList() is var ids
                && ids.IndexOf(second) < ids.IndexOf(first) && ids.IndexOf(second) >= 0
                && !MergedLists.Contains("rail.order"));
        var again = Strip();
        check("and holds when the strip reads the projects again",
            () => again.ProjectIdsShown.IndexOf(second) < again.ProjectIdsShown.IndexOf(first));

        var third = Project("Charlie", made);
        var strip3 = Strip();
        check("a project made later comes after the ones in the order",
            () => strip3.ProjectIdsShown[^1] == third);
        strip3.MoveForTest(third, -500);        // far above the top: it stops first
        check("dragged far above the top it stops first, under All",
            () => strip3.ProjectIdsShown[0] == third && strip3.TileNames.IndexOf("All") is var all && all >= 0
                && strip3.TileNames[all + 1] == "Ch");
        strip3.MoveForTest(third, 5000);        // far below it: last, above the Archive
        check("dragged far below it stops last, above the Archive",
            () => strip3.ProjectIdsShown[^1] == third && strip3.TileNames[strip3.TileNames.IndexOf("Archive") - 1] == "Ch");
        ProjectChecks.SavePicture(strip3, 72, 520, folder, "strip-order.png");
    }

    /// <summary>The tip's shape, the Mac's: a rounded rectangle whose flat left edge runs to
    /// the bottom corners, the point bulging out past the tile at the middle.</summary>
    private static void Tip(Action<string, Func<bool>> check, string folder)
    {
        var outline = TileTip.Outline(new Size(140, 48)).GetFlattenedPathGeometry();
        check("the tip and its point are one outline (no seam where they meet)", () => outline.Figures.Count == 1);
        // On a 140×48 outline, (1.5, 24) is the point at mid-height and (1.5, 6) lies outside it
        // near the left edge. (70, 6) is inside the body.
        check("its point reaches the tile at the middle, the body starts past it",
            () => outline.FillContains(new Point(1.5, 24)) && !outline.FillContains(new Point(1.5, 6))
                && outline.FillContains(new Point(70, 6)));

        if (TileTip.Make("A project with a long name to wrap onto two lines in the tip", "12 shots").Content is FrameworkElement tip)
            ProjectChecks.SavePicture(tip, double.NaN, double.NaN, folder, "strip-tip.png");
    }

    /// <summary>A canvas window over a small blank shot, for the rail's checks.</summary>
    private static CanvasWindow Window() =>
        new(new CanvasController(new Markup([new Shot(Pt.Zero, new Sz(10, 10), new Rct(0, 0, 10, 10))], 1, []),
                new Dictionary<Guid, ShotImage>()),
            new Rct(0, 0, 10, 10), 1, null);

    /// <summary>The drawer's title and its empty state say what the Mac's do (WindowTests.drawerTitle,
    /// rowsDrawn): Inbox (n) with nothing in it is "Nothing in Inbox yet." and a project's is its name,
    /// and a search that finds nothing is "No shots with “…” in a comment or on screen".</summary>
    private static void RailTitle(Action<string, Func<bool>> check, List<string> made)
    {
        var window = Window();
        ShelfStore.Current = made[0];
        window.RailView.Reload();
        check($"an empty project's title, as the Mac's: {window.RailTitleText}", () => window.RailTitleText == "TormeTec (0)");
        check($"and under it what to do: {window.RailEmptyText}",
            () => window.RailEmptyText == "Nothing in TormeTec yet. Drag shots onto it, or take a screenshot while it’s open.");
        ShelfStore.Current = null;
        window.RailView.Reload();
        var shown = window.RailView.MatchingIds.Count;
        check($"All shots: \"All shots ({shown})\", no empty line while it lists shots",
            () => window.RailTitleText == $"All shots ({shown})" && (shown == 0 || window.RailEmptyText == null));
        ShelfStore.Showing = ShelfStore.View.Archive;
        window.RailView.Reload();
        check($"the Archive's title says Archive: {window.RailTitleText}", () => window.RailTitleText.StartsWith("Archive ("));
        ShelfStore.Showing = ShelfStore.View.Shots;
        window.RailView.Search("zzqx no such words");
        check($"a search that finds nothing says so in the Mac's words: {window.RailEmptyText}",
            () => window.RailTitleText == "All shots (0)"
                && window.RailEmptyText == "No shots with “zzqx no such words” in a comment or on screen");
        // An empty search leaves the rail listing every shot again.
        window.RailView.Search("");     // leave the rail as the next checks find it
    }

    /// <summary>Typing only records the text: a letter no longer compares every capture
    /// against every word, and the Mac's word does when it is done (BrowserOnlyTests,
    /// second): a fast bang no longer freezes the window.</summary>
    private static void Search(Action<string, Func<bool>> check)
    {
        var window = Window();
        window.RailView.Reload();
        window.TypeInSearchForTest("inv");
        // The box holds the text at once, but Query stays empty until the keys stop.
        check("fast keys go into the box at once; the rail waits for them to stop",
            () => window.SearchWaitingForTest && window.RailView.Query == "");
        // 250 ms must be longer than the wait after the last key, or Query is still empty here.
        Pump(TimeSpan.FromMilliseconds(250));
        check($"a moment after the last key, it searches for all of it ({window.RailView.Query})",
            () => window.RailView.Query == "inv" && !window.SearchWaitingForTest);
        window.ClearSearchForTest();

        // and clicking into the box reads every capture's text once, ahead of typing,
        // as the Mac does the moment its edit opens; each letter then only compares (BrowserView.readAhead)
        var entries = Recents.Entries().Count;
        window.RailView.ReadySearch();
        // 400 ms lets the read-ahead finish before FoldedCount is compared with the entry count.
        Pump(TimeSpan.FromMilliseconds(400));
        check($"a click in the box reads every capture's text ahead ({Rail.FoldedCount} of {entries})",
            () => Rail.FoldedCount >= entries);
        var timer = System.Diagnostics.Stopwatch.StartNew();
        foreach (var letters in new[] { "i", "in", "inv", "invo", "invoi", "invoic", "invoice" }) window.RailView.Search(letters);
        // The average over the seven searches must stay under 60 ms each.
        var each = timer.Elapsed.TotalMilliseconds / 7;
        check($"then each key only compares: {each:0.#} ms a key over {entries} captures", () => each < 60);
        window.RailView.Search("");     // back to every shot, as the rest of the checks expect
    }

    /// <summary>The comment's tags and mentions as chips over the search, the Mac's (TagChipsTests):
    /// counted over the rail's captures, the most used first, mentions as well as tags, a lookalike
    /// (an email) counted as nothing, and a click on a chip searches for it and clears it again.</summary>
    private static void Tags(Action<string, Func<bool>> check, string folder)
    {
        string Keep(string comment)
        {
            using var bmp = new SKBitmap(new SKImageInfo(120, 80, SKColorType.Bgra8888, SKAlphaType.Premul));
            bmp.Erase(SKColors.White);
            var s = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(60, 40), new Rct(0, 0, 60, 40));
            var note = new Item { Id = Guid.NewGuid(), Kind = ItemKind.Text, String = comment, Anchor = new Pt(10, 10) };
            // bmp is disposed when Keep returns, so the shot's image gets its own copy. The
            // returned id is taken as non-null.
            return Recents.Save(new Markup([s], 1, [note]), new Dictionary<Guid, ShotImage> { [s.Id] = new(bmp.Copy(), 2) }, bmp)!;
        }
        var ids = new[]
        {
            Keep("#zcheckout looks off @zdina"), Keep("again #zcheckout"), Keep("an email zdina@example.com is no tag"),
        };
        try
        {
            var window = Window();
            window.RailView.Reload();
            var shown = window.TagChipsShown;
            // "#zcheckout" is in two comments and "@zdina" in one, so the tag must come first. The
            // email address must give no chip.
            check($"tags and mentions in the comments show as chips, the most used first ({string.Join(" ", shown.Take(6))})",
                () => shown.Contains("#zcheckout") && shown.Contains("@zdina")
                    && shown.ToList().IndexOf("#zcheckout") < shown.ToList().IndexOf("@zdina")
                    && !shown.Any(t => t.Contains("example")));
            window.PickTagForTest("#zcheckout");
            check($"a click on a chip searches for it ({window.RailQuery}, {window.RailView.MatchingIds.Count} shots)",
                () => window.RailQuery == "#zcheckout" && window.RailView.MatchingIds.Count == 2);
            // Picking the chip already searched for clears the search instead of searching again.
            window.PickTagForTest("#zcheckout");
            check("a click on the chip searched for clears the search", () => window.RailQuery == "");
        }
        finally
        {
            // The saved captures are discarded even when a check throws.
            foreach (var id in ids) Recents.Discard(id);
        }
    }

    /// <summary>A new capture files itself into the project shown: a shot taken
    /// with a project shown goes into it, a capture with All or the Trash shown into none.</summary>
    private static void Capture(Action<string, Func<bool>> check, List<string> made)
    {
        var shot = Guid.NewGuid();
        ShelfStore.Current = made[0];
        // FileIntoShown returns the name of the project it filed into, and null when it filed into
        // none.
        var into = CaptureSession.FileIntoShown(shot);
        check($"a capture goes into the project shown ({into})",
            () => into == "TormeTec" && ShelfStore.Filed.GetValueOrDefault(Markup.Uuid(shot)) == made[0]);
        ShelfStore.Current = null;
        var loose = Guid.NewGuid();
        check("with All shown, into no project", () => CaptureSession.FileIntoShown(loose) == null
            && !ShelfStore.Filed.ContainsKey(Markup.Uuid(loose)));
        ShelfStore.Current = made[0];
        // Current stays set here, so the Trash view alone must keep the capture out of every
        // project.
        ShelfStore.Showing = ShelfStore.View.Trash;
        var trashed = Guid.NewGuid();
        check("with the Trash shown, into none", () => CaptureSession.FileIntoShown(trashed) == null
            && !ShelfStore.Filed.ContainsKey(Markup.Uuid(trashed)));
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        // Filing into null takes the shot out of the test project again.
        ShelfStore.File([Markup.Uuid(shot)], null);     // leave the test project as it was found
    }

    /// <summary>"Paste as Image" from the tile's menu, the Mac's: Ctrl+V with the project's
    /// flyout open takes the clipboard picture whole as the project's, undoable, and leaves
    /// the keys alone with no picture there. (Driven through the flyout's own entry point;
    /// the window routes Ctrl+V to it while it is open.)</summary>
    private static void PasteKey(Action<string, Func<bool>> check, List<string> made)
    {
        var id = made[0];
        var before = Exporter.ClipboardOverride;
        // The picture is read from the file at ClipboardOverride. Its bytes are kept so the
        // finally can put them back.
        var old = File.Exists(before) ? File.ReadAllBytes(before) : null;
        try
        {
            var fly = new ProjectImageFlyout(id);
            var kept = ProjectImages.Stored.GetValueOrDefault(id);
            using (var pic = new SKBitmap(new SKImageInfo(40, 40, SKColorType.Bgra8888, SKAlphaType.Premul)))
            {
                pic.Erase(new SKColor(255, 149, 0));
                File.WriteAllBytes(before, Exporter.Png(pic));
            }
            var took = fly.PasteKey();
            check($"Ctrl+V pastes a picture straight on the tile ({fly.Status})",
                () => took && fly.UndoEnabled && fly.Status.StartsWith("Pasted")
                    && ProjectImages.Stored.GetValueOrDefault(id) != kept);
            fly.Undo();
            check("and Undo puts back what it had", () => ProjectImages.Stored.GetValueOrDefault(id) == kept);
            // With the file gone, a fresh flyout finds no picture, and PasteKey must decline it.
            File.Delete(before);
            var empty = new ProjectImageFlyout(id);
            check("Ctrl+V with no picture leaves the keys to the words field",
                () => !empty.PasteKey() && !empty.UndoEnabled);
            fly.Close(); empty.Close();
        }
        finally
        {
            // Put the earlier file back, or delete it if none was there at the start.
            if (old != null) File.WriteAllBytes(before, old); else if (File.Exists(before)) File.Delete(before);
        }
    }

    private static void Pump(TimeSpan time)
    {
        // A nested frame keeps the dispatcher running queued work until the timer ticks. The tick
        // is queued at ContextIdle, so work at higher priority runs first.
        var frame = new System.Windows.Threading.DispatcherFrame();
        var timer = new System.Windows.Threading.DispatcherTimer(time, System.Windows.Threading.DispatcherPriority.ContextIdle,
            (_, _) => frame.Continue = false, System.Windows.Threading.Dispatcher.CurrentDispatcher);
        timer.Start();
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        // Stop the timer, or it would tick again after the frame has ended.
        timer.Stop();
    }

    /// <summary>
    /// This walks the logical tree depth first, with o itself first.
    /// </summary>
    internal static IEnumerable<DependencyObject> Descendants(DependencyObject o) =>
        new[] { o }.Concat(LogicalTreeHelper.GetChildren(o).OfType<DependencyObject>().SelectMany(Descendants));
}
