#nullable enable
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>Answers each request with the reply set up for its <c>op</c>, or a 400 "bad op" when there is none. Every request is
/// recorded in <see cref="Sent"/>.</summary>
public sealed class PlanStandIn : IPlanTransport
{
    public readonly List<JsonObject> Sent = new();
    public readonly Dictionary<string, (int Status, JsonObject Body)> Replies = new();

    public Task<(int Status, JsonObject Body)> Call(JsonObject body)
    {
        // The request is cloned, so a caller changing its object later leaves the record as sent.
        Sent.Add((JsonObject)body.DeepClone());
        // A request without op looks up the key "", so a reply set under "" answers it.
        var op = body["op"]?.GetValue<string>() ?? "";
        // The reply is cloned, so a caller can change it without changing later answers.
        return Task.FromResult(Replies.TryGetValue(op, out var r)
            ? (r.Status, (JsonObject)r.Body.DeepClone())
            : (400, new JsonObject { ["error"] = "bad op" }));
    }
}
