using TormeTec.Core;

namespace TormeTec.App.Help;

/// <summary>
/// Where TormeTec stands in Windows' own lists for the files it imports: the "Open with TormeTec" entry
/// Explorer shows on a PDF, a document, a presentation, a workbook or a video, kept under the user's
/// own classes for each kind of file.
/// </summary>
internal static class WindowsDefaults
{
    /// <summary>The user's file classes, by extension, whatever program owns the extension.</summary>
    const string Classes = @"Software\Classes\SystemFileAssociations\";

    /// <summary>Every extension that imports: PDF, each document kind, and the videos that import.</summary>
    public static List<string> Extensions() =>
        new[] { ".pdf" }.Concat(DocumentRules.Kinds.Keys).Concat(VideoRules.Kinds)
            .Select(e => e.ToLowerInvariant()).Distinct().Order(StringComparer.Ordinal).ToList();

    /// <summary>The registry keys, under the current user, of the "Open with TormeTec" entry on each kind of file that imports.</summary>
    public static List<string> Media() => Extensions().Select(e => Classes + e + @"\shell\TormeTec").ToList();
}
