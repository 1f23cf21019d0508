/*
 * Shows one borderless, topmost prompt for a required update that counts down from 30 seconds and
 * starts the update itself when the count ends, or earlier when the button or Enter is pressed.
 * ShowOnce keeps at most one window on screen through a static field, which the Closed handler
 * clears. Build assembles the card and hands back its controls as a Parts record, which the window
 * then uses to rewrite the countdown text and disable the button. Go is the single way into the
 * update, guarded by a started flag, and it is also the only path that lets OnClosing allow a
 * close. Capsule and Melted supply the button's template and the logo image.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// Asks for an update that has to go in. The window can't be dismissed;
/// when its countdown runs out the update goes in anyway.
/// </summary>
internal sealed class RequiredUpdateWindow : Window
{
    /// <summary>
    /// The window now on screen, or null; the Closed handler clears it only while it still points
    /// at the window that is closing.
    /// </summary>
    private static RequiredUpdateWindow? showing;

    /// <summary>Show it, unless it already is.</summary>
    public static void ShowOnce(string current, string next, string news, System.Action onUpdate)
    {
        // A window that still exists but is no longer visible is replaced, not reused.
        if (showing is { IsVisible: true } open)
        {
            open.Activate();
            return;
        }

        showing = new RequiredUpdateWindow(current, next, news, onUpdate);
        showing.Show();
        showing.Activate();
        AppLog.Write($"update: asked to update {current} → {next}");
    }

    private static readonly System.Windows.Media.Color Panel = System.Windows.Media.Color.FromRgb(0x21, 0x21, 0x26);
    private static readonly System.Windows.Media.Color LinkButter = System.Windows.Media.Color.FromRgb(0xFF, 0xCC, 0x5C);
    private static readonly System.Windows.Media.Color ButtonInk = System.Windows.Media.Color.FromRgb(0x33, 0x24, 0x05);

    private static readonly System.Windows.Media.FontFamily Face = new("Segoe UI Variable Display, Segoe UI");

    /// <summary>The butter gradient the button and the arrow share.</summary>
    private static System.Windows.Media.Brush Butter()
    {
        // An angle of 90 runs the gradient from top to bottom, from the lighter colour to the
        // deeper one.
        System.Windows.Media.LinearGradientBrush brush = new(
            System.Windows.Media.Color.FromRgb(0xFF, 0xD6, 0x66),
            System.Windows.Media.Color.FromRgb(0xFA, 0xB8, 0x38), 90);
        // A frozen brush is immutable, so each call's result can be set on elements without later
        // edits leaking between them.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Opacity maps to alpha as 255 × opacity, rounded; for example 0.12 gives 30.6, so alpha 31.
    /// </summary>
    private static System.Windows.Media.Brush White(double opacity)
    {
        System.Windows.Media.SolidColorBrush brush = new(System.Windows.Media.Color.FromArgb(
            (byte)System.Math.Round(255 * opacity), 255, 255, 255));
        brush.Freeze();
        return brush;
    }

    private readonly System.Action onUpdate;
    private readonly Parts parts;

    private readonly System.Windows.Threading.DispatcherTimer tick;
    /// <summary>
    /// Seconds still shown; starts at the same 30 that Build writes into the countdown text.
    /// </summary>
    private int left = 30;
    /// <summary>
    /// started makes Go run only once; mayClose is set only after the update call has returned, and
    /// until then OnClosing cancels every close.
    /// </summary>
    private bool started, mayClose;

    private RequiredUpdateWindow(string current, string next, string news, System.Action onUpdate)
    {
        this.onUpdate = onUpdate;
        // Go doubles as the button's action; the second action runs when the release notes link is
        // clicked.
        parts = Build(current, next, news, Go, () => App.OpenLink("https://updates.example/releases/"));
        Title = "TormeTec™ update";
        Content = parts.Root;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        ShowInTaskbar = true;
        Background = new System.Windows.Media.SolidColorBrush(Panel);
        BorderBrush = White(0.12);
        BorderThickness = new System.Windows.Thickness(1);
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                // DragMove throws InvalidOperationException if the left button is no longer down
                // when it runs, so that case is swallowed.
                try { DragMove(); } catch (System.InvalidOperationException) { }
            }
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Enter goes through Go too, so it starts the update exactly as the button and the
                // timer do.
                Go();
                e.Handled = true;
            }
            // && binds tighter than ||, so this reads as Escape, or F4 with Alt held; Alt+F4
            // arrives as a system key, hence SystemKey. Marking both handled stops them here.
            if (e.Key == System.Windows.Input.Key.Escape || e.SystemKey == System.Windows.Input.Key.F4
                && System.Windows.Input.Keyboard.Modifiers.HasFlag(
                    System.Windows.Input.ModifierKeys.Alt)) e.Handled = true;
        };
        // Ticks once a second on this window's dispatcher, so Tick runs on the UI thread and may
        // change controls directly.
        tick = new System.Windows.Threading.DispatcherTimer(System.TimeSpan.FromSeconds(1),
            System.Windows.Threading.DispatcherPriority.Normal, (_, _) => Tick(), Dispatcher);
        tick.Start();
        Closed += (_, _) =>
        {
            tick.Stop();
            // Clears the static slot only if no newer window has taken it since.
            if (ReferenceEquals(showing, this)) showing = null;
        };
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Escape and Alt+F4 are refused; the window only closes once the
        // update has been tried.
        if (!mayClose) e.Cancel = true;
        base.OnClosing(e);
    }

    private void Tick()
    {
        if (started) return;
        // From 30, twenty-nine ticks count down to 1; the thirtieth tick finds left at 1, sets it
        // to 0 and starts the update, about 30 seconds after showing.
        if (left > 1)
        {
            left--;
            parts.Countdown.Text = RequiredUpdateWords.Counting(left);
        }
        else
        {
            left = 0;
            Go();
        }
    }

    private void Go()
    {
        // The timer, the button and Enter can all arrive here; every call after the first returns
        // at once.
        if (started) return;
        started = true;
        tick.Stop();
        parts.Countdown.Text = "Updating…";
        // Disabling also fires the template's trigger that fades the plate to 0.7 opacity.
        parts.Button.IsEnabled = false;
        // Let the "Updating…" repaint before the installer owns this thread.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // onUpdate runs on the UI thread; the lines after it are reached only if it returns.
            onUpdate();
            // Still running: the update put nothing in, so this version goes on.
            AppLog.Write("update: Update now found nothing to put in");
            // Setting mayClose before Close is what lets OnClosing pass this one close.
            mayClose = true;
            Close();
        });
    }

    /// <summary>The window's controls, named; <see cref="ShowOnce"/>
    /// puts it on screen. <paramref name="notes"/> is the link's action.</summary>
    internal static Parts Build(string current, string next, string news, System.Action update, System.Action notes)
    {
        // Local factory for the large version numbers: 56-point bold, vertically centred, coloured
        // by ink.
        System.Windows.Controls.TextBlock Version(string o, System.Windows.Media.Brush ink) => new()
        {
            Text = o, FontFamily = Face, FontSize = 56, FontWeight = System.Windows.FontWeights.Bold,
            Foreground = ink, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        // The fixed 468 width sets the card's width, since the window sizes itself to its content.
        System.Windows.Controls.StackPanel stack = new() { Width = 468 };

        // Adds a child with a top gap of above, except the very first child, which gets none; the
        // logo gets 0, the headline 18, the button 24, the countdown 12.
        void Add(System.Windows.FrameworkElement e, double above = 18)
        {
            e.Margin = new System.Windows.Thickness(0, stack.Children.Count == 0 ? 0 : above, 0, 0);
            stack.Children.Add(e);
        }

        System.Windows.Controls.Border root = new()
        {
            Padding = new System.Windows.Thickness(36, 34, 36, 30),
            Background = new System.Windows.Media.SolidColorBrush(Panel),
            Child = stack
        };

        // The melted logo.
        System.Windows.Controls.Image mark = new()
        {
            Width = 124, Height = 124, Source = Melted(),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            // Lifted off the panel by a shadow.
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black, Opacity = 0.35,
                BlurRadius = 20, ShadowDepth = 4, Direction = 270
            }
        };
        // The bitmap is drawn into a 124-pixel square, so high-quality scaling is asked for when
        // it is resized.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(mark,
            System.Windows.Media.BitmapScalingMode.HighQuality);
        Add(mark);
        Add(new System.Windows.Controls.TextBlock
        {
            Text = "A new TormeTec™ is ready", FontFamily = Face, FontSize = 26,
            FontWeight = System.Windows.FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap
        });
        // The current version is dimmed to 42% white; the next one is full white.
        System.Windows.Controls.TextBlock current_ = Version(current, White(0.42));
        System.Windows.Controls.TextBlock next_ = Version(next, System.Windows.Media.Brushes.White);
        // The path draws a horizontal stroke from 0 to 27 with a chevron whose tip sits on the
        // stroke's end, giving a right-pointing arrow.
        System.Windows.Shapes.Path arrow = new()
        {
            Data = System.Windows.Media.Geometry.Parse("M0,13 H27 M17,3 L27,13 L17,23"),
            Stroke = Butter(), StrokeThickness = 5,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            Width = 32, Height = 26, Margin = new System.Windows.Thickness(16, 6, 16, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        System.Windows.Controls.StackPanel numbers = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        numbers.Children.Add(current_);
        numbers.Children.Add(arrow);
        numbers.Children.Add(next_);
        // Long version numbers shrink to fit the card, never past full size.
        Add(new System.Windows.Controls.Viewbox
        {
            Child = numbers, StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
            Stretch = System.Windows.Media.Stretch.Uniform,
            MaxWidth = 468, HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });

        System.Windows.Controls.TextBlock body = new()
        {
            FontFamily = Face, FontSize = 14, Foreground = White(0.62),
            TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap,
        };

        // News may give null or an empty string; then the body holds only the link.
        string? words = RequiredUpdateWords.News(news);
        if (words is { Length: > 0 }) body.Inlines.Add(new System.Windows.Documents.Run(words));
        System.Windows.Documents.Hyperlink link = new(new System.Windows.Documents.Run("See release notes"))
        {
            Foreground = new System.Windows.Media.SolidColorBrush(LinkButter),
            TextDecorations = System.Windows.TextDecorations.Underline,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        link.Click += (_, _) => { notes(); };
        body.Inlines.Add(link);
        Add(body);

        System.Windows.Controls.Button button = new()
        {
            Content = new System.Windows.Controls.TextBlock
            {
                Text = "Update now", FontFamily = Face, FontSize = 17, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(ButtonInk),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            },
            MinHeight = 50, IsDefault = true, Cursor = System.Windows.Input.Cursors.Hand,
            Template = Capsule(),
            Background = Butter()
        };
        // The button runs the update action Build was given, which the window sets to Go.
        button.Click += (_, _) => update();
        Add(button, 24);
        System.Windows.Controls.TextBlock countdown = new()
        {
            Text = RequiredUpdateWords.Counting(30), FontFamily = Face, FontSize = 13,
            FontWeight = System.Windows.FontWeights.Medium, Foreground = White(0.55),
            TextAlignment = System.Windows.TextAlignment.Center
        };
        // Digits of one width, so the countdown holds still as it ticks.
        System.Windows.Documents.Typography.SetNumeralAlignment(countdown,
            System.Windows.FontNumeralAlignment.Tabular);
        Add(countdown, 12);

        // Title is the first TextBlock among the stack's children, which is the headline because
        // the logo is an Image and comes first; a TextBlock added before the headline would change
        // what Title refers to.
        return new Parts(root, /* Title */ stack.Children.OfType<System.Windows.Controls.TextBlock>().First(),
            current_, next_, body, button, countdown);
    }

    /// <summary>What the window is made of, named.</summary>
    internal sealed record Parts(System.Windows.FrameworkElement Root, System.Windows.Controls.TextBlock Title,
        System.Windows.Controls.TextBlock Current, System.Windows.Controls.TextBlock Next,
        System.Windows.Controls.TextBlock News, System.Windows.Controls.Button Button,
        System.Windows.Controls.TextBlock Countdown)
    {
        /// <summary>Every word on the card, the news's and the link's texts
        /// included.</summary>
        public IReadOnlyList<string> Words => [Title.Text, Current.Text, Next.Text,
            string.Concat(News.Inlines.Select(Text)), ((System.Windows.Controls.TextBlock)Button.Content).Text, Countdown.Text];

        /// <summary>
        /// Flattens one inline: a Run gives its text, a Span gives its children's texts joined in
        /// order, anything else gives "". The Hyperlink is a Span, so Words' news entry ends with
        /// the link's text.
        /// </summary>
        private static string Text(System.Windows.Documents.Inline i) =>
            i is System.Windows.Documents.Run r ? r.Text
                : i is System.Windows.Documents.Span s ? string.Concat(s.Inlines.Select(Text))
                : "";
    }

    /// <summary>A capsule button: the control's own template with its own
    /// hover - WPF's stock brush-only hover can't reach a gradient brush.</summary>
    private static System.Windows.Controls.ControlTemplate Capsule()
    {
        // The border is named plate so the triggers' setters can reach it by that name.
        System.Windows.FrameworkElementFactory plate = new(typeof(System.Windows.Controls.Border), "plate");
        // A radius of 25 is half the button's 50 minimum height, so at that height the ends are
        // fully round.
        plate.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(25));
        // Binding to the templated button's Background lets the gradient set on the button paint
        // the plate.
        plate.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        System.Windows.FrameworkElementFactory label = new(typeof(System.Windows.Controls.ContentPresenter));
        label.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        label.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        plate.AppendChild(label);

        ControlTemplate template = new(typeof(System.Windows.Controls.Button)) { VisualTree = plate };
        System.Windows.Trigger mouseOver = new()
        {
            Property = System.Windows.UIElement.IsMouseOverProperty, Value = true
        };
        mouseOver.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, 0.92, "plate"));
        template.Triggers.Add(mouseOver);
        // When two triggers set the same property, the one added later wins, so a disabled button
        // stays at 0.7 even under the mouse.
        System.Windows.Trigger notEnabled = new()
        {
            Property = System.Windows.UIElement.IsEnabledProperty, Value = false
        };
        notEnabled.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.OpacityProperty, 0.7, "plate"));
        template.Triggers.Add(notEnabled);
        return template;
    }

    /// <summary>
    /// Loads the embedded logo; returns null when the resource is missing or cannot be read, which
    /// leaves the image empty without failing the window.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage? Melted()
    {
        try
        {
            using System.IO.Stream? source = typeof(RequiredUpdateWindow).Assembly
                .GetManifestResourceStream("melt-3.png");
            if (source is null) return null;
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the using block may dispose it
            // straight after.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = source;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (System.Exception e) when (e is System.NotSupportedException or System.IO.IOException)
        {
            return null;
        }
    }
}
