using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace TormeTec.Core;

/// <summary>
/// One connection to the server's room bus — shared where they share, everything else between me and
/// me. <see cref="Follow"/> moves it when a shot's where it's shared does.
///
/// <para>Everything in this class is main thread work except the send and receive loops, which only
/// hand each message back through <see cref="Post"/>.</para>
/// </summary>
public sealed class LiveClient
{
    ILiveSocket? socket;
    CancellationTokenSource? cts;
    string? room;
    string? myOn;
    int tries;
    bool? awaySent;
    bool silent;
    Channel<string>? outbox;

    private readonly object gate = new();
    HashSet<string> lobbies = new();
    readonly Dictionary<string, Dictionary<string, Seen>> presence = new();
    DateTime lastBeat = DateTime.MinValue;

    public event Action<Event>? Received;
    public event Action? PresenceChanged;
    public event Action<ProjectNews>? ProjectHeard;

    private readonly object newsGate = new();
    private readonly List<string> sentNews = new();

    /// Every news message this client sent, by kind, in the order it sent them. Reading it does
    /// not empty it.
    public IReadOnlyList<string> SentNewsForTest { get { lock (newsGate) return sentNews.ToArray(); } }

    /// Go silent without going anywhere — nothing more is sent, and every room is kept.
    public void GoSilentForTest() => silent = true;

    /// Tell a project's lobby that the project changed.
    public void SayProjectChanged(string pid) => SayInLobby(pid, new JsonObject { ["t"] = "rev" });

    /// Tell a project's lobby that a shot was added, or is gone.
    public void SayShotComing(string pid, string name, Sz? size, bool gone = false)
    {
        var body = new JsonObject { ["t"] = "shot", ["entry"] = name, ["name"] = name };
        // The size is only included when both sides are positive.
        if (size is { Width: > 0, Height: > 0 } s) { body["w"] = s.Width; body["h"] = s.Height; }
        if (gone) body["gone"] = true;
        SayInLobby(pid, body);
    }

    /// Said to the project's lobby, only when that lobby is joined. <paramref name="body"/> carries
    /// "t" and nothing about who sent it — the frame names the connection.
    void SayInLobby(string pid, JsonObject body)
    {
        var lobby = "p:" + pid + ":*";
        // Nothing is said to a lobby that is not joined. Once past this check the kind is recorded
        // in sentNews, even when Send drops the frame.
        if (!lobbies.Contains(lobby)) return;
        var t = (string?)body["t"] ?? "";
        body["room"] = lobby;
        Send(body);
        lock (newsGate) sentNews.Add(t);
    }

    /// Re-announce where I stand — for when where I stand changed and nothing else will.
    /// Sends to every lobby at once, and only when being away differs from what the server was last told.
    public void RefreshAway()
    {
        if (lobbies.Count == 0 || IsAway() == awaySent) return;
        foreach (var lobby in lobbies) SendAt(lobby);
    }

    /// Heartbeat on the lobbies when it is due (otherwise only an away change is said), then drop
    /// everyone not heard from inside <see cref="StaleAfter"/>.
    public void Tick()
    {
        if (lobbies.Count > 0 && (Now() - lastBeat).TotalSeconds >= Heartbeat)
        {
            lastBeat = Now();
            foreach (var lobby in lobbies) SendAt(lobby);
        }
        else RefreshAway();

        var changed = false;
        // ToList takes a copy, since entries of presence are replaced inside the loop.
        foreach (var (lobby, people) in presence.ToList())
        {
            var fresh = people.Where(p => Fresh(p.Value)).ToDictionary(p => p.Key, p => p.Value);
            if (fresh.Count != people.Count)
            {
                presence[lobby] = fresh;
                changed = true;
            }
        }
        if (changed) PresenceChanged?.Invoke();
    }

    /// <summary>
    /// The bound is strict: someone heard exactly StaleAfter seconds ago is already stale.
    /// </summary>
    bool Fresh(Seen s) => (Now() - s.Heard).TotalSeconds < StaleAfter;

    // ───────────────────────────────────────────────────────── tests ──

    /// Where to connect, with what token, and over what socket. Each connection gets a socket of its own.
    public Func<Uri?> Url { get; set; } = () => null;
    public Func<string?> Token { get; set; } = () => null;
    public Func<ILiveSocket> MakeSocket { get; set; } = () => new ClientLiveSocket();

