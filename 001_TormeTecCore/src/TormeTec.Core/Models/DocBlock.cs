namespace TormeTec.Core;

/// <summary>Anything that flows as a block: a paragraph, or a table whose cells are themselves block lists.</summary>
public abstract record DocBlock;

/// <summary>A paragraph: a sequence of runs.</summary>
public sealed record DocParagraph(List<DocInline> Inlines, string Align = "left", bool Rtl = false, int Heading = 0) : DocBlock
{
    /// <summary>All the literal text (no images), for searching, translation, and reading-back.</summary>
    public string Text => string.Concat(Inlines.OfType<DocRun>().Select(r => r.Text));
}

/// <summary>A table. Each cell is a list of blocks (paragraphs and/or nested tables).</summary>
public sealed record DocTable(List<List<List<DocBlock>>> Rows) : DocBlock;

/// <summary>A hard page break (forces the next block onto a new page).</summary>
public sealed record DocPageBreak : DocBlock;
