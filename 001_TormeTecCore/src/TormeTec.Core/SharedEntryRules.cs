using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// How a shared project's entries and marks are merged, and what its members may do
/// with them.
public static partial class SharedMerge
{
    /// What someone may do with the project. `viewer` means read-only — the owner
    /// can't hand it out from the app yet.
    public enum Role { Owner, Contributor, Viewer }

    /// <summary>
    /// Anything other than Viewer and Owner maps to "contributor".
    /// </summary>
    public static string Raw(this Role r) => r switch { Role.Viewer => "viewer", Role.Owner => "owner", _ => "contributor" };
    public static bool CanAdd(this Role r) => true;
    public static bool CanManage(this Role r) => r is Role.Owner;
    /// <summary>
    /// Viewer is titled "Contributor" as well.
    /// </summary>
    public static string Title(this Role r) => r == Role.Owner ? "Owner" : "Contributor";

    /// <summary>
    /// Only exactly "owner" reads as Owner. Anything else, including null, "Owner" and "viewer",
    /// reads as Contributor.
    /// </summary>
    public static Role ReadRole(string? s) => s == "owner" ? Role.Owner : Role.Contributor;

    /// A name as the avatar draws it: two letters from the name, or the email when there is
    /// no name.
    public static string Initials(string name, string email)
    {
        // Split on spaces only, with empties dropped, so doubled spaces add no empty words.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "Ada Lovelace King" gives "AL"; words after the second are ignored.
        if (words.Length >= 2) return (First(words[0]) + First(words[1])).ToUpperInvariant();
        if (words.Length == 1) return First(words[0]).ToUpperInvariant();
        // Empty name falls back to the email; both empty give "".
        return First(email).ToUpperInvariant();
    }

    // One grapheme cluster, not one UTF-16 char — "👩👦" is too, and a surrogate half
    // drawn on its own comes out as the replacement mark in most fonts.
    static string First(string s)
    {
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        // An empty string has no element, so the answer is "".
        return e.MoveNext() ? (string)e.Current! : "";
    }

    /// The member rule the server admits. It only catches plain mistakes — the
    /// confirmation proves the rest.
    [System.Text.RegularExpressions.GeneratedRegex(@"^[^\s@]+@[^\s@]+\.[^\s@]+$")]
    private static partial System.Text.RegularExpressions.Regex EmailPattern();

