namespace TormeTec.Core;

/// <summary>What can be brought in from a file, and what is said about a batch once it has been.</summary>
public static class ImportRules
{
    /// <summary>The picture formats that open as shots as they are.</summary>
    static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".tif", ".tiff", ".heic", ".heif"];

    /// <summary>Every extension that opens, with its dot: the pictures, then PDF, the documents, and the videos.</summary>
    public static readonly IReadOnlyList<string> Extensions = Pictures
        .Append(".pdf")
        .Concat(DocumentRules.Kinds.Keys.Order(StringComparer.Ordinal))
        .Concat(VideoRules.Kinds.Order(StringComparer.Ordinal))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>What a batch of files came to: how many pictures were added, and how many files were not pictures.</summary>
    public static string Summary(int added, int skipped)
    {
        var pictures = added == 1 ? "1 picture added" : $"{added} pictures added";
        return skipped switch
        {
            0 => pictures,
            1 => pictures + ". 1 file isn’t a picture",
            _ => $"{pictures}. {skipped} files aren’t pictures",
        };
    }
}
