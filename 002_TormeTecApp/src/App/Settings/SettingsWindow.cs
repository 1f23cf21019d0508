/*
 * Builds the tabbed Settings window in code and keeps the current instance in the static open
 * field, which ShowOnce reuses while it is loaded and Closed clears. Each pane is a vertical
 * StackPanel of Switch rows, Note captions and links, which Tab wraps in a scrolling TabItem.
 * ShortcutRow gives each shortcut's recorder button to a ShortcutRecorder, adds its Show to rows
 * and stores a start-recording action in startRecording. ShowShortcut later uses that action to
 * select the Shortcuts pane and start recording. Several switches subscribe to static change
 * events to follow settings changed elsewhere, and unsubscribe when unloaded.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.Sync;

namespace TormeTec.App;

sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// For the main shortcut (AreaToCanvas), the recorder is a full-width button under the text.
    /// Every other shortcut docks a recorder at least 150 wide to the right, with a hairline under
    /// the row.
    /// </summary>
    static UIElement ShortcutRow(HotKeys.Action action)
    {
        var main = action == HotKeys.Action.AreaToCanvas;   // the shortcut you use every day
        var row = new StackPanel  // a little air around each shortcut, so they do not read as a list
        {
            Margin = new Thickness(0, main ? 4 : 8, 0, main ? 14 : 8),
        };
        var line = new DockPanel();
        TextBlock status = new()
        {
            FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        Button recorder;
        recorder = new Button { MinWidth = main ? 0 : 150, Focusable = true };
        // DockPanel docks children in the order they are added. Status takes the right edge first,
        // the recorder docks to its left, and words, added last, fills what is left.
        DockPanel.SetDock(status, Dock.Right);
        line.Children.Add(status);
        if (!main)
        {
            DockPanel.SetDock(recorder, Dock.Right);
            line.Children.Add(recorder);
        }
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock
        {
            Text = HotKeys.Title(action), FontWeight = FontWeights.SemiBold,
            FontSize = main ? 15 : 14, TextWrapping = TextWrapping.Wrap,
        });
        words.Children.Add(new TextBlock
        {
            Text = HotKeys.Detail(action), TextWrapping = TextWrapping.Wrap, Foreground = Dim,
            FontSize = 12.5, Margin = new Thickness(0, 1, 12, 0),
        });
        line.Children.Add(words);
        row.Children.Add(line);
        // The main recorder was never put into line, so it is added here on its own row below the
        // title and detail.
        if (main)
        {
            recorder.Margin = new Thickness(0, 12, 0, 0);
            recorder.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.Children.Add(recorder);
        }
        else
            row.Children.Add(new Border
            {
                Height = 0.5, Background = Theme.B(Look.Hair), Margin = new Thickness(0, 12, 0, 0),
            });

        // The caption under the row starts empty. It is handed to the ShortcutRecorder along with
        // the status and button, so its text comes from the recorder's state.
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 2, 0, 0) };
        row.Children.Add(note);

        // -- the recorder: its state, its keys and its well are ShortcutRecorder's -----
        var keys = new ShortcutRecorder
        {
            action = action, recorder = recorder, main = main, status = status, note = note, held = [],
        };
        // All three handlers run on the same ShortcutRecorder instance, so a click, a key press
        // and a focus loss all see one shared recording state.
        recorder.Click += keys.OnClick;
        // Tab away, close, or another window takes the focus: stop listening.
        recorder.LostKeyboardFocus += keys.OnLostKeyboardFocus;
        recorder.PreviewKeyDown += keys.OnPreviewKeyDown;

        // The Show call at the end fills the row's texts now; rows keeps it so every shortcut row
        // can be refreshed later.
        rows.Add(keys.Show);    // the Shortcuts pane rebuilds from memory
        // IsRecording is passed along so that a start request made through ShowShortcut does not
        // raise a second Click on a recorder that is already listening.
        RegisterRecorder(action, recorder, keys.IsRecording);
        keys.Show();
        return row;
    }

    // -- editor settings ------------------------------------------------

    static void ClaudeShortcuts(StackPanel page)
    {
        // One switch for what a shot sent to Claude does at the last step.
        var switcher = Switch("Immediate submit", ClaudeSend.ImmediateSubmit, on =>
        {
            // The old value is read before the assignment, so the card only appears on a real
            // off-to-on change. If the setting is turned on elsewhere, Sync checks the toggle and
            // this handler runs again. By then was is already true, so no card is shown.
            var was = ClaudeSend.ImmediateSubmit;
            ClaudeSend.ImmediateSubmit = on;
            if (on && !was)
                ImmediateSubmitCard.SwitchedOn(open, Theme.Current.Dark);
        });
        page.Children.Add(switcher);
        page.Children.Add(Note(ClaudeSend.ImmediateCaption(ClaudeSend.ImmediateTarget(IntPtr.Zero))));
        // Follow the setting when it is changed elsewhere.
        ClaudeSend.Changed += Sync;
        // Removing the handler on Unloaded stops the static event from reaching a switch that is
        // no longer on screen.
        switcher.Unloaded += (_, _) => ClaudeSend.Changed -= Sync;
        void Sync() => switcher.Toggle.IsChecked = ClaudeSend.ImmediateSubmit;

        page.Children.Add(new TextBlock { Text = "Send to Claude goes to", Margin = new Thickness(0, 8, 0, 4) });
        var targets = new ComboBox { Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(targets, "Send to Claude goes to");
        // A target may be null. It is stored as an empty Tag, and the SelectionChanged handler
        // turns the empty Tag back into a null Terminal.
        foreach (var t in ClaudeSend.Targets())
            targets.Items.Add(new ComboBoxItem { Content = ClaudeSend.Title(t), Tag = t ?? "" });
        // The saved terminal is matched without regard to case, and a null setting matches the
        // empty Tag. If nothing matches, the first item is selected.
        targets.SelectedItem = targets.Items.Cast<ComboBoxItem>()
                                      .FirstOrDefault(i => string.Equals((string?)i.Tag, ClaudeSend.Terminal ?? "", StringComparison.OrdinalIgnoreCase))
                               ?? targets.Items[0];
        targets.SelectionChanged += (_, _) =>
        {
            var tag = (string?)((ComboBoxItem)targets.SelectedItem!).Tag ?? "";
            ClaudeSend.Terminal = tag == "" ? null : tag;
        };
        page.Children.Add(targets);
        page.Children.Add(Note("The app in front of the others gets the shot, pasted and sent. In a terminal, run Claude Code in it."));
    }

    /// <summary>Called when the user changes the Print Screen setting; answers whether the key could be claimed.</summary>
    public static Func<bool, bool>? SetPrintScreen { get; set; }

    /// <summary>Ask whether a newer version is published. The App points this at the updater.</summary>
    public static Action? CheckForUpdates { get; set; }

    /// <summary>Open the window, or bring the one already open into view.</summary>
    public static void ShowOnce()
    {
        // Only a loaded window is reused. A window built hidden by ShowShortcut with show false is
        // not loaded, so a new one is made here.
        if (open?.IsLoaded == true) { open.Activate(); return; }
        open = new SettingsWindow();
        open.Show();
        open.Activate();
    }

    SettingsWindow()
    {
        // The tray menu and the welcome window both name this one "Settings".
        Title = $"{DevBuild.AppName} Settings";
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var tabs = new TabControl();
        tabs.Items.Add(Tab("General", General()));
        AccountTab(tabs);
        PlanTab(tabs);
        tabs.Items.Add(Tab("Shortcuts", Shortcuts()));
        // Inserting at Count appends, which puts Canvas right after Shortcuts.
        tabs.Items.Insert(tabs.Items.Count, Tab("Canvas", CanvasPane()));  // after Shortcuts
        tabs.Items.Add(Tab("Privacy", Privacy()));
        tabs.Items.Add(Tab("Updates", Updates()));
        ContactTab(tabs);
        tabs.Items.Add(Tab("Legal", Legal()));
        AboutTab(tabs);
        Dress(tabs);
        Content = tabs;
        RememberSection(tabs);
        // Clearing the field lets the next ShowOnce build a fresh window instead of activating a
        // closed one.
        Closed += (_, _) => open = null;
        Loaded += (_, _) =>
        {
            // The TabItem container for the selected tab only exists once the window has loaded,
            // which is why this waits for Loaded.
            if (tabs.ItemContainerGenerator.ContainerFromItem(tabs.SelectedItem) is TabItem page)
                KeyboardReach.FocusOnOpen(page);
        };
        // Escape closes the window.
        KeyDown += (_, e) =>
        {
            // Only a bare Escape closes the window. A key that a child already marked handled, or
            // Escape with Ctrl, Alt or Shift held, is left alone.
            if (e.Handled || e.Key != Key.Escape || Keyboard.Modifiers != ModifierKeys.None) return;
            e.Handled = true;
            Close();
        };
    }

    /// <summary>
    /// The pane is wrapped in a ScrollViewer whose vertical bar appears only when Pane's content is
    /// taller than the window.
    /// </summary>
    static TabItem Tab(string title, UIElement body)  // a pane that grows taller than a small window
    {
        var page = new TabItem { Header = title };
        page.Content = new ScrollViewer
        {
            Content = Pane(title, body), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        return page;
    }

    static StackPanel Page() => new() { Orientation = Orientation.Vertical };  // margins live on the Pane each page fills

    /// <summary>
    /// The negative top margin pulls the caption up against the switch it explains.
    /// </summary>
    static TextBlock Note(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Dim,
        Margin = new Thickness(0, -2, 58, 14), FontSize = 12,   // right edge clear of the switch above
    };

    /// <summary>
    /// The callback runs on every Checked and Unchecked, including changes made in code, such as
    /// the Sync handlers setting IsChecked.
    /// </summary>
    static SwitchRow Switch(string label, bool value, Action<bool> changed)
    {
        var row = new SwitchRow(label, value);
        row.Toggle.Checked += (_, _) => changed(true);
        row.Toggle.Unchecked += (_, _) => changed(false);
        return row;
    }

    internal static UIElement GeneralForTest() => General();

    static UIElement General()
    {
        var page = Page();
        page.Children.Add(Switch("Open TormeTec™ when I sign in to Windows", Prefs.LaunchAtLogin, v => Prefs.LaunchAtLogin = v));
        page.Children.Add(Note("It waits in the notification area, ready for the shortcut."));
        var packaged = Packaged.LoginNote;
        if (packaged is not null) page.Children.Add(Note(packaged));
        page.Children.Add(new TextBlock { Text = "Ctrl+S saves pictures in", Margin = new Thickness(0, 8, 0, 4) });
        var row = new DockPanel();
        // An empty SaveFolder shows the desktop path but does not write it to Prefs, so the
        // setting stays empty until a folder is chosen.
        var path = new TextBox { Text = string.IsNullOrEmpty(Prefs.SaveFolder) ? Exporter.Desktop : Prefs.SaveFolder,
            IsReadOnly = true, Margin = new Thickness(0, 0, 8, 0) };
        var choose = new Button { Content = "Choose…", Padding = new Thickness(10, 2, 10, 2) };
        choose.Click += (_, _) =>
        {
            var dlg = new OpenFolderDialog { Title = "Where Ctrl+S saves pictures", InitialDirectory = path.Text };
            // The pref and the box change only when the dialog returns true. Cancelling leaves
            // both as they were.
            if (dlg.ShowDialog() == true) { Prefs.SaveFolder = dlg.FolderName; path.Text = dlg.FolderName; }
        };
        DockPanel.SetDock(choose, Dock.Right);
        row.Children.Add(choose);
        row.Children.Add(path);
        page.Children.Add(row);
        GeneralShell(page);
        ShareGeneral(page);
        // The two feedback switches appear only when Accounts.Available. Both are inverted, so a
        // switch that is on means the hidden or quiet flag is false.
        if (Accounts.Available)
        {
            page.Children.Add(Switch("Show TormeTec Feedback", !ProjectStrip.FeedbackHidden,
                on => ProjectStrip.FeedbackHidden = !on));
            page.Children.Add(Note("A tile above the Archive for sending us ideas and bugs. Only you and the TormeTec team see what you send there."));
            page.Children.Add(Switch("Offer screenshots of TormeTec™ to Feedback", !SiteRouting.FeedbackQuiet,
                on => SiteRouting.FeedbackQuiet = !on));
            page.Children.Add(Note("When you take a screenshot of TormeTec™ itself, offer to send it to TormeTec Feedback. Off: it stays where you take it."));
        }
        CaptureGeneral(page);
        TalkGeneral(page);
        return page;
    }

    static UIElement Shortcuts()
    {
        var page = Page();
        page.Children.Add(ShortcutRows());
        ClaudeShortcuts(page);

        // The status caption starts empty and is filled only after a failed change.
        var status = Note("");
        // Switched after launch, Print Screen is ours right away, not at the next launch.
        var printScreen = Switch("Use Print Screen to mark up", Prefs.PrintScreen, on => Track(SetPrintScreen?.Invoke(on) == true));
        page.Children.Add(printScreen);

        void Track(bool ok) => status.Text = ok
            ? ""
            : $"Could not claim Print Screen: the shortcut is taken by another app.";
        page.Children.Add(status);
        return page;
    }

    static UIElement Privacy()
    {
        var page = Page();
        page.Children.Add(Switch("Share anonymous usage statistics", Telemetry.ShareStats, v => Telemetry.ShareStats = v));
        page.Children.Add(Note("How many screenshots you take, your TormeTec™ and Windows versions, and a random ID. Never your screenshots."));
        page.Children.Add(Switch("Send crash reports automatically", Telemetry.SendCrashReports, v => Telemetry.SendCrashReports = v));
        page.Children.Add(Note("Off: TormeTec™ asks each time."));
        PrivacyShell(page);
        MicrophoneRow(page);
        page.Children.Add(Link("Privacy Policy", "https://shots.example/privacy/"));
        return page;
    }

    static UIElement Updates()
    {
        // When the app does not update itself, the whole pane is replaced by StoreUpdates and none
        // of the controls below are built.
        if (!TormeTec.App.Updates.SelfUpdates) return StoreUpdates();   // the Store updates this app
        var page = Page();
        page.Children.Add(Switch("Get early beta releases", Prefs.BetaUpdates, v =>
        {
            Prefs.BetaUpdates = v;
            // The beta switch sets both the saved preference and the updater's channel name, so
            // the choice takes effect without a restart.
            TormeTec.App.Updates.Channel = v ? "beta" : "stable";
        }));
        page.Children.Add(Note("TormeTec™ updates itself to each new build as soon as it is made, ahead of the official release. Off: official releases only."));
        var check = new Button
        {
            Content = "Check for Updates Now", HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0),
        };
        check.Click += (_, _) => CheckForUpdates?.Invoke();
        page.Children.Add(check);
        page.Children.Add(Link("What's New", "https://shots.example/releases/"));
        return page;
    }

    static UIElement Legal()
    {
        var page = Page();
        // Each document's path is appended to the site root to form its link.
        foreach (var (title, description, path) in documents)
        {
            page.Children.Add(Link(title, "https://shots.example" + path));
            page.Children.Add(Note(description));
        }
        page.Children.Add(new TextBlock
        {
            Text = "By using TormeTec™ you agree to the Terms of Service and the Privacy Policy.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 4),
        });
        page.Children.Add(new TextBlock { Text = OwnerLine, Foreground = Faint });
        page.Children.Add(new TextBlock { Text = TrademarkLine, Foreground = Faint, TextWrapping = TextWrapping.Wrap });
        return page;
    }

    static TextBlock Link(string text, string url)
    {
        // A Hyperlink outside a navigation host does not open anything by itself. The
        // RequestNavigate handler starts the URI through the shell and marks the event handled.
        var link = new Hyperlink(new Run(text)) { NavigateUri = new Uri(url) };
        link.RequestNavigate += (_, e) =>
        {
            // UseShellExecute is true so the URL opens in the default browser rather than being
            // run as a program file.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        };
        return new TextBlock(link) { Margin = new Thickness(0, 8, 0, 0) };
    }

    static UIElement VersionLine()
    {
        // The build's line, with a coloured dot beside it when the build has one.
        var note = new TextBlock
        {
            Text = DevBuild.Line(),
            Foreground = Faint,
            TextWrapping = TextWrapping.Wrap,
        };
        // Dot returns a nullable colour tuple, and the pattern fails only when it is null. In that
        // case the plain text is returned with the top margin. ReadNewest is called only when Info
        // is not null.
        if (DevBuild.Dot(DevBuild.Info, DevBuild.Info is null ? null : DevBuild.ReadNewest()) is not var (dr, dg, db))
        {
            note.Margin = new Thickness(0, 24, 0, 0);
            return note;
        }
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 9, Height = 9,
            Fill = new SolidColorBrush(Color.FromRgb(dr, dg, db)),
            Margin = new Thickness(0, 4, 6, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        // When there is a dot, the top margin moves to the DockPanel, and the dot sits left of the
        // text, aligned to its first line.
        var stack = new DockPanel { Margin = new Thickness(0, 24, 0, 0) };
        DockPanel.SetDock(dot, Dock.Left);
        stack.Children.Add(dot);
        stack.Children.Add(note);
        return stack;
    }

    /// <summary>
    /// The last (title, shortcut) pair the Shortcuts pane was asked to open on.
    /// </summary>
    internal static (string Title, HotKeys.Action? Action) LastShortcutOpenForTest { get; private set; }

    /// <summary>
    /// Open Settings on the Shortcuts pane. Without a shortcut this is just the
    /// pane; with one, that shortcut's recorder starts recording.
    /// </summary>
    public static void ShowShortcut(HotKeys.Action? action = null, bool show = true)
    {
        // Without show, the window is built but not shown.
        if ((open is null || !open.IsLoaded) && !show) open ??= new SettingsWindow();
        else ShowOnce();

        // At this point open is set: either it was just built hidden, or ShowOnce assigned it.
        var window = open!;

        // The tab is found by its header text, so this string must match the title given to Tab in
        // the constructor.
        if (window.Content is TabControl tabs)
            foreach (var page in tabs.Items.OfType<TabItem>())
                if (page.Header as string == "Shortcuts")
                {
                    tabs.SelectedItem = page;
                    LastShortcutOpenForTest = ("Shortcuts", null);
                    break;
                }

        // Without a shortcut, selecting the pane is all this method does.
        if (action is not { } shortcut) return;

        // Once the window is laid out, so the recorder can be brought into view.
        Action record = () => { if (startRecording.TryGetValue(shortcut, out var start)) start(); };
        // When the window is shown, recording waits until Loaded priority so layout is done and
        // BringIntoView can scroll to the button. When hidden, it runs at once. An action with no
        // registered recorder does nothing.
        if (show) window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, record);
        else record();
    }

    /// <summary>
    /// Remember a shortcut's recorder, and how to start recording with it.
    /// </summary>
    static void RegisterRecorder(HotKeys.Action action, Button recorder, Func<bool> recording)
    {
        // Each build of the window re-registers every action and overwrites the entries, so both
        // dictionaries point at the buttons of the most recently built window.
        recordersForTest[action] = recorder;
        startRecording[action] = () =>
        {
            // Raising ClickEvent routes to the recorder's OnClick just as a user click would.
            recorder.BringIntoView();
            // Start recording unless it already is.
            if (!recording()) recorder.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
    }

    /// <summary>What a recorder says it does, for the check on the two surfaces.</summary>
    internal static string? RecorderTextForTest(HotKeys.Action action)
        => recordersForTest.TryGetValue(action, out var recorder)
            ? AutomationProperties.GetName(recorder)
            : null;

    /// <summary>Close the open window, if there is one.</summary>
    internal static void CloseForTest() => open?.Close();

    static void OpenAfterGeneral(StackPanel page)
    {
        // This follows the same pattern as the Immediate submit switch: it writes the setting on
        // toggle, re-syncs when OpenAfterChanged fires, and unsubscribes when unloaded.
        var box = Switch("Open after capture", CaptureSession.OpenAfter, on => CaptureSession.OpenAfter = on);
        page.Children.Add(box);
        page.Children.Add(Note("Off: screenshots save to TormeTec™ and the clipboard, and you stay where you are."));
        // Follow the setting when it is changed elsewhere.
        CaptureSession.OpenAfterChanged += Sync;
        box.Unloaded += (_, _) => CaptureSession.OpenAfterChanged -= Sync;
        void Sync() => box.Toggle.IsChecked = CaptureSession.OpenAfter;
    }

    /// <summary>A window built but not shown.</summary>
    internal static SettingsWindow MadeForTest() => new();

    /// <summary>
    /// Renders the welcome guide, light and then dark, as PNG files into
    /// <paramref name="folder"/>. Returns how many pictures were written.
    /// </summary>
    internal static int GuideSnapshotsForTest(string folder)
    {
        var written = 0;
        // The current override is saved so the finally block restores it, even if rendering or
        // writing a file throws.
        var theme = Theme.Override;
        try
        {
            foreach (var dark in new[] { false, true })
            {
                Theme.Override = dark;
                var guide = WelcomeWindow.ForTest();
                guide.ShowActivated = false;
                guide.ShowInTaskbar = false;
                guide.WindowStartupLocation = WindowStartupLocation.Manual;
                // The window is really shown, so it lays out and renders, but far off screen and
                // without focus or a taskbar button.
                guide.Left = -20000;
                guide.Top = -20000;
                guide.Show();
                // UpdateLayout forces measure and arrange now, so ActualWidth and ActualHeight are
                // known before drawing. Content with zero width is skipped and no file is written.
                guide.UpdateLayout();
                if (guide.Content is FrameworkElement content && content.ActualWidth > 0)
                {
                    var size = new Size(content.ActualWidth, content.ActualHeight);
                    // The bitmap is twice the pixel size at 192 DPI, which is twice the standard
                    // 96. A 400×300 guide gives an 800×600 image of the same logical size. Width
                    // is cast to int before doubling, so 400.6 becomes 800.
                    var bitmap = new RenderTargetBitmap((int)size.Width * 2, (int)size.Height * 2, 192, 192, PixelFormats.Pbgra32);
                    var visual = new DrawingVisual();
                    using (var dc = visual.RenderOpen())
                    {
                        // The window background is painted first because the content may be
                        // transparent. The VisualBrush then draws the content unscaled from the
                        // top-left.
                        dc.DrawRectangle(guide.Background, null, new Rect(size));
                        dc.DrawRectangle(new VisualBrush(content)
                        {
                            Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top,
                        }, null, new Rect(size));
                    }
                    bitmap.Render(visual);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(bitmap));
                    Directory.CreateDirectory(folder);
                    using (var file = File.Create(System.IO.Path.Combine(folder, "guide-" + (dark ? "dark" : "light") + ".png")))
                    {
                        png.Save(file);
                        // written counts only files actually saved, so the result is 0, 1 or 2.
                        written++;
                    }
                }
                // The guide is closed even when no picture was written for it.
                guide.Close();
            }
        }
        finally
        {
            Theme.Override = theme;
        }
        return written;
    }
}
