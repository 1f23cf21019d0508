/*
 * Runs named checks on the looks borrowed from Settings, handing each claim and a deferred test to
 * the caller's check callback, which decides how to run and report it. It measures ink contrast on
 * both palettes, then inspects the pill styles by reading their setters and building a throwaway
 * button. It drives a switch row with synthetic mouse-up events and draws a shortcut well twice.
 * Most values are gathered first and only compared inside each check's lambda.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;

namespace TormeTec.App;

/// <summary>
/// The finish of the look other windows borrow from Settings: text that reads on both palettes, the
/// pills (plain, prominent, or in a colour of their own, with ink that reads on it), the control and
/// input looks, a switch row whose words flip it, and the shortcut well's keycaps and what a screen
/// reader hears of them.
/// </summary>
internal static class PolishChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        foreach (var p in new[] { SettingsWindow.Palette.LightLook, SettingsWindow.Palette.DarkLook })
        {
            var look = p.Dark ? "dark" : "light";
            // The 7:1 and 4.5:1 bars are WCAG's enhanced and minimum contrast levels for normal
            // text; a palette passes only when both inks clear their bar.
            var ink = Ratio(p.Ink, p.Window);
            var second = Ratio(p.Ink2, p.Window);
            check($"polish ({look}): the ink and the secondary ink read on the window ({ink:0.0}:1, {second:0.0}:1)", () =>
                ink >= 7 && second >= 4.5);
        }

        var light = SettingsWindow.Palette.LightLook;
        var plain = SettingsWindow.PillFor(light);
        var prominent = SettingsWindow.PillFor(light, primary: true);
        var butter = SettingsWindow.PillFor(light, false, Color.FromRgb(245, 196, 66));
        // ReferenceEquals asserts that PillFor caches: asking again for the same look and kind
        // must return the very same Style object.
        check("polish: a pill is made once per look and kind, and the prominent one is the accent with white on it", () =>
            ReferenceEquals(plain, SettingsWindow.PillFor(light)) && !ReferenceEquals(plain, prominent)
            && Face(prominent) == light.Accent && Ink(prominent) == Colors.White
            && Face(plain) == light.Button && Ink(plain) == light.Ink);
        check("polish: a pill in a light colour of its own takes dark ink", () =>
            Face(butter) == Color.FromRgb(245, 196, 66) && Ratio(Ink(butter), Color.FromRgb(245, 196, 66)) >= 4.5);

        var controls = SettingsWindow.ControlLooksFor(light);
        var inputs = SettingsWindow.InputLooksFor(SettingsWindow.Palette.DarkLook);
        check("polish: the control and input looks cover what the windows borrow from them", () =>
            controls[typeof(Button)] is Style && controls[typeof(TextBox)] is Style && controls[typeof(CheckBox)] is Style
            && SettingsWindow.InputStyleFor(SettingsWindow.Palette.DarkLook, typeof(ComboBox)).TargetType == typeof(ComboBox)
            && inputs[typeof(ComboBoxItem)] is Style && ReferenceEquals(controls, SettingsWindow.ControlLooksFor(light)));
        check("polish: every colour mark is filled in", () =>
            !SettingsWindow.Fill("@INK@ @INK2@ @HAIR@ @ACCENT@ @BUTTONHOT@ @PICKEDSTROKE@", light).Contains('@')
            && SettingsWindow.Fill("@ACCENT@", light) == SettingsWindow.Hex(light.Accent) && SettingsWindow.Hex(Colors.White) == "#FFFFFFFF");

        var row = new SettingsWindow.SwitchRow("Keep every capture", false);
        // The first click on the words should turn the unchecked switch on.
        row.Words.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
        var flipped = row.IsChecked;
        // With the switch disabled, the second click must leave it on, so the check expects true
        // after both clicks rather than a flip back to false.
        row.Toggle.IsEnabled = false;
        row.Words.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
        check("polish: a switch row's words flip its switch, not while it is off limits, and name it", () =>
            flipped == true && row.IsChecked == true && AutomationProperties.GetName(row.Toggle) == "Keep every capture");

        var well = new Button();
        SettingsWindow.ShowWell(well, ["Ctrl", "Shift", "2"], false, false, "Ctrl+Shift+2");
        // Three keys should give one child per keycap in the well's panel, so three children.
        var caps = ((StackPanel)well.Content).Children.Count;
        // This second call reuses the same well, so the name, prompt text and border read by the
        // check all come from it.
        SettingsWindow.ShowWell(well, [], true, false, "Type shortcut");
        var waiting = ((StackPanel)well.Content).Children.OfType<TextBlock>().Select(t => t.Text).ToList();
        check("polish: a shortcut well shows its keys as keycaps, and asks for keys while recording", () =>
            caps == 3 && AutomationProperties.GetName(well) == "Type shortcut" && waiting.Contains("Press the keys you want")
            && well.BorderThickness.Left == 2);
    }

    /// <summary>The fill of a pill's face.</summary>
    static Color Face(Style pill)
    {
        // The face colour is not a setter of its own: it is read from the "Bd" border inside the
        // template. FindName finds nothing until the template has been applied to a live button,
        // hence ApplyTemplate first; a style with no template setter or no "Bd" element throws
        // here.
        var template = (ControlTemplate)pill.Setters.OfType<Setter>().First(s => s.Property == Control.TemplateProperty).Value;
        var b = new Button { Style = pill, Content = "x" };
        b.ApplyTemplate();
        return ((SolidColorBrush)((Border)template.FindName("Bd", b)).Background).Color;
    }

    /// <summary>The ink a pill writes in.</summary>
    static Color Ink(Style pill) =>
        ((SolidColorBrush)pill.Setters.OfType<Setter>().First(s => s.Property == Control.ForegroundProperty).Value).Color;

    /// <summary>The contrast of two colours, as WCAG measures it; a translucent colour is taken over the other.</summary>
    static double Ratio(Color a, Color b)
    {
        // Channel turns an sRGB channel into linear light, and L weights the channels into
        // relative luminance. White on black gives (1 + 0.05) / (0 + 0.05) = 21, the largest
        // ratio.
        static double Channel(double c) => c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        static double L(Color c) => 0.2126 * Channel(c.R / 255.0) + 0.7152 * Channel(c.G / 255.0) + 0.0722 * Channel(c.B / 255.0);
        // A translucent first colour is blended over the second by its alpha before measuring. At
        // alpha 0 only the second colour remains, giving a ratio of 1.
        var over = a.A / 255.0;
        var mixed = Color.FromRgb((byte)(a.R * over + b.R * (1 - over)), (byte)(a.G * over + b.G * (1 - over)), (byte)(a.B * over + b.B * (1 - over)));
        var (x, y) = (L(mixed), L(b));
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }
}
