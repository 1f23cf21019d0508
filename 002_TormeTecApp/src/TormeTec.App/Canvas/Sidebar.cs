using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace TormeTec.App.Canvas;

/// <summary>The sidebar's pieces, made in code the way Theme draws: the button templates every
/// card and row shares, the glyphs, the key caps over the shortcuts, the round tool buttons and
/// the colour swatches. A round button or a swatch keeps how it was asked to look, so
/// <see cref="Repaint"/> can bring it up to date when the theme or the pick changes.</summary>
internal static class Sidebar
{
    /// <summary>How a round button or a swatch is drawn again: what it shows, in which theme, and
    /// whether it is the one picked.</summary>
    sealed record Look(Func<Theme> Theme, Func<bool> On, Func<Color, UIElement>? Glyph, Color? Swatch);

    static readonly Dictionary<Button, Look> looks = new();

    /// <summary>Nothing but the content: a button that draws no chrome of its own.</summary>
    public static ControlTemplate PlainTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        root.AppendChild(Presenter());
        return new ControlTemplate(typeof(Button)) { VisualTree = root };
    }

    /// <summary>The content on a soft rounded plate that shows under the mouse and deepens while
    /// pressed.</summary>
    public static ControlTemplate HoverTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Border), "plate");
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        root.AppendChild(Presenter());
        var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
        Light(template, UIElement.IsMouseOverProperty, Color.FromArgb(20, 128, 128, 128));
        Light(template, Button.IsPressedProperty, Color.FromArgb(40, 128, 128, 128));
        Dim(template);
        return template;
    }

    /// <summary>A pill: the content in a capsule with a hairline, the text at the size given.</summary>
    public static ControlTemplate PillTemplate(double textSize)
    {
        var root = new FrameworkElementFactory(typeof(Border), "plate");
        root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        root.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(999));
        root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        root.SetValue(TextElement.FontSizeProperty, textSize);
        root.SetValue(TextElement.FontFamilyProperty, Theme.Ui);
        root.AppendChild(Presenter());
        var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
        var hot = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hot.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "plate"));
        template.Triggers.Add(hot);
        var pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.7, "plate"));
        template.Triggers.Add(pressed);
        Dim(template);
        return template;
    }

    /// <summary>The thin scroll bars that show while scrolling: the one template the sidebar and
    /// the rail share.</summary>
    public static ControlTemplate OverlayScrollTemplate() => MacScroll.Template();

    static FrameworkElementFactory Presenter()
    {
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        return content;
    }

    static void Light(ControlTemplate template, DependencyProperty when, Color tint)
    {
        var trigger = new Trigger { Property = when, Value = true };
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, Theme.B(tint), "plate"));
        template.Triggers.Add(trigger);
    }

    static void Dim(ControlTemplate template)
    {
        var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
        template.Triggers.Add(off);
    }

    /// <summary>A symbol from the icon font, in one colour.</summary>
    public static TextBlock Glyph(string glyph, Color ink, double size) => new()
    {
        Text = glyph,
        FontFamily = Theme.Icons,
        FontSize = size,
        Foreground = Theme.B(ink),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center,
    };

    /// <summary>A small capital heading over a group of the sidebar's rows.</summary>
    public static TextBlock Heading(string text, Theme t) => new()
    {
        Text = text,
        FontFamily = Theme.Ui,
        FontSize = 10.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = Theme.B(t.Secondary),
        Margin = new Thickness(2, 8, 0, 4),
    };

    /// <summary>A menu item added to the menu, in the sidebar's type.</summary>
    public static MenuItem Item(string text, ItemsControl menu)
    {
        var item = new MenuItem { Header = text, FontFamily = Theme.Ui };
        menu.Items.Add(item);
        return item;
    }

    /// <summary>A key cap as the shortcuts draw it: raised, with its edge and its shade.</summary>
    static Border Key(string key, Theme t, double height, double textSize, double corner) => new()
    {
        MinWidth = height,
        Height = height,
        Padding = new Thickness(Math.Round(height / 4), 0, Math.Round(height / 4), 0),
        CornerRadius = new CornerRadius(corner),
        BorderThickness = new Thickness(0.5, 0.5, 0.5, 1.5),
        BorderBrush = Theme.B(t.KeyStroke),
        Background = new LinearGradientBrush(t.KeyLight, t.KeyBase, 90),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = key,
            FontFamily = Theme.Ui,
            FontSize = textSize,
            Foreground = Theme.B(t.KeyInk),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>The small cap beside a command row: a modifier such as Ctrl.</summary>
    public static Border SmallKey(string key, Theme t)
    {
        var cap = Key(key, t, Theme.KeyHeight, SidebarLook.KeySize, Theme.KeyCorner);
        cap.Margin = new Thickness(Theme.KeyGap, 0, 0, 0);
        return cap;
    }

    /// <summary>The larger cap a tip or a shortcut list shows.</summary>
    public static Border BigKey(string key, Theme t)
    {
        var cap = Key(key, t, Theme.KeyHeight + 5, Theme.KeySize, Theme.KeyCorner + 1);
        cap.Margin = new Thickness(Theme.KeyGap, 0, 0, 0);
        return cap;
    }

    /// <summary>A cap set in a line of text, as tall as the text around it.</summary>
    public static Border InlineKey(string key, Theme t, double textSize)
    {
        var cap = Key(key, t, Math.Round(textSize * 1.6), textSize * 0.92, Theme.KeyCorner);
        cap.Margin = new Thickness(0);
        // Sits on the line of the text beside it.
        cap.RenderTransform = new TranslateTransform(0, Math.Round(textSize * 0.3));
        return cap;
    }

    /// <summary>
    /// A round tool button: the glyph drawn in the theme's ink, on the accent when it is on.
    /// The button remembers how it was asked to look, so <see cref="Repaint"/> redraws it.
    /// </summary>
    public static Button Round(Func<Color, UIElement> glyph, double size, Func<Theme> theme, Func<bool>? on = null)
    {
        var button = new Button
        {
            Width = size, Height = size,
            Template = RoundTemplate(size),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Focusable = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        looks[button] = new Look(theme, on ?? (() => false), glyph, null);
        Repaint(button);
        return button;
    }

    /// <summary>A colour to pick: a dot of it, ringed in the accent while it is the one picked.</summary>
    public static Button Swatch(Color color, Func<Theme> theme, Func<bool> picked)
    {
        var button = new Button
        {
            Width = 26, Height = 26,
            Template = RoundTemplate(26),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(2),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = null,
        };
        looks[button] = new Look(theme, picked, null, color);
        Repaint(button);
        return button;
    }

    /// <summary>Draw a round button or a swatch again from what it was made with. A button the
    /// sidebar did not make is left as it is.</summary>
    public static void Repaint(Button button)
    {
        if (!looks.TryGetValue(button, out var look)) return;
        var t = look.Theme();
        var on = look.On();
        if (look.Swatch is { } color)
        {
            button.Background = Brushes.Transparent;
            button.BorderBrush = on ? Theme.B(t.Accent) : Brushes.Transparent;
            button.Content = new Ellipse
            {
                Width = 16, Height = 16,
                Fill = Theme.B(color),
                Stroke = Theme.B(t.Hairline),
                StrokeThickness = 0.5,
            };
            return;
        }
        button.Background = on ? Theme.B(t.Accent) : Brushes.Transparent;
        button.BorderBrush = Brushes.Transparent;
        button.Content = look.Glyph!(on ? Colors.White : t.Label);
    }

    static ControlTemplate RoundTemplate(double size)
    {
        var root = new FrameworkElementFactory(typeof(Border), "plate");
        root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        root.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(size / 2));
        root.AppendChild(Presenter());
        var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
        var pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.75, "plate"));
        template.Triggers.Add(pressed);
        var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        over.Setters.Add(new Setter(UIElement.OpacityProperty, 0.9, "plate"));
        template.Triggers.Add(over);
        Dim(template);
        return template;
    }

    // The tools' symbols, drawn as paths so they take any ink.

    static Path Drawn(string data, Color ink, bool fill = false, double stroke = 1.6) => new()
    {
        Data = Geometry.Parse(data),
        Stroke = fill ? null : Theme.B(ink),
        Fill = fill ? Theme.B(ink) : null,
        StrokeThickness = stroke,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        Width = SidebarLook.IconGlyph,
        Height = SidebarLook.IconGlyph,
        Stretch = Stretch.None,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>The arrow tool: a curved shaft with its head.</summary>
    public static UIElement CurvedArrow(Color ink) => new Grid
    {
        Width = SidebarLook.IconGlyph, Height = SidebarLook.IconGlyph,
        Children =
        {
            Drawn("M 2,14 C 3,7 7,4 13,3", ink),
            Drawn("M 8.5,1.5 L 14,3 L 11,7.5", ink),
        },
    };

    /// <summary>The box tool: a rounded rectangle.</summary>
    public static UIElement BoxIcon(Color ink) => Drawn("M 4,2 H 12 A 2,2 0 0 1 14,4 V 12 A 2,2 0 0 1 12,14 H 4 A 2,2 0 0 1 2,12 V 4 A 2,2 0 0 1 4,2 Z", ink);

    /// <summary>The redaction tool: a chequered square.</summary>
    public static UIElement RedactIcon(Color ink) => new Grid
    {
        Width = SidebarLook.IconGlyph, Height = SidebarLook.IconGlyph,
        Children =
        {
            Drawn("M 3,2 H 13 A 1,1 0 0 1 14,3 V 13 A 1,1 0 0 1 13,14 H 3 A 1,1 0 0 1 2,13 V 3 A 1,1 0 0 1 3,2 Z", ink, stroke: 1.2),
            Drawn("M 2,2 H 6 V 6 H 2 Z M 10,2 H 14 V 6 H 10 Z M 6,6 H 10 V 10 H 6 Z M 2,10 H 6 V 14 H 2 Z M 10,10 H 14 V 14 H 10 Z", ink, fill: true),
        },
    };

    /// <summary>The spotlight: a lit circle with the dark around it.</summary>
    public static UIElement SpotlightIcon(Color ink) => new Grid
    {
        Width = SidebarLook.IconGlyph, Height = SidebarLook.IconGlyph,
        Children =
        {
            Drawn("M 1,1 H 15 V 15 H 1 Z", ink, stroke: 1.2),
            Drawn("M 8,4 A 4,4 0 1 1 7.99,4 Z", ink),
        },
    };

    /// <summary>The magnifier: a lens and its handle.</summary>
    public static UIElement MagnifierIcon(Color ink) => new Grid
    {
        Width = SidebarLook.IconGlyph, Height = SidebarLook.IconGlyph,
        Children =
        {
            Drawn("M 7,2 A 5,5 0 1 1 6.99,2 Z", ink),
            Drawn("M 10.6,10.6 L 14.5,14.5", ink, stroke: 2),
        },
    };
}
