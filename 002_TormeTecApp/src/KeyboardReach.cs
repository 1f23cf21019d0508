using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using Style = System.Windows.Style;

namespace TormeTec.App;

/// <summary>
/// How the keyboard reaches things that would otherwise only take the mouse: a focus ring
/// drawn in the app's accent colour, tab stops for click targets, and focus that returns to
/// where it was after a popup, a window or a rebuilt panel.
/// </summary>
internal static class KeyboardReach
{
    private static readonly Color Accent = Color.FromRgb(0x0A, 0x84, 0xFF);

    private static readonly Dictionary<double, Style> rings = new();

    /// <summary>
    /// A ring whose corner radius is half the height of the control it rings, so the ring is
    /// a capsule whatever the control's size.
    /// </summary>
    public static Style CapsuleRing()
    {
        if (capsuleRing is { } s) return s;

        FrameworkElementFactory border = new(typeof(Border));

        border.SetValue(FrameworkElement.MarginProperty, new Thickness(-4));
        border.SetBinding(Border.CornerRadiusProperty, new Binding("ActualHeight")
        {
            RelativeSource = RelativeSource.Self,
            Converter = HalfHeight.Instance,
        });

        SolidColorBrush brush = new(Accent);
        brush.Freeze();

        border.SetValue(Border.BorderBrushProperty, brush);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        border.SetValue(UIElement.OpacityProperty, 0.7);
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        border.SetValue(UIElement.IsHitTestVisibleProperty, false);

        Style style = new();
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate { VisualTree = border }));
        style.Seal();
        return capsuleRing = style;
    }

    private static Style? capsuleRing;

    /// <summary>Half the height it is given, and 0 for a height that is not positive.</summary>
    public sealed class HalfHeight : IValueConverter
    {
        public static readonly HalfHeight Instance = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => new CornerRadius(value is double h && h > 0 ? h / 2 : 0);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// The ring for a given corner radius, built once per radius and shared.
    /// </summary>
    public static Style Ring(double radius = 14)
    {
        if (rings.TryGetValue(radius, out Style? existing)) return existing;

        FrameworkElementFactory border = new(typeof(Border));

        border.SetValue(FrameworkElement.MarginProperty, new Thickness(-4));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius + 4));

        SolidColorBrush brush = new(Accent);
        brush.Freeze();

        border.SetValue(Border.BorderBrushProperty, brush);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(2));

        // Near enough to full that it reads as a ring that is there, below full so a
        // thin blue circle on a light screen does not draw more attention than the
        // button itself unless the keyboard is what brought it there.
        border.SetValue(UIElement.OpacityProperty, 0.7);

        // Without this a 2px band at screen scale 1 straddles a pixel boundary and is
        // filled at half coverage in both, which is what reads as a faint box rather
        // than a blue ring once the rest of the chrome is as dark as it is.
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        border.SetValue(UIElement.IsHitTestVisibleProperty, false);

        Style style = new();

        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate { VisualTree = border }));
        style.Seal();

        return rings[radius] = style;
    }

    /// <summary>Gives an element the ring for <paramref name="radius"/> and nothing else.</summary>
    public static T Ringed<T>(T element, double radius = 14) where T : FrameworkElement
    {
        element.FocusVisualStyle = Ring(radius);
        return element;
    }

    /// <summary>
    /// Marks an element made reachable by <see cref="Press"/>.
    /// </summary>
    public static readonly DependencyProperty PressableProperty =
        DependencyProperty.RegisterAttached("Pressable", typeof(bool), typeof(KeyboardReach),
            new PropertyMetadata(false));

    private static readonly DependencyProperty ActivateProperty =
        DependencyProperty.RegisterAttached("Activate", typeof(Action), typeof(KeyboardReach));

    public static bool IsPressable(DependencyObject d) => (bool)d.GetValue(PressableProperty);

    /// <summary>Runs the action a <see cref="Press"/> control was given, the same one Enter
    /// and Space run on it.</summary>
    public static void ActivateFor(UIElement element) => (element.GetValue(ActivateProperty) as Action)?.Invoke();

    /// <summary>
    /// Makes a click target reachable without changing what it is: it gains a tab stop, a
    /// focus ring, an automation name where it has none, and Enter and Space run
    /// <paramref name="activate"/>.
    /// </summary>
    public static T Press<T>(T element, Action activate, string? name = null, double radius = 8) where T : FrameworkElement
    {
        element.Focusable = true;
        KeyboardNavigation.SetIsTabStop(element, true);
        element.FocusVisualStyle = Ring(radius);
        element.SetValue(PressableProperty, true);
        element.SetValue(ActivateProperty, activate);

        // Only where the element did not already name itself.
        if (name != null && string.IsNullOrEmpty(AutomationProperties.GetName(element)))
            AutomationProperties.SetName(element, name);

        element.KeyDown += (_, e) =>
        {
            if (e.OriginalSource != element || Keyboard.Modifiers != ModifierKeys.None) return;
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                e.Handled = true;
                activate();
            }
        };

        return element;
    }

    /// <summary>
    /// Whether the element carries a focus visual of its own, set locally or by a style.
    /// </summary>
    private static bool HasOwnRing(FrameworkElement e) =>
        e.FocusVisualStyle != null &&
        DependencyPropertyHelper.GetValueSource(e, FrameworkElement.FocusVisualStyleProperty).BaseValueSource is
            BaseValueSource.Local or BaseValueSource.Style or BaseValueSource.ImplicitStyleReference;

    /// <summary>
    /// A button that answers to the keyboard: a tab stop with a ring, which a mouse press
    /// does not focus.
    /// </summary>
    public static T Reach<T>(T button, double radius = 14) where T : ButtonBase
    {
        button.Focusable = true;

        KeyboardNavigation.SetIsTabStop(button, true);

        // A button that already draws its own ring keeps it.
        if (!HasOwnRing(button))
            button.FocusVisualStyle = Ring(radius);

        NoMouseFocus(button);

        return button;
    }

    private static bool classHooked;

    /// <summary>
    /// Keeps a mouse press from focusing any button that lives in the canvas window or in a
    /// popup. Registered once for the whole app.
    /// </summary>
    public static void NoMouseFocusInCanvasAndPopups()
    {
        if (classHooked) return;
        classHooked = true;

        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.PreviewGotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((sender, e) =>
            {
                if (!ByMouse() || sender != e.NewFocus || sender is not ButtonBase b) return;

                Visual? root = PresentationSource.FromVisual(b)?.RootVisual;
                if (root is CanvasWindow || root is not (Window or null))
                    e.Handled = true;
            }));
    }

    /// <summary>Keeps a mouse press from moving focus onto a button through this element.</summary>
    public static void NoMouseFocus(UIElement element)
    {
        element.PreviewGotKeyboardFocus += (_, e) =>
        {
            if (ByMouse() && e.NewFocus is ButtonBase)
                e.Handled = true;
        };
    }

    /// <summary>
    /// Whether the last input was the mouse and a mouse button is held down.
    /// </summary>
    public static bool ByMouse() =>
        InputManager.Current.MostRecentInputDevice is MouseDevice &&
        (Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed);

    /// <summary>Whether a button, or an element made pressable here, has keyboard focus.</summary>
    public static bool ButtonFocused() => Keyboard.FocusedElement is DependencyObject d &&
        (d is ButtonBase || IsPressable(d));

    /// <summary>Whether the user is typing into a field: a text box, a password box or an
    /// editable combo box.</summary>
    public static bool TextFocused() =>
        Keyboard.FocusedElement is TextBoxBase or PasswordBox ||
        Keyboard.FocusedElement is ComboBox { IsEditable: true };

    /// <summary>Whether a chord is a window shortcut rather than a text-editing chord a field
    /// should keep.</summary>
    public static bool WindowShortcut(Key key) => WindowShortcut(key, Keyboard.Modifiers);

    internal static bool WindowShortcut(Key key, ModifierKeys mods)
    {
        if ((mods & (ModifierKeys.Control | ModifierKeys.Alt)) == 0) return false;
        if (key is >= Key.LeftShift and <= Key.RightAlt) return false;

        return mods.HasFlag(ModifierKeys.Alt)
            || key is not (Key.Back or Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down
                // Ctrl with these edits or moves through text.
                or Key.Insert or Key.Delete or Key.A or Key.C or Key.V or Key.X or Key.Y or Key.Z);
    }

    /// <summary>
    /// Whether the key is Enter with no modifier held.
    /// </summary>
    public static bool IsReturn(KeyEventArgs e) =>
        e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None;

    /// <summary>Re-fills a panel whose content is about to be discarded, without leaving keyboard
    /// focus in a destroyed visual tree.</summary>
    ///
    /// <remarks>Focus returns to the same element in the new content where one matches, else to
    /// the element at the same position, else to <paramref name="landing"/> when nothing else
    /// in the window holds focus.</remarks>
    public static void Refill(FrameworkElement host, Action fill, Func<IInputElement?>? landing = null)
    {
        string? key = null;
        int index = -1;

        if (Keyboard.FocusedElement is FrameworkElement f && host.IsAncestorOf(f))
        {
            key = KeyOf(f);
            index = Focusables(host).IndexOf(f);
        }

        fill();

        if (key == null && index < 0 && landing == null) return;

        host.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (Keyboard.FocusedElement is FrameworkElement cur && cur.IsVisible && host.IsAncestorOf(cur))
                return;

            List<FrameworkElement> all = Focusables(host);

            FrameworkElement? f = key != null ? all.FirstOrDefault(c => KeyOf(c) == key) : null;

            if (f == null && index >= 0 && all.Count > 0)
                f = all[Math.Min(index, all.Count - 1)];

            if (f != null)
            {
                Keyboard.Focus(f);
                return;
            }

            if (landing == null || Window.GetWindow(host) is not { IsVisible: true } win) return;

            // Something else in the window already holds focus.
            if (Keyboard.FocusedElement is DependencyObject g && g != win && Window.GetWindow(g) == win)
                return;

            if (landing() is UIElement { IsEnabled: true, IsVisible: true } t)
                Keyboard.Focus(t);
        }));
    }

    /// <summary>The same element in another fill of the panel, or null where the panel does not carry it.</summary>
    private static string? KeyOf(FrameworkElement e)
    {
        string? name = AutomationProperties.GetName(e);
        if (!string.IsNullOrEmpty(name)) return $"{e.GetType().Name}:{name}";

        if (e.Tag is string tag && tag.Length > 0) return $"{e.GetType().Name}#{tag}";

        if (e is ContentControl { Content: string content }) return $"{e.GetType().Name}={content}";
        if (e is ContentControl { Content: TextBlock { Text: var text } }) return $"{e.GetType().Name}={text}";

        return null;
    }

    /// <summary>
    /// The focusable elements below <paramref name="root"/> whose ring would be clipped by the
    /// viewport they sit in, each with how far it is cut.
    /// </summary>
    internal static List<string> CutRings(FrameworkElement root)
    {
        static bool Within(Rect outer, Rect inner) =>
            inner.Left >= outer.Left - 0.5 && inner.Top >= outer.Top - 0.5 &&
            inner.Right <= outer.Right + 0.5 && inner.Bottom <= outer.Bottom + 0.5;

        List<string> cut = new();

        foreach (FrameworkElement control in Focusables(root))
        {
            double reach = RingReach(control);
            if (reach <= 0) continue;

            Rect bounds;
            try
            {
                bounds = control.TransformToAncestor(root).TransformBounds(new Rect(control.RenderSize));
            }
            catch (InvalidOperationException)
            {
                continue;
            }

            Rect ring = bounds;
            ring.Inflate(reach, reach);

            // The nearest scrolling or adorner viewport clips the ring; without one, the root does.
            Rect clip = new(root.RenderSize);

            for (DependencyObject? parent = VisualTreeHelper.GetParent(control);
                 parent != null && parent != root;
                 parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is (ScrollContentPresenter or AdornerDecorator) and FrameworkElement viewport)
                {
                    try
                    {
                        clip = viewport.TransformToAncestor(root).TransformBounds(new Rect(viewport.RenderSize));
                    }
                    catch (InvalidOperationException)
                    {
                    }

                    break;
                }
            }

            if (!Within(clip, bounds) || Within(clip, ring)) continue;

            double by = Math.Max(Math.Max(clip.Left - ring.Left, ring.Right - clip.Right),
                Math.Max(clip.Top - ring.Top, ring.Bottom - clip.Bottom));

            string? name = AutomationProperties.GetName(control);
            string label = !string.IsNullOrEmpty(name) ? name
                : control is HeaderedContentControl { Header: string header } ? header
                : control.GetType().Name;

            cut.Add($"{label} by {by:0.#}");
        }

        return cut;
    }

    private static readonly Dictionary<Style, double> reaches = new();

    /// <summary>
    /// How far past its own layout slot the focus visual of <paramref name="f"/> reaches, read
    /// from the negative margin of what its template draws; 2 where that cannot be read, 0 for
    /// a control that draws nothing.
    /// </summary>
    private static double RingReach(FrameworkElement f)
    {
        Style? focus = f.FocusVisualStyle;
        if (focus == null) return 0;
        if (reaches.TryGetValue(focus, out double reach)) return reach;

        double r = focus.Setters.OfType<Setter>()
                          .FirstOrDefault(s => ReferenceEquals(s.Property, Control.TemplateProperty))
                         ?.Value is ControlTemplate template
                   && template.LoadContent() is FrameworkElement drawn
            ? Math.Max(Math.Max(-drawn.Margin.Left, -drawn.Margin.Right),
                  Math.Max(-drawn.Margin.Top, -drawn.Margin.Bottom))
            : 2;

        return reaches[focus] = r;
    }

    /// <summary>The elements <i>Tab</i> can reach below <paramref name="root"/>.</summary>
    internal static List<FrameworkElement> Focusables(DependencyObject root)
    {
        List<FrameworkElement> found = new();

        void Walk(DependencyObject d)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                DependencyObject c = VisualTreeHelper.GetChild(d, i);

                if (c is FrameworkElement e && e.Focusable && e.IsVisible && e.IsEnabled &&
                    KeyboardNavigation.GetIsTabStop(e))
                    found.Add(e);

                Walk(c);
            }
        }

        Walk(root);

        return found;
    }

    /// <summary>
    /// When the window closes, its owner is activated and focus goes back to the element that
    /// had it when the window was opened.
    /// </summary>
    public static void ReturnsFocus(Window window)
    {
        IInputElement? opener = Keyboard.FocusedElement;

        window.Closed += (_, _) =>
        {
            window.Owner?.Activate();

            if (opener is UIElement { IsVisible: true } u)
                u.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => Keyboard.Focus(u)));
        };
    }

    /// <summary>
    /// Makes a popup reachable by the keyboard: Tab and the arrows cycle inside it, opening it
    /// by keyboard focuses its first element (or <paramref name="first"/>), and closing it
    /// returns focus to the element that opened it.
    /// </summary>
    public static void PopupKeys(Popup popup, FrameworkElement root, Func<IInputElement?>? first = null)
    {
        KeyboardNavigation.SetTabNavigation(root, KeyboardNavigationMode.Cycle);

        KeyboardNavigation.SetDirectionalNavigation(root, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(root, KeyboardNavigationMode.Cycle);

        IInputElement? opener = null;

        popup.Opened += (_, _) =>
        {
            // Focus already inside the popup is not an opener.
            opener = Keyboard.FocusedElement is DependencyObject d && root.IsAncestorOf(d) ? opener : Keyboard.FocusedElement;

            bool byKeyboard = InputManager.Current.MostRecentInputDevice is KeyboardDevice;

            root.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (!popup.IsOpen) return;

                if (first?.Invoke() is { } focus)
                    Keyboard.Focus(focus);
                else if (byKeyboard)
                    Keyboard.Focus(Focusables(root).FirstOrDefault() ?? root);
            }));
        };

        // Focus goes back to the opener only while nothing outside the popup has taken it.
        popup.Closed += (_, _) =>
        {
            IInputElement? back = opener;
            opener = null;

            if (back is UIElement { IsVisible: true } u &&
                (Keyboard.FocusedElement is null ||
                 Keyboard.FocusedElement is DependencyObject d && root.IsAncestorOf(d)))
                u.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => Keyboard.Focus(u)));
        };
    }

    /// <summary>
    /// Focuses <paramref name="target"/> once it is loaded.
    /// </summary>
    public static void FocusOnOpen(FrameworkElement target)
    {
        if (target.IsLoaded) Land();
        else
        {
            RoutedEventHandler? once = null;
            once = (_, _) =>
            {
                target.Loaded -= once;
                Land();
            };
            target.Loaded += once;
        }

        void Land() => target.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            new Action(() => Keyboard.Focus(target)));
    }
}
