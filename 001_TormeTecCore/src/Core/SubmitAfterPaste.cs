namespace TormeTec.Core;

/// Whether a paste into an application is followed by Enter, held per application.
public static class SubmitAfterPaste
{
    public const string Key = "send.submitAfterPaste";
    public const string Title = "Submit after paste";

    public static string Line(string name) => $"Ctrl+Enter pastes into {name} and hits Enter";
    public static string Help(string name) => $"Ctrl+Enter pastes into {name}, then hits Enter";

    /// The executable's name as the setting is kept under it: last path element
    /// after either kind of slash, letters lowered, the file's extension left on.
    public static string AppKey(string exe)
    {
        // "C:/Apps/Claude.exe" and "C:\Apps\Claude.exe" both give "claude.exe".
        string s = exe.Replace('/', '\\');
        int i = s.LastIndexOf('\\');
        return (i >= 0 ? s[(i + 1)..] : s).ToLowerInvariant();
    }

    /// The switch is on by default only for Claude.
    public static bool Default(bool claude) => claude;

    public static bool IsOn(IEnumerable<string> kept, string exe, bool claude)
    {
        string key = AppKey(exe);
        foreach (string e in kept)
        {
            // Entries read as "key|1" or "key|0", and the first one for the key wins. i > 0 skips
            // entries with nothing before the bar.
            int i = e.LastIndexOf('|');
            // Anything after the bar other than "1" reads as off.
            if (i > 0 && e[..i] == key) return e[(i + 1)..] == "1";
        }
        return Default(claude);
    }

    public static List<string> With(IEnumerable<string> kept, string exe, bool on)
    {
        string key = AppKey(exe);
        // Every entry for the key is dropped and one is appended, so repeats collapse to a single
        // entry at the end. Entries without a bar are kept.
        var r = kept.Where(e => { int i = e.LastIndexOf('|'); return i <= 0 || e[..i] != key; }).ToList();
        r.Add(key + "|" + (on ? "1" : "0"));
        return r;
    }

    public enum Route { Copy, Paste, PasteAndSubmit }

    /// What a send does with its second modifier: with no application in front it
    /// only copies; otherwise it pastes, and with the switch on it submits after
    /// the paste.
    public static Route RouteFor(bool hasTarget, bool switchOn) =>
        !hasTarget ? Route.Copy : (switchOn ? Route.PasteAndSubmit : Route.Paste);
}
