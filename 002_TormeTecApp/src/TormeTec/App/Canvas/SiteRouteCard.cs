using System;
using System.Windows;
using System.Windows.Media.Animation;
namespace TormeTec.App.Canvas;

/// <summary>The site route card on the screen, and the way to show and close it.</summary>
static class SiteRouteCard
{
    /// <summary>The card on the screen, or null.</summary>
    public static SiteRouteCardWindow Showing { get; private set; }

    public static bool IsOpen => Showing is not null;

    /// <summary>Put it up over the canvas the press came from. done hears the answer.</summary>
    public static void Show(CanvasWindow over, string domain, string project, string current,
                            System.Action<bool, bool> done, bool feedback = false)
    {
        // Only one card at a time: any earlier one is closed first.
        Close();
        bool dark = over.Projects.Look.Dark;
        SiteRouteCardWindow made = null;
        // made is only set once the constructor returns, so an answer given during construction is
        // never taken as quiet.
        var card = made = new SiteRouteCardWindow(domain, project, current, dark, (move, always) =>
        {
            bool quiet = made?.IsFeedback == true
                         && made.QuietBox?.IsChecked == true && !always;
            // The card is closed before done runs, so done sees no card open and may show another.
            SiteRouteCard.Close();
            if (quiet)
            {
                SiteRouting.FeedbackQuiet = true;
                AppLog.Write("site route: TormeTec screenshots won't be asked about again");
                if (!move) Capsule.Show("TormeTec™ won’t ask again. Turn it back on in Settings › General.",
                                        3);
            }
            done(move, always);
        }, feedback);
        // Showing is set before the autopilot return, so IsOpen is true there even though nothing
        // is on screen.
        Showing = card;
        AppLog.Write("site route: card shown");
        card.Announce();   // the reader saying what the card is, when there are readers

        // Under the autopilot the card is made but never shown.
        if (Updates.IsAutopilot) return;

        // The canvas has gone: nothing to ask over.
        if (!over.IsVisible) { Showing = null; AppLog.Write("site route: the canvas went, nothing asked"); return; }
        var owner = Projects.Shared.OwnerWindow.Usable(over);
        if (owner is not null)
        {
            var shade = Projects.Shared.SignInShade.ForCard(owner, "route card");
            // A click on the shade cancels the card.
            shade.Clicked += card.CancelFromOutside;
            card.Closed += (_, _) => shade.Close();
            // The owner going cancels the card too.
            owner.Closed += (_, _) => card.CancelFromOutside();
            shade.Show();
            card.Owner = shade;
        }
        else
        {
            card.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // The card is made transparent before Show, so its first frame is not drawn at full
        // opacity ahead of the fade.
        card.Opacity = 0;
        card.Show();
        card.Activate();
        // Focus waits for Input priority, after the Show and Activate work already queued.
        card.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                                    new Action(() => card.FocusNow()));
        bool still = !SystemParameters.ClientAreaAnimation;
        card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1,
            TimeSpan.FromSeconds(still ? 0.12 : 0.22)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        if (!still) card.Rise();

        // Without a picture of its own, the card fetches the icon of the project's site.
        if (!card.HasPicture && !feedback && ProjectAddresses.Of(project) is { } route
            && TormeTec.Core.ProjectURL.Origin(TormeTec.Core.ProjectURL.Normalize(route) ?? route) is { } origin)
            card.FetchIcon(origin);
    }

    public static void Close()
    {
        var card = Showing;
        // Showing is cleared before CloseCard, so a Close reached again while the card closes
        // finds nothing to do.
        Showing = null;
        card?.CloseCard();
    }
}
