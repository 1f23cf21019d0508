using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace TormeTec.App.Canvas;

/// "Send to" targets: the AI assistants and chat apps that are actually installed, as
/// drop zones a screenshot can be sent to.
///
///   • PACKAGED apps (Claude, ChatGPT, Copilot, …) are found among the user's packages by name prefix.
///     Their manifest's first `<Application>` with an `Executable` gives the exe and the `Id`, and the
///     AUMID is `<PackageFamilyName>!<Id>`.
///   • CLASSIC apps (ChatGPT/Cursor/VS Code/Slack/Discord/…) are looked up at their usual install
///     locations. A candidate whose exe name matches an app already found is skipped, so an app
///     is listed once.
internal static class KnownApps {
    /// Installed() is rebuilt at most once a minute.
    private static List<Found>? cache;
    private static DateTime cachedAt;

    public sealed record Found(string Exe, string? Aumid);

    private static IEnumerable<string[]> Classic() {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);   // AppData\Roaming
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        yield return [Path.Combine(local, "AnthropicClaude", "claude.exe")];
        yield return [Path.Combine(local, "Programs", "ChatGPT", "ChatGPT.exe")];        // classic build, if one is around
        yield return [Path.Combine(local, "Programs", "cursor", "Cursor.exe"), Path.Combine(pf, "Cursor", "Cursor.exe")];
        yield return [Path.Combine(local, "Programs", "Microsoft VS Code", "Code.exe"), Path.Combine(pf, "Microsoft VS Code", "Code.exe")];
        yield return [Path.Combine(local, "Programs", "Windsurf", "Windsurf.exe")];
        yield return [Path.Combine(local, "Programs", "Perplexity", "Perplexity.exe")];
        yield return [Path.Combine(local, "slack", "slack.exe"), Path.Combine(pf, "Slack", "slack.exe")];       // per-user, then the all-users MSI
        yield return [Path.Combine(local, "WhatsApp", "WhatsApp.exe")];
        yield return [Path.Combine(roaming, "Telegram Desktop", "Telegram.exe")];
        yield return [Path.Combine(local, "Programs", "signal-desktop", "Signal.exe")];
        yield return [Path.Combine(roaming, "Zoom", "bin", "Zoom.exe")];
        yield return [Newest(Path.Combine(local, "Discord"), "Discord.exe")];                   // app-1.0.9210, versioned
    }

    public static List<Found> Installed() {
        // Callers get the same list instance until it is rebuilt.
        if (cache is not null && DateTime.UtcNow - cachedAt < TimeSpan.FromMinutes(1)) return cache;

        var found = new List<Found>();
        // If package enumeration fails, only classic apps are listed.
        try { found.AddRange(StoreApps()); }
        catch (Exception ex) { AppLog.Write($"send: Store apps not listed ({ex.GetType().Name})"); }

        foreach (var candidates in Classic()) {
            // Candidates are tried in order, so the per-user path wins over Program Files. Empty
            // strings, which Newest returns when nothing is found, are skipped.
            var exe = candidates.FirstOrDefault(p => p.Length > 0 && File.Exists(p));
            // Store apps are added first, so a packaged app wins over a classic install with the
            // same exe file name. The match ignores folder and extension.
            if (exe is not null && !found.Any(f => SameApp(f.Exe, exe))) found.Add(new Found(exe, null));
        }

        // A list built after a Store lookup failure is still cached for a full minute.
        cachedAt = DateTime.UtcNow;
        return cache = found;
    }

    /// The AUMID of an installed app, looked up by its exe. Null for a classic app.
    public static string? AumidOf(string? exe) =>
        exe is null ? null : Installed().FirstOrDefault(f => string.Equals(f.Exe, exe, StringComparison.OrdinalIgnoreCase))?.Aumid;

    /// A packaged app's exe path changes with every version. Given a stale path under WindowsApps,
    /// this returns the current exe of the installed app with the same package name, or null.
    public static string? Moved(string exe) {
        // A path outside WindowsApps returns early without building the app list.
        if (!exe.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase)) return null;
        var package = PackageNameOf(exe);
        return package is null ? null : Installed().FirstOrDefault(f => PackageNameOf(f.Exe) == package)?.Exe;
    }

    /// `…\WindowsApps\Anthropic.Claude_1.5354.2.0_x64__id\…` → `Anthropic.Claude` — the part that stays.
    internal static string? PackageNameOf(string exe) {
        var from = exe.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase);
        if (from < 0) return null;
        // Takes the first folder after \WindowsApps\ and cuts it at the first '_', so the version,
        // architecture and publisher id are dropped. A path that ends right after \WindowsApps\
        // gives an empty name rather than null.
        return exe[(from + @"\WindowsApps\".Length)..].Split('\\')[0].Split('_')[0];
    }

    private static bool SameApp(string a, string b) =>
        string.Equals(Path.GetFileNameWithoutExtension(a), Path.GetFileNameWithoutExtension(b), StringComparison.OrdinalIgnoreCase);

    /// The packaged apps — found by package name, launched by their AUMID.
    private static IEnumerable<Found> StoreApps() {
        // Framework and resource packages are excluded, so a prefix can only match an app package.
        var packages = new PackageManager().FindPackagesForUser(string.Empty)
                                           .Where(p => !p.IsFramework && !p.IsResourcePackage).ToList();
        foreach (var prefix in Packaged) {
            // Only the first matching package is used, so each prefix yields at most one entry.
            var package = packages.FirstOrDefault(p => p.Id.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (package is null) continue;

            string root;
            // Reading InstalledPath can throw. That package is skipped instead of ending the whole
            // enumeration.
            try { root = package.InstalledPath; } catch (Exception) { continue; }
            var manifest = Path.Combine(root, "AppxManifest.xml");
            if (!File.Exists(manifest)) continue;

            // Only the first Application element with an Executable attribute is used. Without an
            // Id there is no AUMID, so the package is skipped.
            var application = System.Xml.Linq.XDocument.Load(manifest).Descendants()
                                     .FirstOrDefault(e => e.Name.LocalName == "Application" && e.Attribute("Executable") is not null);
            if (application?.Attribute("Id")?.Value is not { } id) continue;

            var relative = application.Attribute("Executable")?.Value;
            if (relative is null) continue;
            // Manifest paths may use '/'. They are normalised before being combined with the
            // install folder.
            var exe = Path.Combine(root, relative.Replace('/', '\\'));
            if (!File.Exists(exe)) continue;

            yield return new Found(exe, package.Id.FamilyName + "!" + id);
        }
    }

    /// A classic install may keep its executable INSIDE versioned folders — `Discord\app-1.0.9222\Discord.exe`
    /// — so there is no stable path to check. Take the NEWEST version (they are named `app-x.y.z`).
    internal static string Newest(string folder, string exe) {
        try {
            if (!Directory.Exists(folder)) return "";
            return Directory.GetDirectories(folder, "app-*")
                            .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                            .Select(d => Path.Combine(d, exe))
                            .FirstOrDefault(File.Exists) ?? "";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // An update in flight can change the folder while it is read.
            return "";
        }
    }

    /// Package-name prefixes, matched case-insensitively.
    private static readonly string[] Packaged =
        ["Claude", "OpenAI.ChatGPT", "Microsoft.Copilot", "Perplexity", "5319275A.WhatsAppDesktop",
         "MSTeams", "TelegramMessengerLLP.TelegramDesktop", "Facebook.Messenger", "Microsoft.WindowsTerminal", "Microsoft.OutlookForWindows"];
}
