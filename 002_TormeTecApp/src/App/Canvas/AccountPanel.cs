using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Automation;

using TormeTec.App.Sync;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>The account panel: the account you are in, the others
/// you can switch to, and what sync does here.
///
/// It opens ABOUT your face: the little face grows into the big one
/// at the top of the panel while the panel grows around it, so the
/// two read as one growing thing and not a swap. It opens over the
/// element it was opened from.</summary>
sealed class AccountPanel
{
    public const double Width = 330, ShadowRoom = 12;
    const double Outer = 11;
    static readonly Color Red = Color.FromRgb(255, 59, 48);

    /// <summary>The panel THAT IS OPEN, or none.</summary>
    public static AccountPanel Shown { get; private set; }

    /// <summary>When the last one shut.</summary>
    public static DateTime ClosedAt { get; private set; }

    /// <summary>Turns the growth off for automated checks.</summary>
    public static bool NoGrowthForChecks { get; set; }

    /// <summary>
    /// Growth runs only when the system allows client-area animation, checks have not turned it
    /// off, autopilot is off and TORMETEC_TEST is unset. If any of these fails, Open and Close jump
    /// straight to their end states.
    /// </summary>
    static bool Animate => SystemParameters.ClientAreaAnimation && !NoGrowthForChecks && !Updates.IsAutopilot
        && Environment.GetEnvironmentVariable("TORMETEC_TEST") == null;

    /// <summary>
    /// The offsets of minus ShadowRoom cancel the holder's ShadowRoom padding, so the panel's own
    /// top-left lands on the placement target's top-left (-12 + 12 = 0), and the shadow gets 12
    /// pixels of room on every side inside the popup.
    /// </summary>
    readonly Popup popup = new() { Placement = PlacementMode.Relative, HorizontalOffset = -ShadowRoom, VerticalOffset = -ShadowRoom,
        StaysOpen = true, AllowsTransparency = true, PopupAnimation = PopupAnimation.None, Focusable = true };
    readonly Theme theme;
    readonly Actions actions;
    readonly FrameworkElement card;

    readonly Border holder = new() { Padding = new Thickness(ShadowRoom) };

