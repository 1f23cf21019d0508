using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// The share endpoint and the asset uploads, each a single call, implemented over each
/// platform's stack.
/// </summary>
public interface IShareClient
{
    /// <summary>
    /// Body may be null even when Status is set.
    /// </summary>
    Task<(int Status, JsonObject? Body)> Post(JsonObject body);

    /// <summary>
    /// An upload reports only its status code, with no body.
    /// </summary>
    Task<int> Put(string url, string contentType, byte[] data);
}