    /// An emails field, split and sorted: good ones (lower-cased, deduped), and the
    /// pieces that don't look like emails, so they can be shown rather than dropped unseen.
    public static (List<string> Good, List<string> Bad) Emails(string text)
    {
        var good = new List<string>();
        var bad = new List<string>();
        foreach (var piece in text.Split([',', ';', ' ', '\n', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Strips brackets and quotes from both ends; a piece made only of them is skipped.
            var e = piece.Trim('<', '>', '"', '\'');
            if (e.Length == 0) continue;
            // Deduped by lower-case form, and a repeat of a good address is neither added nor
            // marked bad. Bad pieces aren't deduped.
            if (EmailPattern().IsMatch(e) && !good.Contains(e.ToLowerInvariant()))
                good.Add(e.ToLowerInvariant());
            else if (!EmailPattern().IsMatch(e)) bad.Add(e);
        }
        return (good, bad);
    }

    /// A join link pasted whole, a query string and all, or just the code behind it — so
    /// the field can take either without asking which. Nothing shaped like a code is
    /// nothing, so a half-pasted link stops here rather than finding out from the server.
    public static string? JoinCode(string text)
    {
        var head = text.Trim().Split('?')[0];
        // Empty segments are dropped, so a trailing slash still finds the code.
        var code = head.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? head;
        return CodePattern().IsMatch(code) ? code : null;
    }

    /// <summary>
    /// 16 to 64 characters of letters, digits, "_" and "-".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9_-]{16,64}$")]
    private static partial System.Text.RegularExpressions.Regex CodePattern();

    /// Three-way merge of a project's items. Order is remote's first (so what was pulled
    /// moves up), then the local entries remote never heard of, in their own order, and
    /// every entry exactly once. An item one side deleted stays deleted unless the other
    /// side changed it, in which case the change wins.
    public static List<Item> Items(IReadOnlyList<Item> @base,
                                   IReadOnlyList<Item> local,
                                   IReadOnlyList<Item> remote)
    {
        Dictionary<Guid, Item> Map(IEnumerable<Item> list)
        {
            var dict = new Dictionary<Guid, Item>();
            // Duplicate Ids within one list keep the first.
            foreach (var m in list) dict.TryAdd(m.Id, m);
            return dict;
        }
        var b = Map(@base); var l = Map(local); var r = Map(remote);
        var merged = new List<Item>();
        var placed = new HashSet<Guid>();
        // An item's Id is the whole join — two items sharing one is a corrupt file.
        // Keep the first, once, where merges put it.
        void Put(Item item) { if (placed.Add(item.Id)) merged.Add(item); }
        foreach (var t in remote)
        {
            if (l.TryGetValue(t.Id, out var mine))
            {
                // Relies on Equals comparing content. When both sides changed an item, local's
                // version wins whole; fields are not merged.
                if (b.TryGetValue(t.Id, out var original) && mine.Equals(original))
                    Put(t); // remote changed, local didn't: take remote's version
                else
                    Put(mine); // local changed, or it's new on both sides: keep local
            }
            else
            {
                if (b.TryGetValue(t.Id, out var original) && t.Equals(original))
                {
                    // Local deleted this and remote didn't change it: the deletion stands.
                }
                else Put(t); // remote added this, or changed what local deleted: carry it over
            }
        }
        // Second pass: entries local has and remote lacks, appended in local order.
        foreach (var t in local)
            if (!r.ContainsKey(t.Id))
            {
                // No base copy means local added it, so it's kept.
                if (b.TryGetValue(t.Id, out var original) && t.Equals(original))
                {
                    // Remote deleted this and local didn't change it: the deletion stands.
                }
                else Put(t);
            }
        return merged;
    }

    /// Whether `me` may change or remove an item: the owner may, the reporter may, and
    /// so may whoever it's by — an item with no `by` counts as the reporter's.
    public static bool CanTouch(Item item, string me, Role role, string reporter)
        => role == Role.Owner || reporter == me || (item.By ?? reporter) == me;

    /// When someone hides a person, that person's marks are hidden too — all but
    /// redactions and fills, which decide what the image shows and stay.
    public static bool IsHidden(Item item, System.Collections.Generic.IReadOnlySet<string> hidden, string reporter)
        => item.Kind != ItemKind.Redaction && !item.IsFilled && hidden.Contains(item.By ?? reporter);

    /// A new mark arriving without a `by` is the writing client's own, so it is stamped
    /// with `me`. A mark someone may not touch keeps what it already said: handed back
    /// changed, it is put back as it was, and left out altogether, it is put back where
    /// it was.
    public static (List<Item> Items, bool Changed) GuardMarks(IReadOnlyList<Item> before, IReadOnlyList<Item> after,
        string me, Role role, string reporter)
    {
        var old = new Dictionary<Guid, Item>();
        foreach (var i in before) old.TryAdd(i.Id, i);
        // Only items new to `before` that lack `by` are stamped. An existing item keeps whatever
        // `by` it was handed back with, and is guarded below.
        var items = after.Select(i => old.ContainsKey(i.Id) || i.By != null ? i : i with { By = me }).ToList();
        var changed = false;
        for (var n = 0; n < items.Count; n++)
            if (old.TryGetValue(items[n].Id, out var was) && !CanTouch(was, me, role, reporter) && !items[n].Equals(was))
            { items[n] = was; changed = true; }
        for (var n = 0; n < before.Count; n++)
        {
            var was = before[n];
            if (CanTouch(was, me, role, reporter)) continue;
            if (items.Any(i => i.Id == was.Id)) continue;
            // Put back at its old index, clamped to the end. Earlier reinsertions shift later
            // ones, so the indices follow `before`'s order.
            items.Insert(Math.Min(n, items.Count), was);
            changed = true;
        }
        return (items, changed);
    }

    /// A shot's link is the address bar contents — a query string may carry what the page
    /// searched or a session, and this can leave the machine when sharing is on, so the
    /// shared copy loses it. A link without a scheme is cut at its query the same way.
    public static string? CleanUrl(string? s)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || string.IsNullOrEmpty(u.Host) || !s.Contains("://"))
        {
            var head = s.Split(['?', '#'])[0];
            return head.Length > 0 ? head : null;
        }
        var port = u.IsDefaultPort ? "" : $":{u.Port}";
        // The path is taken from the typed text. Only scheme, host and port are rebuilt, so any
        // user info before the host is left out.
        var afterAuthority = s[(s.IndexOf("://", StringComparison.Ordinal) + 3)..];
        var slash = afterAuthority.IndexOfAny(['/', '?', '#']);
        var path = slash >= 0 && afterAuthority[slash] == '/' ? afterAuthority[slash..].Split(['?', '#'])[0] : "";
        return $"{u.Scheme}://{u.Host}{port}{path}";
    }

    public static ShotSource? Shareable(ShotSource? s, bool includeContext)
    {
        // With context off, the whole source is withheld, not just its link.
        if (!includeContext || s is null) return null;
        var copy = s! with { Url = CleanUrl(s!.Url) };
        // A null IsPrivate counts as not private.
        if (s.IsPrivate == true)
            copy = copy with { Url = null, Page = null, Window = null, About = null };
        return copy;
    }
}

public static class SharedEntryRules
{
    /// The entry-level rule written once, where it is testable. `editedAt == null` is a
    /// change never made, so the deletion wins; no `deletedAt` keeps the change. At
    /// exactly equal times the deletion stands.
    public static bool KeepsLocalChange(DateTime? editedAt, DateTime? deletedAt)
    {
        if (editedAt is not { } edited) return false;
        if (deletedAt is not { } deleted) return true;
        // Compared in UTC, so a local and a UTC stamp of the same instant are equal. An
        // Unspecified kind is taken as local.
        return edited.ToUniversalTime() > deleted.ToUniversalTime();
    }

    /// What an opened project says when it has nothing to show — and what it says instead
    /// when shots are there but archived or hidden by the filter.
    public static string EmptyLine(string project, bool canAdd, int archived, int filteredOut)
    {
        // Archived is checked first; when any are archived, filtered-out shots aren't mentioned.
        if (archived > 0)
        {
            var shots = archived == 1 ? $"1 shot in {project} is" : $"{archived} shots in {project} are";
            var them = archived == 1 ? "it" : "them";
            return $"{shots} in your Archive. The others in the project still see {them}; open the Archive to bring {them} back here.";
        }
        if (filteredOut > 0)
            return filteredOut == 1
                ? $"1 shot in {project} is hidden by the filter above."
                : $"{filteredOut} shots in {project} are hidden by the filter above.";
        return canAdd
            ? $"Nothing in {project} yet. Take a screenshot while it’s open and everyone in it will see it."
            : $"Nothing in {project} yet. Shots its members add will appear here.";
    }
}
