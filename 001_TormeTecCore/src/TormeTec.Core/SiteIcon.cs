/*
 * Collects icon links from a page's HTML, adds the conventional root files as fallbacks, and ranks
 * them. Candidates scans each link tag, reads rel, href and sizes through Attribute and Size, and
 * resolves href against the page address. It then sorts everything by Score, highest first.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TormeTec.Core;

/// <summary>Finding a site's own icon in the HTML it serves.</summary>
public static class SiteIcon
{
    public sealed record Candidate(Uri Url, int Size, string Rel);

    private static readonly Regex LinkTag = new(@"<link\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static List<Candidate> Candidates(string html, Uri @base)
    {
        var found = new List<Candidate>();
        foreach (Match m in LinkTag.Matches(html))
        {
            var tag = m.Value;
            var rel = Attribute("rel", tag)?.ToLowerInvariant();
            // Keeps rel values with a token ending in "icon" (icon, shortcut icon,
            // apple-touch-icon) but drops any containing "mask". An href that doesn't resolve to
            // http or https is skipped.
            if (rel is null ||
                !rel.Split(' ').Any(r => r.EndsWith("icon", StringComparison.Ordinal)) ||
                rel.Contains("mask", StringComparison.Ordinal) ||
                Attribute("href", tag) is not {} href ||
                !Uri.TryCreate(@base, href.Trim(), out var url) ||
                url.Scheme is not ("http" or "https"))
                continue;
            found.Add(new Candidate(url, Size(Attribute("sizes", tag)), rel));
        }

        // The two root files are added only when the page didn't already link them, compared by
        // absolute URI.
        if (Uri.TryCreate(@base, "/", out var origin))
            foreach (var (file, rel) in new[] { ("apple-touch-icon.png", "apple-touch-icon"), ("favicon.ico", "icon") })
                if (Uri.TryCreate(origin, file, out var url) &&
                    !found.Any(c => c.Url.AbsoluteUri == url.AbsoluteUri))
                    found.Add(new Candidate(url, 0, $"{rel} fallback"));

        return Ordered(found);
    }

    public static int Size(string? sizes)
    {
        var s = sizes?.ToLowerInvariant();
        if (s is null) return 0;
        // "any" counts as 512. Otherwise the widest token wins, so "16x16 32x32" gives 32, and
        // unreadable or missing sizes give 0, meaning unknown.
        if (s.Contains("any", StringComparison.Ordinal)) return 512;
        var best = s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => int.TryParse(p.Split('x')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? (int?)n : null)
            .OfType<int>()
            .ToList();
        return best.Count > 0 ? best.Max() : 0;
    }

    public static int Score(Candidate c)
    {
        var apple = c.Rel.Contains("apple-touch-icon", StringComparison.Ordinal);
        var size = c.Size;
        // Unknown sizes are guessed from the kind of icon, then SVGs are capped at 150 and
        // fallbacks lose 8. A fallback favicon.ico scores 24 and a fallback apple-touch-icon 172,
        // so a declared 192x192 PNG still outranks both.
        if (size == 0) size = apple ? 180 : c.Url.AbsolutePath.ToLowerInvariant() switch
        {
            var p when p.EndsWith(".svg", StringComparison.Ordinal) => 512,
            var p when p.EndsWith(".ico", StringComparison.Ordinal) => 32,
            _ => 24
        };
        return Math.Min(size, c.Url.AbsolutePath.ToLowerInvariant().EndsWith(".svg", StringComparison.Ordinal) ? 150 : 512)
            - (c.Rel.Contains("fallback", StringComparison.Ordinal) ? 8 : 0);
    }

    public static List<Candidate> Ordered(IEnumerable<Candidate> list)
        => list.OrderByDescending(Score).ToList();

    private static string? Attribute(string name, string tag)
    {
        var m = Regex.Match(tag, "\\b" + name + "\\s*=\\s*(\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        for (var i = 2; i <= 4; i++)
            if (m.Groups[i].Success) return m.Groups[i].Value;
        return null;
    }
}
