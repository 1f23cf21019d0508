#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Share;
using TormeTec.App.Talk;
using TormeTec.Core;
using WinKeyboard = System.Windows.Input.Keyboard;
using WinKeys = System.Windows.Input.Key;

namespace TormeTec.App.Canvas;

// The look: the rail, the sidebar panel, the window backdrop, and the mark wiring.
internal sealed partial class CanvasWindow : Window, ITalkView
{
    private void PlaceShareCard(FrameworkElement card) => shareSlot.Child = card;

    internal void ShowShotCardsForTest(bool shot) => ShowShotCards(shot, animate: false);

    private void ShowShotCards(bool shot) =>
        ShowShotCards(shot, IsLoaded && IsVisible);

    private void ShowShotCards(bool shot, bool animate)
    {
        // The card rows glide on the same easing the sidebar does.
        foreach (var card in new FrameworkElement?[] { copyRow, sendButton, addRow, shareSlot })
            if (card is not null) SidebarGlide.Show(card, shot, animate);
    }

    private void SetUpLook()
    {
        // The sidebar rows' hover tips.
        tips.Watch(this);
        copyRow.Apply(theme);
        tips.Add(copyRow, "Copy to the clipboard  (Enter). Or drag from here to drop the picture into another app",
            HoverTips.Side.Left);
        tips.Add(addRow, "Add another screenshot to this canvas  (Ctrl+N)", HoverTips.Side.Left);
        if (sendButton is CommandRow sendRow) tips.Add(sendRow,
            () => "Ctrl+Enter: " + Paste.Choice.Verb(PreviousName, Paste.NameOfApp) +
                ". The ▾ beside it chooses where it goes", HoverTips.Side.Left);

        // Over the canvas: the key line with the gestures and the shortcuts link, and the
        // bottom bar.
        surface.Children.Add(overlay);
        keyLine.Children.Add(gestures);
        keyLine.Children.Add(shortcutsLink);
        keyLineBox.Child = keyLine;
        shortcutsLink.MouseLeftButtonUp += (_, e) =>
        {
            ToggleShortcuts();
            // Handled, so the click does not reach the canvas underneath.
            e.Handled = true;
        };
        KeyboardReach.Press(shortcutsLink, ToggleShortcuts, "Keyboard shortcuts");
        overlay.Children.Add(keyLineBox);
        overlay.Children.Add(bottomBox);
        overlay.SizeChanged += (_, _) => FitToolbar();

        // The timing counter sits in the rail's column, docked to the bottom, ahead of
        // the rail in that column's children.
        if (rail.Parent is DockPanel column)
        {
            DockPanel.SetDock(timing, Dock.Bottom);
            // A DockPanel docks its children in order. Going ahead of the rail, the counter claims
            // the bottom before the rail fills the rest.
            column.Children.Insert(column.Children.IndexOf(rail), timing);
        }

        // The status message is a quiet pill floating just above the toolbar.
        bottomStack.Children.Insert(0, statusPill);
        statusPill.Child = status;
        status.Margin = new Thickness(0);
        status.FontSize = 12;
        status.FontWeight = FontWeights.SemiBold;

        // The tab on the sidebar edge: the way to fold it away, and back.
        sidebarTab.Template = Sidebar.PillTemplate(11);
        sidebarTab.Click += delegate { ToggleSidebar(); };
        tips.Add(sidebarTab, () => sidebarCollapsed ? "Show the sidebar  (Ctrl+Shift+S), or drag it out"
            : "Hide the sidebar  (Ctrl+Shift+S), or drag to make it wider or narrower",
            HoverTips.Side.Left);
        overlay.Children.Add(sidebarTab);

        CaptureTiming = null;

        // Count the opens of canvases other than the welcome one, and ask once about
        // pinning to the taskbar.
        Loaded += delegate
        {
            if (!IsWelcome) Prefs.CanvasesOpened++;
            if (!IsWelcome) TaskbarPin.AskOnce(this);
            UpdateKeyLine();
        };
        // SourceInitialized is the first point at which the window has its handle.
        SourceInitialized += delegate { DressWindow(); };
        SizeChanged += delegate { FitSidebar(); };
        // System mode and taskbar auto-hide change the colour the window should lie on.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += ThemeMayHaveChanged;
        // SystemEvents is static and would keep a closed window alive through this handler, so the
        // handler is dropped on close.
        Closed += (_, _) => Microsoft.Win32.SystemEvents.UserPreferenceChanged -= ThemeMayHaveChanged;
        Activated += delegate { UpdateKeyLine(); };
        ApplyTheme(theme);
        FitSidebar();
        UpdateKeyLine();
    }

