using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// How a plan call reaches the server: a JSON body out, the status and the parsed body back.
/// </summary>
public interface IPlanTransport
{
    /// <summary>
    /// Body may be null, so check it alongside Status.
    /// </summary>
    Task<(int Status, JsonObject? Body)> Call(JsonObject body);
}
