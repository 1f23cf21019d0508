using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.App.Native;
using TormeTec.App.Sync;
using TormeTec.Core;
using SkiaSharp;
using Screen = System.Windows.Forms.Screen;
using Cursor = System.Windows.Forms.Cursor;

// One capture, from pressing Capture to the shot appearing in the canvas window.
// Each screen is frozen, then the whole selection sequence runs on that frozen
// picture: a window you select behind the overlay is a window you see, because
// what is selected is the same frame you look at.
namespace TormeTec.App.Capture;

internal sealed partial class CaptureSession
{
    public enum Mode
    {
        Canvas = 0,
        Clipboard = 1,
    }

    private readonly Mode mode;
    private readonly List<FrozenScreen> screens;
    private readonly List<SelectionWindow> overlays = [];
    private readonly List<WindowFrame> windows;
    private readonly Action<CanvasWindow>? opened;
    private readonly CanvasWindow? target;
    private bool done;

    public static CaptureSession? Current { get; private set; }

    private static nint front;                   // the app window that had it when the capture began
    private static DateTime frontAt;

    /// <summary>What the last capture saved without a canvas said: where the shot
    /// went, or that it was only copied.</summary>
    internal static string? LastHiddenNote { get; private set; }

    /// <summary>
    /// An earlier area to select again: the screen it was drawn on, where on that
    /// screen, and its size. The picture behind it is that screen's, caught at the
    /// moment of the new capture.
    /// </summary>
    public sealed record LastArea(string Device, Win32.RECT Monitor, SKRectI Pixels);

    public static LastArea? Last { get; set; }

    /// <summary>Frozen screens are filled with a bundled picture while testing, so a
    /// windowless run has something on the canvas to export.</summary>
    public static bool Demo { get; set; }