    // A change of the system's mode repaints the window in the new theme.
    private void ThemeMayHaveChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        if (e.Category != Microsoft.Win32.UserPreferenceCategory.General) return;
        // The event may come from another thread. The repaint is posted to the window's thread.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Theme now = Theme.Current;
            // A preference change that leaves the theme as it was repaints nothing.
            if (now == theme) return;
            ApplyTheme(now);
            DressWindow();
            AppLog.Write("canvas: " + (now.Dark ? "dark" : "light") + " mode");
        }));
    }

    // Dress the window frame, then repaint on whatever backdrop it got.
    private void DressWindow()
    {
        // Whether the backdrop took decides the window background, so the repaint runs after it.
        micaOn = Theme.Dress(this, theme, UseMica);
        ApplyTheme(theme);
    }

    public void ApplyTheme(Theme t)
    {
        theme = t;
        foreach (var slider in new[] { dimSlider, blurSlider, zoomSlider })
            if (slider is not null) MacSlider.Dress(slider, t.Dark);
        // Mica on: the window backdrop stays see-through and the OS blur shows through.
        // Off: the view's own colour behind the image.
        Background = micaOn ? Brushes.Transparent : Theme.B(RailLook.Window(t));
        // The sidebar panel, then each of its rows.
        sidebarPanel.Background = Theme.B(SidebarLook.Panel(t));
        sidebarPanel.CornerRadius = new CornerRadius(16);
        sidebarPanel.BorderBrush = Theme.B(t.Hairline);
        sidebar.Background = Brushes.Transparent;
        TextElement.SetForeground(sidebar, Theme.B(t.Label));
        foreach (var row in sidebarRows.Children.OfType<CommandRow>())
            row.Apply(t);
        if (sendButton is CommandRow sendRow) sendRow.Apply(t);
        // Every other sidebar button repaints from the rules.
        foreach (var b in roundButtons.Concat(swatches))
            Sidebar.Repaint(b);
        timing.Foreground = Theme.B(t.Secondary);
        // The share and discussion cards, if one is up, repaint to the window theme.
        if (shareSlot.Child is ShareCard share) share.Apply(t);
        if (discussSlot.Child is DiscussionCard discuss) discuss.Apply(t);
        // The labels drawn in code.
        PaintOpenAfter();
        PaintImmediateSubmit();
        PaintSidebarFoot();
        ApplyRailLook(t, micaOn);
        sidebarTab.Background = Theme.B(t.Dark ? Color.FromArgb(0xD9, 0x3A, 0x3A, 0x3C) : Color.FromArgb(0xD9, 0xF6, 0xF6, 0xF8));
        sidebarTab.BorderBrush = Theme.B(t.Dark ? Color.FromArgb(0x29, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1F, 0, 0, 0));
        UpdateKeyLine();
        if (IsLoaded) FitSidebar();
        DressBar();
        sidebarTab.BorderThickness = new Thickness(1);
        RefreshLook();
    }

    // Repaint every control from the state: the mode buttons' selection, the
    // undo and redo availability, and the copied flag. Nothing is repainted while
    // that state is unchanged.
    private void RefreshLook()
    {
        // Before the sidebar exists there is nothing to repaint.
        if (undoButton is null) return;

        // The size shown is that of the first selected item that still exists. With none, it is
        // the tool's own size.
        int size = Controller.Selected.Select(Controller.Find).FirstOrDefault(i => i is not null)?.Size
            ?? Controller.Size;
        // The key holds everything the repaint reads. Zoom is rounded to three places so tiny
        // drift does not force a repaint.
        var key = ((Controller.Armed, Controller.ToolStays), Controller.Color, Controller.Size, size,
            Controller.CanUndo, Controller.CanRedo, copied,
            (status.Text, (Controller.Selected.Count, theme, fitted, Math.Round(zoom, 3),
                Controller.HasSpotlight, Controller.HasMagnifier)));
        if (key.Equals(lookShown)) return;
        lookShown = key;
        foreach (var b in toolButtons.Values.Concat(swatches))
            Sidebar.Repaint(b);
        undoButton.IsEnabled = Controller.CanUndo;
        redoButton.IsEnabled = Controller.CanRedo;
        RefreshToolbar();

        // Copy to clipboard flashes while the copy holds, and is plain otherwise.
        if (copied) copyRow.Flash(CopiedFresh, hold: true);
        else copyRow.Unflash();

        // The floating pill shows only while there is a message.
        string statusText = status.Text;
        statusPill.Visibility = string.IsNullOrEmpty(statusText) ? Visibility.Collapsed : Visibility.Visible;
        statusPill.Background = Theme.B(theme.Dark ? Color.FromArgb(0xEB, 0x3A, 0x3A, 0x3C) : Color.FromArgb(0xEB, 0xF6, 0xF6, 0xF8));
        statusPill.BorderBrush = Theme.B(theme.Dark ? Color.FromArgb(0x29, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1F, 0, 0, 0));
        statusPill.BorderThickness = new Thickness(1);
        status.Foreground = Theme.B(theme.Label);
    }

    private void UpdateKeyLine()
    {
        // Once enough canvases have been opened, the key line shrinks to a bare "?".
        bool learned = Prefs.CanvasesOpened > LearnedAfter;
        string talk = Prefs.TalkEnabled ? "      Hold " + TalkKeys.Name(Prefs.TalkKey) + ": talk" : "";
        gestures.Text = learned ? "" : "Drag: arrow      Click: text" + talk;
        gestures.Visibility = learned ? Visibility.Collapsed : Visibility.Visible;
        gestures.Margin = new Thickness(0, 0, learned ? 0 : 18, 0);
        gestures.Foreground = Theme.B(theme.Tertiary);
        shortcutsLink.Text = learned ? "?" : "All shortcuts  ?";
        shortcutsLink.TextDecorations = learned ? null : TextDecorations.Underline;
        shortcutsLink.Foreground = Theme.B(theme.Secondary);
        timing.Foreground = Theme.B(theme.Secondary);
    }

    // Fold the sidebar away, or bring it back. Remembered, so the next canvas comes up
    // the way this one was left.
    public void ToggleSidebar()
    {
        // SidebarShown is read before the flag flips, so the animation can tell a real fold or
        // unfold from a toggle on a window with no room.
        bool was = SidebarShown;
        sidebarCollapsed = !sidebarCollapsed;
        // Saved at once, so a canvas opened mid-glide already comes up the new way.
        Prefs.SetFlag(SidebarCollapsedKey, sidebarCollapsed);
        AppLog.Write("canvas: sidebar " + (sidebarCollapsed ? "folded away" : "back"));

        StopSidebarGlide();   // a toggle wins; the glide carries an ending it would undo
        double open = SidebarOpenWidth();
        // With client-area animation off in the system, or the window hidden, the sidebar just
        // snaps to its new state.
        if (SystemParameters.ClientAreaAnimation && IsVisible)
        {
            if (was && sidebarCollapsed)
            {
                // Start from the width on screen. Before the first layout that is zero, so fall
                // back to the open width.
                var close = new DoubleAnimation(sidebar.ActualWidth > 0 ? sidebar.ActualWidth : open, 0,
                    FoldEase.Time) { EasingFunction = new FoldEase(), FillBehavior = FillBehavior.HoldEnd };
                // A reopen before the glide ends must not be undone. Only a sidebar still folded
                // gets its final fit, which collapses it.
                close.Completed += (_, _) => { if (sidebarCollapsed) FitSidebar(); };
                // The base width is set to 0 under the animation, so the sidebar stays shut once
                // the animation lets go.
                sidebar.Width = 0;
                sidebar.BeginAnimation(WidthProperty, close);
                sidebarTab.Content = Sidebar.Glyph("\uE76B", theme.Secondary, 11);
            }
            else
            {
                // The fit comes first so the sidebar is visible and at its width before it grows
                // from 0. With no room it stays collapsed, and nothing animates.
                FitSidebar();
                if (!was && SidebarShown) sidebar.BeginAnimation(WidthProperty,
                    new DoubleAnimation(0, open, FoldEase.Time) { EasingFunction = new FoldEase(),
                        FillBehavior = FillBehavior.HoldEnd });
            }
        }
        else FitSidebar();
        // The tab's tip text has just changed meaning, so a tip still showing is closed.
        tips.Dismiss();
    }

    /// <summary>Whether the sidebar is showing rather than folded away.</summary>
    public bool SidebarShown => sidebar.Visibility == Visibility.Visible && !sidebarCollapsed;

    // The sidebar steps aside on a window too narrow to keep the picture legible.
    // The tab follows it: with no room for the sidebar there is no edge for the tab to ride.
    private void FitSidebar(double? width = null)
    {
        double railW = rail.Parent is FrameworkElement g ? g.ActualWidth : RailGrid.Width(1, 132);
        double w = width ?? ActualWidth;
        // Room is judged on what the picture keeps once the sidebar's 228 units, the rail and the
        // project strip are taken away. For example, a 1200-wide window at scale 1 with a 132 rail
        // and no strip keeps 840, which is enough. An 800-wide one keeps 440, which is under 520,
        // so the sidebar steps aside. A width of zero or less, as before the first layout, counts
        // as room.
        sidebarRoom = w <= 0 || w - 228 * uiScale - railW - projectStrip.Width >= 520;
        bool show = sidebarRoom && !sidebarCollapsed;
        // A drag or a glide in progress owns the width. Setting it here would fight them.
        if (sidebarDrag is null && sidebarGlide is null) sidebar.Width = SidebarOpenWidth(w);
        sidebar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        sidebarTab.Visibility = sidebarRoom ? Visibility.Visible : Visibility.Collapsed;
        sidebarTab.Content = Sidebar.Glyph(sidebarCollapsed ? "\uE76B" : "\uE76C", theme.Secondary, 11);
        AutomationProperties.SetName(sidebarTab, sidebarCollapsed ? "Show the sidebar" : "Hide the sidebar");
    }

    // Ctrl+Shift+S toggles the sidebar, Ctrl+Shift+P the project strip, and the bare
    // ? key summons the shortcuts sheet. Escape or ? dismisses the sheet.
    private bool LookKey(WinKeys key, bool ctrl, bool shift)
    {
        if (key == WinKeys.S && ctrl && shift)
        {
            ToggleSidebar();
            return true;
        }
        if (key == WinKeys.P && ctrl && shift)
        {
            // With no project strip showing, a beep answers the key.
            if (projectStrip.Visibility == Visibility.Visible) projectStrip.Toggle();
            else SystemSounds.Beep.Play();
            return true;
        }
        // A sheet that is up is closed before the summon rule below is tried. So ? closes it even
        // while an arrow or a text holds the key.
        if (sheet is not null && (key == WinKeys.Escape || key == WinKeys.OemQuestion))
        {
            ToggleShortcuts();
            return true;
        }
        // ? summons the sheet, unless the key has a job: an arrow being laid down
        // or a text being typed into.
        if (key == WinKeys.OemQuestion && !ctrl && Controller.JustDrawn is null && Controller.Editing is null)
        {
            ToggleShortcuts();
            return true;
        }
        return false;
    }

    /// <summary>The look's keys, for the tests.</summary>
    internal bool PressLookForTest(Key key, bool ctrl = false, bool shift = false) =>
        LookKey(key, ctrl, shift);

    /// <summary>Whether the keyboard shortcuts sheet is up.</summary>
    public bool ShortcutsShown => sheet is not null;

    // The shortcuts sheet, over the canvas: summoned from the rail's small ? or from
    // the bare ? key, dismissed with Escape, ? or a click. The text is built here.
    public void ToggleShortcuts()
    {
        tips.Dismiss();
        if (sheet is not null)
        {
            // The box, not the sheet, is the overlay's child, so the box is what is removed.
            overlay.Children.Remove(sheetBox!);
            sheet = null;
            sheetBox = null;
            // The keys go back to the canvas view.
            WinKeyboard.Focus(view);
            return;
        }
        sheet = ShortcutsSheet(Prefs.TalkEnabled ? TalkKeys.Name(Prefs.TalkKey) : null, theme);
        // A click anywhere on the board dismisses it.
        sheet.MouseLeftButtonUp += (_, _) => ToggleShortcuts();
        // The board keeps its own shape and sits centred, shrinking only when it must.
        sheetBox = new Viewbox { Child = sheet, StretchDirection = StretchDirection.DownOnly };
        overlay.Children.Add(sheetBox);
        AppLog.Write("canvas: shortcuts shown");
    }

    // The board, one grid: every key's description sits at its own height, side by
    // side across two column pairs. Built once per press and detached on dismissal.
    public static Border ShortcutsSheet(string? talkKey, Theme t)
    {
        var left = ShortcutsLeft.ToList();
        // The talk row goes fifth on the left. The left list must hold at least four entries, or
        // the insert throws.
        if (talkKey is not null) left.Insert(4, ("Talk", "Hold " + talkKey));
        var grid = new Grid();
        foreach (var width in new GridLength[] { GridLength.Auto, GridLength.Auto, new GridLength(18), GridLength.Auto, GridLength.Auto })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        // The longer column sets the row count. The shorter one leaves its last cells empty.
        int rows = Math.Max(left.Count, ShortcutsRight.Length);
        int r = 0;
        // r lives outside the loop so that Cell, which captures it, places each cell in the
        // current row.
        for (; r < rows; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (r < left.Count)
            {
                Cell(left[r].Label, 0, false);
                Cell(left[r].Keys, 1, true);
            }
            if (r < ShortcutsRight.Length)
            {
                Cell(ShortcutsRight[r].Label, 3, false);
                Cell(ShortcutsRight[r].Keys, 4, true);
            }
        }
        void Cell(string s, int col, bool secondary)
        {
            var cell = new TextBlock { Text = s, FontSize = 13,
                FontWeight = secondary ? FontWeights.Normal : FontWeights.Medium, FontFamily = Theme.Ui,
                Foreground = Theme.B(secondary ? t.Secondary : t.Label),
                Margin = new Thickness(col % 3 == 0 ? 0 : 14, 0, 0, 9),
                HorizontalAlignment = secondary ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(cell, r);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = "Shortcuts", FontSize = 15,
            FontWeight = FontWeights.SemiBold, Foreground = Theme.B(t.Label),
            Margin = new Thickness(0, 0, 0, 16), FontFamily = Theme.Ui });
        content.Children.Add(grid);
        return new Border
        {
            Child = content,
            Padding = new Thickness(28, 22, 28, 15),
            CornerRadius = new CornerRadius(22),
            Background = Theme.B(Color.FromArgb(0xF5, t.Panel.R, t.Panel.G, t.Panel.B)),
            BorderBrush = Theme.B(t.Hairline), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            // it sits centred over whatever the canvas is showing
            Margin = new Thickness(16),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 28, ShadowDepth = 4,
                Direction = 270, Opacity = 0.22 },
            Cursor = Cursors.Hand
        };
    }

    // The controls and state, for the tests.
    internal HoverTips TipsForTest => tips;

    internal FrameworkElement SidebarForTest => sidebar;

    internal CommandRow CopyRowForTest => copyRow;

    internal CommandRow? SendRowForTest => sendButton as CommandRow;

    internal CommandRow AddRowForTest => addRow;

    internal FrameworkElement ShareSlotForTest => shareSlot;

    internal IReadOnlyDictionary<string, Button> ToolButtonsForTest => toolButtons;

    // The tool's name as the tests know it; no kind is the arrow.
    internal static string ToolName(ItemKind? kind) => kind?.ToString() ?? "Arrow";

    internal IReadOnlyList<Button> SwatchesForTest => swatches;

    internal IReadOnlyList<RadioButton> SizeButtonsForTest => sizeButtons;

    internal (Button Undo, Button Redo, Button Colour, Button Size, Button More, Button Copy, Button Share, Button Zoom) BarButtonsForTest =>
        (undoButton, redoButton, wellButton, styleButton, moreButton, copyPillButton, sendPillButton, zoomButton);

    internal FrameworkElement ToolbarForTest => toolbar;

    internal FrameworkElement CanvasAreaForTest => overlay;

    internal FrameworkElement TimingForTest => timing;

    internal FrameworkElement KeyLineBoxForTest => keyLineBox;

    internal ScrollViewer SidebarScrollForTest => sidebarScroll;

    internal Popup ColorPopupForTest => colorPopup;

    internal Popup StylePopupForTest => stylePopup;

    internal bool CompactForTest => compact;

    internal string CopyPillForTest => copyWords.Text;

    internal string SendPillForTest => sendWords.Text;

    internal Button MicForTest => micButton;

    internal Button FontButtonForTest => fontButton;

    internal Panel SpotlightPanelForTest => spotlightPanel;

    internal Panel LensPanelForTest => lensPanel;

    internal string KeyLineForTest =>
        (gestures.Visibility == Visibility.Visible ? gestures.Text + " | " : "") + shortcutsLink.Text;

    internal string SizeShownForTest => styleBadge.Text;

    internal void UpdateKeyLineForTest() => UpdateKeyLine();

    // Lay the window's content out at the given size without showing it, then fit the
    // sidebar and the toolbar to that size and lay out again.
    internal void LayoutForTest(double width, double height)
    {
        var root = Content as FrameworkElement;
        void Lay()
        {
            root!.Measure(new Size(width, height));
            root.Arrange(new Rect(0, 0, width, height));
            root.UpdateLayout();
        }
        // Content can be null before the window is built. There is then nothing to lay out.
        if (root is null) return;
        Lay();
        // The fit reads the measured rail column, so it runs after a first layout. A second layout
        // then applies the widths the fit set.
        FitSidebar(width);
        FitToolbar();
        RefreshLook();
        Lay();
    }

    internal Theme ThemeForTest => theme;

    private void SetUpMarks()
    {
        rail.Said += text => Toast(text);

        // The send mark reads the target app's name and icon live.
        rail.SendTitle = count => TormeTec.Core.RailMarks.SendTitle(count, SendAppName());
        rail.SendIcon = () =>
        {
            (IntPtr hwnd, string? exe) = Paste.Target(Paste.Choice, PreviousApp);
            // The exe comes from the choice itself where known, else from the target window. With
            // neither it stays null.
            string? e = exe ?? (hwnd != IntPtr.Zero ? Paste.ExeOf(hwnd) : null);
            // Without an app icon, one glyph stands for a named target and another for none.
            return AppIcon(e) ?? (object?)(SendAppName() is not null ? "\uE8C8" : "\uE77F");
        };

        rail.Send += ids => SendRows(ids);
        rail.Print += ids => PrintRows(ids);
        rail.SavePdf += ids => SavePdf(ids);
    }

    /// <summary>The app's own name where one is known, else the previous window's name.</summary>
    private string? SendAppName()
    {
        (IntPtr hwnd, string? exe) = Paste.Target(Paste.Choice, PreviousApp);
        string? plainExe = exe ?? (hwnd != IntPtr.Zero ? Paste.ExeOf(hwnd) : null);
        // An exe name wins. A window with no exe falls back to the previous window's name. No
        // window at all gives null.
        return plainExe is not null ? Paste.NameOfApp(plainExe)
            : hwnd != IntPtr.Zero ? PreviousName : null;
    }
}
