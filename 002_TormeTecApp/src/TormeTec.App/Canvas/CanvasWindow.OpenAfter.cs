/*
 * Builds the open-after-capture card in the sidebar and ties its switch to
 * CaptureSession.OpenAfter both ways: flipping the switch writes the setting, and OpenAfterChanged
 * from elsewhere calls RefreshOpenAfter. The ForTest members read the card's state and flip the
 * switch.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TormeTec.App.Capture;

namespace TormeTec.App.Canvas;

// The sidebar card that decides whether the window opens after each capture.
internal sealed partial class CanvasWindow
{
    /// <summary>
    /// The null-conditional reads give nulls when the card was never built.
    /// </summary>
    internal (bool?, string?) OpenAfterCardForTest => (openAfterSwitch?.IsChecked, openAfterText?.Text);

    internal void SwitchOpenAfterForTest(bool on)
    {
        if (openAfterSwitch is not null) openAfterSwitch.IsChecked = on;
    }

    internal Border OpenAfterCardElementForTest => openAfterCard;

    // The card sits just below the share slot.
    private void SetUpOpenAfter()
    {
        var at = sidebarRows.Children.IndexOf(shareSlot);
        // Without a share slot no card is built, and SetUpImmediateSubmit at the end is skipped
        // too.
        if (at < 0) return;

        openAfterTitle = new TextBlock
        {
            Text = "Open after capture",
            FontFamily = Theme.Ui,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        // IsChecked is set before the Checked and Unchecked handlers are attached, so the starting
        // value is not written back.
        openAfterSwitch = new MacSwitch
        {
            IsChecked = CaptureSession.OpenAfter,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        AutomationProperties.SetName(openAfterSwitch, "Open TormeTec™ after each capture");
        openAfterIcon = new ContentControl
        {
            Width = 22,
            Height = 22,
            Focusable = false,
            IsTabStop = false,
            VerticalAlignment = VerticalAlignment.Top
        };
        openAfterText = new TextBlock
        {
            FontFamily = Theme.Ui,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };

        var head = new Grid();
        // Column 0 has the fixed ChevronWidth and holds the icon, the title takes the remaining
        // width, and the switch gets its own width.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ChevronWidth) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(openAfterIcon);
        Grid.SetColumn(openAfterTitle, 1);
        head.Children.Add(openAfterTitle);
        Grid.SetColumn(openAfterSwitch, 2);
        head.Children.Add(openAfterSwitch);
        SwitchHead.Fit(head, openAfterTitle, openAfterSwitch);

        openAfterCard = new Border
        {
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, CardInset),
            Child = new StackPanel { Children = { head, openAfterText } }
        };
        // at + 1 places the card directly after the share slot, pushing later rows down.
        sidebarRows.Children.Insert(at + 1, openAfterCard);

        openAfterSwitch.Checked += (_, _) =>
        {
            CaptureSession.OpenAfter = true;
            RefreshOpenAfter();
        };
        openAfterSwitch.Unchecked += (_, _) =>
        {
            CaptureSession.OpenAfter = false;
            RefreshOpenAfter();
        };
        // The event is static, so the Closed handler must detach it or the closed window would
        // stay referenced.
        CaptureSession.OpenAfterChanged += RefreshOpenAfter;
        Closed += (_, _) => CaptureSession.OpenAfterChanged -= RefreshOpenAfter;
        // Runs once here so the card matches the current setting before any change event arrives.
        RefreshOpenAfter();
        SetUpImmediateSubmit();
    }
}
