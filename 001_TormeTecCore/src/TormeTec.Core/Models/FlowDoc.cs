namespace TormeTec.Core;

/// <summary>A whole flow document: its blocks and the default body size and font.</summary>
public sealed record FlowDoc(List<DocBlock> Blocks, double BodySize = 11, string BodyFont = "Calibri")
{
    /// <summary>Every paragraph in order, descending into tables, for reading back and translation.</summary>
    public static IEnumerable<DocParagraph> Flatten(IEnumerable<DocBlock> blocks)
    {
        foreach (var b in blocks)
        {
            // Page breaks yield nothing.
            switch (b)
            {
                case DocParagraph p: yield return p; break;
                case DocTable t:
                    // Cells are read row by row, left to right, recursing so nested-table
                    // paragraphs come out in document order.
                    foreach (var p in t.Rows.SelectMany(r => r).SelectMany(Flatten)) yield return p;
                    break;
            }
        }
    }

    public string Text => string.Join("\n", Flatten(Blocks).Select(p => p.Text));
}
