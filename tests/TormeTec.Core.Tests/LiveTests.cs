/*
 * Runs two LiveClient instances over one LiveStandIn hub and checks that a mark, its removal and
 * presence in a room reach the other client, waiting with Until since events arrive on other
 * threads. It then checks how room and lobby names are built.
 */
namespace TormeTec.Core.Tests;

/// <summary>Core job 7: live presence and marks between two computers, through the live relay's stand-in.</summary>
public class LiveTests
{
    /// <summary>
    /// Polls every 10 ms for five seconds, then checks once more after the deadline, so a condition
    /// met at the last moment still passes.
    /// </summary>
    static bool Until(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end; Thread.Sleep(10))
            if (done()) return true;
        return done();
    }

    [Fact]
    public void AMarkAndAPointerReachTheOtherComputerInTheSameRoom()
    {
        var hub = new LiveStandIn();
        LiveClient Client(string mac) => new()
        {
            Url = () => new Uri("wss://live.test/"),
            Token = () => hub.Token("acct-dana", mac, "Dana"),
            MakeSocket = hub.Connect,
        };
        var pc = Client("pc");
        var mac = Client("mac");
        var seen = new List<LiveClient.Event>();
        // Received is raised off the test thread, so the list is guarded by a lock and read only
        // through copies.
        mac.Received += e => { lock (seen) seen.Add(e); };
        List<LiveClient.Event> Seen() { lock (seen) return [.. seen]; }

        pc.Follow("me:20261126-130000-L1VE");
        mac.Follow("me:20261126-130000-L1VE");
        // Both clients must be connected and have received at least one event before any mark is
        // sent.
        Assert.True(Until(() => pc.Connected && mac.Connected && pc.ReceivedCount >= 1 && mac.ReceivedCount >= 1));

        var arrow = Item.Arrow(new Pt(300, 600), new Pt(420, 520), 3, 2);
        pc.SendMark(arrow);
        Assert.True(Until(() => Seen().OfType<LiveClient.Op>().Any(o => o.Item == arrow && o.From.Mac == "pc")));

        // A null item with an id sends a removal, which arrives as an Op whose Gone is that id.
        pc.SendMark(null, arrow.Id);
        Assert.True(Until(() => Seen().OfType<LiveClient.Op>().Any(o => o.Gone == arrow.Id)));

        // Presence is only checked after both clients follow the "me:*" lobby.
        pc.SetLobbies(["me:*"]);
        mac.SetLobbies(["me:*"]);
        pc.At("me:20261126-130000-L1VE");
        Assert.True(Until(() => mac.PeopleOn("me:20261126-130000-L1VE").Count == 1));
    }

    [Fact]
    public void RoomsAndLobbies()
    {
        // A project id gives a "p:" room and the personal flag a "me:" room, with neither there is
        // no room; LobbyOf puts "*" in place of the room's last part and gives null for an unknown
        // prefix.
        Assert.Equal("p:P1:E1", LiveClient.RoomOf("E1", "P1", false));
        Assert.Equal("me:E1", LiveClient.RoomOf("E1", null, true));
        Assert.Null(LiveClient.RoomOf("E1", null, false));
        Assert.Equal("p:P1:*", LiveClient.LobbyOf("p:P1:E1"));
        Assert.Equal("me:*", LiveClient.LobbyOf("me:E1"));
        Assert.Null(LiveClient.LobbyOf("x:E1"));
    }
}
