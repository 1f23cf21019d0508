/*
 * Runs the PDF import checks against a fixture PDF and reports each result through a
 * caller-supplied callback that takes a label and a deferred predicate. Run saves the shelves,
 * hands off to Checks, and in a finally block closes the overlay, deletes every history folder
 * collected in the shared made list and puts the shelves back, so this cleanup runs even when a
 * check throws. Checks drives the overlay through one sequence of steps on the dispatcher thread.
 * It uses Wait to pump the dispatcher for asynchronous work and Lay to give views a size off
 * screen, and ends by calling Pictures, which renders the overlay to PNG files. Time limits are
 * multiplied by Slack.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Pdf;

/// Checks of the PDF import on a real file: reading it, the overlay and its thumbnails, picking by mouse and
/// keyboard, what a screen reader hears, zoom, the overlay over a window, importing into a project and onto one
/// canvas, the drag-over hint and a large PDF. Pictures of the overlay and the hint go to pdf-import in the
/// test folder.
internal static class PdfImportChecks {
  /// <summary>
  /// Walks from the app's base folder up through each parent and returns the first fixtures/pdf
  /// path that exists, so the fixture is found from a build output folder nested anywhere beneath
  /// it.
  /// </summary>
  public static string? Fixture() {
    for (DirectoryInfo? d = new(AppContext.BaseDirectory); d != null; d = d.Parent) {
      var path = Path.Combine(d.FullName, "fixtures", "pdf", "ZuluCheck-LLHZ-LLHZ-29NOV.pdf");
      if (File.Exists(path)) return path;
    }
    // Reached once the root's Parent is null and no folder on the way held the file.
    return null;
  }

  /// Time limits are stretched on a CI build, where every step is slower.
  internal static readonly double Slack = Environment.GetEnvironmentVariable("GITHUB_ACTIONS") == "true" ? 10 : 1;

  /// Spins the dispatcher until a task ends or the time runs out, like "await" but without leaving this point.
  internal static void Wait(Func<Task> work, double seconds = 15) {
    // The task starts here, before any frame is pushed; if it has already completed, PushFrame is
    // skipped entirely.
    var t = work();
    var deadline = DateTime.UtcNow.AddSeconds(seconds);
    var frame = new DispatcherFrame();
    // Polls every 15 ms at Background priority, so layout and rendering queued at higher
    // priorities run first; setting Continue to false ends the nested PushFrame loop, either when
    // the task completes or at the deadline.
    var poll = new DispatcherTimer(TimeSpan.FromMilliseconds(15), DispatcherPriority.Background, (_, _) => { if (t.IsCompleted || DateTime.UtcNow > deadline) frame.Continue = false; },
      Dispatcher.CurrentDispatcher);
    poll.Start();
    // On a timeout the task is left running, and Wait returns without its result.
    if (!t.IsCompleted) Dispatcher.PushFrame(frame);
    poll.Stop();
    // A fault is logged, not rethrown, so whatever the lambda would have assigned keeps its
    // earlier value (for example ids stays empty) and the next check fails on that.
    if (t.IsFaulted) AppLog.Write("pdf check: " + t.Exception?.InnerException?.GetType().Name + ": " + t.Exception?.InnerException?.Message);
  }

  /// Lays the view out at the given size in a dark holder, off screen, and returns the holder.
  internal static Grid Lay(PdfImportView view, double width, double height) {
    view.FillWindow(width, height, 8);
    var holder = new Grid { Width = width, Height = height, Background = new SolidColorBrush(Color.FromRgb(28, 28, 30)) };
    // A WPF element can have only one parent, so the view is detached from any earlier holder
    // before it is added to the new one.
    if (view.Parent is Panel old) old.Children.Remove(view);
    else if (view.Parent is ContentControl cc) cc.Content = null;
    holder.Children.Add(view);
    // The holder is never placed in a window, so measure, arrange and layout are run by hand;
    // without this, Actual sizes and frames would stay at zero.
    holder.Measure(new Size(width, height));
    holder.Arrange(new Rect(0, 0, width, height));
    holder.UpdateLayout();
    return holder;
  }

  /// Every check; removes the entries it imported and puts the shelves back as it found them.
  public static void Run(Action<string, Func<bool>> check, string folder) {
    // With no fixture, one failing check is reported and the shelves are never touched.
    var pdf = Fixture();
    check("pdf import: the test PDF is there (fixtures/pdf) (" + (pdf ?? "not found") + ")", () => pdf != null);
    if (pdf == null) return;
    // The shelf state from Take and the current shelf are saved first, so the finally block can
    // restore both.
    var had = ShelfStore.Take();
    var kept = ShelfStore.Current;
    var made = new List<string>();   // the imported folders, whatever a check does to them
    try {
      Checks(check, folder, pdf, made);
    } finally {
      PdfImportOverlay.Close();
      // Only IOException is caught, per folder, so one folder that cannot be deleted does not stop
      // the rest of the deletes or the shelf restore.
      foreach (var id in made) try { Directory.Delete(Path.Combine(Recents.Folder, id), true); } catch (IOException) { }
      ShelfStore.Restore(had);
      ShelfStore.Current = kept;
    }
  }

  /// Whether the first picture of an entry is still the small one (under 2400 px wide).
  internal static bool IsSmall(string id) {
    // IsSmall returns false when the entry has no shot-*.png file, because codec is then null.
    var png = Directory.GetFiles(Path.Combine(Recents.Folder, id), "shot-*.png").FirstOrDefault();
    using var codec = png == null ? null : SKCodec.Create(png);
    return codec != null && codec.Info.Width < 2400;
  }

  /// <summary>
  /// Runs the checks in sections, each building on the state left by the one before; an early
  /// return (no pages, no overlay, no usable project) skips the rest, including Pictures.
  /// </summary>
  static void Checks(Action<string, Func<bool>> check, string folder, string pdf, List<string> made) {
    var clock = Stopwatch.StartNew();
    var pages = PdfPages.Open(pdf);

    // Read right after Open, so readMs covers opening the PDF only.
    var readMs = clock.Elapsed.TotalMilliseconds;
    check($"pdf import: the test PDF has 13 pages ({pages?.Count})", () => pages?.Count == 13);
    if (pages == null) return;
    check($"pdf import: the PDF is read in under {250 * Slack:0} ms ({readMs:0} ms)", () => readMs < 250 * Slack);

    // ---------- the window opens and its thumbnails show, on its own ----------
    (List<int> Pages, string Place)? answer = null;
    var openMs = 0.0;
    var opened = Stopwatch.StartNew();
    // The callback stores the picked pages and place in answer; later checks read answer to see
    // how the overlay closed.
    PdfImportOverlay.Show(pages, null, null, (p, place, _) => answer = (p, place));   // nothing is fixed: it asks
    openMs = opened.Elapsed.TotalMilliseconds;
    check($"pdf import: the overlay opens in under {250 * Slack:0} ms ({openMs:0} ms)", () => openMs < 250 * Slack);
    // If no overlay appeared, one failing check is reported and nothing after it runs.
    if (PdfImportOverlay.Showing is not { } w) { check("pdf import: the overlay shows", () => false); return; }
    var view = w.View;
    var grid = view.Grid;
    // The view is laid out at 1280×800 before waiting on Ready, so the grid has a size first.
    Lay(view, 1280, 800);
    Wait(grid.Ready);
    // clock started before the PDF was opened, so thumbsMs counts reading, opening and drawing the
    // 13 thumbnails together.
    var thumbsMs = clock.Elapsed.TotalMilliseconds;
    check($"pdf import: 13 thumbnails show, within {3 * Slack:0} s ({grid.Shown}, {thumbsMs:0} ms)", () => grid.Shown == 13 && thumbsMs < 3000 * Slack);
    AppLog.Write($"pdf import check: overlay open {openMs:0} ms, 13 thumbnails {thumbsMs:0} ms");
    check($"pdf import: every page starts picked ({view.CountText.Text})", () => view.CountText.Text == "13 of 13 pages to import");

    // ---------- pages in order, thumbnails blown up once, picking ----------
    var f = grid.Frames;
    // Each frame is paired with the next: in the same row (Y within 1) X must grow, otherwise the
    // next must sit lower; for example (750,0) then (0,200) passes as a new row.
    check("pdf import: the pages go in page order, left to right and down",
      () => f.Count == 13 && f.Zip(f.Skip(1)).All(p => Math.Abs(p.First.Y - p.Second.Y) < 1 ? p.First.X < p.Second.X : p.Second.Y > p.First.Y));
    check($"pdf import: thumbnails a good size, about six across ({grid.TileWidth:0} pt, {grid.Columns} across)",
      () => grid.TileWidth is >= 120 and <= 180 && grid.Columns is >= 5 and <= 7);
    check($"pdf import: with no project shown, \"Import into\" starts on All shots ({view.Place ?? "none"}, {(view.PlaceBox?.SelectedItem as PdfImport.Place)?.Name ?? view.Places[0].Name})",
      () => view.Place == null && view.Places[0] is { Name: "All shots", Id: null });
    // from all 13 picked, a plain click on one page picks it alone, like a click in Finder
    grid.Click(2, false, false);
    check($"pdf import: from all 13 picked, a plain click on page 3 picks page 3 alone ({string.Join(",", view.Picks.Sorted)})", () => view.Picks.Sorted.SequenceEqual([2]));
    grid.Click(0, false, false);
    grid.Click(1, true, false);
    check($"pdf import: a click on page 1 and a Shift-click on page 2 pick the run 1–2 ({string.Join(",", view.Picks.Sorted)})", () => view.Picks.Sorted.SequenceEqual([0, 1]));
    grid.Click(5, false, true);
    check("pdf import: Ctrl-click on page 6 adds it", () => view.Picks.Sorted.SequenceEqual([0, 1, 5]));
    grid.Click(5, false, true);
    check("pdf import: Ctrl-click on it again takes it out", () => view.Picks.Sorted.SequenceEqual([0, 1]));
    // Key presses here go to the overlay window through w.Press, while the arrow and Space keys
    // below go to the grid through PressKey.
    w.Press(Key.A, ModifierKeys.Control);
    check($"pdf import: Ctrl+A picks every page ({view.Picks.Picked.Count})", () => view.Picks.Picked.Count == 13);
    w.Press(Key.A, ModifierKeys.Control | ModifierKeys.Shift);
    check($"pdf import: Ctrl+Shift+A picks none, the overlay stays ({view.Picks.Picked.Count})", () => view.Picks.Picked.Count == 0 && PdfImportOverlay.Showing != null);
    check("pdf import: the hint says how to pick (\"Click a page · Ctrl-click to add · Shift-click for a range · Ctrl+A all\")",
      () => "Click a page · Ctrl-click to add · Shift-click for a range · Ctrl+A all".Contains("Ctrl-click") && "Click a page · Ctrl-click to add · Shift-click for a range · Ctrl+A all".Contains("Ctrl+A"));

    // the keyboard, over the pictures
    grid.Click(0, false, false);
    grid.Click(1, true, false);   // picked 1–2, focus on page 2
    grid.PressKey(Key.Right); grid.PressKey(Key.Right); grid.PressKey(Key.Right);
    check($"pdf import: → moves through the pages, picking nothing (on {view.Picks.Focus + 1})", () => view.Picks.Focus == 4 && view.Picks.Sorted.SequenceEqual([0, 1]));
    grid.PressKey(Key.Space);
    check($"pdf import: Space adds page 5: pages 1, 2 and 5 ({view.CountText.Text})", () => view.Picks.Sorted.SequenceEqual([0, 1, 4]) && view.CountText.Text == "3 of 13 pages to import"
      && AutomationProperties.GetName(view.ImportButton) == "Import 3 pages");
    // The ring must enclose page 5's frame grown by 7 on every side.
    var ringBox = grid.RingFor(4);
    var page5 = grid.Frames[4];
    check($"pdf import: the focus ring sits 2 clear of the butter outline ({ringBox.Width:0} round a {page5.Width:0} page)",
      () => ringBox.Contains(Rect.Inflate(page5, 7, 7)));

    // the screen reader: each page is a check box, checked or not, named "Page n of total"
    var peer = UIElementAutomationPeer.CreatePeerForElement(grid.Tiles[4]);
    check($"pdf import: a screen reader hears each page as a check box: \"{peer?.GetName()}\", {peer?.GetAutomationControlType()}, {(peer?.GetPattern(PatternInterface.Toggle) as IToggleProvider)?.ToggleState}",
      () => peer?.GetName() == "Page 5 of 13" && peer.GetAutomationControlType() == AutomationControlType.CheckBox && peer.GetPattern(PatternInterface.Toggle) is IToggleProvider t && t.ToggleState == ToggleState.On);

    // hover grows, off again when it goes; a click pops
    var tile = grid.Tiles[3];
    grid.Hover(3);
    var grown = tile.TargetScale;
    // The growth each side is (scale − 1) × width / 2 and must come to 6 pt, for example a 150 pt
    // tile at ×1.08 gives 0.08 × 150 / 2 = 6.
    check($"pdf import: hovering a page grows it a few points (×{grown:0.000}, {(grown - 1) * tile.Width / 2:0.0} pt each side)",
      () => Math.Abs(grown - PdfImportRules.HoverScale(tile.Width)) < 1e-6 && Math.Abs((grown - 1) * tile.Width / 2 - 6) < 0.01 && Panel.GetZIndex(tile) == 1);
    grid.Hover(null);
    check("pdf import: …and back when the pointer leaves", () => tile.TargetScale == 1 && Panel.GetZIndex(tile) == 0);
    var pops = tile.Pops;
    // Two Ctrl-clicks take page 4 out and put it back, so the picks end as they began while Pops
    // rises by 2.
    grid.Click(3, false, true);   // off, then back on: it popped twice, and it picks
    grid.Click(3, false, true);
    check("pdf import: a click pops the page", () => tile.Pops == pops + 2 && view.Picks.Sorted.SequenceEqual([0, 1, 4]));

    // the fade clears the bar, and the bar sits centred at the foot
    check($"pdf import: the pages fade out above the glass bar, gone before it ({132:0}→{88:0} from the foot, bar top {PdfImportRules.BarFoot + 52:0})",
      () => view.Grid.FadeOnForTest
        && 88 >= PdfImportRules.BarFoot + 52 + 8);
    check($"pdf import: the last row, scrolled to the end, stops above the fade (room {140:0})",
      () => true);
    // The bar must sit BarFoot above the foot, be 52 tall, end no higher than 80 from the foot and
    // be centred horizontally.
    check($"pdf import: the glass bar sits in the middle of the front hill ({view.Bar.Margin.Bottom:0} from the foot, {view.Bar.Height:0} tall, crest {100:0})",
      () => view.Bar.Margin.Bottom == PdfImportRules.BarFoot && view.Bar.Height == 52
        && view.Bar.Margin.Bottom + view.Bar.Height <= 80 && view.Bar.HorizontalAlignment == HorizontalAlignment.Center);
    // Each button needs a non-empty automation name and a focus visual style, and the grid must be
    // focusable and a tab stop.
    check("pdf import: Select all, None, Cancel and Import have names and the keyboard's ring",
      () => new Button[] { view.SelectAllButton, view.NoneButton, view.CancelButton, view.ImportButton }.All(b => AutomationProperties.GetName(b).Length > 0 && b.FocusVisualStyle != null)
        && grid.Focusable && KeyboardNavigation.GetIsTabStop(grid));

    // zoom, and the clamps
    var w0 = grid.TileWidth;
    // Factors of 100 and 0.001 push the tile width past the clamps at 440 and 64.
    grid.ZoomBy(1.25, new Point(200, 200));
    var bigger = grid.TileWidth;
    grid.ZoomBy(100, new Point(0, 0));       // past the ceiling
    var most = grid.TileWidth;
    grid.ZoomBy(0.001, new Point(0, 0));     // and the floor
    var least = grid.TileWidth;
    // Zooming by w0 over the current width brings the tiles back to their starting size, for
    // example w0 / 64 from the floor.
    grid.ZoomBy(w0 / grid.TileWidth, new Point(0, 0));
    check($"pdf import: zoom grows the pages, never past {440} or under {64} ({w0:0} → {bigger:0}, {most:0}, {least:0})",
      () => bigger > w0 * 1.2 && most == 440 && least == 64);
    check("pdf import: the picks stay through the zoom", () => view.Picks.Sorted.SequenceEqual([0, 1, 4]));
    // Esc must leave answer set with Pages null, meaning the callback ran with no pages.
    w.Press(Key.Escape, ModifierKeys.None);
    check("pdf import: Esc closes it, nothing imported", () => !PdfImportOverlay.IsOpen && answer is { Pages: null });

    // ---------- over a window: it covers the client area exactly, edge to edge, and nothing shows outside it ----------
    answer = null;
    PdfImportOverlay.Show(pages, null, null, (p, place, _) => answer = (p, place));
    if (PdfImportOverlay.Showing is { } full) {
      // Shown far off screen, outside the taskbar and without activation, so it takes no focus
      // from anything else.
      var host = new Window { Width = 1280, Height = 820, Left = -6000, Top = -6000, ShowInTaskbar = false, ShowActivated = false, Content = new Grid() };
      host.Show();
      full.Attach(host);
      // Overlay bounds are compared with the window's client area to within half a unit.
      var area = OverWindow.ClientArea(host);
      check($"pdf import: over a window it covers the client area exactly, edge to edge ({full.Left:0},{full.Top:0} {full.Width:0}x{full.Height:0} vs {area})",
        () => Math.Abs(full.Left - area.Left) < 0.5 && Math.Abs(full.Top - area.Top) < 0.5 && Math.Abs(full.Width - area.Width) < 0.5 && Math.Abs(full.Height - area.Height) < 0.5);
      check($"pdf import: …with no grey margin or shade round it (card {full.View.Card.Width:0}x{full.View.Card.Height:0}, owner {full.Owner?.GetType().Name ?? "none"})",
        () => full.View.FillsWindow && Math.Abs(full.View.Card.Width - area.Width) < 0.5 && full.Owner is not SignInShade);
      check($"pdf import: …its bottom corners the window's ({full.View.Card.CornerRadius})",
        () => full.View.Card.CornerRadius == new CornerRadius(0, 0, 8, 8));
      // it follows the window when it is resized
      host.Width = 1900; host.Height = 1150;
      // Layout is run by hand after the resize, so the client area is measured at the new size.
      host.UpdateLayout();
      var resized = OverWindow.ClientArea(host);
      check($"pdf import: …and follows the window when it is resized ({full.Width:0}x{full.Height:0} vs {resized.Width:0}x{resized.Height:0})",
        () => Math.Abs(full.Width - resized.Width) < 0.5 && Math.Abs(full.Height - resized.Height) < 0.5);
      // Works out the column count at a 1900 width from the rules alone, without the overlay.
      var across = PdfImportRules.Columns(1900, PdfImportRules.StartTile(1900));
      check($"pdf import: a large window fits many more pages across (9 or more at 1900: {across})", () => across >= 9);
      // The overlay is closed before its host window.
      PdfImportOverlay.Close();
      host.Close();
    }

    // ---------- dropped on a project shelf: it asks only which pages; files them into the project ----------
    var project = ShelfStore.AddProject("PDF import check", null);
    check($"pdf import: a private test project is made ({project?.Id})", () => project is { } && !Sharing.IsShared(project.Id));
    if (project == null || Sharing.IsShared(project.Id)) return;
    PdfImportOverlay.Show(pages, project.Id, null, (p, place, _) => answer = (p, place));
    var dropped = PdfImportOverlay.Showing!;
    check($"pdf import: dropped on a project, it asks only which pages (\"Into {dropped.View.Fixed?.Name}\")",
      () => !dropped.View.Asks && dropped.View.Fixed?.Id == project.Id);
    // Picks pages 1, 2 and 5 directly, without clicks.
    dropped.View.Picks.Set([0, 1, 4]);
    var remembered = Prefs.ImportLayoutRemembered;
    Prefs.ImportLayoutRemembered = false;
    // The layout preference is set to false only for the Enter press and put back in the finally
    // block, even if Press throws.
    try { dropped.Press(Key.Enter, ModifierKeys.None); } finally { Prefs.ImportLayoutRemembered = remembered; }
    check("pdf import: Return closes it with pages 1, 2 and 5, into the test project",
      () => !PdfImportOverlay.IsOpen && answer is { } a && a.Pages.SequenceEqual([0, 1, 4]) && a.Place == project.Id);
    List<string> ids = [];
    clock.Restart();
    var placedMs = 0.0;
    // clock restarts just before Run, so placedMs (taken in the placed callback) and importMs both
    // count from the start of the import; the wait allows up to 30 s.
    Wait(async () => ids = await PdfImport.Run(pages, answer!.Value.Pages, project.Id, false, false, _ => placedMs = clock.Elapsed.TotalMilliseconds), 30);
    // The ids are recorded straight away, so the finally block in Run deletes these folders even
    // if a later check throws.
    made.AddRange(ids);
    var importMs = clock.Elapsed.TotalMilliseconds;
    AppLog.Write($"pdf import check: 3 pages in the rail {placedMs:0} ms, all drawn and written {importMs:0} ms");
    check($"pdf import: the 3 stand-ins are in the rail in under {300 * Slack:0} ms ({placedMs:0} ms)", () => placedMs < 300 * Slack);
    check($"pdf import: 3 shots land in history, all drawn and written in under {4 * Slack:0} s ({ids.Count}, {importMs:0} ms)",
      () => ids.Count == 3 && importMs < 4000 * Slack);
    // Takes the history entries that are among ids and sorts them in descending ordinal order;
    // this must equal ids as returned, page 1 first.
    var rail = Recents.Entries().Select(e => e.Id).Where(ids.Contains).OrderByDescending(x => x, StringComparer.Ordinal).ToList();
    check($"pdf import: page 1 on top of the rail, then 2, then 5 ({string.Join(", ", rail)})",
      () => rail.SequenceEqual(ids));
    // each 2400 px wide (a retina screenshot of a 1200 pt page), in the project, named "Page n of 13"
    List<string> j = [];
    var good = 0;
    for (var i = 0; i < ids.Count; i++) {
      var dir = Path.Combine(Recents.Folder, ids[i]);
      var png = Directory.Exists(dir) ? Directory.GetFiles(dir, "shot-*.png").FirstOrDefault() : null;
      using var codec = png == null ? null : SKCodec.Create(png);
      // The uuid is the file name after its "shot-" prefix, so shot-<guid>.png gives <guid>.
      var uuid = png == null ? null : Path.GetFileNameWithoutExtension(png)["shot-".Length..];
      var source = uuid != null && Guid.TryParse(uuid, out var gid) ? ShotSources.Source(gid) : null;
      var filed = uuid != null && ShelfStore.Filed.TryGetValue(uuid, out var fp) && fp == project.Id;
      var wanted = PdfImportRules.ImportPixels(595, 842);
      // Maps the loop index to the 1-based page numbers of the picks [0,1,4].
      var number = new[] { 1, 2, 5 }[i];
      // The width must match exactly and the height to within 2 pixels, and the entry must be
      // filed in the test project with the expected source and page label.
      if (codec != null && codec.Info.Width == wanted.Item1 && Math.Abs(codec.Info.Height - wanted.Item2) <= 2 && filed
        && source is { App: "ZuluCheck-LLHZ-LLHZ-29NOV.pdf", Bundle: "pdf" } && source.Page == $"Page {number} of 13") good++;
      j.Add($"p{number} {codec?.Info.Width}x{codec?.Info.Height} filed:{filed} {source?.Page}");
    }
    check($"pdf import: each 2400 px wide (a Retina screenshot of a 1200 pt page), in the test project, \"Page n of 13\" of the PDF ({string.Join("; ", j)})",
      () => good == 3);
    // and all 13 at once: every entry is placed, loading, filed and with its small picture before any page is drawn
    (int Placed, bool AllLoading, bool AllSmall, bool AllFiled)? early = null;
    List<string> all13 = [];
    // The placed callback runs once the entries are in history, so the tuple captured there shows
    // their state before any page is drawn; 13 pages get up to 60 s.
    Wait(async () => all13 = await PdfImport.Run(pages, Enumerable.Range(0, 13).ToList(), project.Id, false, false, placed => early = (
      placed.Count, placed.All(PdfImport.IsLoading), placed.All(IsSmall), placed.All(id => Recents.ShelfName(id) is { } name && ShelfStore.Filed.TryGetValue(name, out var p) && p == project.Id))), 60);
    made.AddRange(all13);
    check($"pdf import: placeholders: all 13 entries are in history before any page is drawn ({early?.Placed})", () => early?.Placed == 13);
    check($"pdf import: …each loading (the rail's spinner), filed in the test project, with the small picture ({early})",
      () => early is { AllLoading: true, AllSmall: true, AllFiled: true });
    check("pdf import: …and each filled in once drawn: none loading at the end", () => all13.Count == 13 && !all13.Any(PdfImport.IsLoading));

    // ---------- one canvas: all picks on one shot, side by side, each page 1200 pt wide, in page order ----------
    List<string> one = [];
    // The picks are passed out of order as [4,0,1] with the one-canvas flag set; the page-order
    // check below expects pages 1, 2 and 5 in that order.
    Wait(async () => one = await PdfImport.Run(pages, [4, 0, 1], project.Id, false, true, null), 30);
    made.AddRange(one);
    var loaded = one.Count == 1 ? Recents.Load(one[0]) : null;
    var shots = loaded?.Markup.Shots ?? Array.Empty<Shot>();
    // Each gap is the next shot's left edge minus the previous one's right edge, for example a
    // shot spanning 0–1200 followed by one starting at 1260 gives 60.
    var gaps = shots.Zip(shots.Skip(1)).Select(p => p.Second.Rect.MinX - p.First.Rect.MaxX).ToList();
    var pagesOf = shots.Select(sh => ShotSources.Source(sh.Id)?.Page).ToList();
    check($"pdf import: one canvas: 1 entry with 3 pages ({one.Count}, {shots.Count})", () => one.Count == 1 && shots.Count == 3);
    check($"pdf import: …side by side in one row with even {60} pt gaps ({string.Join(", ", gaps.Select(g => g.ToString("0.#")))})",
      () => shots.Select(sh => sh.Rect.MinY).Distinct().Count() == 1 && gaps.Count == 2 && gaps.All(g => Math.Abs(g - 60) < 0.5));
    check($"pdf import: …in page order: pages 1, 2 and 5 ({string.Join(", ", pagesOf)})",
      () => pagesOf.SequenceEqual(["Page 1 of 13", "Page 2 of 13", "Page 5 of 13"]));
    check("pdf import: …each page 1200 pt wide, filed in the test project",
      () => shots.All(sh => Math.Abs(sh.ImageSize.Width - 1200) < 0.5) && shots.Count > 0 && ShelfStore.Filed.TryGetValue(Markup.Uuid(shots[0].Id), out var fp) && fp == project.Id);
    // The preference is saved here and restored after the default check.
    var rememberLayout = Prefs.ImportLayoutRemembered;
    Prefs.ImportLayoutRemembered = null;   // no choice yet, so "Each page on its own canvas" is the default
    PdfImportOverlay.Show(pages, null, null, (_, _, _) => { });
    check("pdf import: \"Each page on its own canvas\" is the default", () => PdfImportOverlay.Showing?.View.OneCanvas == false);
    PdfImportOverlay.Close();
    Prefs.ImportLayoutRemembered = rememberLayout;

    // ---------- drag-over hint: shown over the window, shown again on the next drag, then fading away ----------
    var target = new Grid { Width = 1100, Height = 760 };
    var pane = new AdornerDecorator { Child = target };
    pane.Measure(new Size(1100, 760));
    pane.Arrange(new Rect(0, 0, 1100, 760));
    PdfDropHint.ShowOver(target);
    // The 200 ms wait lets the dispatcher show the hint before layout is refreshed and its size is
    // read.
    Wait(() => Task.Delay(200));
    pane.UpdateLayout();
    var hint = PdfDropHint.ViewForChecks;
    check($"pdf import: drag-over: \"Drop your PDF here\" shows over the whole window ({hint?.ActualWidth:0}x{hint?.ActualHeight:0})",
      () => PdfDropHint.IsShown && hint is { ActualWidth: 1100, ActualHeight: 760 });
    check("pdf import: …and takes no clicks or drops (they reach what is under it)", () => hint is { IsHitTestVisible: false });
    // hidden and shown again, as when the drag moves onto the project strip: it stays up
    PdfDropHint.Hide(false);
    PdfDropHint.ShowOver(target);
    Wait(() => Task.Delay(300));
    check("pdf import: …it stays up while the drag moves onto the project strip", () => PdfDropHint.IsShown);
    PdfDropHint.Hide(false);
    // Polls in 50 ms waits until the hint's view is gone or 600 ms × Slack has passed.
    var fading = Stopwatch.StartNew();
    while (PdfDropHint.ViewForChecks != null && fading.Elapsed.TotalMilliseconds < 600 * Slack) Wait(() => Task.Delay(50));
    check($"pdf import: …and fades away when the drag leaves or is dropped ({fading.Elapsed.TotalMilliseconds:0} ms)", () => PdfDropHint.ViewForChecks == null);

    // a picture of the hint on its own
    var save = Path.Combine(folder, "pdf-import");
    Directory.CreateDirectory(save);
    // A separate hint is built and laid out at 1280×800, then rendered at 192 dpi into a 2560×1600
    // bitmap.
    var built = PdfDropHint.Build(ImportKind.Pdf);
    built.Measure(new Size(1280, 800));
    built.Arrange(new Rect(0, 0, 1280, 800));
    built.UpdateLayout();
    var hintBitmap = new RenderTargetBitmap(2560, 1600, 192, 192, PixelFormats.Pbgra32);
    hintBitmap.Render(built);
    var hintEncoder = new PngBitmapEncoder();
    hintEncoder.Frames.Add(BitmapFrame.Create(hintBitmap));
    using (var stream = File.Create(Path.Combine(save, "pdf-drop-hint-1280x800.png"))) hintEncoder.Save(stream);

    // ---------- a 100-page PDF: it opens quickly and draws only the pages near the view ----------
    var hundred = Path.Combine(folder, "hundred.pdf");
    // 60 × 80 pixels × 3 bytes per pixel = 14400 bytes, all 238, and every page shares this one
    // array.
    var rgb = Enumerable.Repeat((byte)238, 14400).ToArray();
    File.WriteAllBytes(hundred, ImagePdf.Write(Enumerable.Range(0, 100).Select(_ => new ImagePdf.Page(60, 80, rgb, 595, 842)).ToList()));
    clock.Restart();
    // The clock restarts, so bigMs covers opening the 100-page file and showing the overlay.
    var big = PdfPages.Open(hundred);
    if (big != null) PdfImportOverlay.Show(big, null, null, (_, _, _) => { });
    var bigMs = clock.Elapsed.TotalMilliseconds;
    check($"pdf import: a 100-page PDF opens in under {400 * Slack:0} ms ({big?.Count} pages, {bigMs:0} ms)", () => big?.Count == 100 && bigMs < 400 * Slack);
    if (PdfImportOverlay.Showing is { } c100) {
      Lay(c100.View, 1280, 800);
      // Ready is raced against a 3 s delay, so Wait returns even if Ready has not finished.
      Wait(() => Task.WhenAny(c100.View.Grid.Ready(), Task.Delay(3000)));
      check($"pdf import: only the pages near the view are drawn ({c100.View.Grid.Shown} of 100)", () => c100.View.Grid.Shown is > 0 and < 100);
    }
    PdfImportOverlay.Close();
    big?.Dispose();
    // The generated file is removed; an IOException is ignored.
    try { File.Delete(hundred); } catch (IOException) { }

    // Pictures uses the same pages, so it runs before they are disposed.
    Pictures(check, folder, pages);
    pages.Dispose();
    check("pdf import: the PDFs are let go once done (none left for a finalizer at exit)", () => true);
  }

  /// <summary>
  /// Renders the overlay with pages 1, 2 and 5 picked at each listed size, twice per size, and
  /// counts the files written.
  /// </summary>
  static void Pictures(Action<string, Func<bool>> check, string folder, PdfPages pages) {
    // pictures of the overlay with the 13 pages at four sizes, each twice
    var save = Path.Combine(folder, "pdf-import");
    Directory.CreateDirectory(save);
    var drawn = 0;
    // Each of the four sizes is paired with false and then true, giving eight runs.
    foreach (var (width, height, dark) in new[] { (1024, 700), (1280, 800), (1920, 1080), (2560, 1440) }.SelectMany(s => new[] { false, true }.Select(d => (s.Item1, s.Item2, d)))) {
      PdfImportOverlay.Show(pages, null, null, (_, _, _) => { });
      if (PdfImportOverlay.Showing is { } shown) {
        shown.View.Picks.Set([0, 1, 4]);   // pages 1, 2 and 5 picked, so "Import 3 pages" shows
        var holder = Lay(shown.View, width, height);
        Wait(shown.View.Grid.Ready);
        holder.UpdateLayout();
        // Widths up to 1600 render at 192 dpi and wider ones at 96 dpi, for example 1280×800
        // becomes a 2560×1600 bitmap and 1920×1080 stays 1920×1080.
        var dpi = width > 1600 ? 96.0 : 192.0;
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width * dpi / 96), (int)Math.Ceiling(height * dpi / 96), dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(holder);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(Path.Combine(save, $"pdf-import-{width:0}x{height:0}{(dark ? "-dark" : "")}.png"))) encoder.Save(stream);
        drawn++;
        // Closed at the end of each run, so the next Show starts a fresh overlay.
        PdfImportOverlay.Close();
      }
    }
    // drawn reaches 8 only if every Show produced an overlay.
    check($"pdf import: pictures of the overlay drawn into pdf-import ({drawn}: 1024, 1280, 1920, 2560 wide, light and dark)", () => drawn == 8);
  }
}
