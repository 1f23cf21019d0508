using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TormeTec.Core;

/// A same-process stand-in for the deployed sync service, for the self-checks only. One account per
/// stand-in; each computer signs in with its own id and gets a token of its own. It answers the wire
/// shapes SyncClient and GoogleAuth send: login, logout, ping, pull, upload, download, commit and
/// wipe, and keeps the files it is sent by hash, behind "mem://" addresses.
public sealed class SyncStandIn
{
    /// How long a computer that pinged counts as open.
    public static readonly TimeSpan PresentFor = TimeSpan.FromSeconds(60);

    const string TokenPrefix = "token-";
    const string UrlPrefix = "mem://sync/";
    /// <summary>
    /// Exactly 64 lower-case hex characters; one upload hash that fails this rejects the whole call
    /// with 400 before any address is handed out.
    /// </summary>
    static readonly Regex HashRe = new(@"^[a-f0-9]{64}$");

    /// <summary>
    /// Each value is what Commit built: id, rev, at, origin, mac, and either deleted true or meta
    /// plus files as name to hash; pull hands out deep copies.
    /// </summary>
    public readonly Dictionary<string, JsonObject> Entries = new() { };    // id → the shot as pull lists it
    public readonly Dictionary<string, byte[]> Blobs = new() { };          // hash → bytes
    public readonly Dictionary<string, JsonObject> Prefs = new() { };      // key → { v, at, mac, rev }
    /// <summary>
    /// Every Answer call appends one line, including failed logins and calls refused for their
    /// token, which name the transport's computer.
    /// </summary>
    public readonly List<string> Ops = new() { };                          // "op mac", in order
    public int Rev { get; private set; }
    /// <summary>
    /// Ping reads this to time presence, so a check can set the clock.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    readonly Dictionary<string, (string Name, string Model)> macs = new() { };
    readonly Dictionary<string, DateTime> pinged = new() { };
    readonly HashSet<string> revoked = new() { };
    /// <summary>
    /// Replaced at each login by the account its id token names.
    /// </summary>
    GoogleAuth.Account account = new("test.user@example.com", "Test User", "");
    /// <summary>
    /// One lock for every transport, so calls from several computers never interleave on the
    /// dictionaries.
    /// </summary>
    readonly object gate = new();

    sealed class Transport : ISyncTransport
    {
        readonly SyncStandIn stand;
        readonly string mac;
        public Transport(SyncStandIn s, string mac) { stand = s; this.mac = mac; }
        public Task<(int Status, JsonObject? Body)> Call(JsonObject body)
        {
            lock (stand.gate) return Task.FromResult<(int, JsonObject?)>(stand.Answer(body, mac));
        }
        public Task<byte[]?> Get(string url)
        {
            // Returns a copy of the stored bytes; null for an address outside the prefix or a hash
            // not kept.
            lock (stand.gate)
                return Task.FromResult<byte[]?>(url.StartsWith(UrlPrefix, StringComparison.Ordinal)
                    && stand.Blobs.TryGetValue(url[UrlPrefix.Length..], out var bytes) ? bytes.ToArray() : null);
        }
        public Task<int> Put(string url, IReadOnlyDictionary<string, string> headers, byte[] data)
        {
            // The hash is computed outside the lock; only the store into Blobs takes it.
            if (!url.StartsWith(UrlPrefix, StringComparison.Ordinal)) return Task.FromResult(404);
            var hash = url[UrlPrefix.Length..];
            if (SyncText.Sha(data) != hash) return Task.FromResult(400);   // what was signed for is what must come
            // A copy is stored, so later changes to the caller's array don't reach Blobs.
            lock (stand.gate) stand.Blobs[hash] = data.ToArray();
            return Task.FromResult(200);
        }
    }

    /// The transport of the computer <paramref name="mac"/>.
    public ISyncTransport For(string mac) => new Transport(this, mac);

    static (int, JsonObject) Fail(int code, string error) => (code, new JsonObject { ["error"] = error });
    /// <summary>
    /// Reads an int, then a long or double truncated to int, else 0; a missing "since" or "base"
    /// therefore counts as 0.
    /// </summary>
    static int Int(JsonNode? n) => n is JsonValue v ? v.TryGetValue<int>(out var i) ? i : v.TryGetValue<long>(out var l) ? (int)l : v.TryGetValue<double>(out var d) ? (int)d : 0 : 0;
    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static JsonArray Array(IEnumerable<string> items) => new(items.Select(x => (JsonNode?)x).ToArray());

