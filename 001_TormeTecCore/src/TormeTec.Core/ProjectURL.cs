/*
 * Turns pasted text into one http or https address, or rejects it. Normalize adds a missing scheme
 * and passes the string to Parse, which splits it into scheme, host, port, path and query. It then
 * checks the host with IsDomain and rebuilds the address from those parts alone, so fragments and
 * user info never survive. Origin and Display work on the addresses this produces.
 */
namespace TormeTec.Core;

/// <summary>What a copied link is worth checking: a URL to read and attach, or not one at all.</summary>
public static class ProjectURL
{
    public static string? Normalize(string? text)
    {
        var s = (text ?? "").Trim();
        if (s.Length == 0 || s.Any(char.IsWhiteSpace)) return null;

        var lower = s.ToLowerInvariant();
        if (lower.StartsWith("//", StringComparison.Ordinal)) s = "https:" + s;
        else
        {
            var sep = lower.IndexOf("://", StringComparison.Ordinal);
            if (sep >= 0)
            {
                var scheme = lower[..sep];
                if (scheme != "http" && scheme != "https") return null;
            }
            else if (lower.StartsWith("http:", StringComparison.Ordinal) || lower.StartsWith("https:", StringComparison.Ordinal))
                return null;
            else s = "https://" + s;
        }

        if (Parse(s) is not { } parts) return null;
        if (parts.Host != "localhost" && !IsDomain(parts.Host)) return null;

        var path = parts.Path == "/" ? "" : parts.Path;
        var result = $"{parts.Scheme}://{parts.Host}{(parts.Port is {} port ? $":{port}" : null)}{path}{(parts.Query is {} q ? $"?{q}" : null)}";
        if (result.EndsWith('/') && parts.Query == null) result = result[..^1];
        return result;
    }

    /// <summary>Scheme://host[:port] of an address, or null when there is no host to compare by.</summary>
    /// <remarks>Exactly the values Normalize builds an address on, so a saved address and the address behind it always agree.</remarks>
    public static string? Origin(string? address)
        => address is not null && Parse(address) is { Host.Length: > 0 } parts
            ? $"{parts.Scheme}://{parts.Host}{(parts.Port is { } port ? $":{port}" : null)}"
            : null;

    public static string Display(string address)
    {
        var s = address;
        foreach (var scheme in new[] { "https://", "http://" })
            if (s.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) s = s[scheme.Length..];
        if (s.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) s = s[4..];
        return s;
    }

    public static bool IsDomain(string host)
    {
        var labels = host.Split('.');
        // The last label must be at least two letters. Every label is 1 to 63 letters, digits or
        // hyphens and cannot start or end with a hyphen.
        if (labels.Length < 2 || labels[^1].Length < 2 || !labels[^1].All(char.IsLetter)) return false;
        return labels.All(l =>
            l.Length is > 0 and <= 63 &&
            !l.StartsWith('-') &&
            !l.EndsWith('-') &&
            l.All(c => char.IsLetter(c) || char.IsDigit(c) || c == '-'));
    }

    internal sealed record Parts(string Scheme, string Host, string? Port, string Path, string? Query);

    internal static Parts? Parse(string address)
    {
        var sep = address.IndexOf("://", StringComparison.Ordinal);
        if (sep <= 0) return null;
        var scheme = address[..sep].ToLowerInvariant();
        if (scheme != "http" && scheme != "https") return null;

        var rest = address[(sep + 3)..];
        var fragment = rest.IndexOf('#');
        if (fragment >= 0) rest = rest[..fragment];

        var slash = rest.IndexOfAny(['/', '?']);
        var authority = slash < 0 ? rest : rest[..slash];
        var pq = slash < 0 ? "" : rest[slash..];
        var at = authority.LastIndexOf('@');
        if (at >= 0) authority = authority[(at + 1)..];

        string? port = null;
        var host = authority;
        var colon = authority.IndexOf(':');
        if (colon >= 0)
        {
            host = authority[..colon];
            var p = authority[(colon + 1)..];
            // A colon with nothing after it, as in "example.com:", leaves the port unset rather
            // than failing.
            if (p.Length > 0)
            {
                if (!p.All(char.IsAsciiDigit)) return null;
                port = p;
            }
        }
        host = host.ToLowerInvariant();
        if (host.Length == 0) return null;

        var q = pq.IndexOf('?');
        var path = q < 0 ? pq : pq[..q];
        var query = q < 0 ? null : pq[(q + 1)..];
        return new Parts(scheme, host, port, path, query);
    }
}
