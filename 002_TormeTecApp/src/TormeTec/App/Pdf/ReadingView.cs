using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TormeTec.Core;

namespace TormeTec.App.Pdf;

/// <summary>
/// What shows the moment a document is dropped, while it is read into pages: its name, that its pages
/// are being got ready, a spinner, and a Cancel that stops the read. Drawn on the import panel's own
/// lightbox, so the pages arrive in the same place.
/// </summary>
internal sealed class ReadingView : Grid
{
    private readonly Grid inside = new() { ClipToBounds = true };
    private double bottom = PdfImportView.Corner;

    public ReadingView(string name, ImportKind kind)
    {
        PdfImportView.Lightbox(inside, new System.Windows.Controls.Canvas { IsHitTestVisible = false });

        var column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(40) };
        var title = new TextBlock
        {
            Text = name, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            FontFamily = Canvas.Theme.Ui, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        column.Children.Add(title);
        Words = new TextBlock
        {
            Text = kind.Getting(), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = PdfImportView.White(0.8),
            FontFamily = Canvas.Theme.Ui, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 18),
        };
        AutomationProperties.SetLiveSetting(Words, AutomationLiveSetting.Polite);
        column.Children.Add(Words);
        Spinner = new ProgressBar
        {
            IsIndeterminate = true, Width = 220, Height = 4, BorderThickness = new Thickness(0),
            Foreground = new SolidColorBrush(PdfImportView.Butter), Background = PdfImportView.White(0.16),
        };
        AutomationProperties.SetName(Spinner, kind.Getting());
        column.Children.Add(Spinner);
        CancelButton = PdfImportView.Glass("Cancel", () => Cancelled?.Invoke());
        CancelButton.HorizontalAlignment = HorizontalAlignment.Center;
        CancelButton.Margin = new Thickness(0, 24, 0, 0);
        AutomationProperties.SetHelpText(CancelButton, "Stops reading " + name);
        column.Children.Add(CancelButton);
        inside.Children.Add(column);

        Card = new Border
        {
            CornerRadius = new CornerRadius(PdfImportView.Corner), Child = inside,
            Background = new SolidColorBrush(PdfImportView.Deep),
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.35, Direction = 270 },
        };
        inside.SizeChanged += (_, e) => inside.Clip = Rounded(new Rect(e.NewSize));
        Children.Add(Card);
        AutomationProperties.SetName(this, "Reading " + name);
        KeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Escape) return;
            Cancelled?.Invoke();
            e.Handled = true;
        };
    }

    /// <summary>What is happening, in words.</summary>
    public TextBlock Words { get; }

    /// <summary>Turns while the document is read.</summary>
    public ProgressBar Spinner { get; }

    public Button CancelButton { get; }

    public Border Card { get; }

    /// <summary>Cancel or Esc: the read is stopped.</summary>
    public Action? Cancelled { get; set; }

    /// <summary>Fills a window this size, square on top and rounded only at the bottom, without a shadow.</summary>
    public void FillWindow(double width, double height, double corner)
    {
        bottom = corner;
        Card.Width = Math.Max(0, width);
        Card.Height = Math.Max(0, height);
        Card.CornerRadius = new CornerRadius(0, 0, corner, corner);
        Card.Effect = null;
        if (inside.ActualWidth > 0) inside.Clip = Rounded(new Rect(0, 0, inside.ActualWidth, inside.ActualHeight));
    }

    private Geometry Rounded(Rect r)
    {
        if (Card.Effect != null) return new RectangleGeometry(r, PdfImportView.Corner, PdfImportView.Corner);
        var b = Math.Min(bottom, Math.Min(r.Width, r.Height) / 2);
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(r.Left, r.Top), true, true);
            c.LineTo(new Point(r.Right, r.Top), true, false);
            c.LineTo(new Point(r.Right, r.Bottom - b), true, false);
            c.ArcTo(new Point(r.Right - b, r.Bottom), new Size(b, b), 0, false, SweepDirection.Clockwise, true, false);
            c.LineTo(new Point(r.Left + b, r.Bottom), true, false);
            c.ArcTo(new Point(r.Left, r.Bottom - b), new Size(b, b), 0, false, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        return g;
    }
}

/// <summary>The window holding the reading view, over the window the document was dropped on.</summary>
internal sealed class ReadingWindow : OverWindow
{
    public ReadingView View { get; }

    public ReadingWindow(Window? over, ReadingView view)
        : base(over, "Reading", view)
    {
        View = view;
    }

    /// <summary>The window it covered closed: nothing is left to read into.</summary>
    protected override void Gone() => View.Cancelled?.Invoke();

    protected override void Fill(double width, double height, double corner) => View.FillWindow(width, height, corner);
}
