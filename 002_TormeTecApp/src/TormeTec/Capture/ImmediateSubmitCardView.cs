using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TormeTec.App.Canvas;
using TormeTec.Core;

namespace TormeTec.App.Capture;

/// <summary>
/// What the immediate-submit card says, drawn: the night hills with the badge, the heading, the
/// body and its points, "Don’t show this again", and Cancel beside the purple Got it. Its
/// colours are the ones the other purple cards borrow.
/// </summary>
internal sealed class ImmediateSubmitCardView : Border
{
    /// <summary>The deep night of the hills, and the shadow under a card.</summary>
    public static readonly Color Night = Color.FromRgb(26, 11, 74);

    /// <summary>The violet the hills rise into.</summary>
    public static readonly Color Violet = Color.FromRgb(112, 82, 224);

    /// <summary>The purple capsule's fill, white words on it.</summary>
    public static readonly Color ButtonFill = Color.FromRgb(91, 60, 196);

    /// <summary>The capsule under the pointer: a little lighter.</summary>
    public static readonly Color HoverFill = Color.FromRgb(108, 79, 214);

    /// <summary>The capsule held down: a little darker.</summary>
    public static readonly Color PressFill = Color.FromRgb(72, 45, 168);

    /// <summary>The card's width, the window's less the room for its shadow.</summary>
    public const double CardWidth = 400;

    /// <summary>The height of the hills over the heading.</summary>
    public const double HillsHeight = 96;

    /// <summary>The card's corner.</summary>
    public const double Corner = 22;

    /// <summary>Got it, or Cancel. Done says whether "Don’t show this again" was ticked.</summary>
    public event Action<bool>? Done;
    public event Action? Cancelled;

    public Button GotItButton { get; }
    public Button CancelButton { get; }
    public CheckBox NeverCheck { get; }

