using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeTec.Core;

/// The AI chats and builders screenshots are asked into — named so the paste
/// alert can say which one is waiting on the other end.
public static class SendSites
{
    public sealed record Site(string Host, string Name, uint Color)
    {
        public string Address => "https://" + Host + "/";
    }

    /// <summary>
    /// Lookups return the first match in this order. Names aren't unique (two hosts say "ChatGPT"),
    /// so history and `Usual` go by Host, never Name.
    /// </summary>
    public static readonly Site[] Known =
    [
        new("claude.ai", "Claude", 0xD97757),
        new("chatgpt.com", "ChatGPT", 0x000000),
        new("chat.openai.com", "ChatGPT", 0x000000),
        new("gemini.google.com", "Gemini", 0x1A73E8),
        new("aistudio.google.com", "AI Studio", 0x1A73E8),
        new("notebooklm.google.com", "NotebookLM", 0x000000),
        new("lovable.dev", "Lovable", 0xFF4D6D),
        new("bolt.new", "Bolt", 0x1389FD),
        new("v0.dev", "v0", 0x000000),
        new("v0.app", "v0", 0x000000),
        new("replit.com", "Replit", 0xF26207),
        new("cursor.com", "Cursor", 0x000000),
        new("perplexity.ai", "Perplexity", 0x20808D),
        new("grok.com", "Grok", 0x000000),
        new("copilot.microsoft.com", "Copilot", 0x0078D4),
        new("chat.deepseek.com", "DeepSeek", 0x4D6BFE),
        new("chat.mistral.ai", "Le Chat", 0xFA520F),
        new("poe.com", "Poe", 0x5D5CDE),
        new("meta.ai", "Meta AI", 0x0866FF),
        new("base44.com", "Base44", 0xFF6B00),
        new("figma.com", "Figma", 0x000000),
    ];

    /// The site a page's address belongs to, if it's one of ours —
    /// gemini.google.com also counts for a subdomain of it.
    public static Site SiteOf(string? address)
    {
        // Null, relative or hostless addresses yield null despite the non-nullable return type, so
        // callers must check.
        if (address == null || !Uri.TryCreate(address, UriKind.Absolute, out var u) || u.Host.Length == 0)
            return null!;
        var host = u.Host.ToLowerInvariant();
        return Known.FirstOrDefault(s => host == s.Host || host.EndsWith("." + s.Host, StringComparison.Ordinal))!;
    }

    /// The setting a browser's remembered sites live under — the executable's
    /// name, whichever edition of it that is.
    public static string Key(string browserExe)
        => "send.sites." + browserExe.Replace('/', '\\').Split('\\')[^1].ToLowerInvariant();

    /// How many of the newest screenshots the usual destination is worked out
    /// from — a week's worth won't shift overnight, and a month's won't have
    /// caught the AI that replaced the one everyone used in spring.
    public const int Window = 8;

    /// Fewer pastes than this and there isn't enough to call anything the usual.
    public const int Needed = 3;

    /// `history` with this link's host on the end, keeping only the newest `Window`.
    public static List<string> Noted(IEnumerable<string> history, string? address)
    {
        var h = history.ToList();
        // An unknown or missing address is kept as "", not dropped, so it takes up a slot in the
        // window and counts against the leader in `Usual`.
        h.Add(SiteOf(address)?.Host ?? "");
        // Nine entries after the add keep the last eight; fewer than nine are kept whole.
        return h.Skip(Math.Max(0, h.Count - Window)).ToList();
    }

    /// The destination the screenshots were mostly pasted to — or none, when the
    /// leading site has fewer than `Needed` pastes or no more than the pastes that
    /// named no site, since then it isn't the usual, it's just where they happen to have been.
    public static Site? Usual(IEnumerable<string> history)
    {
        // Judged on the newest `Window` only, even if a longer list is handed in.
        var h = history.TakeLast(Window).ToList();
        int didNotSay = h.Count(x => x.Length == 0);
        // A tie goes to the host that appears first in the window: groups keep first-seen order
        // and the sort is stable.
        var best = h.Where(x => x.Length > 0).GroupBy(x => x).OrderByDescending(g => g.Count()).FirstOrDefault();
        // Eight entries with three claude.ai and three "" give none (3 ≤ 3). Four claude.ai, three
        // "" and one other give Claude.
        if (best == null || best.Count() < Needed || best.Count() <= didNotSay)
            return null;
        // A host that has since left `Known` gives null.
        return Known.FirstOrDefault(s => s.Host == best.Key)!;
    }
}
