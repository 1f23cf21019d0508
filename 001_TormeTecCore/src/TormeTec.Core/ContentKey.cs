namespace TormeTec.Core;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// One item's content key: SHA-256 of the canonical canvas JSON with
/// <c>group</c> and <c>order</c> stripped, lower-case hex.
/// </summary>
public static class ContentKey
{
    /// <summary>The outer canvas JSON, key-sorted, compact, as escaping-safe .NET text.</summary>
    public static string Canonical(string canvasJson)
    {
        var o = JsonNode.Parse(canvasJson)!.AsObject();
        // Both keys are dropped so that regrouping or reordering leaves the key unchanged.
        // Removing a key that is absent is a no-op.
        o.Remove("group");
        o.Remove("order");
        return FoundationJson.Write(o, FoundationJson.NumberStyle.Serialization);
    }

    /// <summary>Lower-case hex SHA-256 of the canonical canvas JSON.</summary>
    public static string Of(string canvasJson) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(canvasJson))));
}
