/*
 * Reads terminal window titles to spot Claude Code sessions and to make a short label for each
 * window. Console parses console-style titles of the form "path.exe - working text". Parts splits
 * titles joined with an em dash and drops a trailing size such as 120×40. IsClaudeCode and Short
 * try these forms in turn, and Ranked puts Claude windows before the rest.
 */
namespace TormeTec.Core;

public static class TerminalTitle
{
    private const string Separator = " — ";

    internal static List<string> Parts(string title)
    {
        // Example: "bash — ~/proj — 120×40" gives ["bash", "~/proj"].
        var parts = title.Split(Separator, StringSplitOptions.None).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (parts.Count > 0 && IsSize(parts[^1])) parts.RemoveAt(parts.Count - 1);
        return parts;
    }

    internal static bool IsSize(string s) =>
        s.Split('×') is { Length: 2 } a && a.All(x => x.Length > 0 && x.All(char.IsDigit));

    internal static (string, string?)? Console(string title)
    {
        var t = title.Trim();
        // Example: "Administrator: C:\Windows\cmd.exe - claude" gives ("C:\Windows\cmd.exe",
        // "claude").
        if (t.StartsWith("Administrator: ", StringComparison.OrdinalIgnoreCase)) t = t["Administrator: ".Length..];
        var end = t.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (end < 0) return null;
        var executable = t[..(end + 4)];
        // A " - " before .exe, or a space in a name with no backslash, means this is not an
        // executable path, so the title is rejected.
        if (executable.Contains(" - ") || (!executable.Contains('\\') && executable.Contains(' '))) return null;
        var rest = t[(end + 4)..];
        if (rest.Length == 0) return (executable, null);
        if (!rest.StartsWith(" - ")) return null;
        var working = rest[3..].Trim();
        return (executable, working.Length == 0 ? null : working);
    }

    public static bool IsClaudeCode(string title)
    {
        if (title.Contains("claude code", StringComparison.OrdinalIgnoreCase)) return true;
        if (StartsWithClaudeMark(title)) return true;
        // Only a console title that has working text decides here. One without working text falls
        // through to the dash-joined check.
        if (Console(title) is { Item2: { } working }) return IsClaudeCommand(working);
        return Parts(title).Any(IsClaudeCommand);
    }

    // Claude Code's TUI starts the window title with "✳" or a Braille spinner frame.
    private static bool StartsWithClaudeMark(string title)
    {
        var s = title.TrimStart();
        if (s.Length < 2) return false;
        var c = s[0];
        // The mark is ✳ or a character in U+2801 to U+28FF. Some letter or digit must follow it,
        // so a bare "✳ " does not count.
        if (c != '✳' && !(c >= '⠁' && c <= '⣿')) return false;
        return Trimmed(s).Length > 0;
    }

    private static bool IsClaudeCommand(string part)
    {
        var command = Command(part).ToLowerInvariant();
        return command is "claude" or "claude.exe" or "claude.cmd";
    }

    public static string Short(string title)
    {
        if (Console(title) is (var process, var path))
        {
            var command = Command(process);
            if (command.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) command = command[..^4];
            return path == null ? command : command + Separator + StripExe(Command(path));
        }
        var parts = Parts(title);
        // Example: "zsh — /usr/bin/vim file" gives "zsh — vim".
        if (parts.Count == 2) return parts[0] + Separator + Command(parts[1]);
        if (parts.Count < 3)
        {
            var remaining = parts.Count == 0 ? title : string.Join(Separator, parts);
            return Trimmed(remaining).Length != 0 ? Trimmed(remaining) : title;
        }
        // With three or more parts, the first middle part with text left after Trimmed wins. For
        // "zsh — ~/proj — x", that is "proj".
        var work = parts.Skip(1).Take(parts.Count - 2).Select(Trimmed).FirstOrDefault(x => x.Length > 0);
        return work ?? parts[0] + Separator + Command(parts[^1]);
    }

    private static string StripExe(string command) => command.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? command[..^4] : command;

    internal static string Command(string part)
    {
        // This step takes the first word. When the text before .exe holds a backslash, the whole
        // path up to .exe is taken instead, spaces included and quotes removed. So "\"C:\Program
        // Files\app.exe\" -x" becomes "app.exe".
        var word = part.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? part;
        var exe = part.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0 && part[..exe].Contains('\\')) word = part[..(exe + 4)].Trim().Trim('"');
        var slash = word.LastIndexOfAny(['/', '\\']);
        // A word ending in a slash is returned whole, not as an empty name.
        return slash < 0 || slash == word.Length - 1 ? word : word[(slash + 1)..];
    }

    internal static string Trimmed(string s)
    {
        // Skips leading symbols such as "~/", spinner marks or bullets.
        var i = 0;
        while (i < s.Length && !char.IsLetterOrDigit(s[i])) i++;
        return s[i..].Trim();
    }

    public static List<T> Ranked<T>(IEnumerable<T> windows, Func<T, string> title)
    {
        var all = windows.ToList();
        var list = new List<T>();
        // Each group keeps its input order. IsClaudeCode runs twice for each window.
        list.AddRange(all.Where(w => IsClaudeCode(title(w))));
        list.AddRange(all.Where(w => !IsClaudeCode(title(w))));
        return list;
    }

    /// <summary>
    /// Paths ready to type into a terminal: quoted where they contain spaces, with a
    /// trailing space so the next path — joined how the terminal joins them — can follow.
    /// </summary>
    public static string TypedPaths(IEnumerable<string> paths) =>
        string.Join(" ", paths.Select(p => p.Contains(' ') ? "\"" + p + "\"" : p)) + " ";
}
