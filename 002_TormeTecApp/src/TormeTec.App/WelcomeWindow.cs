using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.Core;
using Theme = TormeTec.App.Canvas.Theme;

namespace TormeTec.App;

/// <summary>
/// The welcome guide (Onboarding…): the Mac's steps Windows has, as cards, one open at a time. Pick your
/// shortcut (keep it, or change it), talk instead of typing (on, or not now), pick where your shots go (a
/// coder or work app installed here, or a web app). A ticked card says what was chosen. It opens at every
/// launch until Done; it can be made taller or shorter, never wider.
/// </summary>
sealed class WelcomeWindow : Window
{
    const double Wide = 560;

    /// <summary>The icon of a coder's tile, and of a web app's chip.</summary>
    const double TileIcon = 46, ChipIcon = 30;

    /// <summary>
    /// The one guide that is open, so a second ShowOnce brings it forward instead of opening
    /// another. It is cleared on close, so the next call builds a new one.
    /// </summary>
    static WelcomeWindow? showing;

    /// <summary>Done was pressed with what comes after it asked for: at first run, the tray's tip.</summary>
    public static event Action? Finished;

    readonly SettingsWindow.Palette look = SettingsWindow.Look;
    readonly StackPanel cards = new();
    readonly UniformGrid coderTiles = new() { Columns = 2 };
    readonly WrapPanel webChips = new();
    readonly Border webArea = new() { Visibility = Visibility.Collapsed };
    readonly List<Button> tiles = [];
    readonly List<Button> chips = [];
    Button? change;

    /// <summary>The card that is open; null once every step is ticked.</summary>
    public WelcomeGuide.Step? OpenStep { get; private set; }

    /// <summary>How far the guide has got, read fresh.</summary>
    public WelcomeGuide.Progress State => WelcomeGuide.Progress.Read(ShortcutAnswers());

    /// <summary>Shows the guide, or brings the one already open to the front.</summary>
    public static void ShowOnce()
    {
        if (showing is { } open)
        {
            open.Activate();
            return;
        }
        var guide = new WelcomeWindow();
        showing = guide;
        guide.Closed += (_, _) => showing = null;
        guide.Show();
        guide.Activate();
        AppLog.Write("guide: opened");
    }

    /// <summary>A guide built and not shown.</summary>
    internal static WelcomeWindow ForTest() => new();

