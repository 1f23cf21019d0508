using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// Where the accounts signed in on this computer live: a list of them and which one is in use, kept in
/// Accounts/accounts.json under the app's folder, and a folder of its own per account under Accounts, named
/// by the account's id. "This computer only" is the app's folder itself.
/// </summary>
public static class AccountsLayout
{
    /// <summary>One account signed in on this computer: its folder's id, and who it is.</summary>
    public sealed record Profile(string Id, string Email, string Name, string Picture);

    /// <summary>The folder, under the app's, that holds every account's own folder and the list.</summary>
    public const string Folder = "Accounts";

    /// <summary>What moves into an account's folder when it is the first one signed in: the shots, the
    /// Trash and the share links made so far.</summary>
    public static readonly IReadOnlyList<string> Carried = ["History", "Trash"];
    public const string ShareLinks = "ShareLinks.json";

    /// <summary>The list of accounts under <paramref name="root"/>.</summary>
    public static string FilePath(string root) => Path.Combine(root, Folder, "accounts.json");

    /// <summary>An account's own folder, or <paramref name="root"/> itself for this computer only (null).</summary>
    public static string Root(string root, string? id) => id is null ? root : Path.Combine(root, Folder, id);

    /// <summary>An account's id: the same for the same address however it is written, and a plain folder
    /// name whatever the address holds.</summary>
    public static string Id(string email) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())))[..16];

    /// <summary>The accounts and the one in use, from the list's text; none for a missing or unreadable
    /// list, and an entry without an id or an email is skipped.</summary>
    public static (List<Profile> Profiles, string? Active) Parse(string? json)
    {
        var profiles = new List<Profile>();
        if (string.IsNullOrWhiteSpace(json)) return (profiles, null);
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return (profiles, null);
            foreach (var node in o["profiles"] as JsonArray ?? [])
            {
                if (node is not JsonObject p || Text(p["id"]) is not { Length: > 0 } id || Text(p["email"]) is not { Length: > 0 } email)
                    continue;
                if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id is "." or ".." || profiles.Any(x => x.Id == id)) continue;
                profiles.Add(new Profile(id, email, Text(p["name"]) ?? "", Text(p["picture"]) ?? ""));
            }
            return (profiles, Text(o["active"]));
        }
        catch (JsonException) { return (new List<Profile>(), null); }
    }

    /// <summary>The list's text for these accounts and the one in use.</summary>
    public static string Write(IEnumerable<Profile> profiles, string? active)
    {
        var list = new JsonArray();
        foreach (var p in profiles)
            list.Add(new JsonObject { ["id"] = p.Id, ["email"] = p.Email, ["name"] = p.Name, ["picture"] = p.Picture });
        var o = new JsonObject { ["profiles"] = list };
        if (active is not null) o["active"] = active;
        return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Moves this computer's own shots, Trash and share links into an account's folder, for the first account
    /// signed in. What the account's folder already holds stays: a shot it has already is left where it was,
    /// and share links are joined, the account's own winning.
    /// </summary>
    public static void MoveHistory(string root, string id)
    {
        var to = Root(root, id);
        Directory.CreateDirectory(to);
        foreach (var name in Carried)
        {
            var from = Path.Combine(root, name);
            if (!Directory.Exists(from)) continue;
            var into = Path.Combine(to, name);
            Directory.CreateDirectory(into);
            foreach (var dir in Directory.GetDirectories(from))
            {
                var target = Path.Combine(into, Path.GetFileName(dir));
                if (!Directory.Exists(target) && !File.Exists(target)) Directory.Move(dir, target);
            }
            foreach (var file in Directory.GetFiles(from))
            {
                var target = Path.Combine(into, Path.GetFileName(file));
                if (!File.Exists(target) && !Directory.Exists(target)) File.Move(file, target);
            }
            if (!Directory.EnumerateFileSystemEntries(from).Any()) Directory.Delete(from);
        }
        var links = Path.Combine(root, ShareLinks);
        if (!File.Exists(links)) return;
        var kept = Path.Combine(to, ShareLinks);
        if (!File.Exists(kept))
        {
            File.Move(links, kept);
            return;
        }
        var joined = ShareLinkFile.Parse(File.ReadAllText(links));
        foreach (var (key, link) in ShareLinkFile.Parse(File.ReadAllText(kept))) joined[key] = link;
        File.WriteAllText(kept, ShareLinkFile.Write(joined));
        File.Delete(links);
    }

    private static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
