namespace TormeTec.Core;

/// <summary>
/// How the app behaves when it is the Microsoft Store version and when it is not — decided once
/// and read by both shells, so no one place decides a rule the other has to guess.
/// </summary>
public static class PackagedRules
{
    public const string StartupTaskId = "TormeTecStartup";

    public const string KeyboardSettings = "ms-settings:easeofaccess-keyboard";

    public const string UnpackagedConsent = "NonPackaged";

    public const string StoreUpdatesNote = "The Microsoft Store keeps TormeTec™ up to date. Updates come from there, in the background.";

    public const string StoreUpdatesLink = "ms-windows-store://downloadsandupdates";

    public sealed record Plan(
        bool SelfUpdates,
        bool WritesLinkScheme,
        bool WritesShellEntry,
        PackagedRules.Login LoginBy,
        bool WritesPrintScreenKey);

    public enum Login
    {
        RunKey,
        StartupTask,
    }

    public static Plan For(bool packaged)
    {
        // Packaged: the Store updates the app, nothing is written for links, the shell or the
        // PrintScreen key, and sign-in goes through the startup task. Unpackaged: the app does all
        // of these itself and uses the Run key.
        return packaged
            ? new Plan(false, false, false, Login.StartupTask, false)
            : new Plan(true, true, true, Login.RunKey, true);
    }

    /// <summary>
    /// The package family name out of a full package name: its first and last parts, or null
    /// when the name does not have the five parts of a full package name.
    /// </summary>
    public static string? FamilyName(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return null;
        }
        var parts = fullName.Split('_');
        if (parts.Length != 5 || parts[0].Length == 0 || parts[4].Length == 0)
        {
            return null;
        }
        return parts[0] + "_" + parts[4];
    }

    /// <summary>
    /// Where a packaged app's file under LocalAppData really lives: in the package's
    /// LocalCache\Local folder. Null when the path is not under LocalAppData or already there.
    /// </summary>
    public static string? RedirectedPath(string path, string localAppData, string family)
    {
        // The trailing separator is trimmed so that exactly one can be appended below. Paths are
        // compared ignoring case, as Windows paths are.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(localAppData));
        var full = Path.GetFullPath(path);
        // The appended separator stops a sibling folder such as "Local2" from matching. The
        // LocalAppData folder itself is not redirected.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var tail = full[(root.Length + 1)..];
        var inside = Path.Combine("Packages", family) + Path.DirectorySeparatorChar;
        if (tail.StartsWith(inside, StringComparison.OrdinalIgnoreCase))
        {
            return null;                                 // Already where it lives.
        }
        // For example, …\Local\TormeTec\log.txt becomes
        // …\Local\Packages\<family>\LocalCache\Local\TormeTec\log.txt.
        return Path.Combine(root, "Packages", family, "LocalCache", "Local", tail);
    }

    /// <summary>
    /// The redirected copy is used only when it exists, otherwise the path given. Unpackaged, the
    /// path is always returned unchanged.
    /// </summary>
    public static string Outward(string path, string? family, string localAppData, Func<string, bool> exists)
    {
        if (family == null)
        {
            return path;
        }
        var redirected = RedirectedPath(path, localAppData, family);
        return redirected != null && exists(redirected) ? redirected : path;
    }

    /// <summary>
    /// Arguments with the background flag added for a start at sign-in, so that such a start
    /// stays in the tray instead of opening the menu.
    /// </summary>
    public static string[] LaunchArgs(string[] args, bool startedAtSignIn)
    {
        // The flag is never added twice. Otherwise the same array comes back.
        return startedAtSignIn && !args.Contains("--background")
            ? [.. args, "--background"]
            : args;
    }

    /// <summary>
    /// What the Startup task reports, as the UI's two answers: whether the box is ticked, and
    /// whether it may be changed. Enabled is on and changeable, EnabledByPolicy on and locked,
    /// Disabled off and changeable; every other state is off and locked. Maps the numeric value
    /// of the startup task state.
    /// </summary>
    public static (bool On, bool Changeable) LoginState(int state)
    {
        return state switch
        {
            2 => (true, true),                              // Enabled
            4 => (true, false),                             // EnabledByPolicy
            0 => (false, true),                             // Disabled
            _ => (false, false),                            // DisabledByUser, DisabledByPolicy or any state to come
        };
    }

    /// <summary>What to say under the login box when the state says why it cannot be changed.</summary>
    public static string? LoginNote(int state)
    {
        // Only states 1, 3 and 4 get a note. Only state 1 can be undone by the user, in Settings.
        return state switch
        {
            1 => "Turned off in Windows: switch TormeTec™ on under Settings > Apps > Startup.",
            _ when state is 3 or 4 => "Set by your organization.",
            _ => null,
        };
    }

    /// <summary>Where the risk notice's answer is kept: one answer per install, by family when packaged.</summary>
    public static string ConsentKey(string? family)
    {
        return family ?? UnpackagedConsent;
    }

    /// <summary>A URI the Store opens to our page — never launched here, only handed out.</summary>
    public static string StorePageLink(string family)
    {
        // The family is escaped so that it stays a single query value.
        return "ms-windows-store://pdp/?PFN=" + Uri.EscapeDataString(family);
    }

    /// <summary>The extensions the file picker offers: the same list the import rules accept.</summary>
    public static IReadOnlyList<string> FileTypes => ImportRules.Extensions;
}
