/*
 * Keeps at most one undo notice alive at a time, in static state. Show closes any earlier notice,
 * stores the undo action and starts a timer, then builds a borderless, topmost, non-activating
 * window and positions it once it has loaded. When the timer fires, the window fades out and then
 * closes; pressing Undo closes the notice first and only then runs the stored action. Close clears
 * the timer, the action and the window together, so IsShowing turns false as soon as any of these
 * paths ends.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TormeTec.App.Capture;

namespace TormeTec.App.Canvas;

/// A short-lived notice with an Undo button, shown at the bottom of the
/// canvas or beside the cursor. It fades out after six seconds.
internal static class RouteUndoToast
{
    /// <summary>
    /// Time from Show until the fade begins; the 250 ms fade comes after this.
    /// </summary>
    public static readonly TimeSpan Lasting = TimeSpan.FromSeconds(6);

    private static Window? panel;
    private static Action? undo;
    private static DispatcherTimer? timer;

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    /// Whether a notice with an Undo is up.
    public static bool IsShowing => undo is not null;

    // checks, not users
    public static string? TextForChecks { get; private set; }

    public static void UndoForChecks() => Press();

    public static void Show(string text, Window? canvas, Action undoIt)
    {
        // Closing first drops the previous action and timer, so an older notice can no longer be
        // undone once a newer one appears.
        Close();
        undo = undoIt;
        TextForChecks = text;
        AppLog.Write("toast: " + text + " · Undo");

        timer = new DispatcherTimer { Interval = Lasting };
        // The tick compares the static timer against this captured one, so a tick that arrives
        // after Close or a later Show has replaced the timer does not fade the newer notice.
        var mine = timer;
        timer.Tick += (_, _) =>
        {
            mine.Stop();
            if (timer == mine) FadeOut();
        };
        timer.Start();
        // When Capsule.Quiet is set or there is no Application, no window is built, but the undo
        // action and timer stay live, so UndoForChecks still works and the tick still ends the
        // notice.
        if (Capsule.Quiet || Application.Current is null) return;

        var w = Theme.Current;
        var bg = w.Dark ? Color.FromArgb(230, 44, 44, 47) : Color.FromArgb(238, 250, 250, 252);
        var line = w.Dark ? Color.FromArgb(46, 255, 255, 255) : Color.FromArgb(28, 0, 0, 0);
        var action = new Button
        {
            Content = "Undo", FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand, Padding = new Thickness(6, 2, 6, 2),
            Foreground = Theme.B(w.Dark ? Color.FromRgb(184, 168, 245) : ImmediateSubmitCardView.ButtonFill),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Template = new ControlTemplate(typeof(Button))
                { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
            FocusVisualStyle = KeyboardReach.Ring(6),
        };
        AutomationProperties.SetHelpText(action, "Puts the screenshot back where it was taken");
        action.Click += (_, _) => Press();
        var stack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children =
            {
                new TextBlock
                {
                    Text = "\uE8AB", FontFamily = Theme.Icons, FontSize = 13,
                    Foreground = Theme.B(ImmediateSubmitCardView.Violet),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 1, 12, 0),
                },
                new TextBlock
                {
                    Text = text, FontSize = 13.5, FontWeight = FontWeights.Medium,
                    Foreground = Theme.B(w.Label), VerticalAlignment = VerticalAlignment.Center,
                },
                new Border
                {
                    Width = 1, Height = 16, Background = Theme.B(Color.FromArgb(38, w.Label.R, w.Label.G, w.Label.B)),
                    Margin = new Thickness(12, 0, 6, 0),
                },
                action,
            },
        };
        var card = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16, 8, 12, 8),
            Background = Theme.B(bg), BorderBrush = Theme.B(line), BorderThickness = new Thickness(0.5),
            Effect = new DropShadowEffect
            {
                BlurRadius = 12, ShadowDepth = 2, Direction = 270,
                Opacity = w.Dark ? 0.4 : 0.18,
            },
            Child = stack,
            Margin = new Thickness(12),
        };
        AutomationProperties.SetName(card, text + ". Undo is on screen for a few seconds.");

        var host = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, ShowInTaskbar = false, Topmost = true,
            ShowActivated = false, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, Title = "TormeTec™", Content = card,
            FontFamily = Theme.Ui, Opacity = 0,
        };
        host.SourceInitialized += (_, _) =>
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(host).Handle;
            var ex = Native.Win32.GetWindowLong(handle, Native.Win32.GWL_EXSTYLE);
            // Adds WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW to the existing extended style, so
            // clicking the notice does not take focus from the active window and the notice stays
            // out of Alt+Tab.
            SetWindowLong(handle, Native.Win32.GWL_EXSTYLE,
                ex | Native.Win32.WS_EX_NOACTIVATE | Native.Win32.WS_EX_TOOLWINDOW);
        };
        host.Loaded += (_, _) =>
        {
            // Placement happens in Loaded because the size-to-content window's ActualWidth and
            // ActualHeight are only known at that point.
            if (canvas is not null && canvas.IsVisible && canvas.WindowState != WindowState.Minimized)
            {
                // when maximized, Left/Top hold the restore bounds, so read the on-screen origin
                var cd = VisualTreeHelper.GetDpi(canvas);
                // o is in device pixels, matching PointToScreen, and is divided back by the scale
                // below. For example, at 150% scale, Left 100 gives o.X 150, and 150 / 1.5 = 100.
                var o = canvas.WindowState == WindowState.Maximized
                    ? canvas.PointToScreen(new Point(0, 0))
                    : new Point(canvas.Left * cd.DpiScaleX, canvas.Top * cd.DpiScaleY);
                // Centres the notice horizontally and sets its bottom edge 16 units above the
                // canvas bottom. For example, a canvas 800 wide and a notice 300 wide give an
                // offset of 250.
                host.Left = o.X / cd.DpiScaleX + (canvas.ActualWidth - host.ActualWidth) / 2;
                host.Top = o.Y / cd.DpiScaleY + canvas.ActualHeight - host.ActualHeight - 16;
            }
            else
            {
                // no canvas on screen: just above the cursor
                var at = System.Windows.Forms.Cursor.Position;
                // Cursor.Position is in device pixels; the host's X scale converts both axes.
                var dpi = VisualTreeHelper.GetDpi(host).DpiScaleX;
                host.Left = at.X / dpi - host.ActualWidth / 2;
                host.Top = at.Y / dpi - host.ActualHeight - 6;
            }
            // The notice starts at opacity 0 and fades in over 180 ms only after it has been
            // placed, so it never shows at its default position.
            host.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));
        };
        panel = host;
        host.Show();
    }

    private static void Press()
    {
        // The action is read before Close clears it and invoked afterwards, so the notice is
        // already gone and IsShowing is false while the undo runs. If nothing is showing, nothing
        // is invoked.
        var a = undo;
        Close();
        a?.Invoke();
    }

    private static void FadeOut()
    {
        // Without a window, as in quiet mode, the timer's end simply clears the state.
        if (panel is null) { Close(); return; }
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
        var mine = panel;
        // Closes only if this window is still the current one, so a notice shown during the fade
        // is left alone.
        fade.Completed += (_, _) => { if (panel == mine) Close(); };
        panel.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    public static void Close()
    {
        // Each field is null-checked, so calling Close with nothing up does nothing.
        timer?.Stop();
        timer = null;
        undo = null;
        panel?.Close();
        panel = null;
    }
}
