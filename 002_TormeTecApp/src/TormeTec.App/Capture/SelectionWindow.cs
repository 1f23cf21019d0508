/*
 * Shows one frozen screen in a borderless, topmost window and turns mouse and keyboard gestures
 * into a single choice: the window under a click, the whole screen, or a dragged area. That choice
 * is passed once to the finish callback. Mouse positions are converted from view DIPs to screen
 * pixels, measured from the screen's top-left corner. Window frames are in desktop coordinates, so
 * lookups add or subtract the screen's Left and Top. A press sets start, and once the pointer
 * moves past the click slop, dragging becomes true. Release then decides between a click and an
 * area.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using TormeTec.App.Native;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace TormeTec.App.Capture;

internal sealed partial class SelectionWindow : Window
{
    private readonly FrozenScreen screen;
    private readonly IReadOnlyList<WindowFrame> windows;
    private readonly SKImage frozen;
    private readonly Action<Selection?> finish;
    private readonly SKElement view = new() { IgnorePixelScaling = false };

    /// <summary>
    /// The press point in screen pixels. It stays null until a press, and goes back to null after a
    /// drag that is too small. While it is null, Moved tracks the hovered window.
    /// </summary>
    private SKPointI? start;
    private SKPointI pointer;
    /// <summary>
    /// Pointer position at the last step while Space is held. Moved shifts start by the pointer's
    /// change since then, so the area moves instead of growing.
    /// </summary>
    private SKPointI moveFrom;
    private bool spaceHeld;
    private bool dragging;
    private WindowFrame? hovered;

    public static readonly SKColor Accent = new(10, 132, 255);
    /// <summary>
    /// A press that moves no more than this many pixels on both axes counts as a click.
    /// </summary>
    private const int ClickSlop = 4;

    public SelectionWindow(FrozenScreen screen, IReadOnlyList<WindowFrame> windows, Action<Selection?> finish)
    {
        this.screen = screen;
        this.windows = windows;
        this.finish = finish;
        frozen = SKImage.FromBitmap(screen.Image);

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Cursor = Cursors.Cross;
        Content = view;
        view.Focusable = true;
        view.FocusVisualStyle = null;

        Activated += (_, _) => Keyboard.Focus(view);
        view.PaintSurface += Paint;
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            var b = screen.Bounds;
            // Places the window over the screen's bounds, topmost, using the pixel coordinates
            // stored for the screen.
            Win32.SetWindowPos(h, Win32.HWND_TOPMOST, b.Left, b.Top, b.Width, b.Height, Win32.SWP_SHOWWINDOW);
        };
        MouseMove += (_, e) => Moved(ToPixels(e.GetPosition(view)));
        // Capturing the mouse lets the release arrive even if the pointer leaves the window during
        // a drag.
        MouseLeftButtonDown += (_, e) => { CaptureMouse(); Pressed(ToPixels(e.GetPosition(view))); };
        MouseLeftButtonUp += (_, e) => { ReleaseMouseCapture(); Released(ToPixels(e.GetPosition(view))); };
        KeyDown += (_, e) => Key(e, true);
        KeyUp += (_, e) => Key(e, false);
    }

    public nint Handle => new WindowInteropHelper(this).Handle;
    public Win32.RECT ScreenBounds => screen.Bounds;

    // --- Geometry: the canvas is shown in DIPs but captured in pixels ---

    private SKPointI ToPixels(Point p)
    {
        // The view can be smaller in DIPs than the screen is in pixels. For example, 2880 pixels
        // shown at 1440 DIPs gives a scale of 2, so X 100.3 becomes 200.6 and rounds to 201. A
        // view not yet laid out falls back to 1.
        double sx = view.ActualWidth > 0 ? screen.Bounds.Width / view.ActualWidth : 1;
        double sy = view.ActualHeight > 0 ? screen.Bounds.Height / view.ActualHeight : 1;
        return new((int)Math.Round(p.X * sx), (int)Math.Round(p.Y * sy));
    }

    private WindowFrame? WindowAt(SKPointI p)
    {
        int x = p.X + screen.Bounds.Left, y = p.Y + screen.Bounds.Top;
        // Returns the first frame in list order that contains the point, with the right and bottom
        // edges excluded.
        return windows.FirstOrDefault(w => x >= w.Frame.Left && x < w.Frame.Right && y >= w.Frame.Top && y < w.Frame.Bottom);
    }

    // --- Gestures ---

    internal void Moved(SKPointI p)
    {
        // With Space held, start follows the pointer, so the selected rectangle keeps its size.
        if (spaceHeld && start is { } s) { start = new SKPointI(s.X + p.X - moveFrom.X, s.Y + p.Y - moveFrom.Y); moveFrom = p; }
        pointer = p;
        pointerSeen = true;
        // For example, with start at (100,100) and the pointer at (103,105), dy is 5, which is
        // more than 4, so dragging begins.
        if (start is { } a && !dragging && (Math.Abs(p.X - a.X) > ClickSlop || Math.Abs(p.Y - a.Y) > ClickSlop))
            dragging = true;
        if (start is null) hovered = WindowAt(p);
        view.InvalidateVisual();
    }

    internal void Pressed(SKPointI p)
    {
        start = p;
        pointer = p;
        dragging = false;
        view.InvalidateVisual();
    }

    internal void Released(SKPointI p)
    {
        pointer = p;
        if (start is null) return;
        if (!dragging)
        {
            // A click picks the window under it, clipped to the screen. If no window is there, it
            // picks the whole screen.
            if (WindowAt(p) is { } w)
            {
                var rect = new SKRectI(w.Frame.Left - screen.Bounds.Left, w.Frame.Top - screen.Bounds.Top,
                                       w.Frame.Right - screen.Bounds.Left, w.Frame.Bottom - screen.Bounds.Top);
                rect.Intersect(new SKRectI(0, 0, screen.Bounds.Width, screen.Bounds.Height));
                Done(new Selection(screen, rect, "window") { Window = w });
            }
            else Done(new Selection(screen, new SKRectI(0, 0, screen.Bounds.Width, screen.Bounds.Height), "screen"));
            return;
        }
        var area = Area();
        // A drag under 2 pixels in either direction is dropped, and the window waits for a new
        // press.
        if (area.Width < 2 || area.Height < 2) { start = null; dragging = false; view.InvalidateVisual(); return; }
        Done(new Selection(screen, area, "area"));
    }

    // --- Keyboard ---

    private void Key(KeyEventArgs e, bool down)
    {
        // A key pressed together with Alt arrives as Key.System, with the real key in SystemKey.
        switch (e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key)
        {
            case System.Windows.Input.Key.Escape:
                if (down) Done(null);
                break;
            case System.Windows.Input.Key.F:
                if (down && start is null) Done(new Selection(screen, new SKRectI(0, 0, screen.Bounds.Width, screen.Bounds.Height), "screen"));
                break;
            case System.Windows.Input.Key.Space:
                spaceHeld = down;
                // Set on both press and release, so a later Space hold measures from the current
                // pointer.
                moveFrom = pointer;
                break;
        }
        view.InvalidateVisual();
        e.Handled = true;
    }

    private bool Shift => Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
    private bool Alt => Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

    internal SKRectI Area()
    {
        if (start is not { } a) return SKRectI.Empty;
        double dx = pointer.X - a.X, dy = pointer.Y - a.Y;
        // Shift makes the area square, using the larger side and keeping each direction. For
        // example, dx 30 and dy -10 become 30 and -30. A zero delta is treated as positive.
        if (Shift) { double m = Math.Max(Math.Abs(dx), Math.Abs(dy)); dx = Math.Sign(dx == 0 ? 1 : dx) * m; dy = Math.Sign(dy == 0 ? 1 : dy) * m; }
        double x0 = a.X, y0 = a.Y, x1 = a.X + dx, y1 = a.Y + dy;
        // Alt mirrors the drag through start, so start becomes the centre of the rectangle.
        if (Alt) { x0 = a.X - dx; y0 = a.Y - dy; }
        var rect = new SKRectI((int)Math.Min(x0, x1), (int)Math.Min(y0, y1), (int)Math.Max(x0, x1), (int)Math.Max(y0, y1));
        rect.Intersect(new SKRectI(0, 0, screen.Bounds.Width, screen.Bounds.Height));
        return rect;
    }

    private void Done(Selection? selection)
    {
        // Keeps finish from being called more than once, for example when Escape follows a release
        // that already finished.
        if (finished) return;
        finished = true;
        finish(selection);
    }

    // --- Labels ---

    private void DrawSize(SKCanvas canvas, SKRect r)
    {
        float s = (float)screen.Scale;
        using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), 12 * s);
        var text = $"{(int)r.Width} × {(int)r.Height}";
        float width = font.MeasureText(text);
        // Keeps the label at least 14 scaled pixels from each side. The Max call stops the upper
        // bound from falling below the lower one when the text is wider than the screen.
        float x = Math.Clamp(r.MidX - width / 2, 14 * s, Math.Max(14 * s, screen.Bounds.Width - width - 14 * s));
        // The label goes under the rectangle, or just inside its bottom edge when there is no room
        // below.
        float y = r.Bottom + 22 * s > screen.Bounds.Height ? r.Bottom - 10 * s : r.Bottom + 22 * s;
        using var back = new SKPaint { Color = new SKColor(0, 0, 0, 170), IsAntialias = true };
        canvas.DrawRoundRect(new SKRect(x - 6 * s, y - 15 * s, x + width + 6 * s, y + 5 * s), 5 * s, 5 * s, back);
        using var ink = new SKPaint { Color = SKColors.White, IsAntialias = true };
        canvas.DrawText(text, x, y, font, ink);
    }

    internal static string PointerText(SKPointI p) => $"{p.X}  {p.Y}";

    private void DrawPointer(SKCanvas canvas)
    {
        float s = (float)screen.Scale;
        using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), 10.5f * s);
        var text = PointerText(pointer);
        float width = font.MeasureText(text) + 12 * s;
        float height = 18 * s;
        float x = pointer.X + 14 * s;
        float y = pointer.Y + 16 * s;
        // The box flips to the left of the pointer, or above it on the next line, when it would
        // cross the screen's right or bottom edge.
        if (x + width > screen.Bounds.Width - 4 * s) x = pointer.X - width - 10 * s;
        if (y + height > screen.Bounds.Height - 4 * s) y = pointer.Y - height - 10 * s;
        var box = new SKRect(x, y, x + width, y + height);
        using var back = new SKPaint { Color = new SKColor(20, 20, 20, 199), IsAntialias = true };
        using var edge = new SKPaint { Color = new SKColor(255, 255, 255, 64), IsStroke = true, StrokeWidth = 0.5f * s, IsAntialias = true };
        canvas.DrawRoundRect(box, 5 * s, 5 * s, back);
        canvas.DrawRoundRect(box, 5 * s, 5 * s, edge);
        using var ink = new SKPaint { Color = SKColors.White, IsAntialias = true };
        canvas.DrawText(text, x + 6 * s, y + height - 5 * s, font, ink);
    }

    private bool finished;
    private bool pointerSeen;
}
