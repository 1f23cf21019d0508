using System.Text;
using System.Text.RegularExpressions;

namespace TormeTec.App.Talk;

/// <summary>
/// Whisper's segments as the words that go into a comment: joined, with the marks whisper.cpp puts
/// in for what is not speech taken out.
/// </summary>
internal static partial class WhisperText
{
    /// <summary>
    /// The segments of one pass as one line of text.
    /// </summary>
    /// <param name="segments">The text of each segment, in order.</param>
    /// <returns>The words, single-spaced, or empty when nothing was said.</returns>
    /// <remarks>
    /// Sounds come back in brackets ([BLANK_AUDIO], (music), *laughs*), a change of speaker as
    /// "&gt;&gt;"; none of them was said.
    /// </remarks>
    public static string Clean(IEnumerable<string> segments)
    {
        var text = new StringBuilder();
        foreach (var segment in segments)
        {
            var words = NotSpoken().Replace(segment, " ").Replace(">>", " ");
            words = Spaces().Replace(words, " ").Trim();
            if (words.Length == 0 || words.All(c => char.IsPunctuation(c) || char.IsWhiteSpace(c)))
            {
                continue;
            }

            if (text.Length > 0)
            {
                text.Append(' ');
            }

            text.Append(words);
        }

        return text.ToString();
    }

    /// <summary>A sound whisper.cpp writes down: [..], (..) or *..*.</summary>
    [GeneratedRegex(@"\[[^\]]*\]|\([^)]*\)|\*[^*]*\*")]
    private static partial Regex NotSpoken();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
