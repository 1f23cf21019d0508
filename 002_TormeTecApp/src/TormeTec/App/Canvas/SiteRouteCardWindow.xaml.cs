namespace TormeTec.App.Canvas;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TormeTec.App.Capture;
using TormeTec.Core;
using static TormeTec.Core.SharedProjects;
using Microsoft.Web.WebView2.Wpf;
using SkiaSharp;
using static Theme;
using WebView = Microsoft.Web.WebView2.Wpf.WebView2;

/// <summary>
/// The card that asks, once per site, whether a screenshot belongs in the project
/// it was just filed in, drawn as the quick card: a pulled bow tile
/// holding the site's own picture or its project's tile, rising quietly off the top
/// edge, a plain sentence for a question, and a little switch that answers for every
/// later screenshot from that site. It is Amphetamine's Keep awake card again, one
/// changed question: the quick card's mark says what fell, the switch declares a
/// rule, and the question is the same every time so the answer can become one.
/// </summary>
internal sealed class SiteRouteCardWindow : Window, IOutsideCancel
{
    /// <summary>The card's width, the quick card's.</summary>
    public const double CardWidth = 420;

    public string Domain { get; }
    public string Project { get; }
    public string ProjectName { get; }
    public string CurrentName { get; }
    public string Question { get; }

    public MacSwitch AlwaysSwitch { get; }

