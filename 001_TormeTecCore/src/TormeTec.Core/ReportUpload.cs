using System.Security.Cryptography;

namespace TormeTec.Core;

/// <summary>
/// Where a report goes and how it is signed for the trip: one PUT per report, to the endpoint with the
/// report's id as the file name, and the SHA-256 of the body in hex.
/// </summary>
public static class ReportUpload
{
    /// <summary>
    /// Whether a name can be a report's id: a GUID written as <see cref="Report.Id"/> writes it, upper case
    /// with hyphens. Nothing else may shape the address a report goes to.
    /// </summary>
    public static bool IsValidId(string? id) =>
        id is { Length: 36 }
        && Guid.TryParseExact(id, "D", out _)
        && id.All(c => c == '-' || char.IsDigit(c) || c is >= 'A' and <= 'F');

    /// <summary>The address one report is put to: <c>{endpoint}/{id}.json</c>.</summary>
    public static Uri Url(string id, string endpoint)
    {
        if (!IsValidId(id)) throw new ArgumentException("not a report id: " + id, nameof(id));
        return new Uri(endpoint.TrimEnd('/') + "/" + id + ".json", UriKind.Absolute);
    }

    /// <summary>The SHA-256 of the body, lower-case hex, as the upload's content hash header wants it.</summary>
    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
