using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using TormeTec.Core;
using TormeTec.App.Capture;
using TormeTec.App.History;
using static TormeTec.Core.Shelves;
using static TormeTec.Core.Markup;
using TormeTec.App.Native;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>Checks for a newly made project's tip: the strip opens out once the wizard has gone, its
/// bubble lands beside the project's tile, its ring is never cut, the wording is where it means to be,
/// and the bubble only shows once for each project.</summary>
internal static class MadeTipChecks
{
    /// <summary>
    /// Pumps the dispatcher until work queued at ContextIdle or above has run, and repeats until
    /// the given time has passed. With 0 seconds it makes exactly one pass.
    /// </summary>
    static void Settle(double seconds = 0)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        do
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Func<bool>(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        } while (DateTime.UtcNow < until);
    }

    /// <summary>
    /// Polls about every 0.05 s. The final call to done() means a condition met just at the
    /// deadline still counts.
    /// </summary>
    static bool Until(Func<bool> done, double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until) Settle(0.05);
        return done();
    }

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // The shelf on show is put back at the end.
        var savedShelf = (ShelfStore.Current, ShelfStore.Showing);
        // The strip starts folded for this check; the host's own setting and order go back at the end.
        var order = ProjectStrip.Order;
        // The host's setting is kept here and put back in finally.
        bool live = ProjectStrip.ExpandedForChecks;
        ProjectStrip.ExpandedForChecks = false;

        var (markup, shots) = CaptureSession.Document(
            new FrozenScreen(new Win32.RECT { Left = 0, Top = 0, Right = 1200, Bottom = 800 }, 1d, DemoImage.Make(1200, 800, 4), "made-tip"),
            new SKRectI(200, 150, 1000, 650));
        var window = new CanvasWindow(new CanvasController(markup, shots), markup.Shots[0].Rect, 1d);
        string? id = null;
        try
        {
            window.Show();
            window.Activate();
            Settle(0.3);

            var project = ShelfStore.AddProject("Made tip check", null);
            // The failure is reported through check before returning. finally still runs, and with
            // id still null it removes nothing.
            if (project is null) { check("made tip: the check's project is made", () => false); return; }
            id = project.Id;
            ProjectStrip.PutFirst(id);                                   // lead the strip
            var made = new ProjectWizard.Made(id, project.Name, false, new[] { "Dina" });

            // While the wizard is up there is no tip: it is part of the wizard's task.
            check("made tip: the strip starts folded to tiles", () => !window.Projects.Expanded);
            ProjectWizard.Show(window, false, _ => { });
            Settle();
            window.ProjectMade(made, Array.Empty<string>());
            Settle(0.8);
            check("made tip: while the wizard is up there is no bubble (" + (window.JoinedBubbleTitle ?? "none") + ")",
                () => ProjectWizard.IsOpen && window.JoinedBubbleTitle is null);
            ProjectWizard.Close();

            // Once it has gone: the strip opens out, with the edge beside the tile.
            bool shown = Until(() => window.JoinedBubbleTitle is not null, 3.0);
            var (body, tile) = window.ProjectTipForTest;
            // If the body or the tile is missing, both rects are empty and only the message shows
            // it.
            var (tileAt, bubbleAt) = tile is null || body is null ? (Rect.Empty, Rect.Empty)
                : (new Rect(tile.PointToScreen(new Point(0, 0)), tile.RenderSize),
                   new Rect(body.PointToScreen(new Point(0, 0)), body.RenderSize));
            check($"made tip: once the wizard has gone, the strip opens out with the names and a bubble beside its tile says \"You made {project.Name}\" ({window.JoinedBubbleTitle ?? "none"}, open {window.Projects.Expanded}, tile {tileAt}, bubble {bubbleAt})",
                () => shown && window.Projects.Expanded
                    && window.JoinedBubbleTitle == "You made Made tip check"
                    && ReferenceEquals(tile, window.Projects.TileOf(id))
                    && bubbleAt.Left >= tileAt.Right - 4 && bubbleAt.Top < tileAt.Bottom + 40 && bubbleAt.Bottom > tileAt.Top - 40);
            check("made tip: it says where it lives, that new shots go into it, and who is invited",
                () => ProjectWizardText.MadeTipBody(made.Invited, 0) is $"It lives here, on the left. New shots go into it while it’s chosen. Dina is invited.");
            if (body is not null) PopupPictures.Save(body, "made-tip.png");

            // The Got it's ring is never cut.
            var cut = body is null ? new List<string>() : KeyboardReach.CutRings(body);
            check("made tip: its Got it's ring is never cut (" + string.Join("; ", cut) + ")", () => cut.Count == 0);
            window.CloseProjectTipForTest();
            Settle();

            // Once per project: the same project made again in this session does not announce itself
            // with the bubble.
            bool remembered = CanvasWindow.MadeTipShown(id);
            window.ProjectMade(made, Array.Empty<string>());
            // The toast is read before the 1.2 s wait, so the wait cannot change what is compared.
            string toastNow = window.ToastForTest;
            Settle(1.2);
            string? bubbleAfter = window.JoinedBubbleTitle;
            string wanted = ProjectWizardText.Made(project.Name, made.Invited, 0);
            bool openAfter = window.Projects.Expanded;
            check($"made tip: the bubble shows once for each project: again, no bubble, the strip stays folded, the toast (remembered {remembered}, bubble {bubbleAfter ?? "none"}, strip {(openAfter ? "open" : "folded")}, toast \"{toastNow}\", wanted \"{wanted}\")",
                () => remembered && bubbleAfter is null && !openAfter && toastNow == wanted);
        }
        finally
        {
            // The wizard and tip close before the window they belong to.
            ProjectWizard.Close();
            window.CloseProjectTipForTest();
            window.Close();
            // The project leaves, and its tip's mark with it.
            if (id is not null)
            {
                ShelfStore.RemoveProject(id, false);
                // The once-per-project mark goes with the project, so it does not outlive the
                // removed project.
                CanvasWindow.ForgetMadeTipForTest(id);
            }
            ProjectStrip.ExpandedForChecks = live;
            // The order is restored after the project has been removed.
            ProjectStrip.Order = order;
            (ShelfStore.Current, ShelfStore.Showing) = savedShelf;
        }
    }
}
