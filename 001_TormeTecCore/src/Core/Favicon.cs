using System.Text.RegularExpressions;

namespace TormeTec.Core;

/// Favicons: the origin an icon belongs to, the name it is kept under once fetched,
/// and the icons a page declares, in the order they are worth asking for.
public static class Favicon
{
    /// Where a favicon is understood to live: the scheme, the host, the port, and nothing
    /// else. Two addresses on one site share one image. Null for anything that isn't
    /// http or https or has no host — about:blank, a file, data: — which has nothing on
    /// the network to fetch.
    public static string? Origin(string address)
    {
        // The scheme is lowered here so an "HTTP" address passes the check below.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var u)) return null;
        string scheme = u.Scheme.ToLowerInvariant();
        if (scheme is not ("http" or "https") || string.IsNullOrEmpty(u.Host)) return null;
        return scheme + "://" + u.Host.ToLowerInvariant() + (u.IsDefaultPort ? "" : $":{u.Port}");
    }

    /// Where the image is kept once fetched: the origin flattened into one file name,
    /// with "://", colons and slashes turned into underscores. An origin that had no
    /// icon is kept under `.none` rather than `.png`.
    public static string FileName(string origin, bool missing = false) =>
        origin.Replace("://", "_").Replace(":", "_").Replace("/", "_")
            + (missing ? ".none" : ".png");

    /// The http and https icons a page declares, mask icons left out: the declared size
    /// first, biggest first, and the order they were declared in for the ties. An icon
    /// without a size counts as 16 pixels; one over 256 pixels counts as 0 and goes last.
    public static List<Uri> IconLinks(string html, Uri baseUri)
    {
        var found = new List<(Uri U, int Size, int Order)>();
        foreach (Match m in Tag.Matches(html))
        {
            string tag = m.Value;
            string? rel = Attribute("rel", tag)?.ToLowerInvariant();
            // Lets through "icon", "shortcut icon" and "apple-touch-icon", while "mask-icon" is
            // dropped by the second test.
            if (rel is null || !rel.Contains("icon") || rel.Contains("mask")) continue;
            string? href = Attribute("href", tag);
            // A relative href is resolved against baseUri. One that resolves to data: or another
            // scheme is dropped by the next check.
            if (href is null || !Uri.TryCreate(baseUri, href, out var u)) continue;
            if (u.Scheme is not ("http" or "https")) continue;
            string? sizes = Attribute("sizes", tag);
            // Only the part before the first x is read: "32x32" gives 32, "16x16 32x32" gives 16,
            // and "any" fails to parse and counts as 16.
            int size = sizes is not null && int.TryParse(sizes.ToLowerInvariant().Split('x')[0], out int n)
                ? n : 16; // undeclared counts as 16
            // found.Count before the add is this icon's declaration index, which breaks size ties
            // in the sort.
            found.Add((u, size > 256 ? 0 : size, found.Count));
        }
        return [.. found
            .OrderByDescending(f => f.Size)
            .ThenBy(f => f.Order)
            .Select(f => f.U)];
    }

    private static readonly Regex Tag = new(@"<link\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// Quoted, single-quoted or bare, and rel and href in either order with anything in
    /// between.
    private static string? Attribute(string name, string tag)
    {
        Match m = Regex.Match(tag, @"\b" + name + @"\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))",
            RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        // Groups 2, 3 and 4 are the double-quoted, single-quoted and bare forms, and only one of
        // them matches. An empty quoted value returns "" rather than null.
        for (int i = 2; i <= 4; i++)
            if (m.Groups[i].Success) return m.Groups[i].Value;
        return null;
    }

    /// How long an origin that had nothing is left alone before it's worth asking again.
    public static readonly TimeSpan RetryAfter = TimeSpan.FromDays(1);
}
