using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Threading = System.Windows.Threading;

namespace TormeTec.App.Canvas;

/// <summary>
/// A box to talk to us: a feature someone wants or a bug in front of them, written in
/// their own words.
///
/// Small at rest, then as tall as its words (up to Tallest) and down again when it is
/// empty and unfocused.
/// </summary>
internal sealed class SuggestCard : Border
{
    public const string Prompt = "suggest feature / report bug";
    const double PromptSize = 11.5, PromptMargin = 8;
    public const string ButtonTitle = "Send";
    public const string Sent = "Sent. Thank you!";

    readonly Grid box;
    public readonly TextBox Field;
    public readonly SuggestButton Send;

    /// <summary>
    /// Returns true when the note was taken. Throwing FeedbackCard.ClosedFirst means the card
    /// closed mid-send, and nothing further happens.
    /// </summary>
    public Func<string, Task<bool>>? Post { get; set; }
    public event Action<string>? Failed;
    public event Action? Leave;

    /// <summary>Close the card the way every way out does.</summary>
    public void LeaveNow() => Leave?.Invoke();
    readonly Rectangle outline;
    readonly System.Windows.Controls.Canvas mark;
    readonly TextBlock promptText;
    Theme theme;
    bool busy;

    static readonly Duration GrowTime = new(TimeSpan.FromSeconds(0.2));

    public static readonly Color Red = Color.FromRgb(0xFF, 0x29, 0x1F);
    public static readonly Color Blue = Color.FromRgb(0x1F, 0x5F, 0xE0);
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas");

    /// <summary>
    /// The resting height while empty, the height once opened, and the tallest it grows
    /// to before the text scrolls.
    /// </summary>
    public const double BoxHeight = 54, Inset = 10, Gap = 8,
        OpenHeight = 81,
        Tallest = 135;

    public SuggestCard()
    {
        box = new Grid { Height = BoxHeight };
        Field = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = Mono, FontSize = 11.5, FontWeight = FontWeights.Bold,
            Padding = new Thickness(4, 5, 4, 5),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 2000
        };
        Send = new SuggestButton();
        outline = new Rectangle
        {
            RadiusX = 8, RadiusY = 8,
            IsHitTestVisible = false
        };

        // What the box says is in it while it is empty.
        mark = new System.Windows.Controls.Canvas { IsHitTestVisible = false };
        promptText = new TextBlock
        {
            Text = Prompt, FontFamily = Mono, FontSize = PromptSize, FontWeight = FontWeights.Bold,
            Foreground = Theme.B(Red), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        };

        theme = Theme.Current;
        Padding = new Thickness(Inset);
        box.Children.Add(outline);
        Field.Margin = new Thickness(2);
        box.Children.Add(Field);
        mark.Children.Add(promptText);
        box.Children.Add(mark);
        Send.Margin = new Thickness(0, Gap, 0, 0);
        Child = new StackPanel { Children = { box, Send } };

