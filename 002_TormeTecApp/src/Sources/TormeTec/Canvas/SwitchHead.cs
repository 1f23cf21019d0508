/*
 * Watches a header grid's width and moves its toggle between a spot beside the title (row 0,
 * column 2) and a right-aligned spot below it (row 1, spanning columns 1–2). The move happens when
 * the title's longest single word no longer fits. The grid needs at least three columns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TormeTec.App.Canvas;

/// <summary>
/// Moves a header's toggle onto a second row when the title's longest word no longer fits beside it, and back when it does.
/// </summary>
internal static class SwitchHead
{
    public static void Fit(Grid head, TextBlock title, FrameworkElement toggle)
    {
        // Wrapping lets the title break at spaces, so only a single long word forces the move.
        title.TextWrapping = TextWrapping.Wrap;

        // Adds the two Auto rows only when the grid has none, so an existing row layout is kept.
        if (head.RowDefinitions.Count == 0)
        {
            head.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            head.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // Captured once so the original side margin can be restored when the toggle moves back.
        Thickness beside = toggle.Margin;
        head.SizeChanged += (_, e) =>
        {
            if (!e.WidthChanged || head.ActualWidth <= 0 || head.ColumnDefinitions.Count < 3) return;
            toggle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // While the toggle is below, its margin is the 0,6,0,0 one, so the side gap it would
            // need is subtracted explicitly.
            double room = head.ActualWidth - head.ColumnDefinitions[0].ActualWidth
                        - toggle.DesiredSize.Width
                        - (Grid.GetRow(toggle) == 1 ? beside.Left : 0);
            bool reflow = Widest(title) > room;
            // Returns early when the placement already matches, so the layout is only rewritten on
            // a real change.
            if (reflow == (Grid.GetRow(toggle) == 1)) return;
            Grid.SetRow(toggle, reflow ? 1 : 0);
            Grid.SetColumn(toggle, reflow ? 1 : 2);
            Grid.SetColumnSpan(toggle, reflow ? 2 : 1);
            Grid.SetColumnSpan(title, reflow ? 2 : 1);
            toggle.HorizontalAlignment = reflow ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            toggle.Margin = reflow ? new Thickness(0, 6, 0, 0) : beside;
        };
    }

    public static double Widest(TextBlock title)
    {
        Typeface face = new(title.FontFamily, title.FontStyle, title.FontWeight, title.FontStretch);
        // Splits on spaces only. Empty or null text gives a width of 0, so the toggle always fits
        // beside it.
        return (title.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                 .Select(w => new FormattedText(
                                     w, System.Globalization.CultureInfo.CurrentUICulture,
                                     title.FlowDirection, face, title.FontSize, Brushes.Black, 1).WidthIncludingTrailingWhitespace)
                                 .DefaultIfEmpty(0).Max();
    }
}
