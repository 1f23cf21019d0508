/*
 * Shows a clamped integer in words beside a stacked pair of repeat buttons. A click steps the
 * value by one through Count, which clamps it to [min, max] and calls Show. Show is the only place
 * that writes Value, the text, the buttons' enabled state and the automation status, so these
 * always agree. Apply recolours the frame and the divider, and it can be called again later for
 * another look.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TormeTec.App.Canvas;

/// <summary>The two-part stepper for "bigger or smaller": a little up button resting on a down one,
/// with the value the person has before them written out in words beside it.</summary>
internal sealed class MacStepper : StackPanel
{
    /// <summary>
    /// Only Show sets this, and every value it gets is clamped first, so Value stays within [min,
    /// max].
    /// </summary>
    public int Value { get; private set; }

    /// <summary>A changed count, whether by a click or a press held down.</summary>
    public event Action<int>? Changed;

    readonly int min;
    readonly int max;
    /// <summary>
    /// Turns a count into the words shown beside the buttons and into the automation item status.
    /// </summary>
    readonly Func<int, string> say;

    public TextBlock Words { get; } = new TextBlock { VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0) };
    public RepeatButton More { get; } = new();
    public RepeatButton Fewer { get; } = new();
    readonly Border box = new() { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
        VerticalAlignment = VerticalAlignment.Center };
    readonly Border middle = new() { Height = 1 };

    public MacStepper(int value, int min, int max, Func<int, string> say, SettingsWindow.Palette look,
        string name, string moreName, string fewerName)
    {
        this.min = min;
        this.max = max;
        this.say = say;
        Orientation = System.Windows.Controls.Orientation.Horizontal;
        More.Content = Chevron("\uE70E");
        Fewer.Content = Chevron("\uE70D");
        AutomationProperties.SetName(More, moreName);
        AutomationProperties.SetName(Fewer, fewerName);
        AutomationProperties.SetName(this, name);
        More.Click += (_, _) => Count(1);
        Fewer.Click += (_, _) => Count(-1);
        box.Child = new StackPanel { Children = { More, middle, Fewer } };
        Children.Add(Words);
        Children.Add(box);
        Apply(look);
        // This first Show does not raise Changed; only a step by the person does.
        Show(Math.Clamp(value, min, max));
    }
    static TextBlock Chevron(string glyph) => new()
    {
        Text = glyph,
        FontFamily = Theme.Icons,
        FontSize = 7,
        FontWeight = FontWeights.Bold,
    };

    void Count(int by)
    {
        // At a bound a step changes nothing. With Value 5 and max 5, More gives next 5, so the
        // method returns without raising Changed.
        int next = Math.Clamp(Value + by, min, max);
        if (next == Value) return;
        Show(next);
        Changed?.Invoke(next);
    }

    void Show(int v)
    {
        Value = v;
        Words.Text = say(v);
        More.IsEnabled = v < max;
        Fewer.IsEnabled = v > min;
        AutomationProperties.SetItemStatus(this, say(v));  // the number, read whenever it is asked after
    }

    public void Apply(SettingsWindow.Palette look)
    {
        // A card colour with alpha under 128 is swapped for the window colour, so a mostly
        // transparent card does not leave the box see-through.
        box.Background = Theme.B(look.Card.A < 128 ? look.Window : look.Card);
        box.BorderBrush = Theme.B(look.Hair);
        middle.Background = Theme.B(look.Hair);
        var style = (System.Windows.Style)SettingsWindow.ChoiceLooksFor(look)["StepperHalf"];
        More.Style = Fewer.Style = style;
    }
}
