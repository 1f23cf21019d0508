using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using SkiaSharp.Views.WPF;

namespace TormeTec.App.Canvas;

/// The canvas's first show builds one huge visual tree (toolbar + rail + menu) and
/// JIT-compiles the WPF styles. This warms a throwaway window so a real open doesn't
/// pay that cost. The window is hidden and off-screen (ShowActivated=false), never
/// focused, and closed after its first rendered frame or after 3s at the latest.
internal static class CanvasWarmUp
{
    /// <summary>
    /// Null until a warm-up has closed its window.
    /// </summary>
    public static double? LastMs { get; private set; }

    /// Runs once, shortly after launch, at idle priority so it doesn't compete with input.
    public static void Soon(double seconds = 3)
    {
        // Without an Application there is no window list to check, so nothing is scheduled.
        if (System.Windows.Application.Current == null) return;
        var wait = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromSeconds(seconds) };
        wait.Tick += (_, _) =>
        {
            // DispatcherTimer repeats by default, so it is stopped on the first tick to run at
            // most once.
            wait.Stop();
            // Only when no real canvas is open yet.
            if (System.Windows.Application.Current.Windows.OfType<CanvasWindow>().Any())
            { AppLog.Write("perf: canvas warm-up skipped (a canvas is open)"); return; }
            Run();
        };
        wait.Start();
    }

    /// <summary>
    /// Unlike Run, this builds every step synchronously within a single call.
    /// </summary>
    public static FrameworkElement Build() => Together([.. Steps.Select(s => s(Theme.Current))], Theme.Current);

    /// One sub-tree per pass, always in view order so the styles compiled are the
    /// ones a real open asks for. Fresh shells per step: a panel keeps one Parent.
    static readonly Func<Theme, FrameworkElement>[] Steps = [SidebarPart, ListsPart, SurfacePart];

    /// <summary>
    /// Forces measure, arrange and layout now, so each step pays its style and layout cost in its
    /// own pass rather than all at show time.
    /// </summary>
    static T Laid<T>(T e, double w, double h) where T : FrameworkElement
    { e.Measure(new Size(w, h)); e.Arrange(new Rect(0, 0, w, h)); e.UpdateLayout(); return e; }

    static FrameworkElement Together(IReadOnlyList<FrameworkElement> parts, Theme t)
    {
        // Matches the warm-up window's size. As the last child, the surface fills whatever width
        // the side parts leave.
        var root = new DockPanel { Width = 1100, Height = 760, UseLayoutRounding = true, Background = Theme.B(t.Rail) };
        // An element can have only one parent, and adding it to a second panel throws. Detaching
        // first lets a part be reassembled.
        foreach (var f in parts)
        {
            (f.Parent as System.Windows.Controls.Panel)?.Children.Remove(f);
            root.Children.Add(f);
        }
        return Laid(root, 1100, 760);
    }

    static FrameworkElement SidebarPart(Theme t)
    {
        var left = new StackPanel();
        foreach (var (title, icon, keys) in new[] { ("Copy to clipboard", "\uE8C8", new[] { "Enter" }),
            ("Send to Claude", "\uE77F", new[] { "Ctrl", "Enter" }),
            ("Add another screenshot to this canvas", "\uE710", new[] { "Ctrl", "N" }) })
        {
            var row = new CommandRow { Title = title, Icon = icon, Keys = keys, Margin = new Thickness(0, 0, 0, 10) };
            row.Apply(t);
            left.Children.Add(row);
        }
        left.Children.Add(Sidebar.Heading("SHARE LINK", t));
        left.Children.Add(new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { Sidebar.SmallKey("Ctrl", t), Sidebar.BigKey("K", t) } });
        var copy = new Button { Content = "Copy link", Template = Sidebar.PillTemplate(11), Padding = new Thickness(10, 3, 10, 3) };
        left.Children.Add(copy);
        var panel = new Border { Width = 300, Padding = new Thickness(10), Background = Theme.B(t.Panel), BorderBrush = Theme.B(t.Hairline), BorderThickness = new Thickness(1),
            Child = new ScrollViewer { Template = Sidebar.OverlayScrollTemplate(), Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        DockPanel.SetDock(panel, Dock.Right);
        return Laid(panel, 300, 760);
    }

    static FrameworkElement ListsPart(Theme t)
    {
        var strip = new ProjectStrip();
        strip.Apply(t);
        // The "Project " chevron menu lives in the strip's corner now; show it.
        StripMenu.Card(StripMenu.Make(strip, [new StripMenu.Item("Rename Project…", "\uE8AC", true, () => { }),
            new StripMenu.Item("Delete Project…", "\uE74D", false, () => { })]));
        DockPanel.SetDock(strip, Dock.Left);
        var rail = new Rail();
        for (var i = 0; i < 3; i++) rail.Items.Add(new ListBoxItem { Content = new Border { Width = 120, Height = 80, CornerRadius = new CornerRadius(6), Background = System.Windows.Media.Brushes.LightGray } });
        DockPanel.SetDock(rail, Dock.Left);
        // Rail context menu, built the same way a live open builds it.
        var cm = new ContextMenu { FontFamily = Theme.Ui };
        cm.Items.Add(new MenuItem { Header = "Archive", InputGestureText = "Delete", Icon = Rail.MenuIcon("\uE7B8") });
        cm.Items.Add(new Separator());
        cm.Items.Add(new MenuItem { Header = "Move to Project", Icon = Rail.MenuIcon("\uE8B7"),
            Items = { new MenuItem { Header = "No Project", IsChecked = true } } });
        // Applies the menu's template now instead of on first open, so its styles are warmed too.
        cm.ApplyTemplate();
        rail.ContextMenu = cm;
        var panel = new DockPanel { Children = { strip, rail } };
        DockPanel.SetDock(panel, Dock.Left);
        return Laid(panel, 400, 760);
    }

    static FrameworkElement SurfacePart(Theme t)
    {
        var surface = new Grid { Background = System.Windows.Media.Brushes.White };
        var glCopy = new SKElement();
        glCopy.PaintSurface += (_, e) => e.Surface.Canvas.Clear(SkiaSharp.SKColors.White);
        surface.Children.Add(glCopy);
        // Real overlay text so the text box and font paths are warmed.
        surface.Children.Add(new System.Windows.Controls.TextBox { Text = "Warm up שלום", FontFamily = new System.Windows.Media.FontFamily(FontMap.Typeface("Menlo-Bold").FamilyName), FontSize = 16, BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top });
        var icons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 20) };
        foreach (Func<Color, UIElement> glyph in new Func<Color, UIElement>[]
        {
            c => Sidebar.CurvedArrow(c), c => Sidebar.BoxIcon(c), c => Sidebar.RedactIcon(c),
            c => Sidebar.SpotlightIcon(c), c => Sidebar.MagnifierIcon(c),
        })
        {
            icons.Children.Add(Sidebar.Round(glyph, 34, () => t));
        }
        icons.Children.Add(Sidebar.Swatch(Colors.Red, () => t, () => true));
        icons.Children.Add(new Border { Child = Sidebar.Glyph("\uE8C8", t.Label, 14), ToolTip = "Copy" });
        surface.Children.Add(icons);
        surface.Children.Add(new Border { Child = Capsule.Make("Copied", t), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top });
        return Laid(surface, 700, 760);
    }

    /// Builds one step per dispatcher pass at idle priority, then shows the assembled
    /// tree in a hidden window that closes after its first rendered frame, with a
    /// 3-second safety timeout.
    static void Run()
    {
        var clock = Stopwatch.StartNew();
        var t = Theme.Current;
        var parts = new List<FrameworkElement>();
        var d = Dispatcher.CurrentDispatcher;
        d.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)Next);
        void Next()
        {
            try
            {
                if (parts.Count < Steps.Length)
                {
                    // parts.Count doubles as the step index. If a step throws, nothing is
                    // requeued, so the remaining steps and Show never run.
                    parts.Add(Steps[parts.Count](t));
                    // Queuing the next step instead of looping lets input and other
                    // higher-priority work run between steps.
                    d.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)Next);   // one per pass
                }
                else Show(Together(parts, t), clock);
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException
                or NullReferenceException or Win32Exception or XamlParseException)
            { AppLog.Write($"perf: canvas warm-up skipped ({e.GetType().Name})"); }
        }
    }

    static void Show(FrameworkElement root, Stopwatch clock)
    {
        // A canvas can open between the check and the show; bail rather than compete with it.
        if (System.Windows.Application.Current.Windows.OfType<CanvasWindow>().Any())
        { AppLog.Write("perf: canvas warm-up skipped (a canvas opened)"); return; }
        // The window sits far off-screen and has ShowActivated false, so it never appears on a
        // monitor or takes focus from the user.
        var window = new Window
        {
            Title = "TormeTec™ warm-up",
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -32000,
            Top = -32000,
            Width = 1100,
            Height = 760,
            Content = root,
        };
        var done = false;
        var stop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        void Close()
        {
            // Close can be reached several times: from the timer, from each Rendering event queued
            // before the first close runs, and from the failed-Show path. This flag makes the
            // window close and the timing get recorded once.
            if (done) return;
            done = true;
            stop.Stop();
            // Rendering is a static event. Leaving the handler attached would keep this window
            // alive and keep queueing closes on every frame.
            CompositionTarget.Rendering -= OnRendering;
            window.Close();
            // Measured from the start of Run, so this includes the idle waits between steps as
            // well as the build and first frame.
            LastMs = clock.Elapsed.TotalMilliseconds;
            Perf.Record("canvas warm-up", LastMs.Value);
        }
        // Rendering is raised before a frame is composed. Queuing the close at Background priority
        // lets that frame finish first.
        void OnRendering(object? s, EventArgs e) =>
            window.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)Close);
        // If the hidden window doesn't get a Rendering pass promptly, still release it.
        stop.Tick += (_, _) => Close();
        // Close once a frame has been rendered.
        CompositionTarget.Rendering += OnRendering;
        stop.Start();
        // If Show throws, Close still runs so the timer and Rendering handler are released. LastMs
        // is then recorded even though no frame was drawn.
        try { window.Show(); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        { AppLog.Write($"perf: canvas warm-up skipped ({e.GetType().Name})"); Close(); }
    }
}
