namespace TormeTec.Core;

/// <summary>
/// The keys one holds to talk: how each is stored in the preferences, named in the app, and
/// known to Windows by its virtual-key code; and the modifiers that decide whether it is held
/// alone.
/// </summary>
public static class TalkKeys
{
    /// <summary>The Windows virtual-key codes of the modifiers, left and right: Shift, Ctrl,
    /// Alt and the Windows keys.</summary>
    public static IReadOnlyList<int> Modifiers { get; } =
        [0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C];

    /// <summary>The key a stored preference names; right Ctrl when it names none.</summary>
    public static TalkKey FromRaw(string raw) => raw switch
    {
        "rightAlt" => TalkKey.RightAlt,
        "rightShift" => TalkKey.RightShift,
        _ => TalkKey.RightCtrl,
    };

    /// <summary>The key as the preferences store it.</summary>
    public static string Raw(TalkKey key) => key switch
    {
        TalkKey.RightAlt => "rightAlt",
        TalkKey.RightShift => "rightShift",
        _ => "rightCtrl",
    };

    /// <summary>The key's name in the app's words.</summary>
    public static string Name(TalkKey key) => key switch
    {
        TalkKey.RightAlt => "Right Alt",
        TalkKey.RightShift => "Right Shift",
        _ => "Right Ctrl",
    };

    /// <summary>The key's Windows virtual-key code.</summary>
    public static int Code(TalkKey key) => key switch
    {
        TalkKey.RightAlt => 0xA5,
        TalkKey.RightShift => 0xA1,
        _ => 0xA3,
    };

    /// <summary>Whether the virtual-key code is one of the modifiers.</summary>
    public static bool IsModifier(int vk) => Modifiers.Contains(vk);

    /// <summary>Whether no modifier but the talk key is among the keys held down.</summary>
    public static bool Alone(TalkKey key, IEnumerable<int> down) =>
        !down.Any(vk => vk != Code(key) && IsModifier(vk));
}
