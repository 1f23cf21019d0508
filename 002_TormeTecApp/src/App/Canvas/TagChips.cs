/*
 * Lays out clickable tag chips left to right, wraps them onto a second row and hides any that do
 * not fit, and highlights the tag that matches the current search. Show rebuilds the chips only
 * when the tag list changes, but it recolors them on every call. Measure and arrange both call
 * Places to decide where each chip goes, and arrange hides the overflow. Clicking or key-pressing
 * a chip raises Picked with its tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TormeTec.App.Canvas;

/// Tag chips, wrapped onto up to two rows; the rest overflow. Pick one to filter by it.
internal sealed class TagChips : Panel
{
    public const double ChipHeight = 24, Gap = 6;
    public const int MaxLines = 2;
    bool dark;
    string picked = "";

    public event Action<string>? Picked;

    public bool Dark
    {
        get => dark;
        set
        {
            // A change to Dark re-runs Show with the same tags, so the chips are only recolored,
            // not rebuilt.
            if (dark == value) return;
            dark = value;
            Show(Tags, picked);
        }
    }

    public void Show(IReadOnlyList<string> tags, string searched)
    {
        picked = searched;
        // The comparison is ordered, so the same tags in a new order still cause a rebuild.
        if (!tags.SequenceEqual(Tags))
        {
            Tags = tags.ToList();
            Children.Clear();
            foreach (var t in Tags)
            {
                var label = new TextBlock { Text = t, FontSize = 12.5, FontWeight = FontWeights.Medium, FontFamily = Theme.Ui, VerticalAlignment = VerticalAlignment.Center };
                var chip = new PressBorder
                {
                    Height = ChipHeight,
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(10, 0, 10, 0),
                    Child = label,
                    Cursor = Cursors.Hand,
                    Tag = t,
                    ToolTip = t.StartsWith('@') ? "Show the shots that mention " + t : "Show the shots tagged " + t
                };
                AutomationProperties.SetName(chip, chip.ToolTip as string);
                var chosen = t;
                chip.MouseLeftButtonUp += (_, e) => { Picked?.Invoke(chosen); e.Handled = true; };
                KeyboardReach.Press(chip, () => Picked?.Invoke(chosen));
                Children.Add(chip);
            }
        }
        foreach (var c in Children.OfType<Border>())
        {
            // Matching ignores case, so a search for work lights the chip Work.
            bool on = string.Equals((string?)c.Tag, picked, StringComparison.OrdinalIgnoreCase);
            c.Background = on ? new SolidColorBrush(Color.FromRgb(10, 132, 255)) : new SolidColorBrush(Dark ? Color.FromArgb(31, 255, 255, 255) : Color.FromArgb(18, 0, 0, 0));
            ((TextBlock)c.Child!).Foreground = on ? Brushes.White : new SolidColorBrush(Dark ? Color.FromRgb(229, 229, 234) : Color.FromRgb(56, 56, 56));
        }
        Visibility = Tags.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        InvalidateMeasure();
    }

    /// Where each chip goes. Null when it does not fit, which is the overflow.
    List<Rect?> Places(double width)
    {
        var places = new List<Rect?>();
        double x = 0;
        int row = 0;
        bool overflow = false;
        foreach (UIElement c in Children)
        {
            var w = c.DesiredSize.Width;
            // A chip that would pass the right edge starts a new row, unless it is the first chip
            // in its row. With width 100 and chips 40 wide, the first chip goes at x 0 and the
            // second at 46. The third would end at 132, so it moves to row 1 at y 30.
            if (!overflow && x > 0 && x + w > width) { row++; x = 0; }
            // Once one chip overflows, every later chip overflows too, even a small one, so the
            // order is kept. A chip wider than the whole width also overflows.
            if (overflow || row >= MaxLines || w > width) { overflow = true; places.Add(null); continue; }
            places.Add(new Rect(x, row * (ChipHeight + Gap), w, ChipHeight));
            x += w + Gap;
        }
        return places;
    }

    protected override Size MeasureOverride(Size available)
    {
        foreach (UIElement c in Children) c.Measure(new Size(double.PositiveInfinity, ChipHeight));
        // With no width limit, 1000 is used so the chips still wrap.
        var w = double.IsInfinity(available.Width) ? 1000 : available.Width;
        var used = Places(w).OfType<Rect>().ToList();
        // The height is the lowest used bottom: 24 for one row and 54 for two.
        return used.Count == 0 ? new Size(0, 0) : new Size(w, used.Max(r => r.Bottom));
    }

    protected override Size ArrangeOverride(Size size)
    {
        var places = Places(size.Width);
        for (int i = 0; i < Children.Count; i++)
        {
            var p = places[i];
            // Hidden, unlike Collapsed, keeps each chip's desired size, so the next measure can
            // still place the chip when more room appears.
            Children[i].Visibility = p == null ? Visibility.Hidden : Visibility.Visible;
            // Hidden ones go to 0,0 at size 0
            Children[i].Arrange(p ?? new Rect(0, 0, 0, 0));
        }
        return size;
    }

    /// The chips shown just now.
    public IReadOnlyList<string> Shown => Children.OfType<Border>().Where(c => c.Visibility == Visibility.Visible).Select(c => (string)c.Tag!).ToList();

    public void PickForTest(string tag) => Picked?.Invoke(Tags.First(t => t == tag));

    public IReadOnlyList<string> Tags { get; private set; } = Array.Empty<string>();
}
