namespace TormeTec.Core;

/// What leaves the machine with a report, so it cannot name whoever ran the app.
///
/// Home folders, account names, disk names and machine names are replaced before a report is sent.
public static class Scrub
{
    /// The home folder becomes ~, /Users/&lt;name&gt; becomes /Users/USER, and the name after
    /// <c>/Volumes/</c> becomes DISK, in plain and in JSON-escaped form.
    public static string Paths(string text, string home, string user)
    {
        var value = text;
        // A home of "/" alone would turn every slash into ~.
        if (home.Length > 1)
        {
            value = value.Replace(home.Replace("/", "\\/"), "~", StringComparison.Ordinal);
            value = value.Replace(home, "~", StringComparison.Ordinal);
        }
        if (user.Length > 0)
        {
            value = value.Replace("/Users/" + user, "/Users/USER", StringComparison.Ordinal);
            value = value.Replace("\\/Users\\/" + user, "\\/Users\\/USER", StringComparison.Ordinal);
        }
        foreach (var (prefix, replacement) in new[] { ("/Volumes/", "/Volumes/DISK"), ("\\/Volumes\\/", "\\/Volumes\\/DISK") })
        {
            int at = 0;
            int hit;
            while ((hit = value.IndexOf(prefix, at, StringComparison.Ordinal)) >= 0)
            {
                int end = hit + prefix.Length;
                while (end < value.Length && "/\\\"\n".IndexOf(value[end]) < 0) end++;
                value = value[..hit] + replacement + value[end..];
                // The search resumes after the replacement, so the inserted DISK is never scanned
                // again.
                at = hit + replacement.Length;
            }
        }
        return value;
    }

    /// The Windows form: the home folder becomes ~ and \Users\&lt;name&gt; becomes \Users\USER, in any case
    /// and with any separator. The machine name becomes PC where it stands on its own, not inside a longer
    /// word. A machine name of under three letters is left alone: "PC" inside everything else would be
    /// worse than the identity it was meant to remove.
    public static string Windows(string text, string home, string user, string machine = "")
    {
        var value = text;
        // Without this limit, a bare drive root such as C:\ would be replaced in every path.
        if (home.Length > 3)
        {
            // The home folder JSON-escaped, as written, and with forward slashes.
            value = value.Replace(home.Replace("\\", "\\\\"), "~", StringComparison.OrdinalIgnoreCase);
            value = value.Replace(home, "~", StringComparison.OrdinalIgnoreCase);
            value = value.Replace(home.Replace('\\', '/'), "~", StringComparison.OrdinalIgnoreCase);
        }
        if (user.Length > 0)
        {
            // The doubled backslash catches JSON-escaped paths.
            foreach (var sep in new[] { "\\", "/", "\\\\" })
                value = value.Replace(sep + "Users" + sep + user, sep + "Users" + sep + "USER", StringComparison.OrdinalIgnoreCase);
        }
        if (machine.Length >= 3)
            value = System.Text.RegularExpressions.Regex.Replace(value,
                "(?<![A-Za-z0-9])" + System.Text.RegularExpressions.Regex.Escape(machine) + "(?![A-Za-z0-9])",
                "PC", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return value;
    }
}
