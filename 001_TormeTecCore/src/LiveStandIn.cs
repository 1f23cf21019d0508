using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace TormeTec.Core;

/// <summary>
/// A stand-in for the live relay. It simulates the SERVER only; the rules about
/// who may join what live in the tests, not in this library.
/// <para>
/// A token opens a connection, and a room you are not a member of is refused
/// AS A ROOM — which reads like a door.
/// </para>
/// <para>
/// Your identity is the token's, not the frame's: every "from" that is passed
/// on is stamped by the relay from the token.
/// </para>
/// <para>
/// A color is derived from the account, not chosen, so it is the SAME one on
/// every machine and in every session.
/// </para>
/// <para>
/// A joiner learns who is already there the instant they join.
/// </para>
/// </summary>
public sealed class LiveStandIn
{
    /// <summary>How long "here" means in a lobby: whoever has not been heard
    /// from for this long is forgotten when someone joins.</summary>
    public static readonly TimeSpan PresentFor = TimeSpan.FromSeconds(90);

    private readonly Dictionary<string, Who> tokens = new();
    /// <summary>
    /// Whether an account is ALLOWED IN A ROOM — not whether its token is real,
    /// which is ours to say. The default is nobody; a test that is ABOUT the
    /// being-let-in is the one that says who.
    /// </summary>
    public Func<string, string, bool> IsMember { get; set; } = (_, _) => false;
    private readonly object gate = new();
    // Per room, whoever is in it RIGHT NOW: their quiet line, whether they are
    // away, and when they were last heard from.
    private readonly Dictionary<string, Dictionary<string, (Who Who, string? On, bool Away, DateTime At)>> rooms = new();
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
    private readonly Dictionary<string, (Who Who, List<string> Rooms, Socket Sock)> conns = new();
    private int next;

    /// <summary>A token for <paramref name="acct"/> on the machine
    /// <paramref name="mac"/> who answers to <paramref name="name"/>. What is in
    /// the token is what everything after is done WITH.</summary>
    public string Token(string acct, string mac, string name)
    {
        // The token is built only from acct and mac, so minting again for the same pair gives the
        // same token and replaces its entry; the latest name wins.
        var t = $"live-{acct}-{mac}-{new string('t', 30)}";
        lock (gate) tokens[t] = new Who(acct, mac, name, Faces.LiveColorOf(acct));
        return t;
    }

    public ILiveSocket Connect() => new Socket(this);

    private bool Open(Socket s, string token)
    {
        lock (gate)
        {
            if (!tokens.TryGetValue(token, out var who)) return false;
            // Connection ids run c1, c2, … under the gate, so no two open sockets share one.
            s.Conn = "c" + ++next;
            conns[s.Conn] = (who, new(), s);
            return true;
        }
    }

    /// <summary>
    /// Where a message named <paramref name="name"/> goes, or null if there is
    /// no such room for this person — and the client hears that as a REFUSED
    /// room.
    /// <list type="bullet">
    /// <item>"me:*" is YOUR LOBBY and "me:NAME" is one of your own rooms; both
    ///     are yours and yours ALONE.</item>
    /// <item>"p:ACCT:NAME" is a room only if <see cref="IsMember"/> lets you
    ///     into ACCT's room.</item>
    /// </list></summary>
    private string? RoomFor(string name, Who p)
    {
        if (name == "me:*") return "a:" + p.Id + ":*";
        // "me:NAME" must have a non-empty NAME with no colon, so "me:" and "me:a:b" are refused.
        if (name.StartsWith("me:", StringComparison.Ordinal) && name.Length > 3 && !name[3..].Contains(':')) return "a:" + p.Id + ":" + name[3..];
        var f = name.Split(':', 3);
        // Splitting into at most 3 lets NAME hold colons. The key is the name itself, so every
        // member shares one room, and the owner's account is IsMember's first argument.
        if (f.Length == 3 && f[0] == "p" && IsMember(f[1], p.Id)) return name;
        return null;
    }

    /// <summary>The name <paramref name="p"/> would use to say <paramref name="room"/>
    /// — the inverse of <see cref="RoomFor"/>. <c>a:ID:*</c> is what the client
    /// means by "me:*" and <c>a:ID:NAME</c> is what it means by "me:NAME";
    /// everything else already IS its own name.</summary>
    private static string PublicName(string room, Who p) =>
        room.StartsWith("a:" + p.Id + ":", StringComparison.Ordinal) ? "me:" + room[(3 + p.Id.Length)..] : room;