    /// Where a received message runs. Main, in production (see the class note); every test passes straight through.
    public Action<Action> Post { get; set; } = a => a();

    public Action<string> Log { get; set; } = _ => { };

    /// Seconds between presence heartbeats on joined lobbies.
    public double Heartbeat { get; set; } = 30;

    /// How long without a word from someone before they are treated as gone and dropped from every
    /// list.
    public double StaleAfter { get; set; } = 90;

    /// Whether this machine is away — a closed lid or a locked screen.
    /// Probed on each lobby heartbeat, so away follows the screen state without any push of its own.
    public Func<bool> IsAway { get; set; } = () => false;

    /// Clock, for tests of the staleness window.
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    // ───────────────────────────────────────────────────── connection ──

    public bool Connected { get; private set; }

    /// The room currently joined. Null while nothing is shared.
    public string? Room => room;

    public int SentCount { get; private set; }
    public int ReceivedCount { get; private set; }

    /// Move between rooms on one connection.
    public void Follow(string? next)
    {
        // The old room is left before the new one is joined. Following null only leaves.
        if (next == room) return;
        if (room is { } old) Send(new JsonObject { ["t"] = "leave", ["room"] = old });
        room = next;
        if (next is not null)
        {
            EnsureConnected();
            Send(new JsonObject { ["t"] = "join", ["room"] = next });
        }
    }

    /// The lobbies to be in — leaves the ones no longer wanted and joins the new ones.
    public void SetLobbies(IEnumerable<string> wanted)
    {
        var next = wanted.ToHashSet();
        // An unchanged set does nothing and raises no PresenceChanged.
        if (next.SetEquals(lobbies)) return;
        foreach (var gone in lobbies.Except(next))
        {
            Send(new JsonObject { ["t"] = "leave", ["room"] = gone });
            // People seen in a lobby that is left are forgotten with it.
            presence.Remove(gone);
        }
        var added = next.Except(lobbies).ToList();
        lobbies = next;
        if (next.Count > 0) EnsureConnected();
        foreach (var lobby in added) JoinLobby(lobby);
        // The joins have just said "at", so the first heartbeat is due a full Heartbeat later.
        // This only applies when no beat has happened yet.
        if (lastBeat == DateTime.MinValue && next.Count > 0) lastBeat = Now();
        PresenceChanged?.Invoke();
    }

    /// The open tab (a room name), told to every lobby.
    public void At(string? open)
    {
        if (open == myOn) return;
        myOn = open;
        foreach (var lobby in lobbies) SendAt(lobby);
    }

    void JoinLobby(string lobby)
    {
        Send(new JsonObject { ["t"] = "join", ["room"] = lobby });
        SendAt(lobby);
    }

    void SendAt(string lobby)
    {
        var away = IsAway();
        // Records what the server was last told, which RefreshAway compares against. It starts
        // null, so the first call with lobbies always sends.
        awaySent = away;
        Send(new JsonObject
        {
            ["t"] = "at",
            ["room"] = lobby,
            ["on"] = !away && myOn is not null && LobbyOf(myOn) == lobby ? myOn : null,
            ["away"] = away,
        });
    }

    /// The lobby a room belongs to: "me:*" for one's own rooms, "p:&lt;pid&gt;:*" for a project's.
    public static string? LobbyOf(string r)
    {
        if (r.StartsWith("me:", StringComparison.Ordinal)) return "me:*";
        // The limit of 3 keeps colons inside the entry: "p:42:a:b" splits to "p", "42", "a:b" and
        // gives "p:42:*". "p:42" or "x:1:2" give null.
        var parts = r.Split(':', 3);
        if (parts.Length != 3 || parts[0] != "p") return null;
        return "p:" + parts[1] + ":*";
    }

    /// The room for an entry: the shared project's, or one's own when signed in; otherwise none.
    public static string? RoomOf(string entry, string? sharedProject, bool signedIn)
    {
        if (sharedProject is null) return signedIn ? "me:" + entry : null;
        return "p:" + sharedProject + ":" + entry;
    }

    public readonly record struct Dummy;

    public sealed record Person(string Id, string Mac, string Name, string Color)
    {
        /// <summary>
        /// The same account on two machines counts as two people.
        /// </summary>
        public string Key => Id + "/" + Mac;
    }

    public abstract record Event(string Room);