        AutomationProperties.SetName(Field, "Suggest a feature or report a bug");
        // ExtentHeight is not updated yet when TextChanged fires, so the fit waits a dispatcher
        // beat; focus changes need no re-measure and fit at once.
        Field.TextChanged += (_, _) => { Refresh(); FitSoon(); };
        Field.GotKeyboardFocus += (_, _) => { Refresh(); FitBox(); };
        Field.LostKeyboardFocus += (_, _) => { Refresh(); FitBox(); };
        Field.PreviewKeyDown += (_, e) =>
        {
            // Plain Enter still reaches the TextBox and adds a line, because AcceptsReturn is set.
            if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            { _ = Submit(); e.Handled = true; }
            else if (e.Key == Key.Escape)
            { Leave?.Invoke(); e.Handled = true; }
        };
        // A click anywhere on the card, padding included, moves focus into the text.
        MouseLeftButtonDown += (_, _) => Field.Focus();
        Send.Click += () => _ = Submit();
        // The prompt's width follows the box, so it is placed again on every resize.
        box.SizeChanged += (_, _) => PlaceMark(box);
        Refresh();
    }

    public void Apply(Theme t) { theme = t; Refresh(); }

    double BoxWanted(bool focused)
    {
        // Only an empty, unfocused box rests at 54; focus alone opens it to at least 81.
        if (!focused && Field.Text.Length == 0) return BoxHeight;
        // What the words are right now (the last line included), never taller than Tallest.
        double words = Field.ExtentHeight + Field.Padding.Top + Field.Padding.Bottom
            + Field.Margin.Top + Field.Margin.Bottom + 4;
        // A NaN extent counts as 0, so the open height wins. Example: extent 40 + padding 10 +
        // margin 4 + 4 = 58, which gives 81; extent 150 gives 168, which is capped to 135 and the
        // text scrolls.
        return Math.Min(Math.Max(OpenHeight, double.IsNaN(words) ? 0 : Math.Ceiling(words)), Tallest);
    }

    /// <summary>The text measures a beat after the text changes: fit then, not before.</summary>
    void FitSoon() => Dispatcher.BeginInvoke(new Action(() => FitBox()), Threading.DispatcherPriority.Loaded);

    /// <summary>
    /// Grow to fit or settle back, easing when animations are on. An animation drives the
    /// height, so the stored value is the destination; the fit reads what is on screen,
    /// not what it concluded last time.
    /// </summary>
    void FitBox(bool? focused = null)
    {
        double target = BoxWanted(focused ?? Field.IsKeyboardFocusWithin);
        // While an animation runs, Height already holds its destination, so start from
        // ActualHeight, which is what is on screen; before the first layout ActualHeight is 0 and
        // the stored Height stands in.
        double from = box.ActualHeight > 0 ? box.ActualHeight : box.Height;
        // Height holds the destination, so a matching Height alone proves nothing while an
        // animation still runs; only skip when nothing is animating, otherwise a stale growth
        // could keep running to an old target.
        if (Math.Abs(target - box.Height) < 0.5 && !box.HasAnimatedProperties) return;
        // Set the base value first: the animation uses FillBehavior.Stop, so when it ends the
        // height falls back to this value.
        box.Height = target;
        if (SystemParameters.ClientAreaAnimation && IsVisible && Math.Abs(target - from) > 0.5)
        {
            var grow = new DoubleAnimation(from, target, GrowTime)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };
            // Once the growth is done, bring the card into view.
            grow.Completed += (_, _) => BringIntoView();
            box.BeginAnimation(HeightProperty, grow);
            return;
        }
        else box.BeginAnimation(HeightProperty, null);
        if (target > BoxHeight) BringIntoView();
    }

    /// <summary>The fit, settled, without running the growth animation.</summary>
    internal double FitForTest(bool focused)
    {
        // Lay out first so ExtentHeight matches the current text.
        Field.UpdateLayout();
        box.BeginAnimation(HeightProperty, null);
        box.Height = BoxWanted(focused);
        return box.Height;
    }

    /// <summary>What will be posted (the prompt is never the words).</summary>
    public string Words => Field.Text.Trim();

    /// <summary>True while the prompt is the only thing in the box (read by the tests).</summary>
    public bool ShowsPrompt => Field.Text.Length == 0 && !Field.IsKeyboardFocusWithin;

    void Refresh()
    {
        SidebarLook.Card(this, theme, false);
        Color caps = theme.Dark ? theme.Label : Colors.Black;
        Field.Foreground = Theme.B(caps);
        Field.CaretBrush = Theme.B(caps);
        bool filled = Field.Text.Length > 0, focused = Field.IsKeyboardFocusWithin;
        // Dash lengths are in units of stroke thickness; at 1.2 they come to 25/6 × 1.2 = 5 px
        // dashes and 10/3 × 1.2 = 4 px gaps.
        outline.StrokeDashArray = filled ? null : new DoubleCollection { 25.0 / 6, 10.0 / 3 };
        outline.StrokeThickness = filled ? 1.5 : 1.2;
        outline.Stroke = Theme.B(filled ? caps
            : Color.FromArgb((byte)(focused ? 0x73 : 0x47), caps.R, caps.G, caps.B));
        mark.Visibility = ShowsPrompt ? Visibility.Visible : Visibility.Collapsed;
        Send.IsReady = Words.Length > 0 && !busy;
        Send.Apply(theme);
    }

    /// <summary>Where the placeholder landed: its Left gap, its right edge, the box's width.</summary>
    internal (double Left, double Right, double Box) PromptForTest
        => (System.Windows.Controls.Canvas.GetLeft(promptText), System.Windows.Controls.Canvas.GetLeft(promptText)
            + (double.IsNaN(promptText.Width) ? 0 : promptText.Width), markBox?.ActualWidth ?? 0);

    FrameworkElement? markBox;

    /// <summary>
    /// Centers the prompt across the box, inset from both sides, and vertically within
    /// the resting height.
    /// </summary>
    void PlaceMark(FrameworkElement box)
    {
        markBox = box;
        // 16 is PromptMargin on both sides; before the first layout the width is 0 and the Max
        // keeps it from going negative.
        double w = Math.Max(0, box.ActualWidth - 16);
        promptText.Width = w;
        promptText.Measure(new Size(w, double.PositiveInfinity));
        System.Windows.Controls.Canvas.SetLeft(promptText, PromptMargin);
        // Centered against the resting height, not the live one, so the prompt stays put while the
        // box animates. Example: a 15 px prompt sits at (54 − 15) / 2 = 19.5; it is never placed
        // above 2.
        System.Windows.Controls.Canvas.SetTop(promptText, Math.Max(2,
            (BoxHeight - promptText.DesiredSize.Height) / 2));
    }

    /// <summary>
    /// A straight arrow from tail to tip: a thin shaft, then a head whose barbs come off
    /// where it meets the shaft, filled in one color.
    /// </summary>
    public static Path Arrow(Point tail, Point tip, Color color)
    {
        double dx = tip.X - tail.X, dy = tip.Y - tail.Y;
        // The floor of 1 keeps the division finite when tail and tip coincide.
        double len = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
        double ux = dx / len, uy = dy / len, px = -uy, py = ux;   // along the shaft, then across it
        const double shaft = 1.6, barb = 5;   // shaft half-width; barb half-width at the base
        // Example: a 10 px arrow gets a 5.5 px head, so the shoulder never passes behind the tail.
        double head = Math.Min(9, len * 0.55);   // never past the shaft in a tiny arrow
        Point u = new(tip.X - ux * head, tip.Y - uy * head);   // the shoulder, where the barbs meet the shaft
        // The tail is 1 px wide and the shaft widens to 3.2 px at the shoulder. Points run tail,
        // shaft, barb, tip, barb, shaft, back to tail, and the figure is closed.
        var figure = new PathFigure { StartPoint = new Point(tail.X + px * 0.5, tail.Y + py * 0.5), IsClosed = true };
        foreach (Point p in new[] { new Point(u.X + px * shaft, u.Y + py * shaft), new Point(u.X + px * barb, u.Y + py * barb), tip,
                                    new Point(u.X - px * barb, u.Y - py * barb), new Point(u.X - px * shaft, u.Y - py * shaft), new Point(tail.X - px * 0.5, tail.Y - py * 0.5) })
            figure.Segments.Add(new LineSegment(p, true));
        return new Path { Data = new PathGeometry([figure]), Fill = Theme.B(color), StrokeLineJoin = PenLineJoin.Round };
    }

    public async Task Submit()
    {
        // busy stops a second post while one is in flight; fewer than two trimmed characters post
        // nothing.
        if (busy || Words.Length < 2 || Post == null) return;
        // MaxLength only limits typing, so text set in code may run longer and is cut to 2000
        // here.
        string words = Words.Length > 2000 ? Words[..2000] : Words;
        // Refresh while busy turns Send off, so the button ignores clicks until the answer is
        // back.
        busy = true; Refresh();
        bool ok;
        try { ok = await Post(words); }
        // The card was closed with the note on the wire: the answer has nowhere to land,
        // good or bad, and nobody is waiting for it.
        catch (FeedbackCard.ClosedFirst) { busy = false; Refresh(); return; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException) { ok = false; }
        busy = false;
        // Clearing the text raises TextChanged, which shrinks the box and turns the button off;
        // the thanks flash still shows on the button.
        if (ok) { Field.Text = ""; Send.Flash(Sent); Leave?.Invoke(); }
        else Failed?.Invoke("Could not reach feedback-service.example. Your words are still here; please try again.");
        Refresh();
    }
}