    private static JsonObject From(Who p) => new()
    {
        ["id"] = p.Id, ["name"] = p.Name, ["picture"] = "", ["color"] = p.Color, ["mac"] = p.Mac,
    };

    /// <summary>
    /// Callers hold the gate; a connection already gone is skipped silently.
    /// </summary>
    private void Post(string conn, JsonObject msg)
    {
        if (conns.TryGetValue(conn, out var c)) c.Sock.Deliver(msg.ToJsonString());
    }

    private void FanOut(string room, string conn, JsonObject msg)
    {
        if (!rooms.TryGetValue(room, out var pres)) return;
        foreach (var (c, (p, _, _, _)) in pres)
            if (c != conn) { var m = (JsonObject)msg.DeepClone(); m["room"] = PublicName(room, p); Post(c, m); }
    }

    private void Message(string conn, string body)
    {
        lock (gate)
        {
            if (!conns.TryGetValue(conn, out var me)) return;
            JsonObject j;
            // Anything that is not a JSON object is dropped without a reply.
            try { j = JsonNode.Parse(body) as JsonObject ?? throw new JsonException(); }
            catch (JsonException) { return; }
            var t = (string?)j["t"];
            // A missing room is an empty name, which RoomFor refuses.
            var name = (string?)j["room"] ?? "";

            if (t == "join")
            {
                // The room is where the name claims it is, not where you
                // say it is.
                if (RoomFor(name, me.Who) is not string room) { Post(conn, new JsonObject { ["t"] = "refused", ["room"] = name }); return; }
                if (!rooms.TryGetValue(room, out var pres)) rooms[room] = pres = new();
                // A rejoin keeps the earlier quiet line and away flag, and only the time is
                // refreshed.
                pres.TryGetValue(conn, out var status);
                pres[conn] = (me.Who, status.On, status.Away, Now());
                // Each room is listed once, so Gone sends a single "bye" per room.
                if (!me.Rooms.Contains(room)) me.Rooms.Add(room);
                var lobby = room.EndsWith(":*", StringComparison.Ordinal);
                // Only a lobby forgets whoever has been quiet for PresentFor, and
                // only a lobby tells a joiner what each member last said about
                // themselves.
                if (lobby)
                    foreach (var p in pres.Where(p => p.Key != conn && Now() - p.Value.At >= PresentFor).Select(p => p.Key).ToList()) pres.Remove(p);
                var others = new JsonArray(pres.Where(p => p.Key != conn).Select(p =>
                {
                    var o = From(p.Value.Who);
                    if (lobby) { o["on"] = p.Value.On; o["away"] = p.Value.Away; }
                    return (JsonNode)o;
                }).ToArray());
                // "here" echoes the name as the joiner sent it, not the internal key.
                Post(conn, new JsonObject { ["t"] = "here", ["room"] = name, ["who"] = others });
                FanOut(room, conn, new JsonObject { ["t"] = "hi", ["from"] = From(me.Who) });
                return;
            }

            // Rooms are matched by the name this person would use.
            var r = me.Rooms.FirstOrDefault(r => PublicName(r, me.Who) == name);
            if (r is null) return; // you never joined it; nobody hears you
            switch (t)
            {
                case "leave":
                    // The room's dictionary stays even when it empties.
                    rooms.GetValueOrDefault(r)?.Remove(conn);
                    me.Rooms.Remove(r);
                    FanOut(r, conn, new JsonObject { ["t"] = "bye", ["from"] = From(me.Who) });
                    break;
                case "at":
                    // Only a lobby takes it. Away wins over the quiet line, and a
                    // line longer than 120 characters is no line at all.
                    if (!r.EndsWith(":*", StringComparison.Ordinal)) break;
                    var away = SharedProjects.Bool(j["away"]) == true;
                    // A 121-character line becomes null, as does any line sent with away.
                    var quiet = away || (string?)j["on"] is not string q || q.Length > 120 ? null : q;
                    // The room exists because joining made it and leaving drops it from Rooms.
                    // Posting "at" also refreshes the time that lobby pruning checks.
                    rooms[r][conn] = (me.Who, quiet, away, Now());
                    FanOut(r, conn, new JsonObject { ["t"] = "at", ["on"] = quiet, ["away"] = away, ["from"] = From(me.Who) });
                    break;
                case "rev":
                    // Outside a project's lobby, "rev" is dropped silently.
                    if (r.StartsWith("p:", StringComparison.Ordinal) && r.EndsWith(":*", StringComparison.Ordinal)) FanOut(r, conn, new JsonObject { ["t"] = "rev", ["from"] = From(me.Who) });
                    break;
                case "shot":
                    // A sighting, in a project's lobby only. "entry" must be 4 to 64
                    // characters, "name" 1 to 64 or it is left out, and "gone" counts
                    // only as a boolean true (SharedProjects.Bool).
                    if (!r.StartsWith("p:", StringComparison.Ordinal) || !r.EndsWith(":*", StringComparison.Ordinal)) break;
                    if ((string?)j["entry"] is not string de || de.Length is < 4 or > 64) break;
                    var s = new JsonObject { ["t"] = "shot", ["entry"] = de,
                        ["w"] = PixelSize(j["w"]), ["h"] = PixelSize(j["h"]), ["from"] = From(me.Who) };
                    if ((string?)j["name"] is string dn && dn.Length is >= 1 and <= 64) s["name"] = dn;
                    if (SharedProjects.Bool(j["gone"]) == true) s["gone"] = true;
                    FanOut(r, conn, s);
                    break;
                case "op":
                    // Server-blind: "item" and "gone" are passed on as they came,
                    // and neither is required.
                    var op = new JsonObject { ["t"] = "op", ["from"] = From(me.Who) };
                    if (j["item"] is JsonNode oi) op["item"] = oi.DeepClone();
                    // "gone" is passed on only when it is a string.
                    if ((string?)j["gone"] is string og) op["gone"] = og;
                    FanOut(r, conn, op);
                    break;
                case "cur":
                    // Where you are and whether you are typing — nothing else.
                    // Server-blind: the relay makes no rule about what the
                    // coordinates CONTAIN.
                    FanOut(r, conn, new JsonObject { ["t"] = "cur", ["x"] = j["x"]?.DeepClone() ?? 0,
                        ["y"] = j["y"]?.DeepClone() ?? 0, ["typing"] = SharedProjects.Bool(j["typing"]) == true, ["from"] = From(me.Who) });
                    break;
            }
        }
    }

