/*
 * Shows a shared project in a borderless, transparent WPF window: a sky header with the project's
 * picture and caption, then an invite form with link and context switches for the project's owner,
 * or a read-only roster with a leave action for anyone else. The invite rows are a view of an
 * InviteCardModel: RowView objects in `rows` mirror `Rows.Rows` index for index, and they are
 * updated in place when the model raises Changed, RowsChanged or FocusAsked. Everything else is
 * rebuilt through Fill whenever the shared store raises Sharing.Changed, after every store call,
 * and while a copied link's label is showing. Store calls go through RunAsync, which sets `busy`,
 * clears the last error and turns a ProjectsFailure or a network exception into the banner text
 * that Status draws. Open closes any card it opened before, remembers the new one in Showing, and
 * centres it over a shade on its owner.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading.Tasks;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.Share;
using TormeTec.Core;
using static TormeTec.Core.SharedMerge;
namespace TormeTec.App.Projects.Shared;
/// <summary>
/// Inviting teammates to a shared project, and who's in it. The owner gets the invite form, the
/// invite link and the context switch; everyone else sees the roster and can leave. An error
/// lands as a banner above the roster.
/// </summary>
internal sealed class InviteCard : Window
{
    /// <summary>The width; height adapts to what is showing, up to the screen.</summary>
    public const double CardWidth = 500, Tallest = 760, Shortest = 460;
    /// <summary>
    /// Avatar is the side of the project picture, Hills is passed to the wizard's sky drawing, and
    /// Corner rounds both the card and the clip of everything inside it.
    /// </summary>
    public const double Avatar = 80, Hills = 112, Corner = 26;
    private const double FaceSize = 26;   // a person's face, in the invite rows and the roster
    /// <summary>
    /// 26 + 8 = 34, the width of the face column plus the gap before the text column in MakeRow, so
    /// the note, its label and the add button line up with the row fields.
    /// </summary>
    public const double RowIndent = FaceSize + 8;
    /// <summary>
    /// Project looks this id up in the store on every read, so each refill shows the store's
    /// current copy rather than one captured when the card opened.
    /// </summary>
    readonly string projectId;
    public bool Dark { get; }
    /// <summary>
    /// The rounded panel inside the shadowed outer border; Open animates its RenderTransform to
    /// lift it into place.
    /// </summary>
    public System.Windows.Controls.Border Card { get; }
    public InviteCardModel Rows { get; }
    public System.Windows.Controls.Button AddAnotherButton { get; }
    public System.Windows.Controls.ScrollViewer Middle => scroll;
    /// <summary>
    /// Set on the panel only; the font family is inherited, so every text element below it takes
    /// the UI font unless it sets its own.
    /// </summary>
    static void UseUiFont(FrameworkElement e) => TextElement.SetFontFamily(e, Theme.Ui);
    /// <summary>
    /// Chosen once in the constructor from `dark`; nothing changes them after that.
    /// </summary>
    readonly Color ink, soft, paper, chip, tileFill, edge, accentText;
    readonly System.Windows.Style buttonStyle, inputStyle;
    /// <summary>
    /// The capsule's words in the sky; FillHeader rewrites them on each refill from the project's
    /// role.
    /// </summary>
    readonly TextBlock pillText = new() { FontSize = 12.5, FontWeight = FontWeights.SemiBold,
        Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The constructor clips it to a rounded square; FillHeader swaps its child between a stored
    /// image, the project's initials, or a placeholder glyph.
    /// </summary>
    readonly System.Windows.Controls.Border picture = new() { Width = Avatar, Height = Avatar,
        CornerRadius = new CornerRadius(Avatar / 4) };
    readonly TextBlock caption;
    readonly FrameworkElement captionHolder;
    readonly ScrollViewer scroll;
    /// <summary>
    /// `body` holds the fixed slots that scroll. `rowsPanel` holds the row views and the dividers
    /// between them, which LayRows clears and lays out again.
    /// </summary>
    readonly System.Windows.Controls.StackPanel body = new() { Margin = new Thickness(8, 6, 8, 6) }, rowsPanel = new();
    /// <summary>
    /// The view side of Rows.Rows: entry i always belongs to model row i, and RefreshRows lays them
    /// out again whenever the two counts differ.
    /// </summary>
    readonly List<RowView> rows = new();
    /// <summary>
    /// The rows, the add button and the note; FillNow shows it only when the signed-in person owns
    /// the project.
    /// </summary>
    readonly FrameworkElement inviteBlock;
    readonly System.Windows.Controls.TextBox note, domain;
    readonly System.Windows.Controls.Grid domainHolder;
    /// <summary>
    /// Each host is a fixed slot in `body`, and FillNow only swaps their Child, so the order set in
    /// the constructor holds across refills.
    /// </summary>
    readonly System.Windows.Controls.Border titleHost = new(), statusHost = new(), peopleHost = new(), linkHost = new(),
        contextHost = new(), seesHost = new(), footHost = new();
    readonly TextBlock peopleHeading;
    /// <summary>
    /// Null when there is no store or the project is no longer in it; FillNow then shows only a
    /// gone message and a footer.
    /// </summary>
    TormeTec.Core.SharedProjects.Project? Project => Sharing.Store?.ProjectById(projectId);
    /// <summary>
    /// `error` is the banner text from the last failed store call, and `sentTo` names who the last
    /// successful invite went to. Status reads both, and an error hides the sent line.
    /// </summary>
    string? error, sentTo;
    /// <summary>
    /// `invitesHeld` comes from a ProjectsFailure and adds a copy-link button under the banner.
    /// `busy` is true while a RunAsync call is running. `copied` flips the copy buttons' words for
    /// 1.5 s. `syncing` marks writes from the model into the boxes, so their TextChanged handlers
    /// don't report them back as typing.
    /// </summary>
    bool invitesHeld, busy, copied, syncing;
    /// <summary>
    /// The text block inside the latest PrimaryButton, so RefreshRows can relabel Send as rows
    /// change without rebuilding the footer.
    /// </summary>
    System.Windows.Controls.TextBlock? sendWords;

    public const double RingRoom = 8;
    /// <summary>
    /// The card Open made last; its Closed handler clears this only while it is still the one
    /// stored.
    /// </summary>
    public static InviteCard? Showing { get; private set; }
    /// <summary>
    /// The card's height limit is the owner's content height less 48, or the work area's height
    /// less 48 when there is no usable owner or it has no height yet, clamped between Shortest and
    /// Tallest. For example, content 900 high gives 852, which becomes 760; content 300 high gives
    /// 252, which is raised to 460.
    /// </summary>
    public static InviteCard Open(Window owner, string project, bool dark = false)
    {
        // Closing the earlier card runs its Closed handler while Showing still points at it, so
        // the slot is empty before the new card is stored.
        Showing?.Close();
        var over = OwnerWindow.Usable(owner);
        var fromScreen = over?.Content is FrameworkElement screen && screen.ActualHeight > 0
            ? screen.ActualHeight - 48 : SystemParameters.WorkArea.Height - 48;
        var card = new InviteCard(project, dark, Math.Min(Tallest, Math.Max(Shortest, fromScreen)));
        AppLog.Write($"projects: share card for {project}");
        Showing = card;
        // Compared first, because a later Open may already have replaced Showing by the time this
        // card closes.
        card.Closed += (_, _) => { if (Showing == card) Showing = null; };
        if (over != null)
        {
            // A shade covers the owner. Clicking it closes the card, and closing the card closes
            // the shade; owning the card by the shade keeps the card above it.
            var shade = SignInShade.ForCard(over, "share card");
            shade.Clicked += card.Close;
            card.Closed += (_, _) => shade.Close();
            shade.Show();
            card.Owner = shade;
            // After the card's own math has placed the first measure, so this is ordered after
            // it; every later measure is a visible change.
            card.SizeChanged += (_, _) => card.CenterOver(over);
        }
        else card.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Starts fully transparent, then fades in over 0.24 s while the panel rises from 14 pixels
        // down, both with the same ease-out.
        card.Opacity = 0;
        card.Show();
        card.Activate();
        card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.24))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        var lift = new TranslateTransform(0, 14);
        card.Card.RenderTransform = lift;
        lift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(14, 0, TimeSpan.FromSeconds(0.24))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        return card;
    }
    /// <summary>
    /// Converts the top-left corner of the owner's content from device pixels into WPF units
    /// through TransformFromDevice, so Left and Top are right on scaled displays. For example,
    /// content 1000 wide and a card 528 wide (the 500 panel plus 14 of margin on each side) put the
    /// card 236 in from the content's left edge. It returns early if the content has no width yet
    /// or no presentation source.
    /// </summary>
    void CenterOver(Window over)
    {
        if (over.Content is not FrameworkElement screen || screen.ActualWidth <= 0
            || PresentationSource.FromVisual(screen)?.CompositionTarget is not { } c) return;
        var corner = c.TransformFromDevice.Transform(screen.PointToScreen(new Point(0, 0)));
        Left = corner.X + (screen.ActualWidth - ActualWidth) / 2;
        Top = corner.Y + (screen.ActualHeight - ActualHeight) / 2;
    }
    /// <summary>
    /// Builds the whole card once. `maxHeight` caps the panel and a `model` may come in already
    /// filled. The colours and styles are set before any Field call, because Field reads
    /// `inputStyle` and `soft`.
    /// </summary>
    public InviteCard(string project, bool dark = false, double maxHeight = Tallest, InviteCardModel? model = null)
    {
        projectId = project;
        Dark = dark;
        Rows = model ?? new InviteCardModel();
        Title = "TormeTec™";
        // Borderless and transparent so only the rounded, shadowed card shows. SizeToContent makes
        // the window follow the panel, whose MaxHeight is the only limit on height.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Light ink is a near-black and dark ink is white; `soft`, `paper`, `chip` and `tileFill`
        // follow the same choice.
        ink = dark ? Color.FromRgb(255, 255, 255) : Color.FromRgb(18, 18, 23);
        soft = dark ? Color.FromRgb(184, 184, 184) : Color.FromRgb(97, 97, 97);
        paper = dark ? Color.FromRgb(33, 31, 36) : Color.FromRgb(255, 255, 255);
        chip = dark ? Color.FromArgb(18, 255, 255, 255) : Color.FromRgb(243, 240, 253);
        tileFill = dark ? Color.FromArgb(13, 255, 255, 255) : Color.FromRgb(250, 249, 255);
        // Ink at alpha 20 of 255: a faint white line on dark and a faint near-black line on light.
        edge = Color.FromArgb(20, ink.R, ink.G, ink.B);
        // On dark, a light violet; on light, the shared button fill, so accent words match the
        // primary capsule.
        accentText = dark ? Color.FromRgb(184, 168, 245) : ButtonFill;
        var look = dark ? SettingsWindow.Palette.DarkLook : SettingsWindow.Palette.LightLook;
        // The button and input styles come from the settings window's looks for the same light or
        // dark choice, so controls here look like controls there.
        buttonStyle = (System.Windows.Style)SettingsWindow.ControlLooksFor(look)[typeof(Button)];
        inputStyle = SettingsWindow.InputStyleFor(look, typeof(TextBox));
        // The settings window's input looks, so the fields here match it.
        Resources.MergedDictionaries.Add(SettingsWindow.InputLooksFor(look));
        // People to suggest, unless the card's model came seeded with them.
        if (Rows.People.Count == 0)
            Rows.People = InviteCardModel.Suggestable(InviteCardModel.Inside(Project),
                ProjectWizardModel.Collaborators(Sharing.Store));
        // The 188-high header grid: the drawn sky, the capsule pinned to the top left, and the
        // picture with its caption 72 down from the top.
        var sky = new Grid { Height = 188 };
        sky.Children.Add(ProjectWizardView.Sky(dark, CardWidth, Hills));
        // The same capsule the project wizard wears for its kicker.
        var pill = ProjectWizardView.Capsule(pillText);
        pill.HorizontalAlignment = HorizontalAlignment.Left; pill.VerticalAlignment = VerticalAlignment.Top;
        // 500 − 32 = 468, so the capsule keeps its 16 of margin on both sides however long its
        // words run.
        pill.Margin = new Thickness(16); pill.MaxWidth = CardWidth - 32;
        sky.Children.Add(pill);
        // Picture and caption first, the project this card is about; the invite form, when the
        // signed-in person may write one, is a column under it.
        var picHalo = new Grid { Width = Avatar, Height = Avatar };
        // The halo sits 5 past the picture on every side, with a radius of 80 / 4 + 4 = 24, and
        // carries the drop shadow so the picture's clip can't cut it.
        picHalo.Children.Add(new System.Windows.Controls.Border { Margin = new Thickness(-5),
            CornerRadius = new CornerRadius(Avatar / 4 + 4), Background = Theme.B(paper),
            Effect = new DropShadowEffect { Color = Night, Opacity = 0.35, BlurRadius = 24, ShadowDepth = 4, Direction = 270 } });
        // A radius of 80 / 4 = 20 matches the border's CornerRadius; without the clip, an image
        // child would draw square corners over the rounded background.
        picture.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, Avatar, Avatar), Avatar / 4, Avatar / 4);
        picHalo.Children.Add(picture);
        caption = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.Medium,
            Foreground = Theme.B(soft), TextAlignment = TextAlignment.Center };
        // Shrinks rather than runs past the card: a long project name or a long address still
        // has to fit the width it was given.
        captionHolder = new Viewbox { Child = caption, StretchDirection = StretchDirection.DownOnly, MaxWidth = CardWidth - 64,
            Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        // The 72 top margin sets the picture's height in the 188 sky, with the caption below it.
        var stack = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 72, 0, 0) };
        stack.Children.Add(picHalo);
        stack.Children.Add(captionHolder);
        sky.Children.Add(stack);
        // The click only asks the model for a row; the model's RowsChanged then makes LayRows
        // build the view for it.
        AddAnotherButton = ProjectWizardView.PurpleButton("\uE8FA", "Add another user", false, dark, 13.5);
        AddAnotherButton.HorizontalAlignment = HorizontalAlignment.Left;
        AddAnotherButton.Margin = new Thickness(RowIndent, 12, 0, 0);
        System.Windows.Automation.AutomationProperties.SetHelpText(AddAnotherButton, "Adds a row for one more person");
        AddAnotherButton.Click += (_, _) => Rows.AddRow();
        // The editable rows, with the note under them, make up the invite form.
        var noteLabel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(RowIndent, 18, 0, 4) };
        // A SilentLabel, so a screen reader hears the note box's own name and not this label as
        // well.
        noteLabel.Children.Add(new SilentLabel { Text = "Note", FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Theme.B(ink), VerticalAlignment = VerticalAlignment.Center });
        noteLabel.Children.Add(new System.Windows.Controls.Border { CornerRadius = new CornerRadius(9), Background = Theme.B(chip),
            Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "OPTIONAL", FontSize = 10.5, FontWeight = FontWeights.Bold,
                Foreground = Theme.B(accentText) } });
        System.Windows.Controls.Grid noteHost;
        // Field returns the box and gives the grid that holds it and its placeholder, and that
        // grid is what goes into the layout.
        note = Field("A line for the invitation email", out noteHost, 13.5);
        // Wraps and grows up to three lines before the text box scrolls.
        note.TextWrapping = TextWrapping.Wrap; note.MaxLines = 3;
        System.Windows.Automation.AutomationProperties.SetName(note, "Note for the invitation, optional");
        // Left 34 and right 38 (the 6 gap plus the 32 remove column) keep the note flush with the
        // text column of the rows above it.
        noteHost.Margin = new Thickness(RowIndent, 0, 38, 0);
        inviteBlock = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 14, 0, 0),
            Children = { rowsPanel, AddAnotherButton, noteLabel, noteHost } };

        // One domain box lives for the card's whole life; LinkTile moves its holder into the link
        // tile on each refill while the link is on.
        domain = Field("studio.co", out domainHolder, 13.5);
        domainHolder.Width = 130;
        System.Windows.Automation.AutomationProperties.SetName(domain, "Only people with an address at");
        // Seeded from the link's saved domain only here, so later refills never overwrite what has
        // been typed.
        if (Project?.Link?.Domain is { } d) domain.Text = d;
        domain.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; SaveDomain(); } };

        // FillNow hides this heading only when the project can't be found.
        peopleHeading = Section("People with access");
        peopleHeading.Margin = new Thickness(0, 22, 0, 8);
        statusHost.Margin = new Thickness(RowIndent, 10, 0, 0);
        linkHost.Margin = new Thickness(0, 18, 0, 0);
        contextHost.Margin = new Thickness(0, 12, 0, 0);
        seesHost.Margin = new Thickness(0, 14, 0, 0);
        footHost.Margin = new Thickness(0, 22, 0, 12);
        // The title and the invite controls speak for the project, so they lead the stack; what
        // its people are follows them.
        foreach (var host in new FrameworkElement[] { titleHost, inviteBlock, statusHost,
            peopleHeading, peopleHost, linkHost, contextHost, seesHost, footHost })
            body.Children.Add(host);
        // Horizontal scrolling is disabled so wrapping text reflows to the card's width. The
        // viewer itself takes no focus and is no tab stop, so Tab moves straight between fields.
        scroll = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false, Margin = new Thickness(24, 0, 24, 0)
        };
        KeyboardNavigation.SetIsTabStop(scroll, false);
        // A keyboard-focused field brings itself into view, with a little room around it.
        body.AddHandler(Keyboard.GotKeyboardFocusEvent, (KeyboardFocusChangedEventHandler)((_, e) =>
        {
            // Skips `body` itself and anything not measured yet. The rectangle adds 8 on every
            // side, so a 30-high field asks for 46 of room.
            if (e.OriginalSource is FrameworkElement f && f != body && f.ActualWidth > 0)
                f.BringIntoView(new Rect(-8, -8, f.ActualWidth + 16, f.ActualHeight + 16));
        }));
        // The sky pins at the top and the middle owns the scroll; the card's height is what the
        // whole thing needs, up to a screen of it.
        var inside = new Grid();
        // Row 0 sizes to the sky and row 1 takes what remains, so once the panel reaches its
        // MaxHeight only the middle scrolls and the sky stays put.
        inside.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        inside.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        inside.Children.Add(sky);
        Grid.SetRow(scroll, 1);
        inside.Children.Add(scroll);
        // Reset on every resize because the card's height follows its content; it keeps the sky's
        // square corners inside the rounded panel.
        inside.SizeChanged += (_, e) =>
            inside.Clip = new System.Windows.Media.RectangleGeometry(new Rect(e.NewSize), Corner, Corner);
        // MaxHeight is never below Shortest, even when a smaller `maxHeight` is passed.
        var panel = new System.Windows.Controls.Border
        {
            Width = CardWidth, CornerRadius = new CornerRadius(Corner), Background = Theme.B(paper),
            Child = inside, MaxHeight = Math.Max(Shortest, maxHeight)
        };
        UseUiFont(panel);
        // Tab and Ctrl+Tab wrap around inside the panel instead of leaving the card.
        KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(panel, KeyboardNavigationMode.Cycle);
        Card = panel;
        // The 14 of margin gives the shadow's blur room inside the transparent window.
        Content = new System.Windows.Controls.Border { Margin = new Thickness(14), Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.3, Direction = 270 } };
        // Window-wide key handling runs in the preview phase, before any field sees the key. Keys
        // held with Ctrl, Alt or Windows are left alone and Shift alone is passed on; a Key.System
        // press is mapped through its SystemKey.
        PreviewKeyDown += (_, e) =>
        {
            if ((Keyboard.Modifiers & ~ModifierKeys.Shift) != 0) return;
            if (Press(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)))
                e.Handled = true;
        };
        // Changed refreshes the row views in place, RowsChanged lays them out again when rows come
        // or go, and FocusAsked moves the keyboard into a given row.
        Rows.Changed += RefreshRows;
        Rows.RowsChanged += LayRows;
        Rows.FocusAsked += a =>
        {
            // Queued at Input priority so the current event, and any row views it causes, finish
            // before focus moves.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => FocusRow(a));
        };
        // Any store change refills the card; the handler is removed on close so a closed card
        // stops rebuilding.
        Sharing.Changed += Changed;
        Closed += (_, _) => Sharing.Changed -= Changed;
        KeyboardReach.ReturnsFocus(this);
        // Runs once the window is loaded, when `rows` and the footer buttons built by the calls
        // below exist.
        Loaded += (_, _) =>
        {
            // An owner starts in the first row's name; anyone else on Done, or the card itself.
            var owner = Project?.Role == Role.Owner;
            // The owner lands in the first row's name box; anyone else lands on Done, or on `body`
            // when there is no Done button.
            KeyboardReach.FocusOnOpen(owner && rows.Count > 0 ? rows[0].Name : DoneButton ?? (FrameworkElement)body);
        };
        // Rows are laid out before Fill builds the footer, and Loaded's focus choice reads
        // `rows[0]`.
        LayRows();
        Fill();
    }
    /// <summary>
    /// The model gets first say on the five mapped keys, for example moving through suggestions. An
    /// unhandled Return is left to a focused button, saves the domain from the domain box, or runs
    /// Primary; Escape records Escaped and closes. A true result marks the key handled.
    /// </summary>
    internal bool Press(Key key, bool shift = false)
    {
        InviteCardModel.Key? mapped = key switch
        {
            Key.Up => InviteCardModel.Key.Up,
            Key.Down => InviteCardModel.Key.Down,
            Key.Return => InviteCardModel.Key.Enter,
            Key.Tab => InviteCardModel.Key.Tab,
            Key.Escape => InviteCardModel.Key.Escape,
            _ => null
        };
        if (mapped is { } k && Rows.Press(k, shift)) return true;
        if (key == Key.Return)
        {
            // Returning false lets the focused button take Return as its own click instead of
            // sending invites.
            if (KeyboardReach.ButtonFocused()) return false;
            if (Keyboard.FocusedElement == domain) { SaveDomain(); return true; }
            Primary();
            return true;
        }
        if (key == Key.Escape)
        {
            // Set before Close so code reading it after close can tell an Escape from other ways
            // out.
            Escaped = true;
            Close();
            return true;
        }
        return false;
    }
    /// <summary>
    /// The owner's Return sends the invites; anyone else's Return closes. Nothing happens while a
    /// store call is running, so a repeated Return can't start a second invite.
    /// </summary>
    void Primary()
    {
        if (busy) return;
        if (Project?.Role == Role.Owner) { _ = Invite(); return; }
        Close();
    }
    public bool Escaped { get; private set; }
    /// <summary>
    /// Acts only while the link is on; otherwise the typed domain waits, and the link switch sends
    /// it along with its new state.
    /// </summary>
    void SaveDomain()
    {
        if (Project?.Link?.On == true)
            Run(() => Sharing.Store.SetLink(projectId, true, domain.Text.Trim()));
    }
    /// <summary>
    /// The ids passed by the store are ignored; any change refills the whole card.
    /// </summary>
    void Changed(IReadOnlyList<string> _) => Fill();
    /// <summary>
    /// Every refresh goes through here; FillNow is never called directly.
    /// </summary>
    void Fill() => KeyboardReach.Refill(body, FillNow);
    /// <summary>
    /// Foot sets these on each refill. For a non-owner, DoneButton and SendButton are the same
    /// capsule.
    /// </summary>
    public System.Windows.Controls.Button? DoneButton { get; private set; }
    public System.Windows.Controls.Button SendButton { get; private set; } = null!;
    internal System.Windows.Controls.Button? CopyInviteLinkForTest { get; private set; }
    /// <summary>
    /// Rebuilds each slot's child from the current project. With no project it shows the gone
    /// message and a footer without Leave; otherwise the link and context tiles appear only for the
    /// owner and are set to null for anyone else.
    /// </summary>
    void FillNow()
    {
        var p = Project;
        // Only the owner invites; everyone else sees the roster.
        var mayInvite = p?.Role == Role.Owner;
        FillHeader(p);
        inviteBlock.Visibility = mayInvite ? Visibility.Visible : Visibility.Collapsed;
        peopleHeading.Visibility = p == null ? Visibility.Collapsed : Visibility.Visible;
        if (p == null)
        {
            titleHost.Child = Words("This project isn’t here any more.", 15, ink, false);
            foreach (var host in new[] { statusHost, peopleHost, linkHost, contextHost, seesHost }) host.Child = null;
            footHost.Child = Foot(null);
            return;
        }
        titleHost.Child = mayInvite
            ? Heading("Invite your team", $"Each gets an email invitation to see and mark up the shots in {p.Name}.")
            : Heading($"People in {p.Name}", "Only its owner can invite people or change the link.");
        statusHost.Child = Status(p);
        peopleHost.Child = People(p);
        linkHost.Child = mayInvite ? LinkTile(p) : null;
        contextHost.Child = mayInvite ? ContextTile(p) : null;
        // Gets its extra clause only while the project includes where shots were taken.
        seesHost.Child = Glyphed("\uE946", $"Everyone here sees every shot in {p.Name}, with its notes{(p.IncludeContext ? " and where it was taken" : "")}. " +
            "Redactions are burned in before upload.", 12, soft);
        footHost.Child = Foot(p);
    }
    /// <summary>
    /// Picks the picture in this order: the project's stored image, then initials on colours from
    /// Shelves.Colors keyed by the project's colour when it is non-empty or by its id when not,
    /// then a gradient with a placeholder glyph when there is no project.
    /// </summary>
    void FillHeader(TormeTec.Core.SharedProjects.Project? p)
    {
        // Unpacks a 0xRRGGBB integer: 0x3366CC gives 0x33, 0x66 and 0xCC, and each byte cast keeps
        // only the low 8 bits of its shift.
        static Color C(uint v) => Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        pillText.Text = p == null ? "Share" : p.Role == Role.Owner ? "Invite to this project" : "People in this project";
        if (p is not null && ProjectImages.Image(p.Id) is { } image)
        {
            // White behind the image, so transparent parts of it don't show the card colour.
            picture.Background = Brushes.White;
            picture.Child = new System.Windows.Controls.Image { Source = image, Stretch = System.Windows.Media.Stretch.UniformToFill };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(picture.Child, System.Windows.Media.BitmapScalingMode.HighQuality);
        }
        else if (p is not null)
        {
            var (bg, fg) = Shelves.Colors((p.Color is { Length: > 0 } h ? h : p.Id));
            picture.Background = Theme.B(C(bg));
            picture.Child = new TextBlock { Text = Shelves.Initials(p.Name), FontSize = 32,
                FontWeight = FontWeights.SemiBold, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI"),
                Foreground = Theme.B(C(fg)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        else
        {
            picture.Background = new LinearGradientBrush(Violet, Night, 45);
            picture.Child = new TextBlock { Text = "\uE716", FontFamily = Theme.Icons, FontSize = 30,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        System.Windows.Automation.AutomationProperties.SetName(picture, p == null ? "Project" : "Project picture: " + p.Name);
        caption.Text = p == null ? ""
            : CaptionFor(p);
        captionHolder.Visibility = p == null ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// The project's name, two spaces, a middle dot and two spaces, then either the display form of
    /// its address's origin or a count of members. Three members with no address give "Plans  ·  3
    /// people" and one gives "1 person"; an address whose origin can't be read falls back to the
    /// count.
    /// </summary>
    public static string CaptionFor(TormeTec.Core.SharedProjects.Project p)
    {
        var n = p.Members.Count;
        // The project's address, when it has one, stands in for the count of people.
        var origin = ProjectAddresses.Of(p.Id) is { } address
            ? ProjectURL.Origin(address) is not { } url ? null : ProjectURL.Display(url) : null;
        return p.Name + "  ·  " + (origin ?? (n == 1 ? "1 person" : $"{n} people"));
    }
    /// <summary>The caption under the picture; what it says is tested, because the card cannot be
    /// seen in a test and what was wrong with it was only ever a sentence.</summary>
    public string CaptionText => caption.Text;
    public string PillText => pillText.Text;
    /// <summary>
    /// A large title announced as a level-one heading, with a smaller wrapped line under it.
    /// </summary>
    FrameworkElement Heading(string big, string small)
    {
        var text = new System.Windows.Controls.StackPanel();
        var title = new TextBlock { Text = big, FontSize = 22, FontWeight = FontWeights.Bold,
            Foreground = Theme.B(ink), TextWrapping = TextWrapping.Wrap };
        System.Windows.Automation.AutomationProperties.SetHeadingLevel(title, System.Windows.Automation.AutomationHeadingLevel.Level1);
        text.Children.Add(title);
        text.Children.Add(new TextBlock { Text = small, FontSize = 13.5, Foreground = Theme.B(soft),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        return text;
    }
    /// <summary>
    /// The level-two heading under the title, for sections such as the roster.
    /// </summary>
    TextBlock Section(string text)
    {
        var head = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Theme.B(ink), TextWrapping = TextWrapping.Wrap };
        System.Windows.Automation.AutomationProperties.SetHeadingLevel(head, System.Windows.Automation.AutomationHeadingLevel.Level2);
        return head;
    }
    /// <summary>
    /// Wrapped text at a given size and colour; `bold` means SemiBold, not Bold.
    /// </summary>
    static TextBlock Words(string s, double size, Color color, bool bold = false) => new()
    {
        Text = s, FontSize = size, Foreground = Theme.B(color),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// The icon docks left and the words fill the rest and wrap; the icon is nudged down 2 so it
    /// sits on the first line.
    /// </summary>
    static FrameworkElement Glyphed(string glyph, string words, double size, Color color)
    {
        var row = new DockPanel();
        var icon = new TextBlock { Text = glyph, FontFamily = Theme.Icons, FontSize = size,
            Foreground = Theme.B(color), Margin = new Thickness(0, 2, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(Words(words, size, color));
        return row;
    }
    /// <summary>A text box with a placeholder that hides once something is typed.</summary>
    System.Windows.Controls.TextBox Field(string placeholder, out System.Windows.Controls.Grid holder, double size = 13.5)
    {
        // Takes the settings window's input style; the holder grid stacks the placeholder over it.
        var box = new System.Windows.Controls.TextBox { Style = inputStyle, FontSize = size, Padding = new Thickness(8, 5, 8, 5),
            BorderThickness = new Thickness(1), VerticalContentAlignment = VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetName(box, placeholder);
        // The placeholder is `soft` at alpha 153 of 255, and it ignores hit tests so clicks go
        // through to the box underneath.
        var hint = new TextBlock { Text = placeholder, FontSize = size, Foreground = Theme.B(Color.FromArgb(153, soft.R, soft.G, soft.B)),
            IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0),
            TextWrapping = TextWrapping.Wrap };
        // An empty name keeps the placeholder out of what a screen reader says, since the box
        // already carries the same words as its name.
        System.Windows.Automation.AutomationProperties.SetName(hint, "");
        // Only an empty box shows the hint; a single space counts as typed.
        box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        holder = new System.Windows.Controls.Grid { Children = { box, hint } };
        return box;
    }
    /// <summary>One row of the invite form: a name box with an email under it, a removal mark, the
    /// problem line and the suggestion list.</summary>
    sealed class RowView
    {
        /// <summary>
        /// The grid from MakeRow: three auto rows (fields, problem line, suggestions) across five
        /// columns.
        /// </summary>
        public required System.Windows.Controls.Grid Root;
        public required System.Windows.Controls.Border FaceHost;
        /// <summary>What the row's face was last built from; rebuilt only when its words actually change.</summary>
        public string FaceKey = "\0";
        public required System.Windows.Controls.TextBox Name;
        public required System.Windows.Controls.TextBox Email;
        public required System.Windows.Controls.Button Remove;
        public required System.Windows.Controls.TextBlock Problem;
        public required System.Windows.Controls.Border Suggest;
        /// <summary>
        /// What the suggestion list under a row is showing: the matches themselves, not the
        /// question of whether it's open. Rebuilding the list's buttons on every refresh is
        /// the flicker.
        /// </summary>
        public string SuggestKey = "";
    }
    /// <summary>Fields read their own name aloud; a heading above one with the same words is the
    /// message twice, so this TextBlock leaves the automation tree.</summary>
    sealed class SilentLabel : TextBlock
    {
        /// <summary>
        /// A null peer removes the label from the automation tree while it still draws.
        /// </summary>
        protected override System.Windows.Automation.Peers.AutomationPeer? OnCreateAutomationPeer() => null;
    }
    /// <summary>
    /// Trims views from the end, appends new ones built with their index, then clears rowsPanel and
    /// adds each view back with a 1-high divider before every row after the first. Views keep
    /// handlers bound to their index, so when the model removes a row the rows below move up in the
    /// model and FillRow rewrites the views' text.
    /// </summary>
    void LayRows()
    {
        var had = rows.Count;
        while (rows.Count > Rows.Rows.Count) rows.RemoveAt(rows.Count - 1);
        // After a trim, `had` is larger than the model's count, so this adds nothing.
        for (var i = had; i < Rows.Rows.Count; i++) rows.Add(MakeRow(i));
        rowsPanel.Children.Clear();
        for (var i = 0; i < rows.Count; i++)
        {
            if (i > 0)
                rowsPanel.Children.Add(new System.Windows.Controls.Border { Height = 1,
                    Background = Theme.B(Color.FromArgb(31, ink.R, ink.G, ink.B)), Margin = new Thickness(RowIndent, 10, 0, 10) });
            rowsPanel.Children.Add(rows[i].Root);
        }
        RefreshRows();
    }
    /// <summary>
    /// Columns are 26 (face), 8, the rest (fields), 6 and 32 (remove button). The face and the
    /// button sit 26 down, level with the name box under its label.
    /// </summary>
    RowView MakeRow(int index)
    {
        var root = new System.Windows.Controls.Grid();
        foreach (var width in new[] { FaceSize, 8, -1, 6, 32 })
            root.ColumnDefinitions.Add(new ColumnDefinition
                { Width = width < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(width) });
        for (var n = 0; n < 3; n++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var faceHost = new System.Windows.Controls.Border { Width = FaceSize, Height = FaceSize,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 26, 0, 0) };
        root.Children.Add(faceHost);
        var fields = new System.Windows.Controls.StackPanel();
        Grid.SetColumn(fields, 2);
        root.Children.Add(fields);
        // Adds a SilentLabel and a placeholder field to the fields stack. Only the first label has
        // no top margin, so Email sits 8 below Name.
        System.Windows.Controls.TextBox Labeled(string label, string placeholder, bool first)
        {
            fields.Children.Add(new SilentLabel { Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Theme.B(ink), Margin = new Thickness(0, first ? 0 : 8, 0, 4) });
            var box = Field(placeholder, out var holder, 13.5);
            fields.Children.Add(holder);
            return box;
        }
        var name = Labeled("Name", "Their name", true);
        var email = Labeled("Email", "name@company.com", false);
        // Numbered from 1, so the first row is read as "Name of person 1".
        System.Windows.Automation.AutomationProperties.SetName(name, $"Name of person {index + 1}");
        System.Windows.Automation.AutomationProperties.SetName(email, $"Email of person {index + 1}");
        System.Windows.Automation.AutomationProperties.SetHelpText(name, "Type to see people you worked with before");
        System.Windows.Automation.AutomationProperties.SetHelpText(email, "They get an email invitation");
        // Each box sends only its own field and null for the other. The `syncing` check drops
        // writes that came from FillRow, so the model isn't told its own value back as typing.
        name.TextChanged += (_, _) => { if (!syncing) Rows.Type(index, name.Text, null); };
        email.TextChanged += (_, _) => { if (!syncing) Rows.Type(index, null, email.Text); };
        // Moving between this row's name and email boxes isn't leaving the row; focus going
        // anywhere else tells the model, by this row's index.
        KeyboardFocusChangedEventHandler left = (_, e) =>
        {
            if (e.NewFocus != name && e.NewFocus != email) Rows.Left(index);
        };
        name.LostKeyboardFocus += left;
        email.LostKeyboardFocus += left;
        var remove = new Button { Style = buttonStyle, Width = 32, Height = 30, Padding = new Thickness(0), ToolTip = "Remove",
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 26, 0, 0),
            Content = new TextBlock { Text = "\uE738", FontFamily = Theme.Icons, FontSize = 12, Foreground = Theme.B(soft) } };
        // Removes by the index this view was built with, which is the model row it is showing.
        remove.Click += (_, _) => Rows.RemoveRow(index);
        Grid.SetColumn(remove, 4);
        root.Children.Add(remove);
        // The problem line spans the fields, the gap and the remove columns, and stays collapsed
        // until FillRow gives it text.
        var problem = new TextBlock { FontSize = 12, Foreground = Theme.B(Red), TextWrapping = TextWrapping.Wrap };
        var problemLine = new DockPanel { Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
        var problemIcon = new TextBlock { Text = "\uE783", FontFamily = Theme.Icons, FontSize = 12,
            Foreground = Theme.B(Red), Margin = new Thickness(0, 2, 7, 0) };
        DockPanel.SetDock(problemIcon, Dock.Left);
        problemLine.Children.Add(problemIcon);
        problemLine.Children.Add(problem);
        Grid.SetRow(problemLine, 1);
        Grid.SetColumn(problemLine, 2);
        Grid.SetColumnSpan(problemLine, 3);
        root.Children.Add(problemLine);
        // The suggestion card under the row. Its 38 of right margin keeps it clear of the remove
        // column, and its shadow is stronger on dark.
        var suggest = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(12), Background = Theme.B(paper), Padding = new Thickness(5),
            Margin = new Thickness(0, 6, 38, 2), Visibility = Visibility.Collapsed, BorderThickness = new Thickness(1),
            BorderBrush = Theme.B(Color.FromArgb(26, ink.R, ink.G, ink.B)),
            Effect = new DropShadowEffect { Opacity = Dark ? 0.5 : 0.16, BlurRadius = 20, ShadowDepth = 3, Direction = 270 },
            Child = new System.Windows.Controls.StackPanel()
        };
        System.Windows.Automation.AutomationProperties.SetName(suggest, "Suggested people");
        Grid.SetRow(suggest, 2);
        Grid.SetColumn(suggest, 2);
        Grid.SetColumnSpan(suggest, 3);
        root.Children.Add(suggest);
        return new RowView { Root = root, FaceHost = faceHost, Name = name, Email = email, Remove = remove,
            Problem = problem, Suggest = suggest };
    }
    /// <summary>
    /// A count mismatch hands off to LayRows, which calls back here once the views match. `syncing`
    /// is cleared in `finally` so an exception can't leave later typing ignored. The owner's Send
    /// label and Done help are then updated from the current invitee count.
    /// </summary>
    void RefreshRows()
    {
        if (rows.Count != Rows.Rows.Count) { LayRows(); return; }
        syncing = true;
        try
        {
            for (var i = 0; i < rows.Count; i++) FillRow(rows[i], i);
        }
        finally { syncing = false; }
        if (SendButton != null && sendWords != null && Project?.Role == Role.Owner)
        {
            sendWords.Text = InviteCardModel.PrimaryTitle(Rows.Invitees.Count, busy);
            System.Windows.Automation.AutomationProperties.SetName(SendButton, sendWords.Text);
        }
        if (DoneButton != null && Project?.Role == Role.Owner)
            System.Windows.Automation.AutomationProperties.SetHelpText(DoneButton,
                Rows.Invitees.Count == 0 ? "Closes" : "Closes without sending");
    }
    // A row's face is rebuilt only when its name or address changes, so a keystroke never
    // costs a stale frame.
    void FillRow(RowView r, int i)
    {
        // The model row this view shows; FillRow writes the model into the view and never the
        // other way.
        var item = Rows.Rows[i];
        // Written only when the text differs, with the caret moved to the end; an unconditional
        // write would reset the caret on every keystroke.
        if (r.Name.Text != item.Name)
        {
            r.Name.Text = item.Name;
            r.Name.CaretIndex = r.Name.Text.Length;
        }
        if (r.Email.Text != item.Email)
        {
            r.Email.Text = item.Email;
            r.Email.CaretIndex = r.Email.Text.Length;
        }
        var name = item.Name.Trim();
        // Without a typed name, one guessed from a full address stands in for it.
        var nameFor = name.Length > 0 ? name : item.Email.Contains('@') ? InviteRows.GuessName(item.Email) : "";
        var who = item.Email.Length == 0 ? $"row{i}" : item.Email.ToLowerInvariant();
        var faceKey = nameFor + "\n" + who;
        if (r.FaceKey != faceKey)
        {
            r.FaceKey = faceKey;
            var face = ProjectStrip.PersonFace(who, nameFor, item.Email, FaceSize);
            // Until a name is there, the face is pale: the row has no person yet.
            face.Opacity = nameFor.Length == 0 ? 0.45 : 1;
            face.ToolTip = null;
            r.FaceHost.Child = face;
        }
        // Hidden rather than collapsed, so the column keeps its width.
        r.Remove.Visibility = Rows.Removable(i) ? Visibility.Visible : Visibility.Hidden;
        // Named after the typed name, then the address, then "row 2" style numbering, so each
        // remove button is told apart.
        System.Windows.Automation.AutomationProperties.SetName(r.Remove,
            "Remove " + (name.Length > 0 ? name : item.Email.Length > 0 ? item.Email : $"row {i + 1}"));
        // Problems are keyed by row index; a row without one gets null, which empties and hides
        // its line.
        var problem = Rows.Problems.GetValueOrDefault(i);
        r.Problem.Text = problem ?? "";
        System.Windows.Automation.AutomationProperties.SetName(r.Problem,
            problem == null ? "" : $"Person {i + 1}: {problem}");
        ((FrameworkElement)r.Problem.Parent).Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
        // Only one row shows suggestions at once: the model's SuggestRow, and only when it has
        // matches.
        var on = Rows.SuggestRow == i && Rows.Suggestions.Count > 0;
        // Rebuilt only when what it says does.
        var key = on ? Rows.Highlight + "|" + string.Join("|", Rows.Suggestions.Select(p => p.Email)) : "";
        if (key != r.SuggestKey)
        {
            r.SuggestKey = key;
            var shown = (System.Windows.Controls.StackPanel)r.Suggest.Child;
            shown.Children.Clear();
            if (on)
                for (var n = 0; n < Rows.Suggestions.Count; n++)
                    shown.Children.Add(Suggestion(Rows.Suggestions[n], n, n == Rows.Highlight));
        }
        // Visibility is set on every refresh; the list can close without its buttons being
        // rebuilt.
        r.Suggest.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>One suggested person: face, name and address, as a single button.</summary>
    System.Windows.Controls.Button Suggestion(PeopleMatch.Person p, int k, bool lit)
    {
        // The highlight means Return takes the row, so the whole row carries one name for a
        // screen reader and the lit row's words are drawn light on the fill.
        var nameFor = p.Name.Length == 0 ? InviteRows.GuessName(p.Email) : p.Name;
        // Name and address flow side by side and wrap under each other when the row is narrow.
        var wrap = new System.Windows.Controls.WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        wrap.Children.Add(new TextBlock { Text = nameFor, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = lit ? Brushes.White : Theme.B(ink), Margin = new Thickness(0, 0, 8, 0), TextWrapping = TextWrapping.Wrap });
        wrap.Children.Add(new TextBlock { Text = p.Email, FontSize = 12,
            Foreground = lit ? Theme.B(Color.FromArgb(217, 255, 255, 255)) : Theme.B(soft), VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap });
        var face = new DockPanel();
        // A 20-high face keyed by the address, using the person's picture only when they have one.
        var mini = ProjectStrip.PersonFace(p.Email, nameFor, p.Email, 20, 0, p.Picture.Length > 0 ? p.Picture : null);
        mini.ToolTip = null; // the row is one button the whole way, with its own accessible name
        mini.Margin = new Thickness(0, 0, 10, 0); mini.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(mini, Dock.Left);
        face.Children.Add(mini);
        // The return mark shows on exactly the row Return takes.
        var mark = new TextBlock { Text = "\uE751", FontFamily = Theme.Icons, FontSize = 11,
            Foreground = Theme.B(Color.FromArgb(217, 255, 255, 255)), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0), Visibility = lit ? Visibility.Visible : Visibility.Collapsed };
        DockPanel.SetDock(mark, Dock.Right);
        face.Children.Add(mark);
        face.Children.Add(wrap);
        // Not focusable, so the keyboard stays in the name box and the model's keys choose. The
        // template only presents the content, so the lit fill is the only visual state.
        var button = new Button { Focusable = false, Cursor = System.Windows.Input.Cursors.Hand,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
            Content = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 5, 8, 5),
                Background = lit ? Theme.B(ButtonFill) : Brushes.Transparent, Child = face } };
        System.Windows.Automation.AutomationProperties.SetName(button, nameFor + ", " + p.Email);
        System.Windows.Automation.AutomationProperties.SetItemStatus(button, lit ? "Highlighted: Return or Tab takes it" : "");
        // `k` indexes Rows.Suggestions as it was when this button was built; the list key above
        // rebuilds the buttons whenever those emails change.
        button.Click += (_, _) => Rows.Accept(k);
        // Hover moves the one highlight, so there's never a second choice for Return to
        // disagree with.
        button.MouseEnter += (_, _) => Rows.SetHighlight(k);
        return button;
    }
    /// <summary>
    /// Ignores rows outside the views that exist, focuses the name or email box the ask names, and
    /// puts the caret at the end.
    /// </summary>
    void FocusRow(InviteCardModel.Ask a)
    {
        if (a.Row < 0 || a.Row >= rows.Count) return;
        var at = a.Email ? rows[a.Row].Email : rows[a.Row].Name;
        Keyboard.Focus(at);
        at.CaretIndex = at.Text.Length;
    }
    /// <summary>
    /// Index straight into `rows`; an index outside it throws.
    /// </summary>
    public System.Windows.Controls.TextBox RowName(int i) => rows[i].Name;
    public System.Windows.Controls.TextBox RowEmail(int i) =>  rows[i].Email;
    /// <summary>
    /// Counts suggestion buttons in visible lists only; a hidden list with stale buttons adds
    /// nothing.
    /// </summary>
    public int SuggestionsShown => rows.Sum(r => r.Suggest.Visibility == Visibility.Visible
        ? ((System.Windows.Controls.StackPanel)r.Suggest.Child).Children.Count : 0);
    public System.Windows.Controls.TextBox NoteBox => note; public System.Windows.Controls.TextBox DomainBox => domain;
    /// <summary>The first row's email box.</summary>
    public System.Windows.Controls.TextBox EmailBox => rows[0].Email;
    /// <summary>
    /// An error beats the sent line. The banner is an assertive live region so a screen reader
    /// announces it at once. The copy-link button appears only when the failure held invites and
    /// the link is on with a URL.
    /// </summary>
    FrameworkElement? Status(TormeTec.Core.SharedProjects.Project p)
    {
        CopyInviteLinkForTest = null;
        if (error != null)
        {
            var panel = new System.Windows.Controls.StackPanel();
            var banner = Glyphed("\uE7BA", error, 12.5, Red);
            System.Windows.Automation.AutomationProperties.SetLiveSetting(banner,
                System.Windows.Automation.AutomationLiveSetting.Assertive);
            panel.Children.Add(banner);
            if (invitesHeld && p.Link is { On: true, Url: { } url })
            {
                var copy = new Button { Content = copied ? "Copied" : "Copy Invite Link", Style = buttonStyle,
                    Height = 32, Padding = new Thickness(16, 0, 16, 0), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
                System.Windows.Automation.AutomationProperties.SetHelpText(copy, "Copies the project’s invite link");
                copy.Click += (_, _) => CopyLink(url);
                panel.Children.Add(copy);
                CopyInviteLinkForTest = copy;
            }
            return panel;
        }
        // Null when nothing was sent, which empties the status slot.
        return sentTo == null ? null : Glyphed("\uE930", "Invitation sent to " + sentTo, 12.5, Green);
    }
    /// <summary>
    /// Members first, then pending invitations, with a divider before each row after the first,
    /// indented 36 (the 26 face plus its 10 margin).
    /// </summary>
    FrameworkElement People(TormeTec.Core.SharedProjects.Project p)
    {
        var list = new System.Windows.Controls.StackPanel();
        var first = true;
        void Row(System.Windows.UIElement row)
        {
            if (!first)
                list.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = Theme.B(edge),
                    Margin = new Thickness(36, 0, 0, 0) });
            first = false;
            list.Children.Add(row);
        }
        foreach (var m in p.Members) Row(MemberRow(m, p));
        // A null Invites list is treated as empty.
        foreach (var i in p.Invites ?? []) Row(InviteeRow(i, p));
        return Tile(list, new Thickness(12, 4, 12, 4));
    }
    System.Windows.Controls.Border Tile(System.Windows.UIElement child, Thickness padding) => new()
    {
        CornerRadius = new CornerRadius(14), Background = Theme.B(tileFill), BorderBrush = Theme.B(edge),
        BorderThickness = new Thickness(1), Padding = padding, Child = child
    };
    /// <summary>
    /// The owner sees a menu button on every other member; anyone else, and the owner's own row,
    /// get the role as plain text.
    /// </summary>
    System.Windows.UIElement MemberRow(TormeTec.Core.SharedProjects.Member m, TormeTec.Core.SharedProjects.Project p)
    {
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
        var face = ProjectStrip.PersonFace(m.Acct, m.Name, m.Email, FaceSize);
        face.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(face, Dock.Left);
        row.Children.Add(face);
        FrameworkElement role;
        if (p.Role == Role.Owner && m.Role != Role.Owner)
        {
            // The owner's chevron next to a membership: a menu to make them owner or remove
            // them, with what it stands for spelled out for a screen reader.
            var title = TormeTec.Core.SharedMerge.Title(m.Role);
            var pick = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Template = Sidebar.HoverTemplate(), Padding = new Thickness(6, 3, 6, 3),
                FocusVisualStyle = KeyboardReach.Ring(6), Cursor = System.Windows.Input.Cursors.Hand, Foreground = Theme.B(ink),
                Content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children = { new TextBlock { Text = title, FontSize = 12.5, Foreground = Theme.B(ink), VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = "\uE70D", FontFamily = Theme.Icons, FontSize = 9,
                            Foreground = Theme.B(ink), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 2, 0, 0) } } }
            };
            // Read as role then name, for example "Contributor, Ana", with help naming the two
            // choices.
            System.Windows.Automation.AutomationProperties.SetName(pick, $"{title}, {m.ShownName}");
            System.Windows.Automation.AutomationProperties.SetHelpText(pick, "Make Owner or Remove");
            var menu = new ContextMenu();
            var owner = new System.Windows.Controls.MenuItem { Header = "Make Owner…" };
            // Ownership moves only after the person confirms; Cancel leaves everything as it was.
            owner.Click += (_, _) =>
            {
                if (System.Windows.MessageBox.Show(this, "You become a Contributor. Only the owner can invite, remove people or delete the project.",
                        $"Make {m.ShownName} the owner of {p.Name}?", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                    Run(() => Sharing.Store.Transfer(p.Id, m.Acct));
            };
            var remove = new System.Windows.Controls.MenuItem { Header = "Remove" };
            remove.Click += (_, _) => Run(() => Sharing.Store.Remove(p.Id, m.Acct));
            menu.Items.Add(owner);
            menu.Items.Add(remove);
            // The menu is placed on the button and dressed on each click, then opened.
            pick.Click += (_, _) =>
            {
                menu.PlacementTarget = pick;
                StripMenu.Dress(menu);
                menu.IsOpen = true;
            };
            role = pick;
        }
        else role = Words(TormeTec.Core.SharedMerge.Title(m.Role), 12.5, soft);
        role.VerticalAlignment = VerticalAlignment.Center;
        role.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(role, Dock.Right);
        row.Children.Add(role);
        var text = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Marks the signed-in person's own row.
        var name = Words(m.ShownName + (m.You ? " (you)" : ""), 13, ink);
        name.FontWeight = FontWeights.Medium;
        text.Children.Add(name);
        text.Children.Add(Words(m.Email, 11.5, soft));
        row.Children.Add(text);
        return row;
    }
    /// <summary>
    /// A pending invitation: a pale face keyed by the address (0.45, the same as an empty invite
    /// row), its role as text, when it was sent, and for the owner, Resend and Cancel.
    /// </summary>
    System.Windows.UIElement InviteeRow(TormeTec.Core.SharedProjects.Invitee i, TormeTec.Core.SharedProjects.Project p)
    {
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
        var face = ProjectStrip.PersonFace(i.Email, "", i.Email, FaceSize);
        face.Opacity = 0.45;
        face.Margin = new Thickness(0, 0, 10, 0);
        face.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(face, Dock.Left);
        row.Children.Add(face);
        // The role as text: an invitation's role isn't changed here.
        var role = Words(TormeTec.Core.SharedMerge.Title(i.Role), 12.5, soft);
        role.VerticalAlignment = VerticalAlignment.Center;
        role.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(role, Dock.Right);
        row.Children.Add(role);
        var lines = new System.Windows.Controls.WrapPanel();
        lines.Children.Add(Words("Invited · " + Ago(i.At), 11.5, soft));
        if (p.Role == Role.Owner)
        {
            // Resend invites this one address again with an empty note.
            lines.Children.Add(LinkButton("Resend", "Resend the invitation to " + i.Email,
                () => Run(() => Sharing.Store.Invite(p.Id, new[] { i.Email }, ""))));
            lines.Children.Add(LinkButton("Cancel", "Cancel the invitation to " + i.Email,
                () => Run(() => Sharing.Store.RevokeInvite(p.Id, i.Id))));
        }
        var email = Words(i.Email, 13, ink);
        email.FontWeight = FontWeights.Medium;
        row.Children.Add(new System.Windows.Controls.StackPanel { Children = { email, lines } });
        return row;
    }
    /// <summary>
    /// A text-only button in a link colour chosen by Dark. Its template only presents the words, so
    /// the focus ring is its only focus cue.
    /// </summary>
    Button LinkButton(string words, string name, Action click, double size = 11.5)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = words, FontSize = size, Foreground = Theme.B(Dark ? Color.FromRgb(0x4C, 0xA3, 0xFF) : Color.FromRgb(0x0A, 0x7C, 0xFF)) },
            Padding = new Thickness(0), Margin = new Thickness(8, 0, 0, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand, FocusVisualStyle = KeyboardReach.Ring(3), VerticalAlignment = VerticalAlignment.Center,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter)) }
        };
        // Announced by what it does, and dimmed while it can't be used.
        System.Windows.Automation.AutomationProperties.SetName(b, name);
        b.IsEnabledChanged += (_, _) => b.Opacity = b.IsEnabled ? 1 : 0.45;
        b.Click += (_, _) => click();
        return b;
    }
    /// <summary>
    /// A 28-wide round chip with an accent glyph, pinned to the top of its tile head.
    /// </summary>
    FrameworkElement Badge(string glyph) => new System.Windows.Controls.Border
    {
        Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
        Background = Theme.B(chip), VerticalAlignment = VerticalAlignment.Top,
        Child = new TextBlock { Text = glyph, FontFamily = Theme.Icons, FontSize = 14,
            Foreground = Theme.B(accentText), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center }
    };
    /// <summary>
    /// Badge, title with subline, and switch in three columns; the switch is themed for light or
    /// dark and takes the title as its accessible name.
    /// </summary>
    Grid TileHead(string glyph, string title, string line, MacSwitch toggle)
    {
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Badge(glyph));
        var words = new System.Windows.Controls.StackPanel { Margin = new Thickness(12, 0, 8, 0) };
        words.Children.Add(Words(title, 13.5, ink, true));
        var sub = Words(line, 12.5, soft, false);
        sub.Margin = new Thickness(0, 2, 0, 0);
        words.Children.Add(sub);
        Grid.SetColumn(words, 1); head.Children.Add(words);
        toggle.Apply(Dark ? Theme.DarkTheme : Theme.Light);
        toggle.VerticalAlignment = VerticalAlignment.Top; toggle.Margin = new Thickness(0, 2, 0, 0);
        System.Windows.Automation.AutomationProperties.SetName(toggle, title);
        Grid.SetColumn(toggle, 2); head.Children.Add(toggle);
        return head;
    }
    /// <summary>
    /// The switch starts from the project's saved state. While the link is on, the tile also holds
    /// the domain sentence and the copy and reset actions.
    /// </summary>
    FrameworkElement LinkTile(TormeTec.Core.SharedProjects.Project p)
    {
        // The switch's state is what the server last said about this project.
        var on = p.Link?.On == true;
        var panel = new System.Windows.Controls.StackPanel();
        var toggle = new MacSwitch { IsChecked = on };
        // Sends the switch's new state together with whatever is in the domain box.
        toggle.Click += (_, _) => Run(() => Sharing.Store.SetLink(p.Id, toggle.IsChecked == true, domain.Text.Trim()));
        panel.Children.Add(TileHead("\uE71B", "Invite link", "Anyone with the link can join and mark up shots.",
            toggle));

        // The domain box belongs to whichever state the link is in, so it moves rather than being
        // hidden: writing it in two containers at once leaves the stale one standing in the layout
        // and the window growing by its height every time the link turns on.
        if (domainHolder.Parent is System.Windows.Controls.Panel inOld) inOld.Children.Remove(domainHolder);
        if (on)
        {
            var address = new System.Windows.Controls.WrapPanel { Margin = new Thickness(40, 12, 0, 0) };
            var prefix = Words("Only people with an @", 12.5, ink);
            prefix.VerticalAlignment = VerticalAlignment.Center;
            prefix.Margin = new Thickness(0, 0, 6, 0);
            address.Children.Add(prefix);
            domainHolder.Margin = new Thickness(0, 2, 6, 2);
            address.Children.Add(domainHolder);
            var suffix = Words("address", 12.5, ink);
            suffix.VerticalAlignment = VerticalAlignment.Center;
            address.Children.Add(suffix);
            panel.Children.Add(address);
            var share = new DockPanel { Margin = new Thickness(40, 12, 0, 0), LastChildFill = false };
            // Disabled until the store has a URL for the link, so there is nothing to copy before
            // then.
            var copyButton = new Button { Style = buttonStyle, Height = 32, Padding = new Thickness(14, 0, 16, 0), IsEnabled = p.Link?.Url != null,
                Content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children =
                {
                    new TextBlock { Text = copied ? "\uE73E" : "\uE8C8", FontFamily = Theme.Icons, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 8, 0) },
                    new TextBlock { Text = copied ? "Copied" : "Copy link", FontSize = 13, VerticalAlignment = VerticalAlignment.Center }
                } } };
            System.Windows.Automation.AutomationProperties.SetName(copyButton, copied ? "Copied" : "Copy link");
            copyButton.Click += (_, _) => { if (p.Link?.Url is { } u) CopyLink(u); };
            DockPanel.SetDock(copyButton, Dock.Left);
            share.Children.Add(copyButton);
            // Asks the store for a new link; the refill afterwards shows whatever link the store
            // then holds.
            var reset = LinkButton("Reset link", "Reset link", () => Run(() => Sharing.Store.ResetLink(p.Id)), 12.5);
            System.Windows.Automation.AutomationProperties.SetHelpText(reset, "Makes a new link; the old one stops working");
            DockPanel.SetDock(reset, Dock.Right);
            share.Children.Add(reset);
            panel.Children.Add(share);
        }
        return Tile(panel, new Thickness(14));
    }
    /// <summary>
    /// A tile whose switch sets whether the project includes where shots were taken.
    /// </summary>
    FrameworkElement ContextTile(TormeTec.Core.SharedProjects.Project p)
    {
        var toggle = new MacSwitch { IsChecked = p.IncludeContext };
        toggle.Click += (_, _) => Run(() => Sharing.Store.SetIncludeContext(p.Id, toggle.IsChecked == true));
        return Tile(TileHead("\uE81D", "Include where shots were taken", "The app or web page each shot came from.", toggle), new Thickness(14));
    }
    /// <summary>
    /// Copies, refills so the buttons read "Copied", and after 1.5 s turns the words back. The
    /// timer stops after its first tick and refills only while the window is still loaded.
    /// </summary>
    void CopyLink(string url)
    {
        Shares.CopyText(url);
        copied = true; Fill();
        var revert = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        revert.Tick += (_, _) => { revert.Stop(); copied = false; if (IsLoaded) Fill(); };
        revert.Start();
    }

    /// <summary>
    /// Three columns: a left button, space, and the capsule on the right. A missing project gets
    /// just the Done capsule.
    /// </summary>
    FrameworkElement Foot(TormeTec.Core.SharedProjects.Project? p)
    {
        var bar = new Grid();
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The owner gets Done and Send; anyone else gets Leave Project and a Done capsule.
        DoneButton = null;
        // For the owner, Send's words come from the model's invitee count and `busy`, and Done's
        // help says whether closing drops typed invitees.
        if (p?.Role == Role.Owner)
        {
            var done = Footing("Done");
            done.Click += (_, _) => Close();
            System.Windows.Automation.AutomationProperties.SetHelpText(done, Rows.Invitees.Count == 0 ? "Closes" : "Closes without sending");
            DoneButton = done;
            bar.Children.Add(done);
            // The click checks `busy` as well as the capsule being built disabled while busy,
            // because a click can arrive before the refill that disables it.
            SendButton = PrimaryButton(InviteCardModel.PrimaryTitle(Rows.Invitees.Count, busy), "Sends the invitations",
                () => { if (!busy) _ = Invite(); });
        }
        else
        {
            if (p != null)
            {
                var leave = Footing("Leave Project");
                leave.Foreground = Theme.B(Red);
                leave.Click += (_, _) => Leave(p);
                bar.Children.Add(leave);
            }
            // For anyone else, the capsule just closes the card.
            SendButton = PrimaryButton("Done", "Closes", () => Close());
            DoneButton = SendButton;
        }
        // The capsule is added last, in column 2, 12 away from the free middle.
        Grid.SetColumn(SendButton, 2); SendButton.Margin = new Thickness(12, 0, 0, 0);
        bar.Children.Add(SendButton);
        return bar;
    }
    /// <summary>
    /// A standard-style footer button whose accessible name is its words.
    /// </summary>
    Button Footing(string words)
    {
        var b = new Button { Style = buttonStyle, Height = 36, Padding = new Thickness(20, 0, 20, 0), FontSize = 14,
            Content = words, VerticalAlignment = VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetName(b, words);
        return b;
    }
    // The footer's capsule: ButtonFill with a soft shadow, lighter on hover, darker when pressed,
    // faded while disabled.
    Button PrimaryButton(string words, string help, Action click)
    {
        // Centred white words that wrap if the capsule is narrow.
        var word = new TextBlock { Text = words, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        var face = new System.Windows.Controls.Border { MinHeight = 36, MinWidth = 130, CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(ButtonFill), Padding = new Thickness(22, 6, 22, 6),
            Effect = new DropShadowEffect { Color = ButtonFill, Opacity = 0.25, BlurRadius = 8, ShadowDepth = 1, Direction = 270 },
            Child = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center, Children = { word } } };
        // Built disabled while busy; the refill in RunAsync's `finally` builds a new one once
        // `busy` is false.
        var b = new Button { Cursor = System.Windows.Input.Cursors.Hand, Content = face, IsEnabled = !busy,
            FocusVisualStyle = KeyboardReach.CapsuleRing(),
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) } };
        // Pressed wins over hover, and hover over rest, so releasing while still over the button
        // shows the hover fill.
        void Paint()
        {
            ((SolidColorBrush)face.Background).Color = b.IsPressed ? ImmediateSubmitCardView.PressFill
                : b.IsMouseOver ? ImmediateSubmitCardView.HoverFill : ButtonFill;
        }
        System.Windows.Automation.AutomationProperties.SetName(b, words);
        System.Windows.Automation.AutomationProperties.SetHelpText(b, help);
        // Points at the newest capsule's words. For non-owners that is "Done", which RefreshRows
        // leaves alone because it only relabels for the owner.
        sendWords = word;
        b.MouseEnter += (_, _) => Paint();
        b.MouseLeave += (_, _) => Paint();
        // Button has no event for IsPressed changing, so a property-descriptor callback repaints
        // on press and release.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Button.IsPressedProperty, typeof(Button))
            .AddValueChanged(b, (_, _) => Paint());
        b.IsEnabledChanged += (_, _) => face.Opacity = b.IsEnabled ? 1 : 0.6;
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// `typed` clears the rows and puts that text in the first email; `message` replaces the note.
    /// Parse problems, or no invitees at all, mark rows and return false without a store call. On
    /// success the rows and note are cleared and the card refills with the sent line.
    /// </summary>
    public async Task<bool> Invite(string? typed = null, string? message = null)
    {
        if (typed != null) { Rows.Clear(); Rows.Type(0, null, typed); }
        if (message != null) note.Text = message;
        var parsed = InviteRows.Parse(Rows.Rows);
        if (!parsed.Ok) { Rows.Problems = parsed.Problems; RefreshRows(); return false; }
        // An empty form is pinned to row 0.
        if (parsed.Invitees.Count == 0) { Rows.Problems = new Dictionary<int, string> { [0] = "Type an email address" }; RefreshRows(); return false; }
        var emails = parsed.Invitees.Select(i => i.Email).ToList();
        sentTo = null;
        // The old sent line is cleared before the call, so a failure shows only its banner;
        // RunAsync's refill draws it.
        if (!await RunAsync(() => Sharing.Store.Invite(projectId, emails, note.Text.Trim()))) return false;
        AppLog.Write($"projects: invited {emails.Count} to {projectId}");
        // Each invitee is named by what was typed, or by the address when the name was left empty.
        sentTo = InviteRows.People(parsed.Invitees.Select(i => i.Name.Length == 0 ? i.Email : i.Name).ToList());

        Rows.Clear(); note.Text = "";
        Fill();
        return true;
    }
    /// <summary>
    /// Counts the viewer's own shots in this project that aren't deleted, for the confirmation: 1
    /// reads "Your 1 shot stays", 4 reads "Your 4 shots stay". Anything but OK returns without
    /// leaving.
    /// </summary>
    void Leave(TormeTec.Core.SharedProjects.Project p)
    {
        // Leaving stops the viewer seeing this project, so it is not a soft action; the local
        // copy is removed when the store applies its own tombstone.
        var mine = Sharing.Store.Entries.Values.Count(e => e.Project == p.Id && e.By == p.You?.Acct && !e.Deleted);
        if (System.Windows.MessageBox.Show(this, (mine == 1 ? "Your 1 shot stays" : $"Your {mine} shots stay") +
                " in " + p.Name + ". Its shots leave this computer; your private shots aren’t touched.",
                "Leave " + p.Name + "?", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // The card closes only after the store finishes leaving; a failure keeps it open with the
        // banner.
        Run(async () => { await Sharing.Store.Leave(p.Id); Close(); });
    }
    /// <summary>
    /// Fire-and-forget: the result is dropped, and a failure shows only through `error` and the
    /// refill.
    /// </summary>
    void Run(Func<Task> work) => _ = RunAsync(work);
    /// <summary>
    /// Marks busy, clears the last error and refreshes the rows, so Send reads its busy title
    /// before the await. ProjectsFailure supplies its own text and whether invites were held; a
    /// request failure or cancellation gets a fixed connection message; any other exception passes
    /// on, though `finally` still clears busy and refills.
    /// </summary>
    async Task<bool> RunAsync(Func<Task> work)
    {
        busy = true; error = null; invitesHeld = false; RefreshRows();
        try { await work(); return true; }
        catch (ProjectsFailure failure) { error = failure.Text; invitesHeld = failure.InvitesHeld; return false; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        { error = "Couldn’t reach sync.example. Check your connection."; return false; }
        finally { busy = false; Fill(); }
    }
    /// <summary>
    /// Whole units, rounded down: 59 s is "just now", 4000 s is "1 h ago" and 86400 s is "1 d ago".
    /// An unreadable date gives an empty string, so the row reads "Invited · " with nothing after
    /// it.
    /// </summary>
    public static string Ago(string iso)
    {
        if (Core.SyncText.Date(iso) is not { } file) return "";
        var age = (DateTime.UtcNow - file).TotalSeconds;
        return age < 60 ? "just now" : age < 3600 ? $"{(int)(age / 60)} min ago" : age < 86400 ? $"{(int)(age / 3600)} h ago" : $"{(int)(age / 86400)} d ago";
    }
    /// <summary>The card's own words, in order: what it says, seen from behind its shade.</summary>
    public List<string> Lines() => Texts(Card).ToList();
    /// <summary>
    /// Walks the elements depth first in order and stops at anything not Visible, skipping its
    /// whole subtree. Only content controls, panels and decorators are walked into; a content
    /// control's string content counts as a line.
    /// </summary>
    static IEnumerable<string> Texts(DependencyObject d)
    {
        if (d is System.Windows.UIElement { Visibility: not Visibility.Visible }) yield break;
        if (d is TextBlock word) yield return word.Text;
        else if (d is System.Windows.Controls.ContentControl { Content: string s }) yield return s;
        if (d is System.Windows.Controls.ContentControl { Content: DependencyObject inner })
            foreach (var line in Texts(inner)) yield return line;
        if (d is System.Windows.Controls.Panel p) foreach (System.Windows.UIElement c in p.Children) foreach (var s in Texts(c)) yield return s;
        if (d is System.Windows.Controls.Decorator b && b.Child is { } child) foreach (var s in Texts(child)) yield return s;
    }

    /// <summary>Every text block the card shows, wherever it hangs in the logical tree.</summary>
    public List<TextBlock> WordBlocks()
    {
        // Walks the logical tree from Card without checking visibility, and Distinct drops any
        // block reached twice.
        var found = new List<TextBlock>();
        void In(object d)
        {
            if (d is TextBlock word) found.Add(word);
            if (d is DependencyObject o) foreach (var child in LogicalTreeHelper.GetChildren(o)) In(child);
        }
        In(Card);
        return found.Distinct().ToList();
    }
    /// <summary>
    /// Shared with the immediate-submit card, so the capsule and gradients match there; Red and
    /// Green below are the banner and sent colours.
    /// </summary>
    static readonly Color Night = ImmediateSubmitCardView.Night, Violet = ImmediateSubmitCardView.Violet,
        ButtonFill = ImmediateSubmitCardView.ButtonFill;
    static readonly Color Red = Color.FromRgb(229, 72, 77);
    static readonly Color Green = Color.FromRgb(46, 160, 67);
}
