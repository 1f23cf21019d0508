/*
 * Turns Word (.docx), OpenDocument text (.odt), PowerPoint (.pptx) and Excel (.xlsx) packages into
 * plain data records by opening each as a zip and parsing its XML parts with LINQ to XML. Each of
 * the four document readers opens the caller's stream read-only with leaveOpen set and loads its
 * root part through Xml. The OOXML readers also map relationship ids to entry paths with Rels and
 * Resolve before walking the markup. Word and ODT bodies become a flat list of paragraph, table
 * and page-break blocks, slides become positioned items measured in points, and sheets become
 * padded string grids. Picture bytes come through Bytes, which refuses oversized entries. State is
 * not kept between calls: apart from the namespace constants and size limits, everything lives in
 * locals passed down the recursion.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace TormeTec.Core;

/// <summary>Word / OpenDocument / PowerPoint / Excel → plain data, so documents can be previewed
/// and thumbnailed on machines where the Office suite isn't installed.
///
/// Covers headings, bold/italic/size/color, alignment, embedded images and tables in documents;
/// text boxes, pictures, tables and backgrounds in slides, in deck order; a flattened grid per
/// visible sheet. Throws InvalidDataException when a required part is missing.</summary>
public static class OfficeXml
{
    /// <summary>
    /// One point is 12,700 EMUs (914,400 per inch divided by 72), so every EMU offset, extent and
    /// width divides by this; e.g. cx=9144000 gives 720 pt.
    /// </summary>
    private const double EmuPerPoint = 12700.0;

    /// <summary>
    /// OOXML namespaces: W for the Word body and styles, R for relationship-id attributes such as
    /// r:embed and r:id, A for DrawingML (blips, xfrm, colours, text runs), WP for Word drawing
    /// extents, P for slides and the presentation, S for workbook and sheet markup, PR for the
    /// .rels parts themselves.
    /// </summary>
    private static readonly XNamespace
        W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main",
        R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships",
        A = "http://schemas.openxmlformats.org/drawingml/2006/main",
        WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing",
        P = "http://schemas.openxmlformats.org/presentationml/2006/main",
        S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main",
        PR = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>Largest grid kept per sheet; rows and columns past these are dropped.</summary>
    public const int MaxRows = 5000, MaxColumns = 40;

    /// <summary>
    /// OpenDocument namespaces used by the ODT reader; XLink carries image hrefs, Svg carries frame
    /// sizes and Fo carries character and paragraph formatting attributes.
    /// </summary>
    private static readonly XNamespace
        OfficeNs = "urn:oasis:names:tc:opendocument:xmlns:office:1.0",
        TextNs = "urn:oasis:names:tc:opendocument:xmlns:text:1.0",
        TableNs = "urn:oasis:names:tc:opendocument:xmlns:table:1.0",
        DrawNs = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0",
        XLink = "http://www.w3.org/1999/xlink",
        Svg = "urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0",
        Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0",
        StyleNs = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";

    /// <summary>
    /// Zip entry names have no leading slash, so one is trimmed before lookup.
    /// </summary>
    private static XDocument? Xml(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path.TrimStart('/'));
        // A missing entry gives null rather than an exception, so each caller decides whether
        // absence is fatal (throw) or ignorable; malformed XML still throws from XDocument.Load.
        if (entry is null) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    private static byte[]? Bytes(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path.TrimStart('/'));
        // Entries whose declared uncompressed length exceeds 64 MiB (64L << 20 = 67,108,864 bytes)
        // give null, the same result as a missing entry, so callers just skip them.
        if (entry is null || entry.Length > 64L << 20) return null;
        using var stream = entry.Open();
        // Copied through a MemoryStream so the whole entry comes back as one array.
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>Relationship id → zip entry path (source part's own rels, folder-relative).
    /// Internal targets only.</summary>
    private static Dictionary<string, string> Rels(ZipArchive zip, string part)
    {
        // For part word/document.xml, dir is "word" and the rels part is
        // word/_rels/document.xml.rels. A part at the zip root has an empty dir, so the leading
        // slash is trimmed. Backslashes from Path.GetDirectoryName are turned into forward slashes
        // to match zip names.
        var dir = Path.GetDirectoryName(part)?.Replace('\\', '/') ?? "";
        var doc = Xml(zip, $"{dir}/_rels/{Path.GetFileName(part)}.rels".TrimStart('/'));
        var map = new Dictionary<string, string>();
        // With no rels part, or an empty one, an empty map comes back, so every later lookup
        // simply misses.
        if (doc?.Root is null) return map;
        foreach (var rel in doc.Root.Elements(PR + "Relationship"))
        {
            var id = (string?)rel.Attribute("Id");
            var target = (string?)rel.Attribute("Target");
            // External targets such as hyperlinks point outside the package and cannot resolve to
            // an entry, so they are skipped, as are entries lacking Id or Target; a repeated Id
            // keeps the last target.
            if (id is null || target is null || (string?)rel.Attribute("TargetMode") == "External") continue;
            map[id] = Resolve(dir, target);
        }
        return map;
    }

    /// <summary>
    /// Joins a relationship target to the source part's folder and normalises it: "." and empty
    /// segments drop, ".." pops one segment but never past the root. E.g. dir "ppt/slides" with
    /// target "../media/image1.png" gives "ppt/media/image1.png"; a target starting with '/' is
    /// package-absolute and only loses the slash.
    /// </summary>
    private static string Resolve(string dir, string target)
    {
        if (target.StartsWith('/')) return target.TrimStart('/');
        var parts = (dir.Length > 0 ? dir + "/" + target : target).Split('/').ToList();
        var stack = new List<string>();
        foreach (var part in parts)
        {
            if (part == "..") { if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); }
            else if (part != "." && part.Length > 0) stack.Add(part);
        }
        return string.Join("/", stack);
    }

    /// <summary>
    /// Parses with the invariant culture so "10.5" reads the same on every machine; null, empty or
    /// unparseable text returns fallback, which lets attribute reads chain straight from (string?)
    /// casts.
    /// </summary>
    private static double Num(string? s, double fallback = 0)
        => double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>`<w:b/>` and friends are switches unless an @w:val says otherwise.</summary>
    private static bool On(XElement? e, XNamespace ns)
        => e is not null && (string?)e.Attribute(ns + "val") is not ("0" or "false" or "none" or "off");

    // WORD — WordprocessingML

    public static FlowDoc ReadDocx(Stream file)
    {
        // leaveOpen is true, so disposing the archive leaves the caller's stream open.
        using var zip = new ZipArchive(file, ZipArchiveMode.Read, true);
        var path = "word/document.xml";
        // Only the main document part is required; styles.xml is optional and its absence keeps
        // the defaults below.
        var root = Xml(zip, path) ?? throw new InvalidDataException("no word/document.xml");
        var rels = Rels(zip, path);

        // Defaults used when styles.xml supplies no document defaults: 11 pt Calibri.
        var docDefaultSize = 11.0;
        var docDefaultFont = "Calibri";
        // styleId → (default size pt, bold, outline level 1..6 or 0 for a normal paragraph)
        var styles = new Dictionary<string, (double? Size, bool Bold, int Outline)>();
        var styleDoc = Xml(zip, "word/styles.xml");
        if (styleDoc?.Root is { } sroot)
        {
            // Document-wide run defaults live under docDefaults/rPrDefault/rPr.
            var dd = sroot.Element(W + "docDefaults")?.Element(W + "rPrDefault")?.Element(W + "rPr");
            var sz = (string?)dd?.Element(W + "sz")?.Attribute(W + "val");
            // w:sz is in half-points, so sz=24 means 12 pt; an unparseable value falls back to 22
            // half-points, i.e. 11 pt.
            if (sz is not null) docDefaultSize = Num(sz, 22) / 2;
            // Only the ascii font slot is read.
            if ((string?)dd?.Element(W + "rFonts")?.Attribute(W + "ascii") is { } f0) docDefaultFont = f0;
            foreach (var style in sroot.Elements(W + "style"))
            {
                var id = (string?)style.Attribute(W + "styleId");
                // A style without a styleId cannot be referenced by pStyle, so it is skipped; a
                // duplicate id overwrites the earlier entry.
                if (id is null) continue;
                var rPr = style.Element(W + "rPr");
                var size = (string?)rPr?.Element(W + "sz")?.Attribute(W + "val");
                // Only the style's own rPr is read. Size stays null when that rPr sets none, and
                // bold goes through On, so <w:b w:val="0"/> counts as off.
                styles[id] = (size is null ? (double?)null : Num(size) / 2, On(rPr?.Element(W + "b"), W),
                    HeadingOf(id, (string?)style.Element(W + "name")?.Attribute(W + "val")));
            }
        }

        // A document part without w:body is treated as malformed.
        var body = root.Root?.Element(W + "body") ?? throw new InvalidDataException("no body");
        var blocks = new List<DocBlock>();
        // Top-level children are visited in document order; sectPr and other unrecognised elements
        // produce nothing in WordBlock.
        foreach (var e in body.Elements()) WordBlock(e, blocks, zip, rels, styles);
        return new FlowDoc(blocks, docDefaultSize, docDefaultFont);
    }

    /// <summary>-1 = Title (rendered larger), 0 = Normal, 1..6 = Heading N (Heading 7..9 count
    /// as 6). Keyed on the display name when there is one, else on the styleId.</summary>
    private static int HeadingOf(string id, string? name)
    {
        // Spaces are removed and case folded, so display name "heading 2" and styleId "Heading2"
        // both give key "heading2" and level 2. "Heading 8" gives 6, while "heading10" and
        // "headingX" give 0.
        var key = (name ?? id).Replace(" ", "").ToLowerInvariant();
        if (key == "title") return -1;
        if (key.StartsWith("heading", StringComparison.Ordinal)
            && int.TryParse(key.Substring("heading".Length), out var n) && n is >= 1 and <= 9)
            return Math.Min(n, 6);
        return 0;
    }

    /// <summary>
    /// Dispatches one body-level element. Paragraphs go to WordParagraph, tables are rebuilt as
    /// rows of cells in which each cell is its own block list, and content controls are unwrapped;
    /// anything else is dropped.
    /// </summary>
    private static void WordBlock(XElement e, List<DocBlock> into, ZipArchive zip,
        Dictionary<string, string> rels, Dictionary<string, (double? Size, bool Bold, int Outline)> styles)
    {
        if (e.Name == W + "p") { WordParagraph(e, into, zip, rels, styles); return; }
        if (e.Name == W + "tbl")
        {
            var rows = new List<List<List<DocBlock>>>();
            // Only direct w:tr children are taken here; rows of a nested table are reached when
            // the recursive call below meets that table's own w:tbl inside a cell.
            foreach (var tr in e.Elements(W + "tr"))
            {
                var cells = new List<List<DocBlock>>();
                foreach (var tc in tr.Elements(W + "tc"))
                {
                    var cell = new List<DocBlock>();
                    // Recursion treats cell paragraphs, nested tables and content controls exactly
                    // as the body does.
                    foreach (var c in tc.Elements()) WordBlock(c, cell, zip, rels, styles);
                    // A page break inside a cell cannot split the table, so any DocPageBreak
                    // produced by the cell's paragraphs is removed.
                    cell.RemoveAll(b => b is DocPageBreak);
                    cells.Add(cell);
                }
                // Rows with no cells and tables with no rows are dropped, so a DocTable added here
                // always has at least one non-empty row.
                if (cells.Count > 0) rows.Add(cells);
            }
            if (rows.Count > 0) into.Add(new DocTable(rows));
            return;
        }
        // w:sdt content controls wrap ordinary blocks (TOC entries, form sections)
        if (e.Name == W + "sdt")
            foreach (var c in e.Element(W + "sdtContent")?.Elements() ?? Enumerable.Empty<XElement>())
                WordBlock(c, into, zip, rels, styles);
    }

    /// <summary>
    /// Turns one w:p into zero or more DocParagraph blocks plus page breaks. An explicit page break
    /// splits the paragraph at that point, and each run inherits size and bold from the paragraph
    /// style when it sets none itself.
    /// </summary>
    private static void WordParagraph(XElement p, List<DocBlock> into, ZipArchive zip,
        Dictionary<string, string> rels, Dictionary<string, (double? Size, bool Bold, int Outline)> styles)
    {
        var pPr = p.Element(W + "pPr");
        var styleId = (string?)pPr?.Element(W + "pStyle")?.Attribute(W + "val");
        // A pStyle missing from styles.xml still gets a heading level from its id, e.g. "Heading1"
        // gives 1, but no base size or bold.
        var (baseSize, baseBold, outline) = styleId is not null && styles.TryGetValue(styleId, out var look)
            ? look : (null, false, styleId is null ? 0 : HeadingOf(styleId, null));
        var jc = (string?)pPr?.Element(W + "jc")?.Attribute(W + "val");
        var rtl = On(pPr?.Element(W + "bidi"), W);
        // start and end are logical and swap under bidi, so "end" in a right-to-left paragraph is
        // left. both and distribute become justify, and a missing jc means start: left, or right
        // when bidi is on.
        var align = jc switch
        {
            "center" => "center", "right" => "right", "left" => "left",
            "end" => rtl ? "left" : "right", "start" => rtl ? "right" : "left",
            "both" or "distribute" => "justify", _ => rtl ? "right" : "left"
        };
        // pageBreakBefore emits a DocPageBreak ahead of the paragraph's own block.
        if (On(pPr?.Element(W + "pageBreakBefore"), W)) into.Add(new DocPageBreak());

        var inlines = new List<DocInline>();
        // Flush closes the current paragraph. ToList snapshots the inlines so the Clear that
        // follows does not empty the emitted list. force emits the paragraph even when it has no
        // inlines.
        void Flush(bool force)
        {
            if (inlines.Count > 0 || force) into.Add(new DocParagraph(inlines.ToList(), align, rtl, outline));
            inlines.Clear();
        }
        // hasText records whether any w:t or picture was seen, which decides at the end whether an
        // empty paragraph must still be emitted.
        var hasText = false;
        // Descendants rather than Elements, so runs nested inside hyperlinks and other wrappers
        // are included.
        foreach (var r in p.Descendants(W + "r"))
        {
            if (r.Ancestors(W + "txbxContent").Any()) continue; // text-box frames flow as their own paragraphs nearby
            var rPr = r.Element(W + "rPr");
            var size = (string?)rPr?.Element(W + "sz")?.Attribute(W + "val");
            // A run's own size in half-points overrides the style size; e.g. sz=28 gives 14 pt.
            var fontSize = size is null ? baseSize : Num(size) / 2;
            // An explicit w:b on the run wins, including w:val="0" turning off a bold style;
            // without one the style's bold applies. Italic has no style fallback.
            var bold = rPr?.Element(W + "b") is { } b ? On(b, W) : baseBold;
            var italic = On(rPr?.Element(W + "i"), W);
            // Any underline value other than "none" counts as underlined.
            var underline = (string?)rPr?.Element(W + "u")?.Attribute(W + "val") is { } u && u != "none";
            // Only six-character hex values are kept; "auto" and anything else give null.
            var color = (string?)rPr?.Element(W + "color")?.Attribute(W + "val") is { Length: 6 } c ? c : null;
            var font = (string?)rPr?.Element(W + "rFonts")?.Attribute(W + "ascii");

            foreach (var node in r.Elements())
            {
                if (node.Name == W + "t")
                {
                    inlines.Add(new DocRun(node.Value, bold, italic, underline, fontSize, color, font));
                    hasText = true;
                }
                else if (node.Name == W + "tab") inlines.Add(new DocRun("\t", bold, italic, underline, fontSize, color, font));
                else if (node.Name == W + "br" || node.Name == W + "cr")
                {
                    // A page break first flushes what came before it (Flush(false) writes nothing
                    // when no inlines were collected), then emits the break. Later runs carry on
                    // into a new block with the same paragraph properties. Other w:br and w:cr
                    // become a line break inside the paragraph.
                    if ((string?)node.Attribute(W + "type") == "page") { Flush(false); into.Add(new DocPageBreak()); }
                    else inlines.Add(new DocLineBreak());
                }
                else if (node.Name == W + "drawing")
                    if (WordPicture(node, zip, rels) is { } pic) { inlines.Add(pic); hasText = true; }
            }
        }
        // Leftover inlines are flushed, and a paragraph with no text at all, such as an empty
        // line, still yields an empty DocParagraph. Worked case: text, then a page break, then
        // nothing gives a paragraph and a break with no trailing paragraph, because hasText is
        // true and inlines is empty.
        if (inlines.Count > 0 || !hasText) Flush(true);
    }

    /// <summary>
    /// Takes the first a:blip's r:embed id, maps it through the part's rels to a zip path, and
    /// sizes the picture from wp:extent in EMUs; e.g. cx=1905000 gives 150 pt. An unmapped id, a
    /// missing or oversized entry, or a zero or absent extent gives null, and the drawing is
    /// skipped.
    /// </summary>
    private static DocPicture? WordPicture(XElement drawing, ZipArchive zip, Dictionary<string, string> rels)
    {
        var rid = (string?)drawing.Descendants(A + "blip").FirstOrDefault()?.Attribute(R + "embed");
        if (rid is null || !rels.TryGetValue(rid, out var path) || Bytes(zip, path) is not { } data) return null;
        var ext = drawing.Descendants(WP + "extent").FirstOrDefault();
        var w = Num((string?)ext?.Attribute("cx")) / EmuPerPoint;
        var h = Num((string?)ext?.Attribute("cy")) / EmuPerPoint;
        return w > 0 && h > 0 ? new DocPicture(data, w, h) : null;
    }

    // ODT — OpenDocument Text

    public static FlowDoc ReadOdt(Stream file)
    {
        // leaveOpen is true, as in the other readers.
        using var zip = new ZipArchive(file, ZipArchiveMode.Read, true);
        var root = Xml(zip, "content.xml") ?? throw new InvalidDataException("no content.xml");
        // office:body/office:text is required, so an ODF package with another body type is
        // rejected here.
        var text = root.Root?.Element(OfficeNs + "body")?.Element(OfficeNs + "text")
            ?? throw new InvalidDataException("no text");

        // Only automatic styles from content.xml are read. Each style name maps to bold, italic,
        // size in points, text-align, and whether a page break comes before.
        var looks = new Dictionary<string, (bool Bold, bool Italic, double? Size, string? Align, bool Break)>();
        var autoStyles = root.Root.Element(OfficeNs + "automatic-styles");
        foreach (var style in autoStyles?.Elements(StyleNs + "style") ?? Enumerable.Empty<XElement>())
        {
            var name = (string?)style.Attribute(StyleNs + "name");
            if (name is null) continue;
            var tp = style.Element(StyleNs + "text-properties");
            var pp = style.Element(StyleNs + "paragraph-properties");
            // Bold and italic match only the exact values "bold" and "italic".
            looks[name] = (
                (string?)tp?.Attribute(Fo + "font-weight") == "bold",
                (string?)tp?.Attribute(Fo + "font-style") == "italic",
                Length((string?)tp?.Attribute(Fo + "font-size")),
                (string?)pp?.Attribute(Fo + "text-align"),
                (string?)pp?.Attribute(Fo + "break-before") == "page");
        }

        var blocks = new List<DocBlock>();
        foreach (var e in text.Elements()) OdtBlock(e, blocks, zip, looks);
        // ODT documents always get fixed defaults of 12 pt Liberation Serif.
        return new FlowDoc(blocks, 12, "Liberation Serif");
    }

    /// <summary>An ODF length → points. Only the units Writer/Impress actually write.</summary>
    private static double? Length(string? s)
    {
        // Strips a recognised unit suffix and scales to points: "2.54cm" gives about 72 pt and
        // "0.5in" gives 36 pt. Empty input or an unknown unit returns null, while a number that
        // fails to parse before a known unit gives 0.
        if (string.IsNullOrEmpty(s)) return null;
        foreach (var (unit, pt) in new (string, double)[]
            { ("pt", 1), ("in", 72), ("cm", 28.346456692913385), ("mm", 2.834645669291339), ("px", 0.75) })
            if (s.EndsWith(unit, StringComparison.Ordinal)) return Num(s[..^unit.Length]) * pt;
        return null;
    }

    /// <summary>
    /// Dispatches ODF text-level elements. Paragraphs and headings become DocParagraphs, lists are
    /// flattened into their items' blocks with a bullet, tables become DocTables and sections are
    /// unwrapped; any other element is ignored.
    /// </summary>
    private static void OdtBlock(XElement e, List<DocBlock> into, ZipArchive zip,
        Dictionary<string, (bool Bold, bool Italic, double? Size, string? Align, bool Break)> looks)
    {
        if (e.Name == TextNs + "p" || e.Name == TextNs + "h")
        {
            // A missing or unknown style name gives default, i.e. all flags false and no size or
            // alignment, so the paragraph is plain and left-aligned.
            var style = looks.TryGetValue((string?)e.Attribute(TextNs + "style-name") ?? "", out var look) ? look : default;
            if (style.Break) into.Add(new DocPageBreak());
            // Headings take their outline level, clamped to 1..6; plain paragraphs are 0.
            var outline = e.Name == TextNs + "h"
                ? Math.Clamp((int)Num((string?)e.Attribute(TextNs + "outline-level"), 1), 1, 6) : 0;
            var inlines = new List<DocInline>();
            // The paragraph style's bold, italic and size seed the inline walk, and spans below
            // can add bold or italic but never remove them.
            OdtInlines(e, inlines, zip, looks, style.Bold, style.Italic, style.Size);
            // ODF "start" and a missing alignment both become left. "end" always maps to right,
            // since rtl is always false for ODT paragraphs.
            var align = style.Align switch { "center" => "center", "end" or "right" => "right", "justify" => "justify", _ => "left" };
            into.Add(new DocParagraph(inlines, align, false, outline));
        }
        else if (e.Name == TextNs + "list")
            foreach (var item in e.Elements(TextNs + "list-item"))
                foreach (var c in item.Elements())
                {
                    // before marks where this child's blocks begin, so only the first block it
                    // produced is given the bullet. A nested list gets no bullet of its own; its
                    // items get theirs inside the recursive call.
                    var before = into.Count;
                    OdtBlock(c, into, zip, looks);
                    // An ODF list item is paragraphs, not a glyph run — prefix the item's first block as a bullet
                    if (c.Name != TextNs + "list" && into.Count > before && into[before] is DocParagraph p)
                        into[before] = p with { Inlines = new List<DocInline> { new DocRun("•  ", false, false, false, null, null, null) }.Concat(p.Inlines).ToList() };
                }
        else if (e.Name == TableNs + "table")
        {
            var rows = new List<List<List<DocBlock>>>();
            // Descendants also reaches rows wrapped in header-row or row groups, and the ancestor
            // filter keeps only rows whose nearest enclosing table is this one, so rows of nested
            // tables stay with their own table.
            foreach (var tr in e.Descendants(TableNs + "table-row").Where(r => r.Ancestors(TableNs + "table").First() == e))
            {
                var cells = new List<List<DocBlock>>();
                foreach (var tc in tr.Elements(TableNs + "table-cell"))
                {
                    var cell = new List<DocBlock>();
                    // Cell content recurses through OdtBlock, so a cell can hold paragraphs, lists
                    // and nested tables.
                    foreach (var c in tc.Elements()) OdtBlock(c, cell, zip, looks);
                    cells.Add(cell);
                }
                // Rows are kept even when they have no cells.
                rows.Add(cells);
            }
            if (rows.Count > 0) into.Add(new DocTable(rows));
        }
        else if (e.Name == TextNs + "section")
            foreach (var c in e.Elements()) OdtBlock(c, into, zip, looks);
    }

    /// <summary>
    /// Walks mixed content in document order and carries the inherited bold, italic and size down
    /// through spans and links. Text nodes become runs with those settings. text:s expands to c
    /// spaces, clamped to 1..1000, with one space when c is missing. Links are walked for their
    /// text only. Underline, colour and font are never set on ODT runs.
    /// </summary>
    private static void OdtInlines(XElement e, List<DocInline> into, ZipArchive zip,
        Dictionary<string, (bool Bold, bool Italic, double? Size, string? Align, bool Break)> looks,
        bool bold, bool italic, double? size)
    {
        foreach (var node in e.Nodes())
        {
            if (node is XText t) { into.Add(new DocRun(t.Value, bold, italic, false, size, null, null)); continue; }
            if (node is not XElement el) continue;
            if (el.Name == TextNs + "span")
            {
                // A span's look adds bold or italic to what it inherits, and it replaces the size
                // only when it sets one.
                var look = looks.TryGetValue((string?)el.Attribute(TextNs + "style-name") ?? "", out var l) ? l : default;
                OdtInlines(el, into, zip, looks, bold || look.Bold, italic || look.Italic, look.Size ?? size);
            }
            else if (el.Name == TextNs + "s")
                into.Add(new DocRun(new string(' ', (int)Math.Clamp(Num((string?)el.Attribute(TextNs + "c"), 1), 1, 1000)), bold, italic, false, size, null, null));
            else if (el.Name == TextNs + "tab") into.Add(new DocRun("\t", bold, italic, false, size, null, null));
            else if (el.Name == TextNs + "line-break") into.Add(new DocLineBreak());
            else if (el.Name == TextNs + "a") OdtInlines(el, into, zip, looks, bold, italic, size);
            else if (el.Name == DrawNs + "frame")
            {
                // A frame yields a picture only when it holds a draw:image with an href, a
                // positive svg width and height, and an href naming a readable entry; the href is
                // used directly as a zip path.
                var href = (string?)el.Element(DrawNs + "image")?.Attribute(XLink + "href");
                var w = Length((string?)el.Attribute(Svg + "width")) ?? 0;
                var h = Length((string?)el.Attribute(Svg + "height")) ?? 0;
                if (href is not null && w > 0 && h > 0 && Bytes(zip, href) is { } data)
                    into.Add(new DocPicture(data, w, h));
            }
        }
    }

    // PPTX — PresentationML

    public static List<Slide> ReadPptx(Stream file)
    {
        // leaveOpen is true, as in the other readers.
        using var zip = new ZipArchive(file, ZipArchiveMode.Read, true);
        var present = "ppt/presentation.xml";
        var root = Xml(zip, present)?.Root ?? throw new InvalidDataException("no ppt/presentation.xml");
        var sz = root.Element(P + "sldSz");
        // When sldSz is absent the slide size defaults to 9144000 by 6858000 EMU, i.e. 720 by 540
        // pt.
        var slideW = Num((string?)sz?.Attribute("cx"), 9144000) / EmuPerPoint;
        var slideH = Num((string?)sz?.Attribute("cy"), 6858000) / EmuPerPoint;
        // presentation.xml's rels map each sldId's r:id to its slide part.
        var rels = Rels(zip, present);

        var slides = new List<Slide>();
        // Slides are walked in sldIdLst order, not by part name.
        foreach (var sldId in root.Element(P + "sldIdLst")?.Elements(P + "sldId") ?? Enumerable.Empty<XElement>())
        {
            var rid = (string?)sldId.Attribute(R + "id");
            // Entries without an r:id, or whose id has no internal relationship, are skipped.
            if (rid is null || !rels.TryGetValue(rid, out var path) || (string?)sldId.Attribute("show") == "0") continue;
            // hidden slides (show="0") stay hidden — Powerpoint leaves them out of the show too
            var slideXml = Xml(zip, path)?.Root;
            // The slide part may also carry show="0" on its root, and either place hides the
            // slide.
            if (slideXml is null || (string?)slideXml.Attribute("show") == "0") continue;

            var slideRels = Rels(zip, path);
            // The layout is the first slide relationship whose target contains "slideLayout", and
            // the master is found the same way from the layout's rels. A null layout or master
            // means the placeholder and background lookups against it find nothing.
            var layoutPath = slideRels.Values.FirstOrDefault(v => v.Contains("slideLayout", StringComparison.Ordinal));
            var layout = layoutPath is null ? null : Xml(zip, layoutPath)?.Root;
            var masterPath = layoutPath is null ? null
                : Rels(zip, layoutPath).Values.FirstOrDefault(v => v.Contains("slideMaster", StringComparison.Ordinal));
            var master = masterPath is null ? null : Xml(zip, masterPath)?.Root;

            var items = new List<SlideItem>();
            // Top-level shapes start with zero offset and unit scale; groups compose their
            // transforms inside SlideShapes.
            if (slideXml.Element(P + "cSld")?.Element(P + "spTree") is { } tree)
                SlideShapes(tree, items, zip, slideRels, layout, master, 0, 0, 1, 1);
            var (background, backgroundFill) = Background(slideXml, slideRels, zip);
            // The background comes from the first of slide → layout → master that has one.
            if (background is null && backgroundFill is null && layoutPath is not null)
                (background, backgroundFill) = Background(layout, Rels(zip, layoutPath), zip);
            if (background is null && backgroundFill is null && masterPath is not null)
                (background, backgroundFill) = Background(master, Rels(zip, masterPath), zip);
            slides.Add(new Slide(slideW, slideH, items, background, backgroundFill));
            // Reading stops once DocumentRules.MaxPages slides have been collected.
            if (slides.Count >= DocumentRules.MaxPages) break;
        }
        return slides;
    }

    /// <summary>An element's colour: a literal srgbClr, then a sysClr's lastClr, then the
    /// bg1/lt1 (white) and tx1/dk1 (black) scheme slots; any other scheme colour gives null.</summary>
    internal static string? Color(XElement? parent)
    {
        // Returns uppercase six-digit hex, or null. Modifier children under the colour element are
        // not applied; e.g. <a:srgbClr val="ff0000"/> gives "FF0000", while <a:schemeClr
        // val="accent1"/> gives null.
        if (parent is null) return null;
        var hex = (string?)parent.Element(A + "srgbClr")?.Attribute("val");
        if (hex is { Length: 6 }) return hex.ToUpperInvariant();
        var sys = (string?)parent.Element(A + "sysClr")?.Attribute("lastClr");
        if (sys is { Length: 6 }) return sys.ToUpperInvariant();
        return (string?)parent.Element(A + "schemeClr")?.Attribute("val") switch
        {
            "bg1" or "lt1" => "FFFFFF",
            "tx1" or "dk1" => "000000",
            _ => null
        };
    }

    /// <summary>A part's p:bg: the bgPr solid, gradient or picture fill, else the bgRef's
    /// colour; (null, null) when neither gives one.</summary>
    private static (string? Color, SlideFill? Fill) Background(XElement? root,
        Dictionary<string, string> rels, ZipArchive zip)
    {
        var bg = root?.Element(P + "cSld")?.Element(P + "bg");
        // With no p:bg on this part the result is (null, null), which ReadPptx takes as its cue to
        // try the layout and then the master.
        if (bg is null) return (null, null);
        var pr = bg.Element(P + "bgPr");
        if (pr is not null)
        {
            // A solid fill returns only its colour; a scheme colour that Color cannot map gives
            // (null, null), so the fallback chain continues.
            if (pr.Element(A + "solidFill") is { } fill) return (Color(fill), null);
            if (pr.Element(A + "gradFill") is { } grad)
            {
                // A stop's pos is in thousandths of a percent, so pos=50000 gives 0.5, clamped to
                // 0..1. Stops whose colour cannot be resolved are dropped, and the rest are sorted
                // by position.
                var stops = (grad.Element(A + "gsLst")?.Elements(A + "gs") ?? Enumerable.Empty<XElement>())
                    .Select(gs => (Pos: Math.Clamp(Num((string?)gs.Attribute("pos")) / 100000, 0, 1), Color: Color(gs)))
                    .Where(gs => gs.Color is not null).Select(gs => (gs.Pos, Color: gs.Color!)).OrderBy(gs => gs.Pos).ToList();
                // With no usable stop there is no background, and a single stop reduces to a solid
                // colour.
                if (stops.Count == 0) return (null, null);
                if (stops.Count == 1) return (stops[0].Color, null);
                // a:lin ang is in 60,000ths of a degree, so 5400000 gives 90; without a:lin the
                // angle is 0. The last stop's colour is also returned as the plain colour next to
                // the fill, and an a:path child marks a path gradient.
                var angle = Num((string?)grad.Element(A + "lin")?.Attribute("ang")) / 60000.0;
                return (stops[^1].Color, new SlideFill(stops, angle, grad.Element(A + "path") is not null, null));
            }
            if (pr.Element(A + "blipFill") is { } bf)
            {
                // A picture background needs its blip's r:embed to map, through this part's rels,
                // to a readable entry; otherwise control falls through to the noFill and bgRef
                // checks.
                var rid = (string?)bf.Element(A + "blip")?.Attribute(R + "embed");
                if (rid is not null && rels.TryGetValue(rid, out var bp) && Bytes(zip, bp) is { } data)
                    return (null, new SlideFill(null, 0, false, data));
            }
            if (pr.Element(A + "noFill") is not null) return ("FFFFFF", null); // no fill reads as plain white
        }
        // bgRef refers to a theme fill by index and carries its colour as a child element, which
        // Color reads directly.
        if (bg.Element(P + "bgRef") is { } bgRef && Color(bgRef) is { } c) return (c, null);
        return (null, null);
    }

    /// <summary>A:tbl → column widths and rows, scaled by the enclosing group transform.</summary>
    private static SlideTable? Table(XElement tbl, double sx, double sy)
    {
        // Column widths come from tblGrid in EMUs and are scaled by the group's horizontal factor;
        // e.g. w=1270000 at sx=0.5 gives 50 pt. Without a grid there is nothing to lay out, so
        // null is returned.
        var cols = tbl.Element(A + "tblGrid")?.Elements(A + "gridCol")
            .Select(c => Num((string?)c.Attribute("w")) / EmuPerPoint * sx).ToList() ?? new();
        if (cols.Count == 0) return null;
        var rows = new List<SlideRow>();
        foreach (var tr in tbl.Elements(A + "tr"))
        {
            var cells = new List<SlideCell>();
            foreach (var tc in tr.Elements(A + "tc"))
            {
                // hMerge/vMerge = 1: this cell is already painted (and its text emitted once)
                // by the anchor to its left/above — an empty placeholder keeps the row's
                // cell count right for every column after it.
                if ((string?)tc.Attribute("hMerge") is "1" or "true"
                    || (string?)tc.Attribute("vMerge") is "1" or "true")
                { cells.Add(new SlideCell(new List<DocParagraph>(), null, null, 0)); continue; }
                var pr = tc.Element(A + "tcPr");
                var body = tc.Element(A + "txBody");
                // Cell text defaults to 18 pt, and onFill is false, so a cell fill never turns
                // uncoloured runs white.
                var paragraphs = body is not null ? SlideText(body, 18, false) : new List<DocParagraph>();
                // Border colours are passed in left, right, top, bottom order; a gridSpan below 1
                // or unparseable becomes 1.
                cells.Add(new SlideCell(paragraphs, Color(pr?.Element(A + "solidFill")),
                    new[] { SideColor("lnL"), SideColor("lnR"), SideColor("lnT"), SideColor("lnB") },
                    Math.Max(1, (int)Num((string?)tc.Attribute("gridSpan"), 1))));

                // A side has no border when its line element is missing, has noFill or has width
                // "0"; otherwise its solid-fill colour is used, and that can still be null.
                string? SideColor(string side)
                {
                    var ln = pr?.Element(A + side);
                    return ln is null || ln.Element(A + "noFill") is not null || (string?)ln.Attribute("w") == "0"
                        ? null : Color(ln.Element(A + "solidFill"));
                }
            }
            // Row heights use the vertical scale; e.g. h=370840 at sy=1 gives 29.2 pt.
            rows.Add(new SlideRow(Num((string?)tr.Attribute("h")) / EmuPerPoint * sy, cells));
        }
        return rows.Count == 0 ? null : new SlideTable(cols, rows);
    }

    /// <summary>The off/ext (in points) of an a:xfrm or p:xfrm child, or null when either is
    /// missing.</summary>
    private static (double X, double Y, double W, double H)? Xfrm(XElement? spPr)
    {
        // Checks a:xfrm first, then p:xfrm, which graphic frames use, so the argument is whatever
        // element holds the transform (spPr or the frame itself). The results are unscaled points,
        // and callers apply the group offset and scale.
        var xfrm = spPr?.Element(A + "xfrm") ?? spPr?.Element(P + "xfrm");
        var off = xfrm?.Element(A + "off");
        var ext = xfrm?.Element(A + "ext");
        if (off is null || ext is null) return null;
        return (Num((string?)off.Attribute("x")) / EmuPerPoint, Num((string?)off.Attribute("y")) / EmuPerPoint,
            Num((string?)ext.Attribute("cx")) / EmuPerPoint, Num((string?)ext.Attribute("cy")) / EmuPerPoint);
    }

    /// <summary>The layout's or master's placeholder shape for ph: same type (title ≡ ctrTitle)
    /// and idx first, then the same type alone, then the same idx alone.</summary>
    private static XElement? Placeholder(XElement? root, XElement ph)
    {
        if (root is null) return null;
        // A ph with no type is a body placeholder, matching PhType's default for the candidates.
        var type = (string?)ph.Attribute("type") ?? "body";
        var idx = (string?)ph.Attribute("idx");
        // Candidates are every p:sp in the layout or master carrying a ph marker, in document
        // order, so the first match in each pass wins.
        var all = root.Descendants(P + "sp")
            .Where(s => s.Element(P + "nvSpPr")?.Element(P + "nvPr")?.Element(P + "ph") is not null).ToList();
        // The three passes are type and idx together (idx is ignored when the slide's ph has
        // none), then type alone, then idx alone. E.g. a slide ph with type="body" idx="1",
        // checked against a layout that only holds an idx="1" subTitle, is found by the third
        // pass.
        return all.FirstOrDefault(s => TypeMatches(PhType(s), type) && (idx is null || (string?)Ph(s).Attribute("idx") == idx))
            ?? all.FirstOrDefault(s => TypeMatches(PhType(s), type))
            ?? (idx is null ? null : all.FirstOrDefault(s => (string?)Ph(s).Attribute("idx") == idx));
    }

    /// <summary>
    /// Assumes the shape has nvSpPr/nvPr/ph; Placeholder only calls it on candidates already
    /// filtered to have one.
    /// </summary>
    internal static XElement Ph(XElement s)
        => s.Element(P + "nvSpPr")!.Element(P + "nvPr")!.Element(P + "ph")!;

    internal static string PhType(XElement s) => (string?)Ph(s).Attribute("type") ?? "body";

    /// <summary>
    /// title and ctrTitle count as the same type in either direction; every other type must match
    /// exactly.
    /// </summary>
    internal static bool TypeMatches(string a, string b)
        => a == b || ((a is "title" or "ctrTitle") && (b is "title" or "ctrTitle"));

    /// <summary>
    /// Walks a shape tree and appends positioned items. dx and dy are the accumulated offset and sx
    /// and sy the accumulated scale, so a local coordinate c maps to d + s × c on each axis. Groups
    /// recurse with a composed transform, graphic frames contribute tables, pictures contribute
    /// image bytes, and text shapes contribute paragraphs with a fill and an anchor.
    /// </summary>
    private static void SlideShapes(XElement tree, List<SlideItem> items, ZipArchive zip, Dictionary<string, string> rels,
        XElement? layout, XElement? master, double dx, double dy, double sx, double sy)
    {
        foreach (var e in tree.Elements())
        {
            if (e.Name == P + "grpSp")
            {
                // A group's own members live in its child coordinate space (chOff/chExt); its
                // off/ext is where the whole group sits in the enclosing one. Each axis gets its
                // own scale, and the transforms compose at every nesting depth.
                var groupXfrm = e.Element(P + "grpSpPr")?.Element(A + "xfrm");
                var off = groupXfrm?.Element(A + "off");
                var ext = groupXfrm?.Element(A + "ext");
                var choff = groupXfrm?.Element(A + "chOff");
                var chext = groupXfrm?.Element(A + "chExt");
                // A group missing any of off, ext, chOff or chExt is passed through, and its
                // members reuse the enclosing transform.
                if (off is null || ext is null || choff is null || chext is null)
                { SlideShapes(e, items, zip, rels, layout, master, dx, dy, sx, sy); continue; }
                var groupX = Num((string?)off.Attribute("x")) / EmuPerPoint;
                var groupY = Num((string?)off.Attribute("y")) / EmuPerPoint;
                var groupW = Num((string?)ext.Attribute("cx")) / EmuPerPoint;
                var groupH = Num((string?)ext.Attribute("cy")) / EmuPerPoint;
                var childX = Num((string?)choff.Attribute("x")) / EmuPerPoint;
                var childY = Num((string?)choff.Attribute("y")) / EmuPerPoint;
                var childW = Num((string?)chext.Attribute("cx")) / EmuPerPoint;
                var childH = Num((string?)chext.Attribute("cy")) / EmuPerPoint;
                // Per-axis scale from child space to group space; a zero child extent keeps the
                // scale at 1, so no division by zero happens.
                var childSx = childW > 0 ? groupW / childW : 1;
                var childSy = childH > 0 ? groupH / childH : 1;
                // Worked example: a group with off x=100 pt, ext 200 pt, chOff 0 and chExt 400 pt
                // gives childSx=0.5. Under an identity enclosing transform, a member at child x=40
                // lands at 100 + 40 × 0.5 = 120 pt.
                var gx = dx + sx * (groupX - childX * childSx);
                var gy = dy + sy * (groupY - childY * childSy);
                SlideShapes(e, items, zip, rels, layout, master, gx, gy, sx * childSx, sy * childSy);
                continue;
            }
            if (e.Name == P + "graphicFrame")
            {
                // Only tables are read from graphic frames.
                if (e.Descendants(A + "tbl").FirstOrDefault() is not { } tbl) continue;
                // A table frame needs an xfrm with positive width and a table with at least one
                // column and one row. The item carries only the table, with no text of its own.
                if (Xfrm(e) is not { } fr || fr.W <= 0 || Table(tbl, sx, sy) is not { } table) continue;
                items.Add(new SlideItem(dx + sx * fr.X, dy + sy * fr.Y, sx * fr.W, sy * fr.H,
                    new List<DocParagraph>(), null, null, "top", table));
                continue;
            }
            // Any other element is skipped; shapes and pictures share the placeholder and geometry
            // handling below.
            if (e.Name != P + "sp" && e.Name != P + "pic") continue;
            // The ph marker sits under nvSpPr for shapes and under nvPicPr for pictures.
            var phElement = e.Element(e.Name == P + "sp" ? P + "nvSpPr" : P + "nvPicPr")
                ?.Element(P + "nvPr")?.Element(P + "ph");
            var spPr = e.Element(P + "spPr");

            var xfrm = Xfrm(spPr);
            var fontSize = 18.0;
            if (phElement is not null)
            {
                // placeholders without their own xfrm inherit position/size down the chain
                var layoutPh = Placeholder(layout, phElement);
                var masterPh = Placeholder(master, phElement);
                // The shape's own xfrm comes first, then the matched layout placeholder's, then
                // the master's.
                xfrm ??= Xfrm(layoutPh?.Element(P + "spPr")) ?? Xfrm(masterPh?.Element(P + "spPr"));
                // default size by placeholder type, overridden by the master's txStyles level-1 size
                var type = (string?)phElement.Attribute("type") ?? "body";
                // The type defaults are 44 pt for titles, 32 for subtitles, 28 for body and 18 for
                // anything else. A level-1 sz from the master's titleStyle (titles) or bodyStyle
                // (all other types) then replaces it, in hundredths of a point, e.g. 4400 gives 44
                // pt.
                fontSize = (type == "title" || type == "ctrTitle" ? 44 : type == "subTitle" ? 32 : type == "body" ? 28 : 18);
                var styleSize = master?.Element(P + "txStyles")
                    ?.Element(type == "title" || type == "ctrTitle" ? P + "titleStyle" : P + "bodyStyle")
                    ?.Element(A + "lvl1pPr")?.Element(A + "defRPr")?.Attribute("sz");
                if (styleSize is not null) fontSize = Num((string?)styleSize, 0) / 100;
                // A text placeholder whose a:t elements are all empty, or that has none, is
                // dropped before its geometry is checked; picture placeholders are not tested this
                // way.
                if (e.Name == P + "sp" && e.Descendants(A + "t").All(t => t.Value.Length == 0))
                    continue; // empty placeholder: pptx renderers draw nothing, so we do too
            }
            // Shapes with no resolvable geometry, or with a zero-size box, are dropped.
            if (xfrm is not { W: > 0, H: > 0 }) continue;
            // Position and size are mapped into slide points through the accumulated group offset
            // and scale.
            var x2 = dx + sx * xfrm.Value.X;
            var y = dy + sy * xfrm.Value.Y;
            var w = sx * xfrm.Value.W;
            var h = sy * xfrm.Value.H;

            if (e.Name == P + "pic")
            {
                // A picture needs a blip whose r:embed maps, through this slide's rels, to a
                // readable entry; otherwise nothing is added.
                if ((string?)e.Descendants(A + "blip").FirstOrDefault()?.Attribute(R + "embed") is not { } rid
                    || !rels.TryGetValue(rid, out var path) || Bytes(zip, path) is not { } data) continue;
                items.Add(new SlideItem(x2, y, w, h, new List<DocParagraph>(), data, null, "top", null));
                continue;
            }

            // A shape's own solid fill paints a background box (a title banner behind white
            // text, a swatch rectangle).
            var shapeFill = (string?)spPr?.Element(A + "solidFill")?.Element(A + "srgbClr")?.Attribute("val");
            // Only a literal srgbClr is taken as the colour. A scheme colour becomes the fixed
            // accent value, and a sysClr or any other fill leaves shapeFill null.
            if (shapeFill is null && spPr?.Element(A + "solidFill")?.Element(A + "schemeClr") is not null)
                shapeFill = "4472C4"; // a theme colour reads as the default Office accent1
            // An unfilled, non-placeholder preset shape whose style references a theme fill
            // gets the same accent1 fill.
            if (shapeFill is null && phElement is null && spPr?.Element(A + "prstGeom") is not null
                && spPr.Element(A + "noFill") is null)
            {
                // fillRef idx 0 means no theme fill, so only a non-zero index fills the shape.
                var style = e.Element(P + "style")?.Element(A + "fillRef");
                if (style is not null && (string?)style.Attribute("idx") != "0") shapeFill = "4472C4";
            }

            var body = e.Element(P + "txBody");
            // onFill makes SlideText default uncoloured runs to white.
            var paragraphs = body is null ? new List<DocParagraph>() : SlideText(body, fontSize, shapeFill is not null);
            // Per-shape vertical anchor (a:bodyPr @anchor); without one, title placeholders
            // are centered and everything else sits at the top.
            var anchor = (string?)body?.Element(A + "bodyPr")?.Attribute("anchor") switch
            {
                "ctr" => "center", "b" => "bottom",
                _ => phElement is not null && (string?)phElement.Attribute("type") is "title" or "ctrTitle" ? "center" : "top"
            };
            // A shape with neither text nor a fill would draw nothing, so it is dropped.
            if (paragraphs.Count == 0 && shapeFill is null) continue;
            items.Add(new SlideItem(x2, y, w, h, paragraphs, null, shapeFill, anchor, null));
        }
    }

    /// <summary>
    /// Builds paragraphs from a:p elements. a:r and a:fld runs both contribute text, a:br becomes a
    /// line break, and any other child is ignored. defaultSize applies to runs without sz.
    /// </summary>
    private static List<DocParagraph> SlideText(XElement body, double defaultSize, bool onFill)
    {
        var paragraphs = new List<DocParagraph>();
        foreach (var p in body.Elements(A + "p"))
        {
            var pPr = p.Element(A + "pPr");
            // ctr, r and just map to center, right and justify; any other value, or none, becomes
            // left.
            var align = (string?)pPr?.Attribute("algn") switch { "ctr" => "center", "r" => "right", "just" => "justify", _ => "left" };
            var rtl = (string?)pPr?.Attribute("rtl") == "1";
            var inlines = new List<DocInline>();
            foreach (var node in p.Elements())
            {
                if (node.Name == A + "br") { inlines.Add(new DocLineBreak()); continue; }
                if (node.Name != A + "r" && node.Name != A + "fld") continue;
                var rPr = node.Element(A + "rPr");
                var size = (string?)rPr?.Attribute("sz");
                // sz is in hundredths of a point, e.g. 2400 gives 24 pt.
                var fontSize = size is null ? defaultSize : Num(size) / 100;
                // Without a colour of its own, text on a filled shape is white
                var color = Color(rPr?.Element(A + "solidFill")) ?? (onFill ? "FFFFFF" : null);
                var font = (string?)rPr?.Element(A + "latin")?.Attribute("typeface");
                // A "+mj-lt"/"+mn-lt" reference means theme major/minor font, not a literal name.
                if (font is not null && font.StartsWith('+')) font = null;
                // Bold and italic need the literal "1", and underline is any u value other than
                // "none". A field or run with no a:t gives an empty-text run.
                inlines.Add(new DocRun(node.Element(A + "t")?.Value ?? "", (string?)rPr?.Attribute("b") == "1",
                    (string?)rPr?.Attribute("i") == "1", (string?)rPr?.Attribute("u") is { } u && u != "none",
                    fontSize, color, font));
            }
            // Paragraph direction comes from the file's own rtl flag or from a run that
            // actually contains right-to-left script.
            if (!rtl && inlines.OfType<DocRun>().Any(t => t.Text.Any(IsRtl))) rtl = true;
            // Slide paragraphs always carry outline 0.
            paragraphs.Add(new DocParagraph(inlines, align, rtl, 0));
        }
        // slides usually end with an empty paragraph or two — don't drag them into the bounds
        while (paragraphs.Count > 0 && paragraphs[^1].Inlines.Count == 0) paragraphs.RemoveAt(paragraphs.Count - 1);
        // If no remaining paragraph has non-empty Text, an empty list is returned, which lets
        // SlideShapes drop an unfilled shape.
        return paragraphs.Any(p => p.Text.Length > 0) ? paragraphs : new List<DocParagraph>();
    }

    /// <summary>Hebrew, Arabic and the neighbouring right-to-left blocks (U+0590–U+08FF), plus
    /// the Hebrew/Arabic presentation forms (U+FB1D–U+FDFF, U+FE70–U+FEFF).</summary>
    public static bool IsRtl(char c)
        => c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';

    // EXCEL — SpreadsheetML

    public static List<Sheet> ReadXlsx(Stream file)
    {
        // leaveOpen is true, as in the other readers.
        using var zip = new ZipArchive(file, ZipArchiveMode.Read, true);
        var path = "xl/workbook.xml";
        var root = Xml(zip, path)?.Root ?? throw new InvalidDataException("no xl/workbook.xml");
        var rels = Rels(zip, path);

        var shared = new List<string>();
        // The shared-string table is the first workbook relationship whose target ends in
        // sharedStrings.xml, compared case-insensitively. Without it, shared-string cells read as
        // empty.
        var sstPath = rels.Values.FirstOrDefault(v => v.EndsWith("sharedStrings.xml", StringComparison.OrdinalIgnoreCase));
        // Each si becomes one string, joining all its t descendants so rich-text runs merge; the
        // list position is the shared-string index.
        if (sstPath is not null && Xml(zip, sstPath)?.Root is { } sstRoot)
            foreach (var si in sstRoot.Elements(S + "si"))
                shared.Add(string.Concat(si.Descendants(S + "t").Select(t => t.Value)));

        var sheets = new List<Sheet>();
        // Sheets are read in workbook order and hidden or very hidden ones are skipped. An unnamed
        // sheet becomes "Sheet N", counting only the sheets kept so far.
        foreach (var sheet in root.Element(S + "sheets")?.Elements(S + "sheet") ?? Enumerable.Empty<XElement>())
        {
            if ((string?)sheet.Attribute("state") is "hidden" or "veryHidden") continue;
            var name = (string?)sheet.Attribute("name") ?? $"Sheet {sheets.Count + 1}";
            var rid = (string?)sheet.Attribute(R + "id");
            if (rid is null || !rels.TryGetValue(rid, out var sheetPath)) continue;
            // A sheet whose relationship is missing, or whose part cannot be loaded, is skipped.
            if (Xml(zip, sheetPath)?.Root is not { } sheetRoot) continue;
            var grid = new List<List<string>>();
            // formulas collects cells that have a formula but no cached value, keyed by zero-based
            // row and column.
            var formulas = new Dictionary<(int Row, int Column), string>();
            foreach (var row in sheetRoot.Element(S + "sheetData")?.Elements(S + "row") ?? Enumerable.Empty<XElement>())
            {
                // r is one-based, and a missing r means the next row. Gaps are filled with empty
                // rows so grid index equals row index; e.g. rows 1 and 4 give grid rows 0, 1
                // (empty), 2 (empty) and 3.
                var index = (int)Num((string?)row.Attribute("r"), grid.Count + 1) - 1;
                // Rows are expected in ascending order, so the first row at or past MaxRows ends
                // the sheet.
                if (index >= MaxRows) break;
                while (grid.Count < index) grid.Add(new());
                var line = new List<string>();
                foreach (var c in row.Elements(S + "c"))
                {
                    // Column letters give the zero-based column. Cells at or past MaxColumns are
                    // skipped, and gaps within the row are padded with empty strings.
                    var refc = Column((string?)c.Attribute("r"));
                    var col = refc ?? line.Count; // absent r= follows the run, per the spec
                    if (col >= MaxColumns) continue;
                    while (line.Count < col) line.Add("");
                    line.Add(CellText(c, shared));
                    // Only numeric or untyped cells with a non-empty f and no v are recorded.
                    // grid.Count is the index this row is about to take, because the line is added
                    // just after the loop.
                    if (string.IsNullOrEmpty(c.Element(S + "v")?.Value)
                        && c.Element(S + "f")?.Value is { Length: > 0 } f
                        && (string?)c.Attribute("t") is null or "n")
                        formulas[(grid.Count, col)] = f;
                }
                grid.Add(line);
            }
            // Formulas.Fill is handed the grid and the pending formula cells only when at least
            // one exists.
            if (formulas.Count > 0) Formulas.Fill(grid, formulas);
            // Trailing empty rows go, and every row is cut or padded to the widest filled one.
            while (grid.Count > 0 && grid[^1].All(string.IsNullOrEmpty)) grid.RemoveAt(grid.Count - 1);
            // Width is one past the last non-empty column of any row. E.g. rows ["a","",""] and
            // ["","b"] give width 2, so the first is cut to ["a",""] and the second is kept as is.
            var width = grid.Count == 0 ? 0
                : grid.Max(r => r.FindLastIndex(v => v.Length > 0) + 1);
            sheets.Add(new Sheet(name, grid.Select(r => r.Concat(Enumerable.Repeat("", Math.Max(0, width - r.Count))).Take(width).ToList()).ToList()));
        }
        return sheets;
    }

    /// <summary>"B12" → column index 1.</summary>
    private static int? Column(string? cell)
    {
        // Reads the leading uppercase letters in base 26 with A=1, then subtracts one: "B12" gives
        // 2 then 1, and "AA3" gives 27 then 26. A reference that starts with a digit or a
        // lowercase letter gives null, so the caller falls back to the next position.
        if (string.IsNullOrEmpty(cell)) return null;
        var n = 0;
        var any = false;
        foreach (var ch in cell)
        {
            if (ch < 'A' || ch > 'Z') break;
            n = n * 26 + (ch - 'A' + 1);
            any = true;
        }
        return any ? n - 1 : null;
    }

    /// <summary>A cell's display string: the shared-string/value/boolean types per the spec;
    /// a formula cell without a stored <v> yet shows "=" + formula (Excel's own convention is
    /// to always cache one, so this is the degraded-but-not-wrong case).</summary>
    private static string CellText(XElement c, List<string> shared)
    {
        var t = (string?)c.Attribute("t");
        var v = c.Element(S + "v")?.Value;
        // A shared-string index out of range gives an empty string. An unparseable index falls
        // through to the later checks and shows the raw v.
        if (t == "s" && int.TryParse(v, out var idx)) return idx >= 0 && idx < shared.Count ? shared[idx] : "";
        // Inline strings join every t under the is element.
        if (t == "inlineStr") return string.Concat(c.Element(S + "is")?.Descendants(S + "t").Select(x => x.Value) ?? Enumerable.Empty<string>());
        // Exactly "1" is TRUE; anything else, including a missing v, is FALSE.
        if (t == "b") return v == "1" ? "TRUE" : "FALSE";
        // Numbers are reformatted to 15 significant digits, e.g. v="0.30000000000000004" becomes
        // "0.3"; other types such as str, e or d show v unchanged.
        if (!string.IsNullOrEmpty(v))
            return t is null or "n" && double.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n)
                ? n.ToString("G15", System.Globalization.CultureInfo.InvariantCulture) : v;
        // Reached only when v is empty or missing.
        var f = c.Element(S + "f")?.Value;
        return f is { Length: > 0 } ? "=" + f : "";
    }

    // iWork packages (Keynote, Pages, Numbers): the first embedded preview image found.

    public static byte[]? IWorkPreview(Stream file)
    {
        // Tries three fixed entry names in order and returns the first one that exists and is
        // within the 64 MiB limit, or null when none does.
        using var zip = new ZipArchive(file, ZipArchiveMode.Read, true);
        return Bytes(zip, "preview.jpg") ?? Bytes(zip, "QuickLook/Thumbnail.jpg") ?? Bytes(zip, "preview-web.jpg");
    }
}
