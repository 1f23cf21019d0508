/*
 * Pulls the key a tip names out of its sentence so the key can be drawn as caps. Split tries a
 * fixed list of forms in order and returns the first that matches, or the text unchanged with a
 * null key. Keys then breaks a key into one string per cap.
 */
using System.Text.RegularExpressions;

namespace TormeTec.Core;

/// <summary>
/// Breaks a tip's sentence apart from the key it names, so that key — and any keys
/// folded into it — can be drawn as actual key caps.
/// </summary>
public static partial class TipText
{
    public static (string Text, string? Key) Split(string text)
    {
        // Example: "Ctrl+Enter: send it" gives ("Send it", "Ctrl+Enter").
        foreach (var prefix in new[] { "Ctrl+Enter: ", "Ctrl+Shift+S: " })
        {
            if (!text.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var rest = text[prefix.Length..];
            rest = rest.Length == 0 ? rest : char.ToUpperInvariant(rest[0]) + rest[1..];
            return (rest, prefix[..^2]);
        }
        if (SizeKeys().Match(text) is { Success: true } m)
            return ((text[..m.Index] + ". These keys make it smaller or larger" + text[(m.Index + m.Length)..]).Replace("..", "."),
                "[+]");
        if (EnterKey().Match(text) is { Success: true } entering)
            return (text[..entering.Index] + text[(entering.Index + entering.Length)..], "Enter");
        if (HeldKey().Match(text) is { Success: true } held)
            return (text[..held.Index] + "(or hold the key)" + text[(held.Index + held.Length)..], held.Groups[1].Value);
        if (PressKey().Match(text) is { Success: true } press)
        {
            // When the match swallowed the ". " that ended the previous sentence, the full stop is
            // put back. "Drag to move. Press Delete." gives "Drag to move." with the key Delete.
            var kept = text[press.Index..(press.Index + press.Length)].StartsWith(". ", StringComparison.Ordinal) ? "." : "";
            var text2 = (text[..press.Index] + kept + text[(press.Index + press.Length)..]).Replace("..", ".").Trim();
            if (text2.StartsWith(". ", StringComparison.Ordinal)) text2 = text2[2..];
            return (text2, press.Groups[1].Value);
        }
        if (TrailingShortcut().Match(text) is { Success: true } trailing)
            return (text[..trailing.Index].TrimEnd(), trailing.Groups[1].Value);
        return (text, null);
    }

    [GeneratedRegex(@" *\(\[ and \] change the size\)")]
    private static partial Regex SizeKeys();
    [GeneratedRegex(@" *\((Enter)\)")]
    private static partial Regex EnterKey();
    [GeneratedRegex(@"\(or hold ([^)]+)\)")]
    private static partial Regex HeldKey();
    [GeneratedRegex(@"(?:,? or |\. |^)[Pp]ress (Enter|Escape|Space|Tab|Delete|[A-Z0-9])(?=$|[ .,;])")]
    private static partial Regex PressKey();
    [GeneratedRegex(@" *\(((?:(?:Ctrl|Alt|Shift)\+)+(?:[^ )]+)|\?)\)$")]
    private static partial Regex TrailingShortcut();

    /// <summary>
    /// A key written out as the things a finger means, one per cap.
    /// </summary>
    public static IReadOnlyList<string> Keys(string key)
    {
        if (key == "[+]") return ["[", "]"];
        var parts = new List<string>();
        var at = 0;
        while (at < key.Length)
        {
            // The search starts one past the part's start, so a '+' that begins a part is kept as
            // a key. "Ctrl++" gives ["Ctrl", "+"].
            var plus = key.IndexOf('+', at + 1);
            if (plus < 0) { parts.Add(key[at..]); break; }
            parts.Add(key[at..plus]);
            at = plus + 1;
        }
        // This drops empty parts, such as the one a trailing '+' leaves behind.
        return parts.Where(p => p.Length > 0).ToList();
    }
}
