/*
 * Builds the edit bar's controls once into fields and sends slider changes to the controller,
 * while UpdateEditControls copies controller state back into them. The shared syncing flag keeps
 * those two directions apart: while it is set, slider events are ignored, so values written from
 * the markup never go back out as new edits. Each slider reports whether a change is final, false
 * for every step of a thumb drag and true when the drag ends or for a click or key change.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

// The edit bar under the canvas: the font for comments, and the sliders for spotlights and
// magnifiers.
internal sealed partial class CanvasWindow
{
    private UIElement EditControls()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };

        fontButton = new Button
        {
            Padding = new Thickness(CardInset, 4, CardInset, 4),
            Margin = new Thickness(3, 0, 3, 0),
            FocusVisualStyle = KeyboardReach.Ring(6),
            ToolTip = "Font for comments"
        };
        fontButton.Click += (_, _) => ShowFontMenu();

        // Local helper for all three sliders. The dragging flag is per slider, captured by the two
        // drag lambdas and the ValueChanged lambda.
        Slider SliderFor(double min, double max, double width, string name, Action<bool> changed)
        {
            var slider = new Slider
            {
                Minimum = min,
                Maximum = max,
                Width = width,
                Margin = new Thickness(6, 4, CardInset, 0),
                FocusVisualStyle = KeyboardReach.Ring(4),
                VerticalAlignment = VerticalAlignment.Center
            };
            MacSlider.Dress(slider, theme.Dark);
            AutomationProperties.SetName(slider, name);

            var dragging = false;
            slider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
                new System.Windows.Controls.Primitives.DragStartedEventHandler((_, _) => dragging = true));
            slider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
                new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, _) =>
                {
                    dragging = false;
                    // Ending a drag sends one last call with true even though the value did not
                    // move on release; every ValueChanged call during the drag passed false.
                    if (!syncing) changed(true);
                }));
            slider.ValueChanged += (_, _) =>
            {
                // Outside a drag, such as a track click or an arrow key, this passes true, so a
                // single step counts as finished.
                if (!syncing) changed(!dragging);
            };
            return slider;
        }

        TextBlock Label(string text) => new()
        {
            Text = text,
            Foreground = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 4, 0, 0)
        };

        row.Children.Add(fontButton);

        spotlightPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Visibility = Visibility.Collapsed,
            ToolTip = "How dark and how blurred the screenshot is outside its spotlights"
        };
        // Both spotlight sliders send the pair of current values, so moving either one updates
        // both. The lambdas read the fields only when they run, which is why dimSlider's callback
        // can name blurSlider before it is assigned.
        dimSlider = SliderFor(0, 0.9, 90, "Darkness outside the spotlight",
            ended => Controller.SetSpotlight(dimSlider.Value, blurSlider.Value, ended));
        blurSlider = SliderFor(0, 30, 90, "Blur outside the spotlight",
            ended => Controller.SetSpotlight(dimSlider.Value, blurSlider.Value, ended));
        spotlightPanel.Children.Add(Label("Darkness"));
        spotlightPanel.Children.Add(dimSlider);
        spotlightPanel.Children.Add(Label("Blur"));
        spotlightPanel.Children.Add(blurSlider);
        row.Children.Add(spotlightPanel);

        lensPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Visibility = Visibility.Collapsed,
            ToolTip = "How much the magnifiers enlarge"
        };
        zoomValue = new TextBlock { Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 4, 0, 0), MinWidth = 34 };
        zoomSlider = SliderFor(1.25, 4, 100, "Magnifier zoom", ended =>
        {
            // The label follows the slider, for example 3 shows as "3.0×".
            zoomValue.Text = $"{zoomSlider.Value:0.0}×";
            Controller.SetLensZoom(zoomSlider.Value, ended);
        });
        lensPanel.Children.Add(Label("Zoom"));
        lensPanel.Children.Add(zoomSlider);
        lensPanel.Children.Add(zoomValue);
        row.Children.Add(lensPanel);

        return row;
    }

    // Brings the edit bar in line with the canvas: the font shown, which sliders show, and
    // their levels.
    private void UpdateEditControls()
    {
        // Until EditControls has run there are no controls to update.
        if (fontButton is null || spotlightPanel is null || lensPanel is null) return;
        // Setting Value below raises ValueChanged, and with syncing on those handlers skip the
        // controller; finally clears the flag even if a lookup throws.
        syncing = true;
        try
        {
            // The picked comment's font, else the open comment's, else the one new comments get.
            var picked = Controller.Selected.Select(Controller.Find).FirstOrDefault(i => i?.Kind == ItemKind.Text);
            var font = picked?.Font ?? (Controller.Editing is { } id ? Controller.Find(id)?.Font : null)
                ?? Controller.Font;
            fontButton.Content = FontMenu.Display(font) + " ▾";

            var markup = Controller.Markup;
            spotlightPanel.Visibility = Controller.HasSpotlight ? Visibility.Visible : Visibility.Collapsed;
            lensPanel.Visibility = Controller.HasMagnifier ? Visibility.Visible : Visibility.Collapsed;
            var (dim, blur) = Lights.Settings(markup);
            dimSlider.Value = dim;
            blurSlider.Value = blur;
            // The same clamped value goes to the slider and the label, so the two always agree.
            var z = Lights.ClampZoom(Lights.Zoom(markup));
            zoomSlider.Value = z;
            zoomValue.Text = $"{z:0.0}×";
        }
        finally { syncing = false; }
    }

    private void ShowFontMenu()
    {
        if (fontButton is null) return;
        var menu = FontMenu.Build(name =>
        {
            Controller.SetFont(name);
            // Typing goes on in the open comment.
            if (Controller.Editing is not null)
                Dispatcher.BeginInvoke(() => Keyboard.Focus(editor));
        });
        menu.PlacementTarget = fontButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        menu.IsOpen = true;
    }
}
