using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TormeTec.App.Capture;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.Core;
using static TormeTec.Core.Shelves;
using ControlTemplate = System.Windows.Controls.ControlTemplate;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace TormeTec.App.Projects.Shared;

/// <summary>
/// Where to put a shot you already took. This card only answers; the caller does
/// the move. The list is the same <see cref="ProjectStrip"/> the canvas rail uses.
/// The place that comes back is <see cref="FeedbackConfirm.PlaceFor(string)"/> of the
/// picked row; Cancel, Esc, the outside shade and closing the card all answer null.
/// <see cref="Ask"/> builds and shows the card, waits for its pick, and hands the
/// place back.
/// </summary>
internal sealed class ProjectPicker : Window, IOutsideCancel
{
    /// <summary>The card's width.</summary>
    public const double CardWidth = 480;

    /// <summary>The list stops growing here.</summary>
    public const double ListMost = 340;

    /// <summary>The height of the sky strip over the heading.</summary>
    public const double HillsHeight = 84;

    /// <summary>The card's corner.</summary>
    public const double Corner = 22;

    /// <summary>The foot's side inset.</summary>
    public const double Side = 20;

    /// <summary>The gap between the buttons.</summary>
    public const double Gap = 10;

    /// <summary>The new-project button's label, also its automation name.</summary>
    public const string NewTitle = "New Project…";

    /// <summary>The Save face's horizontal padding, counted when measuring its words.</summary>
    private const double SavePadding = 32;

    private static readonly System.Windows.Media.Color Night = ImmediateSubmitCardView.Night;

    /// <summary>The Save button's line: "Save to" and the destination's name,
    /// or the bare "Save" when the id names nothing known.</summary>
    public static string SaveTitleFor(string id)
    {
        // A null id is the All shots place, so it never falls back to the bare "Save".
        if (id == null) return "Save to All shots";
        // Local shelf projects are looked up first, then the shared store, which may be absent.
        var name = ShelfStore.Projects.FirstOrDefault(p => p.Id == id)?.Name ?? Sharing.Store?.ProjectById(id)?.Name;
        return name != null ? "Save to " + name : "Save";
    }

    /// <summary>
    /// This goes through Finish, so it does nothing once the card has answered.
    /// </summary>
    public void CancelFromOutside() => Finish(null);

    /// <summary>The picker that's open right now, or null.</summary>
    public static ProjectPicker? Showing { get; private set; }

    private readonly TextBlock saveWords;
    private readonly Action<FeedbackConfirm.Place?> answer;
    private readonly Action? newProject;
    /// <summary>
    /// answered lets only the first of Finish and NewProject act. closed keeps Close from being
    /// called on a window that is already closing.
    /// </summary>
    private bool answered, closed;

    // The strip is the canvas rail in pick mode; its clicks answer this card.
    public ProjectStrip Strip { get; }
    public Button CancelButton { get; }
    public Button SaveButton { get; }

    /// <summary>The Save button's line as it stands.</summary>
    public string SaveTitle => saveWords.Text;
    public Button? NewButton { get; }
    public Grid Foot { get; }
    public TextBlock HeadingText { get; }
    public TextBlock MessageText { get; }
    public Border Card { get; }

