using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeTec.Core;

/// <summary>
/// First-run guidance about the capture shortcut.
/// </summary>
public static class EmptyHint
{
    /// <summary>
    /// What first-run guidance says about the capture shortcut: the user's own when
    /// there is one. Empty or whitespace points at the tray instead.
    /// </summary>
    public static string Line(string? shortcut)
    {
        // Null stays null here, so null, empty and whitespace all point at the tray.
        var spoken = shortcut?.Trim();
        return string.IsNullOrEmpty(spoken)
            ? "Take a screenshot from the butter in the tray"
            : $"Take a screenshot with {spoken}";
    }

    public static (string Lead, IReadOnlyList<string> Caps, string Trail) Parts(string? shortcut)
    {
        // Parts follows Caps, not Line, so a shortcut whose pieces are all blank also points at
        // the tray.
        var caps = Caps(shortcut);
        return caps.Count == 0
            ? ("Take a screenshot from the butter in the tray", caps, "")
            : ("Take a screenshot with ", caps, "");
    }

    /// <summary>
    /// The shortcut's own pieces for the keycap row, split at each '+' after the first
    /// character, so a '+' key stays a key.
    /// </summary>
    public static IReadOnlyList<string> Caps(string? shortcut)
    {
        var spoken = shortcut?.Trim() ?? "";
        if (spoken.Length == 0)
        {
            return [];
        }
        var parts = new List<string>();
        var rest = spoken;
        while (rest.Length > 0)
        {
            // The search starts at 1, so "Ctrl++" splits into "Ctrl" and "+", and a lone "+" stays
            // one key.
            var join = rest.IndexOf('+', 1);
            if (join < 0)
            {
                parts.Add(rest);
                break;
            }
            parts.Add(rest[..join]);
            rest = rest[(join + 1)..];
        }
        // Every name for the Print Screen key shows as one short cap.
        return parts.Select(c => c.Trim() switch
        {
            "Print Screen" or "PrintScreen" or "PrtScn" => "PrtSc",
            _ => c.Trim(),
        }).Where(c => c.Length > 0).ToList();
    }
}
