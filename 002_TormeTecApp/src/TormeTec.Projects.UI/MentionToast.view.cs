/*
 * Builds each mention note as its own borderless, topmost window, stacks the open notes in the
 * corner of the screen under the pointer, and fades them out. Show adds a window to the shared
 * shown list and calls Layout. FadeLater later calls Close unless the pointer is on the note.
 * Close takes the note out of shown before calling Layout, so the remaining notes close up while
 * it fades. Panel wires the close control and the body click back into Close and Open.
 */
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using TormeTec.App.Canvas;
using TormeTec.App.Native;
using WinControls = System.Windows.Controls;
using WinForms = System.Windows.Forms;
using WinInput = System.Windows.Input;
using WinMedia = System.Windows.Media;
using WinWindow = System.Windows.Window;

namespace TormeTec.App.Projects.Shared;

internal static partial class MentionToast
{
    /// <summary>
    /// Each call starts a one-shot timer of Lasting, which is nine seconds. Stopping it in the tick
    /// keeps it from firing again, and while the pointer stays on the note, each tick starts a
    /// fresh full period instead.
    /// </summary>
    private static void FadeLater(string id)
    {
        System.Windows.Threading.DispatcherTimer timer = new() { Interval = Lasting };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // When no entry matches, FirstOrDefault on the tuple list gives a default tuple whose
            // Window is null. This happens when the note was already closed by a click.
            WinWindow? w = shown.FirstOrDefault(s => s.Card.Id == id).Window;
            if (w is null) return;
            if (w.IsMouseOver) FadeLater(id);   // being read, the note stays
            else Close(id);
        };
        timer.Start();
    }

    /// <summary>
    /// An id that is not in shown is ignored, so a timer and a click can both close the same note.
    /// The window only really closes once its 250 ms fade has completed.
    /// </summary>
    private static void Close(string id)
    {
        int i = shown.FindIndex(s => s.Card.Id == id);
        if (i < 0) return;
        WinWindow w = shown[i].Window;
        shown.RemoveAt(i);
        DoubleAnimation fade = new(0, TimeSpan.FromMilliseconds(250));
        fade.Completed += (_, _) => w.Close();
        w.BeginAnimation(WinWindow.OpacityProperty, fade);
        Layout();
    }

    /// <summary>Stacks the notes down from the top of the work area in the right corner,
    /// newest at the top. Positions are in DIPs, which is what a window wants, while the
    /// work area is in pixels, so they meet at this DPI.</summary>
    private static void Layout()
    {
        // The work area is taken from the screen under the pointer, in pixels, and divided by the
        // pixels-per-DIP factor to get window coordinates.
        var area = WinForms.Screen.FromPoint(WinForms.Cursor.Position).WorkingArea;
        double per = PixelsPerDip();
        double right = area.Right / per;
        double top = area.Top / per + 4;
        double x = right;
        // Shown is oldest first, so reversing it puts the newest note at the top. Each window
        // includes the frame's 12 DIP transparent margin on every side. Stepping by ActualHeight -
        // 8 makes neighbouring margins overlap by 8, so the visible gap is 12 + 12 - 8 = 16. For
        // example, with a 124-tall window at T, the next window starts at T + 116.
        foreach (WinWindow w in shown.Select(s => s.Window).Reverse())
        {
            w.Left = x - w.ActualWidth - 4;
            w.Top = top;
            top += w.ActualHeight - 8;
        }
    }

    private static double PixelsPerDip()
    {
        using System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
        // The desktop device context's horizontal DPI is divided by the 96 DPI base. At 144 DPI
        // this gives 1.5, so a work area ending at pixel 1920 ends at 1280 DIPs.
        return g.DpiX / 96.0;
    }

    private static WinWindow Panel(Card card)
    {
        var p = SettingsWindow.Look;
        WinMedia.Brush text = Theme.B(p.Ink);
        WinMedia.Brush muted = Theme.B(p.Ink2);
        var face = ProjectStrip.PersonFace(card.Acct, card.Name, card.Email, 34, 0, card.Picture);
        face.BorderThickness = new global::System.Windows.Thickness(0);
        face.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        face.Margin = new global::System.Windows.Thickness(0, 0, 10, 0);

        WinControls.StackPanel stack = new();
        stack.Children.Add(new WinControls.TextBlock
        {
            Text = card.Project, FontSize = 11, FontWeight = System.Windows.FontWeights.Medium,
            Foreground = muted, TextWrapping = System.Windows.TextWrapping.Wrap,
        });
        stack.Children.Add(new WinControls.TextBlock
        {
            Text = card.Title, FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = text, TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new global::System.Windows.Thickness(0, 2, 0, 0),
        });
        // With no text, that line is left out entirely and the note is shorter.
        if (card.Text.Length > 0)
            stack.Children.Add(new WinControls.TextBlock
            {
                Text = card.Text, FontSize = 12.5, Foreground = text,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new global::System.Windows.Thickness(0, 2, 0, 0),
            });
        stack.Children.Add(new WinControls.TextBlock
        {
            Text = "Click to open the shot", FontSize = 11, Foreground = muted,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new global::System.Windows.Thickness(0, 4, 0, 0),
        });

        // The face docks to the left, and because LastChildFill is set, the text stack takes the
        // rest of the 340 DIP width.
        WinControls.DockPanel row = new() { LastChildFill = true };
        WinControls.DockPanel.SetDock(face, WinControls.Dock.Left);
        row.Children.Add(face);
        row.Children.Add(stack);

        WinControls.Border note = new()
        {
            Child = row, Width = Width,
            Padding = new global::System.Windows.Thickness(12), CornerRadius = new global::System.Windows.CornerRadius(14),
            Cursor = WinInput.Cursors.Hand,
            Background = Theme.B(p.Dark ? WinMedia.Color.FromRgb(0x2C, 0x2C, 0x30) : System.Windows.Media.Colors.White),
            BorderBrush = Theme.B(p.Dark ? WinMedia.Color.FromArgb(0x1F, 255, 255, 255) : WinMedia.Color.FromArgb(0x1F, 0, 0, 0)),
            BorderThickness = new global::System.Windows.Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black, Opacity = p.Dark ? 0.45 : 0.22,
                BlurRadius = 16, ShadowDepth = 4, Direction = 270,
            },
        };
        // Screen readers get the whole note as one name, since its text blocks are not read
        // separately.
        AutomationProperties.SetName(note, $"{card.Project}: {card.Title}. {card.Text} Click to open the shot.");
        // The close control sits by the note's top corner and only shows on hover, so an
        // unread stack is not cluttered while a wanted one can be gone at once. Clicking
        // it closes this note and no other, and the body still opens the shot.
        WinControls.Border close = new()
        {
            Width = 18, Height = 18, CornerRadius = new global::System.Windows.CornerRadius(9),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new global::System.Windows.Thickness(-6, -6, 0, 0),
            Background = Theme.B(p.Dark ? WinMedia.Color.FromRgb(0x3A, 0x3A, 0x3F) : System.Windows.Media.Colors.White),
            BorderBrush = Theme.B(p.Dark ? WinMedia.Color.FromArgb(0x33, 255, 255, 255) : WinMedia.Color.FromArgb(0x26, 0, 0, 0)),
            BorderThickness = new global::System.Windows.Thickness(1),
            Visibility = System.Windows.Visibility.Hidden, Cursor = WinInput.Cursors.Arrow,
            ToolTip = "Close",
            Child = new WinControls.TextBlock
            {
                Text = "\uE711", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 7.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = muted,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        };
        AutomationProperties.SetName(close, "Close");
        // The grid's margin gives transparent room inside the window for the drop shadow. It also
        // makes room for the close control, which its -6 margin pushes past the note's top-left
        // corner; without that room, the window would clip both.
        WinControls.Grid frame = new() { Margin = new global::System.Windows.Thickness(12), Children = { note, close } };

        // A window that sits over the others without taking them.
        WinWindow w = new()
        {
            WindowStyle = System.Windows.WindowStyle.None, AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent, ShowInTaskbar = false,
            Topmost = true, ShowActivated = false, Focusable = false,
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight, ResizeMode = System.Windows.ResizeMode.NoResize,
            Title = "TormeTec™", Content = frame,
            Left = WinForms.Screen.PrimaryScreen?.WorkingArea.Right ?? 0, Top = 0,
            FontFamily = Theme.Ui,
        };
        // The extended style can only be changed once the native handle exists. OR-ing keeps the
        // existing bits. WS_EX_NOACTIVATE lets a click on the note leave focus where it was, and
        // WS_EX_TOOLWINDOW keeps the note out of task switching.
        w.SourceInitialized += (_, _) =>
        {
            nint h = new WindowInteropHelper(w).Handle;
            int style = Win32.GetWindowLong(h, Win32.GWL_EXSTYLE);
            SetWindowLong(h, Win32.GWL_EXSTYLE, style | Win32.WS_EX_NOACTIVATE | Win32.WS_EX_TOOLWINDOW);
        };
        // Hover covers the whole frame, margin included, so the pointer can reach the overhanging
        // close control without hiding it.
        frame.MouseEnter += (_, _) => close.Visibility = System.Windows.Visibility.Visible;
        frame.MouseLeave += (_, _) => close.Visibility = System.Windows.Visibility.Hidden;
        close.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;          // close, do not also open the shot behind it
            Close(card.Id);
        };
        // Open closes this note first and then passes the entry to OnOpen.
        note.MouseLeftButtonUp += (_, _) => Open(card);
        // With SizeToContent, the real size is only known after measuring. Laying out again on
        // each size change keeps the stack from overlapping when a note wraps to a new height.
        w.SizeChanged += (_, _) => Layout();
        return w;
    }
}
