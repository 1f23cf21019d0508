namespace TormeTec.Core;

/// <summary>An element on a slide: its position and size, its text, and an optional picture, fill, text anchor
/// and table.</summary>
public sealed record SlideItem(double X, double Y, double Width, double Height, List<DocParagraph> Text,
    byte[]? Picture = null, string? Fill = null, string Anchor = "top", SlideTable? Table = null)
{
    /// <summary>All text on the item, including every table cell, for reading-back.</summary>
    public IEnumerable<DocParagraph> AllText => Table is null
        ? Text : Text.Concat(Table.Rows.SelectMany(r => r.Cells).SelectMany(c => c.Text));
}

/// <summary>A gradient fill (linear, or radial when Radial) or a picture fill.</summary>
/// <param name="Picture">Optional picture bytes for a picture fill.</param>
public sealed record SlideFill(List<(double Position, string Color)>? Stops = null, double Angle = 0,
    bool Radial = false, byte[]? Picture = null);
