namespace TormeTec.Core;

using static SharedWork;

/// <summary>
/// Where a mention of your name is told, and the one id the two paths share,
/// which keeps the same comment from being told twice.
/// </summary>
public static class MentionRoute
{
    /// <summary>A mention of your name is told, nothing else is.</summary>
    public enum Where
    {
        /// <summary>You are in the app, or alerts are refused: the in-app mentions band tells it there, where only an open app can act.</summary>
        Toast,
        /// <summary>No alert the app can show: the backup channel reaches you if you let it.</summary>
        System,
    }

    /// <summary>A comment that @-mentions you while the app is in front is raised as a toast there; with alerts refused it gets one regardless. Everything else goes to the system.</summary>
    public static Where Of(EventKind kind, IReadOnlyList<string> mentions, string? me, bool appActive, bool alertsAllowed = true) =>
        !appActive && alertsAllowed != false
           || kind != EventKind.Comment || me is null || mentions is null || !mentions.Contains(me)
         ? Where.System : Where.Toast;

    /// <summary>The one id both paths share: built from the project, the entry, and the comment's revision.</summary>
    public static string Id(string project, string entry, int rev) => $"bs-{project}-{entry}-{rev}-mention";
}
