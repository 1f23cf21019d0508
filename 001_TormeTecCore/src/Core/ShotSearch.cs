namespace TormeTec.Core;

/// <summary>
/// What a search finds in a shot's words: each word of the query found at the start of a word of the
/// text, whatever the case, so "tree" finds "Treehouse" but not "Street" and "1412" is not found by
/// "412". Hebrew is found inside a word too, since its prepositions and articles are written joined to
/// the word. And where on the canvas the words it found stand.
/// </summary>
public static class ShotSearch
{
    /// <summary>
    /// Whether every word of <paramref name="query"/> is in <paramref name="text"/>: at the start of
    /// a word, or anywhere for a word in Hebrew or one that starts with a mark such as # or @. An
    /// empty query matches everything.
    /// </summary>
    public static bool Matches(string text, string query)
    {
        foreach (var term in Terms(query))
            if (!Has(text, term)) return false;
        return true;
    }

    /// <summary>
    /// The boxes, on the canvas, of the recognised words in the markup's shots that the query finds:
    /// every word that one of the query's words finds, or the whole line when only the line as a
    /// whole has them all (a query such as "sales.xlsx" read as one word by another recognizer).
    /// </summary>
    /// <param name="markup">The shots searched.</param>
    /// <param name="query">What was typed.</param>
    /// <param name="lines">A shot's recognised lines, or null when it has none.</param>
    public static List<Rct> Hits(Markup markup, string query, Func<Guid, IReadOnlyList<ShotText.Line>?> lines)
    {
        var hits = new List<Rct>();
        var terms = Terms(query);
        if (terms.Count == 0) return hits;
        foreach (var shot in markup.Shots)
        {
            if (lines(shot.Id) is not { } read) continue;
            foreach (var line in read)
            {
                int before = hits.Count;
                foreach (var word in line.Words)
                    if (terms.Any(term => Has(word.Text, term)))
                        hits.Add(word.Rect);
                if (hits.Count == before && terms.All(term => Has(line.Text, term)))
                    hits.Add(line.Rect);
            }
        }
        return hits;
    }

    /// <summary>The query's words, each once.</summary>
    static List<string> Terms(string query) =>
        query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Whether the term is in the text where a search should find it.</summary>
    static bool Has(string text, string term)
    {
        bool anywhere = !char.IsLetterOrDigit(term[0]) || term.Any(IsHebrew);
        for (int at = text.IndexOf(term, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = at + 1 < text.Length ? text.IndexOf(term, at + 1, StringComparison.OrdinalIgnoreCase) : -1)
        {
            if (anywhere || at == 0 || !char.IsLetterOrDigit(text[at - 1])) return true;
        }
        return false;
    }

    static bool IsHebrew(char c) => c is >= '\u0590' and <= '\u05FF';
}
