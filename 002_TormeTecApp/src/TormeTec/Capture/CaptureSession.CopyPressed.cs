namespace TormeTec.App.Capture;

internal sealed partial class CaptureSession
{
    public static event Action? CopyWasPressedChanged;

    /// <summary>Copy pressed in a canvas (the Copy pill, Enter, Ctrl+C or a send), since whoever
    /// watches last cleared it: the tour's copy step waits for it.</summary>
    public static bool CopyWasPressed
    {
        get => copyWasPressed;
        set
        {
            // Only a real change raises CopyWasPressedChanged, so setting the same value again
            // wakes no watcher.
            if (value == copyWasPressed)
                return;
            copyWasPressed = value;
            CopyWasPressedChanged?.Invoke();
        }
    }
    static bool copyWasPressed;
}
