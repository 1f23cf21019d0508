using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// The canvas's hover tips, replacing the system tooltips:
/// 0.45 seconds at rest before anything appears, coming up already at full opacity
/// (no fade to crawl through), and gone the moment the pointer leaves or anything is
/// pressed. A popup rather than the control's own ToolTip, so the motion and the
/// dismissal are ours to say.
/// </summary>
internal sealed class HoverTips
{
    public static readonly TimeSpan Rest = TimeSpan.FromSeconds(0.45);
    /// <summary>
    /// If a tip hid because the pointer left, another control entered within 0.7 seconds shows its
    /// tip with no rest.
    /// </summary>
    public static readonly TimeSpan Warm = TimeSpan.FromSeconds(0.7);

    // Which side a tip sits on: beside the control, or above it.
    public enum Side { Left, Above }

    private readonly Func<Theme> theme;

    // Each control's text source and side.
    private readonly Dictionary<FrameworkElement, Func<string>> tips = [];
    private readonly Dictionary<FrameworkElement, Side> sides = [];
    /// <summary>
    /// StaysOpen keeps the popup from closing itself, so Dismiss and Leave alone decide when it
    /// goes. It takes no hits or focus, so it never draws the pointer or keyboard away from the
    /// control.
    /// </summary>
    private readonly Popup popup = new()
    {
        AllowsTransparency = true,
        Placement = PlacementMode.Custom,
        StaysOpen = true,
        IsHitTestVisible = false,
        Focusable = false
    };
    private readonly DispatcherTimer wait = new() { Interval = Rest };
    private FrameworkElement? pending;
    private FrameworkElement? shownFor;
    /// <summary>
    /// MinValue means "cold": the next entry waits the full rest.
    /// </summary>
    private DateTime hiddenAt = DateTime.MinValue;

    public HoverTips(Func<Theme>? theme = null)
    {
        this.theme = theme ?? (() => Theme.Current);
        wait.Tick += (_, _) =>
        {
            wait.Stop();
            // Pending is null if the pointer left before the tick, and then nothing shows.
            if (pending is { } p) Show(p);
        };
        popup.CustomPopupPlacementCallback = Place;
    }

    public void Watch(Window window)
    {
        // A click, a key, a scroll or the window losing activation all dismiss a tip.
        window.PreviewMouseDown += (_, _) => Dismiss();
        window.PreviewKeyDown += (_, _) => Dismiss();
        window.PreviewMouseWheel += (_, _) => Dismiss();
        window.Deactivated += (_, _) => Dismiss();
    }

    public void Add(FrameworkElement control, Func<string> text, Side side = Side.Left)
    {
        tips[control] = text;
        sides[control] = side;
        control.ToolTip = null;   // the System one must not fight the popup
        // Help text is read once, here. A tip whose text changes later keeps its first text for
        // automation.
        AutomationProperties.SetHelpText(control, text());
        control.MouseEnter += (_, _) => Enter(control);
        control.MouseLeave += (_, _) => Leave(control);
    }

    public void Add(FrameworkElement control, string text, Side side = Side.Left) =>
        Add(control, () => text, side);

    public IReadOnlyCollection<FrameworkElement> Controls => tips.Keys;

    /// <summary>What a control's tip currently says (a Text tip reports the font name).</summary>
    public string? TipFor(FrameworkElement control) =>
        tips.TryGetValue(control, out var text) ? text() : null;

    /// <summary>What the open popup shows: the tip as the control supplies it, then its
    /// words and its keys apart. Null while closed.</summary>
    public (string Full, string Name, string Description)? Shown { get; private set; }

    private void Enter(FrameworkElement control)
    {
        pending = control;
        wait.Stop();
        // Shortly after the last tip went (a glance along a row) the next
        // arrives at once, with no rest at all; every other entry waits its beat.
        if (popup.IsOpen || DateTime.UtcNow - hiddenAt < Warm) Show(control);
        else wait.Start();   // Interval was set above; restarting a timer keeps it
    }