    /// The account an id token stands for: the claims of a token shaped like a JWT, else the test user.
    GoogleAuth.Account AccountOf(string idToken)
    {
        var parts = idToken.Split('.');
        if (parts.Length == 3)
            try
            {
                // Turns the JWT's base64url payload into plain base64; padding to a multiple of
                // four follows, for example length 10 gives (4 - 2) % 4 = 2 equals signs, length 8
                // gives none.
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                // Only a payload with a non-empty email names an account; the email is
                // lower-cased.
                if (JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))) is JsonObject claims
                    && Str(claims["email"]) is { Length: > 0 } email)
                    return new GoogleAuth.Account(email.ToLowerInvariant(), Str(claims["name"]) ?? "", Str(claims["picture"]) ?? "");
            }
            catch (Exception e) when (e is FormatException or JsonException or ArgumentException) { }
        // Any other token, or one that fails to decode, keeps the account already current.
        return account;
    }

    /// Bytes the live shots keep in the cloud, each file once.
    long Bytes() => Entries.Values.Where(e => e["deleted"]?.GetValue<bool>() != true)
        .SelectMany(e => (e["files"] as JsonObject ?? new JsonObject()).Select(f => Str(f.Value)))
        .OfType<string>().Distinct().Sum(h => (long)(Blobs.GetValueOrDefault(h)?.Length ?? 0));

    (int, JsonObject) Answer(JsonObject b, string caller)
    {
        var op = Str(b["op"]) ?? "";
        if (op == "login")
        {
            var idToken = Str(b["idToken"]) ?? "";
            // A "mac" in the body overrides the transport's computer.
            var mac = Str(b["mac"]) ?? caller;
            // Logged before the checks, so refused logins show in Ops too.
            Ops.Add($"login {mac}");
            if (idToken.Length == 0) return Fail(400, "idToken");
            if (!SafeName.Id(mac)) return Fail(400, "mac");
            account = AccountOf(idToken);
            macs[mac] = (Str(b["name"]) ?? "Computer", Str(b["model"]) ?? "");
            // The token is just the prefix plus the mac, so one computer always gets the same
            // token, and taking it out of revoked reopens it after a logout.
            var token = TokenPrefix + mac;
            revoked.Remove(token);
            return (200, new JsonObject
            {
                ["token"] = token,
                ["account"] = new JsonObject { ["email"] = account.Email, ["name"] = account.Name, ["picture"] = account.Picture },
            });
        }

        var t = Str(b["token"]) ?? "";
        // Any token of this form that isn't revoked is accepted, even for a mac that never logged
        // in.
        if (!t.StartsWith(TokenPrefix, StringComparison.Ordinal) || t.Length == TokenPrefix.Length || revoked.Contains(t))
        {
            Ops.Add($"{op} {caller}");
            return Fail(401, "token");
        }
        // The computer is read from the token, not from the transport.
        var me = t[TokenPrefix.Length..];
        Ops.Add($"{op} {me}");

        switch (op)
        {
            case "logout":
                revoked.Add(t);
                pinged.Remove(me);
                return (204, new JsonObject());
            case "wipe":
                // Everything of the account goes; the revisions start again, so every computer's next pull restarts.
                Entries.Clear();
                Blobs.Clear();
                Prefs.Clear();
                // Logins, known computers, pings, revoked tokens and Ops stay.
                Rev = 0;
                return (204, new JsonObject());
            case "ping":
            {
                pinged[me] = Now();
                // Others only: a computer whose last ping is PresentFor old or older drops out.
                var present = pinged.Where(p => p.Key != me && Now() - p.Value < PresentFor).Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal);
                return (200, new JsonObject { ["present"] = Array(present), ["rev"] = Rev, ["macs"] = Array(macs.Keys.OrderBy(k => k, StringComparer.Ordinal)) });
            }
            case "pull":
            {
                var since = Int(b["since"]);
                // A client ahead of the cloud, as after a wipe, is sent everything; for example
                // since 7 with Rev 0 pulls from 0 and the answer carries "restart": true.
                var restart = since > Rev;
                if (restart) since = 0;
                // Entries from one commit share a revision, so several may come with the same rev.
                var entries = Entries.Values.Where(e => Int(e["rev"]) > since).OrderBy(e => Int(e["rev"]))
                    .Select(e => (JsonNode?)e.DeepClone()).ToArray();
                var prefs = new JsonObject();
                foreach (var (key, p) in Prefs.Where(p => Int(p.Value["rev"]) > since).OrderBy(p => p.Key, StringComparer.Ordinal))
                    prefs[key] = new JsonObject { ["v"] = p["v"]?.DeepClone(), ["at"] = p["at"]?.DeepClone(), ["mac"] = p["mac"]?.DeepClone() };
                var known = new JsonObject();
                foreach (var (id, m) in macs.OrderBy(p => p.Key, StringComparer.Ordinal))
                    known[id] = new JsonObject { ["name"] = m.Name, ["model"] = m.Model };
                var answer = new JsonObject
                {
                    ["rev"] = Rev, ["entries"] = new JsonArray(entries), ["prefs"] = prefs, ["macs"] = known, ["bytes"] = Bytes(),
                };
                if (restart) answer["restart"] = true;
                return (200, answer);
            }
            case "upload":
            {
                var put = new JsonObject();
                foreach (var f in (b["files"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var hash = Str(f["hash"]) ?? "";
                    if (!HashRe.IsMatch(hash)) return Fail(400, "hash");
                    // Hashes already kept or already listed in this request get no address;
                    // "later" is always empty here.
                    if (Blobs.ContainsKey(hash) || put.ContainsKey(hash)) continue;   // the cloud has it: nothing to send
                    put[hash] = new JsonObject
                    {
                        ["url"] = UrlPrefix + hash,
                        ["headers"] = new JsonObject { ["Content-Type"] = "application/octet-stream" },
                    };
                }
                return (200, new JsonObject { ["put"] = put, ["later"] = new JsonArray() });
            }
            case "download":
            {
                var urls = new JsonObject();
                // Hashes not kept are left out of "urls" without an error.
                foreach (var hash in (b["hashes"] as JsonArray ?? new JsonArray()).Select(Str).OfType<string>().Distinct())
                    if (Blobs.ContainsKey(hash)) urls[hash] = UrlPrefix + hash;
                return (200, new JsonObject { ["urls"] = urls });
            }
            case "commit":
                return Commit(b, me);
            default:
                return Fail(400, "op");
        }
    }

    /// Each entry goes in at the next revision when it was based on the one the cloud has, or when it
    /// brings back a shot deleted before it changed; otherwise it is stale. A setting goes in when its
    /// stamp is later than the one kept.
    (int, JsonObject) Commit(JsonObject b, string me)
    {
        // Every entry and setting taken in one commit shares this revision; Rev moves only when
        // something went in, so an all-stale commit leaves it.
        var rev = Rev + 1;
        var changed = false;
        var results = new JsonObject();
        foreach (var e in (b["entries"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var id = Str(e["id"]) ?? "";
            // An entry with an empty id gets no result at all.
            if (!SafeName.Id(id)) { if (id.Length > 0) results[id] = "bad"; continue; }
            var cur = Entries.GetValueOrDefault(id);
            var at = Str(e["at"]) ?? "";
            var deleted = e["deleted"]?.GetValue<bool>() == true;
            var curDeleted = cur?["deleted"]?.GetValue<bool>() == true;
            // An entry whose id is a deletion comes back when SyncPlan.Takes prefers the incoming
            // stamp over the deletion's, whatever its base.
            var comesBack = cur is not null && curDeleted && !deleted && SyncPlan.Takes(at, Str(cur["at"]));
            // For example base 3 against a kept rev 5 is stale; an id not yet kept is never stale.
            if (cur is not null && Int(e["base"]) < Int(cur["rev"]) && !comesBack) { results[id] = "stale"; continue; }
            if (deleted)
            {
                // A deletion keeps no meta or files, so Bytes stops counting them; origin stays
                // the first computer's.
                Entries[id] = new JsonObject
                {
                    ["id"] = id, ["rev"] = rev, ["at"] = at, ["deleted"] = true,
                    ["origin"] = Str(cur?["origin"]) ?? me, ["mac"] = me,
                };
            }
            else
            {
                var files = e["files"] as JsonObject ?? new JsonObject();
                // Every file name must pass SafeName.File and every hash be in Blobs; an entry
                // with no files passes.
                if (!files.All(f => SafeName.File(f.Key) && Str(f.Value) is { } h && Blobs.ContainsKey(h))) { results[id] = "missing"; continue; }
                Entries[id] = new JsonObject
                {
                    ["id"] = id, ["rev"] = rev, ["at"] = at,
                    ["meta"] = (e["meta"] as JsonObject)?.DeepClone() ?? new JsonObject(),
                    ["files"] = files.DeepClone(),
                    ["origin"] = Str(e["origin"]) ?? Str(cur?["origin"]) ?? me, ["mac"] = me,
                };
            }
            results[id] = "ok";
            changed = true;
        }
        foreach (var (key, node) in b["prefs"] as JsonObject ?? new JsonObject())
        {
            if (node is not JsonObject p) continue;
            var at = Str(p["at"]) ?? "";
            // A new key always goes in; a kept one is replaced only when SyncPlan.Takes prefers
            // the new stamp, and a value that isn't an object is skipped with no result.
            if (Prefs.TryGetValue(key, out var had) && !SyncPlan.Takes(at, Str(had["at"]))) continue;
            Prefs[key] = new JsonObject { ["v"] = p["v"]?.DeepClone(), ["at"] = at, ["mac"] = me, ["rev"] = rev };
            changed = true;
        }
        if (changed) Rev = rev;
        // Rev is sent back even when nothing changed.
        return (200, new JsonObject { ["rev"] = Rev, ["results"] = results });
    }
}
