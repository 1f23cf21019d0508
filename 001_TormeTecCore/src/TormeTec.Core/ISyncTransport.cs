using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// The sync endpoint and the asset transfers, implemented over each platform's stack.
/// </summary>
public interface ISyncTransport
{
    Task<(int Status, JsonObject? Body)> Call(JsonObject body);

    /// <summary>The bytes at the url, or null when there are none.</summary>
    Task<byte[]?> Get(string url);

    /// <summary>
    /// Unlike the share upload, headers come as a map; only the status code returns.
    /// </summary>
    Task<int> Put(string url, IReadOnlyDictionary<string, string> headers, byte[] data);
}