    /// <summary>
    /// A window pixel SIZE from a client that is not trusted to have measured
    /// one: rounded and bounded to 1..100000, and 1 when it is not a number.
    /// </summary>
    internal static double PixelSize(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? Math.Max(1, Math.Min(100000, Math.Round(d))) : 1;

    /// <param name="Name">the name that comes with the token; it is what the
    /// relay puts in every "from" it stamps for this person.</param>
    public sealed record Who(string Id, string Mac, string Name, string Color);

    private void Gone(string conn)
    {
        lock (gate)
        {
            // Removing first makes a second Dispose a no-op. A socket that never opened has no
            // entry.
            if (!conns.Remove(conn, out var c)) return;
            foreach (var r in c.Rooms)
            {
                rooms.GetValueOrDefault(r)?.Remove(conn);
                FanOut(r, conn, new JsonObject { ["t"] = "bye", ["from"] = From(c.Who) });
            }
            // A null in the inbox tells Receive the connection is closed; it comes after every
            // "bye".
            c.Sock.Deliver(null);
        }
    }

    public sealed class Socket : ILiveSocket, IDisposable
    {
        private readonly LiveStandIn hub;
        private readonly Channel<string?> inbox = Channel.CreateUnbounded<string?>();
        public string Conn { get; set; } = "";
        public Socket(LiveStandIn hub) => this.hub = hub;

        public Task Connect(Uri uri, CancellationToken ct)
        {
            // ?token= is REQUIRED; a token nobody minted is refused.
            var t = uri.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).FirstOrDefault(p => p[0] == "token");
            var tok = t?.Length == 2 ? Uri.UnescapeDataString(t[1]) : "";
            if (!hub.Open(this, tok)) throw new InvalidOperationException("401");
            return Task.CompletedTask;
        }
        /// <summary>
        /// Before Connect, Conn names no connection, so whatever is sent is dropped.
        /// </summary>
        public Task Send(string text, CancellationToken ct) { hub.Message(Conn, text); return Task.CompletedTask; }
        public async Task<string?> Receive(CancellationToken ct) => await inbox.Reader.ReadAsync(ct).ConfigureAwait(false);
        internal void Deliver(string? text) => inbox.Writer.TryWrite(text);
        public void Dispose() => hub.Gone(Conn);
    }
}
