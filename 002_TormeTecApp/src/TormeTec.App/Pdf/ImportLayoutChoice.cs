/*
 * Asks whether a batch of imported items goes onto one canvas or onto a canvas each, with an
 * option to remember the answer, and passes the result to a callback. ImportLayoutChoice keeps
 * static state, the pending callback and the card being shown, so at most one question is open at
 * a time. Ask builds the view and its window and stores the callback. The window turns button
 * presses, keys and its own disappearance into calls to Answer, which runs the callback once with
 * either a choice or null. The view builds the card, the two option cards with their preview
 * pictures, and the sizing used by the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TormeTec.App.Canvas;
using TormeTec.Core;

namespace TormeTec.App.Pdf;

// Asks whether an import goes onto one canvas or onto a canvas each, and hands the answer back
// once to whoever asked.
internal static class ImportLayoutChoice
{
    /// <summary>
    /// Pending callback for the open question. It is null when nothing is asked or once it has been
    /// taken by Answer or dropped by Close. A null argument means the question was backed out of.
    /// </summary>
    private static Action<(bool oneCanvas, bool remember)?>? done;
    /// <summary>
    /// Only one card is tracked. Ask replaces it, and Close or the card's Closed handler clears it.
    /// </summary>
    public static LayoutChoiceWindow? Showing { get; private set; }
    public static bool IsOpen => Showing is not null;

    public static void Ask(
        Window? over,
        ImportKind kind,
        int count,
        bool start,
        Action<(bool oneCanvas, bool remember)?> finished
    )
    {
        // Any question already open is closed first, and its callback is dropped without being
        // called.
        Close();
        var c = new LayoutChoiceView(kind, count, start);
        var card = new LayoutChoiceWindow(over, c);
        done = finished;
        Showing = card;
        // The card only clears Showing if it is still the current card, so an older card closing
        // late cannot unset a newer one.
        card.Closed += (_, _) =>
        {
            if (Showing == card)
                Showing = null;
        };
        AppLog.Write($"import: asking one canvas or one each ({ImportKinds.Count(kind, count)})");
        // Under autopilot the card is built and registered but never shown, so the question stays
        // pending until Answer or Close runs.
        if (Updates.IsAutopilot)
            return;
        if (over is not null && over.IsVisible)
        {
            card.Owner = over;
            card.Follow();
        }
        else
        {
            // With no visible owner, the card is centred in the work area and kept at least 20 px
            // from each edge. For example, a 1920x1040 area gives 1100x760 placed at left+410,
            // top+140, and a 1000-wide area gives a width of 960.
            var work = SystemParameters.WorkArea;
            card.Width = Math.Min(1100, work.Width - 40);
            card.Height = Math.Min(760, work.Height - 40);
            card.Left = work.Left + (work.Width - card.Width) / 2;
            card.Top = work.Top + (work.Height - card.Height) / 2;
            // Corner radius 8 goes to FillWindow, which rounds the shade's bottom corners and
            // sizes the card to the new width.
            c.FillWindow(card.Width, card.Height, 8);
        }
        // The card starts transparent and fades in. When client-area animation is off, the 0.01 s
        // fade is effectively instant.
        card.Opacity = 0;
        card.Show();
        card.Activate();
        // Focus starts on whichever radio `start` checked, so arrow keys and Enter act straight
        // away.
        Keyboard.Focus(c.OneCanvas ? c.OneButton : (UIElement)c.EachButton);
        card.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(
                0,
                1,
                TimeSpan.FromSeconds(SystemParameters.ClientAreaAnimation ? 0.18 : 0.01)
            )
        );
    }

    public static void Answer((bool oneCanvas, bool remember)? answer)
    {
        // The callback is taken and cleared before Close. Close also clears it before closing the
        // window, so any Answer that runs again while the window closes (through Gone) finds no
        // callback, and the caller is called only once.
        var resume = done;
        done = null;
        Close();
        // The callback runs after the card is gone. Null means Back, Escape, a click on the shade,
        // or the window going away.
        resume?.Invoke(answer);
    }

    public static void Close()
    {
        // State is cleared before the window closes, so handlers that run during the close see no
        // open question.
        var window = Showing;
        Showing = null;
        done = null;
        window?.Close();
    }
}

// The layout question in a card that floats over the window it chooses for.
internal sealed class LayoutChoiceWindow : OverWindow
{
    public LayoutChoiceView View { get; }

    public LayoutChoiceWindow(Window? over, LayoutChoiceView view)
        : base(over, ImportLayoutRules.WindowTitle(view.Kind), view)
    {
        View = view;
        // The answer is read when Import is pressed, not when the window is built. An
        // indeterminate remember box counts as not remembered.
        View.Imported = () =>
            ImportLayoutChoice.Answer((View.OneCanvas, View.RememberBox.IsChecked ?? false));
        View.Back = () => ImportLayoutChoice.Answer(null);
        // PreviewKeyDown tunnels from the window, so keys that Press handles never reach the
        // focused control.
        PreviewKeyDown += (_, e) =>
        {
            if (Press(e.Key, Keyboard.Modifiers))
                e.Handled = true;
        };
    }

    /// <summary>
    /// Closing by any other route still answers null. When Answer or Close caused the close, the
    /// callback is already cleared and nothing more happens.
    /// </summary>
    protected override void Gone() => ImportLayoutChoice.Answer(null);

    protected override void Fill(double width, double height, double corner) =>
        View.FillWindow(width, height, corner);

    // Escape goes back. Enter imports unless a button in this window has focus, so that button's
    // own press wins. Left and right on a radio pick and move between the cards.
    internal bool Press(Key key, ModifierKeys mods = ModifierKeys.None)
    {
        // Any modifier makes the key pass through untouched, so Shift+Enter or Ctrl+Left keep
        // their normal meaning.
        if (mods != ModifierKeys.None)
            return false;
        if (key == Key.Escape)
        {
            View.Back?.Invoke();
            return true;
        }
        var focused = Keyboard.FocusedElement as DependencyObject;
        if (key == Key.Enter)
        {
            // A focused button in this window handles Enter itself, so Back stays Back. A button
            // focused in another window does not block the import.
            if (focused is System.Windows.Controls.Button && Window.GetWindow(focused) == this)
                return false;
            View.Imported?.Invoke();
            return true;
        }
        // Left always picks the one-canvas radio and Right the each-canvas radio, whichever radio
        // has focus. For example, Right on the one-canvas radio checks and focuses the other.
        // Arrows on the checkbox or the buttons are left alone.
        if ((key == Key.Left || key == Key.Right) && focused is System.Windows.Controls.RadioButton)
        {
            var target = key == Key.Left ? View.OneButton : View.EachButton;
            target.IsChecked = true;
            Keyboard.Focus(target);
            return true;
        }
        return false;
    }
}

// The question itself, the two options, and a remember toggle.
internal sealed class LayoutChoiceView : Grid
{
    public ImportKind Kind { get; }
    public int Count { get; }
    public Border Shade { get; }
    public Border Card { get; }
    public TextBlock Heading { get; }
    public System.Windows.Controls.RadioButton OneButton { get; }
    public System.Windows.Controls.RadioButton EachButton { get; }
    public Border OneOption { get; }
    public Border EachOption { get; }
    public System.Windows.Controls.CheckBox RememberBox { get; }
    public System.Windows.Controls.Button BackButton { get; }
    public System.Windows.Controls.Button ImportButton { get; }

    /// <summary>
    /// True only when the radio is checked; false or indeterminate both mean a canvas each.
    /// </summary>
    public bool OneCanvas => OneButton.IsChecked == true;
    public Action? Imported { get; set; }
    public Action? Back { get; set; }

    public LayoutChoiceView(ImportKind kind, int count, bool start)
    {
        Kind = kind;
        Count = count;
        Func<double, SolidColorBrush> white = PdfImportView.White;
        // Translucent black layer behind the card, filling the whole view.
        Shade = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)),
        };
        Shade.MouseLeftButtonUp += (_, e) =>
        {
            // Back is called only when the press lands on the shade itself.
            if (e.OriginalSource == Shade)
                Back?.Invoke();
        };
        Children.Add(Shade);
        var stack = new StackPanel();
        Heading = new TextBlock
        {
            Text = ImportLayoutRules.Question(kind, count),
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            FontFamily = Theme.Ui,
            TextWrapping = TextWrapping.Wrap,
        };
        // The question is marked as the top heading for screen readers.
        System.Windows.Automation.AutomationProperties.SetHeadingLevel(
            Heading,
            System.Windows.Automation.AutomationHeadingLevel.Level1
        );
        stack.Children.Add(Heading);
        stack.Children.Add(
            new TextBlock
            {
                Text = "You can change this any time from the menu at the bottom.",
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Foreground = white(0.72),
                FontFamily = Theme.Ui,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 22),
            }
        );
        // A fresh group name per view keeps the two radios exclusive with each other only, and not
        // with radios in any other view that shares a name.
        var group = "import-layout-" + Guid.NewGuid().ToString("N");
        (OneOption, OneButton) = Option(one: true, group);
        (EachOption, EachButton) = Option(one: false, group);
        (start ? OneButton : EachButton).IsChecked = true;
        // Two equal star columns with an 18 px gap. OneOption stays in column 0 by default, and
        // EachOption goes to column 2.
        var cards = new Grid();
        cards.ColumnDefinitions.Add(
            new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
            }
        );
        cards.ColumnDefinitions.Add(
            new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(18) }
        );
        cards.ColumnDefinitions.Add(
            new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
            }
        );
        System.Windows.Controls.Grid.SetColumn(EachOption, 2);
        cards.Children.Add(OneOption);
        cards.Children.Add(EachOption);
        stack.Children.Add(cards);
        // The remember box fills the star column, and the buttons take the auto-sized right
        // column.
        var row = new Grid { Margin = new Thickness(0, 22, 0, 0) };
        row.ColumnDefinitions.Add(
            new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
            }
        );
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        RememberBox = new System.Windows.Controls.CheckBox
        {
            Style = SettingsWindow.InputStyleFor(
                SettingsWindow.Palette.DarkLook,
                typeof(System.Windows.Controls.CheckBox)
            ),
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(4, 0, 0, 0),
            Content = new TextBlock
            {
                Text = "Remember my choice",
                FontFamily = Theme.Ui,
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
            },
        };
        System.Windows.Automation.AutomationProperties.SetName(RememberBox, "Remember my choice");
        row.Children.Add(RememberBox);
        // Both button lambdas read Back and Imported when pressed, so the handlers that
        // LayoutChoiceWindow assigns after construction are the ones that run.
        BackButton = PdfImportView.Glass("Back", () => Back?.Invoke());
        System.Windows.Automation.AutomationProperties.SetHelpText(
            BackButton,
            ImportLayoutRules.BackHelp(kind)
        );
        ImportButton = PdfImportView.Pill(
            ImportKinds.ImportTitle(kind, count),
            PdfImportView.Butter,
            PdfImportView.Ink,
            () => Imported?.Invoke()
        );
        ImportButton.Margin = new Thickness(12, 0, 0, 0);
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
        };
        buttons.Children.Add(BackButton);
        buttons.Children.Add(ImportButton);
        System.Windows.Controls.Grid.SetColumn(buttons, 1);
        row.Children.Add(buttons);
        stack.Children.Add(row);
        // MaxWidth 760 matches the cap that FillWindow puts on Card.Width.
        Card = new Border
        {
            Child = stack,
            Padding = new Thickness(30),
            CornerRadius = new CornerRadius(22),
            Background = new SolidColorBrush(Panel),
            BorderBrush = white(0.2),
            BorderThickness = new Thickness(1),
            MaxWidth = 760,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 30,
                ShadowDepth = 12,
                Opacity = 0.45,
                Direction = 270,
            },
        };
        System.Windows.Automation.AutomationProperties.SetName(
            Card,
            ImportLayoutRules.WindowTitle(kind)
        );
        // When the window is shorter than the card, the card scrolls vertically. Horizontal
        // scrolling is off so the width bounds text wrapping. The scroller itself never takes
        // focus.
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = new Border
            {
                Child = Card,
                Padding = new Thickness(16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Children.Add(scroller);
        System.Windows.Automation.AutomationProperties.SetName(this, ImportLayoutRules.WindowTitle(kind));
    }

    // One of the two cards: the picture up top so the choice is plain without reading, then the
    // radio with its title and detail below it.
    private (Border card, System.Windows.Controls.RadioButton radio) Option(bool one, string group)
    {
        Func<double, SolidColorBrush> white = PdfImportView.White;
        // `title` holds the one-canvas title and is used only when `one` is set.
        var title = ImportLayoutRules.OneTitle(Kind);
        var detail = one ? ImportLayoutRules.OneDetail(Kind) : ImportLayoutRules.EachDetail(Kind);
        var titleText = new TextBlock
        {
            Text = one ? title : ImportLayoutRules.EachTitle(Kind),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            FontFamily = Theme.Ui,
            TextWrapping = TextWrapping.Wrap,
        };
        var detailText = new TextBlock
        {
            Text = detail,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            Foreground = white(0.72),
            FontFamily = Theme.Ui,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };
        var body = new StackPanel { Children = { titleText, detailText } };
        var radio = new System.Windows.Controls.RadioButton
        {
            GroupName = group,
            Content = body,
            Style = SettingsWindow.InputStyleFor(
                SettingsWindow.Palette.DarkLook,
                typeof(System.Windows.Controls.RadioButton)
            ),
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 14, 0, 0),
        };
        // Screen readers get the option's title as its name and its detail as help text.
        System.Windows.Automation.AutomationProperties.SetName(radio, titleText.Text);
        System.Windows.Automation.AutomationProperties.SetHelpText(radio, detail);
        // The Viewbox scales the fixed 320x170 picture uniformly to 170 px high.
        var picture = new System.Windows.Controls.Viewbox
        {
            Child = Picture(one, Kind),
            Height = 170,
            Stretch = Stretch.Uniform,
        };
        var content = new StackPanel { Children = { picture, radio } };
        var card = new Border
        {
            Child = content,
            Padding = new Thickness(18),
            CornerRadius = new CornerRadius(16),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Text wrap width is the card width less its 18 px padding on both sides and a further 24
        // and 6, with a floor of 60. For example, a 350-wide card wraps text at 284.
        card.SizeChanged += (_, e) =>
        {
            var wrap = Math.Max(60, e.NewSize.Width - 36 - 24 - 6);
            titleText.MaxWidth = wrap;
            detailText.MaxWidth = wrap;
        };
        // A checked card gets a 3 px butter border with 16 px padding, and an unchecked card gets
        // 1 px with 18. Both add up to 19 px, so the content does not shift when the selection
        // changes.
        void Repaint()
        {
            var on = radio.IsChecked == true;
            card.Background = white(on ? 0.12 : 0.05);
            card.BorderBrush = on ? new SolidColorBrush(PdfImportView.Butter) : white(0.18);
            card.BorderThickness = new Thickness(on ? 3 : 1);
            card.Padding = new Thickness(on ? 16 : 18);
            card.Effect = on
                ? new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = PdfImportView.Butter,
                    BlurRadius = 18,
                    ShadowDepth = 0,
                    Opacity = 0.35,
                }
                : null;
        }
        // Checking one radio unchecks the other in its group, so handling both events repaints
        // both cards.
        radio.Checked += (_, _) => Repaint();
        radio.Unchecked += (_, _) => Repaint();
        // Paints the initial unchecked state. The later IsChecked set in the constructor repaints
        // the chosen card.
        Repaint();
        // A click anywhere on the card selects its radio. The picture is not hit-testable, so
        // clicks on it reach the card.
        card.MouseLeftButtonUp += (_, _) => radio.IsChecked = true;
        return (card, radio);
    }

    // The preview of the choice: three pages on one board, or three boards with a page each, so
    // the two cards look different before anyone reads a word.
    internal static FrameworkElement Picture(bool one, ImportKind kind)
    {
        // `aspect` is page width over height, since Page computes width as height × aspect.
        var aspect = ImportLayoutRules.PictureAspect(kind);
        var host = new Grid { Width = 320, Height = 170 };
        if (one)
        {
            // One 320x156.4 board holding three pages. Page height is the smaller of 62% of the
            // board height and a third of the width left after 48 px. For example, aspect 0.75
            // gives 96.97 high and 72.7 wide, and aspect 1.5 gives 60.4 high and 90.7 wide. Either
            // way, three pages plus the 24 px of margins fit inside 320.
            var boardSize = new Size(Math.Min(320, 357), 156.4);
            var height = Math.Min(boardSize.Height * 0.62, (boardSize.Width - 48) / 3 / aspect);
            host.Children.Add(Board(boardSize));
            var row = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            for (var n = 0; n < 3; n++)
            {
                var page = Page(n, height, aspect);
                page.Margin = new Thickness(n == 0 ? 0 : 12, 0, 0, 0);
                row.Children.Add(page);
            }
            host.Children.Add(row);
        }
        else
        {
            // Three boards share 296 px, so each is 98.67 wide and min(156.4, 118.4) = 118.4 high.
            // With the two 12 px margins the row fills exactly 320. For example, aspect 0.75 gives
            // pages 78.1 high and 58.6 wide.
            var boardWidth = (320.0 - 24) / 3;
            var boardSize = new Size(boardWidth, Math.Min(156.4, boardWidth * 1.2));
            var height = Math.Min(boardSize.Height * 0.66, boardSize.Width * 0.74 / aspect);
            var row = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            for (var n = 0; n < 3; n++)
            {
                var board = new Grid { Margin = new Thickness(n == 0 ? 0 : 12, 0, 0, 0) };
                board.Children.Add(Board(boardSize));
                var page = Page(n, height, aspect);
                page.HorizontalAlignment = HorizontalAlignment.Center;
                page.VerticalAlignment = VerticalAlignment.Center;
                board.Children.Add(page);
                row.Children.Add(board);
            }
            host.Children.Add(row);
        }
        // The picture does not take mouse hits, so clicks fall through to the option card.
        host.IsHitTestVisible = false;
        return host;
    }

    /// <summary>
    /// Dashed, rounded, faintly filled rectangle that stands for a canvas, centred in its cell.
    /// </summary>
    private static System.Windows.Shapes.Rectangle Board(Size size) =>
        new()
        {
            Width = size.Width,
            Height = size.Height,
            RadiusX = 10,
            RadiusY = 10,
            StrokeThickness = 1.5,
            StrokeDashArray = [3.3, 2.7],
            Fill = new SolidColorBrush(Color.FromArgb(46, 238, 234, 248)),
            Stroke = PdfImportView.White(0.45),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

    // One picture page: a rounded rectangle holding a heading mark and a few body lines, with its
    // number in the corner.
    private static FrameworkElement Page(int n, double height, double aspect)
    {
        var width = height * aspect;
        // An aspect above 1 draws a dark page with a butter heading and two body lines. Otherwise
        // the page is white with a grey heading and five grey lines.
        var landscape = aspect > 1;
        var page = new Grid
        {
            Width = width,
            Height = height,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 6,
                ShadowDepth = 2,
                Opacity = 0.35,
                Direction = 270,
            },
        };
        page.Children.Add(
            new System.Windows.Shapes.Rectangle
            {
                RadiusX = 3,
                RadiusY = 3,
                Fill = landscape
                    ? new SolidColorBrush(Color.FromRgb(46, 42, 90))
                    : Brushes.White,
            }
        );
        // The inner margin is 10% of the page width, but never below 3, so tiny pages keep their
        // lines inside the edge.
        var stack = new StackPanel { Margin = new Thickness(Math.Max(3, width * 0.1)) };
        var gap = Math.Max(2, height * 0.06);
        stack.Children.Add(
            new System.Windows.Shapes.Rectangle
            {
                Width = width * 0.55,
                Height = Math.Max(2, height * 0.08),
                RadiusX = 1,
                RadiusY = 1,
                HorizontalAlignment = HorizontalAlignment.Left,
                Fill = landscape
                    ? new SolidColorBrush(PdfImportView.Butter)
                    : new SolidColorBrush(Color.FromRgb(89, 89, 89)),
            }
        );
        // Body lines alternate between 78% and 62% of the page width.
        for (var line = 0; line < (landscape ? 2 : 5); line++)
        {
            stack.Children.Add(
                new System.Windows.Shapes.Rectangle
                {
                    Width = width * (line % 2 == 0 ? 0.78 : 0.62),
                    Height = Math.Max(1.5, height * 0.045),
                    RadiusX = 1,
                    RadiusY = 1,
                    Margin = new Thickness(0, gap, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Fill = landscape
                        ? PdfImportView.White(0.7)
                        : new SolidColorBrush(Color.FromRgb(191, 191, 191)),
                }
            );
        }
        page.Children.Add(stack);
        // Pages are numbered from 1 and formatted with the invariant culture, so digits do not
        // depend on the user's locale.
        page.Children.Add(
            new TextBlock
            {
                Text = (n + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontSize = Math.Max(8, height * 0.13),
                FontWeight = FontWeights.Bold,
                FontFamily = Theme.Ui,
                Foreground = landscape
                    ? PdfImportView.White(0.8)
                    : new SolidColorBrush(Color.FromRgb(115, 115, 115)),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, Math.Max(2, width * 0.06), Math.Max(1, width * 0.03)),
            }
        );
        return page;
    }

    /// <summary>
    /// Sizes the view to the window. Negative sizes clamp to 0, and the card width is the window
    /// width less 56, capped at 760. For example, 700 gives 644 and 1100 gives 760. Only the
    /// shade's bottom corners are rounded, to the given corner.
    /// </summary>
    public void FillWindow(double width, double height, double corner)
    {
        Width = Math.Max(0, width);
        Height = Math.Max(0, height);
        Shade.CornerRadius = new CornerRadius(0, 0, corner, corner);
        Card.Width = Math.Max(0, Math.Min(760, width - 32 - 24));
    }

    /// <summary>
    /// Dark violet background of the main card.
    /// </summary>
    private static readonly Color Panel = Color.FromRgb(36, 19, 92);
}
