namespace TormeTec.App.Canvas;

using System.IO;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;
using WinMedia = System.Windows.Media;

/// <summary>
/// The bundled script faces (<see cref="ScriptFonts"/> names them), used two ways: read as
/// Skia typefaces for drawing, and written out as files so the editor's WPF text box can
/// find them by family name.
/// </summary>
internal static class ScriptFontFiles
{
    // One face per name, cached together with its absence, so a font is read at most once.
    private static readonly Dictionary<string, SKTypeface?> loaded = [];
    private static readonly Dictionary<(string family, bool bold), SKTypeface?> system = [];
    private static readonly object gate = new();
    private static string? folder;
    private static bool tried;

    private static Stream? Open(string file) =>
        System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream($"Fonts/{file}");

    /// <summary>A face, read from this build - or <c>null</c> when it cannot be (missing or
    /// unreadable), in which case the box falls back to the root font as before.</summary>
    public static SKTypeface? Typeface(ScriptFonts.Face face)
    {
        lock (gate)
        {
            if (face.File is { } file)
            {
                if (!loaded.TryGetValue(file, out var type))
                    using (var font = Open(file))
                    {
                        if (font is not null)
                            using (var bytes = new MemoryStream())
                            {
                                font.CopyTo(bytes);
                                // CreateCopy gives the typeface its own buffer, independent of the
                                // MemoryStream disposed just after.
                                type = SKTypeface.FromData(SKData.CreateCopy(bytes.ToArray()));
                            }
                        // Stored even when null, so a missing resource is neither reopened nor
                        // logged again.
                        loaded[file] = type;
                        AppLog.Write($"fonts: {file} {(type is null ? "missing" : "loaded")}");
                    }
                return type;
            }
            // A face without a file is looked up among the machine's fonts. A family the
            // machine does not have is remembered as null, like a missing file.
            if (!system.TryGetValue((face.Family, face.Bold), out var matched))
            {
                var found = SKFontManager.Default.MatchFamily(face.Family,
                    face.Bold ? SKFontStyle.Bold : SKFontStyle.Normal);
                // MatchFamily may hand back a substitute when the family is absent, so only a face
                // whose name matches counts. Anything else becomes null rather than drawing in an
                // unrelated font.
                matched = found is not null && string.Equals(
                    found.FamilyName, face.Family, StringComparison.OrdinalIgnoreCase) ? found : null;
                system[(face.Family, face.Bold)] = matched;
            }
            return matched;
        }
    }

    /// <summary>
    /// The face that draws <paramref name="codepoint"/> - the first fallback face for
    /// <paramref name="text"/> that has the glyph, else the one Skia matches for the
    /// character, else <paramref name="primary"/>.
    /// </summary>
    public static SKTypeface Fallback(SKTypeface primary, int codepoint, string text)
    {
        // Weight 600 (semi-bold) and heavier counts as bold.
        var bold = primary.FontStyle.Weight >= 600;
        foreach (var face in ScriptFonts.Fallbacks(text, bold))
        {
            var type = Typeface(face);
            if (type is not null && type.ContainsGlyph(codepoint))
                return type;
        }
        // MatchCharacter can return null; the primary then draws, glyph or not.
        return SKFontManager.Default.MatchCharacter(null, primary.FontStyle, null, codepoint) ?? primary;
    }

    /// <summary>The directory holding the written-out fonts, set up once. <c>null</c> when it
    /// could not be written - the editor then uses whatever fonts the machine has.</summary>
    public static string? Folder
    {
        get
        {
            lock (gate)
            {
                if (folder is not null || tried)
                    return folder;
                // Set before trying, so a failed write is not retried; later calls return null.
                tried = true;

                try
                {
                    var directory = Path.Combine(Recents.Root, "Fonts");
                    Directory.CreateDirectory(directory);
                    foreach (var name in ScriptFonts.Files)
                    {
                        var target = Path.Combine(directory, name);
                        using var font = Open(name);
                        if (font is null)
                            continue;
                        // A file of the same length is taken as already written.
                        if (File.Exists(target) && new FileInfo(target).Length == font.Length)
                            continue;
                        using var file = File.Create(target);
                        font.CopyTo(file);
                    }
                    // Set only after every file is written. A failure partway leaves the folder
                    // null.
                    folder = directory;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    AppLog.Write($"fonts: could not write the text box's fonts ({error.Message})");
                }
                return folder;
            }
        }
    }

    /// <summary>
    /// The text box's family: the root font first, then the fallback faces for
    /// <paramref name="text"/> - bundled ones from the written-out folder when there is one,
    /// the others by family name.
    /// </summary>
    public static WinMedia.FontFamily EditorFamily(string primary, string text, bool bold)
    {
        var names = new List<string> { primary };
        var directory = Folder;
        foreach (var face in ScriptFonts.Fallbacks(text, bold))
            names.Add(face.Bundled ? directory is null ? face.Family : $"./#{face.Family}" : face.Family);
        // Distinct drops repeats, such as a fallback equal to the root font, keeping the first
        // occurrence.
        var family = string.Join(", ", names.Distinct());
        // The base URI needs a trailing separator. Without it the last folder name is dropped when
        // "./#Family" is resolved against it.
        return directory is not null
            ? new WinMedia.FontFamily(new Uri($"{directory.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}"), family)
            : new WinMedia.FontFamily(family);
    }
}