    public ImmediateSubmitCardView(bool dark, string target)
    {
        // Ink, soft text, paper and accent follow the theme; the dark accent is lighter so the
        // marks stand out on dark paper.
        var ink = dark ? Colors.White : Color.FromRgb(18, 18, 23);
        var soft = dark ? Color.FromRgb(184, 184, 184) : Color.FromRgb(97, 97, 97);
        var paper = dark ? Color.FromRgb(33, 31, 36) : Colors.White;
        var accent = dark ? Color.FromRgb(184, 168, 245) : ButtonFill;
        var name = ClaudeSend.DisplayName(target);
        // The reader depends on whether the target is a chat, and it shapes the points listed
        // below.
        var reader = ImmediateSubmitRules.Reader(name, ImmediateSubmitRules.IsChat(target));

        // The hills, with the badge in their corner.
        var hills = new Grid { Height = HillsHeight, Background = new LinearGradientBrush(Night, Violet, 0) };
        // White at alpha 46 of 255, about 18%, so the hills show through the badge.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)),
            Padding = new Thickness(10, 3, 10, 4), Margin = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = ImmediateSubmitCardText.Badge, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White },
        };
        hills.Children.Add(badge);
        // The icon sits in the bottom-right corner, 22 in and 18 up, at 90% opacity.
        hills.Children.Add(new TextBlock
        {
            Text = "\uE724", FontFamily = Theme.Icons, FontSize = 30, Foreground = Brushes.White, Opacity = 0.9,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 22, 18),
        });

        var heading = new TextBlock { Text = ImmediateSubmitCardText.Title, FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Theme.B(ink), TextWrapping = TextWrapping.Wrap };
        // Level 1 lets a screen reader announce the title as the card's heading.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        var body = new TextBlock { Text = ImmediateSubmitCardText.Body(name), FontSize = 13, Foreground = Theme.B(soft), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10) };
        var points = new StackPanel();
        foreach (var point in ImmediateSubmitCardText.Points(reader))
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // Top-aligned with a 2-point drop, the mark stays beside the first line when a point
            // wraps.
            var mark = new TextBlock { Text = "\uE73E", FontFamily = Theme.Icons, FontSize = 12, Foreground = Theme.B(accent), Margin = new Thickness(0, 2, 8, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
            // Added last, the text fills what the docked mark leaves, so it wraps inside the row.
            row.Children.Add(new TextBlock { Text = point, FontSize = 13, Foreground = Theme.B(ink), TextWrapping = TextWrapping.Wrap });
            points.Children.Add(row);
        }
        NeverCheck = new CheckBox
        {
            Content = new TextBlock { Text = ImmediateSubmitCardText.Never, FontSize = 12.5, Foreground = Theme.B(soft), TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 8, 0, 0), VerticalContentAlignment = VerticalAlignment.Center, FocusVisualStyle = KeyboardReach.Ring(4),
        };
        // The content is a TextBlock, so the automation name is set to the same words explicitly.
        AutomationProperties.SetName(NeverCheck, ImmediateSubmitCardText.Never);
        var words = new StackPanel { Margin = new Thickness(24, 18, 24, 8), Children = { heading, body, points, NeverCheck } };

        // The foot: Cancel on the left, Got it on the right.
        var cancelFace = new Border
        {
            MinHeight = 36, MinWidth = 80, CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(1),
            BorderBrush = Theme.B(Color.FromArgb(51, ink.R, ink.G, ink.B)), Background = Theme.B(paper), Padding = new Thickness(16, 0, 16, 0),
            Child = new TextBlock { Text = ImmediateSubmitCardText.Cancel, FontSize = 14, Foreground = Theme.B(ink), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center },
        };
        // Capsule drops the button's own chrome, so the face border draws the whole button and
        // CapsuleRing draws its focus.
        CancelButton = new Button { Content = cancelFace, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left, FocusVisualStyle = KeyboardReach.CapsuleRing(), Template = Capsule() };
        AutomationProperties.SetName(CancelButton, ImmediateSubmitCardText.Cancel);
        AutomationProperties.SetHelpText(CancelButton, "Switches immediate submit back off");
        // Cancel only raises Cancelled; switching immediate submit off is left to the listener.
        CancelButton.Click += (_, _) => Cancelled?.Invoke();

        var gotItWords = new TextBlock { Text = ImmediateSubmitCardText.Button, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // Direction 270 drops the faint purple shadow straight down, by 1.
        var gotItFace = new Border { MinHeight = 36, MinWidth = 96, CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(ButtonFill), Padding = new Thickness(20, 0, 20, 0),
            Effect = new DropShadowEffect { Color = ButtonFill, Opacity = 0.25, BlurRadius = 8, ShadowDepth = 1, Direction = 270 }, Child = gotItWords };
        GotItButton = new Button { Content = gotItFace, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, FocusVisualStyle = KeyboardReach.CapsuleRing(), Template = Capsule() };
        AutomationProperties.SetName(GotItButton, ImmediateSubmitCardText.Button);
        AutomationProperties.SetHelpText(GotItButton, "Keeps immediate submit on");
        // Pressed wins over hover. The face was made with its own unfrozen SolidColorBrush, so the
        // cast holds and its colour can change in place.
        void Paint() => ((SolidColorBrush)gotItFace.Background).Color = GotItButton.IsPressed ? PressFill : GotItButton.IsMouseOver ? HoverFill : ButtonFill;
        GotItButton.MouseEnter += (_, _) => Paint();
        GotItButton.MouseLeave += (_, _) => Paint();
        // Button raises no event when IsPressed changes, so the descriptor watches it; without it
        // a press and release under the pointer would not repaint.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Button.IsPressedProperty, typeof(Button)).AddValueChanged(GotItButton, (_, _) => Paint());
        // Clicks go through GotIt, so any other caller of GotIt answers the card the same way.
        GotItButton.Click += (_, _) => GotIt();

        // Both buttons share one grid cell, kept apart only by their left and right alignment.
        var foot = new Grid { Margin = new Thickness(20, 12, 20, 20) };
        foot.Children.Add(CancelButton);
        foot.Children.Add(GotItButton);

        var inside = new StackPanel { Children = { hills, words, foot } };
        // A Border's CornerRadius does not clip its children, so without this clip the hills'
        // square corners would poke past the rounded card.
        inside.SizeChanged += (_, e) => inside.Clip = new RectangleGeometry(new Rect(e.NewSize), Corner, Corner);
        Width = CardWidth;
        CornerRadius = new CornerRadius(Corner);
        Background = Theme.B(paper);
        Child = inside;
        // Set on the card, the font is inherited by every TextBlock inside that sets none.
        TextElement.SetFontFamily(this, Theme.Ui);
        // Tab cycles within the card instead of leaving it.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        AutomationProperties.SetName(this, ImmediateSubmitCardText.Title);
    }

    /// <summary>Got it: the card is answered, with whether it should never come again.</summary>
    public void GotIt() => Done?.Invoke(NeverCheck.IsChecked == true);

    /// <summary>A button that is only its content, the face drawing the capsule.</summary>
    static ControlTemplate Capsule() =>
        new(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
}