    public ProjectPicker(int count, Theme look, IReadOnlyDictionary<string, int> counts,
        Action<FeedbackConfirm.Place?> answer, Action? newProject = null) : base()
    {
        this.answer = answer;
        this.newProject = newProject;
        var dark = look.Dark;
        var ink = dark ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(18, 18, 23);
        var inkMuted = dark ? System.Windows.Media.Color.FromRgb(184, 184, 184) : System.Windows.Media.Color.FromRgb(97, 97, 97);
        var white = dark ? System.Windows.Media.Color.FromRgb(33, 31, 36) : System.Windows.Media.Colors.White;

        Title = "TormeTec™";
        // The 28 is the 14-wide margin on each side of the content border, which leaves room for
        // the drop shadow: 480 + 28 = 508.
        Width = CardWidth + 28;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;    // the owner's centre, else the screen's
        TextElement.SetFontFamily(this, Theme.Ui);

        // The sky strip on top, with the step capsule in its corner.
        var sky = new System.Windows.Controls.Grid { Height = HillsHeight };
        sky.Children.Add(ProjectWizardView.Sky(dark, CardWidth, HillsHeight));
        var step = ProjectWizardView.Capsule(new TextBlock
        {
            Text = "Move to another project",
            FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
        }, null);
        step.HorizontalAlignment = HorizontalAlignment.Left;
        step.VerticalAlignment = VerticalAlignment.Top;
        step.Margin = new Thickness(16);
        sky.Children.Add(step);

        // Heading, message.
        HeadingText = new TextBlock { Text = FeedbackWords.MoveHeading(count), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Theme.B(ink), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None };
        AutomationProperties.SetHeadingLevel(HeadingText, AutomationHeadingLevel.Level1);
        MessageText = new TextBlock { Text = "Nothing is sent to the TormeTec™ team.", FontSize = 13, Foreground = Theme.B(inkMuted), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None, Margin = new Thickness(0, 4, 0, 0) };

        var header = new StackPanel { Margin = new Thickness(24, 16, 24, 8), Children = { HeadingText, MessageText } };

        // The list — the canvas rail's own shared strip. A pick answers with its place.
        Strip = ProjectStrip.MakePicker(look, counts, CardWidth - 2 * Gap,
            id => Finish(FeedbackConfirm.PlaceFor(id)), () => Finish(null));
        Strip.Background = Theme.B(white);
        Strip.Margin = new Thickness(Gap, 0, Gap, 0);
        Strip.MaxHeight = ListMost;
        Strip.VerticalAlignment = VerticalAlignment.Top;

        // The foot — cancel on the left, the new door and Save on the right.
        var cancelStyle = (System.Windows.Style)SettingsWindow.ControlLooksFor(dark ? SettingsWindow.Palette.DarkLook : SettingsWindow.Palette.LightLook)[typeof(Button)];
        CancelButton = new Button { Style = cancelStyle, Content = "Cancel",
            IsCancel = true,
            MinWidth = 80, Height = 36, Padding = new Thickness(16, 0, 16, 0), FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Left };
        CancelButton.Click += (_, _) => Finish(null);

        if (newProject != null)
        {
            // A plus icon, then the label.
            var new_ = new Button { Style = cancelStyle, Height = 36, Padding = new Thickness(12, 0, 14, 0),
                FontSize = 14, Margin = new Thickness(0, 0, Gap, 0),
                Content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = {
                    new TextBlock { Text = "\uE710", FontFamily = Theme.Icons, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 8, 0) },
                    new TextBlock { Text = NewTitle, VerticalAlignment = VerticalAlignment.Center },
                } } };
            NewButton = new_;
            AutomationProperties.SetName(NewButton, NewTitle);
            AutomationProperties.SetHelpText(NewButton, "Makes a new project for it");
            new_.Click += (_, _) => NewProject();
        }

        // Save — a filled capsule whose words say where it saves, or the bare
        // "Save" where those don't fit.
        saveWords = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.None, TextWrapping = TextWrapping.NoWrap };
        // The drop shadow in the button's own fill.
        var fill = ImmediateSubmitCardView.ButtonFill;
        var saveFace = new Border { MinHeight = 36, MinWidth = 96, CornerRadius = new CornerRadius(18), Background = new System.Windows.Media.SolidColorBrush(fill),
            Padding = new Thickness(16, 0, 16, 0),
            Effect = new DropShadowEffect { Color = fill, Opacity = 0.25, BlurRadius = 8, ShadowDepth = 1, Direction = 270 },
            Child = saveWords };
        // The template is only a ContentPresenter, so the button draws nothing but saveFace. Hover
        // is therefore done by hand below.
        var save = new Button { IsDefault = true, Cursor = Cursors.Hand, Content = saveFace,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) }, FocusVisualStyle = KeyboardReach.CapsuleRing() };
        SaveButton = save;
        AutomationProperties.SetHelpText(SaveButton, "Moves it to the project picked in the list");
        // Save does not answer by itself. It asks the strip to pick its highlighted row, and that
        // pick reaches Finish through the strip's callback.
        save.Click += (_, _) => Strip.PickPicked();
        save.MouseEnter += (_, _) => saveFace.Background = new System.Windows.Media.SolidColorBrush(ImmediateSubmitCardView.HoverFill);
        save.MouseLeave += (_, _) => saveFace.Background = new System.Windows.Media.SolidColorBrush(fill);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right };
        if (NewButton != null)
            actions.Children.Add(NewButton);
        actions.Children.Add(save);
        Foot = new Grid { Margin = new Thickness(Side, 14, Side, Side) };
        Foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(actions, 1);
        actions.Margin = new Thickness(Gap, 0, 0, 0);
        Foot.Children.Add(CancelButton);
        Foot.Children.Add(actions);
        // The Save words are fitted once now and again each time the highlighted row moves.
        PlaceSave();
        Strip.PickMoved += _ => PlaceSave();

        var inside = new StackPanel { Children = { sky, header, Strip, Foot } };
        // Clipping to the rounded corner keeps the sky strip's square corners inside the card's
        // rounded border.
        inside.SizeChanged += (_, e) => inside.Clip = new System.Windows.Media.RectangleGeometry(new Rect(e.NewSize), Corner, Corner);
        Card = new Border { Width = CardWidth, CornerRadius = new CornerRadius(Corner),
            Background = Theme.B(white),
            Child = inside };
        // Tab and Ctrl+Tab cycle inside the card instead of leaving it.
        KeyboardNavigation.SetTabNavigation(Card, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(Card, KeyboardNavigationMode.Cycle);
        Content = new Border { Margin = new Thickness(14), Child = Card,
            Effect = new DropShadowEffect { Color = Night, BlurRadius = 24, ShadowDepth = 4, Opacity = 0.30, Direction = 270 } };
        AutomationProperties.SetName(this, FeedbackWords.MoveHeading(count));

        // Esc cancels.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Handled in preview, so the Cancel button's own Esc does not fire as well.
                e.Handled = true;
                Finish(null);
            }
        };
        // closed is set first so Finish does not call Close again. Showing is cleared only if it
        // still points at this card, since a newer card may have replaced it. Closing without an
        // answer (owner gone, system close) still answers null.
        Closed += (_, _) => { closed = true; if (ReferenceEquals(Showing, this)) Showing = null; Finish(null); };
    }

    /// <summary>
    /// Fits the Save button's words: the destination's line where it fits in
    /// <see cref="SaveRoom"/>, else the bare "Save".
    /// </summary>
    private void PlaceSave()
    {
        // Width of the text plus SavePadding, the face's 16 on each side.
        double Words(string text) => new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(saveWords.FontFamily, saveWords.FontStyle, saveWords.FontWeight, saveWords.FontStretch),
            saveWords.FontSize, System.Windows.Media.Brushes.White, 1.0).WidthIncludingTrailingWhitespace + SavePadding;

        var line = SaveTitleFor(Strip.PickedId);
        var take = SaveRoom;
        // For example, 300 wide of text gives 300 + 32 + 2 = 334, which must not exceed SaveRoom.
        var width = Words(line) + 2;                    // measure jitter
        saveWords.Text = width <= take ? line : "Save";
        // The button is capped at the room even when the bare "Save" is shown.
        SaveButton.MaxWidth = take;
        AutomationProperties.SetName(SaveButton, saveWords.Text);
    }


    /// <summary>What Save can afford — the card's 440-wide body less the cancel
    /// button and, when there is one, the new-project button, each with its gap.</summary>
    public double SaveRoom
    {
        get
        {
            // Measure is invalidated first so a stale DesiredSize is not reused. MinWidth counts
            // even before layout, so Cancel takes at least 80. With no New button that leaves 440
            // - 80 - 10 = 350.
            static double Wide(FrameworkElement e)
            {
                e.InvalidateMeasure();
                e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                return Math.Max(e.DesiredSize.Width, e.MinWidth);
            }
            var width = (CardWidth - 2 * Side) - Wide(CancelButton) - Gap;
            return width - (NewButton is { } more ? Wide(more) + Gap : 0);     // the new-project door, when there is one
        }
    }

    /// <summary>
    /// New Project: hands over to the caller's new-project door and closes the card.
    /// </summary>
    internal void NewProject()
    {
        // NewProject and Finish share answered. After New Project the caller's answer is never
        // called; Ask learns of it through wantsNew instead.
        if (answered || newProject == null) return;
        answered = true;
        AppLog.Write("feedback: the project picker opens New Project");
        newProject();
        if (!closed && IsLoaded) Close();
    }

    private void Finish(FeedbackConfirm.Place? place)
    {
        if (answered) return;
        answered = true;
        AppLog.Write(place == null ? "feedback: the project picker was cancelled" : $"feedback: the project picker picked {place.Kind}");
        answer(place);
        if (!closed && IsLoaded) Close();
    }

    /// <summary>
    /// Builds and shows the card over a shade on the owner, waits for its answer,
    /// and hands back the place — null when cancelled. When New Project is chosen,
    /// the project wizard runs and its made project is the answer.
    /// </summary>
    public static FeedbackConfirm.Place? Ask(Window? over, int count)
    {
        // The card takes the look and counts of the canvas's rail, when there is one.
        Showing?.Close();
        var strip = (over as CanvasWindow)?.Projects;
        FeedbackConfirm.Place? chosen = null;
        var wantsNew = false;
        // Ask blocks here in a nested frame until one of the two callbacks ends it.
        var frame = new System.Windows.Threading.DispatcherFrame();
        var card = new ProjectPicker(count, strip?.Look ?? Theme.Current, strip?.CountsNow ?? new Dictionary<string, int>(),
            place => { chosen = place; frame.Continue = false; },
            newProject: () => { wantsNew = true; frame.Continue = false; });
        Showing = card;
        AppLog.Write($"feedback: the project picker shows {card.Strip.PickRowsForTest.Count} rows");
        // The shade is used only over a visible owner. Otherwise the card is centred on the screen
        // and kept on top.
        var backdrop = OwnerWindow.Usable(over is { IsVisible: true } ? over : null);
        if (backdrop != null)
        {
            var shade = SignInShade.ForCard(backdrop, "picker");
            shade.Clicked += card.CancelFromOutside;   // a click outside cancels
            card.Closed += (_, _) => shade.Close();
            // The owner closing cancels the card.
            backdrop.Closed += (_, _) => card.CancelFromOutside();
            shade.Show();
            // Owned by the shade, the card stays above it.
            card.Owner = shade;
        }
        else
        {
            card.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            card.Topmost = true;
        }
        card.Opacity = 0;
        card.Show();
        card.Activate();
        // Focus is queued at Input priority, so it runs after the show and activation have been
        // processed.
        card.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(card.Strip.FocusPicked));
        card.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1,
            new Duration(TimeSpan.FromSeconds(0.2)))
        { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        // This is skipped when an answer already came while the card was being shown.
        if (frame.Continue) System.Windows.Threading.Dispatcher.PushFrame(frame);
        // The wizard runs only after the picker's frame has ended.
        return wantsNew ? FromWizard(over, count) : chosen;
    }

    /// <summary>
    /// New Project from inside the picker: runs the project wizard and answers with
    /// the project it made, or null when it was cancelled or a wizard is already open.
    /// </summary>
    private static FeedbackConfirm.Place? FromWizard(Window? over, int count)
    {
        // With a wizard already open the answer is null, not a second wizard.
        if (ProjectWizard.IsOpen) return null;
        FeedbackConfirm.Place? made = null;
        var frame = new System.Windows.Threading.DispatcherFrame();
        var look = (over as CanvasWindow)?.Projects.Look.Dark ?? Theme.Current.Dark;
        ProjectWizard.Show(over is { IsVisible: true } ? over : null, look,
            result => { made = result.Shared ? FeedbackConfirm.Place.Shared(result.Id) : FeedbackConfirm.Place.Private(result.Id); frame.Continue = false; },
            ProjectWizardModel.Start.Create, null, null, null, null, null, new ProjectWizard.Moving(count, System.Array.Empty<ImageSource>()),
            () => frame.Continue = false);
        var wiz = ProjectWizard.Showing;
        // If Show opened nothing, pushing the frame would wait with nothing left to end it.
        if (wiz == null) return null;
        // Closing the wizard also ends the wait. made stays null unless a result came first.
        wiz.Closed += (_, _) => frame.Continue = false;
        if (frame.Continue) System.Windows.Threading.Dispatcher.PushFrame(frame);
        AppLog.Write(made == null ? "feedback: New Project was cancelled" : $"feedback: New Project made {made.Kind}");
        return made;
    }
}
