using System.Text.RegularExpressions;

namespace TormeTec.Core;

/// <summary>
/// Newlines inside a comment keep going where the line was, so a pasted or typed list stays one list. Continuing a
/// numbered list counts up; pressing return on an empty item leaves the list instead of starting a blank one. Pure
/// over (text, caret): returns the new text and where the caret belongs.
/// </summary>
public static partial class CommentLists
{
    /// <summary>Whether this line starts a numbered item, as its indent, number, separator, and the rest of it.</summary>
    [GeneratedRegex(@"^(\s*)(\d+)([.)])(\s+)(.*)$")]
    private static partial Regex Numbered();

    /// <summary>Whether this line starts a bulleted item, so a continuation carries the same bullet.</summary>
    [GeneratedRegex(@"^(\s*)([-•*])(\s+)(.*)$")]
    private static partial Regex Bulleted();

    /// <summary>
    /// The line the caret is on starts a list item: continue with the next prefix, or end the list when the item is empty.
    /// </summary>
    public static (string Text, int Caret) NewLine(string text, int caret)
    {
        // A caret below 0 or past the end would make the slices below throw. Clamping turns it
        // into a plain edge position.
        caret = Math.Clamp(caret, 0, text.Length);
        // Searching back from caret-1 finds the newline that ends the previous line. When there is
        // none, -1 + 1 gives 0. For "a\n1. x" with caret 6, lineStart is 2.
        var lineStart = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
        // Only the text before the caret is matched. Anything after it on the same line does not
        // decide whether this is an item.
        var line = text[lineStart..caret];

        string? continuation = null;
        var endsList = false;
        // TryParse fails on a number too big for int. The bullet pattern never matches a digit, so
        // such a line falls through and gets a plain newline.
        if (Numbered().Match(line) is { Success: true } numbered && int.TryParse(numbered.Groups[2].Value, out var number))
        {
            endsList = numbered.Groups[5].Value.Trim().Length == 0;
            // Indent, separator and spacing are copied exactly, so "  2) x" continues as "  3) ".
            continuation = numbered.Groups[1].Value + (number + 1) + numbered.Groups[3].Value + numbered.Groups[4].Value;
        }
        else if (Bulleted().Match(line) is { Success: true } bulleted)
        {
            endsList = bulleted.Groups[4].Value.Trim().Length == 0;
            continuation = bulleted.Groups[1].Value + bulleted.Groups[2].Value + bulleted.Groups[3].Value;
        }

        if (continuation is null) return (text.Insert(caret, "\n"), caret + 1);

        // No newline is added here. The prefix between lineStart and the caret is removed, and the
        // text after the caret stays.
        if (endsList)
        {
            // Return on an empty item: drop its prefix and leave the caret where the list was.
            return (text[..lineStart] + text[caret..], lineStart);
        }

        var added = "\n" + continuation;
        return (text.Insert(caret, added), caret + added.Length);
    }
}
