using System.Globalization;

namespace TormeTec.Core;

/// <summary>The number between the count and the circle on the project strip, and what it means when asked aloud.</summary>
/// <remarks>Pinned to ProjectStripSlide.test.tsx.</remarks>
public static class ProjectStripCount
{
    /// <summary>What an empty tile says, so every tile is aloud the same way.</summary>
    /// <remarks>The label already names the tile; an empty circle after it said nothing.</remarks>
    public const string None = "–";

    /// <summary>The tiles on the project strip; All and Project label it if nothing is in them.</summary>
    public enum Row { All, Project, Archive, Trash, Add, Feedback }

    /// <summary>The text on the circle, or null to draw nothing.</summary>
    /// <remarks>Over 999 is shown clamped at three digits; <see cref="Spoken"/> says it properly.</remarks>
    public static string? Text(int count, Row? row)
    {
        // 1000 shows "999+". Zero and negative counts fall through to the empty case.
        if (count > 0) return count <= 999 ? count.ToString(CultureInfo.InvariantCulture) : "999+";
        // Only All and Project show the dash when empty. Every other tile, and no row at all,
        // draws nothing.
        return row is Row.All or Row.Project ? None : null;
    }

    /// <summary>What a tile is aloud: its name, shared and how many, because <see cref="Text"/> clamps.</summary>
    public static string Spoken(string name, int count, int? sharedWith = null)
    {
        // For example, ("Trips", 5, 2) is "Trips, shared with 2 people, 5 shots".
        var spoken = sharedWith is { } people ? $"{name}, shared with {people} {(people == 1 ? "person" : "people")}" : name;
        return spoken + (count == 0 ? ", no shots" : $", {count} {(count == 1 ? "shot" : "shots")}");
    }
}
