using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using TormeTec.Core;
using Microsoft.Win32;

namespace TormeTec.App.Capture;

/// <summary>Adds a right-click entry for images in File Explorer.</summary>
/// <remarks><para>The user's own menu: it is not a file association, so it never changes which program
/// opens a file. Every write is under HKCU — nothing needs elevation and nothing is shared between users.</para></remarks>
internal static class ShellEntry
{
    /// <summary>
    /// Explorer is told of changes only when this holds its default. Any other root writes the same
    /// tree elsewhere without that notice.
    /// </summary>
    public static string Root { get; set; } = @"Software\Classes";
    private const string Verb = "TormeTec";

    /// <summary>SHChangeNotify, to tell Explorer at once that the associations changed.</summary>
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    private static string VerbKey => Root + @"\SystemFileAssociations\image\shell\" + Verb;
    /// <summary>
    /// PDF has its own key here, so ImportVerbKeys leaves it out. Extensions are tested as the name
    /// "x" plus the extension, because the rules take file names.
    /// </summary>
    private static string PdfVerbKey => Root + @"\SystemFileAssociations\.pdf\shell\" + Verb;
    /// <summary>The verbs on video and on every other imported kind but PDF.</summary>
    public static IEnumerable<string> ImportVerbKeys =>
        new[] { Root + @"\SystemFileAssociations\video\shell\" + Verb }
        .Concat(ImportRules.Extensions.Where(e => ImportKinds.Takes("x" + e)
                                               && !PdfImportRules.IsPdfName("x" + e))
                                      .Select(e => Root + @"\SystemFileAssociations\" + e + @"\shell\" + Verb));

    /// <summary>Where TormeTec names itself in the open-with list.</summary>
    private static string AppKey => Root + @"\Applications\TormeTec.exe";
    /// <summary>
    /// With no known path, the bare file name is written.
    /// </summary>
    private static string Exe => Environment.ProcessPath ?? "TormeTec.exe";

    /// <summary>
    /// Both the program and the file are quoted, so paths with spaces stay one argument each:
    /// "&lt;exe&gt;" "%1".
    /// </summary>
    private static string Command(string exe) => $"\"{exe}\" \"%1\"";

    /// <summary>True when the command key holds a command.</summary>
    public static bool IsOn
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(VerbKey + @"\command");
            // Only the image verb's command is checked, not the PDF or import verbs.
            return k?.GetValue("") is string;
        }
    }

    /// <summary>The command currently written.</summary>
    public static string? WrittenCommand()
    {
        using var k = Registry.CurrentUser.OpenSubKey(VerbKey + @"\command");
        return k?.GetValue("") as string;
    }

    /// <summary>Write the key, or take it away.</summary>
    /// <param name="exe">What to point at, instead of this copy.</param>
    public static void Set(bool on, string? exe = null)
    {
        exe ??= Exe;
        if (on)
        {
            using var verb = Registry.CurrentUser.CreateSubKey(VerbKey);
            verb.SetValue("MUIVerb", "Open with TormeTec™");
            // ",0" picks the first icon in the program.
            verb.SetValue("Icon", $"\"{exe}\",0");          // the glyph in the menu
            using var command = Registry.CurrentUser.CreateSubKey(VerbKey + @"\command");
            command.SetValue("", Command(exe));

            // The same verb on .pdf.
            using var pdf = Registry.CurrentUser.CreateSubKey(PdfVerbKey);
            pdf.SetValue("MUIVerb", "Open with TormeTec™");
            pdf.SetValue("Icon", $"\"{exe}\",0");
            using var pdfCommand = Registry.CurrentUser.CreateSubKey(PdfVerbKey + @"\command");
            pdfCommand.SetValue("", Command(exe));

            // And on everything it imports.
            foreach (var imageVerb in ImportVerbKeys)
            {
                using (var imported = Registry.CurrentUser.CreateSubKey(imageVerb))
                {
                    imported.SetValue("MUIVerb", "Open with TormeTec™");
                    imported.SetValue("Icon", $"\"{exe}\",0");
                }
                using var importCommand = Registry.CurrentUser.CreateSubKey(imageVerb + @"\command");
                importCommand.SetValue("", Command(exe));
            }

            using var app = Registry.CurrentUser.CreateSubKey(AppKey);
            app.SetValue("FriendlyAppName", "TormeTec™");
            using var open = Registry.CurrentUser.CreateSubKey(AppKey + @"\shell\open\command");
            open.SetValue("", Command(exe));
            using var types = Registry.CurrentUser.CreateSubKey(AppKey + @"\SupportedTypes");
            // Every imported extension, PDF included, is listed with an empty value.
            foreach (var ext in ImportRules.Extensions) types.SetValue(ext, "");
        }
        else
        {
            // Missing keys are ignored, so turning the entry off twice is harmless.
            Registry.CurrentUser.DeleteSubKeyTree(VerbKey, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(PdfVerbKey, throwOnMissingSubKey: false);
            foreach (var imageVerb in ImportVerbKeys) Registry.CurrentUser.DeleteSubKeyTree(imageVerb, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(AppKey, throwOnMissingSubKey: false);
        }

        // Tell Explorer at once, where the key is the real one.
        if (Root == @"Software\Classes")
            SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, nint.Zero, nint.Zero);
        AppLog.Write("File Explorer entry " + (on ? "on" : "off"));
    }

    /// <summary>Rewrite it after an update, where it was on and points at another path.</summary>
    public static void Refresh()
    {
        // Only an entry that is already on gets rewritten, and only when its command names another
        // path. An entry that is off stays off, and registry errors are logged rather than thrown.
        if (!Packaged.Plan.WritesShellEntry) return;
        try
        {
            var written = WrittenCommand();
            if (written is not null && written != Command(Exe)) Set(true);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        { AppLog.Write($"File Explorer entry: {e.Message}"); }
    }
}
