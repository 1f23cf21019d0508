using TormeTec.Core;
using static TormeTec.Core.SharedProjects;
namespace TormeTec.App.Projects.Shared;

// Puts notices from shared projects on screen.
internal static class SharedNotices
{
    /// <summary>
    /// At most 50 entries; the oldest is dropped first.
    /// </summary>
    public static readonly List<(string Project, string Text, string Entry, bool Personal)> Shown = [];
    // Settable, so tests never need a real window up when they ask.
    public static Func<bool> AppActive { get; set; } =
        () => System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().Any(w => w.IsActive) == true;
    /// <summary>
    /// With --autopilot, alerts always count as allowed.
    /// </summary>
    public static Func<bool> AlertsAllowed { get; set; } = () => SelfCheck || WindowsAlerts.Allowed();
    static readonly bool SelfCheck = Environment.GetCommandLineArgs().Contains("--autopilot");

    // A mention routed to an alert gets a card of its own; everything else goes to the notifier.
    public static void Post(IReadOnlyList<Notice> notices, Project p)
    {
        var shown = AppActive();
        var hushed = AlertsAllowed();
        var me = p.You?.Acct;
        var bubbled = new List<Notice>();
        foreach (var n in notices)
        {
            // Only the Toast route gets its own card; every other route goes to the notifier list.
            if (MentionRoute.Of(n.Kind, n.Mentions, me, shown, hushed) != MentionRoute.Where.Toast)
            { bubbled.Add(n); continue; }
            var (line, sub) = Lines(n, p, true);
            var who = Sharing.Store?.Person(n.By, p.Id);
            var id = MentionRoute.Id(p.Id, n.Entry, n.Rev);
            if (MentionToast.Show(new MentionToast.Card(id, n.Entry, p.Name, line, sub,
                who?.Name ?? "", who?.Email ?? "", n.By,
                who?.Picture is { Length: > 0 } picture ? picture : Sharing.Store?.PictureOf(n.By) ?? "")))
            {
                // Recorded only when the card was actually shown.
                Shown.Add((p.Name, sub.Length > 0 ? $"{line}\n{sub}" : line, n.Entry, true));
                if (Shown.Count > 50) { Shown.RemoveAt(0); }
            }
        }
        // Only the last five go to the notifier; the rest are counted in the log.
        foreach (var n in bubbled.TakeLast(5))
        {
            var (line, sub) = Lines(n, p);
            var toast = sub.Length > 0 ? $"{line}\n{sub}" : line;
            Shown.Add((p.Name, toast, n.Entry, false));
            if (Shown.Count > 50) { Shown.RemoveAt(0); }
            var entry = n.Entry;
            App.Notify(p.Name, toast, () => Sharing.OpenShared(entry));
        }
        if (bubbled.Count > 5) { AppLog.Write($"projects: {bubbled.Count - 5} more notices left out"); }
    }

    // What a person is told. The wording itself lives in SharedWords.
    public static (string Line, string Sub) Lines(Notice n, Project p, bool now = false)
    {
        var st = Sharing.Store;
        var subject = st?.Person(n.By, p.Id)?.FirstName ?? "Someone";
        var me = p.You?.Acct;
        // False when the entry is unknown or has no author.
        var own = st?.Entries.GetValueOrDefault(n.Entry)?.By is { } by && by == me;
        var to = n.Assignee is { } a ? st?.Person(a, p.Id)?.FirstName : null;
        // Both flags need a known account, so a null assignee does not match a null me.
        return SharedWords.NoticeLines(n.Kind, subject, n.Text,
            me is not null && n.Mentions?.Contains(me) == true,
            own, n.Assignee == me && me is not null, to, now);
    }
}