    WelcomeWindow()
    {
        Title = "Welcome to TormeTec™";
        // Pinning the width at both ends leaves only the height free. MaxHeight keeps its default
        // of infinity, so MinHeight stays below it.
        Width = MinWidth = MaxWidth = Wide;
        Height = 640;
        MinHeight = 420;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = Theme.Ui;
        Background = Theme.B(look.Window);
        Foreground = Theme.B(look.Ink);
        // SourceInitialized is raised once the window has its native handle, before it is first
        // shown.
        SourceInitialized += (_, _) => Theme.Dress(this, look.Dark ? Theme.DarkTheme : Theme.Light, false);

        var heading = new StackPanel { Margin = new Thickness(28, 24, 28, 12) };
        heading.Children.Add(new TextBlock { Text = "Welcome to TormeTec™", FontSize = 22, FontWeight = FontWeights.SemiBold });
        heading.Children.Add(new TextBlock { Text = "Three things, and you’re set. Change any of them later in Settings.",
            FontSize = 13, Foreground = Theme.B(look.Ink2), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

        // Done passes true, so Finished is raised after the guide closes.
        var done = Capsule("Done", "Closes the guide. Onboarding… in the Help menu brings it back.", () => Finish(true), null);
        var foot = new Border { Padding = new Thickness(28, 12, 28, 20), Child = done,
            BorderBrush = Theme.B(look.Hair), BorderThickness = new Thickness(0, 0.5, 0, 0) };
        done.HorizontalAlignment = HorizontalAlignment.Right;

        // With Focusable off, Tab does not stop on the scroller itself.
        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = cards,
            Padding = new Thickness(20, 0, 20, 12), Focusable = false };
        var page = new DockPanel();
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        page.Children.Add(heading);
        page.Children.Add(foot);
        // Added last, so the DockPanel gives the scroller whatever height is left between the
        // heading and the foot.
        page.Children.Add(scroller);
        Content = page;
        // Tab wraps from the last control back to the first rather than leaving the page.
        KeyboardNavigation.SetTabNavigation(page, KeyboardNavigationMode.Cycle);
        // Escape closes without Finish. OnboardingFinished stays unset, so the guide opens again
        // at the next launch, and Finished is not raised.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };

        if (SettingsWindow.HotKeyCenter is { } center)
        {
            center.Changed += Refill;
            // Unhooked on close, so a closed guide is no longer rebuilt and the centre holds no
            // reference to it.
            Closed += (_, _) => center.Changed -= Refill;
        }
        // Set before the first Fill, which reads it. The guide resumes at the first step not yet
        // ticked, or with every card closed.
        OpenStep = State.Current;
        Fill();
    }

    /// <summary>
    /// Fill replaces every card, so it is queued on the window's dispatcher rather than run inside
    /// whatever raised Changed.
    /// </summary>
    void Refill() => Dispatcher.BeginInvoke(Fill);

    /// <summary>Whether the capture shortcut answers: its keys, or Print Screen when that is picked.</summary>
    static bool ShortcutAnswers() =>
        App.ShortcutWorks(HotKeys.Action.AreaToCanvas) || Prefs.PrintScreen && App.ShortcutWorks(HotKeys.Action.PrintScreen);

    /// <summary>What a step chose, as its summary names it.</summary>
    static string Chosen(WelcomeGuide.Step step) => step switch
    {
        WelcomeGuide.Step.Shortcut => HotKeys.HintKeys ?? "No shortcut",
        WelcomeGuide.Step.Talk => TalkKeys.Name(Prefs.TalkKey),
        _ => Paste.Choice.App is { } app ? Paste.NameOfApp(app) : "",
    };

    /// <summary>Whether what a step chose answers here.</summary>
    static bool Works(WelcomeGuide.Step step) => step switch
    {
        WelcomeGuide.Step.Shortcut => ShortcutAnswers(),
        WelcomeGuide.Step.Talk => SettingsWindow.MicrophoneAllowed() != false,
        _ => true,
    };

    // ---- the cards ------------------------------------------------------------------------------

    void Fill()
    {
        cards.Children.Clear();
        // Reset along with the cards; only a rebuilt, open shortcut card sets it again.
        change = null;
        var state = State;
        var number = 0;
        foreach (var step in WelcomeGuide.Steps)
        {
            number++;
            cards.Children.Add(Card(step, number, state));
        }
    }

    Border Card(WelcomeGuide.Step step, int number, WelcomeGuide.Progress state)
    {
        // Open and ticked are separate: a ticked card can be opened again, and then it shows its
        // body and buttons rather than its summary.
        var open = OpenStep == step;
        var ticked = state.IsDone(step);
        var mark = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12), VerticalAlignment = VerticalAlignment.Top,
            Background = Theme.B(ticked ? look.Green : look.Well),
            Child = new TextBlock
            {
                Text = ticked ? "\uE73E" : number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontFamily = ticked ? Theme.Icons : Theme.Ui, FontSize = ticked ? 12 : 13, FontWeight = FontWeights.SemiBold,
                Foreground = ticked ? Brushes.White : Theme.B(look.Ink2),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var words = new StackPanel { Margin = new Thickness(12, 1, 0, 0) };
        words.Children.Add(new TextBlock { Text = WelcomeGuide.Title(step), FontSize = 15, FontWeight = FontWeights.SemiBold });
        var summary = state.Summary(step, Works(step), Chosen(step));
        if (!open && summary.Length > 0)
            words.Children.Add(new TextBlock { Text = summary, FontSize = 12.5, Foreground = Theme.B(look.Ink2),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        if (open)
        {
            words.Children.Add(new TextBlock { Text = WelcomeGuide.Body(step), FontSize = 13, Foreground = Theme.B(look.Ink2),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) });
            words.Children.Add(step switch
            {
                WelcomeGuide.Step.Shortcut => ShortcutStep(),
                WelcomeGuide.Step.Talk => TalkStep(),
                _ => CoderStep(),
            });
        }
        var row = new DockPanel();
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        row.Children.Add(words);
        var card = new Border
        {
            Child = row, Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new CornerRadius(12), Background = Theme.B(look.Card),
            BorderBrush = Theme.B(open ? look.Accent : look.Hair), BorderThickness = new Thickness(open ? 1.5 : 0.5),
            Cursor = open ? null : Cursors.Hand,
        };
        // The accessible name carries the summary too, so what was chosen is heard without opening
        // the card.
        AutomationProperties.SetName(card, WelcomeGuide.Title(step) + (summary.Length > 0 ? ": " + summary : ""));
        // Only closed cards take a click; clicking the open one would only rebuild it as it is.
        if (!open)
            card.MouseLeftButtonUp += (_, _) => Open(step);
        return card;
    }

    void Open(WelcomeGuide.Step step)
    {
        OpenStep = step;
        Fill();
    }

    /// <summary>Opens the next step not ticked, or none.</summary>
    void Advance()
    {
        // Read from the settings again, so steps already ticked are skipped. It is null once all
        // are, which leaves no card open.
        OpenStep = State.Current;
        Fill();
    }

    // ---- step one: the shortcut ----------------------------------------------------------------

    UIElement ShortcutStep()
    {
        var panel = new StackPanel();
        var caps = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        foreach (var cap in EmptyHint.Caps(HotKeys.HintKeys))
            caps.Children.Add(KeyCap(cap));
        if (caps.Children.Count == 0)
            caps.Children.Add(new TextBlock { Text = "No shortcut yet: record one.", FontSize = 13 });
        panel.Children.Add(caps);
        // Warned only when there are keys that do not answer; with none, the button reads Record
        // instead.
        if (HotKeys.HintKeys is not null && !ShortcutAnswers())
            panel.Children.Add(new TextBlock { Text = "Another app already uses these keys, so they do nothing here yet. Change them.",
                FontSize = 12.5, Foreground = Theme.B(look.Red), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(Capsule("Keep Shortcut", "Keeps these keys and moves on.", KeepShortcut, null));
        var record = HotKeys.HintKeys is null;
        change = Capsule(record ? "Record" : "Change", "Opens Settings, where you press the keys you want.",
            () => SettingsWindow.ShowShortcut(HotKeys.Action.AreaToCanvas), "\uE765");
        change.Margin = new Thickness(10, 0, 0, 0);
        buttons.Children.Add(change);
        panel.Children.Add(buttons);
        return panel;
    }

    /// <summary>The shortcut is kept as it is: the step is ticked and talk opens.</summary>
    public void KeepShortcut()
    {
        // Kept is ticked even when the keys do not answer; the summary then says so.
        Prefs.OnboardingShortcutKept = true;
        AppLog.Write("guide: shortcut kept (" + (HotKeys.HintKeys ?? "none") + ")");
        Advance();
    }

    // ---- step two: talk ------------------------------------------------------------------------

    UIElement TalkStep()
    {
        var panel = new StackPanel();
        var caps = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        caps.Children.Add(new TextBlock { Text = "Hold ", FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        caps.Children.Add(KeyCap(TalkKeys.Name(Prefs.TalkKey)));
        caps.Children.Add(new TextBlock { Text = " and talk.", FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(caps);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(Capsule("Turn On", "Talk is on: hold the key and talk.", TurnOnTalk, null));
        var later = new Button { Content = "Not now", Style = SettingsWindow.PillFor(look), FontSize = 13,
            Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        later.Click += (_, _) => NotNow();
        buttons.Children.Add(later);
        panel.Children.Add(buttons);
        return panel;
    }

    /// <summary>Talk is switched on: the step is ticked and the coders open.</summary>
    public void TurnOnTalk()
    {
        Prefs.TalkEnabled = true;
        // OK and Skipped are always set opposite here, so the last answer given decides the
        // summary.
        Prefs.OnboardingMicOK = true;
        Prefs.OnboardingMicSkipped = false;
        AppLog.Write("guide: talk on");
        Advance();
    }

    /// <summary>Talk is passed for now, and left off: the step is ticked and the coders open.</summary>
    public void NotNow()
    {
        // Passing also switches talk off, even if it was on before the guide.
        Prefs.TalkEnabled = false;
        Prefs.OnboardingMicOK = false;
        Prefs.OnboardingMicSkipped = true;
        AppLog.Write("guide: talk passed for now");
        Advance();
    }

    // ---- step three: where the shots go --------------------------------------------------------

    UIElement CoderStep()
    {
        var panel = new StackPanel();
        // Emptied on every rebuild, since both are fields and would otherwise gather a second set
        // of tiles.
        coderTiles.Children.Clear();
        tiles.Clear();
        foreach (var coder in AICoders.Installed())
        {
            var tile = Tile(coder);
            tiles.Add(tile);
            coderTiles.Children.Add(tile);
        }
        if (tiles.Count == 0)
            panel.Children.Add(new TextBlock { Text = "No coder or work app found on this PC. A web app works in the browser:",
                FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        // The tiles grid is a field that every rebuild reuses, and the last rebuild's panel may
        // still hold it. An element that has a parent can't be added to another panel, so it is
        // taken off first. The same holds for the chips and the web area below.
        DetachFromParent(coderTiles);
        panel.Children.Add(coderTiles);

        webChips.Children.Clear();
        chips.Clear();
        foreach (var web in AICoders.Web())
        {
            var chip = Chip(web);
            chips.Add(chip);
            webChips.Children.Add(chip);
        }
        var heading = new Button { Style = SettingsWindow.PillFor(look), FontSize = 12.5, Padding = new Thickness(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 6) };
        void Label() => heading.Content = (webArea.Visibility == Visibility.Visible ? "\u25BE " : "\u25B8 ") + "Or a web app";
        Label();
        heading.Click += (_, _) =>
        {
            // webArea is a field, so whether the web apps are unfolded survives a rebuild; it
            // starts folded.
            webArea.Visibility = webArea.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            Label();
        };
        panel.Children.Add(heading);
        DetachFromParent(webChips);
        webArea.Child = webChips;
        DetachFromParent(webArea);
        panel.Children.Add(webArea);
        return panel;
    }

    static void DetachFromParent(FrameworkElement element)
    {
        // These are the only two kinds of parent these fields are put in: a card's StackPanel and
        // the web area's Border.
        switch (element.Parent)
        {
            case Panel p: p.Children.Remove(element); break;
            case Decorator d: d.Child = null; break;
        }
    }

    /// <summary>A coder's tile: its mark at 46, its name, and where it runs.</summary>
    Button Tile(AICoders.Coder coder)
    {
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        words.Children.Add(new TextBlock { Text = coder.Name, FontSize = 14, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis });
        if (coder.Note is { } note)
            words.Children.Add(new TextBlock { Text = note, FontSize = 12, Foreground = Theme.B(look.Ink2),
                TextTrimming = TextTrimming.CharacterEllipsis });
        var face = new DockPanel();
        var icon = Icon(coder, TileIcon);
        DockPanel.SetDock(icon, Dock.Left);
        face.Children.Add(icon);
        face.Children.Add(words);
        var tile = new Button { Content = face, Style = SettingsWindow.PillFor(look), Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 8, 8), HorizontalContentAlignment = HorizontalAlignment.Left, Tag = coder };
        AutomationProperties.SetName(tile, "Use " + coder.Name);
        tile.Click += (_, _) => Confirm(coder);
        return tile;
    }

    /// <summary>A web app's chip: its mark at 30 and its name.</summary>
    Button Chip(AICoders.Coder web)
    {
        var face = new StackPanel { Orientation = Orientation.Horizontal };
        face.Children.Add(Icon(web, ChipIcon));
        face.Children.Add(new TextBlock { Text = web.Name, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 2, 0) });
        var chip = new Button { Content = face, Style = SettingsWindow.PillFor(look), Padding = new Thickness(6, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 8), Tag = web };
        AutomationProperties.SetName(chip, "Use " + web.Name);
        chip.Click += (_, _) => Confirm(web);
        return chip;
    }

    /// <summary>A brand's mark at a side, or, where the app does not carry it, its first letter on its colour.</summary>
    static FrameworkElement Icon(AICoders.Coder coder, double side)
    {
        if (AICoders.Mark(coder.Mark) is { } picture)
            return new Image { Source = picture, Width = side, Height = side, VerticalAlignment = VerticalAlignment.Center };
        // Color holds 0xRRGGBB in its low 24 bits, and each byte cast keeps only the low 8:
        // 0x3366CC gives red 0x33, green 0x66, blue 0xCC. Higher bits are dropped.
        var colour = Color.FromRgb((byte)(coder.Color >> 16), (byte)(coder.Color >> 8), (byte)coder.Color);
        return new Border
        {
            Width = side, Height = side, CornerRadius = new CornerRadius(side * 0.225), Background = Theme.B(colour),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = coder.Name[..1].ToUpperInvariant(), Foreground = Brushes.White, FontSize = side * 0.45,
                FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
    }

    /// <summary>Picks where Ctrl+Enter pastes a shot: into the coder's app, its terminal, or the browser a web
    /// app is open in (the page is opened for it). The step is ticked.</summary>
    public void Confirm(AICoders.Coder coder)
    {
        // A web app is picked the same way as an installed one, as an App destination; only its
        // page opening differs.
        Paste.Choice = new SendTo(SendTo.Kind.App, coder.Destination);
        Prefs.OnboardingCoder = coder.Id;
        Prefs.OnboardingCoderPicked = true;
        AppLog.Write($"guide: shots go to {coder.Name} ({coder.Id})");
        if (coder.Url.Length > 0) App.OpenLink(coder.Url);
        Advance();
    }

    // ---- done ----------------------------------------------------------------------------------

    /// <summary>Done: the guide does not open again at launch. With <paramref name="next"/>, what follows the
    /// guide runs (<see cref="Finished"/>).</summary>
    public void Finish(bool next)
    {
        // Set whether or not every step is ticked: Done ends the guide at launch even with steps
        // left.
        Prefs.OnboardingFinished = true;
        AppLog.Write($"guide: done, {State.DoneCount} of {WelcomeGuide.Steps.Count} steps ticked");
        // A guide built for the checks is never shown, so it is not closed.
        if (IsVisible) Close();
        // Raised after the close, so what comes next runs with the guide gone.
        if (next) Finished?.Invoke();
    }

    // ---- parts ---------------------------------------------------------------------------------

    /// <summary>A key drawn as a cap, in the settings' key colours.</summary>
    Border KeyCap(string key) => new()
    {
        MinWidth = 30, Height = 30, Padding = new Thickness(9, 0, 9, 0), Margin = new Thickness(0, 0, 6, 0),
        CornerRadius = new CornerRadius(6), Background = Theme.B(look.Key), BorderBrush = Theme.B(look.KeyStroke),
        BorderThickness = new Thickness(1, 1, 1, 2),
        Child = new TextBlock { Text = key, FontSize = 14, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
    };

    /// <summary>The purple capsule: words, and a glyph before them when given; lighter under the pointer,
    /// darker when pressed.</summary>
    static Button Capsule(string words, string help, Action click, string? glyph)
    {
        var label = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        if (glyph is not null)
            label.Children.Add(new TextBlock { Text = glyph, FontFamily = Theme.Icons, FontSize = 14, Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        label.Children.Add(new TextBlock { Text = words, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center });
        var face = new Border
        {
            MinHeight = 36, MinWidth = 110, CornerRadius = new CornerRadius(18), Padding = new Thickness(20, 6, 20, 6),
            Background = new SolidColorBrush(ImmediateSubmitCardView.ButtonFill),
            Effect = new DropShadowEffect { Color = ImmediateSubmitCardView.ButtonFill, Opacity = 0.25, BlurRadius = 8, ShadowDepth = 1, Direction = 270 },
            Child = label,
        };
        var b = new Button
        {
            Content = face, Cursor = Cursors.Hand, IsTabStop = true, FocusVisualStyle = KeyboardReach.CapsuleRing(),
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
        };
        // Pressed is checked before hover, since the pointer is over the button while it is
        // pressed.
        void Paint() => ((SolidColorBrush)face.Background).Color = b.IsPressed ? ImmediateSubmitCardView.PressFill
            : b.IsMouseOver ? ImmediateSubmitCardView.HoverFill : ImmediateSubmitCardView.ButtonFill;
        b.MouseEnter += (_, _) => Paint();
        b.MouseLeave += (_, _) => Paint();
        // IsPressed has no change event of its own, so its value is watched through the property
        // descriptor.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(ButtonBase.IsPressedProperty, typeof(Button))
            .AddValueChanged(b, (_, _) => Paint());
        AutomationProperties.SetName(b, words);
        AutomationProperties.SetHelpText(b, help);
        b.Click += (_, _) => click();
        return b;
    }

    // ---- for the checks ------------------------------------------------------------------------

    /// <summary>Each card as it reads: its title, what a ticked one says, and which is open.</summary>
    internal List<string> CardsForTest()
    {
        var state = State;
        return [.. WelcomeGuide.Steps.Select(s =>
            WelcomeGuide.Title(s) + (state.Summary(s, Works(s), Chosen(s)) is { Length: > 0 } said ? " — " + said : "")
            + (OpenStep == s ? " (open)" : ""))];
    }

    /// <summary>Opens the shortcut's card, whatever is ticked.</summary>
    internal void OpenShortcutForTest() => Open(WelcomeGuide.Step.Shortcut);

    /// <summary>The shortcut card's Change (or Record) button; the card must be open.</summary>
    internal Button ChangeButtonForTest => change ?? throw new InvalidOperationException("the shortcut's card is not open");

    /// <summary>The coders' tiles and the web apps' chips as laid out: the names, how many tiles to a row,
    /// the icons' sides, and whether the web apps are folded away.</summary>
    internal (List<string> Coders, List<string> Web, int PerRow, double Side, double Chip, bool Collapsed) CoderRowsForTest()
    {
        // The tiles and chips exist only while the coder card is built open. It is opened to read
        // them, and the card due next is opened again after.
        Open(WelcomeGuide.Step.Coder);
        var coders = tiles.Select(t => ((AICoders.Coder)t.Tag).Name).ToList();
        var web = chips.Select(c => ((AICoders.Coder)c.Tag).Name).ToList();
        // The icon is the first child of a tile's DockPanel and of a chip's StackPanel, as Tile
        // and Chip add it.
        var side = tiles.Count > 0 ? ((FrameworkElement)((DockPanel)tiles[0].Content).Children[0]).Width : 0;
        var chip = chips.Count > 0 ? ((FrameworkElement)((StackPanel)chips[0].Content).Children[0]).Width : 0;
        var collapsed = webArea.Visibility != Visibility.Visible;
        Open(State.Current ?? WelcomeGuide.Step.Coder);
        return (coders, web, coderTiles.Columns, side, chip, collapsed);
    }

    /// <summary>Whether the window resizes taller and shorter, and never wider.</summary>
    internal bool ResizesTallerOrShorterForTest =>
        ResizeMode == ResizeMode.CanResize && MinWidth == MaxWidth && MinHeight < MaxHeight;
}
