using TormeTec.App.Canvas;
using TormeTec.App.Projects.Shared;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TormeTec.App.Capture;

/// <summary>The explainer shown when submitting to Claude immediately is switched on.</summary>
internal static class ImmediateSubmitCard
{
    public static ImmediateSubmitCardWindow? Showing { get; private set; }
    internal static int ShownCount { get; private set; }

    /// <summary>Invoked by the switch: never when somebody chose never to see it again, never while one is up,
    /// and outside Autopilot only over a window that is on screen.</summary>
    public static void SwitchedOn(Window? over, bool dark)
    {
        if (Prefs.ImmediateSubmitCardHidden || Showing is not null)
            return;
        bool autopilot = Updates.IsAutopilot;
        if (!autopilot && over is not { IsVisible: true })
            return;
        Show(over, dark, visible: !autopilot);
    }

    /// <summary>Visible is the interactive card, with the window behind dimmed; otherwise the card is created and
    /// tracked but never put on screen.</summary>
    private static void Show(Window? over, bool dark, bool visible)
    {
        // Only a canvas has a previous app. Any other window passes 0.
        var target = ClaudeSend.ImmediateTarget(over is CanvasWindow c ? c.PreviousApp : 0);
        AppLog.Write($"immediate submit: explainer shown ({ClaudeSend.DisplayName(target)})");
        ShownCount++;
        var card = new ImmediateSubmitCardWindow(dark, target) { Over = over };
        card.Done += never =>
        {
            if (never)
            {
                Prefs.ImmediateSubmitCardHidden = true;
                AppLog.Write("immediate submit: explainer hidden for good");
            }
            // Close, not Cancel: immediate submit stays on whether or not the card is hidden for
            // good.
            AppLog.Write("immediate submit: kept on (Got it)");
            Close();
        };
        card.View.Cancelled += Cancel;
        // The check keeps an older card closing late from clearing a newer one.
        card.Closed += (_, _) => { if (ReferenceEquals(Showing, card)) Showing = null; };
        /* The window closing under the card counts as a cancel. */
        if (over is not null)
            over.Closed += (_, _) => { if (ReferenceEquals(Showing, card)) Cancel(); };
        // Tracked even when never shown, so while in Autopilot a second switch-on returns early.
        Showing = card;
        if (!visible)
            return;

        /* Dim the owner behind the card where there is one. */
        if (OwnerWindow.Usable(over) is { } o)
        {
            var shade = new SignInShade(o, false) { Owner = o };
            shade.Clicked += Cancel;
            card.Closed += (_, _) => shade.Close();
            shade.Show();
            // Owned by the shade, the card stays above it and centres over it through CenterOwner.
            card.Owner = shade;
        }
        else
            card.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Starts invisible and fades in over 0.18 seconds.
        card.Opacity = 0;
        card.Show();
        card.Activate();
        card.View.GotItButton.Focus();
        card.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.18)));
    }

    /// <summary>Closed without it: switch immediate submit back off. Shared by Escape, a click on the shade,
    /// and the window closing under the card.</summary>
    public static void Cancel()
    {
        if (Showing is null)
            return;
        AppLog.Write("immediate submit: cancelled, switched back off");
        Close();
        ClaudeSend.ImmediateSubmit = false;
    }

    public static void Close()
    {
        // Showing is cleared before closing, so the Closed handlers find nothing showing and
        // Cancel cannot run a second time.
        var card = Showing;
        Showing = null;
        card?.Close();
    }
}

/// <summary>The centered notice answered with Got it.</summary>
internal sealed class ImmediateSubmitCardWindow : Window
{
    public ImmediateSubmitCardView View { get; }
    public event Action<bool>? Done;

    public Window? Over { get; init; }

    public ImmediateSubmitCardWindow(bool dark, string target)
    {
        Title = "TormeTec™";
        Width = 428;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        View = new ImmediateSubmitCardView(dark, target);
        View.Done += never => Done?.Invoke(never);
        Content = new Border
        {
            Margin = new Thickness(14), /* room for the drop shadow */
            Child = View,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 4, Opacity = 0.3, Direction = 270,
            },
        };
        // Preview sees the key before the focused control does, so Escape and Enter reach Press
        // first.
        PreviewKeyDown += (_, e) => { if (Press(e.Key)) e.Handled = true; };
    }

    /// <summary>Escape cancels; Enter answers Got it, unless another button has the focus.</summary>
    internal bool Press(System.Windows.Input.Key key)
    {
        if (key == Key.Escape)
        {
            ImmediateSubmitCard.Cancel();
            return true;
        }
        // Another focused button keeps its own Enter.
        if (key == Key.Enter && KeyboardReach.ButtonFocused() && !Equals(Keyboard.FocusedElement, View.GotItButton))
            return false;
        if (key == Key.Enter)
        {
            View.GotIt();
            return true;
        }
        return false;
    }
}