/// <summary>
/// The send button: paired with the box above it, faint until there are words. Filled
/// blue above that, darker on hover, sunken when pressed, and once the note is sent it
/// turns green in place with the thanks as its title.
/// </summary>
internal sealed class SuggestButton : Border
{
    public const double ButtonHeight = 26;
    string? flashed; bool ready, pressed;
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new PressPeer(this);
    public event Action? Click;
    readonly TextBlock label = new()
    {
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        FontFamily = Theme.Ui,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
    };
    readonly Threading.DispatcherTimer unflash = new() { Interval = TimeSpan.FromSeconds(2.2) };

    Theme theme = Theme.Current;

    public SuggestButton()
    {
        MinHeight = ButtonHeight;
        CornerRadius = new CornerRadius(13);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(10, 3, 10, 3);
        Child = label;
        Cursor = Cursors.Hand;
        AutomationProperties.SetName(this, "Send the suggestion");
        // The keyboard path checks ready too, so it can never send an empty note.
        KeyboardReach.Press(this, () => { if (ready) Click?.Invoke(); }, radius: 13);
        MouseEnter += (_, _) => Paint();
        MouseLeave += (_, _) => { pressed = false; Paint(); };
        // A press only registers while ready, and leaving the button cancels it. The click fires
        // on release only if the press began here and the button is still ready.
        MouseLeftButtonDown += (_, e) => { pressed = ready; Paint(); e.Handled = true; };
        MouseLeftButtonUp += (_, e) => { bool go = pressed; pressed = false; Paint(); e.Handled = true; if (go && ready) Click?.Invoke(); };
        unflash.Tick += (_, _) => { unflash.Stop(); flashed = null; Paint(); };
        Paint();
    }

