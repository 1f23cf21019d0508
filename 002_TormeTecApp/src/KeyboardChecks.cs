/*
 * Runs checks on KeyboardReach, each handed to the check callback as a label and a deferred test.
 * Pure key-chord rules come first, then whether ring styles are shared, then elements made
 * pressable or reached. Last, a real window is shown so layout runs and cut rings can be measured.
 * The finally closes that window even when a step throws.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;

namespace TormeTec.App;

/// <summary>
/// How far the keyboard reaches: which chords are the window's and which a text field keeps, the focus
/// rings (one a radius, shared; a button's own ring kept), a click target made pressable (a tab stop, a
/// name, Enter and Space doing what a click does), and a ring cut by the edge of what it sits in.
/// </summary>
internal static class KeyboardChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // A bare or Shift-only key fails, and so does LeftCtrl pressed with Control, the modifier
        // key alone.
        check("keyboard: Ctrl+W and Alt+anything are the window's; Ctrl+C, Ctrl+Z and Ctrl+arrows stay with a text field; a bare key is never a shortcut", () =>
            KeyboardReach.WindowShortcut(Key.W, ModifierKeys.Control) && KeyboardReach.WindowShortcut(Key.C, ModifierKeys.Alt)
            && !KeyboardReach.WindowShortcut(Key.C, ModifierKeys.Control) && !KeyboardReach.WindowShortcut(Key.Z, ModifierKeys.Control)
            && !KeyboardReach.WindowShortcut(Key.Left, ModifierKeys.Control | ModifierKeys.Shift)
            && !KeyboardReach.WindowShortcut(Key.W, ModifierKeys.None) && !KeyboardReach.WindowShortcut(Key.W, ModifierKeys.Shift)
            && !KeyboardReach.WindowShortcut(Key.LeftCtrl, ModifierKeys.Control));

        // Rings are compared by reference, so a radius must always give back one instance;
        // IsSealed shows the style is frozen for that sharing.
        check("keyboard: one ring a radius, made once and shared; the capsule ring too", () =>
            ReferenceEquals(KeyboardReach.Ring(8), KeyboardReach.Ring(8)) && !ReferenceEquals(KeyboardReach.Ring(8), KeyboardReach.Ring(14))
            && KeyboardReach.Ring(8).IsSealed && ReferenceEquals(KeyboardReach.CapsuleRing(), KeyboardReach.CapsuleRing()));

        var pressed = 0;
        var tile = KeyboardReach.Press(new Border { Width = 40, Height = 40 }, () => pressed++, "Open project");
        // The check then wants pressed to be exactly 1, so activating once runs the action once.
        KeyboardReach.ActivateFor(tile);
        var named = new Border();
        AutomationProperties.SetName(named, "Its own name");
        // The name passed here must not replace the one already set; the check expects "Its own
        // name".
        KeyboardReach.Press(named, () => { }, "Another name");
        check("keyboard: a click target made pressable is a tab stop with a ring and a name, and runs its action", () =>
            tile.Focusable && KeyboardNavigation.GetIsTabStop(tile) && KeyboardReach.IsPressable(tile)
            && ReferenceEquals(tile.FocusVisualStyle, KeyboardReach.Ring(8)) && pressed == 1
            && AutomationProperties.GetName(tile) == "Open project" && AutomationProperties.GetName(named) == "Its own name");

        // The capsule ring is set before Reach, so the check can tell whether Reach kept it.
        var own = new Button { FocusVisualStyle = KeyboardReach.CapsuleRing() };
        KeyboardReach.Reach(own);
        // Reach returns the element it was given, here with radius 6, so the expected ring is
        // Ring(6).
        var plain = KeyboardReach.Reach(new Button(), 6);
        check("keyboard: a button reached keeps a ring it brought, and one without gets the app's", () =>
            ReferenceEquals(own.FocusVisualStyle, KeyboardReach.CapsuleRing()) && ReferenceEquals(plain.FocusVisualStyle, KeyboardReach.Ring(6))
            && KeyboardNavigation.GetIsTabStop(plain));

        // A list whose first button sits against its edge, and one inset by the ring's reach.
        var window = new Window
        {
            ShowActivated = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20_000, Top = -20_000, Width = 300, Height = 200, WindowStyle = WindowStyle.None,
        };
        // With no margin this button's ring meets the list's edge; roomy's margin of 8 gives its
        // ring room.
        var tight = KeyboardReach.Reach(new Button { Content = "Tight", Height = 30 });
        AutomationProperties.SetName(tight, "Tight");
        var roomy = KeyboardReach.Reach(new Button { Content = "Roomy", Height = 30, Margin = new Thickness(8) });
        AutomationProperties.SetName(roomy, "Roomy");
        var list = new StackPanel();
        list.Children.Add(tight);
        list.Children.Add(roomy);
        var root = new Grid();
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        window.Content = root;
        try
        {
            // Showing and laying out gives real sizes to measure; far off screen and not
            // activated, the window stays out of sight.
            window.Show();
            window.UpdateLayout();
            // Cut rings come back as text led by each element's automation name, hence the names
            // set above.
            var cut = KeyboardReach.CutRings(root);
            check($"keyboard: a ring cut by its list's edge is found, and one with room is not ({string.Join("; ", cut)})", () =>
                cut.Any(c => c.StartsWith("Tight by ", StringComparison.Ordinal)) && !cut.Any(c => c.StartsWith("Roomy", StringComparison.Ordinal))
                && KeyboardReach.Focusables(root).Contains(roomy));
        }
        finally { window.Close(); }
    }
}
