using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WPF = System.Windows;
#pragma warning disable CA1416
namespace TormeTec.App.Pdf;

/// <summary>
/// A document's import panel. <see cref="Show"/> opens it over the
/// project window, or centred when there is none; <see cref="Close"/>
/// closes it and hands the picked pages to the caller. Enter or
/// Import with pages picked closes with those pages; Cancel or Esc
/// closes with null.
/// </summary>
internal static class PdfImportOverlay {
    /// <summary>
    /// Called with picked pages (null on cancel), the place, and
    /// whether one canvas holds them all.
    /// </summary>
    private static Action<List<int>, string, bool>? done;

    /// <summary>
    /// The panel showing now, or null when none.
    /// </summary>
    public static PdfImportWindow? Showing { get; private set; }
    public static bool IsOpen => Showing != null;

    /// <summary>
    /// Opens the panel: builds the view with the import places and
    /// covers <paramref name="over"/>, or centres it when there is
    /// none. A second open closes the first. When the reading overlay
    /// is still up the panel replaces it at once, without a fade.
    /// </summary>
    public static void Show(IImportPages pages, string dropped, Window over,
                            Action<List<int>, string, bool> finished) {
        // A panel already open is cancelled first, so its caller's callback runs with null before
        // this caller's callback is stored.
        if (IsOpen) Close(null);
        // the reading overlay still showing means the panel takes its
        // place directly, with no fade in
        var warm = Reading != null;
        using var _ = Perf.Begin("pdf overlay open");
        var places = PdfImport.Places();
        var window = new PdfImportWindow(over, new PdfImportView(pages, places, dropped));
        // This must come after the Close above. Stored earlier, that Close would hand the cancel
        // to the new caller instead of the old one.
        done     = finished;
        // A late Closed from an old window must not null the next.
        window.Closed += (_, _) => { if (Showing == window) Showing = null; };
        Showing = window;
        AppLog.Write("pdf import: the overlay shown, "
            + ImportKinds.Count(pages.Kind, pages.Count));
        // under autopilot the panel is never shown, and the reading
        // overlay goes too
        if (Updates.IsAutopilot) { CloseReading(); return; }
        // Use `over` only when it is a window that can still own another.
        var host = OwnerWindow.Usable(over);
        if (host != null) {
            window.Owner = host;
            window.Follow();
        } else {
            // centred on the work area, with a margin
            var area = SystemParameters.WorkArea;
            // The panel is capped at 1280 by 840 and keeps 20 on each side. A 1920 by 1040 area
            // gives 1280 by 840 at (320, 100), and a 1024 by 728 area gives 984 by 688 at (20,
            // 20).
            window.Width  = Math.Min(1280, area.Width  - 40);
            window.Height = Math.Min(840,  area.Height - 40);
            window.Left   = area.Left + (area.Width  - window.Width)  / 2;
            window.Top    = area.Top  + (area.Height - window.Height) / 2;
            window.View.Fit(window.Width, window.Height, 0);
        }
        // fully visible at once when replacing the reading overlay,
        // else transparent until the fade below
        window.Opacity = warm ? 1 : 0;
        window.Show();
        window.Activate();
        // keys start at the grid, which holds Enter and Esc
        window.View.Grid.Focus();
        // The reading overlay closes only after the panel is shown and focused, so one of the two
        // always covers the window.
        CloseReading();
        if (warm) return;
        window.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1,
                TimeSpan.FromSeconds(SystemParameters.ClientAreaAnimation ? 0.16 : 0.01))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        // This checks `over`, not `host`. A window given but not usable is centred without the
        // rise.
        if (over == null && SystemParameters.ClientAreaAnimation)
            window.View.Rise();
    }

    #region Reading

    /// <summary>
    /// The borderless window drawn over the open project window
    /// while a document is read into pages; null away from that read.
    /// </summary>
    public static ReadingWindow? Reading { get; private set; }
    public static bool IsReading => Reading != null;

    /// <summary>
    /// Covers the window with the reading content, its Cancel
    /// answered by <paramref name="cancel"/>. Called as the read
    /// starts, so it appears at once and never waits on the load.
    /// </summary>
    public static void ShowReading(string name, ImportKind kind, Window? over,
                                   Action cancel) {
        CloseReading();
        var window = new ReadingWindow(over, new ReadingView(name, kind));
        // The caller's cancel runs before the overlay goes, and CloseReading tolerates the overlay
        // having already been closed by then.
        window.View.Cancelled = () => { cancel(); CloseReading(); };
        Reading = window;
        AppLog.Write("document import: reading " + name);
        if (Updates.IsAutopilot) return;
        // the open window when one exists, centred where there is none
        var host = OwnerWindow.Usable(over);
        if (host != null) {
            window.Owner = host;
            window.Follow();
        } else {
            var area = SystemParameters.WorkArea;
            window.Width  = Math.Min(1280, area.Width  - 40);
            window.Height = Math.Min(840,  area.Height - 40);
            window.Left   = area.Left + (area.Width  - window.Width)  / 2;
            window.Top    = area.Top  + (area.Height - window.Height) / 2;
            window.View.FillWindow(window.Width, window.Height, 22);
        }
        // transparent until the fade in
        window.Opacity = 0;
        window.Show();
        window.Activate();
        window.View.CancelButton.Focus();
        window.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromSeconds(
                SystemParameters.ClientAreaAnimation ? 0.12 : 0.01)));
    }

    /// <summary>
    /// Closes the reading overlay if one is open.
    /// </summary>
    public static void CloseReading() {
        var window = Reading;
        // Reading is cleared before Close, so anything the close sets off that calls CloseReading
        // again finds nothing to close.
        Reading = null;
        window?.Close();
    }

    #endregion

    /// <summary>
    /// A click on the shade outside the panel: closes this panel
    /// and picks nothing.
    /// </summary>
    public static void ShadeClicked() {
        if (Showing == null) return;
        AppLog.Write("popups: closed by a click outside (PdfImportOverlay)");
        Close(null);
    }

    /// <summary>
    /// The panel's own Import: beeps when nothing is picked. Otherwise
    /// closes with the sorted picks, unless the view asks for a layout;
    /// then it first asks whether the pages share one canvas or each
    /// get their own.
    /// </summary>
    public static void ImportOrAsk() {
        var window = Showing;
        if (window == null) return;
        var view = window.View;
        if (view.Picks.Picked.Count == 0) { System.Media.SystemSounds.Beep.Play(); return; }
        // Without a layout question the picks go out sorted, whatever order they were clicked in.
        if (!view.AsksLayout) { Close(view.Picks.Sorted); return; }
        ImportLayoutChoice.Ask(window, view.Pages.Kind,
                               view.Picks.Picked.Count, view.OneCanvas, answer => {
            // The layout callback must not act on a panel no longer showing.
            if (Showing != window) return;
            // An answer that is not a pair means the choice was dismissed; nothing changes and the
            // panel stays open.
            if (answer is not (var oneCanvas, var remember)) {
                // no answer: the panel takes the keys back
                if (window.IsVisible) { window.Activate(); view.Grid.Focus(); }
                return;
            }
            Prefs.ImportLayoutRemembered = ImportLayoutRules.AfterAnswer(
                Prefs.ImportLayoutRemembered, oneCanvas, remember);
            view.SetLayout(oneCanvas);
            AppLog.Write("import: " + (oneCanvas ? "one canvas" : "a canvas each")
                + (remember ? ", remembered" : ""));
            Close(view.Picks.Sorted);
        });
    }

    /// <summary>
    /// Closes the panel and hands the result to the caller.
    /// <paramref name="picked"/> is null on cancel.
    /// </summary>
    public static void Close(List<int>? picked = null) {
        // The layout choice is closed on every path, including cancel, Esc and a shade click.
        ImportLayoutChoice.Close();
        var window = Showing;
        // Showing is cleared before the window closes, so a nested Close returns at the null check
        // below and the Closed handler in Show has nothing left to clear.
        Showing = null;
        if (window == null) return;
        var place = window.View.Place;
        var oneCanvas = window.View.OneCanvas;
        // done is taken and cleared before it is invoked. A callback that opens a new panel then
        // stores its own callback, and that one is not wiped here.
        var done = PdfImportOverlay.done;
        PdfImportOverlay.done = null;
        AppLog.Write(picked == null
            ? "pdf import: cancelled"
            : "pdf import: " + ImportKinds.Count(window.View.Pages.Kind, picked.Count)
              + " picked");
        window.Close();
        // This runs last, after the state is cleared and the window is closed, so the callback may
        // call Show again.
        done?.Invoke(picked, place, oneCanvas);
    }
}