    /// <summary>True once there are words to send (the box says so).</summary>
    public bool IsReady
    {
        get => ready;
        set { ready = value; Paint(); }
    }

    /// <summary>What it reads as now: the title, or the thanks while they are on it.</summary>
    public string ShownTitle => flashed ?? SuggestCard.ButtonTitle;

    /// <summary>Take on the theme's colors.</summary>
    public void Apply(Theme t) { theme = t; Paint(); }

    /// <summary>Confirm in place: the done color for a moment, then the title back.</summary>
    public void Flash(string text)
    {
        flashed = text;
        // Stop then Start restarts the 2.2 s window, so a repeat flash gets its full time.
        unflash.Stop();
        unflash.Start();
        Paint();
    }

    /// <summary>
    /// Sent: a done-colored wash and border. No words yet: a faint wash and hairline.
    /// Ready: solid blue with white text and no border.
    /// </summary>
    void Paint()
    {
        label.Text = ShownTitle;
        bool done = flashed != null;
        Background = Theme.B(done ? Color.FromArgb(0x2E, theme.Done.R, theme.Done.G, theme.Done.B)
            : !ready ? (theme.Dark ? Color.FromArgb(0x14, 255, 255, 255) : Color.FromArgb(13, 0, 0, 0))
            : Darker(pressed ? 0.16 : IsMouseOver ? 0.06 : 0));   // filled, darker on hover, sunken on the grip
        BorderBrush = done ? Theme.B(Color.FromArgb(0x73, theme.Done.R, theme.Done.G, theme.Done.B))
            : !ready ? Theme.B(theme.Dark ? Color.FromArgb(31, 255, 255, 255) : Color.FromArgb(23, 0, 0, 0))
            : Brushes.Transparent;
        label.Foreground = Theme.B(done ? theme.Label : ready ? Colors.White
            : Color.FromArgb(140, theme.Label.R, theme.Label.G, theme.Label.B));
        Cursor = ready ? Cursors.Hand : Cursors.Arrow;
    }

