using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.Core;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using SkiaSharp;
using Border = System.Windows.Controls.Border;
using Image = System.Windows.Controls.Image;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using System.Windows.Threading;

namespace TormeTec.App.Canvas;

/// <summary>The placeholders for a capture that is still being kept: that the screenshot's own picture is in the
/// tile's card, of the tile's width and in its own shape, the moment the capture ends; that it is replaced by the
/// real tile once kept, is taken away when nothing is kept, and that none lasts past its bound.</summary>
internal static class RailComingChecks
{
    /// <summary>
    /// A no-op until Run sets it, so Check before Run reports nothing.
    /// </summary>
    static Action<string, Func<bool>> check = delegate { };
    static void Check(string name, Func<bool> test) => check("rail placeholder: " + name, test);

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        RailComingChecks.check = check;
        // Every global the checks change is saved here and put back in the finally below.
        var prevFolder = Recents.FolderOverride;
        var prevProfile = Recents.ProfileOverride;
        var prevPaused = Prefs.HistoryPaused;
        var prevView = ShelfStore.Showing;
        var prevShelfProject = ShelfStore.Current;
        var prevFlags = (CaptureSession.OpenAfter, CaptureSession.Demo);
        Recents.FolderOverride = System.IO.Path.Combine(folder, "railcoming");
        Recents.ProfileOverride = null;
        // Any history left from an earlier run is deleted, so the entry counts below start from
        // this run's records.
        if (Directory.Exists(Recents.Root)) Directory.Delete(Recents.Root, true);
        Prefs.HistoryPaused = false;
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        CanvasWindow? win = null;
        // Only these exception types become a failed check. Any other one still runs the finally,
        // then ends the run.
        try { win = Round(folder); }
        catch (Exception e) when (e is IOException or InvalidOperationException or NullReferenceException or ArgumentException or System.Collections.Generic.KeyNotFoundException)
        { Check($"the checks ran to the end ({e.GetType().Name}: {e.Message})", () => false); }
        finally
        {
            // Any capture left open is finished before the window closes and the placeholders are
            // cleared.
            CaptureSession.Current?.FinishForTest(null);
            CaptureSession.CanvasActiveForTest = null;
            (CaptureSession.OpenAfter, CaptureSession.Demo) = prevFlags;
            win?.Close();
            RailComing.ClearForTest();
            ShelfStore.Showing = prevView;
            ShelfStore.Current = prevShelfProject;
            Recents.FolderOverride = prevFolder;
            Recents.ProfileOverride = prevProfile;
            Prefs.HistoryPaused = prevPaused;
        }
    }

    /// <summary>Pump the UI until a condition holds (or a seconds bound passes).</summary>
    internal static void Until(Func<bool> done, double seconds)
    {
        // The deadline is only checked on the 20 ms ticks. Until returns either way, so callers
        // check the condition again afterwards.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var frame = new DispatcherFrame();
        var watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        watch.Tick += (_, _) => { if (done() || DateTime.UtcNow > deadline) frame.Continue = false; };
        watch.Start();
        // If the condition already holds, no frame is pushed and Until returns at once.
        if (!done()) Dispatcher.PushFrame(frame);
        watch.Stop();
    }

    static CanvasWindow Round(string folder)
    {
        // A 1200×800 screen with the 800×500 area from (200,150) to (1000,650).
        var (project, file) = CaptureSession.Document(new FrozenScreen(new() { Left = 0, Top = 0, Right = 1200, Bottom = 800 }, 1, DemoImage.Make(1200, 800, 71), "coming"), new(200, 150, 1000, 650));
        var m = new CanvasController(project, images: file) { Visible = new Rct(0, 0, 1400, 900) };
        var win = new CanvasWindow(m, project.Shots[0].Rect, 1);
        win.Show();
        win.SaveToHistory(true);
        // The canvas's own entry, used later to tell it apart from the new capture's record.
        var first = win.EntryId!;
        Until(() => win.RailForTest.Ids.Count > 0, 3);

        CaptureSession.Demo = true;
        CaptureSession.OpenAfter = false;
        CaptureSession.CanvasActiveForTest = false;
        // Taken before the capture, so the new record is the one id missing from before.
        var count = Recents.Entries().Count;
        var before = Recents.Entries().Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        CaptureSession.Start(CaptureSession.Mode.Canvas, null, false);
        var session = CaptureSession.Current;
        Check("a quiet capture starts with the canvas open behind", () => session != null && session.ScreensForTest.Count > 0);
        if (session == null || session.ScreensForTest.Count == 0) return win;
        // The area is 800×300, aspect 2.67. The check accepts 2.3–3.0 to allow for the card's
        // clamping and rounding.
        session.FinishForTest(new(session.ScreensForTest[0], new(100, 100, 900, 400), "area"));
        // At once, before the capture is kept: a placeholder is already the head of the rail.
        var shown = win.ComingForTest;
        var keptYet = Recents.Entries().Count - count;
        Check($"the moment it ends, a placeholder is at the top of the rail, before it is kept ({shown.Count} shown, {keptYet} kept yet)",
            () => shown.Count == 1 && keptYet == 0);
        if (shown.Count == 1)
        {
            var tile = shown[0];
            // Lays the tile out so ActualWidth and ActualHeight are set before they are read.
            win.UpdateLayout();
            // The spinner is found by its tag, never by size. The card is the border that holds the image: the
            // screenshot's own picture in the tile's width and its own shape.
            var spin = Find<Path>(tile, p => p.Tag is "loading");
            var card = Find<Border>(tile, b => b.Child is Image);
            // With no card or a zero height the aspect is 0, which fails the check instead of
            // dividing by zero.
            var aspect = card == null || card.ActualHeight <= 0 ? 0 : card.ActualWidth / card.ActualHeight;
            Check($"it is the shot's own picture in a card the tile's width, in its shape, with the spinner ({card?.ActualWidth:0}×{card?.ActualHeight:0}, {aspect:0.00} for 2.67, the rail's tiles {win.RailForTest.Shape.Thumb:0})",
                () => spin is not null && card is not null
                      && Math.Abs(card.ActualWidth - win.RailForTest.Shape.Thumb) < 1 && aspect is > 2.3 and < 3.0
                      && (card!.Child as Image)?.Source is not null);
            Check($"it takes no clicks and Narrator hears it is on its way (\"{AutomationProperties.GetName(tile)}\")",
                () => !tile.IsHitTestVisible && AutomationProperties.GetName(tile).Contains("loading", StringComparison.Ordinal));
            // Its left edge lines up with the first real card in the list.
            win.UpdateLayout();
            var area = win.RailForTest.Parent as UIElement;
            var item = win.RailForTest.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
            var realCard = item is null ? null : Find<Border>(item, b => b.Child is Image);
            // NaN when a part is missing, which fails the check below.
            var cardLeft = card is null || area is null ? double.NaN : card.TranslatePoint(new Point(0, 0), area).X;
            var railLeft = realCard is null || area is null ? double.NaN : realCard.TranslatePoint(new Point(0, 0), area).X;
            Check($"it sits in the list's column, its left edge the first real card's ({cardLeft:0.#} and {railLeft:0.#})", () =>
                !double.IsNaN(cardLeft) && !double.IsNaN(railLeft) && Math.Abs(cardLeft - railLeft) < 1.5);
            if (win.RailForTest.Parent is FrameworkElement playground)
                RailPolishChecks.SaveAlone(playground, Math.Max(1, playground.ActualWidth), Math.Max(1, playground.ActualHeight),
                    System.IO.Path.Combine(folder, "rail-coming.png"), RailLook.Window(Theme.Light));
        }
        // Kept by the capture session's own write, not the open window's queue: once the record lands, the
        // placeholder is replaced by the capture's own real tile.
        Until(() => Recents.Entries().Count == count + 1 && win.ComingForTest.Count == 0, 10);
        // The only id that was not there before the capture.
        var newest = Recents.Entries().FirstOrDefault(e => !before.Contains(e.Id))?.Id;
        // The record can land before the rail reorders, so this waits for the top of the rail too.
        Until(() => win.RailForTest.Ids.FirstOrDefault() == newest, 3);
        Check($"once kept, its real tile is at the top of the open rail and the placeholder is gone, {RailComing.LastToTileMs} ms after the capture (top {win.RailForTest.Ids.FirstOrDefault()}, newest {newest}, canvas's own {first}, {win.ComingForTest.Count} shown, {RailComing.Shots.Count} on the way)",
            () => newest != null && newest != first && win.RailForTest.Ids.FirstOrDefault() == newest
                && win.ComingForTest.Count == 0 && RailComing.Shots.Count == 0);

        // Escape: the capture is cancelled, nothing is kept and no placeholder stays.
        CaptureSession.Start(CaptureSession.Mode.Canvas, null, false);
        // Finishing with no result stands for Escape.
        CaptureSession.Current?.FinishForTest(null);
        Check("Escape leaves no placeholder", () => RailComing.Shots.Count == 0 && win.ComingForTest.Count == 0);

        // A placeholder whose capture was never kept is taken away, not left.
        var refused = RailComing.Add(DemoImage.Make(300, 200, 5), new(0, 0, 300, 200));
        var during = win.ComingForTest.Count;
        RailComing.Done(refused, kept: false);
        Check($"one never kept goes, nothing left behind ({during} then {win.ComingForTest.Count})", () => during == 1 && win.ComingForTest.Count == 0 && RailComing.Shots.Count == 0);

        // This checks only the bound itself; it does not wait for the sweep.
        Check($"and none stays past {RailComing.Longest.TotalSeconds:0} s whatever happens", () => RailComing.Longest <= TimeSpan.FromSeconds(30));
        // A capture kept while a window is open belongs in it too: its own write, not the first window's queue.
        var (other, otherimages) = CaptureSession.Document(new FrozenScreen(new() { Left = 0, Top = 0, Right = 600, Bottom = 400 }, 1, DemoImage.Make(600, 400, 9), "coming"), new(0, 0, 600, 400));
        var bitmap = DemoImage.Make(600, 400, 9);
        // Saved straight to history, not through the open window.
        var theirs = Recents.Save(other, otherimages, bitmap);
        Until(() => win.RailForTest.Ids.Take(3).Contains(theirs), 3);
        Check($"a capture kept elsewhere lists in this open rail by itself, among the newest ({string.Join(", ", win.RailForTest.Ids.Take(3))}; {theirs})",
            () => theirs != null && win.RailForTest.Ids.Take(3).Contains(theirs));
        return win;
    }

    /// <summary>First descendant of the given type that the predicate picks (visuals only, which is all these are).</summary>
    static T? Find<T>(System.Windows.DependencyObject root, Func<T, bool> match) where T : System.Windows.DependencyObject
    {
        // Depth first: a child's whole subtree is searched before its next sibling.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T hit && match(hit)) return hit;
            if (Find<T>(child, match) is { } deeper) return deeper;
        }
        return null;
    }
}
