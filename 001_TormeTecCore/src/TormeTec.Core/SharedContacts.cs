using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// The names this computer keeps for people by account and by email, read from a contacts file:
/// what a comment's entity block reads back as when it names an address and not a person. A
/// missing or unreadable file is no contacts, and every name is then null.
/// </summary>
public sealed class SharedContacts
{
    private readonly Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads <paramref name="file"/>: an array of <c>{ "account", "email", "name" }</c> rows.</summary>
    public SharedContacts(string file)
    {
        try
        {
            if (!File.Exists(file) || JsonNode.Parse(File.ReadAllText(file)) is not JsonArray rows) return;
            foreach (var row in rows.OfType<JsonObject>())
            {
                if ((string?)row["name"] is not { Length: > 0 } name) continue;
                if ((string?)row["account"] is { Length: > 0 } account) names.TryAdd(account, name);
                if ((string?)row["email"] is { Length: > 0 } email) names.TryAdd(email.Trim(), name);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
        }
    }

    /// <summary>The name kept for an account or an email address, or null when there is none.</summary>
    public string? NameOf(string accountOrEmail) => names.GetValueOrDefault(accountOrEmail.Trim());
}