    private void Leave(FrameworkElement control)
    {
        // The pointer may already have entered the next control, so pending is cleared only if it
        // is the control being left.
        if (ReferenceEquals(pending, control)) pending = null;
        wait.Stop();
        if (ReferenceEquals(shownFor, control)) Hide(warm: true);
    }

    public void Dismiss()
    {
        wait.Stop();
        pending = null;
        Hide(warm: false);
    }

    private void Hide(bool warm)
    {
        // Only a tip that was actually open warms the next one. Leaving before a tip appeared does
        // not.
        if (popup.IsOpen && warm) hiddenAt = DateTime.UtcNow;
        // A click, key, scroll or deactivation clears the warmth, so the next tip waits the full
        // rest.
        if (!warm) hiddenAt = DateTime.MinValue;
        popup.IsOpen = false;
        shownFor = null;
        Shown = null;
    }

    public void Show(FrameworkElement control)
    {
        if (!tips.TryGetValue(control, out var text)) return;
        var returned = text();
        if (string.IsNullOrEmpty(returned)) return;
        // The tip text is words plus their keys: split once here, and the same words
        // reach both the bubble and Shown.
        var (words, key) = TipText.Split(returned);
        popup.Child = Bubble(words, key, theme());
        popup.PlacementTarget = control;
        shownFor = control;
        Shown = (returned, words, key);
        // Recompute the placement, and show only if the control is still on screen.
        popup.IsOpen = false;
        popup.IsOpen = control.IsVisible;
    }

    private CustomPopupPlacement[] Place(Size popupSize, Size targetSize, Point offset)
    {
        // A tip marked Above floats centred over the control; everything else sits to its left.
        if (shownFor is { } s && sides.TryGetValue(s, out var side) && side == Side.Above)
            return [new CustomPopupPlacement(
                new Point((targetSize.Width - popupSize.Width) / 2, -popupSize.Height - 8),
                PopupPrimaryAxis.Vertical)];
        // The popup sits 8 left of the control and is centred vertically. For example, a 30-high
        // popup by a 40-high control gets y = 5.
        return [new CustomPopupPlacement(
            new Point(-popupSize.Width - 8, (targetSize.Height - popupSize.Height) / 2),
            PopupPrimaryAxis.Horizontal)];
    }

    /// <summary>
    /// A bubble's words, with any keys drawn at its left as key caps
    /// (<see cref="Sidebar.BigKey"/>).
    /// </summary>
    public static FrameworkElement Bubble(string words, string? key, Theme t)
    {
        var row = new DockPanel { LastChildFill = true };
        if (key is not null)
        {
            var keys = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            foreach (var k in TipText.Keys(key))
            {
                var cap = Sidebar.BigKey(k, t);
                cap.Margin = new Thickness(0, 0, 5, 0);
                keys.Children.Add(cap);
            }
            // No trailing margin after the last cap.
            if (keys.Children.Count > 0 && keys.Children[^1] is FrameworkElement last)
                last.Margin = new Thickness(0);
            DockPanel.SetDock(keys, Dock.Left);
            row.Children.Add(keys);
        }
        row.Children.Add(new TextBlock
        {
            Text = words,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Theme.B(t.Label),
            FontFamily = Theme.Ui,
            VerticalAlignment = VerticalAlignment.Center,
            // Keyless tips stay centered; tips with keys read from the left.
            TextAlignment = key is null ? TextAlignment.Center : TextAlignment.Left
        });
        return new Border
        {
            Child = row,
            MaxWidth = 320,
            Padding = new Thickness(10, key is null ? 5 : 7, 10, key is null ? 5 : 7),
            CornerRadius = new CornerRadius(6),
            Background = Theme.B(t.Tip),
            BorderBrush = Theme.B(t.TipStroke),
            BorderThickness = new Thickness(1),
            // Air between the bubble's edge and the control.
            Margin = new Thickness(6),
            Effect = new DropShadowEffect
            {
                BlurRadius = 10,
                ShadowDepth = 1.5,
                Direction = 270,
                Opacity = 0.22
            }
        };
    }
}
