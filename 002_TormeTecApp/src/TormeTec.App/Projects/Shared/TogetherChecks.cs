/*
 * Runs three LiveClient instances against one LiveStandIn hub that lets only two accounts into the
 * project, and reports four results through check. Allon and Dina follow one shot's room. A mark
 * Dina sends must reach Allon with her name. Eve's follow and mark must come to nothing. The two
 * members then join the project's lobby and must hear project news and who has which shot open.
 * Client events arrive on other threads, so every list is locked, read through Seen copies, and
 * polled by Wait. The finally block closes all three clients whatever fails.
 */
using System.Threading;
using TormeTec.Core;

namespace TormeTec.App.Projects.Shared;

/// <summary>
/// Two people on one shared project, against a stand-in live service: both are let into the project's
/// shot, and a mark one draws reaches the other with who drew it; someone outside the project is turned
/// away; and the project's lobby carries what changed (a change, a shot coming with its size) and who is
/// looking at which shot.
/// </summary>
internal static class TogetherChecks
{
    const string Project = "p-together-check";

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Only the two member accounts pass on this project; Eve's account fails, which is what
        // the third part relies on.
        var hub = new LiveStandIn { IsMember = (pid, acct) => pid == Project && acct is "acct-allon" or "acct-dina" };
        var url = new Uri("wss://live.selfcheck.test/");
        // The display name passed to hub.Token is what later arrives as From.Name; the device name
        // is derived from it, for example "pc-dina".
        LiveClient Person(string acct, string name) => new()
        {
            Url = () => url,
            Token = () => hub.Token(acct, "pc-" + name.ToLowerInvariant(), name),
            MakeSocket = hub.Connect,
        };
        var allon = Person("acct-allon", "Allon");
        var dina = Person("acct-dina", "Dina");
        var eve = Person("acct-eve", "Eve");
        var heard = new List<LiveClient.Event>();
        var news = new List<LiveClient.ProjectNews>();
        var eveHeard = new List<LiveClient.Event>();
        // Handlers add from the hub's threads, so each list is locked on itself.
        allon.Received += e => { lock (heard) heard.Add(e); };
        dina.ProjectHeard += n => { lock (news) news.Add(n); };
        eve.Received += e => { lock (eveHeard) eveHeard.Add(e); };
        // Copies under the same lock, so LINQ never enumerates a list while a handler adds to it.
        List<T> Seen<T>(List<T> list) { lock (list) return list.ToList(); }

        try
        {
            var room = LiveClient.RoomOf("20261126-140000-T0G7", Project, true)!;
            allon.Follow(room);
            dina.Follow(room);
            // Hearing at least one event each means both are in the room before Dina's mark goes
            // out.
            Wait(() => allon.Connected && dina.Connected && allon.ReceivedCount >= 1 && dina.ReceivedCount >= 1);
            var mark = Item.Arrow(new Pt(100, 100), new Pt(240, 180), 2, 2);
            dina.SendMark(mark);
            Wait(() => Seen(heard).OfType<LiveClient.Op>().Any(o => o.Item == mark));
            // The match is taken once so the check and its message use the same op, and the lobby
            // name derived from the room is checked too.
            var op = Seen(heard).OfType<LiveClient.Op>().FirstOrDefault(o => o.Item == mark);
            check($"together: two members share the project's shot ({room}), and a mark comes with who drew it ({op?.From.Name})", () =>
                op is { From.Name: "Dina", Room: var r } && r == room && LiveClient.LobbyOf(room) == "p:" + Project + ":*");

            eve.Follow(room);
            // Eve's mark goes out only after the hub has answered her follow.
            Wait(() => eve.ReceivedCount >= 1);
            eve.SendMark(Item.Arrow(new Pt(10, 10), new Pt(60, 60), 0, 2));
            // Removing the mark gives a later message to wait for, so Eve's earlier mark has had
            // time to arrive if it were going to.
            dina.SendMark(null, mark.Id);
            Wait(() => Seen(heard).OfType<LiveClient.Op>().Any(o => o.Gone == mark.Id));
            check("together: someone outside the project is turned away: nothing of theirs arrives, nothing reaches them", () =>
                !Seen(heard).OfType<LiveClient.Op>().Any(o => o.From.Name == "Eve")
                && !Seen(eveHeard).OfType<LiveClient.Op>().Any());

            var lobby = "p:" + Project + ":*";
            allon.SetLobbies([lobby]);
            dina.SetLobbies([lobby]);
            // A condition that is never met makes this a fixed 0.3 s pause while both lobby
            // subscriptions settle.
            Wait(() => false, 0.3);
            allon.SayProjectChanged(Project);
            allon.SayShotComing(Project, "20261126-140100-N3XT", new Sz(800, 600));
            // Two items are expected: the ProjectChanged and the ShotNews.
            Wait(() => Seen(news).Count >= 2);
            var said = Seen(news);
            check($"together: the lobby tells the other member the project changed and a shot is coming, with its size ({said.Count})", () =>
                said.OfType<LiveClient.ProjectChanged>().Any(n => n.Project == Project && n.From.Name == "Allon")
                && said.OfType<LiveClient.ShotNews>().Any(n => n.Name == "20261126-140100-N3XT" && n.Size == new Sz(800, 600) && !n.Gone));

            dina.At(room);
            Wait(() => allon.PeopleOn(room).Count == 1);
            // SequenceEqual demands exactly Dina, nobody else and no duplicates.
            check("together: the lobby says which shot the other member has open", () =>
                allon.PeopleOn(room).Select(p => p.Name).SequenceEqual(["Dina"]));
        }
        finally
        {
            allon.Close();
            dina.Close();
            eve.Close();
        }
    }

    /// <summary>Waits for the stand-in's messages, which arrive on their own threads.</summary>
    static void Wait(Func<bool> done, double seconds = 3)
    {
        // Polls every 15 ms and returns silently at the deadline, leaving the check that follows
        // to fail.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(15);
    }
}
