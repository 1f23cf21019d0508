using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeTec.Core;

/// <summary>
/// Where a main-only output lands after copying: the clipboard, the app that was in
/// front when the hotkey fired, or a specific executable. "previous" is the default.
/// </summary>
public readonly record struct SendTo(SendTo.Kind How, string? App = null)
{
    public static readonly SendTo Clipboard = new(Kind.Clipboard);
    public static readonly SendTo PreviousApp = new(Kind.PreviousApp);

    /// <summary>The preferred targets, in preference order, matched case-insensitively.</summary>
    public static readonly string[] Preferred = ["claude", "chatgpt"];

    /// <summary>
    /// Reads the stored form; anything other than the two keywords is an executable path.
    /// </summary>
    public static SendTo Parse(string? raw) => raw switch
    {
        "clipboard" => Clipboard,
        null or "" or "previous" => PreviousApp,
        var path => new SendTo(Kind.App, path),
    };

    /// <summary>
    /// Round-trips with Parse. An App target with a null path writes "previous", so it reads back
    /// as the previous-app option.
    /// </summary>
    public string Raw => How switch
    {
        Kind.Clipboard => "clipboard",
        Kind.PreviousApp => "previous",
        _ => App ?? "previous",
    };

    /// <summary>
    /// Claude when installed, else ChatGPT, else the previous-app option. Compared by
    /// process name ignoring case; the caller hands over the installed paths.
    /// </summary>
    public static string DefaultTarget(IEnumerable<string> installed)
    {
        // Listed once so the installed sequence is enumerated a single time across both preferred
        // names.
        var all = installed.ToList();
        foreach (var name in Preferred)
        {
            // The outer loop follows preference order, so Claude wins even when ChatGPT comes
            // first in the installed list.
            var hit = all.FirstOrDefault(p => NameOf(p).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) return hit;
        }
        // Returns the stored keyword, not a path, so Parse turns it back into PreviousApp.
        return PreviousApp.Raw;
    }

    public static string NameOf(string exePath)
    {
        var s = exePath.Replace('/', '\\');
        // Keeps the text after the last slash of either kind; e.g. "C:/x/Claude.EXE" gives
        // "Claude".
        s = s[(s.LastIndexOf('\\') + 1)..];
        return s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s[..^4] : s;
    }

    /// <summary>
    /// The target's display name. The previous app's process name is shown when the caller
    /// knows it.
    /// </summary>
    public string Title(string? previous, Func<string, string>? name = null) => How switch
    {
        Kind.Clipboard => "Clipboard only",
        Kind.PreviousApp =>
            $"The app you were in{(previous is { Length: > 0 } a ? $" ({a})" : "")}",
        _ => (name ?? NameOf)(App!),
    };

    /// <summary>The same naming as a verb phrase, e.g. "paste into Claude".</summary>
    public string Verb(string? previous, Func<string, string>? name = null) => How switch
    {
        Kind.Clipboard => "copy only",
        Kind.PreviousApp => previous is { Length: > 0 } a ? $"paste into {a}" : "copy only",
        _ => $"paste into {(name ?? NameOf)(App!)}",
    };

    public enum Kind { Clipboard, PreviousApp, App }
}
