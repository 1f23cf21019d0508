namespace TormeTec.Core;

/// <summary>
/// The egg timer that shows how fiddled with a shot has become, counted in captures.
/// </summary>
public static class Melt
{
    /// <summary>How many stages there are, and so how often the face changes.</summary>
    public const int Stages = 10;

    /// <summary>How many more copies make one stage, so the face changes every `CapturesPerStage` extra edits.</summary>
    public const int CapturesPerStage = 10;

    /// <summary>Where the capture count is kept.</summary>
    public const string CapturesKey = "melt.captures";

    /// <summary>
    /// The stage a count sits on: one step every `CapturesPerStage` copies, starting again
    /// at the first stage after the last. A negative count is the first stage.
    /// </summary>
    public static int Stage(long captures) =>
        (int)(Math.Max(captures, 0) / CapturesPerStage % Stages);
}
