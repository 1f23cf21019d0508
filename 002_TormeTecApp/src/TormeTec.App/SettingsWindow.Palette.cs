using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TormeTec.App.Capture;
using TormeTec.App.Plans;
using TormeTec.App.Sync;
using TormeTec.App.Talk;
using TormeTec.Core;

namespace TormeTec.App;

internal sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// The colours the settings window draws with, one set for a dark look and
    /// one for a light look.
    /// </summary>
    internal sealed partial record Palette(
        bool Dark, Color Window, Color Sidebar, Color Card, Color Hair,
        Color Ink, Color Ink2, Color Chevron, Color Green, Color Red,
        Color RowInk, Color Picked, Color PickedStroke, Color Hover, Color Well,
        // The fill and border of a drawn key cap.
        Color Key, Color KeyStroke,
        // A plain pushbutton's fill, at rest and under the pointer.
        Color Button, Color ButtonHot,
        // The interactive tint, #0A84FF in both looks.
        Color Accent)
    {
        public static readonly Palette DarkLook = new(
            Dark: true,
            Window: Rgb(31, 31, 35), Sidebar: Rgb(41, 41, 45),
            Card: Argb(15, 255, 255, 255), Hair: Argb(26, 255, 255, 255),
            Ink: Rgb(245, 245, 247), Ink2: Rgb(176, 176, 184), Chevron: Rgb(142, 142, 150),
            Green: Rgb(76, 212, 113), Red: Rgb(255, 138, 128), RowInk: Rgb(204, 204, 204),
            Picked: Argb(36, 255, 255, 255), PickedStroke: Argb(26, 255, 255, 255),
            Hover: Argb(18, 255, 255, 255), Well: Argb(61, 0, 0, 0), Key: Rgb(60, 60, 66),
            KeyStroke: Argb(41, 255, 255, 255), Button: Argb(31, 255, 255, 255),
            ButtonHot: Argb(51, 255, 255, 255),
            Accent: Rgb(10, 132, 255));

        public static readonly Palette LightLook = new(
            Dark: false,
            Window: Rgb(245, 245, 247), Sidebar: Rgb(234, 234, 238),
            Card: Colors.White, Hair: Argb(26, 0, 0, 0),
            Ink: Rgb(29, 29, 31), Ink2: Rgb(110, 110, 115), Chevron: Rgb(142, 142, 147),
            Green: Rgb(30, 142, 62), Red: Rgb(215, 38, 30), RowInk: Rgb(60, 60, 67),
            Picked: Argb(20, 0, 0, 0), PickedStroke: Argb(15, 0, 0, 0),
            Hover: Argb(10, 0, 0, 0), Well: Argb(13, 0, 0, 0), Key: Colors.White,
            KeyStroke: Argb(64, 0, 0, 0), Button: Argb(15, 0, 0, 0),
            ButtonHot: Argb(28, 0, 0, 0),
            Accent: Rgb(10, 132, 255));
    }
}
