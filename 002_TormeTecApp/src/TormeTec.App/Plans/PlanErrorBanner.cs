using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using TormeTec.App.Canvas;
using TormeTec.Core;

namespace TormeTec.App.Plans;

/// <summary>
/// An in-app error notice: it appears inline, announces itself once, says what went wrong
/// and offers a way out. One place, so that every surface that reports a failed request
/// shows the same card.
/// </summary>
internal static class PlanErrorBanner
{
    /// <summary>The UI-automation id of the banner card.</summary>
    public const string AutomationId = "PlanErrorBanner";

    public static Border Make(string title, string message, Func<Task>? retry, Action dismiss)
    {
        var icon = new SilentText
        {
            Text = "\uE7BA",
            FontFamily = Theme.Icons,
            FontSize = 18,
            Foreground = new SolidColorBrush(PlanLook.Red),
            Margin = new Thickness(0, 1, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        var text = new StackPanel();
        text.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = title,
            FontSize = 13.5,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(PlanLook.Ink),
            TextWrapping = TextWrapping.Wrap,
            FontFamily = Theme.Ui,
        });
        text.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = message,
            FontSize = 13,
            Foreground = new SolidColorBrush(PlanLook.Body),
            TextWrapping = TextWrapping.Wrap,
            FontFamily = Theme.Ui,
            Margin = new Thickness(0, 4, 0, 0),
        });

        var buttons = new WrapPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // Without a retry callback, the card offers only Dismiss.
        if (retry is not null)
        {
            var again = new Button
            {
                Content = "Try Again", MinWidth = 84, Padding = new Thickness(12, 3, 12, 4),
                Margin = new Thickness(0, 0, 8, 6),
            };
            // The button is disabled before the await and nothing here turns it back on, so one
            // card can start at most one retry. Getting the button back takes a new card.
            again.Click += async (_, _) => { again.IsEnabled = false; await retry(); };
            buttons.Children.Add(again);
        }
        var dismissButton = new Button
        {
            Content = "Dismiss", MinWidth = 72, Padding = new Thickness(12, 3, 12, 4),
            Margin = new Thickness(0, 0, 0, 6),
        };
        dismissButton.Click += (_, _) => dismiss();
        buttons.Children.Add(dismissButton);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon is left in column 0 by default.
        Grid.SetColumn(text, 1);
        Grid.SetColumn(buttons, 2);
        grid.Children.Add(icon);
        grid.Children.Add(text);
        grid.Children.Add(buttons);

        var card = new Border
        {
            Background = Brushes.White, BorderBrush = new SolidColorBrush(PlanLook.Red), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 12, 6),
            Margin = new Thickness(0, 12, 0, 0), Child = grid,
        };
        AutomationProperties.SetAutomationId(card, AutomationId);
        // The spoken name joins both lines, e.g. "Save failed" and "Offline." become "Error. Save
        // failed. Offline.".
        AutomationProperties.SetName(card, "Error. " + title + ". " + message);
        // Assertive: the failure is announced right away rather than waiting for the reader to idle.
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Assertive);
        // Narrow enough that "Try Again" no longer fits beside the words: drop it under the text
        // rather than letting the panel shove the whole card off the right edge.
        card.SizeChanged += (_, e) =>
        {
            // This is the card's full width, padding and border included, not the width of the
            // text column.
            bool narrow = e.NewSize.Width < 460;
            Grid.SetColumn(buttons, narrow ? 1 : 2);
            Grid.SetRow(buttons, narrow ? 1 : 0);
            buttons.Margin = narrow ? new Thickness(0, 10, 0, 0) : new Thickness(12, 0, 0, 0);
            // The rows are added only on the first narrow layout and are never removed. When the
            // card widens again, the buttons return to row 0 and the second row stays empty.
            if (narrow && grid.RowDefinitions.Count == 0)
            {
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition());
            }
        };
        // Announce: raise a live-region change when the card lands.
        card.Loaded += (_, _) =>
        {
            // FromElement gives null until a peer exists, so one is created; without a peer the
            // live-region event could not be raised.
            var peer = UIElementAutomationPeer.FromElement(card) ?? UIElementAutomationPeer.CreatePeerForElement(card);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        };
        return card;
    }

    /// <summary>The error banner a client is holding, or null when its last request went well.</summary>
    public static Border? For(PlanClient? client)
    {
        // A null client or a null Problem gives no banner, and otherwise message is bound as
        // non-null.
        if (client?.Problem is not { } message)
        {
            return null;
        }
        // When the client gives no title, this generic one is shown.
        return Make(client.ProblemTitle ?? "That didn’t work", message, client.Retry, client.DismissProblem);
    }

    /// <summary>An icon glyph that builds no automation peer, so assistive technology skips it
    /// and it stays a glyph and nothing more.</summary>
    private sealed class SilentText : System.Windows.Controls.TextBlock
    {
        protected override AutomationPeer? OnCreateAutomationPeer() => null;
    }
}
