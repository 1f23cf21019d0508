using System.IO;
using System.Windows;
using System.Windows.Threading;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>Checks the rail's glide: after a delete the thumbnails that move start off their places
/// and settle once the glide's time is up, the deleted one fades out, and with animation effects off
/// a moved thumbnail is placed at once.</summary>
static class RailGlideChecks
{
    /// <summary>Runs the glide checks against six saved shots in a folder of their own, putting the
    /// history folders and the shelf view back afterwards.</summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // The overrides are kept so the finally block can put them back whatever happens.
        string? wasFolder = Recents.FolderOverride, wasProfile = Recents.ProfileOverride;
        Recents.FolderOverride = Path.Combine(folder, "railglide");
        Recents.ProfileOverride = null;
        // The root is emptied so the rail lists exactly the six shots saved below.
        if (Directory.Exists(Recents.Root)) Directory.Delete(Recents.Root, true);
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        var controller = new CanvasController(new Markup(
            new List<Shot> { new Shot(Pt.Zero, new Sz(10, 10), new Rct(0, 0, 10, 10)) }, 1,
            Array.Empty<Item>()), new Dictionary<Guid, ShotImage>());
        var window = new CanvasWindow(controller, new Rct(0, 0, 10, 10), 1);
        try
        {
            // Six saved shots for the rail to list.
            for (int n = 0; n < 6; n++) Keep(n);
            Rail rail = window.RailView;
            rail.GlidesUnshownForTest = true;
            Rail.AnimationsForTest = true;
            rail.Reload();
            window.LayoutForTest(1200, 760);
            // Layout is repeated on each poll until all six thumbnails are laid out, for up to 15
            // s.
            Until(() => { window.LayoutForTest(1200, 760); return rail.LaidOutForTest == 6; }, 15);
            window.LayoutForTest(1200, 760);
            var ids = rail.Ids;
            check($"railglide: {ids.Count} thumbnails listed and laid out",
                () => ids.Count == 6 && rail.ActualHeight > 0);
            // Returning here still runs the finally block, which restores the folders and closes
            // the window.
            if (ids.Count < 6) return;

            // One goes from the store; on reload the ones after it move and the deleted one fades out.
            Recents.Trash(ids[0]);
            rail.Reload();
            window.LayoutForTest(1200, 760);
            // This waits up to 3 s for the glide to begin before its start offset is read.
            Until(() => rail.SlidingForTest > 0 || rail.GlideStartForTest(ids[1]) != default, 3);
            Point right = rail.GlideStartForTest(ids[1]);
            check($"railglide: after a delete, a moved thumbnail is off its place right after ({right.X:0.#}, {right.Y:0.#})",
                () => Math.Abs(right.X) > 0.5 || Math.Abs(right.Y) > 0.5);
            check($"railglide: the deleted one fades out where it was ({rail.FadesStartedForTest})",
                () => rail.FadesStartedForTest >= 1);

            // Waiting never ends early, so this runs the full glide time plus 0.12 s of slack.
            Until(() => false, RailGlide.Duration + 0.12);
            Point after = rail.GlideOffsetForTest(ids[1]);
            check($"railglide: it is at its place once the spring's {RailGlide.Duration:0.###} s are up ({after.X:0.#}, {after.Y:0.#}, {rail.SlidingForTest} sliding)",
                () => after == default && rail.SlidingForTest == 0);

            // Animation effects off: a moved thumbnail is put at its place at once.
            Rail.AnimationsForTest = false;
            Recents.Trash(ids[1]);
            rail.Reload();
            window.LayoutForTest(1200, 760);
            Until(() => false, 0.05);
            Point off = rail.GlideOffsetForTest(ids[2]);
            check($"railglide: with Animation effects off, a moved thumbnail is at its place at once ({off.X:0.#}, {off.Y:0.#})",
                () => off == default && rail.SlidingForTest == 0);
        }
        catch (Exception x) when (x is IOException or InvalidOperationException or NullReferenceException or ArgumentException)
        {
            // A failing check, so an exception is reported rather than lost.
            check($"railglide: the checks ran to the end ({x.GetType().Name}: {x.Message})", () => false);
        }
        finally
        {
            // Null hands the animation setting back from the test to its usual source.
            Rail.AnimationsForTest = null;
            window.Close();
            Recents.FolderOverride = wasFolder;
            Recents.ProfileOverride = wasProfile;
            ShelfStore.Showing = ShelfStore.View.Shots;
            ShelfStore.Current = null;
        }
    }

    static string Keep(int n)
    {
        var pixels = new SKBitmap(new SKImageInfo(240, 160, SKColorType.Bgra8888, SKAlphaType.Premul));
        // The colour differs per shot. For example, n = 5 gives red 185 and green 455 % 256 = 199.
        using (var c = new SKCanvas(pixels)) c.Clear(new SKColor((byte)(n * 37 % 256), (byte)(n * 91 % 256), 200));
        var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(240, 160), new Rct(0, 0, 240, 160));
        // Each shot gets its own time, a second apart, so the six names differ.
        var markup = new Markup(new List<Shot> { shot }, 1,
            new List<Item> { Item.Arrow(new Pt(20, 20), new Pt(120, 90), 0, 2) });
        // The seconds added keep the six ids distinct.
        string name = Recents.NewId(new DateTime(2026, 11, 27, 12, 0, 0).AddSeconds(n));
        return Recents.Save(markup,
            new Dictionary<Guid, ShotImage> { [shot.Id] = new ShotImage(pixels, 1) }, pixels, name, announce: false);
    }

    static void Until(Func<bool> done, double seconds)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        var frame = new DispatcherFrame();
        // A background-priority timer polls the condition and ends the nested frame when it holds
        // or the time is up.
        var tick = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Background, (_, _) =>
        {
            // At Background priority the timer runs after layout and render work, so glides move
            // on between polls.
            if (done() || DateTime.UtcNow > deadline) frame.Continue = false;
        }, Dispatcher.CurrentDispatcher);
        tick.Start();
        // No frame is pushed when the condition already holds. A condition that is always false
        // waits the whole time.
        if (!done()) Dispatcher.PushFrame(frame);
        tick.Stop();
    }
}
