namespace TormeTec.Core;

/// The capture indicator's state: the selection's draft while one is down, else the captured shot, else nothing.
public static class CaptureBar
{
    public static bool CapturedBar { get; set; }

    public enum Shows
    {
        Nothing,
        Draft,
        Captured
    }

    /// <summary>
    /// A draft outranks the captured shot, and capturedBar counts only while no draft is down.
    /// </summary>
    public static Shows After(bool draft, bool capturedBar) => draft ? Shows.Draft : capturedBar ? Shows.Captured : Shows.Nothing;

    /// Whether to tell now: when nothing is shown, or the first time.
    public static bool TellNow(Shows shows, bool first) => shows == Shows.Nothing || first;
}
