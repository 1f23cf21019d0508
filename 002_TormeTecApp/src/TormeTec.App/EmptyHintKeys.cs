using TormeTec.App.Capture;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// What the first-run hint (<see cref="EmptyHint"/>) can say on this PC: the core's words are the same on
/// every platform, but whether there are keys to name is Windows' to know.
/// </summary>
static class EmptyHintKeys
{
    extension(EmptyHint)
    {
        /// <summary>Whether the hint names the capture keys, drawn as keycaps: there are keys to press (the
        /// capture shortcut, or Print Screen when it is picked); without any it points at the tray.</summary>
        public static bool Hotkeys => EmptyHint.Caps(HotKeys.HintKeys).Count > 0;
    }
}