/// <summary>
/// A borderless overlay window, transparent but for its content, whose
/// client area is kept aligned with another window's by following its
/// move, size and state events. The owner's client area is taken from
/// its rendered content, or estimated from the system frame metrics.
/// </summary>
internal abstract class OverWindow : Window {
    private Window? over;

    protected OverWindow(Window? over, string title, FrameworkElement content) {
        this.over = over;
        Title = "TormeTec™ " + title;
        WindowStyle = WindowStyle.None;
        // WPF allows transparency only with WindowStyle.None, which is why that is set on the line
        // above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Content = content;
        if (over != null) {
            over.LocationChanged += Moved;
            over.SizeChanged     += Moved;
            over.StateChanged    += Moved;
            over.Closed          += OverClosed;
            // Each followed window's events hold this overlay. They are dropped on close, so Moved
            // never runs for a closed overlay and the followed window does not keep it alive.
            Closed += (_, _) => {
                over.LocationChanged -= Moved;
                over.SizeChanged     -= Moved;
                over.StateChanged    -= Moved;
                over.Closed          -= OverClosed;
            };
        }
    }

    /// <summary>
    /// Starts following <paramref name="w"/> and aligns with it at once.
    /// </summary>
    internal void Attach(Window w) {
        // Unlike the constructor, this does not hook Closed, so closing `w` never raises Gone.
        over = w;
        w.LocationChanged += Moved;
        w.SizeChanged     += Moved;
        w.StateChanged    += Moved;
        // Same pairing as the constructor.
        Closed += (_, _) => {
            w.LocationChanged -= Moved;
            w.SizeChanged     -= Moved;
            w.StateChanged    -= Moved;
        };
        Follow();
    }

