using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TormeTec.App.Pdf;

/// <summary>
/// One place in the import bar's "Import into" list: the project's name, and a quieter "shared" after
/// a project other people work in. Shows the <see cref="PdfImport.Place"/> it is given as its data.
/// </summary>
internal sealed class PlaceLabel : TextBlock
{
    public PlaceLabel()
    {
        FontFamily = Canvas.Theme.Ui;
        VerticalAlignment = VerticalAlignment.Center;
        TextTrimming = TextTrimming.CharacterEllipsis;
        DataContextChanged += (_, _) => Show();
    }

    private void Show()
    {
        Inlines.Clear();
        if (DataContext is not PdfImport.Place place) return;
        Inlines.Add(new Run(place.Name));
        if (place.Shared)
            Inlines.Add(new Run("  shared") { FontSize = FontSize * 0.85, Foreground = PdfImportView.White(0.6) });
        AutomationProperties.SetName(this, place.Shown);
        ToolTip = place.Shown;
    }
}
