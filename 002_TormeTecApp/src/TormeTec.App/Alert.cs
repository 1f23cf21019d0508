using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TormeTec.App.Canvas;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace TormeTec.App;

/// A modal alert in the app's own look: a message, optional detail text, an optional
/// text field with a hint, and a row of buttons. It borrows the palette and control
/// looks of the settings window. `Answer` lets a test answer it without a window.
sealed class Alert : Window
{
    /// the buttons, in the order given.
    internal List<System.Windows.Controls.Button> Buttons { get; } = new();

    /// the Return key's one.
    internal Button? DefaultButton { get; private set; }
    readonly TextBox? @field;
    int chosen = -1;

    internal int ChosenForTest => chosen;

    internal static Alert ForTest(string message, IReadOnlyList<string> buttons, string? placeholder = null, bool destructive = false)
        => new(message, "", buttons, placeholder, destructive);

    Alert(string message, string informative, IReadOnlyList<string> buttons, string? placeholder, bool destructive)
    {
        Title = "TormeTec™"; SizeToContent = SizeToContent.WidthAndHeight;
        // the settings window's palette and control looks
        var look = SettingsWindow.Look; Resources.MergedDictionaries.Add(SettingsWindow.ControlLooksFor(look));
        Background = Theme.B(look.Window); Foreground = Theme.B(look.Ink);
        SourceInitialized += (_, _) => Theme.Dress(this);
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false; FontFamily = Theme.Ui;

        var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 16), MaxWidth = 420 };
        panel.Children.Add(new TextBlock { Text = message, FontSize = 14, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        if (informative.Length > 0)
            panel.Children.Add(new TextBlock { Text = informative, FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        if (placeholder is not null)
        {
            @field = new TextBox { Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 14),
                Width = 280, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // the hint, laid over the box while it is empty
            var hint = new TextBlock { Text = placeholder, Foreground = Theme.B(look.Ink2), IsHitTestVisible = false,
                Margin = new Thickness(10, 7, 0, 0) };
            @field.TextChanged += (_, _) => hint.Visibility = @field.Text.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
            // Both sit in one grid cell so the hint overlays the box. The hint ignores hits so
            // clicks reach the box.
            panel.Children.Add(new Grid { Children = { @field, hint } });
        }

        var row = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // Escape on Cancel, or on the last button; Return on the first button, or on the escape one when destructive with no field.
        int cancelAt = buttons.ToList().IndexOf("Cancel"), escapeAt = cancelAt >= 0 ? cancelAt : buttons.Count - 1;
        // Return goes to the first button normally. A destructive alert with a field gets no
        // default button, so Enter in the field cannot confirm it. Without a field, Return lands
        // on the escape button.
        int returnsAt = destructive ? placeholder is null ? escapeAt : -1 : 0;
        for (int i = 0; i < buttons.Count; i++)
        {
            // The loop variable is copied so each Click handler keeps its own index.
            int at = i; bool escape = i == escapeAt;
            var b = new Button { Content = buttons[i], MinWidth = 84, Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(8, 0, 0, 0), IsDefault = i == returnsAt, IsCancel = escape };
            // The first button is red only when Return is not on it.
            if (i == 0 && destructive && !b.IsDefault) b.Foreground = Theme.B(look.Red);
            // chosen is set before closing so Ask can read it after ShowDialog returns. Any button
            // but "Cancel" yields a true DialogResult.
            b.Click += (_, _) => { chosen = at; Done(buttons[at] != "Cancel"); };
            row.Children.Add(b);
            if (b.IsDefault) DefaultButton = b;
            Buttons.Add(b);
        }
        panel.Children.Add(row);
        Content = panel;
        // Tab and the arrow keys cycle within the dialog.
        KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(row, KeyboardNavigationMode.Cycle);
        KeyboardReach.ReturnsFocus(this);

        Loaded += (_, _) =>
        {
            // the field first; failing that, the button Return is on
            if (@field is not null) Keyboard.Focus(@field);
            else if (DefaultButton is { } d) Keyboard.Focus(d);
        };
    }

    void Done(bool ok)
    {
        // DialogResult throws when the window was not shown as a dialog; then it just closes.
        if (ComponentDispatcher.IsThreadModal)
            try { DialogResult = ok; } catch (InvalidOperationException) { Close(); }
        else Close();
    }

    /// When set, answers every alert instead of showing one: given the message and the
    /// buttons, it returns the index of the chosen button and the field's text.
    public static Func<string, IReadOnlyList<string>, (int Index, string Field)>? Answer { get; set; }

    /// Every message asked, with its buttons.
    public static List<string> Asked { get; } = new();

    /// Shows the alert and returns the chosen button's index (the last one when the
    /// window was closed without a choice) and the field's text.
    public static (int Index, string Field) Ask(Window? owner, string message, string informative,
        IReadOnlyList<string> buttons, string? placeholder = null, bool destructive = false)
    {
        Asked.Add(message + " [" + string.Join(" | ", buttons) + "]");
        AppLog.Write("alert: " + message);
        // The message is recorded and logged before the override answers, so tests still see it in
        // Asked.
        if (Answer is { } answer) return answer(message, buttons);
        var alert = new Alert(message, informative, buttons, placeholder, destructive);
        // WPF refuses an Owner that has not been shown yet, so an unloaded owner is left unset.
        if (owner is not null && owner.IsLoaded) alert.Owner = owner;
        alert.ShowDialog();
        // A close without a click maps to the last button, the same one Escape picks when there is
        // no "Cancel". With an empty list this gives -1. The text is "" when there is no field.
        return (alert.chosen < 0 ? buttons.Count - 1 : alert.chosen, alert.field?.Text ?? "");
    }

    public static void Tell(Window? owner, string message, string informative)
        => Alert.Ask(owner, message, informative, ["OK"]);
}