    private void Moved(object? sender, EventArgs e) => Follow();

    private void OverClosed(object? sender, EventArgs e) => Gone();

    /// <summary>
    /// The followed window closed.
    /// </summary>
    protected abstract void Gone();

    /// <summary>
    /// Aligns the overlay's client area with the owner's.
    /// </summary>
    public void Follow() {
        if (over == null) return;
        var area = ClientArea(over);
        Left   = area.Left;
        Top    = area.Top;
        Width  = area.Width;
        Height = area.Height;
        // the corner depends on whether the owner is maximized
        Fill(area.Width, area.Height, PdfImportRules.OverlayCorner(
            over.WindowState == WindowState.Maximized));
    }

    /// <summary>
    /// The owner's screen area: measured from the WPF-rendered content
    /// when there is one, else estimated from the frame metrics.
    /// </summary>
    public static Rect ClientArea(Window w) {
        // PointToScreen gives device pixels and TransformFromDevice turns them into the units Left
        // and Top use. At 150% scaling, a screen point of (300, 150) becomes (200, 100). Without a
        // presentation source, for example before the window is shown, the estimate below is used.
        if (w.Content is FrameworkElement element
            && PresentationSource.FromVisual(element) is { CompositionTarget: { } target }) {
            var topLeft = target.TransformFromDevice.Transform(
                element.PointToScreen(new Point(0, 0)));
            return new Rect(topLeft.X, topLeft.Y,
                            element.ActualWidth, element.ActualHeight);
        }
        var caption = SystemParameters.WindowCaptionHeight
                       + SystemParameters.ResizeFrameHorizontalBorderHeight
                       + SystemParameters.FixedFrameHorizontalBorderHeight;
        var side = SystemParameters.ResizeFrameVerticalBorderWidth
                    + SystemParameters.FixedFrameVerticalBorderWidth;
        // The result is clamped at 0, so a window not yet laid out, whose ActualWidth is 0, gives
        // an empty area instead of a negative one.
        return new Rect(w.Left + side, w.Top + caption,
                        Math.Max(0, w.ActualWidth - 2 * side),
                        Math.Max(0, w.ActualHeight - caption - side));
    }

    protected abstract void Fill(double width, double height, double corner);
}

/// <summary>
/// The window holding the import panel's view.
/// </summary>
internal sealed class PdfImportWindow : OverWindow {
    public PdfImportView View { get; }

    public PdfImportWindow(Window? over, PdfImportView view)
        : base(over, ImportKinds.Title(view.Pages.Kind), view) {
        View = view;
        View.Imported  = PdfImportOverlay.ImportOrAsk;
        View.Cancelled = () => PdfImportOverlay.Close(null);
        // the window hears every key before its controls do
        PreviewKeyDown += (_, e) => { if (Press(e.Key, Keyboard.Modifiers)) e.Handled = true; };
    }

    protected override void Gone() => PdfImportOverlay.Close(null);

    protected override void Fill(double width, double height, double corner)
        => View.FillWindow(width, height, corner);

    /// <summary>
    /// Esc cancels. A text box of this window keeps its own Enter and A.
    /// Ctrl+A picks all pages, Ctrl+Shift+A picks none. Enter imports,
    /// or beeps when nothing is picked, unless a button or combo box of
    /// this window holds the keyboard. Returns whether the key was used.
    /// </summary>
    internal bool Press(Key key, ModifierKeys mods = ModifierKeys.None) {
        // Esc is tested before the text box check, so it cancels even while typing.
        if (key == Key.Escape && mods == ModifierKeys.None) {
            View.Cancelled?.Invoke();
            return true;
        }
        // Enter and A are left to a text box with any modifiers, so Ctrl+A selects the text there
        // instead of every page.
        if (Keyboard.FocusedElement is System.Windows.Controls.TextBox box && Window.GetWindow(box) == this
            && key is Key.Enter or Key.A) return false;
        if (key == Key.A && mods == ModifierKeys.Control) { View.Picks.All(); return true; }
        if (key == Key.A && mods == (ModifierKeys.Control | ModifierKeys.Shift)) {
            View.Picks.None();
            return true;
        }
        // a button or combo box of this window handles its own Enter
        var onControl = Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase
                or System.Windows.Controls.ComboBox or System.Windows.Controls.ComboBoxItem
            && Keyboard.FocusedElement is DependencyObject own
            && Window.GetWindow(own) == this;
        // Ctrl+Enter and other modified Enters are not taken here.
        if (key == Key.Enter && mods == ModifierKeys.None && !onControl) {
            if (View.Picks.Picked.Count == 0) {
                System.Media.SystemSounds.Beep.Play();
                return true;
            }
            View.Imported?.Invoke();
            return true;
        }
        return false;
    }
}
