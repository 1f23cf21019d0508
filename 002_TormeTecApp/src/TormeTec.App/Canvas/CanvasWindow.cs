/*
 * Builds, paints and refreshes the canvas window's bottom toolbar: the copy and send pills, the
 * tool buttons with their lock badges, the More and microphone menus, compact mode, and the Skia
 * overlay for multi-shot selection and the marquee. Pill builds each pill's structure once.
 * SetCopyPill and RefreshSendPill then fill in its content, call PaintPills for colours and
 * re-apply SetCompact for label visibility. RefreshToolbar pulls Controller state into every
 * control. Shared fields such as copyDone, chevronHot, compact, SendBrand and lockBadges carry
 * state between these calls.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TormeTec.App.Talk;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow : Window, ITalkView
{
    /// <summary>
    /// Styles the supplied body, icon and texts into a 36-high, fully rounded pill inside a
    /// template-less Button. With chevron set, it also builds a separate chevron button docked on
    /// the right and stores it and its glyph in fields that RefreshSendPill and PaintPills use
    /// later.
    /// </summary>
    private Button Pill(Border body, ContentControl icon, TextBlock words, TextBlock keys,
        bool chevron)
    {
        body.Height = 36;
        body.CornerRadius = new CornerRadius(18);
        body.BorderThickness = new Thickness(1);
        body.Effect = null;
        words.FontSize = 13;
        words.FontWeight = FontWeights.SemiBold;
        words.FontFamily = Theme.Ui;
        words.VerticalAlignment = VerticalAlignment.Center;
        words.Margin = new Thickness(7, 0, 0, 0);
        keys.FontSize = 11.5;
        keys.FontWeight = FontWeights.Medium;
        keys.FontFamily = Theme.Ui;
        keys.VerticalAlignment = VerticalAlignment.Center;
        keys.Margin = new Thickness(6, 0, 0, 0);
        icon.Width = icon.Height = 17;
        icon.VerticalAlignment = VerticalAlignment.Center;
        // The right margin drops from 15 to 8 when a chevron follows, so the key hint sits close
        // to the chevron strip instead of leaving a wide gap.
        var row = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(15, 0, chevron ? 8 : 15, 0),
            VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(icon); row.Children.Add(words); row.Children.Add(keys);
        Button bubble = new() { Template = Sidebar.PlainTemplate(), Content = body,
            FocusVisualStyle = KeyboardReach.Ring(16) };
        bubble.VerticalAlignment = VerticalAlignment.Center;
        bubble.MouseEnter += (_, _) => PaintPills();
        bubble.MouseLeave += (_, _) => PaintPills();
        // The repaint on press and release is queued through the dispatcher, so PaintPills reads
        // IsPressed after the button has handled the mouse event rather than the value from before
        // it.
        bubble.PreviewMouseLeftButtonDown += (_, _) =>
            Dispatcher.BeginInvoke(new Action(PaintPills));
        bubble.PreviewMouseLeftButtonUp += (_, _) =>
            Dispatcher.BeginInvoke(new Action(PaintPills));
        if (!chevron) { body.Child = row; return bubble; }
        Button chev = new() { Template = Sidebar.PlainTemplate(),
            FocusVisualStyle = KeyboardReach.Ring(16),
            Width = ChevronWidth, Cursor = Cursors.Hand };
        sendChevronGlyph = Sidebar.Glyph("\uE70D", Colors.White, 11);
        if (sendChevronGlyph is TextBlock g) g.FontWeight = FontWeights.Black;
        // At 34 high, the chevron fits inside the 36-high body with its 1-pixel border on each
        // side. Its 17 radius on the right corners follows the body's 18 radius inside the border,
        // and the left corners stay square where it meets the label.
        sendChevron.Width = ChevronWidth; sendChevron.Height = 34;
        sendChevron.CornerRadius = new CornerRadius(0, 17, 17, 0);
        sendChevron.Child = sendChevronGlyph;
        chev.Content = sendChevron;
        chev.MouseEnter += (_, _) => { chevronHot = true; PaintPills(); };
        chev.MouseLeave += (_, _) => { chevronHot = false; PaintPills(); };
        SendPicker.TogglesFrom(chev);
        // The send menu is anchored on the whole bubble, not on the chevron. Marking the click
        // handled keeps it from reaching the outer pill button.
        chev.Click += (_, e) => { SendPicker.Toggle(() => OpenSendMenu(bubble)); e.Handled = true; };
        sendChevronButton = chev;
        AutomationProperties.SetName(chev, "Where Ctrl+Enter sends");
        DockPanel joined = new();
        DockPanel.SetDock(chev, Dock.Right);
        // The chevron is docked right and added before the row, so the row, as the DockPanel's
        // last child, fills the remaining width.
        joined.Children.Add(chev); joined.Children.Add(row);
        body.Child = joined;
        return bubble;
    }

    internal uint SendBrand { get; private set; }

    /// <summary>
    /// With done true, the pill shows a check glyph and "Copied" in white on BarTheme.Done and
    /// clears the key hint. Otherwise it shows the copy glyph, "Copy" and "Enter" in the label
    /// colour. The hint uses the same ink at alpha 128, about half opacity.
    /// </summary>
    private void SetCopyPill(bool done)
    {
        Color ink = done ? Colors.White : BarTheme.Label;
        copyDone = done; PaintPills();
        copyIcon.Content = Sidebar.Glyph(done ? "\uE73E" : "\uE8C8", ink, 15);
        copyWords.Text = done ? "Copied" : "Copy";
        copyWords.Foreground = Theme.B(ink);
        copyKeys.Text = done ? "" : "Enter";
        copyKeys.Foreground = Theme.B(Color.FromArgb(128, ink.R, ink.G, ink.B));
        // SetCompact runs again because copyKeys may have just become empty, and SetCompact
        // collapses an empty hint even when the toolbar is not compact.
        SetCompact(compact);
        AutomationProperties.SetName(copyPillButton, copyWords.Text);
        AutomationProperties.SetAutomationId(copyPillButton, "CopyPill");
    }

    /// <summary>
    /// Sets SendBrand first, from the explicit brand or else from SendColor(exe), because
    /// PaintPills reads it for the pill colours. Text is near-black (31,31,31) on brands that
    /// IsLight reports as light, otherwise white. A string icon becomes a glyph drawn in that ink,
    /// an ImageSource becomes a 17x17 Image, any other element is used as is, and anything else
    /// clears the icon.
    /// </summary>
    private void RefreshSendPill(string name, object? icon, string? exe = null, uint? brand = null)
    {
        SendBrand = brand ?? SendColor(exe);
        Color ink = TormeTec.Core.SendColors.IsLight(SendBrand)
            ? Color.FromRgb(31, 31, 31) : Colors.White;
        PaintPills();
        sendIcon.Content = icon switch
        {
            ImageSource i => new Image { Source = i, Width = 17, Height = 17 },
            FrameworkElement f => f,
            string glyph => Sidebar.Glyph(glyph, ink, 15),
            _ => null
        };
        sendWords.Text = name ?? "Clipboard";
        sendWords.Foreground = Theme.B(ink);
        sendKeys.Text = "Ctrl+Enter";
        // The key hint uses the label ink at alpha 199, about 78 percent, so it reads slightly
        // fainter than the name.
        sendKeys.Foreground = Theme.B(Color.FromArgb(199, ink.R, ink.G, ink.B));
        SetCompact(compact);
        // sendPillButton may still be null here, so the accessible name is set only once the
        // button exists.
        if (sendPillButton is not null)
            AutomationProperties.SetName(sendPillButton, "Send to " + sendWords.Text);
        if (sendChevronGlyph is TextBlock g) g.Foreground = Theme.B(ink);
    }

    internal FrameworkElement SendPillPartForTest => sendWords;

    /// <summary>
    /// Recomputes both pills' colours from the current hover, press and theme state, and is called
    /// after every such change. Hex splits 0xRRGGBB into bytes, e.g. 0x0A84FF gives (10,132,255).
    /// Mix blends linearly, so Mix(c, Black, .07) darkens c by 7 percent.
    /// </summary>
    private void PaintPills()
    {
        Color Hex(uint g) => Color.FromRgb((byte)(g >> 16), (byte)(g >> 8), (byte)g);
        static Color Mix(Color a, Color b, double t) => Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
        bool dark = theme.Dark;
        bool hot = copyPillButton?.IsMouseOver == true,
             held = copyPillButton?.IsPressed == true;
        // The idle copy pill is a grey at 28 percent (71) in dark theme or 88 percent (224) in
        // light theme. While held, it moves to 36 percent (92) or 80 percent (204). Once done, it
        // uses BarTheme.Done.
        Color body = copyDone ? BarTheme.Done
            : Color.FromRgb((byte)Math.Round(255 * (dark
                ? held ? .36 : .28 : held ? .8 : .88)),
                (byte)Math.Round(255 * (dark
                    ? held ? .36 : .28 : held ? .8 : .88)),
                (byte)Math.Round(255 * (dark
                    ? held ? .36 : .28 : held ? .8 : .88)));
        // Hovering without pressing shifts the grey 7 percent toward white in dark theme or toward
        // black in light theme.
        if (!copyDone && hot && !held)
            body = Mix(body, dark ? Colors.White : Colors.Black, .07);
        copyPill.Background = Theme.B(body);
        copyPill.BorderBrush = Theme.B(copyDone ? body : (dark
            ? Color.FromArgb(36, 255, 255, 255) : Color.FromArgb(36, 0, 0, 0)));
        Color brand = Hex(SendBrand);
        // Despite its name, pressed is true whenever the mouse is over the send pill. Because the
        // chevron sits inside that pill, chevronHot is excluded so that hovering the chevron
        // darkens only the chevron, by 24 percent instead of its resting 14 percent.
        bool pressed = sendPillButton?.IsMouseOver == true && !chevronHot;
        sendPill.Background = Theme.B(pressed ? Mix(brand, Colors.Black, .07) : brand);
        sendPill.BorderBrush = Theme.B(brand);
        sendChevron.Background = Theme.B(Mix(brand, Colors.Black,
            chevronHot ? .24 : .14));
    }

    internal bool MoreMenuOpenForTest => moreMenu?.IsOpen == true;
    internal Button MoreButtonForTest => moreButton;

    /// <summary>
    /// Builds a fresh menu on each open. InputGestureText only labels the shortcut and does not
    /// bind it.
    /// </summary>
    private void OpenMore()
    {
        Opened("more");
        ContextMenu menu = new();
        void Item(string text, string key, Action act)
        { var m = Sidebar.Item(text, menu); m.InputGestureText = key; m.Click += (_, _) => act(); }
        Item("Save to File…", "Ctrl+S", Save);
        Item("Take Another Shot", "Ctrl+N", TakeAnotherShot);
        Item("Paste as a New Shot", "Ctrl+V", () => PasteAsNewShot());
        Item("Drag into Another App", "", DragOut);
        menu.Items.Add(new Separator());
        Item("Zoom to Fit", "Ctrl+Alt+0", FitAll);
        Item("Actual Size", "Ctrl+1", ActualSize);
        menu.Items.Add(new Separator());
        Item("All Shortcuts", "?", ToggleShortcuts);
        menu.PlacementTarget = moreButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        StripMenu.Dress(menu);
        // moreMenu is cleared only if it still refers to this menu, so a newer menu's reference
        // survives when an older one finishes closing.
        menu.Closed += (_, _) => { if (moreMenu == menu) moreMenu = null; };
        moreMenu = menu; menu.IsOpen = true;
        tips.Dismiss();
    }

    /// <summary>
    /// Treats uiScale as 100 percent, matching the percentage RefreshToolbar shows, and zooms about
    /// the view's centre.
    /// </summary>
    private void ActualSize() => ZoomTo(uiScale,
        new Point(view.ActualWidth / 2, view.ActualHeight / 2));

    /// <summary>
    /// Measures the toolbar with full labels and unlimited space, then turns on compact mode if
    /// that width exceeds the overlay width minus Small. Labels must be restored first, or a
    /// compact toolbar would measure narrow and never expand again. A zero or negative room, as
    /// before layout, leaves the mode unchanged.
    /// </summary>
    private void FitToolbar()
    {
        double room = overlay.ActualWidth - Small;
        if (room <= 0) return;
        SetCompact(false);
        toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        SetCompact(toolbar.DesiredSize.Width > room);
    }

    private void SetCompact(bool on)
    {
        compact = on;
        sendWords.Visibility = sendKeys.Visibility =
        copyWords.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        // The copy key hint also collapses when it is empty, which is the case after "Copied".
        copyKeys.Visibility = on || copyKeys.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Pushes the Controller's colour, fill, size, zoom, copy and lock state into the toolbar
    /// controls.
    /// </summary>
    private void RefreshToolbar()
    {
        bool hl = Controller.Highlighting;
        // Highlighting shows a highlighter colour; otherwise Controller.Color indexes the palette.
        var c = hl ? TormeTec.App.Canvas.Style.Highlighter(Controller.HighlightColor)
            : TormeTec.App.Canvas.Style.Palette[Controller.Color];
        wellDot.Fill = Theme.B(Color.FromRgb(c.Red, c.Green, c.Blue));
        highlightRow.Visibility = hl ? Visibility.Visible : Visibility.Collapsed;
        if (paletteRow is not null) paletteRow.Visibility = hl ? Visibility.Collapsed : Visibility.Visible;
        foreach (Button r in highlightSwatches.Concat(swatches)) Sidebar.Repaint(r);
        var canFill = Controller.BoxFillShown;
        // The fill switch is hidden when BoxFillShown is null, and it is checked only when that
        // value is true.
        fillSection.Visibility = canFill is null ? Visibility.Collapsed : Visibility.Visible;
        if (fillSwitch.IsChecked != (canFill == true)) fillSwitch.IsChecked = canFill == true;
        // fillTheme and sizeTheme remember the last theme applied, so Apply runs only when
        // BarTheme changes.
        if (fillTheme != BarTheme)
        { fillTheme = BarTheme; fillSwitch.Apply(BarTheme); }
        wellDot.Stroke = Theme.B(Color.FromArgb(56, 0, 0, 0));
        // Out-of-range sizes are clamped, e.g. size 7 with four names shows the fourth name and
        // size -1 shows the first.
        styleBadge.Text = SizeNames[Math.Clamp(Controller.Size, 0, SizeNames.Length - 1)];
        if (sizeControl is not null)
        {
            if (sizeTheme != BarTheme)
            { sizeTheme = BarTheme; sizeControl.Apply(MacSegmented.LookOf(BarTheme)); }
            sizeControl.Selected = Controller.Size;
        }
        zoomButton.Visibility = fitted ? Visibility.Collapsed : Visibility.Visible;
        // The percentage is relative to uiScale, e.g. zoom 1.5 at uiScale 1.25 shows 120%. The .01
        // floor avoids dividing by zero.
        zoomWords.Text = $"{Math.Round(zoom / Math.Max(uiScale, .01) * 100):0}%";
        SetCopyPill(copied);
        spotlightCapsule.Visibility = spotlightPanel.Visibility;
        lensCapsule.Visibility = lensPanel.Visibility;
        RefreshLocks();
    }

    private void OpenMicMenu()
    {
        Opened("mic");
        if (micButton is null) return;
        // The first entry is a hint with an empty action, naming the current talk key.
        var items = new List<StripMenu.Item>
        {
            new("Click the mic, or hold " + TormeTec.Core.TalkKeys.Name(Prefs.TalkKey)
                + ", and speak", "\uE720", false, () => {})
        };
        // Each language entry is checked when it matches Prefs.TalkLanguage. Choosing one saves it
        // and refreshes the talk state.
        void Pick(string title, string code)
        {
            items.Add(new StripMenu.Item(title, "", Prefs.TalkLanguage == code,
                () =>
                {
                    Prefs.TalkLanguage = code;
                    RefreshTalk();
                }));
        }
        var auto = TormeTec.App.Talk.WhisperListener.AutomaticCandidates();
        // The automatic entry uses the empty code and, when automatic candidates exist, lists
        // their names after the word.
        Pick(auto.Count > 0
            ? "Automatic (" + string.Join(", ", auto.Select(
                TormeTec.Core.TalkLanguages.NameOf)) + ")"
            : "Automatic", "");
        foreach (var (code, name) in TormeTec.Core.TalkLanguages.All) Pick(name, code);
        var menu = StripMenu.Make(null, items);
        menu.PlacementTarget = micButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        StripMenu.Dress(menu);
        menu.IsOpen = true;
    }

    /// <summary>
    /// A LayoutTransform is used, so the enlarged icon also takes up more layout space, unlike a
    /// RenderTransform.
    /// </summary>
    private static System.Windows.UIElement Larger(System.Windows.UIElement icon)
        => new Grid
        {
            LayoutTransform = new ScaleTransform(IconGrow, IconGrow),
            Children = { icon },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

    private Button ToolButton(CanvasTool tool, Func<Color, System.Windows.UIElement> icon, string tip)
    {
        // The Arrow tool's tooltip has no lock hint.
        string lock_ = tool == CanvasTool.Arrow ? "" : ". Double-click, or press its key twice, to keep it on";
        var badge = LockBadge();
        lockBadges[tool] = badge;
        // Sidebar.Round calls the factory with a colour each time it repaints. The badge is
        // detached from its previous Grid first, because a WPF element can have only one parent.
        var button = Sidebar.Round(c =>
        {
            (badge.Parent as Panel)?.Children.Remove(badge);
            return new Grid { Children = { Larger(icon(c)), badge } };
        }, 40, () => BarTheme, () => Controller.Armed == tool);
        // Double-click must not double-fire the single click
        bool skipClick = false;
        // On the second press of a double-click, the tool is armed to stay. The first click of the
        // pair has already armed it normally through Click.
        button.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount != 2) return;
            skipClick = true;
            Controller.ArmToStay(tool);
            RefreshLook();
            Keyboard.Focus(view);
        };
        button.Click += (_, _) =>
        {
            if (skipClick) { skipClick = false; return; }
            Controller.Arm(tool);
            RefreshLook();
            Keyboard.Focus(view);
        };
        // The accessible name is the tip text before the first colon.
        AutomationProperties.SetName(button, tip.Split(':')[0]);
        toolButtons[tool.ToString()] = button;
        roundButtons.Add(button);
        tips.Add(button, tip + lock_, HoverTips.Side.Above);
        return button;
    }

    /// <summary>
    /// Draws a 13-pixel accent circle with a small glyph at the button's bottom-right corner. It
    /// starts collapsed and does not take hit tests, so clicks still reach the button.
    /// </summary>
    private FrameworkElement LockBadge()
    {
        Color ink = BarTheme.Accent;
        var badge = new Grid
        {
            Width = 13, Height = 13,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 1, 1),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        badge.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Fill = Theme.B(ink)
        });
        badge.Children.Add(Sidebar.Glyph("\uE72E", Colors.White, 7.5));
        return badge;
    }

    private void RefreshLocks()
    {
        // At most the armed tool's badge shows, and only while ToolStays is true.
        foreach (var (tool, badge) in lockBadges)
            badge.Visibility = Controller.ToolStays && Controller.Armed == tool
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private static System.Windows.UIElement SelectIcon(Color ink)
    {
        // The arrow shape is both filled and stroked in the same ink, and the 0.9 stroke thickens
        // its outline slightly.
        var path = Drawn("M6.5,4.2 L6.5,13.4 L8.8,11.3 L10.4,14.6 L11.7,14 L10.2,10.7 L13.2,10.5 Z",
            ink, true);
        path.Stroke = Theme.B(ink);
        path.StrokeThickness = 0.9;
        return path;
    }

    private static System.Windows.UIElement TextIcon(Color ink) => new TextBlock
    {
        Text = "Aa", FontFamily = Theme.Ui, FontSize = 12.5, Foreground = Theme.B(ink),
        Width = 18, TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 0, 1)
    };

    /// <summary>
    /// Stretch None keeps the path's coordinates unscaled inside the 18x18 box. The path is either
    /// filled or stroked, never both.
    /// </summary>
    private static System.Windows.Shapes.Path Drawn(string data, Color ink, bool fill)
    {
        var p = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(data),
            Stretch = System.Windows.Media.Stretch.None,
            StrokeThickness = 1.35,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        p.Stroke = fill ? null : Theme.B(ink);
        p.Fill = fill ? Theme.B(ink) : null;
        return p;
    }

    /// <summary>
    /// Returns false so other handlers can use the key when Ctrl or Alt is held, while a shape was
    /// just drawn, while text is being edited, or when the letter maps to no tool.
    /// </summary>
    private bool ToolKey(Key key, bool ctrl, bool alt)
    {
        if (ctrl || alt || Controller.JustDrawn is not null
            || Controller.Editing is not null) return false;
        CanvasTool? tool = key switch
        {
            Key.R => CanvasTool.Redaction,
            Key.B => CanvasTool.Box,
            Key.S => CanvasTool.Spotlight,
            Key.M => CanvasTool.Magnifier,
            Key.H => CanvasTool.Highlighter,
            Key.P => CanvasTool.Pencil,
            Key.V => CanvasTool.Select,
            Key.T => CanvasTool.Text,
            Key.A => CanvasTool.Arrow,
            _ => null
        };
        if (tool is null) return false;
        // Converts the system double-click time from milliseconds to seconds, e.g. 500 becomes
        // 0.5, before ArmByKey handles a possible repeated press.
        Controller.DoubleClickTime = System.Windows.Forms.SystemInformation.DoubleClickTime / 1000.0;
        Controller.ArmByKey(tool.Value);
        RefreshLook();
        return true;
    }

    /// <summary>
    /// When more than one shot is picked, every picked shot after the first gets a blue outline.
    /// Widths and insets are divided by zoom so they stay fixed in screen pixels. At zoom 2, for
    /// example, the 2-pixel edge is 1 canvas unit and the outline sits 1.5 units outside the shot.
    /// </summary>
    private void DrawToolChrome(SkiaSharp.SKCanvas c)
    {
        var picked = Controller.PickedShots;
        if (picked.Count > 1)
        {
            using SkiaSharp.SKPaint edge = new()
            {
                Color = new SkiaSharp.SKColor(10, 132, 255), IsStroke = true,
                StrokeWidth = (float)(2 / zoom), IsAntialias = true
            };
            foreach (Guid id in picked.Skip(1))
                if (Controller.Markup.FindShot(id) is { } s)
                    c.DrawRect(Renderer.R(s.Rect.Inset(-3 / zoom, -3 / zoom)), edge);
        }
        // Without an active marquee, nothing more is drawn. Otherwise the marquee gets a faint
        // fill at alpha 20 and a 1-screen-pixel edge at alpha 204.
        if (Controller.MarqueeRect is not { } m) return;
        using SkiaSharp.SKPaint fill = new() { Color = new SkiaSharp.SKColor(10, 132, 255, 20), IsAntialias = true };
        using SkiaSharp.SKPaint edge2 = new()
        {
            Color = new SkiaSharp.SKColor(10, 132, 255, 204), IsStroke = true,
            StrokeWidth = (float)(1 / zoom), IsAntialias = true
        };
        c.DrawRect(Renderer.R(m), fill);
        c.DrawRect(Renderer.R(m), edge2);
    }

    internal void RefreshForTest() => RefreshLook();

    internal bool ToolKeyForTest(Key key) => ToolKey(key, false, false);

    /// <summary>
    /// Reports Collapsed for tools that have no badge.
    /// </summary>
    internal Visibility LockShownForTest(CanvasTool tool)
        => lockBadges.TryGetValue(tool, out var b) ? b.Visibility : Visibility.Collapsed;
}
