using TormeTec.Core;

namespace TormeTec.App.Capture;

/// <summary>
/// What a Windows window says about where a shot came from: the program's own name, whether it is a browser,
/// a private window, the page a browser's title names, and the address its bar shows.
/// </summary>
internal static class WindowsSource
{
    /// <summary>A browser: its program, the name it goes by and ends its window titles with, and the words its private
    /// windows put in their titles.</summary>
    public sealed record Browser(string Exe, string Name, string[] Private);

    /// <summary>The browsers known by their program's file name.</summary>
    public static readonly Browser[] Browsers =
    [
        new("chrome.exe", "Google Chrome", ["(Incognito)"]),
        new("msedge.exe", "Microsoft Edge", ["InPrivate"]),
        new("firefox.exe", "Mozilla Firefox", ["Private Browsing"]),
        new("brave.exe", "Brave", ["(Private)", "(Incognito)"]),
        new("opera.exe", "Opera", ["(Private)"]),
        new("vivaldi.exe", "Vivaldi", ["(Private)"]),
        new("arc.exe", "Arc", ["(Incognito)"]),
        new("chromium.exe", "Chromium", ["(Incognito)"]),
        new("librewolf.exe", "LibreWolf", ["Private Browsing"]),
        new("waterfox.exe", "Waterfox", ["Private Browsing"]),
        new("iexplore.exe", "Internet Explorer", ["InPrivate"]),
    ];

    /// <summary>Programs that only host another app's window: the window's own title is the better name.</summary>
    private static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "applicationframehost.exe", "wwahost.exe", "dllhost.exe", "rundll32.exe",
    };

    /// <summary>The browser a program is, by its file name or path; null when it is not one.</summary>
    public static Browser? BrowserFor(string? exe)
    {
        if (string.IsNullOrWhiteSpace(exe)) return null;
        var name = exe.Replace('/', '\\').Split('\\')[^1].Trim();
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";
        return Browsers.FirstOrDefault(b => b.Exe.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// What a person calls the program: a browser by its known name; otherwise what its version info says it is
    /// (the description, then the product), then its file's name. A program that only hosts another app's window
    /// goes by that window's title.
    /// </summary>
    public static string? AppName(string? description, string? product, string? exe, string? title)
    {
        if (BrowserFor(exe) is { } browser) return browser.Name;
        if (exe is not null && Hosts.Contains(exe) && Named(title) is { } hosted) return hosted;
        return Named(description) ?? Named(product)
            ?? (Named(exe) is { } file ? Path.GetFileNameWithoutExtension(file) : null)
            ?? Named(title);
    }

    private static string? Named(string? text) =>
        text is null ? null : ShotSource.Plain(text) is { Length: > 0 } plain ? plain : null;

    /// <summary>Whether a window's title marks a private browser window, in any browser's words for it.</summary>
    public static bool IsPrivateTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return false;
        var plain = ShotSource.Plain(title);
        return Browsers.SelectMany(b => b.Private).Any(word => plain.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The page a browser window shows: its title without the browser's name on the end (and Edge's
    /// count of other tabs); null when nothing is left.</summary>
    public static string? PageTitle(string? title, Browser browser)
    {
        if (title is null) return null;
        var page = ShotSource.Plain(title);
        foreach (var dash in new[] { " - ", " — ", " – " })
        {
            var end = dash + browser.Name;
            var at = page.LastIndexOf(end, StringComparison.OrdinalIgnoreCase);
            if (at >= 0) { page = page[..at]; break; }
        }
        // Edge: "Page and 3 more pages - Microsoft Edge" leaves the count of the other tabs behind.
        var more = page.LastIndexOf(" and ", StringComparison.Ordinal);
        if (more > 0 && (page.EndsWith(" more pages", StringComparison.Ordinal) || page.EndsWith(" more page", StringComparison.Ordinal)))
            page = page[..more];
        page = page.Trim();
        return page.Length == 0 || page.Equals(browser.Name, StringComparison.OrdinalIgnoreCase) ? null : page;
    }

    /// <summary>
    /// The address in a browser's address bar, as a whole web address: what the bar shows with its scheme, or a
    /// bare host and path given https. Words typed into the bar, and the browser's own pages, are no address.
    /// </summary>
    public static string? Address(string? bar)
    {
        var text = bar?.Trim();
        if (string.IsNullOrEmpty(text) || text.Any(char.IsWhiteSpace)) return null;
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            var host = text.Split('/', '?', '#')[0];
            if (!host.Contains('.') || host.StartsWith('.') || host.EndsWith('.')) return null;
            text = "https://" + text;
        }
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
               && uri.Host.Length > 0
            ? uri.ToString()
            : null;
    }
}