    /// <summary>The blue pulled toward black by the fraction f.</summary>
    Color Darker(double f) => Color.FromRgb((byte)(SuggestCard.Blue.R * (1 - f)), (byte)(SuggestCard.Blue.G * (1 - f)), (byte)(SuggestCard.Blue.B * (1 - f)));
}

/// <summary>
/// The invite button: invites people to the open project. A rounded butter fill that
/// deepens on hover and on press, with an icon and the title in Ink.
/// </summary>
internal sealed class InviteButton : Border
{
    public const string Title = "Invite friends & team";
    public const double ButtonHeight = 34;
    bool pressed;

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new PressPeer(this);

    public event Action? Click;
    public static readonly Color Ink = Color.FromRgb(0x33, 0x24, 0x05);
    public static readonly Color Fill = Color.FromRgb(0xFC, 0xCC, 0x47);
    public static readonly Color HoverFill = Color.FromRgb(0xF7, 0xBF, 0x33);
    public static readonly Color PressedFill = Color.FromRgb(0xED, 0xB0, 0x21);
    readonly Border face = new() { MinHeight = ButtonHeight, CornerRadius = new CornerRadius(17) };

    readonly TextBlock label = new()
    {
        Text = Title,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        FontFamily = Theme.Ui,
        Foreground = Theme.B(Ink),
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    };

    public InviteButton()
    {
        MinHeight = ButtonHeight;
        Cursor = Cursors.Hand;
        // A transparent background makes the whole border the hit target.
        Background = Brushes.Transparent;
        AutomationProperties.SetName(this, Title);
        AutomationProperties.SetHelpText(this, "Invites people to the open project");
        KeyboardReach.Press(this, () => Click?.Invoke(), radius: 17);
        var row = new Grid { HorizontalAlignment = HorizontalAlignment.Center,
                             VerticalAlignment = VerticalAlignment.Center,
                             Margin = new Thickness(12, 4, 12, 5) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column gives the label the rest of the width so it can wrap.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock { Text = "\uE8FA", FontFamily = Theme.Icons, FontSize = 13,
            Foreground = Theme.B(Ink), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0) });
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        face.Child = row;
        Child = face;
        MouseEnter += (_, _) => Paint();
        MouseLeave += (_, _) => { pressed = false; Paint(); };
        // Unlike Send, this press is never gated: every press that is released over the button
        // clicks.
        MouseLeftButtonDown += (_, e) => { pressed = true; Paint(); e.Handled = true; };
        MouseLeftButtonUp += (_, e) => { bool go = pressed; pressed = false; Paint(); e.Handled = true; if (go) Click?.Invoke(); };
        Paint();
    }

    /// <summary>The button's words: what the panel and its tests read.</summary>
    public string Label => label.Text;

    /// <summary>True while the face is the flat resting butter fill with its content in place.</summary>
    internal bool IsFlatForTest => face.Background is SolidColorBrush s && s.Color == Fill && face.Child != null;

    internal void PressForTest() => Click?.Invoke();

    void Paint()
    {
        face.Background = Theme.B(pressed ? PressedFill : IsMouseOver ? HoverFill : Fill);
    }
}
