/*
 * Builds the Settings window's panes (canvas switches, microphone status, talk-to-annotate
 * controls, share links and the About page) and adds test hooks that list tab headers, render
 * every tab to PNG and read back the About texts. Each control starts from the current `Prefs`
 * value and, when changed, writes back to `Prefs` or to the matching `App` property. The selected
 * tab is saved to `Prefs.SettingsSection` as the user switches and restored by `RememberSection`.
 * `ShowSection` works on the shared `open` window, creating it without showing it when asked. The
 * About page is assembled here, but its melting butter, text lines and button rows come from an
 * `AboutPanel` instance that keeps references to the image and button stack.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>Preferences that should be a checkbox, not a build flag.</summary>
internal sealed partial class SettingsWindow : Window
{
    /// <summary>Renders every tab, light and dark, into <paramref name="folder"/> for layout and
    /// contrast checks, and returns which tabs it wrote.</summary>
    internal static List<string> SnapshotsForTest(string folder)
    {
        // Cleared first, so after a run it holds only the cut rings found by this run, in both
        // themes.
        CutRingsForTest.Clear();
        List<string> written = [];
        // The caller's theme override is kept and restored in the finally block, so forcing light
        // or dark for the snapshots never leaks out, even when rendering throws.
        var prior = Canvas.Theme.Override;
        try
        {
            // Light first, then dark, noting any control whose keyboard ring is cut off in
            // either theme.
            foreach (var dark in new[] { false, true })
            {
                Canvas.Theme.Override = dark;
                // The window is far off-screen, not activated and kept off the taskbar, so it can
                // be laid out and rendered without appearing. The fixed 720 height gives every
                // snapshot the same layout height.
                SettingsWindow w = new()
                {
                    ShowActivated = false,
                    ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -20_000,
                    Top = -20_000,
                    Height = 720,
                };
                // Showing the window loads and measures it. Without this, `ActualWidth` and
                // `ActualHeight` below would have nothing to report.
                w.Show();
                // If the content is not a tab control, that theme is skipped and nothing is
                // written for it.
                if (w.Content is not TabControl tabs) { w.Close(); continue; }
                // Only string headers are taken, because the header is cast to string for the file
                // name and for the returned list.
                foreach (TabItem tab in tabs.Items.OfType<TabItem>().Where(t => t.Header is string))
                {
                    tabs.SelectedItem = tab;
                    // Forces layout of the newly selected page, so the ring check and the size
                    // below see that page rather than the previous one.
                    w.UpdateLayout();
                    foreach (var cut in KeyboardReach.CutRings(tabs))
                        CutRingsForTest.Add($"{tab.Header}{(dark ? " dark" : "")}: {cut}");
                    var size = new Size(tabs.ActualWidth, tabs.ActualHeight);
                    // The bitmap is twice the logical size at 192 DPI (twice the 96 baseline), so
                    // the layout is unchanged but the pixels are doubled. For example, 600×700
                    // tabs give a 1200×1400 PNG. Fractional sizes are truncated by the int cast.
                    System.Windows.Media.Imaging.RenderTargetBitmap bitmap = new(
                        (int)size.Width * 2, (int)size.Height * 2, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
                    System.Windows.Media.DrawingVisual visual = new();
                    using (System.Windows.Media.DrawingContext dc = visual.RenderOpen())
                    {
                        // The window background is painted first so transparent parts of the tabs
                        // show the theme's colour and not an empty backdrop, which would spoil
                        // contrast checks.
                        dc.DrawRectangle(w.Background, null, new Rect(size));
                        // With no stretch and a top-left alignment, the brush draws the tabs at
                        // their natural size instead of scaling them to fill the rectangle.
                        dc.DrawRectangle(new System.Windows.Media.VisualBrush(tabs)
                        {
                            Stretch = System.Windows.Media.Stretch.None,
                            AlignmentX = System.Windows.Media.AlignmentX.Left,
                            AlignmentY = System.Windows.Media.AlignmentY.Top,
                        }, null, new Rect(size));
                    }
                    bitmap.Render(visual);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    Directory.CreateDirectory(folder);
                    using FileStream file = File.Create(Path.Combine(folder,
                        $"settings-{((string)tab.Header).ToLowerInvariant()}-{(dark ? "dark" : "light")}.png"));
                    encoder.Save(file);
                    // Recorded once per theme, so each tab header appears twice in the result:
                    // first from the light pass, then from the dark one.
                    written.Add((string)tab.Header);
                }
                w.Close();
            }
        }
        finally { Canvas.Theme.Override = prior; }
        return written;
    }

    /// <summary>A pane of checkboxes left over from the hack.</summary>
    private static UIElement CanvasPane()
    {
        StackPanel page = Page();
        // Each switch receives the current preference and a setter, so flipping it saves the new
        // value at once.
        page.Children.Add(Switch("Point arrows at the screenshot",
            Prefs.AutoDirection, v => Prefs.AutoDirection = v));
        page.Children.Add(Note("Whichever way you draw one, its head lands on the shot."));
        page.Children.Add(Switch("Remember size and font",
            Prefs.RememberStyle, v => Prefs.RememberStyle = v));
        page.Children.Add(Note("Off: Large Cascadia Mono on every capture. Colour always starts red."));
        // Besides saving the choice, every open canvas window is redrawn so the outline appears or
        // disappears immediately. `ToList` takes a snapshot of the windows before iterating.
        page.Children.Add(Switch("Show export outline",
            Prefs.ShowExportBox, v => { Prefs.ShowExportBox = v; System.Windows.Application.Current.Windows.OfType<Canvas.CanvasWindow>()
                .ToList().ForEach(w => w.InvalidateCanvas()); }));
        page.Children.Add(Note("A dashed line around what the export will include."));
        return page;
    }

    /// <summary>Opens on the tab the user last had showing; lists move, people's habits don't.</summary>
    private static void RememberSection(TabControl tabs)
    {
        // If no tab header equals the saved value (none saved, or a header renamed), `match` is
        // null and the tab control keeps its default selection.
        var want = Prefs.SettingsSection;
        TabItem? match = tabs.Items.OfType<TabItem>()
            .FirstOrDefault(t => t.Header as string == want);
        if (match != null) tabs.SelectedItem = match;
        // Selectors inside the pages raise SelectionChanged too, and it bubbles up here;
        // only the tab control's own change counts.
        tabs.SelectionChanged += (_, e) =>
        {
            // The property pattern also requires a string header, so a tab with any other header
            // is never saved as the section.
            if (e.Source == tabs && tabs.SelectedItem is TabItem { Header: string label })
                Prefs.SettingsSection = label;
        };
    }

    /// <summary>The tab headers, for the test.</summary>
    internal static List<string> SectionsForTest()
    {
        // The window is built and closed without ever being shown; only its tab headers are read.
        SettingsWindow w = new();
        var titles = ((TabControl)w.Content).Items.OfType<TabItem>()
            .Select(t => (string)t.Header).ToList();
        w.Close();
        return titles;
    }

    /// <summary>Opens settings on a given tab; with <paramref name="show"/> false a closed
    /// window is only prepared, not shown.</summary>
    public static void ShowSection(string title, bool show = true)
    {
        // The only path that never calls `ShowOnce`: no loaded window and `show` false. It reuses
        // any existing `open` instance or creates one. Every other case, including whenever `show`
        // is true, goes through `ShowOnce`.
        if (open is not { IsLoaded: true } && !show)
        {
            open ??= new SettingsWindow();
        }
        else
        {
            ShowOnce();
        }
        // An unknown title leaves whichever tab is already selected.
        if (open.Content is TabControl tabs)
        {
            var tab = tabs.Items.OfType<TabItem>()
                .FirstOrDefault(t => t.Header as string == title);
            if (tab != null) tabs.SelectedItem = tab;
        }
    }

    /// <summary>The tab that opens first, for the test.</summary>
    internal static string? SectionShownForTest
        => (open?.Content as TabControl)?.SelectedItem is TabItem { Header: string h } ? h : null;

    /// <summary>Whether the microphone grant is on, from the consent store: null when it
    /// holds no preference, which Windows reads as allowed.</summary>
    public static bool? MicrophoneAllowed()
    {
        try
        {
            // Two values are read from the consent store: the store's own microphone key, and the
            // subkey under it named by `Packaged.ConsentKey`. `OpenSubKey` returns null for a
            // missing key, so either reader may be absent.
            using var app = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone");
            using var packaged = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\" + Packaged.ConsentKey);
            var user = app?.GetValue("Value") as string;
            var one = packaged?.GetValue("Value") as string;
            // Null only when neither value is present as a string.
            if (user == null && one == null) return null;
            // Any `"Deny"` blocks access; any other state, including one value missing, counts as
            // allowed. For example, `"Allow"` with `"Deny"` gives false, and `"Allow"` with no
            // second value gives true.
            return user != "Deny" && one != "Deny";
        }
        catch (Exception ex) when (
            ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { return null; }
    }

    private static void MicrophoneRow(StackPanel page)
    {
        DockPanel row = new()
        {
            Margin = new Thickness(0, SidebarInset, 0, 2),
        };
        // Only an explicit false shows the Allow button; null counts as granted, as Windows does.
        // The state is read once, when the row is built.
        UIElement state = MicrophoneAllowed() == false ? AllowButton() : new TextBlock
        {
            Text = "✓ Access granted",
            Foreground = Green,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The status is docked right and added before the label, so the label, as the last child,
        // fills the remaining width on the left.
        DockPanel.SetDock(state, Dock.Right);
        row.Children.Add(state);
        row.Children.Add(new TextBlock { Text = "Microphone", VerticalAlignment = VerticalAlignment.Center });
        page.Children.Add(row);
        page.Children.Add(Note("Only for talk to annotate, and only while you hold its key. " +
            "Windows asks for it in Settings > Privacy & security > Microphone."));
    }

    private static Button AllowButton()
    {
        Button button = new() { Content = "Allow…", Padding = new Thickness(12, 2, 12, 2) };
        // Opens the Windows microphone privacy page through its `ms-settings` URI.
        button.Click += (_, _) => App.OpenLink("ms-settings:privacy-microphone");
        return button;
    }

    private static void TalkGeneral(StackPanel page)
    {
        page.Children.Add(new TextBlock
        {
            Text = "Talk to annotate",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 18, 0, 2),
        });
        StackPanel details = new() { Margin = new Thickness(26, 0, 0, 0) };
        // `explain` starts empty and is passed with `details` to `App.TalkAvailability` before
        // either is added to the page.
        var explain = Note("");
        App.TalkAvailability(explain, details);
        // This switch writes through `App.TalkEnabled` rather than `Prefs`, unlike the canvas
        // switches.
        page.Children.Add(Switch("Talk to annotate", Prefs.TalkEnabled, v => App.TalkEnabled = v));
        page.Children.Add(explain);
        // Whether the details show is decided from the saved preference when the page is built.
        details.Visibility = Prefs.TalkEnabled ? Visibility.Visible : Visibility.Collapsed;
        page.Children.Add(details);

        ComboBox keys = new() { Width = 180, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (TalkKey key in Enum.GetValues<TalkKey>())
            keys.Items.Add(new ComboBoxItem { Content = TalkKeys.Name(key), Tag = key });
        // Selecting by the enum's numeric value assumes the `TalkKey` values run 0, 1, 2… in
        // order, since `Enum.GetValues` returns them sorted by value and one item is added per
        // value. Gaps or a non-zero start would select the wrong key.
        keys.SelectedIndex = (int)Prefs.TalkKey;
        keys.SelectionChanged += (_, _) =>
        {
            // The tag carries the enum value itself, so a selection maps back to its key without
            // parsing the label.
            if (keys.SelectedItem is ComboBoxItem { Tag: TalkKey key }) App.TalkKey = key;
        };
        details.Children.Add(TalkRow("Key to hold", keys));
        details.Children.Add(TalkSmall("Let go to stop. A tap, or the key with another key, is not talking."));

        var candidates = Talk.WhisperListener.AutomaticCandidates();
        ComboBox languages = new() { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // The first item means automatic detection and has an empty code. Its label lists the
        // candidates, so two candidates A and B read as "Automatic (A, B)", and with none it reads
        // just "Automatic".
        languages.Items.Add(new ComboBoxItem
        {
            Content = candidates.Count > 0
                ? "Automatic (" + string.Join(", ", candidates.Select(TalkLanguages.NameOf)) + ")"
                : "Automatic",
            Tag = "",
        });
        foreach (var (code, name) in TormeTec.Core.TalkLanguages.All)
            languages.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        // A saved code that matches no item falls back to the Automatic entry.
        languages.SelectedItem = languages.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == Prefs.TalkLanguage)
            ?? languages.Items[0];
        languages.SelectionChanged += (_, _) =>
        {
            if (languages.SelectedItem is ComboBoxItem { Tag: string code }) App.TalkLanguage = code;
        };
        details.Children.Add(TalkRow("Language you speak", languages));
        details.Children.Add(TalkSmall("Turned into text on this PC by Whisper. Nothing is recorded or sent."));

        ComboBox models = new() { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (var model in TalkModel.All)
            models.Items.Add(new ComboBoxItem { Content = $"{model.Title} ({model.SizeText})", Tag = model });
        // If the saved model is not in `TalkModel.All`, `IndexOf` returns -1 and the list starts
        // with nothing selected.
        models.SelectedIndex = TalkModel.All.ToList().IndexOf(Prefs.TalkModel);
        TextBlock state = TalkSmall("");
        Button get = new()
        {
            Padding = new Thickness(SidebarInset, 2, SidebarInset, 2),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 0),
        };
        get.Click += (_, _) => SpeechModelSettings.Get();
        models.SelectionChanged += (_, _) =>
        {
            // The status and button are refreshed even when the selected item carries no model.
            if (models.SelectedItem is ComboBoxItem { Tag: TalkModel model }) App.TalkModel = model;
            SpeechModelSettings.Refresh(state, get);
        };
        // Unhooked when the button leaves and hooked again when it returns, so the model's
        // event doesn't hold a closed window.
        Action refresh = () => SpeechModelSettings.Refresh(state, get);
        // Subscribed as soon as the page is built, before the button has ever loaded.
        Talk.SpeechModel.Changed += refresh;
        get.Unloaded += (_, _) => Talk.SpeechModel.Changed -= refresh;
        get.Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription. Without it, the first `Loaded`
            // after the subscription above would register `refresh` twice.
            Talk.SpeechModel.Changed -= refresh;
            Talk.SpeechModel.Changed += refresh;
            refresh();
        };
        // Fills the status text and button once straight away, so they are not empty before the
        // first `Loaded` or model change.
        SpeechModelSettings.Refresh(state, get);
        details.Children.Add(TalkRow("Speech model", models));
        details.Children.Add(TalkSmall("Most accurate needs a fast processor; Standard suits most PCs, " +
            "in Hebrew as in English."));
        details.Children.Add(state);
        details.Children.Add(get);
        details.Children.Add(TalkSmall("The microphone is used only while you hold the key (or after a click on the canvas's " +
            "microphone), and only if Windows allows desktop apps to use it " +
            "(Settings > Privacy & security > Microphone)."));
    }

    /// <summary>
    /// The fixed 150-wide label lines up every talk control in one column.
    /// </summary>
    private static UIElement TalkRow(string label, UIElement control)
        => new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 2),
            Children =
            {
                new TextBlock { Text = label, Width = 150, VerticalAlignment = VerticalAlignment.Center },
                control,
            },
        };

    /// <summary>
    /// Dim 12-point wrapped text with a small bottom gap, used for the talk section's help lines
    /// and its model status.
    /// </summary>
    private static TextBlock TalkSmall(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Dim,
        Margin = new Thickness(0, 0, 0, 6),
        FontSize = 12,
    };

    private static void ShareGeneral(StackPanel page)
    {
        // Saved straight to `Prefs.ShareLinks`.
        page.Children.Add(Switch("Make a share link for every screenshot",
            Prefs.ShareLinks, v => Prefs.ShareLinks = v));
        page.Children.Add(Note("Each new screenshot goes up to its own unlisted link at share.example, " +
            "which only people who have the link can open. Turn one off in the canvas’s Share link card."));
    }

    /// <summary>Starts the tour from Settings' About page; the app wires it to its MainWindow.</summary>
    public static Action? ShowTour { get; set; }
    /// <summary>Opens the setup window; set by the app.</summary>
    public static Action? OpenOnboarding { get; set; }

    /// <summary>The About page's texts in layout order (a hyperlink's label included), plus its
    /// buttons' captions, for the test.</summary>
    internal static (List<string> Lines, List<string> Buttons) AboutForTest()
    {
        List<string> texts = [];
        List<string> buttons = [];
        // Walks the logical tree, so the pane is read without being shown. A TextBlock with
        // inlines is read through `InlineText` so a hyperlink's label is counted. Buttons count
        // only when their content is a string.
        void Walk(DependencyObject d)
        {
            if (d is TextBlock text) texts.Add(text.Inlines.Count > 0 ? InlineText(text.Inlines) : text.Text);
            else if (d is System.Windows.Controls.Button { Content: string caption }) buttons.Add(caption);
            foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
                Walk(child);
        }
        // A fresh pane is built just for the walk.
        Walk(AboutPane());
        return (texts, buttons);
    }

    /// <summary>The About tab, scrolling when the window is short.</summary>
    private static void AboutTab(TabControl tabs)
        => tabs.Items.Add(new TabItem { Header = "About", Content = new ScrollViewer
        {
            Content = AboutPane(),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        } });

    /// <summary>The About tab's content: the butter, name, tagline and version, the build's
    /// note, the update and tour buttons, and the maker's links.</summary>
    private static UIElement AboutPane()
    {
        Palette p = Look;
        // The panel starts at stage 3, matching the `ButterStage(3)` image set below.
        AboutPanel about = new() { p = p, stage = 3 };
        StackPanel stage = new()
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(28, SidebarInset, 28, 20),
            MaxWidth = 520,
        };
        // The negative bottom margin pulls the app name up under the image.
        Image butter = new()
        {
            Source = ButterStage(3),
            Width = 250,
            Height = 231,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Click to melt",
            Margin = new Thickness(0, 0, 0, -46),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = 0.5,
                BlurRadius = 18,
                ShadowDepth = 12,
                Direction = 270,
            },
        };
        // The panel keeps the image and, further down, the button stack, so its click handler can
        // work on them.
        about.butter = butter;
        System.Windows.Automation.AutomationProperties.SetName(butter, "Butter. Click to melt");
        // The melt runs on mouse-up and calls the panel's click handler with a null event
        // argument.
        butter.MouseLeftButtonUp += (_, _) => Melt();
        stage.Children.Add(butter);
        stage.Children.Add(Lettering(DevBuild.AppName, 26, p.Ink, FontWeights.Bold, 0));
        stage.Children.Add(Lettering(Tagline, 14.5, p.Ink2, null, 2));
        stage.Children.Add(Lettering(DevBuild.VersionText(DevBuild.Info), 12.5, p.Chevron, null, 4));
        // The build's note, after a coloured dot when the build has one.
        if (DevBuild.Info is { } dev)
        {
            // Leading spaces and middle dots are stripped so the note reads cleanly after the dot.
            string why = dev.Note(DevBuild.ReadNewest(), DateTimeOffset.Now).TrimStart(' ', '·');
            StackPanel tag = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
            };
            // A coloured dot is added only when `Dot` returns a colour; otherwise the note stands
            // alone.
            if (DevBuild.Dot(dev, DevBuild.ReadNewest()) is { } dot)
                tag.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Fill = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(dot.Item1, dot.Item2, dot.Item3)),
                });
            tag.Children.Add(new TextBlock
            {
                Text = why.Trim(), FontSize = 11.5, MaxWidth = 440, TextWrapping = TextWrapping.Wrap,
                Foreground = Canvas.Theme.B(p.Chevron),
            });
            stage.Children.Add(tag);
        }
        StackPanel buttons = new()
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 18, 0, 0),
        };
        about.buttons = buttons;
        // The update and What's New buttons are offered only when `DevBuild.Info` is null.
        if (DevBuild.Info == null)
        {
            WrapPanel updates = Row();
            AddButton(updates, "Check for Updates…", () => CheckForUpdates?.Invoke(), true);
            AddButton(updates, "What’s New…", () => App.OpenLink("https://share.example/releases/"), false);
        }
        WrapPanel row = Row();
        // Falls back to `WelcomeWindow.ShowOnce` when the app has not set `OpenOnboarding`.
        AddButton(row, "Onboarding…", () => (OpenOnboarding ?? WelcomeWindow.ShowOnce)(), false);
        // If `ShowTour` was never set, the button does nothing.
        AddButton(row, "Show Tour", () => (ShowTour ?? (() => { }))(), false);
        stage.Children.Add(buttons);
        stage.Children.Add(Lettering("Created by GalvaNo Inc.", 12.5, p.Ink2, null, 22));
        stage.Children.Add(LinkLine(
            [(Address, $"mailto:{Address}")], 3));
        stage.Children.Add(LinkLine(
            [("Terms", "https://share.example/terms/"),
             ("Privacy", "https://share.example/privacy/"),
             ("Accessibility", "https://share.example/accessibility/"),
             ("All Legal", "#legal")], 8));
        stage.Children.Add(Lettering(
            "© 2026 GalvaNo Inc. All rights reserved.\nTormeTec™ and the TormeTec logo are trademarks of GalvaNo Inc.",
            11.5, p.Chevron, null, 6));
        return stage;

        // The melt, the lines and the rows of buttons are the About panel's.
        void Melt() => about.OnButterClick(butter, null!);
        // Every text line on the page is made by the panel with the given size, colour, optional
        // weight and top margin.
        TextBlock Lettering(string text, double size, System.Windows.Media.Color color, FontWeight? weight, double top)
            => about.Line(text, size, color, weight, top);
        // Button rows also come from the panel, which holds the button stack it was given above.
        WrapPanel Row() => about.ButtonRow();
    }
}
