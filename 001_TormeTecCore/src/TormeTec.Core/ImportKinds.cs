namespace TormeTec.Core;

/// <summary>The wording for each kind of import, kept in one place so every window that imports
/// uses the same words.</summary>
public static partial class ImportKinds
{
    /// <summary>The import window's title for this kind.</summary>
    public static string Title(this ImportKind k) => k switch
    {
        ImportKind.Pdf => "Import PDF",
        ImportKind.Document => "Import document",
        ImportKind.Slides => "Import presentation",
        ImportKind.Sheets => "Import spreadsheet",
        _ => "Import video frames",
    };

    /// <summary>What the file is made of, lower case.</summary>
    public static string Noun(this ImportKind k) => k switch
    {
        ImportKind.Slides => "slide",
        ImportKind.Video => "frame",
        _ => "page",
    };

    /// <summary>
    /// Upper-cases the noun's first letter, so "slide" gives "Slide"; Noun is never empty, so index
    /// 0 always exists.
    /// </summary>
    public static string Capital(this ImportKind k) => char.ToUpperInvariant(Noun(k)[0]) + Noun(k)[1..];

    /// <summary>
    /// Only exactly 1 is singular; 0 reads "0 pages".
    /// </summary>
    public static string Count(this ImportKind k, int n) => n == 1 ? "1 " + Noun(k) : $"{n} {Noun(k)}s";

    /// <summary>
    /// Document, Slides and Sheets all share "document".
    /// </summary>
    public static string Bundle(this ImportKind k) => k switch
    {
        ImportKind.Pdf => "pdf",
        ImportKind.Video => "video",
        _ => "document",
    };

    /// <summary>
    /// Only the total carries the noun: 3 of 10 gives "3 of 10 pages to import".
    /// </summary>
    public static string ToImport(this ImportKind k, int picked, int total) => $"{picked} of {Count(k, total)} to import";

    public static string ImportTitle(this ImportKind k, int picked) => "Import " + Count(k, picked);

    public static string EachOwn(this ImportKind k) => "Each " + Noun(k) + " on its own canvas";

    public static string AllOne(this ImportKind k) => "All " + Noun(k) + "s on one canvas";

    public static string Hint(this ImportKind k) => $"Click a {Noun(k)} · Ctrl-click to add · Shift-click for a range · Ctrl+A all";

    public static string Getting(this ImportKind k) => "Getting your " + Noun(k) + "s ready…";

    /// <summary>
    /// A null into drops the clause, giving "2 slides imported".
    /// </summary>
    public static string Imported(this ImportKind k, int n, string? into) =>
        Count(k, n) + " imported" + (into is null ? "" : " into " + into);

    public static string Importing(this ImportKind k, int n) => "Importing " + Count(k, n);

    public static string Failed(this ImportKind k, int n) => Count(k, n) + " couldn’t be imported";

    /// <summary>What an import of this kind is working on, for the hand-off banner's wording.</summary>
    public static string What(this ImportKind k) => k switch
    {
        ImportKind.Pdf => "PDF",
        ImportKind.Document => "document",
        ImportKind.Slides => "presentation",
        ImportKind.Sheets => "spreadsheet",
        _ => "video",
    };

    public static string DropHere(this ImportKind k) => "Drop your " + What(k) + " here";

    public static string DropThen(this ImportKind k) => "Then pick the " + Noun(k) + "s to import";

    /// <summary>What a file someone chose or dropped would import as, or null.</summary>
    public static ImportKind? Of(string path) =>
        PdfImportRules.IsPdfName(path) ? ImportKind.Pdf
        : DocumentRules.KindOf(path) is { } d ? d
        : VideoRules.IsVideo(path) ? ImportKind.Video
        : null;

    /// <summary>Whether a file someone chose or dropped imports at all.</summary>
    public static bool Takes(string path) => Of(path) is not null;

    /// <summary>What a dropped set of files is, for the banner's hand-off wording: a PDF wins, then
    /// any document, then video when anything importable is left; an empty set reads as a PDF.</summary>
    public static ImportKind Dragged(IEnumerable<string> files)
    {
        // Files that don't import are filtered out first, so they never decide the kind.
        var all = files.Where(Takes).ToList();
        if (all.Any(PdfImportRules.IsPdfName)) return ImportKind.Pdf;
        // The first file that reads as a document decides between Document, Slides and Sheets.
        if (all.Select(DocumentRules.KindOf).FirstOrDefault(x => x is not null) is { } k) return k;
        // What is left after PDFs and documents can only be video.
        return all.Count > 0 ? ImportKind.Video : ImportKind.Pdf;
    }
}
