using System.Globalization;
using System.Text.RegularExpressions;

namespace TormeTec.App.Canvas;

/// <summary>
/// Words heard by the speech recogniser, made to sit in a comment: spaced from what they follow,
/// starting a sentence with a capital and carrying on one without, and — when they are the whole
/// comment — in the form a label takes, without the full stop the recogniser adds.
/// </summary>
internal static partial class SpokenText
{
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>The words as they go in after <paramref name="before"/>: their spacing made one
    /// space, a space between them and a word they follow, a capital where a sentence starts and
    /// none in the middle of one.</summary>
    public static string Fitted(string words, string before)
    {
        string said = Spaces().Replace(words ?? "", " ").Trim();
        if (said.Length == 0) return "";

        string last = before.TrimEnd(' ', '\t');
        bool startsSentence = last.Length == 0 || last[^1] is '.' or '!' or '?' or '\n' or ':' || before.EndsWith('\n');
        said = startsSentence ? Capital(said) : Lower(said);

        // Punctuation that leans on the word before it takes no space.
        bool leans = said[0] is ',' or '.' or '!' or '?' or ';' or ':' or ')';
        bool spaced = before.Length == 0 || char.IsWhiteSpace(before[^1]) || before[^1] is '(' or '"' || leans;
        return spaced ? said : " " + said;
    }

    /// <summary>A comment that is nothing but what was said, as a label: trimmed, with a capital,
    /// and without the one full stop that closes a single sentence.</summary>
    public static string Alone(string text)
    {
        string said = Spaces().Replace(text ?? "", " ").Trim();
        if (said.Length == 0) return "";
        said = Capital(said);
        string body = said[..^1];
        if (said[^1] == '.' && !body.EndsWith('.') && body.IndexOfAny(['.', '!', '?']) < 0)
            said = body;
        return said;
    }

    private static string Capital(string s) =>
        char.IsLower(s[0]) ? char.ToUpper(s[0], CultureInfo.CurrentCulture) + s[1..] : s;

    /// <summary>The first letter in small, unless the word is all capitals or the word "I".</summary>
    private static string Lower(string s)
    {
        int end = s.IndexOf(' ');
        string first = end < 0 ? s : s[..end];
        bool keep = first is "I" || first.StartsWith("I'", StringComparison.Ordinal)
            || (first.Length > 1 && first.Where(char.IsLetter).All(char.IsUpper));
        return keep || !char.IsUpper(s[0]) ? s : char.ToLower(s[0], CultureInfo.CurrentCulture) + s[1..];
    }
}
