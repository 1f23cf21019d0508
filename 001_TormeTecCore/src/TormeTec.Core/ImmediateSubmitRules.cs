namespace TormeTec.Core;

/// <summary>The decisions TormeTec makes when the user asks for immediate submit.</summary>
public static class ImmediateSubmitRules
{
    /// <summary>Whether the destination executable is a chat or conversation app.</summary>
    public static bool IsChat(string? exe) => exe is not null && chat.Contains(SendTo.NameOf(exe).ToLowerInvariant());

    /// <summary>The choice card's scope line; for chats the "for processing" clause is left out.</summary>
    public static string Caption(string name, bool chat) =>
        $"Skip markup and send straight to {name}{(chat ? "" : " for processing")}.";

    /// <summary>How a capture is named to its reader in that card.</summary>
    public static string Reader(string name, bool chat) => chat ? "whoever you’re chatting with" : name;

    /// <summary>The card's noun: Claude itself, the CLI tool running in a terminal when one is named,
    /// or else the app's own name.</summary>
    public static string Name(bool claude, bool terminal, string appName, string? cliTool) =>
        claude ? "Claude" : terminal && cliTool is { Length: > 0 } ? cliTool : appName;

    /// <summary>What one shortcut press submits the fresh capture to: the previous app when it is a
    /// known one, the app chosen now, or null.</summary>
    public static string? Target(SendTo choice, string? chosenNow, string? previousExe, Func<string, bool> isKnown) =>
        choice.How switch
        {
            SendTo.Kind.PreviousApp => previousExe is { } p && isKnown(p) ? p : null,
            SendTo.Kind.App => chosenNow,
            _ => null,
        };

    /// <summary>
    /// Route examples. Capture with immediate submit on and no card up becomes SendToClaude.
    /// SendToClaude with a card up becomes Capture, whether immediate submit is on or off. Other is
    /// always returned as asked. With immediate submit off, SendToClaude while a card is up is the
    /// only shortcut that changes.
    /// </summary>
    public enum Shortcut { Capture, SendToClaude, Other }

    /// <summary>What a pressed shortcut does. While a card is up, <see cref="Shortcut.SendToClaude"/>
    /// only captures; with immediate submit on and no card up, <see cref="Shortcut.Capture"/> sends to
    /// Claude; otherwise the shortcut does what it asked for.</summary>
    public static Shortcut Route(Shortcut asked, bool immediateOn, bool cardUp) =>
        cardUp && asked == Shortcut.SendToClaude ? Shortcut.Capture
        : !immediateOn || cardUp || asked != Shortcut.Capture ? asked
        : Shortcut.SendToClaude;

    /// <summary>Executable names of destinations that already are a conversation.</summary>
    private static readonly HashSet<string> chat =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "slack", "ms-teams", "teams", "whatsapp", "whatsapp.root", "discord", "telegram", "linear", "notion",
            "figma", "olk", "outlook", "hxoutlook",
        };
}