    /// A sheet change from someone else, on the room we are in.
    public sealed record Op(string Room, Item? Item, Guid? Gone, Person From) : Event(Room);

    public sealed record Pointer(string Room, Pt At, bool Typing, Person From) : Event(Room);

    public sealed record Here(string Room, IReadOnlyList<Person> People) : Event(Room);

    public sealed record Left(string Room, Person From) : Event(Room);

    /// A project-wide fact, heard in the project's lobby.
    public abstract record ProjectNews(string Project, Person From);

    public sealed record ProjectChanged(string Project, Person From) : ProjectNews(Project, From);

    public sealed record ShotNews(string Project, string Name, Sz? Size, bool Gone, Person From) : ProjectNews(Project, From);

    /// Someone heard from in a lobby: the open tab they are on, whether they are away, and when.
    readonly record struct Seen(Person Person, string? On, bool Away, DateTime Heard);

    public void SendMark(Item? item, Guid? gone = null)
    {
        if (room is null) return;
        var j = new JsonObject { ["t"] = "op", ["room"] = room };
        if (item is not null) j["item"] = Markup.ItemToJson(item);
        if (gone is { } g) j["gone"] = Markup.Uuid(g);
        Send(j);
    }

    // Throttled to ~10/sec; only the latest pending pointer is sent.
    DateTime lastPointer = DateTime.MinValue;
    (Pt At, bool Typing)? pendingPointer;
    bool pointerWaiting;

    /// <paramref name="typing"/>: the sender is typing.
    public void SendPointer(Pt p, bool typing = false)
    {
        if (room is null || !Connected) return;
        pendingPointer = (p, typing);
        // The delay is whatever remains of 100 ms since the last send. A pointer 40 ms after the
        // last one waits 0.06 s.
        var wait = 0.1 - (DateTime.UtcNow - lastPointer).TotalSeconds;
        if (wait <= 0) { FlushPointer(); return; }
        // At most one delayed flush is pending. Later calls only replace pendingPointer, so the
        // latest position wins.
        if (pointerWaiting) return;
        pointerWaiting = true;
        _ = Task.Delay(TimeSpan.FromSeconds(wait)).ContinueWith(_ => Post(() =>
        {
            pointerWaiting = false;
            FlushPointer();
        }), TaskScheduler.Default);
    }

    void FlushPointer()
    {
        // The room may have been left, or the pointer already sent, while the delay ran.
        if (room is null || pendingPointer is not var (p, typing)) return;
        pendingPointer = null; lastPointer = DateTime.UtcNow;
        Send(new JsonObject { ["t"] = "cur", ["room"] = room, ["x"] = p.X, ["y"] = p.Y, ["typing"] = typing });
    }

    // ──────────────────────────────────────────────────── internals ──

    void EnsureConnected()
    {
        lock (gate)
        {
            // Without a URL or a token nothing connects and socket stays null. Send then drops
            // every message until a later call succeeds.
            if (socket is not null || Url() is not { } url || Token() is not { } token) return;
            var sep = url.Query.Length > 0 ? "&" : "?";
            var uri = new Uri(url + sep + "token=" + Uri.EscapeDataString(token));
            var s = MakeSocket();
            socket = s;
            cts = new CancellationTokenSource();
            outbox = Channel.CreateUnbounded<string>();
            // Presence is rebuilt from scratch on each new connection. The "here" sent in answer
            // to the joins below refills it.
            presence.Clear();
            Connected = true;
            _ = Open(s, uri, outbox, cts.Token);
        }
        // The server knows nothing of a new socket, so the room and every lobby are joined again.
        // These frames queue in the outbox and go out once Connect completes.
        if (room is { } r) Send(new JsonObject { ["t"] = "join", ["room"] = r });
        foreach (var lobby in lobbies) JoinLobby(lobby);
    }

