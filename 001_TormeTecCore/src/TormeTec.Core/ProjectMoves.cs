namespace TormeTec.Core;

/// <summary>
/// What the project moves say.
/// </summary>
public static class ProjectMoves
{
    public static string Moved(int n, string to, IReadOnlyList<string> from)
    {
        // One shot reads just "Moved"; other counts are spelled out, e.g. "3 shots moved".
        string count = n == 1 ? "Moved" : $"{n} shots moved";
        // One source project is named; several read as "their projects"; none adds no suffix.
        string left = from.Count == 1 ? " — gone for everyone in " + from[0]
            : from.Count > 0 ? " — gone for the others in their projects" : "";
        // A null target means the shots were taken out, not moved; the wording below covers that
        // case.
        if (to is not null)
            return count + " to " + to + left;
        // Taken out: the project is named when there is only one.
        return from.Count == 1
            ? (n == 1 ? "Out of " + from[0] : $"{n} shots out of {from[0]}") + ": only in your shots now"
            : (n == 1 ? "Out of its project" : $"{n} shots out of their projects") + left;
    }

    /// <summary>Shots someone else added: only who added a shot, or the owner, can take it out.</summary>
    public static string Held(int n, string? who, string? project)
    {
        // A null name or project falls back to generic wording.
        string name = who ?? "the person who added it";
        string into = project ?? "its project";
        return n == 1
            ? "Only " + name + " or the owner can take this shot out of " + into
            : $"{n} shots stay: only who added a shot, or the owner, can take it out of {into}";
    }

    /// <summary>A batch remove's heading: "Remove X Shots from Project", not one shot's
    /// "Remove from …"; one project reads by name, more by count.</summary>
    public static string? RemoveTitle(int n, IReadOnlyList<string> projects) =>
        projects.Count == 0 ? null : "Remove" + (n > 1 ? $" {n} Shots" : "") + " from "
            + (projects.Count == 1 ? projects[0] : "Projects");
}