    /// <summary>
    /// A new capture over the open canvas: the screenshot joins it once it has a shot.
    /// When shots are not filed in TormeTec™’s own window, the canvas first steps
    /// behind the overlay so it cannot be in the picture.
    /// </summary>
    public static void AddShot(CanvasWindow canvas, bool lastArea = false, bool demo = false, bool fullScreen = false)
    {
        if (Current is not null)
            return;

        if (InOwnScreenshots)
        {
            Begin(Mode.Canvas, null, canvas, lastArea, demo, fullScreen);
            return;
        }

        // StepAside is followed by a deferred start, so the frames are taken only after the canvas
        // is gone.
        canvas.StepAside();
        // Let the canvas leave the screen before the frames are taken, so the new shot
        // does not already carry the window that was asked to leave.
        canvas.Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(150);
            // The 150 ms wait leaves room for another capture to start first. If one has, this one
            // is dropped and the canvas that stepped aside is brought back, so it is not left
            // hidden.
            if (Current is not null) { canvas.ShowAgain(); return; }
            Begin(Mode.Canvas, null, canvas, lastArea, demo, fullScreen);
        });
    }

    /// <summary>Whether shots are filed inside TormeTec™’s own window rather than
    /// a separate one.</summary>
    public static bool InOwnScreenshots => true;

    /// <summary>Starts a capture. With a canvas open, a screenshot joins it instead of
    /// replacing it, unless Open after capture is off and the canvas is not in front;
    /// a send to Claude always takes a fresh selection of its own.</summary>
    public static void Start(Mode mode, Action<CanvasWindow>? opened = null, bool lastArea = false, bool demo = false, bool fullScreen = false,
        bool join = false, bool toClaude = false, string? sendTo = null)
    {
        if (Current is not null)
            return;

        // A send to Claude ignores the mode, the last area and full screen, and always starts a
        // canvas capture with no target. It is dropped while a send is still busy.
        if (toClaude)
        {
            if (ClaudeSend.Busy)
            {
                AppLog.Write("claude: already sending, capture dropped");
                return;
            }
            Begin(Mode.Canvas, null, null, false, demo, toClaude: true, sendTo: sendTo);
            return;
        }
        // This check comes before anything is frozen, so asking for a last area that does not
        // exist yet costs nothing.
        if (lastArea && Last is null)
        {
            App.Say("No earlier area yet");
            return;
        }
        if (mode == Mode.Canvas && CanvasWindow.Open() is { } open)
        {
            if (QuietBeside(open, join))
            {
                AppLog.Write("capture: open after capture is off, the canvas behind stays open");
                Begin(mode, opened, null, lastArea, demo, fullScreen);
                return;
            }
            AddShot(open, lastArea, demo, fullScreen);
            return;
        }

        // A hidden join applies only to canvas captures made while Open after capture is off.
        Begin(mode, opened, null, lastArea, demo, fullScreen, joinHidden: join && mode == Mode.Canvas && !OpenAfter);
    }

    /// <summary>How long the last capture took to freeze the screens, and then to
    /// show the overlays.</summary>
    public static string? LastTiming { get; private set; }

    private static void Begin(Mode mode, Action<CanvasWindow>? opened, CanvasWindow? target, bool lastArea, bool demo,
        bool fullScreen = false, bool joinHidden = false, bool toClaude = false, string? sendTo = null)
    {
        Telemetry.Record("capture");
        MeltIcon.CountCapture();
        var begun = Stopwatch.StartNew();
        // This runs before any overlay or canvas exists, so the remembered window is the user's
        // own and not ours.
        RememberFront();            // before a window of ours comes up, so Escape can hand it back
        var fake = demo || Demo;
        List<FrozenScreen> screens;
        // This is the number of shots already on the joined canvas, or 0 with no target. It lets
        // the demo pick the next photo in its pool instead of repeating the first.
        var firstShot = target?.Controller.Markup.Shots.Count ?? 0;  // a join takes the next photo in the pool
        // OutOfMemoryException is not caught. On any other failure nothing is set up, and Current
        // stays null, so the next capture can still begin.
        try { screens = fake ? DemoImage.Screens(firstShot) : Freezer.FreezeAll(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Write($"capture: could not freeze the screen ({ex.GetType().Name}: {ex.Message})");
            App.Say("TormeTec™ could not capture the screen");
            return;
        }
        var frozenAt = begun.Elapsed.TotalMilliseconds;
        LastTiming = CanvasWindow.TimingText(frozenAt, null);

        // Windows are listed before any overlay of this session exists, so none of the overlays is
        // among them.
        List<WindowFrame> windows = fake ? [] : Freezer.VisibleWindows(null, InOwnScreenshots);
        var session = new CaptureSession(mode, screens, windows, opened, target)
        {
            joinHidden = joinHidden,
            toClaude = toClaude,
            sendTo = sendTo,
        };
        // Current is set before the last-area and full-screen shortcuts below, because Finish
        // clears it again.
        Current = session;
        TormeTec.App.Projects.Shared.MentionToast.Quiet = true;   // no mention card over the overlay
        session.windowsAtStart = windows;                       // what was on screen before the overlay came up, for the shot's info line
        // This is read after the freeze and before the overlays show, so the foreground window is
        // still the one the user was in.
        session.frontAtStart = Win32.GetForegroundWindow();

        // If the earlier area no longer fits, or the pointer finds no screen, selection falls
        // through to the overlays. When both flags are set, the last area wins.
        if (lastArea && LastOn(screens, Last) is { } again) { session.Finish(again); return; }
        if (fullScreen && WholeScreenUnderPointer(screens) is { } whole) { session.Finish(whole); return; }

        foreach (var screen in screens)
        {
            var overlay = new SelectionWindow(screen, windows, session.Finish);
            session.overlays.Add(overlay);
            overlay.Show();
        }
        // The overlay under the pointer takes the keyboard.
        Win32.GetCursorPos(out var pt);
        // Right and bottom edges are exclusive, so a point on the border between two screens
        // belongs to only one of them. With the pointer off every screen, the first overlay takes
        // the keyboard.
        var under = session.overlays.FirstOrDefault(o =>
                        pt.X >= o.ScreenBounds.Left && pt.X < o.ScreenBounds.Right &&
                        pt.Y >= o.ScreenBounds.Top && pt.Y < o.ScreenBounds.Bottom)
                    ?? session.overlays.FirstOrDefault();
        under?.Activate();
        under?.Focus();

        // The second figure is how long it took to show the overlays, where the first is the freeze alone.
        LastTiming = CanvasWindow.TimingText(frozenAt, begun.Elapsed.TotalMilliseconds);
        CaptureLog.Record(frozenAt, begun.Elapsed.TotalMilliseconds, screens.Select(x => (x.Image.Width, x.Image.Height)).ToList());
        AppLog.Write($"capture {mode}{(target is null ? "" : " (add a shot)")}{(toClaude ? " (send to Claude)" : "")}{(fake ? " demo" : "")}: {screens.Count} screen(s) frozen and shown in {begun.ElapsedMilliseconds} ms");
        Perf.Record("overlay shown", begun.Elapsed.TotalMilliseconds);
        CaptureSound.Prepare();
    }

    // For the tests: what a capture froze, showed and found on screen, and its finish.
    internal void FinishForTest(Selection selection) => Finish(selection);
    internal IReadOnlyList<FrozenScreen> ScreensForTest => screens;
    internal IReadOnlyList<SelectionWindow> OverlaysForTest => overlays;
    internal IReadOnlyList<WindowFrame> WindowsForTest => windows;

    /// <summary>The earlier area, on the screen it was drawn on (or the first one),
    /// or none if too little of it is left to select.</summary>
    public static Selection? LastOn(IReadOnlyList<FrozenScreen> screens, LastArea? last)
    {
        if (last is null || screens.Count == 0)
            return null;
        // If the screen it was drawn on is gone, the area is placed on the first screen at the
        // same pixels.
        var screen = screens.FirstOrDefault(s => s.Device == last.Device) ?? screens[0];
        var pixels = last.Pixels;
        // The area is clipped to the screen it now lands on. For example, (1800,100)-(2200,500) on
        // a 1920×1080 screen becomes (1800,100)-(1920,500), which is 120×400 px.
        pixels.Intersect(new SKRectI(0, 0, screen.Image.Width, screen.Image.Height));
        // An area under 8 px wide or tall counts as nothing left to select.
        return pixels.Width < 8 || pixels.Height < 8 ? null : new Selection(screen, pixels, "last");
    }

    private void Finish(Selection? selection)
    {
        // Every overlay is handed this same Finish, and several can call it. Only the first call
        // counts, so the overlays are closed and the screens freed once.
        if (done) return;
        done = true;
        // Current is cleared before anything else, so a new capture can start even while this one
        // is still saving or opening its canvas.
        Current = null;
        TormeTec.App.Projects.Shared.MentionToast.Quiet = false;
        foreach (var o in overlays) o.Close();

        AppLog.Write(selection is null ? "capture cancelled" : $"capture took {selection.How} {selection.Pixels.Width}x{selection.Pixels.Height} px");
        if (selection is null)
        {
            Dispose(null);
            target?.ShowAgain();
            // With no target, the window that was in front gets the front back. With a target, it
            // is the canvas that steps back out instead.
            if (target is null) GiveFront("cancelled");     // a window that was there to be captured goes back as it was
            return;
        }

        CaptureSound.Shot();
        if (mode != Mode.Clipboard) Syncing.Client?.CapturedHere();
        // The area is remembered by device name and in pixels of that screen. A later last-area
        // capture finds it again through LastOn.
        Last = new LastArea(selection.Screen.Device, selection.Screen.Bounds, selection.Pixels);
        // A selected window is captured on its own, alpha and all; anything else
        // is the screen crop.
        var (image, crop, own) = Picture(selection, windows);

        // Clipboard mode keeps no picture. A screen crop is cut, copied and disposed, a window
        // picture is disposed after copying, and every frozen screen is freed.
        if (mode == Mode.Clipboard)
        {
            using var copy = own ? null : Crop(selection);
            Exporter.Copy(copy ?? image.Image);
            App.Say($"Copied  {(copy ?? image.Image).Width} × {(copy ?? image.Image).Height}");
            if (own) image.Image.Dispose();
            Dispose(null);
            return;
        }
        // While the shots view shows a shared feedback project, a capture opens a canvas even with
        // Open after capture off. A send to Claude is the only exception.
        bool feedbackShown = ShelfStore.Showing == ShelfStore.View.Shots
            && SharedProjects.IsFeedback(ShelfStore.Current)
            && TormeTec.App.Projects.Shared.Sharing.IsShared(ShelfStore.Current);
        // With Open after capture off, or for a send to Claude, the shot is saved
        // without a canvas.
        if (target is null && (!OpenAfter || toClaude) && (!feedbackShown || toClaude))
        {
            // With no entry on file, or one that cannot be reopened, the shot is saved on its own
            // below instead.
            if (joinHidden && !toClaude && FinishHiddenJoin(selection, image, crop, own))
                return;
            // The strip entry is resolved in the finally block, so it is always closed as saved or
            // not saved, even if saving throws.
            if (!toClaude && CanvasWindow.Open() is not null && Coming(image, crop) is { } quiet)
            {
                // The shot is shown in the strip at once; saving it follows at
                // background priority.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    var saved = false;
                    try { saved = FinishHidden(selection, image, crop, own); }
                    finally { TormeTec.App.Canvas.RailComing.Done(quiet, saved); }
                });
                return;
            }
            FinishHidden(selection, image, crop, own);
            return;
        }

        // A screen crop's ShotImage wraps the selected screen's bitmap, so that screen is kept
        // alive and the others are freed. A window taken on its own needs no screen, so all of
        // them are freed.
        Dispose(own ? null : selection.Screen);
        if (target is not null)
        {
            target.JoinShot(image, crop, copy: true);
            target.KeepSoon();
            target.CaptureTiming = LastTiming;
            AttachSource(selection, target,
                target.Controller.Markup.Shots.LastOrDefault()?.Id);
            return;
        }

        var shot = Coming(image, crop);
        var canvas = OpenCanvas(image, crop, selection.Screen);
        canvas.ComingKey = shot;
        LeaveArchive();
        FileIntoShown(canvas.Controller.Markup.Shots[0].Id);
        canvas.CaptureTiming = LastTiming;
        AttachSource(selection, canvas);
        canvas.CopyFreshWhenShown();
        opened?.Invoke(canvas);
    }

    /// <summary>Shows the picture in the strip while it is saved, cut to its
    /// rectangle in image pixels; returns the key it is shown under.</summary>
    private static string? Coming(ShotImage image, Rct crop)
    {
        // The crop is in points and the image in pixels. For example, a crop of (10,20) 100×50 at
        // scale 1.5 gives the pixel rectangle (15,30)-(165,105).
        var scale = image.PixelScale;
        return TormeTec.App.Canvas.RailComing.Add(image.Image, new SKRectI(
            (int)Math.Round(crop.X * scale), (int)Math.Round(crop.Y * scale),
            (int)Math.Round((crop.X + crop.Width) * scale), (int)Math.Round((crop.Y + crop.Height) * scale)));
    }

    /// <summary>Frees every frozen picture except the one being handed on.</summary>
    private void Dispose(FrozenScreen? except)
    {
        foreach (var s in screens.Where(s => s != except))
            s.Dispose();
    }

    /// <summary>The selected region, cut out of the screen image as a new picture.</summary>
    private static SKBitmap Crop(Selection s)
    {
        SKBitmap sub = new();
        s.Screen.Image.ExtractSubset(sub, s.Pixels);      // a view over the source, not a copy
        return sub.Copy();
    }

    /// <summary>
    /// What a finished selection becomes: a whole window of the shareable kind
    /// asked for (see <see cref="WindowCapture"/>), taken on its own so its
    /// shadow is its own, or otherwise the rectangle of the screen it was drawn
    /// over. The rectangle says which of the two it is: the same bytes with a
    /// crop equal to their own size is a captured window.
    /// </summary>
    private static (ShotImage Image, Rct Crop, bool Own) Picture(Selection s, IReadOnlyList<WindowFrame> windows)
    {
        double scale = s.Screen.Scale;

        // The window path is taken only for a window selection that WindowLook can take. In every
        // other case the result is the screen crop.
        if (s.How == "window" && s.Window is { } win &&
            WindowLook.Take(win, scale, windows, s.Screen.Bounds) is { } own)
        {
            AppLog.Write($"capture: a window taken on its own ({WindowLook.LastHow}), with its shadow, {own.Width}x{own.Height} px");
            // The crop spans the whole picture. This is how the result marks itself as a captured
            // window.
            return (new ShotImage(own, scale), new Rct(0, 0, own.Width / scale, own.Height / scale), true);
        }

        var p = s.Pixels;
        // Here the crop is in points. For example, pixels (300,150) 600×600 at scale 2 become
        // (150,75) 300×300.
        return (new ShotImage(s.Screen.Image, scale), new Rct(p.Left / scale, p.Top / scale, p.Width / scale, p.Height / scale), false);
    }

    /// <summary>A picture with one shot cut from the frozen screen.</summary>
    public static (TormeTec.Core.Markup Markup, Dictionary<Guid, ShotImage> Images) Document(
        FrozenScreen screen, SKRectI pixels)
    {
        var scale = screen.Scale;
        return Document(new ShotImage(screen.Image, scale),
            new Rct(pixels.Left / scale, pixels.Top / scale, pixels.Width / scale, pixels.Height / scale));
    }

    /// <summary>A capture of either kind: the same picture and crop <see cref="Picture"/>
    /// returns, which a captured window and a crop of the screen share.</summary>
    public static (TormeTec.Core.Markup Markup, Dictionary<Guid, ShotImage> Images) Document(ShotImage image, Rct crop)
    {
        Guid id = Guid.NewGuid();
        // What was photographed is the whole picture; a crop of it says what the frame shows.
        Sz photographed = new Sz(image.Image.Width / image.PixelScale, image.Image.Height / image.PixelScale);
        var markup = new TormeTec.Core.Markup([new Shot(id, Pt.Zero, photographed, crop)], 1, []);
        return (markup, new Dictionary<Guid, ShotImage> { [id] = image });
    }

    public static CanvasWindow OpenCanvas(ShotImage image, Rct crop, FrozenScreen from)
    {
        using var _ = Perf.Begin("open canvas");
        var opening = Stopwatch.StartNew();
        var (markup, images) = Document(image, crop);
        var controller = new CanvasController(markup, images);
        var checked_ = opening.ElapsedMilliseconds;
        // The canvas fits the working area of the screen containing the frozen screen's bounds.
        var area = Screen.FromRectangle(new(from.Bounds.Left, from.Bounds.Top,
            from.Bounds.Width, from.Bounds.Height)).WorkingArea;
        var window = new CanvasWindow(controller, markup.Shots[0].Rect, from.Scale,
            new() { Left = area.Left, Top = area.Top, Right = area.Right, Bottom = area.Bottom });
        var built = opening.ElapsedMilliseconds;
        window.Show();
        window.OfferWhenReady();
        AppLog.Write($"perf: open canvas steps: document + controller {checked_} ms, window built {built} ms, shown {opening.ElapsedMilliseconds} ms");
        return window;
    }

    /// <summary>
    /// A fresh canvas on the screen the pointer is on now, fitted to its working
    /// area: where it was asked from, so it is where the eye already is.
    /// </summary>
    public static CanvasWindow OpenOnPointerScreen(TormeTec.Core.Markup markup, Dictionary<Guid, ShotImage> images,
        string? entryId = null, bool activate = true)
    {
        using var _ = Perf.Begin("open canvas");
        var controller = new CanvasController(markup, images);
        var screen = Screen.FromPoint(Cursor.Position);
        // The monitor is matched by its top-left corner. With no match, the canvas assumes scale
        // 1.
        var monitor = Freezer.Monitors().FirstOrDefault(m => m.Bounds.Left == screen.Bounds.Left && m.Bounds.Top == screen.Bounds.Top);
        var area = screen.WorkingArea;
        var window = new CanvasWindow(controller, markup.Shots[0].Rect, monitor?.Scale ?? 1,
            new() { Left = area.Left, Top = area.Top, Right = area.Right, Bottom = area.Bottom });
        if (entryId is not null)
            window.Adopt(entryId);          // saved into the entry it came from, not a new one
        window.ShowActivated = activate;    // the numbered shortcuts open without taking the front
        window.Show();
        return window;
    }

    /// <summary>
    /// Brings history entry <paramref name="id"/> out on a fresh canvas on the
    /// pointer's screen, saved back into that entry, for the numbered shortcuts.
    /// Null if the entry is gone.
    /// </summary>
    public static CanvasWindow? OpenEntry(string id, bool activate = true)
    {
        if (Recents.Open(id) is not var (markup, images))
            return null;
        return OpenOnPointerScreen(markup, images, entryId: id, activate: activate);
    }

    /// <summary>The app window that was in front when a capture was asked for, so
    /// capturing a window does not leave the menu behind the work. A new capture
    /// within five minutes hands the same window back.</summary>
    private static void RememberFront()
    {
        front = Paste.FrontAppWindow();
        frontAt = DateTime.UtcNow;
    }

    /// <summary>Whether this is a test run: the autopilot, or a run with a home
    /// folder of its own.</summary>
    private static bool TestRun => Updates.IsAutopilot || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TORMETEC_HOME"));

    /// <summary>The window remembered when the last capture began, handed out once
    /// and only within five minutes of it.</summary>
    public static nint? TakeFront()
    {
        // The remembered window is handed out at most once. It is cleared when taken, and after
        // five minutes it is not handed out at all.
        if (front == nint.Zero || DateTime.UtcNow - frontAt > TimeSpan.FromMinutes(5))
            return null;
        var saved = front;
        front = nint.Zero;
        return saved;
    }

    public static event Action? OpenAfterChanged;

    /// <summary>Open after capture: the StayHidden preference inverted, under a name
    /// that says what it does.</summary>
    public static bool OpenAfter
    {
        get => !Prefs.StayHidden;
        set
        {
            // Setting the same value again does nothing, so the event fires only on a real change.
            if (value == !Prefs.StayHidden)
                return;
            Prefs.StayHidden = !value;
            AppLog.Write("capture: open after capture " + (value ? "on" : "off"));
            OpenAfterChanged?.Invoke();
        }
    }

    /// <summary>The title and tip of the Open after capture setting.</summary>
    public const string OpenAfterTitle = "Open After Capture";
    public const string OpenAfterTip = "Off: screenshots save to TormeTec™ and the clipboard, and you stay where you are.";

    /// <summary>Whether a capture with Open after capture off leaves the open canvas
    /// alone rather than joining it: not when asked to join, not when the canvas is
    /// in front, and not while a Claude card is up.</summary>
    private static bool QuietBeside(CanvasWindow open, bool join) =>
        !OpenAfter && !join && !(CanvasActiveForTest ?? open.IsActive) && !ClaudeSend.CardUp;

    /// <summary>Stands in for whether the open canvas is active, for the tests.</summary>
    internal static bool? CanvasActiveForTest { get; set; }

    private void AttachSource(Selection selection, CanvasWindow window, Guid? shotId = null)
    {
        try
        {
            var monitor = selection.Screen.Bounds;
            var pixels = selection.Pixels;
            // The source is in desktop coordinates: the monitor's corner plus the pixels inside
            // it. For example, pixels (100,50) on a monitor at (1920,0) give (2020,50).
            var source = new Rct(monitor.Left + pixels.Left, monitor.Top + pixels.Top,
                pixels.Width, pixels.Height);
            var context = ShotContext.Start(source, windowsAtStart);
            // Pinned to the shot this capture made: the controller's first
            // shot is only this one while the canvas is empty.
            if ((shotId ?? window.Controller.Markup.Shots.FirstOrDefault()?.Id) is { } id)
                context.Attach(id);
            window.ShowSources();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
        { AppLog.Write($"shot context: failed ({ex.GetType().Name}: {ex.Message})"); }
    }

    // Programs a test run never hands the front back to.
    internal static readonly string[] NeverInTests =
        ["claude", "chrome", "slack", "whatsapp", "teams", "ms-teams",
         "discord", "telegram", "signal", "outlook", "olk"];

    /// <summary>Gives the window that was in front when the capture began back,
    /// unless it already is, or a test is running and it is one of
    /// <see cref="NeverInTests"/>.</summary>
    private void GiveFront(string why)
    {
        // Nothing is done when no window was in front, when it has since closed, or when it is
        // already in front again.
        if (frontAtStart == nint.Zero || !Win32.IsWindow(frontAtStart)
            || Win32.GetForegroundWindow() == frontAtStart)
            return;
        Win32.GetWindowThreadProcessId(frontAtStart, out var pid);
        string name;
        // A process that has already exited is named "?". That matches no test exclusion, so the
        // front is still handed back.
        try { name = Process.GetProcessById((int)pid).ProcessName; }
        catch (ArgumentException) { name = "?"; }   // already gone
        // Process names are compared in lower case against whole entries in the list.
        if (TestRun && NeverInTests.Contains(name.ToLowerInvariant()))
        {
            AppLog.Write($"capture: {why}: the front not given back to {name} (a test is running)");
            return;
        }
        // Windows may refuse the switch. That is only logged.
        var given = Win32.SetForegroundWindow(frontAtStart);
        AppLog.Write($"capture: {why}: the front given back to {name}{(given ? "" : " (Windows refused)")}");
    }

    /// <summary>The shot joins the newest canvas on file without opening it: asked
    /// to join while Open after capture is off.</summary>
    private bool joinHidden;

    /// <summary>The shot goes to Claude: the clipboard is saved, the shot copied
    /// for sending and sent.</summary>
    private bool toClaude;
    /// <summary>Where a send to Claude goes.</summary>
    private string? sendTo;

    /// <summary>What was on screen and which window was in front when the capture began.</summary>
    private List<WindowFrame> windowsAtStart = [];
    private nint frontAtStart;

    private CaptureSession(Mode mode, List<FrozenScreen> screens, List<WindowFrame> windows,
        Action<CanvasWindow>? opened, CanvasWindow? target)
    {
        this.mode = mode;
        this.screens = screens;
        this.windows = windows;
        this.opened = opened;
        this.target = target;
    }

    /// <summary>Adds the shot to the newest canvas on file without opening it, saves
    /// that entry again and copies the result. False if there is no entry, or it
    /// could not be reopened.</summary>
    private bool FinishHiddenJoin(Selection selection, ShotImage image, Rct crop, bool own)
    {
        // The canvas it joins: the newest entry on file.
        var entry = Recents.Entries().FirstOrDefault();
        if (entry is null || Recents.Open(entry.Id) is not var (markup, images))
            return false;
        var controller = new CanvasController(markup, images);
        var scale = selection.Screen.Scale;
        // The new shot's size is the screen size in points minus a margin, with a floor of
        // 400×300. For example, 2560×1440 at scale 1.25 is 2048×1152 points, giving 1648×892, then
        // times Unit.
        var newSize = new Sz(
            Math.Max(selection.Screen.Bounds.Width / scale - 400, 400) * controller.Markup.Unit,
            Math.Max(selection.Screen.Bounds.Height / scale - 260, 300) * controller.Markup.Unit);
        var filedId = controller.AddShot(image, crop, newSize);
        // The export is made once. It is used for both the save and the copy, and it is freed in
        // the finally block.
        var exported = controller.Export();
        try
        {
            string? filed = null;
            // A failed save is only logged. The copy below still happens, and the context and
            // indexing are skipped.
            try { filed = Recents.Save(controller.Markup, controller.Images, exported, entry.Id); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { AppLog.Write("history: could not save (" + ex.GetType().Name + ")"); }
            if (exported is not null)
                Exporter.Copy(exported);
            if (filed is not null)
            {
                // The capture context, attached to the shot that joined.
                try
                {
                    var monitor = selection.Screen.Bounds;
                    var pixels = selection.Pixels;
                    ShotContext.Start(new Rct(monitor.Left + pixels.Left, monitor.Top + pixels.Top,
                        pixels.Width, pixels.Height), windowsAtStart).Attach(filedId);
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
                { AppLog.Write($"shot context: failed ({ex.GetType().Name}: {ex.Message})"); }
                ShotTexts.Index(filed, filedId, first: false);
            }
            // Don't leak the other shots' decoded pictures.
            var count = controller.Markup.Shots.Count;   // what is on the canvas now, including the shot that joined
            // The pictures decoded from the reopened entry are freed. The joined shot's own
            // picture is skipped, because it is the one being kept.
            foreach (var (id, shot) in images)
                if (id != filedId) shot.Image.Dispose();
            if (own) image.Image.Dispose();
            Dispose(null);
            GiveFront("joined hidden");
            LastJoinNote = JoinNote(count);
            AppLog.Write($"capture: kept hidden, joined {count} shots on one canvas");
            App.Say(LastJoinNote);
            return true;
        }
        finally { exported?.Dispose(); }
    }

    /// <summary>What the last hidden join said.</summary>
    internal static string? LastJoinNote { get; private set; }

    public static string JoinNote(int shots) => $"Added to the last canvas ({shots} shots) and copied";

    /// <summary>Saves the shot to history as a single shot and copies it, or sends it
    /// to Claude, without opening a canvas. True if it was saved.</summary>
    private bool FinishHidden(Selection selection, ShotImage image, Rct crop, bool own)
    {
        var (markup, images) = Document(image, crop);
        var exported = Exporter.Render(new Scene(markup, images), []);
        try
        {
            if (toClaude)
            {
                // The clipboard is saved before the shot replaces it for sending.
                ClaudeSend.Clock = DateTime.UtcNow;
                var outgoing = ClaudeSend.SaveClipboard();
                // The send happens only once the shot is on the clipboard. With no export, or a
                // failed copy, nothing is sent.
                if (exported is not null && ClaudeSend.CopyForSending(exported, sendTo))
                    ClaudeSend.Send(outgoing, sendTo);
                else
                {
                    // No copy, so no send.
                    App.Toast(ClaudeSendRules.NoClipboard, 3);
                }
            }
            string? filed = null;
            // A null entry id saves the shot as a new history entry.
            try { filed = Recents.Save(markup, images, exported, null); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { AppLog.Write("history: could not save (" + ex.GetType().Name + ")"); }
            // When a Claude send was made it already wrote its copy, so the clipboard
            // must not be overwritten again here; otherwise this is the ordinary copy a capture makes.
            if (!toClaude && exported is not null)
                Exporter.Copy(exported);
            if (filed is not null)
            {
                // The shot's context. A failed attach never costs the capture itself.
                try
                {
                    var monitor = selection.Screen.Bounds;
                    var pixels = selection.Pixels;
                    ShotContext.Start(new Rct(monitor.Left + pixels.Left, monitor.Top + pixels.Top,
                        pixels.Width, pixels.Height), windowsAtStart).Attach(markup.Shots[0].Id);
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
                { AppLog.Write($"shot context: failed ({ex.GetType().Name}: {ex.Message})"); }
            }
            if (filed is not null)
                LeaveArchive();                             // what is on screen is what is about to be filed
            if (filed is not null)
                ShotTexts.Index(filed, markup.Shots[0].Id, first: false);
            var shotsFolder = filed is null ? null : FileIntoShown(markup.Shots[0].Id);
            if (own)
                image.Image.Dispose();
            Dispose(null);
            if (toClaude)
            {
                AppLog.Write("capture: to Claude, " + (filed is null ? "history paused, copied only" : "saved to history as " + filed));
                // A send to Claude neither hands the front back nor leaves a hidden note.
                return filed is not null;
            }
            GiveFront("kept hidden");
            LastHiddenNote = HiddenNote(filed is not null, shotsFolder);
            AppLog.Write("capture: kept hidden, " + (filed is null ? "history paused, copied only" : "saved to history as " + filed));
            App.Say(LastHiddenNote);
            return filed is not null;
        }
        finally { exported?.Dispose(); }
    }

    /// <summary>What a capture saved without a canvas says: saved to
    /// <paramref name="project"/> when it was filed into one, saved, or only
    /// copied while history is paused.</summary>
    public static string HiddenNote(bool saved, string? project = null)
        => saved ? project is null ? "Saved and copied" : $"Saved to {project} and copied" : "Copied (history is paused)";

    internal static void FinishHiddenForTest(Selection selection)
    {
        var session = new CaptureSession(Mode.Canvas, [selection.Screen], [], null, null);
        var (image, crop, own) = Picture(selection, []);
        session.FinishHidden(selection, image, crop, own);
    }

    /// <summary>Returns to Screenshots for a new capture: the recycle bin and the
    /// Archived Shots view show what is NOT on the canvas, and it is what is on
    /// screen that a new screenshot joins.</summary>
    public static void LeaveArchive()
    {
        if (ShelfStore.Showing is ShelfStore.View.Trash or ShelfStore.View.Archive)
            ShelfStore.Showing = ShelfStore.View.Shots;
    }

    /// <summary>Files the screenshot into the project shown, the way a paste does.</summary>
    /// <returns>The project the capture was filed into, or null when it stayed in Screenshots
    /// (nothing shown, the recycle bin, or the feedback project).</returns>
    public static string? FileIntoShown(Guid firstShot)
    {
        // Site routing sees every capture except one in the recycle bin or the feedback project,
        // even when no project is shown.
        if (ShelfStore.Showing != ShelfStore.View.Trash && !SharedProjects.IsFeedback(ShelfStore.Current))
            SiteRouting.Captured(firstShot, ShelfStore.Current);
        var project = ShelfStore.Current;
        if (project is null || ShelfStore.Showing == ShelfStore.View.Trash)
            return null;
        // The feedback project takes no filing here: the shot stays in the shots.
        if (SharedProjects.IsFeedback(project))
        {
            // The toast appears only when the feedback project is not shared. Either way, the shot
            // is not filed.
            if (!TormeTec.App.Projects.Shared.Sharing.IsShared(project))
                App.Toast(TormeTec.App.Projects.Shared.Sharing.On
                    ? "TormeTec Feedback isn’t open yet. This screenshot stays in your shots."
                    : "Sign in to send feedback. This screenshot stays in your shots.");
            return null;
        }
        ShelfStore.File([TormeTec.Core.Markup.Uuid(firstShot)], project);
        return ShelfStore.Projects.FirstOrDefault(p => p.Id == project)?.Name;
    }

    /// <summary>The whole of the screen the pointer is on, or of the first screen.</summary>
    private static Selection? WholeScreenUnderPointer(IReadOnlyList<FrozenScreen> screens)
    {
        if (screens.Count == 0)
            return null;
        Win32.GetCursorPos(out var pt);
        var screen = screens.FirstOrDefault(s =>
                         pt.X >= s.Bounds.Left && pt.X < s.Bounds.Right &&
                         pt.Y >= s.Bounds.Top && pt.Y < s.Bounds.Bottom)
                     ?? screens[0];
        // Selects the full pixel size of that screen.
        return new Selection(screen, new SKRectI(0, 0, screen.Image.Width, screen.Image.Height), "screen");
    }

    internal static void FinishHiddenJoinForTest(Selection selection)
    {
        var session = new CaptureSession(Mode.Canvas, [selection.Screen], [], null, null) { joinHidden = true };
        var (image, crop, own) = Picture(selection, []);
        // This mirrors Finish: a hidden join that finds no entry falls back to a plain hidden
        // save.
        if (!session.FinishHiddenJoin(selection, image, crop, own))
            session.FinishHidden(selection, image, crop, own);
    }

    internal static Selection? WholeScreenForTest(IReadOnlyList<FrozenScreen> screens) => WholeScreenUnderPointer(screens);
}