    async Task Open(ILiveSocket s, Uri uri, Channel<string> box, CancellationToken ct)
    {
        try
        {
            await s.Connect(uri, ct).ConfigureAwait(false);
            _ = Listen(s, ct);
            // Frames written before the connection opened wait in the channel and are sent in
            // order from here.
            await foreach (var msg in box.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                await s.Send(msg, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException
                                      or InvalidOperationException or HttpRequestException)
        {
            // Connect failures, including HTTP ones, end here and count as a drop.
            Post(() => Dropped(s));
        }
    }

    void Send(JsonObject msg)
    {
        lock (gate)
        {
            if (socket is null || outbox is null || silent) return;
            SentCount++;
            // The channel is unbounded, so the write only fails after TryComplete. Anything sent
            // after a drop is lost, not held for the next connection.
            outbox.Writer.TryWrite(msg.ToJsonString());
        }
    }

    async Task Listen(ILiveSocket s, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var text = await s.Receive(ct).ConfigureAwait(false);
                if (text is null) break;
                Post(() =>
                {
                    // Messages still arriving from a socket that was dropped or replaced are
                    // discarded here. Only a message on the current socket resets the backoff
                    // count.
                    if (socket == s)
                    {
                        tries = 0;
                        Handle(text);
                    }
                });
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException
                                      or InvalidOperationException)
        {
        }
        // Both a clean end of the stream (null) and an error lead to a drop.
        Post(() => Dropped(s));
    }

    void Dropped(ILiveSocket s)
    {
        lock (gate)
        {
            // Dropped can be posted twice for the same socket, once from Open's catch and once at
            // the end of Listen, and also for a socket that has already been replaced. Only the
            // first call for the current socket acts.
            if (socket != s) return;
            socket = null;
            cts?.Cancel();
            outbox?.Writer.TryComplete();
        }
        // Disposal happens outside the lock, after the socket is detached.
        s.Dispose();
        Connected = false;
        if (presence.Count > 0)
        {
            presence.Clear();
            PresenceChanged?.Invoke();
        }
        // Nowhere to be means no reconnect.
        if (room is null && lobbies.Count == 0) return;
        tries++;
        // The backoff is 2^tries seconds, capped at 30: 2, 4, 8, 16, then 30 from the fifth try
        // on.
        _ = Task.Delay(TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(tries, 5))))).ContinueWith(_ => Post(() =>
        {
            // Retry or Follow may have reconnected during the delay, so a second socket is only
            // opened when there is still none.
            if (socket is null) EnsureConnected();
        }), TaskScheduler.Default);
    }

    /// Connect again now, when there is somewhere to be.
    public void Retry()
    {
        if (socket is null && (room is not null || lobbies.Count > 0)) EnsureConnected();
    }

    public void Close()
    {
        // With no room and no lobbies, neither Dropped nor Retry will reconnect after this.
        room = null;
        lobbies = new HashSet<string>();
        ILiveSocket? s;
        lock (gate)
        {
            s = socket;
            socket = null;
            cts?.Cancel();
            outbox?.Writer.TryComplete();
        }
        s?.Dispose();
        Connected = false;
        presence.Clear();
    }

    public void KeepAlive() => Send(new JsonObject { ["t"] = "ka" });

    static Person? PersonOf(JsonNode? j)
    {
        if (j is not JsonObject o || (string?)o["id"] is not { } id) return null;
        // Only the id is required. The other fields fall back to fixed defaults.
        return new Person(id, (string?)o["mac"] ?? "", (string?)o["name"] ?? "Someone", (string?)o["color"] ?? "#2F80ED");
    }

    void Handle(string text)
    {
        JsonObject? j;
        // Text that is not a JSON object with a room is dropped without being counted.
        try { j = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { return; }
        if (j is not { } || (string?)j["room"] is not { } rid) return;
        ReceivedCount++;
        // Anything on a joined lobby is routed to the lobby handler before the type is checked, so
        // lobby and room messages never mix.
        if (lobbies.Contains(rid)) { HandleLobby(rid, j); return; }
        if ((string?)j["t"] is not { } type) return;
        if (type == "op" && PersonOf(j["from"]) is { } from && Received is { } r)
            r(new Op(rid, Markup.ItemFromJson(j["item"]), Guid.TryParse((string?)j["gone"], out var g) ? g : null, from));
        else if (type == "cur" && PersonOf(j["from"]) is { } f && Received is { } c)
            c(new Pointer(rid, new Pt(Num(j["x"]), Num(j["y"])), SharedProjects.Bool(j["typing"]) == true, f));
        else if (type == "here" && Received is { } h)
            h(new Here(rid, j["who"] is JsonArray a ? a.Select(PersonOf).OfType<Person>().ToList() : []));
        else if (type == "hi" && PersonOf(j["from"]) is { } who && Received is { } arrived)
            arrived(new Here(rid, [who]));
        else if (type == "bye" && PersonOf(j["from"]) is { } bye && Received is { } left)
            left(new Left(rid, bye));
    }

    void HandleLobby(string lobby, JsonObject j)
    {
        var people = presence.GetValueOrDefault(lobby) ?? new Dictionary<string, Seen>();
        // "p:42:*" gives project "42". "me:*" gives no project, so rev and shot news there are
        // ignored.
        var project = lobby.StartsWith("p:", StringComparison.Ordinal) ? lobby.Split(':')[1] : null;
        switch ((string?)j["t"])
        {
            // The project changed, said in the project's lobby.
            case "rev":
                if (project is { } pid && PersonOf(j["from"]) is { } who1 && ProjectHeard is { } on1)
                    on1(new ProjectChanged(pid, who1));
                return;
            // A shot added to the project, or gone. The size is only passed on when both sides are over a pixel.
            case "shot":
                if (project is { } pid2 && PersonOf(j["from"]) is { } who2
                    && ((string?)j["name"] ?? (string?)j["entry"]) is { Length: > 0 } name)
                {
                    var w = Num(j["w"]);
                    var h = Num(j["h"]);
                    // Sizes of one pixel or less, or fields that are not numbers, arrive as no
                    // size.
                    ProjectHeard?.Invoke(new ShotNews(pid2, name, w > 1 && h > 1 ? new Sz(w, h) : null,
                        SharedProjects.Bool(j["gone"]) == true, who2));
                }
                return;
            case "here":
                // "here" replaces the whole list for the lobby. This client answers with its own
                // position so the others see it too.
                people = new Dictionary<string, Seen>();
                foreach (var p in (j["who"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    if (PersonOf(p) is { } x)
                        people[x.Key] = new Seen(x, (string?)p["on"], SharedProjects.Bool(p["away"]) == true, Now());
                presence[lobby] = people;
                SendAt(lobby);
                PresenceChanged?.Invoke();
                return;
            case "at":
                if (PersonOf(j["from"]) is not { } who) return;
                people[who.Key] = new Seen(who, (string?)j["on"], SharedProjects.Bool(j["away"]) == true, Now());
                break;
            case "hi":
                // A "hi" never overwrites someone already known. A newcomer counts as away until
                // their first "at".
                if (PersonOf(j["from"]) is not { } joined || people.ContainsKey(joined.Key)) return;
                people[joined.Key] = new Seen(joined, null, true, Now()); // joined, not yet on a page
                break;
            case "bye":
                if (PersonOf(j["from"]) is not { } left) return;
                people.Remove(left.Key);
                break;
            case "refused":
                // One that will never work: do not keep this lobby and do not keep asking.
                lobbies.Remove(lobby);
                presence.Remove(lobby);
                PresenceChanged?.Invoke();
                return;
            default: return;
        }
        presence[lobby] = people;
        PresenceChanged?.Invoke();
    }

    /// <summary>
    /// A missing or non-numeric value reads as 0.
    /// </summary>
    static double Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? d : 0;

    /// "lobby: name@page, …; …" — for a test to read which lobby holds what.
    public string PresenceForTest => string.Join("; ",
        presence.Select(l => l.Key + ": " + string.Join(",", l.Value.Values.Select(x => x.Person.Name + "@" + x.On + (x.Away ? " away" : "")))));

    /// Everyone heard from inside <see cref="StaleAfter"/> seconds, and not away.
    public IReadOnlySet<string> Online(string pid) => OnlineAccounts;

    /// Everyone in any project's lobby, heard from lately and not away, as account ids.
    public IReadOnlySet<string> OnlineAccounts => presence
        .Where(l => l.Key.StartsWith("p:", StringComparison.Ordinal))
        .SelectMany(l => l.Value.Values).Where(s => !s.Away && Fresh(s))
        .Select(s => s.Person.Id).ToHashSet();

    /// Everyone on the open tab <paramref name="r"/> (a <c>p:&lt;pid&gt;:&lt;entry&gt;</c> room name) right now.
    /// They are in the entry's lobby, where every heartbeat says which entry each is on.
    public IReadOnlyList<Person> PeopleOn(string r)
        => LobbyOf(r) is { } l
        && presence.TryGetValue(l, out var m)
            ? m.Values.Where(p => p.On == r && !p.Away && Fresh(p)).Select(p => p.Person)
                      .OrderBy(p => p.Key, StringComparer.Ordinal).ToList()
            : [];
}
