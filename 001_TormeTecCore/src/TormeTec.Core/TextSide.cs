namespace TormeTec.Core;

/// <summary>Where a callout's text sits against its point.</summary>
public enum TextSide
{
    Left,
    Right,
    Above,
    Below,
    /// <summary>
    /// Placed last, so the four plain sides keep values 0 to 3.
    /// </summary>
    AboveLeading,
}
