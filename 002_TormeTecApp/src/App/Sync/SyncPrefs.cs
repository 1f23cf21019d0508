namespace TormeTec.App;

/// <summary>
/// The preferences an account keeps the same on every computer it syncs: the rail's lists (what
/// is archived, filed, pinned and locked, the projects, their pictures and order, the site rules
/// and addresses) and the feedback answers. The lists merge as the Mac merges them
/// (<see cref="TormeTec.Core.SyncClient.MergedLists"/>); the rest go to the newest.
/// </summary>
internal static class SyncPrefs
{
    public static IReadOnlyList<string> Synced { get; } =
    [
        "rail.archived", "rail.projects", "rail.filed", "rail.icons", "rail.order", "rail.routes", "rail.urls",
        "rail.pinned", "rail.locked", "feedback.ownShots", "feedback.ownShots.quiet",
    ];
}
