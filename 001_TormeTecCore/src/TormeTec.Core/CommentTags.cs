using System.Text.RegularExpressions;

namespace TormeTec.Core;

/// <summary>
/// The @ and # tags in a comment: where they are in the note, and which names come up most often.
/// </summary>
public static partial class CommentTags
{
    /// <param name="Mark">'@' or '#'.</param>
    /// <param name="Text">Including the mark.</param>
    /// <param name="Start">UTF-16 offset in the note.</param>
    public readonly record struct Tag(char Mark, string Text, int Start, int Length)
    {
        public int End => Start + Length;
    }

    /// <summary>@name and #name tokens: letters, digits and underscores, with dots and dashes allowed inside.</summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_@#])[@#][\p{L}\p{N}_](?:[\p{L}\p{N}_.\-]*[\p{L}\p{N}_])?")]
    private static partial Regex Pattern();

    /// <summary>
    /// Start is the regex Index, a UTF-16 offset, so End lines up with string slicing on the same
    /// text.
    /// </summary>
    public static IReadOnlyList<Tag> Tags(string text) =>
        Pattern().Matches(text).Select(m => new Tag(m.Value[0], m.Value, m.Index, m.Length)).ToList();

    /// <summary>
    /// Tags as DISTINCT names, forgetting letter case, ordered by how many texts use them, then by name without the
    /// mark, then by the whole name; the same word typed as @TaskRows and @taskrows is one name, shown as first seen.
    /// </summary>
    public static IReadOnlyList<string> Common(IEnumerable<string> texts)
    {
        var count = new Dictionary<string, int>();
        var shown = new Dictionary<string, string>();
        foreach (var text in texts)
        {
            foreach (var name in Tags(text).Select(t => t.Text).Distinct())
            {
                var key = name.ToLowerInvariant();
                count[key] = count.GetValueOrDefault(key) + 1;
                // TryAdd keeps the first spelling seen, so later case variants count toward it
                // without changing how it is shown.
                shown.TryAdd(key, name);
            }
        }
        // Keys are lowercased, and a count is the number of texts, not occurrences. k[1..] drops
        // the mark so @x and #x sort next to each other. The full key then breaks the tie, and
        // ordinally '#' comes before '@'.
        return count.Keys.OrderByDescending(k => count[k]).ThenBy(k => k[1..], StringComparer.Ordinal)
            .ThenBy(k => k, StringComparer.Ordinal).Select(k => shown[k]).ToList();
    }
}
