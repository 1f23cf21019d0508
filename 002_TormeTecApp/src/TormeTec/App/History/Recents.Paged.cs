namespace TormeTec.App.History;

internal static partial class Recents
{
    /// <summary>Whether the past shots have been listed past their first page: set by the rail the
    /// first time it brings in the next page of shots as it is scrolled down.</summary>
    public static bool Paged { get; internal set; }
}
