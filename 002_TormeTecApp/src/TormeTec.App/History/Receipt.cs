using TormeTec.App.Canvas;
using TormeTec.App.Native;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDataFormats = System.Windows.DataFormats;
using WpfFontWeights = System.Windows.FontWeights;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfMessageBox = System.Windows.MessageBox;
using WpfTextAlignment = System.Windows.TextAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfVisibility = System.Windows.Visibility;

namespace TormeTec.App;

/// <summary>
/// A capsule that shows what has just been copied, for a little while, above
/// the pointer. A new copy made while it shows replaces it.
///
/// Near-black on dark canvases, near-white on light ones, small bold rounded
/// type. It is a window of its own that stays above every other window,
/// never takes focus and passes every click through.
/// </summary>
internal static class Capsule
{
    /// <summary>The height of the chip.</summary>
    public const double Height = 28;

    /// <summary>The padding either side of the line.</summary>
    public const double Side = 13;

    /// <summary>The line's size - the chip grows to fit it.</summary>
    public const double FontSize = 12;

    /// <summary>The gap between the chip and the cursor.</summary>
    public const double Above = 18;

    /// <summary>Never closer to the work area's edge than this.</summary>
    public const double Edge = 8;

    /// <summary>How long the chip stays, in seconds, unless asked otherwise.</summary>
    public const double Lasting = 0.9;

    /// <summary>How long the fade takes, in seconds.</summary>
    public const double Fade = 0.25;

    // The room around the chip that the drop shadow is drawn in.
    private const double Room = 10;

    /// <summary>
    /// The one chip on screen, or null. Timer and fade handlers compare against it, so a chip that
    /// has been replaced never acts on the new one.
    /// </summary>
    private static Window? showing;

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    /// <summary>When set, nothing is shown; the line is still recorded in <see cref="Last"/>.</summary>
    public static bool Quiet { get; set; }

    /// <summary>
    /// Whether the chip can still be seen - placed, and not yet finished with its
    /// fade.
    /// </summary>
    public static bool IsShowing => showing is { IsVisible: true, Opacity: > 0 };

    /// <summary>The chip's handle, or none when it is not there - what the tests read.</summary>
    public static nint ShowingHandle
        => showing is { } w ? new System.Windows.Interop.WindowInteropHelper(w).Handle : nint.Zero;

    /// <summary>The last line asked for, and how long it was to stay.</summary>
    public static (string Text, double Lasting)? Last { get; private set; }

    /// <summary>Shows a line on the chip, from any thread.</summary>
    public static void Show(string text, double? lasting = null)
    {
        // With no lasting given, the chip stays 0.9 seconds.
        var stay = lasting ?? Lasting;
        // Recorded before the Quiet and no-application returns, so Last is set even when nothing
        // is shown.
        Last = (text, stay);
        if (Quiet || WpfApplication.Current is null) return;
        if (!WpfApplication.Current.Dispatcher.CheckAccess())
        {
            // A copy made off the UI thread shows the chip on it.
            WpfApplication.Current.Dispatcher.BeginInvoke(new Action(() => Show(text, lasting)));
            return;
        }
        // A chip that cannot open is logged and dropped, so Show never throws these to the caller.
        try { Open(text, stay); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or COMException)
        {
            AppLog.Write("capsule: " + ex.Message);
        }
    }

