namespace TormeTec.Core;

// Explicit table grid for the PPTX emitter.
public sealed record SlideTable(List<double> Columns, List<SlideRow> Rows);

/// <summary>
/// Height is one value for the row, shared by all its cells.
/// </summary>
public sealed record SlideRow(double Height, List<SlideCell> Cells);

// Span is the gridSpan count (number of columns this cell occupies).
public sealed record SlideCell(
    List<DocParagraph> Text,
    string? Fill = null,
    string[]? Lines = null,
    int Span = 1
);
