using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace TormeTec.App.Canvas;

/// <summary>
/// The small dialog a name comes through (a project's, a computer's): a heading, the field with the name so
/// far, all of it selected, and OK and Cancel. Return takes the name, Escape leaves it as it was; an empty
/// name cannot be taken.
/// </summary>
internal sealed class NameDialog : Window
{
    readonly TextBox field;
    readonly Button ok;

    /// <summary>The name typed, trimmed, once OK was pressed.</summary>
    public string? Chosen { get; private set; }

    NameDialog(string title, string prompt, string current)
    {
        var look = SettingsWindow.Look;
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = Theme.Ui;
        Background = Theme.B(look.Window);
        Foreground = Theme.B(look.Ink);
        Resources.MergedDictionaries.Add(SettingsWindow.ControlLooksFor(look));
        SourceInitialized += (_, _) => Theme.Dress(this, look.Dark ? Theme.DarkTheme : Theme.Light, false);

        var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 16), Width = 320 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(new TextBlock { Text = prompt, FontSize = 12.5, Foreground = Theme.B(look.Ink2),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        field = new TextBox { Text = current, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 14) };
        AutomationProperties.SetName(field, prompt);
        panel.Children.Add(field);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancel", MinWidth = 84, Padding = new Thickness(14, 6, 14, 6), IsCancel = true };
        ok = new Button { Content = "OK", MinWidth = 84, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(8, 0, 0, 0),
            IsDefault = true };
        cancel.Click += (_, _) => Done(false);
        ok.Click += (_, _) => Done(true);
        row.Children.Add(cancel);
        row.Children.Add(ok);
        panel.Children.Add(row);
        Content = panel;

        field.TextChanged += (_, _) => ok.IsEnabled = field.Text.Trim().Length > 0;
        ok.IsEnabled = current.Trim().Length > 0;
        KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
        Loaded += (_, _) =>
        {
            Keyboard.Focus(field);
            field.SelectAll();
        };
    }

    void Done(bool taken)
    {
        if (taken && field.Text.Trim() is { Length: > 0 } name) Chosen = name;
        else if (taken) return;
        // DialogResult throws when the window was not shown as a dialog; then it just closes.
        if (ComponentDispatcher.IsThreadModal)
            try { DialogResult = taken; } catch (InvalidOperationException) { Close(); }
        else Close();
    }

    /// <summary>Asks for a name over <paramref name="owner"/>: the name typed, or null when it was cancelled
    /// or left as it was.</summary>
    public static string? Ask(Window? owner, string title, string prompt, string current)
    {
        var dialog = new NameDialog(title, prompt, current);
        if (owner is not null && owner.IsLoaded) dialog.Owner = owner;
        dialog.ShowDialog();
        var name = dialog.Chosen;
        AppLog.Write($"name: {title}: " + (name is null ? "cancelled" : name == current.Trim() ? "unchanged" : "renamed"));
        return name is null || name == current.Trim() ? null : name;
    }

    /// <summary>A dialog built and not shown.</summary>
    internal static NameDialog ForTest(string title, string prompt, string current) => new(title, prompt, current);
}