    /// <summary>
    /// The chip's own rendering: the same style the copy uses, without a window
    /// of its own to be on.
    /// </summary>
    public static Border Make(string text, Theme theme)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = FontSize,
            FontWeight = FontWeights.SemiBold,
            FontFamily = Theme.Ui,
            Foreground = Theme.B(theme.Label),
            VerticalAlignment = WpfVerticalAlignment.Center,
            HorizontalAlignment = WpfHorizontalAlignment.Center,
            TextAlignment = WpfTextAlignment.Center,
        };
        // Tabular numerals keep digits the same width, so a line of numbers does not shift from
        // one copy to the next.
        Typography.SetNumeralAlignment(label, FontNumeralAlignment.Tabular);
        TextOptions.SetTextFormattingMode(label, TextFormattingMode.Display);
        var fill = theme.Dark ? WpfColor.FromArgb(0xE0, 0x2C, 0x2C, 0x2F) : WpfColor.FromArgb(0xE6, 0xFA, 0xFA, 0xFC);
        var edge = theme.Dark ? WpfColor.FromArgb(0x2E, 0xFF, 0xFF, 0xFF) : WpfColor.FromArgb(0x1C, 0, 0, 0);
        return new Border
        {
            Height = Height,
            MinWidth = Height, // a round cap when a line is short
            CornerRadius = new(Height / 2),
            Padding = new Thickness(Side, 0, Side, 0),
            Background = Theme.B(fill),
            BorderBrush = Theme.B(edge),
            BorderThickness = new Thickness(0.5),
            Child = label,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
            Effect = new DropShadowEffect
            {
                BlurRadius = Room,
                ShadowDepth = 1.5,
                Direction = 270,
                Opacity = theme.Dark ? 0.35 : 0.16,
                Color = System.Windows.Media.Colors.Black,
            },
        };
    }

    /// <summary>
    /// Where the chip's layout box is put, given where the cursor stands, the
    /// chip's own size and its work area, in device pixels: above the cursor,
    /// centred on it, and kept an edge away from the work area's sides and top.
    /// </summary>
    public static (int X, int Y) Place(
        Native.Win32.POINT pointer,
        int width,
        int height,
        Native.Win32.RECT work,
        double scale)
    {
        // Worked example: pointer (500, 300), chip 120 by 42 device pixels, scale 1.5. That gives
        // x = 440 and y = 300 - 27 - 42 = 231, and the gap is 12.
        var x = pointer.X - width / (double)2;
        var y = pointer.Y - Above * scale - height;
        var gap = Edge * scale;
        // Keeps x between left+gap and right-width-gap. When the work area is narrower than the
        // chip plus both gaps, the inner Max makes the left edge win.
        x = Math.Min(Math.Max(x, work.Left + gap), Math.Max(work.Right - width - gap, work.Left + gap));
        // Only the top is clamped. The bottom is left alone because the chip sits above the
        // cursor.
        y = Math.Max(y, work.Top + gap);
        return ((int)Math.Round(x), (int)Math.Round(y));
    }

    private static void Open(string text, double stay)
    {
        // The old chip closes here, but showing still names it until the new window is assigned
        // below.
        showing?.Close();
        var box = Make(text, Theme.Current);
        // The window is Room larger than the chip on every side. PlaceNow allows for that when it
        // positions it.
        box.Margin = new(Room); // the room the drop shadow is drawn in

        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = WpfBrushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Focusable = false,
            IsHitTestVisible = false,
            SizeToContent = SizeToContent.WidthAndHeight, // sized to the text, then read back in device pixels below.
            Content = box,
            Left = -32000, Top = -32000,
            Title = "TormeTec™ note",
        };
        var handle = new System.Windows.Interop.WindowInteropHelper(window);
        // Creates the native window before Show, so the extended styles are in force before it
        // first appears.
        handle.EnsureHandle();
        var styles = Native.Win32.GetWindowLong(handle.Handle, Native.Win32.GWL_EXSTYLE);
        SetWindowLong(handle.Handle, Native.Win32.GWL_EXSTYLE,
            styles | Native.Win32.WS_EX_TRANSPARENT | Native.Win32.WS_EX_LAYERED | Native.Win32.WS_EX_NOACTIVATE | Native.Win32.WS_EX_TOOLWINDOW); // click-through, unfocusable, never in the task switcher

        window.Show();
        // Set before placing, because the deferred placement and the timer both check it.
        showing = window;
        PlaceNow(window);
        // The first frame has no final size on some hosts, so the chip is placed again once the layout has resolved.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (showing == window) PlaceNow(window);
        }));

        // One timer per chip. Tick stops it, so it fires once.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(stay) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // A chip that was replaced has already been closed and has nothing to fade.
            if (showing != window) return;
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(Fade))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
            };
            fade.Completed += (_, _) =>
            {
                // A newer chip opened during the fade owns showing, so this one must not clear it.
                if (showing != window) return;
                showing = null;
                window.Close();
            };
            window.BeginAnimation(UIElement.OpacityProperty, fade);
        };
        timer.Start();
    }

    /// <summary>Puts the chip above the pointer, on the monitor the pointer is on.</summary>
    private static void PlaceNow(Window window)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (hwnd == nint.Zero) return;
        Native.Win32.GetCursorPos(out var pointer);
        var monitor = Native.Win32.MonitorFromPoint(pointer, 2u); // MONITOR_DEFAULTTONEAREST
        var info = new Native.Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.Win32.MONITORINFOEX>() };
        if (!Native.Win32.GetMonitorInfo(monitor, ref info)) return;
        // A result of 0 means success. On success, 144 dpi gives scale 1.5. If the call fails,
        // device pixels are taken as 1:1.
        var scale = Native.Win32.GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 ? dpiX / 96.0 : 1.0;
        // Forces layout, so ActualWidth and ActualHeight reflect the text before they are read.
        window.UpdateLayout();
        var content = (FrameworkElement)window.Content;
        var width = (int)Math.Ceiling(content.ActualWidth * scale);
        var height = (int)Math.Ceiling(content.ActualHeight * scale);
        // Place works on the chip's own box. The window is moved back by room and grown by 2*room.
        // At scale 1.5, room is 15: a box at (440, 231), 120 by 42, becomes a window at (425,
        // 216), 150 by 72.
        var room = (int)Math.Round(Room * scale);
        var (x, y) = Place(pointer, width, height, info.rcWork, scale);
        Native.Win32.SetWindowPos(hwnd, Native.Win32.HWND_TOPMOST, x - room, y - room, width + 2 * room, height + 2 * room,
            Native.Win32.SWP_NOACTIVATE | Native.Win32.SWP_SHOWWINDOW);
    }
}