    /// <summary>Card and overflow share one clip region, so the whole
    /// panel grows as one rectangle while the window stays at the
    /// measured full size.</summary>
    readonly Grid stage = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    readonly Border fill = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
    readonly Border edge = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false,
        BorderThickness = new Thickness(1) };
    readonly Grid content = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    readonly RectangleGeometry clip = new();
    readonly Border root = new();
    /// <summary>
    /// k is the growth: 0 is the little card, 1 is the open panel.
    /// </summary>
    double k = 1;
    Border head;

    readonly Func<(Rect frame, bool bare)> where;
    Rect start = new(14, 14, 40, 40);
    Size cardSize = new(330, 80);
    double fullHeight = 400;
    bool bare;
    readonly ScaleTransform faceScale = new();
    readonly ScaleTransform nameScale = new();
    FrameworkElement face, rule, status, syncRow, now;
    TextBlock name;
    UIElement menu;

    /// <param name="under">The element the growth runs out of and
    /// lands on. The whole thing is drawn where that element is.</param>
    public AccountPanel(FrameworkElement under, Theme theme, Actions actions,
                        Func<(Rect frame, bool bare)> where = null)
    {
        this.theme = theme;
        this.actions = actions;
        card = under;
        // Without a source, the growth starts from a 40 by 40 square at (11, 11).
        this.where = where ?? (() => (new(Outer, Outer, 40, 40), false));

        // Card and the overflow below it share one clipped rectangle on
        // a stage that is the full size from the start; only the visible
        // part is drawn.
        content.Clip = clip;
        content.Children.Add(root);
        stage.Children.Add(fill);
        stage.Children.Add(content);
        stage.Children.Add(edge);
        holder.Child = stage;

        popup.PlacementTarget = under;
        // Escape closes the open panel.
        popup.Opened += (_, _) => { Shown = this; root.Focus(); };
        KeyboardReach.PopupKeys(popup, root);
        // Shown is cleared only if it still points here, so a panel opened since then keeps its
        // place. The unhook here also covers a close made outside Close and CloseNow.
        popup.Closed += (_, _) => { Watch(false); if (Shown == this) Shown = null; ClosedAt = DateTime.UtcNow; };
        root.Focusable = true;
        root.KeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };

        AutomationProperties.SetName(root, "Account panel");
        popup.Child = holder;
    }

    /// <summary>Open and not on its way out.</summary>
    public bool IsOpen => popup.IsOpen && !closing;
    public event Action<bool> OpenChanged;
    public void Open()
    {
        Measure();
        Fill();
        // Open ABOUT the account: the face grows from the little one's
        // place into the big one, the rest settles toward its shape.
        bool motion = Animate;
        // Fill has just run MeasureFull, which puts k back to what it was, so k is set here, after
        // Fill. Apply runs before IsOpen so the first frame drawn is the little shape, not a flash
        // of the full panel.
        k = motion ? 0 : 1;
        Apply();
        closing = false;
        popup.IsOpen = true;
        card.Opacity = 0; // the growing face is the only face on the screen while it grows
        OpenChanged?.Invoke(true);
        Watch(true);
        if (motion) Run(1, 0.32);
    }

    /// <summary>Where the little face is right now, and whether
    /// anything is on it.</summary>
    void Measure()
    {
        var (frame, isBare) = where();
        start = frame;
        bare = isBare;
        // Held to at least 1 so a card not yet laid out does not give a zero-sized frame.
        cardSize = new(Math.Max(1, card.ActualWidth), Math.Max(1, card.ActualHeight));
    }

    /// <summary>Runs the growth one rendering frame per step, timed by
    /// a stopwatch.</summary>
    void Run(double to, double seconds, Action done = null)
    {
        // Only one Rendering handler may be hooked at a time. Starting from the current k lets a
        // reversal mid-growth carry on from where it is instead of snapping.
        Stop();
        var from = k;
        var clock = Stopwatch.StartNew();
        EventHandler frame = null;
        frame = (_, _) =>
        {
            var elapsed = clock.Elapsed.TotalSeconds;
            k = TormeTec.Core.PanelGrowth.Step(from, to, elapsed, seconds);
            Apply();
            // The last frame is applied before Stop, and done runs after Stop, so Finish's own
            // Stop finds nothing left to unhook.
            if (elapsed >= seconds) { Stop(); done?.Invoke(); }
        };
        running = frame;
        CompositionTarget.Rendering += running;
    }

    EventHandler running;
    void Stop()
    {
        if (running is null) return;
        CompositionTarget.Rendering -= running;
        running = null;
    }

    Window owner;
    /// <summary>Close on outside click, on Escape, when the window
    /// moves and when it loses activation.</summary>
    void Watch(bool on)
    {
        // The window is captured when hooking so the same window is unhooked later. If there is no
        // window, nothing is hooked and Watch(false) does nothing.
        if (on) owner = Window.GetWindow(popup.PlacementTarget);
        if (owner is null) return;
        if (on)
        {
            owner.PreviewMouseDown += PressedElsewhere;
            owner.PreviewKeyDown += EscapePressed;
            owner.LocationChanged += Moved;
            owner.Deactivated += LeftApp;
        }
        else
        {
            owner.PreviewMouseDown -= PressedElsewhere;
            owner.PreviewKeyDown -= EscapePressed;
            owner.LocationChanged -= Moved;
            owner.Deactivated -= LeftApp;
            owner = null;
        }
    }
    /// <summary>A press in the window that is not on the element the
    /// panel was opened from closes it.</summary>
    void PressedElsewhere(object sender, MouseButtonEventArgs e)
    { if (!popup.PlacementTarget.IsMouseOver && IsOpen) { Close(); e.Handled = true; } }
    void EscapePressed(object sender, KeyEventArgs e)
    { if (e.Key == Key.Escape && IsOpen) { Close(); e.Handled = true; } }
    /// <summary>
    /// The popup is a separate window and does not follow the window it was opened over, so it
    /// shuts at once rather than being left behind.
    /// </summary>
    void Moved(object sender, EventArgs e) => CloseNow();

    /// <summary>The window lost activation. Checked after the
    /// deactivation has been delivered: the panel stays open while the
    /// pointer is over it, keyboard focus is inside it, or the window
    /// is active again.</summary>
    void LeftApp(object sender, EventArgs e)
        => popup.Dispatcher.BeginInvoke(new Action(() =>
        { if (!popup.IsMouseOver && !root.IsKeyboardFocusWithin && !(owner?.IsActive ?? false)) Close(); }));

    /// <summary>Closes at once, with no withdrawal.</summary>
    public void CloseNow()
    {
        if (!popup.IsOpen) return;
        // If a withdrawal is already running, OpenChanged is not raised twice, and Finish stops
        // that withdrawal where it is.
        if (!closing) { closing = true; Watch(false); OpenChanged?.Invoke(false); }
        Finish();
    }

    /// <summary>The withdrawal: the growth run backwards, and the
    /// popup closes when it ends.</summary>
    bool closing;
    public void Close()
    {
        // A second Close during a withdrawal is ignored. Measure rereads the face's place so the
        // withdrawal lands where the little face is now.
        if (!popup.IsOpen || closing) return;
        closing = true;
        Watch(false); // a panel on its way out owes nothing further to a click
        Measure();
        OpenChanged?.Invoke(false);
        // At k = 0 there is nothing to run backwards.
        if (Animate && k > 0) Run(0, 0.24, Finish);
        else Finish();
    }
    void Finish()
    {
        Stop();
        k = 0; // closed IS the resting layout, one place for both withdrawals
        // The little card was hidden at Open and is always shown again here, whichever way the
        // panel closed.
        card.Opacity = 1;
        popup.IsOpen = false;
        // Cleared last so IsOpen and the next Open see a fully closed panel.
        closing = false;
    }

    /// <summary>Re-reads the account, and redraws. The window calls
    /// this when any of the things it shows has changed.</summary>
    public void Refresh()
    {
        // Does nothing while closed or withdrawing. The rebuild also measures the full height
        // again, and Apply redraws at the current k.
        if (!IsOpen) return;
        KeyboardReach.Refill(root, Fill);
        Apply();
    }

    /// <summary>The one place the panel's size, its corners and its
    /// fill are decided. The start geometry comes from the little face
    /// while the end is the panel's measured size.</summary>
    void Apply()
    {
        var o = new TormeTec.Core.PanelGrowth.Box(start.X, start.Y, start.Width, start.Height);
        var f = TormeTec.Core.PanelGrowth.Frame(cardSize.Width, cardSize.Height, Width, fullHeight, k);
        var r = TormeTec.Core.PanelGrowth.Radius(k);
        var op = TormeTec.Core.PanelGrowth.BackOpacity(bare, k);
        var mine = TormeTec.Core.PanelGrowth.MenuOpacity(k);

        // The stage is whichever is larger of the two endpoints, so
        // neither endpoint is clipped at any frame.
        stage.Width = Math.Max(Width, cardSize.Width);
        stage.Height = Math.Max(fullHeight, cardSize.Height);
        clip.Rect = new(0, 0, f.Width, f.Height);
        clip.RadiusX = clip.RadiusY = r;
        foreach (var layer in new[] { fill, edge })
        {
            layer.Width = f.Width;
            layer.Height = f.Height;
            layer.CornerRadius = new(r);
        }
        fill.Opacity = op;
        edge.Opacity = op;

        // The outer padding grows from 0 to 11, so it is 5.5 at k = 0.5.
        root.Padding = new(TormeTec.Core.PanelGrowth.Lerp(0, Outer, k));

        if (head is not null)
        {
            var (padX, padY) = TormeTec.Core.PanelGrowth.HeadPadding(o, k);
            head.Padding = new(padX, padY, Outer + 3, Outer + 3);
            head.CornerRadius = new(TormeTec.Core.PanelGrowth.Lerp(14, 20, k));
            // A new brush is made each frame so its opacity follows the fill's.
            head.Background = new SolidColorBrush(CardFill) { Opacity = op };
        }
        // The face is built at 48 in both heads, so dividing by 48 turns the avatar box into a
        // scale. When that box is 48 wide, the scale is 1.
        var s = TormeTec.Core.PanelGrowth.Avatar(o, Outer, k).Width / 48;
        // Only the face uses a LayoutTransform, so the head reflows around it as it grows. The
        // name uses a RenderTransform and scales without moving its neighbours.
        faceScale.ScaleX = faceScale.ScaleY = s;
        // The name is built at 16, so at k = 0 it draws at 14/16 = 0.875 of that size, reading as
        // 14.
        nameScale.ScaleX = nameScale.ScaleY = TormeTec.Core.PanelGrowth.Lerp(14.0 / 16, 1, k);

        // The parts that belong to the open panel fade in with the growth.
        if (rule is not null) { rule.Opacity = mine; rule.Margin = new(0, TormeTec.Core.PanelGrowth.Lerp(3, ShadowRoom, k), 0, 0); }
        if (status is not null) status.Margin = new(0, TormeTec.Core.PanelGrowth.Lerp(4, ShadowRoom, k), 0, 0);
        if (now is not null) now.Opacity = mine;
        if (syncRow is not null) syncRow.Opacity = mine;
        if (menu is not null) menu.Opacity = mine;
    }

    /// <summary>The size the panel is at k=1, measured, not guessed.
    /// Called once per fill.</summary>
    void MeasureFull()
    {
        var at = k;
        // Forces k = 1 so the padding and scales match the open panel before measuring. The height
        // is rounded up and held to at least 120, so a desired 287.4 becomes 288. The caller's k
        // is put back afterwards.
        k = 1;
        Apply();
        root.Width = Width;
        root.Measure(new(Width, double.PositiveInfinity));
        fullHeight = Math.Max(120, Math.Ceiling(root.DesiredSize.Height));
        k = at;
    }

    /// <summary>
    /// Builds the expanded panel without showing its Popup.
    /// </summary>
    public FrameworkElement BuildForTest()
    {
        Fill();
        k = 1;
        Apply();
        return holder;
    }

    /// <summary>
    /// The measured expanded body.
    /// </summary>
    public Size FullSizeForTest
        => new(Width, fullHeight);

    /// <summary>
    /// Renders growth fraction *at* with *cardIs* as the little
    /// panel and *avatar* as where the face was, without showing the
    /// popup.
    /// </summary>
    public FrameworkElement GrowthFrameForTest(double at, Size cardIs, Rect avatar, bool isBare)
    {
        cardSize = cardIs;
        start = avatar;
        bare = isBare;
        // The panel is built once and reused across frames, since Fill would measure it again.
        if (head is null) Fill();
        k = at;
        Apply();
        holder.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        holder.Arrange(new(holder.DesiredSize));
        holder.UpdateLayout();
        return holder;
    }

    /// <summary>
    /// Stops any growth and sets the panel to fraction *at*.
    /// </summary>
    public void SetGrowthForTest(double at)
    { Stop(); k = at; Apply(); holder.UpdateLayout(); }

    public double GrowthForTest => k;
    public bool BareForTest => bare;

    /// <summary>
    /// The little face's square the growth starts from.
    /// </summary>
    public Rect StartForTest => start;

    public Rect VisibleForTest => clip.Rect;
    public double RadiusForTest => clip.RadiusX;
    public double FillOpacityForTest => fill.Opacity;

    /// <summary>
    /// Where the popup landed, in the placement element's own coordinates.
    /// </summary>
    public Vector PlacementForTest
        => new(popup.HorizontalOffset + holder.Padding.Left, popup.VerticalOffset + holder.Padding.Top);
    /// <summary>Whether the popup is anchored to the card with
    /// Relative placement.</summary>
    public bool PlacedOnCardForTest
        => popup.Placement == PlacementMode.Relative && popup.PlacementTarget == card;

    /// <summary>Where the face draws now: its square in the stage's
    /// coordinates, after the growth. Null when there is no face on
    /// the stage.</summary>
    public Rect? AvatarForTest
    {
        get
        {
            if (face is not null && !face.IsDescendantOf(stage)) return null;
            // A face not yet laid out has no size, so layout is forced before its bounds are read.
            if (face is not null && face.ActualWidth == 0)
            { stage.Measure(new(double.PositiveInfinity, double.PositiveInfinity)); stage.Arrange(new(stage.DesiredSize)); stage.UpdateLayout(); }
            return face is null ? null : face.TransformToAncestor(stage).TransformBounds(new(0, 0, face.ActualWidth, face.ActualHeight));
        }
    }

    /// <summary>The stage's and the card's top-left corners on the
    /// screen, or null when either is not shown.</summary>
    public (Point, Point)? ScreenForTest
    {
        get
        {
            try
            {
                if (PresentationSource.FromVisual(stage) is null || PresentationSource.FromVisual(card) is null) return null;
                // PointToScreen throws when the visual loses its source between the check and the
                // call, and that case is treated as not shown.
                return (stage.PointToScreen(default), card.PointToScreen(default));
            }
            catch (InvalidOperationException) { return null; }
        }
    }

    // ---------- colors ----------
    Color OuterFill => theme.Dark ? Color.FromRgb(38, 38, 41) : Color.FromRgb(244, 244, 244);
    Color CardFill => theme.Dark ? Color.FromRgb(51, 51, 55) : Colors.White;
    Color Hot => theme.Dark ? Color.FromRgb(64, 64, 69) : Color.FromRgb(240, 240, 240);
    Color Ink => theme.Label;
    Color Dim => theme.Secondary;

    /// <summary>Builds the panel's content from the accounts.</summary>
    void Fill()
    {
        root.Width = Width;
        root.Background = Brushes.Transparent;
        fill.Background = Theme.B(OuterFill);
        fill.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Direction = 270, Opacity = theme.Dark ? .5 : .2, Color = Colors.Black };
        edge.BorderBrush = Theme.B(theme.Dark ? Color.FromArgb(38, 255, 255, 255) : Color.FromArgb(20, 0, 0, 0));

        // Every part is forgotten before the rebuild, because Apply skips the ones left null. The
        // local head builds none of rule, status, syncRow or now.
        head = null; face = rule = status = syncRow = now = null; name = null;
        var col = new StackPanel();
        var syncing = Syncing.Client;
        // The account head is used only when there is an active profile and the sync client is
        // signed in. Otherwise the local head is used.
        col.Children.Add(Accounts.ActiveProfile is { } me && syncing is { IsSignedIn: true } ? Current(me, syncing) : LocalHeader());

        var rows = new StackPanel();
        var others = Group();
        // The active account is left out of the list. A profile with no name shows its e-mail as
        // the main line with no detail under it.
        foreach (var p in Accounts.Profiles.Where(p => p.Id != Accounts.Active))
        {
            var id = p.Id;
            others.Children.Add(Row(() => actions.SwitchTo(id), Face(p, 32), p.Name.Length > 0 ? p.Name : p.Email, p.Name.Length > 0 ? p.Email : null, Ink));
        }
        // Only offered when an account is active.
        if (Accounts.Active is not null)
            others.Children.Add(Row(() => actions.SwitchTo(null), IconCircle("\uE7F8", Dim), "This computer only", "No account, nothing syncs", Ink));
        // With Microsoft sign-in available, each service gets its own row. Otherwise a single row
        // adds a Google account.
        if (Accounts.MicrosoftAvailable)
        {
            others.Children.Add(Row(() => actions.Add(SignInProvider.Google), MarkCircle(SignInChooser.Mark(SignInProvider.Google)), "Add a Google account", null, Ink));
            others.Children.Add(Row(() => actions.Add(SignInProvider.Microsoft), MarkCircle(SignInChooser.Mark(SignInProvider.Microsoft)), "Add a Microsoft account", "Outlook, Hotmail, work or school", Ink));
        }
        else
        {
            others.Children.Add(Row(() => actions.Add(SignInProvider.Google), IconCircle("\uE710", theme.Accent), "Add another account", null, Ink));
        }
        rows.Children.Add(Wrap(others));

        // The rows that act on synced data appear only when an account is active and signed in.
        if (Accounts.Active is not null && syncing is { IsSignedIn: true })
        {
            var mine = Group();
            mine.Children.Add(Row(actions.Disconnect, IconCircle("\uF3B1", Dim), "Disconnect this computer", null, Ink));
            mine.Children.Add(Row(actions.Wipe, IconCircle("\uE74D", Red), "Delete my synced data", null, Red));
            rows.Children.Add(Wrap(mine));
        }

        var legalLinks = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 2, 0, 0) };
        legalLinks.Children.Add(Link("Privacy", "https://shots.example/privacy/"));
        legalLinks.Children.Add(new TextBlock { Text = "·", Foreground = Theme.B(Dim), FontSize = 11, Margin = new(6, 0, 6, 0) });
        legalLinks.Children.Add(Link("Terms", "https://shots.example/terms/"));
        rows.Children.Add(legalLinks);

        col.Children.Add(rows);
        menu = rows;
        root.Child = col;
        // Measured once, now, at full size.
        MeasureFull();
    }

    /// <summary>Marks the account face so it scales with the growth,
    /// and hands it back for the arrangement to place.</summary>
    FrameworkElement Grows(FrameworkElement avatar)
    {
        avatar.LayoutTransform = faceScale;
        face = avatar;
        return avatar;
    }

    /// <summary>The head, with the account in it: the face, the name,
    /// the e-mail, the sync status and the sync switch, and the arrow
    /// that closes it.</summary>
    FrameworkElement Current(AccountsLayout.Profile me, SyncClient c)
    {
        var top = new DockPanel();
        var arrow = ChevronButton();
        DockPanel.SetDock(arrow, Dock.Right);
        top.Children.Add(arrow);

        var photo = Grows(Face(me, 48));
        photo.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(photo, Dock.Left);
        top.Children.Add(photo);

        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(ShadowRoom, 0, 8, 0) };
        name = new TextBlock { Text = me.Name.Length > 0 ? me.Name : me.Email, FontFamily = Theme.Ui, FontSize = 16,
            FontWeight = FontWeights.SemiBold, Foreground = Theme.B(Ink), TextWrapping = TextWrapping.Wrap,
            RenderTransform = nameScale, RenderTransformOrigin = new(0, .5) };
        who.Children.Add(name);
        if (me.Name.Length > 0)
            who.Children.Add(new TextBlock { Text = me.Email, FontFamily = Theme.Ui, FontSize = 12.5,
                Foreground = Theme.B(Dim), TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 0) });
        top.Children.Add(who);

        var on = c.State.Enabled;

        // The status line, with a tick when synced or a spinner while working.
        var status = new DockPanel { Margin = new(0, ShadowRoom, 0, 0) };
        var reach = new TextBlock { Text = "Sync now", FontFamily = Theme.Ui, FontSize = 12, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.B(on ? theme.Accent : Dim),
            Cursor = on ? Cursors.Hand : Cursors.Arrow, Margin = new(ShadowRoom - 4, 0, 0, 0) };
        // Sync now can be pressed, by pointer or keyboard, only while sync is on. Otherwise it
        // shows dimmed with an arrow cursor.
        if (on)
            reach.MouseLeftButtonUp += (_, e) => { e.Handled = true; actions.SyncNow(); };
        if (on) KeyboardReach.Press(reach, actions.SyncNow, "Sync now", 4);
        AutomationProperties.SetName(reach, "Sync now");
        DockPanel.SetDock(reach, Dock.Right);
        status.Children.Add(reach);
        if (c.Shown == SyncClient.Status.Idle)
        {
            var tick = SyncedTick(14);
            DockPanel.SetDock(tick, Dock.Left);
            status.Children.Add(tick);
        }
        else if (c.Shown == SyncClient.Status.Syncing)
        {
            var spin = Spinner(13, theme.Accent);
            DockPanel.SetDock(spin, Dock.Left);
            status.Children.Add(spin);
        }
        status.Children.Add(new TextBlock { Text = c.StatusLine, FontFamily = Theme.Ui, FontSize = 12.5,
            Foreground = Theme.B(Dim), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });

        // The switch turns sync on and off for this computer.
        var syncRow = new DockPanel { Margin = new(0, ShadowRoom - 2, 0, 0) };
        // IsChecked is set before the handlers are hooked, so building the switch never calls
        // SetSync.
        var sw = new MacSwitch { IsChecked = on, VerticalAlignment = VerticalAlignment.Center };
        sw.Apply(theme);
        AutomationProperties.SetName(sw, "Sync this computer");
        // Refresh rebuilds the whole panel, so this switch is replaced by a new one after every
        // toggle.
        sw.Checked += (_, _) => { actions.SetSync(true); Refresh(); };
        sw.Unchecked += (_, _) => { actions.SetSync(false); Refresh(); };
        DockPanel.SetDock(sw, Dock.Right);
        syncRow.Children.Add(sw);
        syncRow.Children.Add(new TextBlock { Text = "Sync this computer", FontFamily = Theme.Ui, FontSize = 12.5, Foreground = Theme.B(Ink), VerticalAlignment = VerticalAlignment.Center });

        var line = Rule();
        // The locals shadow the fields, and this line is what lets Apply fade and move them with
        // k.
        rule = line; this.status = status; now = reach; this.syncRow = syncRow;
        var show = new StackPanel { Children = { top, line, status, syncRow } };
        head = new Border { Background = Theme.B(CardFill), CornerRadius = new(20), Padding = new(14), Child = show };
        return head;
    }

    /// <summary>The head when no account is signed in: this computer
    /// only, and a note that nothing here syncs.</summary>
    FrameworkElement LocalHeader()
    {
        var top = new DockPanel();
        var arrow = ChevronButton();
        DockPanel.SetDock(arrow, Dock.Right);
        top.Children.Add(arrow);
        var photo = Grows(IconCircle("\uE7F8", Dim, 48));
        photo.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(photo, Dock.Left);
        top.Children.Add(photo);
        name = new TextBlock { Text = "This computer only", FontFamily = Theme.Ui, FontSize = 16,
            FontWeight = FontWeights.SemiBold, Foreground = Theme.B(Ink),
            RenderTransform = nameScale, RenderTransformOrigin = new(0, .5) };
        top.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(ShadowRoom, 0, 8, 0),
            Children = {
                name,
                new TextBlock { Text = "Screenshots here don’t sync. Pick an account to sync.", FontFamily = Theme.Ui,
                    FontSize = 12.5, Foreground = Theme.B(Dim), TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 0) } } });
        head = new Border { Background = Theme.B(CardFill), CornerRadius = new(20), Padding = new(14), Child = top };
        return head;
    }

    // ---------- pieces ----------
    static StackPanel Group() => new();

    /// <summary>A group of rows on its own rounded card.</summary>
    Border Wrap(StackPanel rows) => new()
    {
        Background = Theme.B(theme.Dark ? CardFill : Color.FromArgb(230, 255, 255, 255)),
        CornerRadius = new(20), Padding = new(6), Margin = new(0, 10, 0, 0), Child = rows
    };

    /// <summary>A one-pixel rule across the head.</summary>
    Border Rule() => new()
    {
        Height = 1,
        Background = Theme.B(theme.Dark ? Color.FromArgb(31, 255, 255, 255) : Color.FromArgb(20, 0, 0, 0)),
        Margin = new(0, ShadowRoom, 0, 0)
    };

    /// <summary>A row you can press: an icon, its own name and an
    /// optional detail — and the whole of it pointable.</summary>
    Border Row(Action act, FrameworkElement icon, string top, string bottom, Color ink)
    {
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(ShadowRoom, 0, 0, 0) };
        words.Children.Add(new TextBlock { Text = top, FontFamily = Theme.Ui, FontSize = 13.5, FontWeight = FontWeights.Medium, Foreground = Theme.B(ink), TextWrapping = TextWrapping.Wrap });
        if (bottom is not null)
            words.Children.Add(new TextBlock { Text = bottom, FontFamily = Theme.Ui, FontSize = 12, Foreground = Theme.B(Dim), TextWrapping = TextWrapping.Wrap, Margin = new(0, 1, 0, 0) });
        var body = new DockPanel { Children = { icon, words } };
        DockPanel.SetDock(icon, Dock.Left);

        var row = new PressBorder { Padding = new(10, 8, 10, 8), CornerRadius = new(14), Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = body };
        row.MouseEnter += (_, _) => row.Background = Theme.B(Hot);
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        // The panel starts withdrawing before the action runs. Marking the press handled keeps it
        // from reaching anything underneath.
        row.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); act(); };
        // Reachable by keyboard too, through the same path the pointer's does.
        KeyboardReach.Press(row, () => { Close(); act(); }, null, 14);
        AutomationProperties.SetName(row, top);
        return row;
    }

    /// <summary>The circle behind a glyph-only row: the tint at low
    /// opacity, the glyph at full strength, the same size as a face.</summary>
    FrameworkElement IconCircle(string glyph, Color tint, double size = 32) => new Border
    {
        Width = size, Height = size, CornerRadius = new(size / 2), Background = Theme.B(Color.FromArgb(31, tint.R, tint.G, tint.B)),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = glyph, FontFamily = Theme.Icons, FontSize = size * 0.42, Foreground = Theme.B(tint),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
    };

    /// <summary>A sign-in service's mark on a white puck with a thin
    /// ring, the size of a face circle.</summary>
    FrameworkElement MarkCircle(ImageSource mark) => new Border
    {
        Width = 32, Height = 32, CornerRadius = new(16), Background = Brushes.White,
        VerticalAlignment = VerticalAlignment.Center,
        BorderBrush = Theme.B(Color.FromArgb(26, 0, 0, 0)), BorderThickness = new(1), // white on white is nothing — the ring makes the puck
        Child = new Image { Source = mark, Width = 15, Height = 15,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
    };

    /// <summary>The arrow that closes the panel, on a round button.</summary>
    Border ChevronButton()
    {
        var b = new PressBorder { Width = 30, Height = 30, CornerRadius = new(15), VerticalAlignment = VerticalAlignment.Top, Cursor = Cursors.Hand };
        b.Background = Theme.B(theme.Dark ? Color.FromRgb(69, 69, 74) : Color.FromRgb(237, 237, 237));
        b.Child = new TextBlock { Text = "\uE70E", FontFamily = Theme.Icons, FontSize = 11, Foreground = Theme.B(Dim), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); };
        KeyboardReach.Press(b, Close, null, 15);
        AutomationProperties.SetName(b, "Close");
        return b;
    }

    /// <summary>A link word that closes the panel and opens the page.</summary>
    TextBlock Link(string words, string url)
    {
        var t = new TextBlock { Text = words, FontFamily = Theme.Ui, FontSize = 11, Foreground = Theme.B(theme.Accent), Cursor = Cursors.Hand };
        t.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); App.OpenLink(url); };
        KeyboardReach.Press(t, () => { Close(); App.OpenLink(url); }, words, 3);
        return t;
    }

    /// <summary>An account's picture at the given size, tinted by a
    /// color picked from the account's e-mail.</summary>
    public static FrameworkElement Face(AccountsLayout.Profile p, double size)
    {
        Color[] ours =
        [
            Color.FromRgb(10, 132, 255),  Color.FromRgb(175, 82, 222),
            Color.FromRgb(48, 176, 199),  Color.FromRgb(255, 45, 85),
            Color.FromRgb(255, 149, 0),   Color.FromRgb(88, 86, 214),
            Color.FromRgb(52, 199, 89)
        ];
        // The tint depends only on the e-mail, so an account keeps its color. For "ab", 97 + 98 =
        // 195, and 195 % 7 = 6, which gives the last (green) entry.
        var tint = ours[p.Email.Sum(ch => (int)ch) % ours.Length];
        var avatar = CanvasWindow.Avatar(p, size, tint);
        return avatar;
    }

    /// <summary>A green circle with a check in it: synced.</summary>
    public static FrameworkElement SyncedTick(double size) => new Border
    {
        Width = size, Height = size, CornerRadius = new(size / 2), Background = Theme.B(Color.FromRgb(52, 199, 89)),
        VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0),
        Child = new TextBlock { Text = "\uE73E", FontFamily = Theme.Icons, FontSize = size * 0.55, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
    };

    /// <summary>A short arc turning, in the given tint, for where there
    /// is only room for one line.</summary>
    public static FrameworkElement Spinner(double size, Color tint)
    {
        var turn = new RotateTransform();
        var ring = new Ellipse { Width = size, Height = size, Stroke = Theme.B(tint), StrokeThickness = 2,
            StrokeDashArray = [Math.PI * (size - 2) / 2 / 2 / 2, 100], StrokeDashCap = PenLineCap.Round,
            RenderTransformOrigin = new(.5, .5), RenderTransform = turn,
            VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0) };
        turn.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(.9)) { RepeatBehavior = RepeatBehavior.Forever });
        return ring;
    }

    /// <summary>What the panel's rows and switch do.</summary>
    public sealed record Actions(Action<string> SwitchTo, Action<SignInProvider> Add, Action<bool> SetSync,
                                 Action SyncNow, Action Disconnect, Action Wipe);
}
