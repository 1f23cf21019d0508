using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>The segmented control shared by the canvas window's surfaces.</summary>
internal sealed class MacSegmented : Border
{
    readonly List<RadioButton> segments = [];
    /// <summary>
    /// Each control gets its own group name, so radio buttons in two segmented controls in one
    /// window never uncheck each other.
    /// </summary>
    readonly string group = "segmented-" + Guid.NewGuid().ToString("N");

    /// <summary>A segmented control: one bordered pill of choices, for a small set where every choice
    /// is worth seeing at once. Its pieces are radio buttons, so they read as one choice.</summary>
    public MacSegmented(IEnumerable<object> titles, int selected, SettingsWindow.Palette look, string name)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        int index = 0;
        foreach (object title in titles)
        {
            // A copy of the index for this pass, so each click handler keeps its own position
            // rather than the loop's final count.
            int n = index++;
            var choice = new RadioButton
            {
                Content = title,
                GroupName = group,
                IsChecked = n == selected,
            };
            // Only text titles give the choice a spoken name; any other content is left without
            // one here.
            if (title is string words) AutomationProperties.SetName(choice, words);
            choice.Click += (_, _) =>
            {
                // Selected is set before Picked is raised, so a handler that reads Selected sees
                // the new index.
                Selected = n;
                Picked?.Invoke(n);
            };
            segments.Add(choice);
            row.Children.Add(choice);
        }
        Child = row;
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(2);
        BorderThickness = new Thickness(0.5);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        AutomationProperties.SetName(this, name);
        Apply(look);
    }

    /// <summary>The look that goes with a theme: dark or light.</summary>
    public static SettingsWindow.Palette LookOf(Theme t) => t.Dark ? SettingsWindow.Palette.DarkLook : SettingsWindow.Palette.LightLook;

    /// <summary>Raised with the index of a choice the person clicks.</summary>
    public event Action<int>? Picked;

    public IReadOnlyList<RadioButton> Segments => segments;

    public int Selected
    {
        // -1 when no segment is checked, for example when the constructor's selected index matched
        // no title.
        get => segments.FindIndex(s => s.IsChecked == true);
        set
        {
            // Only segments whose state differs are touched, so unchanged ones raise no Checked or
            // Unchecked events. A value outside the range unchecks every segment.
            for (int i = 0; i < segments.Count; i++)
                if (segments[i].IsChecked != (i == value)) segments[i].IsChecked = i == value;
        }
    }

    /// <summary>Paints the pill and its choices in the given look.</summary>
    public void Apply(SettingsWindow.Palette look)
    {
        Background = Theme.B(look.Button);
        BorderBrush = Theme.B(look.Hair);
        var style = (System.Windows.Style)SettingsWindow.ChoiceLooksFor(look)["Segment"];
        foreach (var segment in segments) segment.Style = style;
    }
}