    /// <summary>A packed 0xRRGGBB value as an opaque color.</summary>
    internal static Color Rgb(uint v)
    {
        // Each cast to byte keeps the low eight bits, so 0x336699 gives 0x33, 0x66 and 0x99.
        return Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    static readonly Color Night = ImmediateSubmitCardView.Night;
    static readonly Color ButtonFill = ImmediateSubmitCardView.ButtonFill;
    public System.Windows.Controls.CheckBox QuietBox { get; }
    public Button KeepButton { get; }
    public Button MoveButton { get; }
    public Border Card { get; }
    public bool Stacked { get; }

    /// <summary>Whether the tile shows a picture (the site's own, the project's, or the
    /// app's icon) rather than the project's initials.</summary>
    public bool HasPicture { get; private set; }

    /// <summary>The corner glass the site picture sits in, its starting size.</summary>
    public const double Avatar = 84;
    /// <summary>The sky and its hills, the quick card's.</summary>
    public const double Hills = 112;

    public const double Corner = 26;
    readonly Border tile, face;
    readonly TranslateTransform rise = new();
    readonly Action<bool, bool> done;
    bool answered, closed;
    /// <summary>
    /// This is an index into FocusOrder: 0 the switch, 1 Keep, 2 Move, 3 the box. Starting at 2
    /// makes Move the answer a bare Enter or Space gives.
    /// </summary>
    int focus = 2;   // the default answer

    /// <param name="domain">What the site’s name is, e.g. "archive.org".</param>
    /// <param name="project">Where to move the screenshot, its Id.</param>
    /// <param name="current">The project it is in, its Id, when it is a filed project rather than the Inbox or a folder.</param>
    /// <param name="dark">How to draw it.</param>
    /// <param name="feedback">When set, the same card speaks for TormeTec Feedback:
    /// the app's own icon takes the site's place, the wording names
    /// the app, and the switches answer to the feedback rule instead of the site route.</param>
    public bool IsFeedback { get; }

    /// <summary>The accessible names of the two buttons, one string for the automated
    /// checks to read and the buttons to wear.</summary>
    public string MoveTitle { get; }
    public string KeepTitle { get; }

    /// <summary>The wording of the card being spoken, for the checks that no window opens:
    /// <see cref="Announce"/> records it, the window never shows in a
    /// check.</summary>
    public static string AnnouncedForChecks { get; private set; }

    /// <summary>
    /// The callback receives whether to move and whether the switch was on, at most once. Closing
    /// the window without an answer reports Keep.
    /// </summary>
    public SiteRouteCardWindow(string domain, string project, string current, bool dark, Action<bool, bool> done, bool feedback = false)
    {
        this.done = done;
        Domain = domain;
        Project = project;
        IsFeedback = feedback;
        ProjectName = feedback ? "TormeTec Feedback" : SiteRouting.NameOf(project);
        CurrentName = SiteRouting.NameOf(current);
        Question = feedback ? "This is a screenshot of TormeTec™. Send it to TormeTec Feedback?" : SiteRoute.Question(domain, ProjectName);
        var ink = dark ? Colors.White : Color.FromRgb(18, 18, 23);
        var sub = dark ? Color.FromRgb(184, 184, 184) : Color.FromRgb(97, 97, 97);
        var surface = dark ? Color.FromRgb(33, 31, 36) : Colors.White;
        // The quiet strip behind the switch, in the quick card's own hues.
        var calm = dark ? Color.FromArgb(18, 255, 255, 255) : Color.FromRgb(243, 240, 253);
        var aqua = dark ? Color.FromRgb(184, 168, 245) : ButtonFill;
        Title = feedback ? "Send it to TormeTec Feedback?" : SiteRoute.WindowTitle(ProjectName);
        Width = CardWidth;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        TextElement.SetFontFamily(this, Theme.Ui);

        // The sky and the picture it holds, a pulled bow
        // above a soft cream card, a ghost capsule pinned top-left (the quick card's own
        // draw).
        var art = new Grid { Height = 184 };
        art.Children.Add(ProjectWizardView.Sky(dark, CardWidth, Hills));
        var keepsBack = ProjectWizardView.Capsule(new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = feedback ? "" : "", FontFamily = Theme.Icons, FontSize = 11.5, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 7, 0) }, new TextBlock { Text = feedback ? "Tell us" : "Wrong project?", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center } } });
        keepsBack.HorizontalAlignment = HorizontalAlignment.Left; keepsBack.VerticalAlignment = VerticalAlignment.Top;
        keepsBack.Margin = new Thickness(16);
        art.Children.Add(keepsBack);
        // The face: a glass square holding the app's icon for TormeTec Feedback, or the
        // project's picture, or its initials on its own colors until the site's icon arrives.
        tile = new Border { Width = Avatar, Height = Avatar, CornerRadius = new CornerRadius(Avatar / 4) };
        // CornerRadius does not clip a border's child. This clip, with the same radius of 84 / 4 =
        // 21, rounds the corners of a picture placed inside.
        tile.Clip = new RectangleGeometry(new Rect(0, 0, Avatar, Avatar), Avatar / 4, Avatar / 4);
        tile.RenderTransformOrigin = new Point(0.5, 0.5);
        face = new Border { Width = 94, Height = 94, CornerRadius = new CornerRadius(94 / 3.75), Background = Theme.B(surface), HorizontalAlignment = HorizontalAlignment.Center,
            Effect = new DropShadowEffect { Color = Night, Opacity = 0.35, BlurRadius = 24, ShadowDepth = 4, Direction = 270 }, Child = tile };
        AutomationProperties.SetName(face, ProjectName + "’s picture");
        if (feedback) DrawFeedbackFace(dark);
        else DrawFace(SiteRouting.NameOf(project), dark);
        // The project’s name sits under the bow, the same size and weight as the wizard’s
        // header name. Its own row, not the tile itself, so the glass stays a plain square.
        var nameLine = new TextBlock { Text = ProjectName, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Theme.B(sub), TextAlignment = TextAlignment.Center };
        art.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, Hills - 26 - 105, 0, 0), Children = { face, new Viewbox { Child = nameLine, StretchDirection = StretchDirection.DownOnly, MaxWidth = CardWidth - 2 * 28, Margin = new Thickness(0, 6, 0, 0) } } });

        // The question: one sentence, the tabs's weight, with the site's name bold.
        var line = new TextBlock { FontSize = 14, Foreground = Theme.B(sub), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        if (feedback) line.Text = "This is a screenshot of TormeTec™.";
        else { line.Inlines.Add(new Run("This is from ")); line.Inlines.Add(new Run(domain) { FontWeight = FontWeights.SemiBold, Foreground = Theme.B(aqua) }); line.Inlines.Add(new Run(".")); }
        var head = new TextBlock { Text = feedback ? "Send it to TormeTec Feedback?" : $"Put it in {ProjectName}?", FontSize = 22, FontWeight = FontWeights.Bold,
            Foreground = Theme.B(ink), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var ask = new StackPanel { Margin = new Thickness(0, 6, 0, 0), Children = { line, head } };
        // The heading speaks the sentence whole.
        AutomationProperties.SetName(ask, Question);
        AutomationProperties.SetHeadingLevel(ask, System.Windows.Automation.AutomationHeadingLevel.Level1);

        // The little switch, declaring the rule: off, this
        // screenshot's route only; on, every later one from this site, then every computer.
        // Feedback's switch toggles the one feedback rule instead, named after what it does.
        AlwaysSwitch = new MacSwitch { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        AlwaysSwitch.Apply(dark ? Theme.DarkTheme : Theme.Light);
        var always = feedback ? "Always put TormeTec™ screenshots in Feedback" : SiteRoute.AlwaysTitle(domain, ProjectName);
        AutomationProperties.SetName(AlwaysSwitch, always);
        AutomationProperties.SetHelpText(AlwaysSwitch, feedback ? "Later screenshots of TormeTec go into Feedback as drafts." : $"Later screenshots from {domain} go straight to {ProjectName}, on every computer");
        // Each control's focus handler keeps the focus index in step when focus moves by mouse or
        // by the system, so a later Enter or Space acts on what really has focus.
        AlwaysSwitch.GotKeyboardFocus += (_, _) => focus = 0;
        FrameworkElement always2 = new TextBlock { Text = always, FontSize = 13, Foreground = Theme.B(ink), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(AlwaysSwitch, Dock.Left);
        row.Children.Add(AlwaysSwitch);
        row.Children.Add(always2);
        var rowBack = new Border { CornerRadius = new CornerRadius(14), Background = Theme.B(calm), Padding = new Thickness(14, 11, 14, 11), Margin = new Thickness(0, 18, 0, 0), Child = row };

        // The two answers, the quick card's capsule faces: Keep in the settings' own
        // button look, Move the filled default with its 0.25 glow.
        var palette = dark ? SettingsWindow.Palette.DarkLook : SettingsWindow.Palette.LightLook;
        // With no current project, meaning the Inbox or a folder, the Keep label is built from
        // null instead of a name.
        var keep = KeepTitle = feedback ? "Keep here" : SiteRoute.KeepTitle(current == null ? null : CurrentName);
        KeepButton = new Button { Style = (System.Windows.Style)SettingsWindow.ControlLooksFor(palette)[typeof(Button)], Content = new TextBlock { Text = keep, TextTrimming = TextTrimming.CharacterEllipsis },
            Height = 36, Padding = new Thickness(20, 0, 20, 0), FontSize = 14 };
        AutomationProperties.SetName(KeepButton, keep);
        AutomationProperties.SetHelpText(KeepButton, "Leaves this screenshot where it is");
        KeepButton.Click += (_, _) => Answer(false);
        KeepButton.GotKeyboardFocus += (_, _) => focus = 1;
        var move = MoveTitle = feedback ? "Send to Feedback" : SiteRoute.MoveTitle(ProjectName);
        var moveFace = new Border { MinHeight = 36, CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(ButtonFill),
            Padding = new Thickness(18, 0, 18, 0), Effect = new DropShadowEffect { Color = ButtonFill, Opacity = 0.25, BlurRadius = 8, ShadowDepth = 1, Direction = 270 },
            Child = new TextBlock { Text = move, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis } };
        MoveButton = new Button { IsDefault = true, Cursor = System.Windows.Input.Cursors.Hand, Content = moveFace, Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) } };
        // Move's template is a bare ContentPresenter with no focus look of its own, so it borrows
        // Keep's.
        MoveButton.FocusVisualStyle = KeepButton.FocusVisualStyle;
        AutomationProperties.SetName(MoveButton, move);
        AutomationProperties.SetHelpText(MoveButton, feedback ? "Moves it into Feedback as a draft" : $"Moves this screenshot to {ProjectName}");
        MoveButton.Click += (_, _) => Answer(true);
        MoveButton.GotKeyboardFocus += (_, _) => focus = 2;
        MoveButton.MouseEnter += (_, _) => moveFace.Background = new SolidColorBrush(ImmediateSubmitCardView.HoverFill);
        MoveButton.MouseLeave += (_, _) => moveFace.Background = new SolidColorBrush(ButtonFill);

        // A wider site name keeps both answers on a line column of their own instead of
        // squeezing the labels into one row.
        Stacked = TooLongForOneRow(keep, move);
        FrameworkElement capsules;
        if (Stacked)
        {
            // When stacked, Move sits above Keep, but the tab order stays the switch, then Keep,
            // then Move.
            MoveButton.Margin = new Thickness(0, 0, 0, 10);
            capsules = new StackPanel { Children = { MoveButton, KeepButton } };
        }
        else
        {
            var capsuleRow = new Grid();
            // Keep takes only its own width, and Move stretches across the rest of the row.
            capsuleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            capsuleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(MoveButton, 1);
            MoveButton.Margin = new Thickness(12, 0, 0, 0);
            capsuleRow.Children.Add(KeepButton);
            capsuleRow.Children.Add(MoveButton);
            capsules = capsuleRow;
        }
        capsules.Margin = new Thickness(0, 20, 0, 0);

        // The feedback card's own box under the capsules: don't ask again.
        var inside = new StackPanel { Children = { art, new StackPanel { Margin = new Thickness(28, 0, 28, Corner), Children = { ask, rowBack, capsules } } } };
        if (feedback)
        {
            var any = new System.Windows.Controls.CheckBox { Margin = new Thickness(0, 14, 0, 0), Foreground = Theme.B(sub),
                Cursor = System.Windows.Input.Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left, Style = (System.Windows.Style)SettingsWindow.InputLooksFor(palette)[typeof(System.Windows.Controls.CheckBox)],
                Content = new TextBlock { Text = "Don’t ask me again", FontFamily = Theme.Ui, FontSize = 13, Foreground = Theme.B(sub), TextWrapping = TextWrapping.Wrap },
                ToolTip = "Screenshots of TormeTec™ stay where you take them. Settings, General turns the question back on." };
            QuietBox = any; AutomationProperties.SetName(QuietBox, "Don’t ask me again"); AutomationProperties.SetHelpText(QuietBox, "Screenshots of TormeTec™ stay where you take them. Settings, General turns the question back on.");
            QuietBox.GotKeyboardFocus += (_, _) => focus = 3;
            // The switch and the box are the two houses of one rule: checking one unchecks
            // the other.
            QuietBox.Checked += (_, _) => { if (AlwaysSwitch.IsChecked == true) AlwaysSwitch.IsChecked = false; };
            AlwaysSwitch.Checked += (_, _) => { if (QuietBox.IsChecked == true) QuietBox.IsChecked = false; };
            ((StackPanel)inside.Children[1]).Children.Add(QuietBox);
        }

        // The shape of the face, reported after it has one.
        inside.SizeChanged += (_, e) => inside.Clip = new RectangleGeometry(new Rect(e.NewSize), Corner, Corner);
        Card = new Border { Width = CardWidth, CornerRadius = new CornerRadius(Corner), Background = Theme.B(surface), Child = inside };
        // Tab visits the switch, KeepButton, MoveButton, and the box when it is
        // offered, independent of the focus rule.
        KeyboardNavigation.SetTabNavigation(Card, KeyboardNavigationMode.Cycle);
        // What the card is, to the blind: its whole name, and its
        // whole question as its help line; every control inside announces itself.
        Content = new Border { Margin = new Thickness(14), Child = Card, RenderTransform = rise,
            Effect = new DropShadowEffect { Color = Night, BlurRadius = 24, ShadowDepth = 4, Opacity = 0.3, Direction = 270 } };
        AutomationProperties.SetName(this, Title);
        AutomationProperties.SetHelpText(this, Question);

        // A single key answers: Escape leaves the shot where
        // it is, Enter answers Move unless Keep has focus, Tab steps through the switch,
        // the answers and the box, and Space works the focused control. All of them ride
        // the bare keys only, so the Alt, Ctrl and Windows shortcuts of the window beneath
        // are never taken.
        PreviewKeyDown += (_, e) =>
        {
            // A key held with Alt, Ctrl or the Windows key passes through untouched. Shift is not
            // in this mask, so Shift+Tab still reaches Press.
            if ((System.Windows.Input.Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Alt | System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Windows)) != System.Windows.Input.ModifierKeys.None) return;
            // The key is marked handled only when Press used it, so other keys keep their normal
            // routing.
            if (Press(e.Key, System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))) e.Handled = true;
        };
        // Closing by any route counts as Keep. The flag is set first so that the CloseCard call
        // inside Answer does not call Close again on a window that is already closing. If an
        // answer came before the close, Answer's own guard makes this call do nothing.
        Closed += (_, _) => { closed = true; Answer(false); };
    }

    /// <summary>The card closes if something else has it first, the wizard over it,
    /// or the project vanished under it. The answer stays where the shot is (false);
    /// the outline row beneath stays for next time.</summary>
    internal void CloseCard()
    {
        // A card that was never shown is not loaded and is left alone. A card already closing is
        // not closed twice.
        if (!closed && IsLoaded) Close();
    }

    /// <summary>The tab order: the switch, the left answer,
    /// the right answer, and the box when this card offers it.</summary>
    public IReadOnlyList<System.Windows.Controls.Control> FocusOrder => QuietBox == null
        ? new System.Windows.Controls.Control[] { AlwaysSwitch, KeepButton, MoveButton }
        : new System.Windows.Controls.Control[] { AlwaysSwitch, KeepButton, MoveButton, QuietBox };

    /// <summary>
    /// An index of 3 arises only from the box's focus handler, so it never runs past a three-item
    /// list.
    /// </summary>
    public System.Windows.Controls.Control Focused => FocusOrder[focus];

    /// <summary>A bare key, applied: Escape keeps, Enter Moves unless Keep has focus, Tab
    /// cycles (Shift backwards), and Space toggles the switch or the box when one has
    /// focus and otherwise answers with the focused answer.</summary>
    internal bool Press(System.Windows.Input.Key key, bool shift = false)
    {
        switch (key)
        {
            case System.Windows.Input.Key.Tab:
                var count = FocusOrder.Count;
                // Stepping back adds count - 1 instead of subtracting 1, so the sum never goes
                // negative. With three controls, Shift+Tab from the switch gives (0 + 2) % 3 = 2,
                // which is Move.
                focus = (focus + (shift ? count - 1 : 1)) % count;
                FocusNow(); return true;
            case System.Windows.Input.Key.Escape: Answer(false); return true;
            // The guarded Space cases must come before the bare Space case. Otherwise Space on the
            // switch or the box would answer instead of toggling.
            case System.Windows.Input.Key.Space when focus == 0:
                AlwaysSwitch.IsChecked = !(AlwaysSwitch.IsChecked == true); return true;
            case System.Windows.Input.Key.Space when focus == 3 && QuietBox != null:
                QuietBox.IsChecked = !(QuietBox.IsChecked == true); return true;
            // Space answers Move only when Move has focus. On Keep it answers Keep.
            case System.Windows.Input.Key.Space: Answer(focus == 2); return true;
            // Enter answers Keep only when Keep has focus. From the switch or the box it answers
            // Move.
            case System.Windows.Input.Key.Enter: Answer(focus != 1); return true;
            default: return false;
        }
    }

    /// <summary>Putting keyboard focus on the chosen answer (only where the card shows:
    /// behind another window the first to appear keeps it).</summary>
    internal void FocusNow()
    {
        // A card hidden behind another window does not pull focus away from the one in front.
        if (IsVisible) System.Windows.Input.Keyboard.Focus(Focused);
    }

    /// <summary>
    /// An outside cancel answers Keep, and the window then closes.
    /// </summary>
    public void CancelFromOutside() => Answer(false);

    void Answer(bool move)
    {
        // Only the first answer reaches the callback. Buttons, keys, an outside cancel and the
        // window closing can all arrive, and a later one is dropped.
        if (answered) return;
        answered = true;
        // The callback runs before the window closes. It receives the answer and the switch's
        // state as it stood at that moment.
        done(move, AlwaysSwitch.IsChecked == true);
        CloseCard();
    }

    /// <summary>The card speaks its question the moment it appears:
    /// focus alone announces the control, and a card that opens without
    /// taking focus, or one a window in front of it leaves unfocused, would say nothing.</summary>
    internal void Announce()
    {
        // The wording is recorded before any peer lookup, so the checks see it even when there is
        // no peer to speak through.
        AnnouncedForChecks = Question;
        try
        {
            // An existing peer is reused. One is created only when the card has none yet.
            var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(Card) ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(Card);
            if (peer == null) return;
            peer.RaiseNotificationEvent(System.Windows.Automation.AutomationNotificationKind.ActionCompleted,
                System.Windows.Automation.AutomationNotificationProcessing.ImportantMostRecent,
                Question, "TormeTec.SiteRoute");
        }
        catch (InvalidOperationException) { /* no peer yet; the announce is courtesy */ }
    }

    /// <summary>The card rises quietly off the top edge, the quick card's, a decelerating
    /// 12-point travel.</summary>
    internal void Rise()
    {
        // The card travels 12 points up, from an offset of 12 down to 0, in 0.22 s, slowing as it
        // ends.
        rise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(12, 0, TimeSpan.FromSeconds(0.22))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    /// <summary>The project's tile: its own picture when it has one, otherwise its
    /// initials on its own colors, in the glass square (its own clip).</summary>
    void DrawFace(string name, bool dark)
    {
        Color C(uint v) => Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        // The project's own picture, when it has one, filling the glass with no words.
        var image = ProjectImages.Image(Project);
        if (image != null)
        {
            tile.Background = Brushes.White;
            tile.Child = new System.Windows.Controls.Image { Source = image, Stretch = Stretch.UniformToFill };
            RenderOptions.SetBitmapScalingMode(tile.Child, BitmapScalingMode.HighQuality);
            HasPicture = true; return;
        }

        // The project's own colors (its chosen color when it has one, else ones drawn
        // from its Id) behind its initials.
        var chosen = TormeTec.App.Projects.Shared.Sharing.Store?.ProjectById(Project)?.Color;
        // A null or empty chosen color falls back to the project's Id, so every project still gets
        // colors.
        var (back, fore) = Shelves.Colors(!string.IsNullOrEmpty(chosen) ? chosen : Project);
        tile.Background = Theme.B(C(back));
        tile.Child = new TextBlock { Text = Shelves.Initials(name), FontSize = 32, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
            Foreground = Theme.B(C(fore)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>The face for TormeTec Feedback: the app's own icon, glyph on its gradient
    /// square, standing in the site's place while TormeTec Feedback stays the name
    /// it goes by elsewhere.</summary>
    void DrawFeedbackFace(bool dark)
    {
        tile.Background = Brushes.White;
        var mark = new System.Windows.Controls.Border { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        ProjectStrip.FeedbackFace(mark, dark);
        // The mark's own effect is removed so that the face's drop shadow is the only one drawn.
        mark.Effect = null;
        tile.Child = mark;
        HasPicture = true;
    }

    /// <summary>Fetch the site's own icon, scale it in with a small spring when it
    /// arrives, and leave today's tile when it does not.</summary>
    internal async System.Threading.Tasks.Task FetchIcon(string origin)
    {
        try
        {
            using var icon = await WizardIcon.Fetch(origin);
            // An icon that arrives after the card was answered is not drawn. The icon is disposed
            // when the method ends, after it has been turned into an image source.
            if (icon == null || answered) return;
            var avatar = WizardIcon.Avatar(icon);
            if (avatar == null) return;
            var img = Pictures.ToSource(avatar);
            if (img == null) return;
            tile.Background = Brushes.White;
            tile.Child = new System.Windows.Controls.Image { Source = img, Stretch = Stretch.UniformToFill };
            HasPicture = true;
            // The glass holds it and the icon grows in: a small spring from just over
            // half its size.
            var scale = new ScaleTransform(0.55, 0.55);
            tile.RenderTransform = scale;
            var grow = new DoubleAnimation(0.55, 1, TimeSpan.FromSeconds(0.35))
            { EasingFunction = new BackEase { Amplitude = 0.4, EasingMode = EasingMode.EaseOut } };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or InvalidOperationException) { /* start failure or timeout: the tile stays */ }
    }

    /// <summary>Whether the two answers must stack beside a wider name instead of
    /// crowding one straight row: the reserved keep gap editorial's
    /// answer skeleton holds, measured at the type the answers are set in plus the
    /// move face's padding.</summary>
    static bool TooLongForOneRow(string keep, string move)
    {
        double Width(string text, double size, FontWeight weight) =>
            new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(Theme.Ui, FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black, 1).WidthIncludingTrailingWhitespace;
        // The 40 is Keep's 20 + 20 horizontal padding. The 4 is slack for the button's own chrome.
        double left = Width(keep, 14, FontWeights.Normal) + 40 /*padding*/ + 4;
        // The 36 is the Move face's 18 + 18 padding. The 8 leaves room for its glow.
        double right = Width(move, 15, FontWeights.SemiBold) + 36 /*padding*/ + 8;
        // The space available is 420 - 2 × 28 = 364. For example, a 90-wide Keep label gives 134
        // and a 140-wide Move label gives 184, so 134 + 12 + 184 = 330 and the buttons fit on one
        // row. A 200-wide Move label gives 134 + 12 + 244 = 390, so they stack.
        return left + 12 /*gap*/ + right > CardWidth - 2 * 28;
    }

}
