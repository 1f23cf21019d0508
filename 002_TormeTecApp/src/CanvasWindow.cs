using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TormeTec.App.Projects;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Talk;
using TormeTec.Core;
using SkiaSharp;
using WpfCanvas = System.Windows.Controls.Canvas;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow : Window, ITalkView
{
    /// <summary>
    /// The recipients are saved as told before the post is sent, so a second call for the same key
    /// during the await finds them already listed and does not tell them again. On failure only
    /// this call's names are taken back out.
    /// </summary>
    private static async Task Tell(SharedProjects store, string pid, string entry, string key, string text,
        int attempt = 0)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var told = Told();
        var fresh = SharedWords.ToTell(text, store.PeopleIn(pid), store.ProjectById(pid)?.You?.Acct,
            told.GetValueOrDefault(key) ?? new List<string>());
        // When everyone named has already been told, nothing is posted and nothing is saved.
        if (fresh.Count == 0) return;
        told[key] = (told.GetValueOrDefault(key) ?? new List<string>()).Concat(fresh).ToList();
        SaveTold(told);
        AppLog.Write($"mentions: telling {fresh.Count} in {pid}");
        try { await store.AddComment(entry, text, fresh); }
        catch (Exception ex) when (ex is ProjectsFailure or System.Net.Http.HttpRequestException
            or TaskCanceledException)
        {
            AppLog.Write("mentions: not told: " + ex.GetType().Name);
            // Prefs are re-read because other calls may have saved their own names while the post
            // was awaited, and writing back the stale copy would drop them.
            told = Told();
            told[key] = (told.GetValueOrDefault(key) ?? new List<string>())
                .Where(a => !fresh.Contains(a)).ToList();
            SaveTold(told);
            if (TellRetry.Again(ex, store.Pause.Paused, attempt))
            {
                await Task.Delay(TellRetry.After);
                // If the shared store was replaced during the delay, the retry is dropped so the
                // old store never posts.
                if (!ReferenceEquals(Sharing.Store, store)) return;
                await Tell(store, pid, entry, key, text, attempt + 1);
            }
        }
    }

    private static Dictionary<string, List<string>> Told()
    {
        var told = new Dictionary<string, List<string>>();
        if (Prefs.Raw(ToldKey) is JsonObject o)
            foreach (var (k, v) in o)
                told[k] = (v as JsonArray ?? new()).Select(x => (string)x!).OfType<string>().ToList();
        return told;
    }

    private static void SaveTold(Dictionary<string, List<string>> told)
    {
        var o = new JsonObject();
        // Keys are written in ordinal order, so the same contents always save as the same object
        // whatever the dictionary's order.
        foreach (var (k, v) in told.OrderBy(p => p.Key, StringComparer.Ordinal))
            o[k] = new JsonArray(v.Select(a => (JsonNode)a).ToArray());
        Prefs.SetRaw(ToldKey, o);
    }

    /// <summary>The addresses the little list offers for the word being typed; empty once closed or chosen.</summary>
    internal IReadOnlyList<SharedWork.Person> MentionListForTest => mentionShowing ? mentionMatches : [];
    internal int MentionChosenForTest => mentionChosen;
    internal bool MentionKeyForTest(Key key) => MentionKey(key);
    internal string EditorTextForTest => editor.Text;
    internal void UpdateMentionsForTest() => UpdateMentions();
    internal string ViewToolTipForTest => ((FrameworkElement)view).ToolTip?.GetType().Name + ":"
        + ((((FrameworkElement)view).ToolTip as ToolTip)?.Tag ?? "");
    internal string? MentionTipForTest(Pt p) { MentionHover(p); return (((FrameworkElement)view).ToolTip as ToolTip)?.Content as string; }
    /// <summary>Give one posted line's address book to its conversation, as if its previews had shown.</summary>
    internal void TellMentionedForTest(Guid comment, string text) => TellMentioned(comment, text);

    /// <summary>The highlight the bar shows when it is on screen (the last one opened).</summary>
    internal int BarPickForTest => barPick;
    internal Border MenuBarForTest => menuBar;
    internal ContextMenu? OpenMenuForTest => openMenu;

    private void SetUpMenuBar()
    {
        if (IsWelcome) return;
        menuBar.Child = menuHeads;
        menuBar.Padding = new Thickness(6, 2, 6, 2);
        menuBar.BorderThickness = new Thickness(0, 0, 0, 1);
        AutomationProperties.SetName(menuBar, "Menu bar");
        var n = 0;
        foreach (var (name, key, items) in AppMenus.Menus)
        {
            // The index is copied per head, so each handler keeps its own position rather than the
            // loop's final count.
            var at = n++;
            var head = new Border
            {
                Padding = new Thickness(CardInset, 3, CardInset, 4), CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent, Cursor = Cursors.Arrow,
                Child = new TextBlock
                {
                    Text = name, FontFamily = Theme.Ui, FontSize = 13,
                    FontWeight = at == 0 ? FontWeights.SemiBold : FontWeights.Normal,
                },
                ToolTip = "Alt+" + key,
            };
            AutomationProperties.SetName(head, name);
            head.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                // Clicking the head that is already open closes it.
                if (openIndex == at) CloseMenu();
                else OpenMenu(at);
            };
            head.MouseEnter += (_, _) =>
            {
                // While a dropdown is open, hovering another head slides the dropdown there.
                if (openMenu != null && openIndex != at) OpenMenu(at);
                PaintHeads();
            };
            head.MouseLeave += (_, _) => PaintHeads();
            menuHeads.Children.Add(head);
        }
        if (Content is DockPanel dock)
        {
            DockPanel.SetDock(menuBar, Dock.Top);
            dock.Children.Insert(0, menuBar);
        }
        // A single Alt opens the bar, a held Alt is a shortcut, and a new mouse press lets go.
        AddHandler(PreviewKeyDownEvent, (KeyEventHandler)MenuKeyDown, handledEventsToo: true);
        AddHandler(PreviewMouseDownEvent, (MouseButtonEventHandler)((_, _) =>
        {
            altAlone = false;                               // a click elsewhere abandons the tap
            // A press on the bar itself leaves it up, so a head click is not undone before it
            // opens.
            if (openMenu == null && menuBar.IsVisible && !menuBar.IsMouseOver) ShowMenuBar(false);
        }), handledEventsToo: true);
        Deactivated += (_, _) => { if (openMenu == null) ShowMenuBar(false); };
        // The hook needs the window handle, which exists only from SourceInitialized.
        SourceInitialized += (_, _) =>
            System.Windows.Interop.HwndSource.FromHwnd(Handle)?.AddHook(MenuHook);
    }

    private void PaintHeads()
    {
        var p = theme;
        menuBar.Background = Theme.B(p.Panel);
        menuBar.BorderBrush = Theme.B(p.Hairline);
        for (var i = 0; i < menuHeads.Children.Count; i++)
        {
            if (menuHeads.Children[i] is not Border head || head.Child is not TextBlock tb) continue;
            // The open head always wins; hover and the keyboard pick light a head only while no
            // dropdown is open.
            var on = i == openIndex || (openMenu == null && (head.IsMouseOver || i == barPick));
            head.Background = on ? Theme.B(i == openIndex ? p.Accent : p.RowHot) : Brushes.Transparent;
            tb.Foreground = i == openIndex ? Brushes.White : Theme.B(p.Label);
        }
    }

    /// <summary>Show or hide the menu bar; hiding shuts any dropdown first.</summary>
    internal void ShowMenuBar(bool show)
    {
        if (!show) CloseMenu();
        if (show && menuBar.Visibility != Visibility.Visible) barPick = 0;  // a new showing, not a glide
        menuBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show) PaintHeads();
    }

    /// <summary>The menu dropped right below its head.</summary>
    internal void OpenMenu(int index)
    {
        var menus = AppMenus.Menus;
        // The unsigned compare rejects negative and too-large indexes in one test.
        if ((uint)index >= (uint)menus.Count) return;
        ShowMenuBar(true);
        CloseMenu();
        // The bar may have just become visible, so layout runs first to give the head a position
        // to place under.
        menuBar.UpdateLayout();
        var menu = AppMenus.Menu(menus[index].Item3(this));
        menu.PlacementTarget = menuHeads.Children[index];
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.VerticalOffset = 2;
        // Left and Right slide the bar from menu to menu even with a dropdown open,
        // but Right leaves a row that opens a submenu to that submenu.
        menu.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Left or Key.Right)) return;
            // While a submenu is open, Left and Right belong to it.
            if (menu.Items.OfType<MenuItem>().Any(m => m.IsSubmenuOpen)) return;
            if (e.Key == Key.Right && Keyboard.FocusedElement is MenuItem row
                && row.HasItems && row.IsEnabled) return;
            e.Handled = true;
            // Wraps both ways: with 5 menus, Left from 0 gives (0 - 1 + 5) % 5 = 4.
            var next = (index + (e.Key == Key.Right ? 1 : -1) + menus.Count) % menus.Count;
            // Deferred so the current menu finishes with this key before it is closed and
            // replaced.
            Dispatcher.BeginInvoke(() => { OpenMenu(next); FirstRow(); });
        };
        menu.Closed += (_, _) =>
        {
            // CloseMenu clears openMenu before shutting a menu, so a replaced menu's Closed is
            // ignored and cannot hide the bar.
            if (!ReferenceEquals(openMenu, menu)) return;
            openMenu = null;
            openIndex = -1;
            // Checked later, so a slide to the next menu keeps the bar up.
            Dispatcher.BeginInvoke(() => { if (openMenu == null) ShowMenuBar(false); });
        };
        openMenu = menu;
        openIndex = index;
        barPick = index;
        menu.IsOpen = true;
        PaintHeads();
        AppLog.Write("menu bar: " + menus[index].Item1);
    }

    /// <summary>Focus the first row a dropdown offers.</summary>
    private void FirstRow()
    {
        var first = openMenu?.Items.OfType<MenuItem>().FirstOrDefault(m => m.IsEnabled);
        first?.Focus();
    }

    private void CloseMenu()
    {
        var menu = openMenu;
        if (menu == null) return;
        openMenu = null;
        openIndex = -1;
        menu.IsOpen = false;
        PaintHeads();
    }

    /// <summary>Open the window's menu from its title-bar icon (standard caption menus).</summary>
    internal ContextMenu OpenIconMenu()
    {
        CloseMenu();
        var menu = AppMenus.Menu(AppMenus.IconMenu(this));
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
        // PointToScreen gives device pixels but the offsets are in device-independent units. At
        // 150% M11 is 1/1.5, so a screen X of 300 becomes 200.
        var scale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
        var at = PointToScreen(new Point(0, 0));
        menu.HorizontalOffset = at.X * scale;
        menu.VerticalOffset = at.Y * scale;
        menu.IsOpen = true;
        // Focus waits until Input priority, so the popup has opened and its rows exist.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (menu.IsOpen && menu.Items.OfType<MenuItem>().FirstOrDefault(m => m.IsEnabled) is { } first)
                first.Focus();
        });
        AppLog.Write("menu: title-bar icon");
        return menu;
    }

    /// <summary>Alt down (tapped as its own chord), press, lift. A press means the Alt was a shortcut;
    /// a lift with no press was a tap. Ctrl+Q quits outside the editor. With the bar shown and no
    /// dropdown open, Escape hides it, Left and Right move its highlight, Enter and Down open it.</summary>
    private void MenuKeyDown(object sender, KeyEventArgs e)
    {
        var k = e.Key == Key.System ? e.SystemKey : e.Key;
        // A fresh Alt starts a tap, a repeating Alt keeps it, and any other key ends it.
        if (k is Key.LeftAlt or Key.RightAlt && !e.IsRepeat) altAlone = true;
        else altAlone = k is Key.LeftAlt or Key.RightAlt && altAlone;
        // F10 arrives as the same system menu key with no letter, so it is remembered to let it
        // toggle the bar too.
        f10 = k == Key.F10;
        // Only a bare Ctrl+Q, and never while typing in the editor.
        if (k == Key.Q && Keyboard.Modifiers == ModifierKeys.Control && !editor.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            App.QuitAsked();
            return;
        }
        if (!menuBar.IsVisible || openMenu != null) return;
        if (k == Key.Escape)
        {
            ShowMenuBar(false);
            e.Handled = true;
        }
        else if (k is Key.Left or Key.Right)
        {
            var count = AppMenus.Menus.Count;
            barPick = (barPick + (k == Key.Right ? 1 : -1) + count) % count;
            PaintHeads();
            e.Handled = true;
        }
        else if (k is Key.Enter or Key.Down)
        {
            OpenMenu(barPick);                               // Enter opens the highlighted head, Down too
            FirstRow();
            e.Handled = true;
        }
    }

    /// <summary>Whether the shown bar, with no dropdown open, takes this key itself.</summary>
    private bool MenuBarHasKey(KeyEventArgs e)
    {
        if (!menuBar.IsVisible || openMenu != null) return false;
        var k = e.Key == Key.System ? e.SystemKey : e.Key;
        return k is Key.Escape or Key.Enter or Key.Down or Key.Up or Key.Right or Key.Left
            && Keyboard.Modifiers == ModifierKeys.None;
    }

    /// <summary>The system menu key and the title-bar icon. Alt+Space is left to Windows; Alt on its
    /// own toggles the menu bar, Alt with a letter opens that menu, and the icon opens this window's menu.</summary>
    private nint MenuHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The low four bits of a system command are used by the system, so they are masked off
        // before comparing.
        if (msg == WM_SYSCOMMAND && (wParam.ToInt64() & 0xFFF0) == SC_KEYMENU)
        {
            var letter = char.ToUpperInvariant((char)lParam.ToInt64());
            // Not marked handled, so Windows shows its own system menu for Alt+Space.
            if (letter == ' ') return 0;
            handled = true;
            if (letter == 0)                                   // the key was Alt on its own: toggle tap
            {
                // An Alt released after a shortcut key does nothing; only a clean tap or F10
                // toggles.
                if (altAlone || f10) ShowMenuBar(menuBar.Visibility != Visibility.Visible);
                altAlone = f10 = false;
                return 0;
            }
            var index = AppMenus.Menus.FindIndex(m => m.Item2 == letter);
            // Opening is deferred out of the window procedure.
            if (index >= 0) Dispatcher.BeginInvoke(() => { OpenMenu(index); FirstRow(); });
            return 0;
        }
        if (msg == WM_NCLBUTTONDOWN && wParam.ToInt32() == 3 /*HTSYSMENU*/)
        {
            handled = true;                                    // the icon's default system menu, taken
            Dispatcher.BeginInvoke((Func<ContextMenu?>)(() => OpenIconMenu()));
        }
        if (msg == WM_NCLBUTTONDBLCLK && wParam.ToInt32() == 3 /*HTSYSMENU*/)
            handled = true;                                    // a double click on the icon closes nothing
        return 0;
    }

    public void ScaleStep(bool larger) => ScaleWindow(larger);
    internal void MenuKeyForTest(char letter, bool altTapped = true)
    {
        altAlone = altTapped;
        f10 = false;
        var handled = false;
        // The letter goes in as lParam; 0 stands for Alt pressed on its own.
        MenuHook(0, WM_SYSCOMMAND, new nint(SC_KEYMENU), letter, ref handled);
    }

    /// <summary>True while the app wants you to type but the window is still out of sight
    /// (a capture still in the air); cleared, it offers as soon as the screen is here.</summary>
    public bool OffersText { get; set; }

    /// <summary>Greyed text at the editor until you type; it shares the editor's own metrics.</summary>
    private void SetUpOffer()
    {
        offerHint.Child = new TextBlock { Text = "Enter text" };
        ((editor.Parent as WpfCanvas))?.Children.Add(offerHint);
        Loaded += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (!OffersText) return;
            // Cleared first, so the offer runs once.
            OffersText = false;
            OfferText();
        });
    }

    /// <summary>End the wait for the image: offer at once if the window is here, else once it opens.</summary>
    public void OfferWhenReady()
    {
        // If the window is not loaded yet, the Loaded handler in SetUpOffer picks up the flag.
        if (IsLoaded) Dispatcher.BeginInvoke(DispatcherPriority.Input, () => OfferText());
        else OffersText = true;
    }

    /// <summary>Offer the open text session and fit the view to what it is about.</summary>
    public void OfferText(Guid? shot = null)
    {
        if (IsWelcome) return;
        if (Controller.OfferText(shot) is { } box)
        {
            FitShowing(box);
        }
        Refresh();
    }

    /// <summary>Fit to what the fresh caption is about: it, every mark, every image, never past the UI scale.</summary>
    private void FitShowing(Rct box)
    {
        var all = Rct.UnionAll(Controller.Markup.Shots.Select(s => s.Rect)
            .Concat(Controller.AnnotationBounds()).Append(box));
        if (all.IsNull || view.ActualWidth <= 0) return;
        // An 80 margin is kept around the fit, but never less than 100 is left to fit into.
        var avail = new Size(Math.Max(view.ActualWidth - 80, 100), Math.Max(view.ActualHeight - 80, 100));
        // For example, 920×520 available for 1840×520 of content gives min(0.5, 1), which is 0.5
        // unless uiScale is smaller.
        zoom = Math.Min(uiScale, Math.Min(avail.Width / all.Width, avail.Height / all.Height));
        // pan is the view's top-left in content units, chosen so the union's centre lands at the
        // view's centre.
        pan = new Pt(all.MidX - view.ActualWidth / 2 / zoom, all.MidY - view.ActualHeight / 2 / zoom);
        fitted = false;
        UpdateVisible();
    }

    /// <summary>Paint (or hide) the greyed "Enter text" hint, padded to the editor's own box.</summary>
    private void PlaceOfferHint()
    {
        // The hint shows only while the session waits for the first keystroke on a shown, empty
        // editor for an item that still exists.
        if (!Controller.WaitingToType || !editor.IsVisible || editor.Text.Length > 0
            || Controller.Editing is not { } id || Controller.Find(id) is not { } item)
        {
            offerHint.Visibility = Visibility.Collapsed;
            return;
        }
        var m = Controller.Scale(item);
        var label = (TextBlock)offerHint.Child;
        label.FontFamily = editor.FontFamily;
        label.FontSize = editor.FontSize;
        label.FontWeight = editor.FontWeight;
        var c = TormeTec.App.Canvas.Style.Palette[item.Color];
        // Alpha 140 of 255 greys the item's own colour.
        label.Foreground = new SolidColorBrush(Color.FromArgb(140, c.Red, c.Green, c.Blue));
        var pad = 4 * m * zoom;
        var h = SystemColors.HighlightColor;
        offerHint.Background = new SolidColorBrush(Color.FromArgb(153, h.R, h.G, h.B));
        offerHint.CornerRadius = new CornerRadius(3 * m * zoom);
        offerHint.Padding = new Thickness(pad, 1, pad, 1);
        offerHint.Visibility = Visibility.Visible;
        offerHint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var l = WpfCanvas.GetLeft(editor);
        // Right-sided text lines up the hint's right edge with the editor's. Otherwise it moves
        // left by the padding so its text starts where typed text will.
        var x = item.Side == TextSide.Right ? l + editor.Width - offerHint.DesiredSize.Width + pad : l - pad;
        WpfCanvas.SetLeft(offerHint, x);
        // Moved up by 1 to match the 1 of top padding.
        WpfCanvas.SetTop(offerHint, WpfCanvas.GetTop(editor) - 1);
    }

    public bool OfferShownForTest => offerHint.Visibility == Visibility.Visible;
}
