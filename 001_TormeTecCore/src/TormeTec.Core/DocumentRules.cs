using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TormeTec.Core;

/// <summary>
/// What TormeTec™ can read, and what it cannot.
/// </summary>
public static class DocumentRules
{
    /// <param name="path">Any path or bare file name; the extension decides.</param>
    public static ImportKind? KindOf(string path) =>
        Kinds.TryGetValue(Path.GetExtension(path), out var kind) ? kind : null;

    /// <summary>
    /// The Office application a file belongs to, named only in a message.
    /// </summary>
    public static string? OfficeApp(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".doc" or ".dot" or ".odt" or ".docx" or ".docm" or ".dotx" or ".dotm" => "Word",
        ".ppt" or ".pps" or ".pot" or ".pptx" or ".pptm" or ".ppsx" or ".potx" => "PowerPoint",
        ".xls" or ".xlt" or ".xlsx" or ".xlsm" or ".xltx" => "Excel",
        _ => null,
    };

    /// <summary>The reader this build could use instead, named only in a message.</summary>
    public static string? OwnReader(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".docx" or ".docm" or ".dotx" or ".dotm" => "docx",
        ".pptx" or ".pptm" or ".ppsx" or ".potx" => "pptx",
        ".xlsx" or ".xlsm" or ".xltx" => "xlsx",
        ".odt" => "odt",
        ".rtf" => "rtf",
        ".key" or ".pages" or ".numbers" => "iwork",
        _ => null,
    };

    /// <summary>
    /// What to tell a user whose file cannot be read. An older Office format
    /// gets its own wording, with the newer format to save it as.
    /// </summary>
    public static string UnreadableMessage(string path)
    {
        // Curly quotes go around the bare file name, without its folder.
        var name = $"“{Path.GetFileName(path)}”";
        // The extension is lowercased, so ".PPT" gets the PowerPoint wording. Any other extension
        // gets the short message with no advice.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".ppt" or ".pot" or ".pps" =>
                $"TormeTec™ can’t open old PowerPoint files like {name}. Save it as .pptx or PDF, then drop it here again.",
            ".dot" or ".doc" =>
                $"TormeTec™ can’t open {name}, an older Word file. Save it as .docx or PDF, then drop it here again.",
            ".xlt" or ".xls" =>
                $"TormeTec™ can’t open old Excel files like {name}. Save it as .xlsx or PDF, then drop it here again.",
            _ => $"TormeTec™ can’t read {name}",
        };
    }

    /// <summary>More text shows longer.</summary>
    public static double MessageSeconds(string message) => message.Length <= 60 ? 2.5 : 5.0;

    /// <summary>The name each page of a spreadsheet carries: the sheet's name, counted from one.</summary>
    public static IEnumerable<string> SheetLabels(string sheet, int pages) =>
        Enumerable.Range(0, pages).Select(i => pages == 1 ? sheet : $"{sheet} {i + 1}");

    /// <summary>What to call page <paramref name="index"/>, for the header and for accessibility.</summary>
    public static string Label(int index, IReadOnlyList<string>? labels) =>
        labels is null || index >= labels.Count
            ? (index + 1).ToString(CultureInfo.InvariantCulture)
            : labels[index];

    /// <summary>The same thing for a person, so a spreadsheet says its sheet's name and a page number.</summary>
    public static string Spoken(ImportKind kind, int index, int count, IReadOnlyList<string>? labels) =>
        labels is null || index >= labels.Count
            ? $"{ImportKinds.Capital(kind)} {index + 1} of {count}"
            : $"{labels[index]}, page {index + 1} of {count}";

    /// <summary>The header over a page: the same words as <see cref="Spoken"/>.</summary>
    public static string SourcePage(ImportKind kind, int index, int count, IReadOnlyList<string>? labels) =>
        Spoken(kind, index, count, labels);

    /// <summary>Every extension that imports.</summary>
    public static readonly IReadOnlyDictionary<string, ImportKind> Kinds = Build();

    private static Dictionary<string, ImportKind> Build()
    {
        // Ignoring case means ".DOCX" maps like ".docx". A path with no extension finds nothing,
        // so KindOf gives null.
        var map = new Dictionary<string, ImportKind>(StringComparer.OrdinalIgnoreCase);
        // Each extension belongs in one list only: a repeat would quietly take the kind of the
        // later list.
        foreach (var e in new[] { "doc", "docx", "docm", "dot", "dotx", "dotm", "pages", "rtf", "rtfd", "odt" })
        {
            map["." + e] = ImportKind.Document;
        }
        foreach (var e in new[] { "ppt", "pptx", "pptm", "pps", "ppsx", "pot", "potx", "key" })
        {
            map["." + e] = ImportKind.Slides;
        }
        foreach (var e in new[] { "xls", "xlsx", "xlsm", "xlt", "xltx", "numbers" })
        {
            map["." + e] = ImportKind.Sheets;
        }
        return map;
    }

    /// <summary>
    /// The longest a document may be, in pages.
    /// </summary>
    public const int MaxPages = 300;

    // US Letter in points, with a one-inch margin.
    public const double LetterWidth = 612;
    /// <summary>
    /// 612 is 8.5 × 72 and 792 is 11 × 72. With 72 off each side, 468 × 648 points remain for
    /// content.
    /// </summary>
    public const double LetterHeight = 792;
    public const double Margin = 72;
}
