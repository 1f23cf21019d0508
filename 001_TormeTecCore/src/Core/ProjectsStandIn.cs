/*
 * Keeps an in-memory model of a projects service and answers JSON requests as (status, body) pairs
 * through a nested transport that holds one lock around every call. Answer lets a "peek" through
 * without a token; every other request is checked against the token table in Inner, which
 * dispatches on "op" to the project handlers or, for the feedback project id, to FeedbackOp.
 * Projects carry a rev that most changes increment, and each account has a list version that moves
 * when its membership changes, so clients poll with ping and pull with changes. Feedback keeps one
 * Box per sender and mirrors changed box entries into numbered team rows under a separate headRev
 * and headSeq.
 */
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
namespace TormeTec.Core;

/// A same-process stand-in for the deployed projects service, for the staging tests only.
/// It answers the wire shapes the client sends: access rules, role ceilings, invite codes,
/// join links, recency order, and the feedback channel.
public sealed class ProjectsStandIn
{
    /// <summary>
    /// The fixed id of the feedback project; sender and admin views both report it, and FeedbackOp
    /// accepts no other.
    /// </summary>
    static readonly string Pid = "fbstaging0000000";
    /// <summary>
    /// The second segment of every feedback file key built by FileKey.
    /// </summary>
    const string Fid = "staging";
    /// <summary>
    /// The largest number of newest rows TeamChanges sends when it cannot work from the recent log.
    /// </summary>
    const int Window = 300;

    /// <summary>
    /// Maps a bearer token to its account; only Account fills it, and Inner answers 401 for any
    /// token not found here.
    /// </summary>
    readonly Dictionary<string, Acct> tokens = new() { };
    /// <summary>
    /// Keyed by the 16-hex-character pid made in "create"; deleted projects stay here with
    /// DeletedAt set.
    /// </summary>
    readonly Dictionary<string, Proj> projects = new() { };
    /// <summary>
    /// kind is "email" or "link"; v is the link version the code was issued for and is 0 for email
    /// invites.
    /// </summary>
    readonly Dictionary<string, (string pid, string kind, int v)> codes = new() { };      // invite or link code → what it opens
    /// <summary>
    /// Bumped on create, join, leave and removal, and returned as "v" by list and ping so a client
    /// can tell its project list is out of date.
    /// </summary>
    readonly Dictionary<string, int> index = new() { };                                    // per-account list version
    /// <summary>
    /// The real-clock time of each account's last ping; ping with "seen" reports it for the members
    /// of each project.
    /// </summary>
    public readonly Dictionary<string, string> SeenAt = new() { };
    public readonly Dictionary<string, byte[]> Blobs = new() { };                          // "p/<pid>/<hash>" and "f/..." → bytes
    /// <summary>
    /// Per-account picture values read into member rows; nothing in this class writes to it.
    /// </summary>
    public readonly Dictionary<string, string> Pictures = new() { };
    /// <summary>
    /// Each invite appends the address and the join url carrying the raw code.
    /// </summary>
    public readonly List<(string email, string url)> Mail = new() { };
    /// <summary>
    /// One line per handled request: "peek", or the op, the lowercased account name and any entry
    /// ids.
    /// </summary>
    public readonly List<string> Ops = new() { };
    /// <summary>
    /// Every transport call and public accessor takes this lock; Answer and all private members
    /// below assume the caller holds it.
    /// </summary>
    readonly object gate = new();

    /// The feedback channel: a separate store, not a set of projects. Admins see every
    /// sender's shots; everyone else gets one project of their own to send into.
    readonly HashSet<string> fbAdmins = new();
    readonly HashSet<string> fbTesters = new();
    /// <summary>
    /// One box per account, made lazily by BoxOf; admins get one too, which holds their own shots.
    /// </summary>
    readonly Dictionary<string, Box> boxes = new();
    /// <summary>
    /// Keyed by the seq given out from headSeq; each row is a snapshot of one box entry and its
    /// live comments.
    /// </summary>
    readonly Dictionary<int, Row> rows = new();            // the team's channel, one number per shot ever
    /// <summary>
    /// (headRev, seq) pairs; TeamChanges reads from it the seqs touched after a given team rev, and
    /// a seq can appear many times.
    /// </summary>
    readonly List<(int rev, int seq)> recent = new();      // appends in order
    /// <summary>
    /// The headSeq the admin last acknowledged; the "fresh" count is headSeq minus this, floored at
    /// 0.
    /// </summary>
    readonly Dictionary<string, int> seenSeq = new();      // an admin's own cursor
    /// <summary>
    /// The last seq given out, which is also how many entries have been numbered.
    /// </summary>
    int headSeq;
    /// <summary>
    /// The team channel's rev, bumped once per Mirror call and once per moderator hide.
    /// </summary>
    int headRev;
    /// <summary>
    /// Captures up to nine digits after "fb" at the end of an id; for "20261126-080000-fb7" the
    /// group is "7".
    /// </summary>
    static readonly Regex TeamIdRe = new(@"-?fb(\d{1,9})$");
    /// <summary>
    /// Requires the "fb" digits to be the whole id or to follow a dash, so "xfb7" fails here
    /// although TeamIdRe matches it.
    /// </summary>
    static readonly Regex TeamIdWhole = new(@"(^|-)fb\d+$");
    static readonly Regex EntryRe = new(@"^[A-Za-z0-9._-]{1,64}$");
    /// <summary>
    /// 64 lowercase hex characters, the shape of a SHA-256 hex digest.
    /// </summary>
    static readonly Regex HashRe = new(@"^[a-f0-9]{64}$");
    /// <summary>
    /// Eight digits, a dash and six digits at the start, which is 15 characters, the prefix TeamID
    /// copies.
    /// </summary>
    static readonly Regex StampRe = new(@"^\d{8}-\d{6}");

    /// <summary>
    /// Id is the first 32 hex characters of the SHA-256 of the name, as made in Account.
    /// </summary>
    sealed record Acct(string Id, string Email, string Name);
    sealed class Proj
    {
        /// <summary>
        /// DeletedAt stays null while the project is live; Icon is the hex SHA-256 of IconBytes, or
        /// empty when there is none.
        /// </summary>
        public string Pid = "", Name = "", Color = "", Owner = "", Icon = "", DeletedAt;
        public string LinkDomain = "";
        /// <summary>
        /// Rev starts at 1; LinkV is the join link's version, and raising it makes codes issued for
        /// older versions resolve as 410.
        /// </summary>
        public int Rev = 1, LinkV = 1;
        public bool LinkOn, IncludeContext = true;
        /// <summary>
        /// Roles stored are "owner" or "contributor"; at is the join time, used to order members
        /// after the owner.
        /// </summary>
        public readonly List<(string acct, string role, string email, string name, string at)> Members = new() { };
        /// <summary>
        /// Keyed by the SHA-256 of the raw code, so the raw code itself lives only in codes and
        /// Mail.
        /// </summary>
        public readonly Dictionary<string, (string email, string by, string at)> Invites = new() { };
        /// <summary>
        /// Deleted entries stay here with "deleted" true, so re-adding and stale checks can see
        /// them.
        /// </summary>
        public readonly Dictionary<string, JsonObject> Entries = new() { };
        /// <summary>
        /// Deleting a comment blanks its text and marks it rather than removing it from the list.
        /// </summary>
        public readonly Dictionary<string, List<JsonObject>> Comments = new() { };
        /// <summary>
        /// Hashes committed to this project; changes hands out a url only for these.
        /// </summary>
        public readonly HashSet<string> Blobs = new() { };
        /// <summary>
        /// Created on first "seen" or "follow" by that account; ProjectOut uses defaults without
        /// storing them.
        /// </summary>
        public readonly Dictionary<string, MeSettings> Me = new() { };
        public readonly List<JsonObject> Activity = new() { };
        public byte[] IconBytes;
        /// <summary>
        /// Null for a non-member, since FirstOrDefault on a tuple list yields a tuple with a null
        /// role.
        /// </summary>
        public string RoleOf(string acct) => Members.FirstOrDefault(m => m.acct == acct).role;
    }
    sealed class MeSettings
    {
        /// <summary>
        /// Never above the project's Rev and never lowered, as "seen" clamps it.
        /// </summary>
        public int SeenRev;
        /// <summary>
        /// One of "all", "mine" or "none", as checked by "follow".
        /// </summary>
        public string Follow = "mine";
        /// <summary>
        /// Per-entry watch overrides; "follow" without a watch value removes the entry's override.
        /// </summary>
        public readonly Dictionary<string, bool> Watch = new() { };
        public bool Digest = true;
        /// <summary>
        /// Entry ids the account has opened, with no duplicates.
        /// </summary>
        public readonly List<string> Opened = new() { };
    }
    /// <summary>
    /// A sender's private store with its own Rev, which is what that sender syncs against.
    /// </summary>
    sealed class Box
    {
        public readonly string Acct;
        public int Rev;
        public readonly Dictionary<string, JsonObject> Entries = new();
        public readonly Dictionary<string, List<JsonObject>> Comments = new();
        public readonly HashSet<string> Blobs = new();
        /// <summary>
        /// Entry id to the time of the latest team comment or status change the sender has not yet
        /// seen; FbSeen removes ids from it.
        /// </summary>
        public readonly Dictionary<string, string> Unread = new();
        public readonly HashSet<string> Opened = new();
        /// <summary>
        /// Refreshed from the account on every feedback request and copied into rows by Mirror.
        /// </summary>
        public string Name = "", Email = "", Picture = "";
        public Box(string acct) { Acct = acct; }
    }
    sealed class Row
    {
        /// <summary>
        /// Brev and Bsrev are the box rev and box status rev last mirrored; Erev and Srev are the
        /// team revs at which the entry and its status last moved, Srev being 0 when there was
        /// never a status change.
        /// </summary>
        public int Seq, Brev, Erev, Bsrev, Srev;
        /// <summary>
        /// The sender's name, email and picture as the admin view shows them.
        /// </summary>
        public (string, string, string) Who;
        /// <summary>
        /// Set when a moderator hides the shot, and carried through every later Mirror.
        /// </summary>
        public bool Hidden;
        public string Acct = "", Entry = "";
        public JsonObject E = new();
        public List<JsonObject> Comments = new();
    }
    /// <summary>
    /// Serves ISyncTransport calls straight from this instance's state.
    /// </summary>
    sealed class Transport : ISyncTransport
    {
        readonly ProjectsStandIn stand;
        public Transport(ProjectsStandIn s) { stand = s; }
        public Task<(int, JsonObject)> Call(JsonObject body)
        {
            // The answer is computed synchronously under the lock and handed back as an already
            // completed task.
            lock (stand.gate) return Task.FromResult(stand.Answer(body));
        }
        public Task<byte[]> Get(string url)
        {
            lock (stand.gate)
                return stand.Blobs.TryGetValue(url.Replace("mem://", ""), out var c)
                    ? Task.FromResult(c.ToArray())
                    : Task.FromException<byte[]>(new HttpRequestException("no such file"));
        }
        public Task<int> Put(string url, IReadOnlyDictionary<string, string> headers, byte[] data)
        {
            // Stores a copy of the bytes and reports 200 regardless of headers.
            lock (stand.gate) stand.Blobs[url.Replace("mem://", "")] = data.ToArray();
            return Task.FromResult(200);
        }
    }

    /// <summary>
    /// Registers a test account and returns its bearer token.
    /// </summary>
    public string Account(string name, string email)
    {
        // The id comes from the name alone, so the same name always gives the same id, the same
        // value AcctOf returns.
        var acct = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(name))).Substring(0, 32);
        lock (gate)
        {
            // The token is "tok-", the lowercased name and 40 x's, so registering a name again
            // replaces that token's account; the email is lowercased to match the lowercased
            // invite addresses.
            var token = "tok-" + name.ToLowerInvariant() + "-" + new string('x', 40);
            tokens[token] = new Acct(acct, email.ToLowerInvariant(), name);
            return token;
        }
    }
    /// <summary>
    /// Gives the same id Account assigns, without registering anything.
    /// </summary>
    public string AcctOf(string name)
        => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(name))).Substring(0, 32);

    /// <summary>
    /// Every transport shares this one instance; who is calling comes from the token inside each
    /// request body.
    /// </summary>
    public ISyncTransport For(string token) => new Transport(this);

    /// <summary>
    /// A deterministic clock: a fixed start plus one second per call, so each call returns a later
    /// timestamp. The same counter also salts new project ids.
    /// </summary>
    string Iso() { var n = new DateTime(2026, 11, 26, 8, 0, 0, DateTimeKind.Utc).AddSeconds(clock++); return SyncText.Iso(n); }
    int clock;

    static string Sha(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    /// <summary>
    /// 16 random bytes in unpadded url-safe base64, which is 22 characters.
    /// </summary>
    static string NewCode() { var bytes = RandomNumberGenerator.GetBytes(16); return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    /// <summary>
    /// Derived from pid and version, so setLink, resetLink and ProjectOut all compute the same code
    /// without storing it; it is the first 22 hex characters with each "a" made upper case.
    /// </summary>
    static string LinkCode(string pid, int v) => Sha($"link:{pid}:{v}").Substring(0, 22).Replace('a', 'A');            // mixed case
    static (int, JsonObject) Fail(int code, string error) => (code, new JsonObject { ["error"] = error });

    /// <summary>
    /// The project as one account sees it; owner-only parts are added when that account is the
    /// owner.
    /// </summary>
    JsonObject ProjectOut(Proj st, string acct)
    {
        // For a non-member this is a default tuple, so role is null and no "me" block is added.
        var me = st.Members.FirstOrDefault(m => m.acct == acct);
        var isOwner = me.role == "owner";
        // Owner first, then by join time; Iso strings share one format, so ordinal order is time
        // order.
        var members = new JsonArray(st.Members.OrderBy(m => m.role == "owner" ? 0 : 1).ThenBy(m => m.at, StringComparer.Ordinal).Select(m =>
        {
            var row = new JsonObject { ["acct"] = m.acct, ["role"] = m.role, ["email"] = m.email, ["name"] = m.name,
                ["picture"] = Pictures.GetValueOrDefault(m.acct, ""), ["joined"] = m.at };
            if (m.acct == acct) row["you"] = true;
            return (JsonNode)row;
        }).ToArray());
        var link = new JsonObject { ["on"] = st.LinkOn, ["role"] = "contributor", ["domain"] = st.LinkDomain };
        // Only the owner gets the link url, and only while the link is on.
        if (isOwner && st.LinkOn) link["url"] = "https://app.example/join/" + LinkCode(st.Pid, st.LinkV);
        var obj = new JsonObject
        {
            ["id"] = st.Pid, ["name"] = st.Name, ["color"] = st.Color, ["icon"] = st.Icon, ["role"] = me.role,
            ["owner"] = st.Owner, ["members"] = members, ["rev"] = st.Rev,
            ["shots"] = st.Entries.Values.Count(e => e["deleted"]?.GetValue<bool>() != true),   // live shots
            ["settings"] = new JsonObject { ["includeContext"] = st.IncludeContext }, ["link"] = link,
        };
        // Each invite's id is the first 12 characters of its hash key, the prefix revokeInvite
        // looks up.
        if (isOwner) obj["invites"] = new JsonArray(st.Invites.OrderBy(i => i.Value.at, StringComparer.Ordinal)
            .Select(i => (JsonNode)new JsonObject { ["id"] = i.Key[..12], ["email"] = i.Value.email, ["role"] = "contributor", ["at"] = i.Value.at }).ToArray());
        if (me.acct != null)
        {
            // Missing settings are shown as defaults without being stored.
            var my = st.Me.GetValueOrDefault(me.acct) ?? new MeSettings();
            var watch = new JsonObject();
            foreach (var (k, v) in my.Watch) watch[k] = v;
            obj["me"] = new JsonObject { ["follow"] = my.Follow, ["watch"] = watch, ["digest"] = my.Digest,
                ["seen"] = my.SeenRev, ["opened"] = new JsonArray(my.Opened.Select(x => (JsonNode)x).ToArray()) };
        }
        if (st.DeletedAt != null) obj["deletedAt"] = st.DeletedAt;
        return obj;
    }

    /// <summary>
    /// A preview of a project for someone holding a code or a pending invite, without member
    /// details.
    /// </summary>
    JsonObject PeekOut(Proj st, string kind, string inviterAcct, string email)
    {
        // An inviter who is no longer a member gives a null name, shown as "Someone".
        var inviter = st.Members.FirstOrDefault(m => m.acct == inviterAcct);
        var obj = new JsonObject
        {
            ["project"] = new JsonObject { ["id"] = st.Pid, ["name"] = st.Name, ["color"] = st.Color,
                ["shots"] = st.Entries.Values.Count(e => e["deleted"]?.GetValue<bool>() != true), ["people"] = st.Members.Count },
            ["inviter"] = new JsonObject { ["name"] = inviter.name ?? "Someone", ["picture"] = "" },
            ["role"] = "contributor", ["kind"] = kind,
        };
        if (email != null) obj["email"] = email[0] + "***@" + email.Split('@')[1];
        return obj;
    }

    /// What an invite or link code opens: 404 when it was never issued, 410 when it no longer works.
    (Proj st, string kind, string email, string inviter, int er) Resolve(string code)
    {
        // An unknown code, or one whose project no longer exists, gives 404.
        if (!codes.TryGetValue(code, out var hit) || !projects.TryGetValue(hit.pid, out var st))
            return (null, "", null, "", 404);
        // A deleted project makes every code 410, whatever its kind.
        if (st.DeletedAt != null) return (st, "", null, "", 410);
        if (hit.kind == "link")
            return st.LinkOn && hit.v == st.LinkV ? (st, "link", null, st.Owner, 0) : (st, "", null, "", 410);
        // An email code works while its hash is still in Invites; revoking, inviting the same
        // address again, or joining removes it.
        if (!st.Invites.TryGetValue(Sha(code), out var inv)) return (st, "", null, "", 410);
        return (st, "email", inv.email, inv.by, 0);
    }

    /// <summary>
    /// Records an activity stamped with Rev + 1, since callers bump Rev after calling it.
    /// </summary>
    void Act(Proj st, Acct by, string kind, string entry = null, string text = null, int? n = null, string to = null)
    {
        var a = new JsonObject { ["at"] = Iso(), ["rev"] = st.Rev + 1, ["by"] = by.Id, ["name"] = by.Name, ["kind"] = kind };
        if (entry != null) a["entry"] = entry; if (text != null) a["text"] = text;
        if (n != null) a["n"] = n; if (to != null) a["to"] = to;
        st.Activity.Add(a);
    }
    /// <summary>
    /// A clone carrying the id, so the caller cannot alter the stored entry through it.
    /// </summary>
    static JsonObject EntryOut(string id, JsonObject e)
    {
        var o = (JsonObject)e.DeepClone(); o["id"] = id; return o;
    }

    /// <summary>
    /// The "joined" activity is written before the member is added; the joiner's list version is
    /// bumped so their next ping sees a change.
    /// </summary>
    void AddMember(Proj st, Acct a)
    {
        Act(st, a, "joined");
        st.Members.Add((a.Id, "contributor", a.Email, a.Name, Iso()));
        st.Rev++; index[a.Id] = index.GetValueOrDefault(a.Id) + 1;
    }

    (int, JsonObject) Answer(JsonObject b)
    {
        // "peek" is the only op handled without a token.
        if (((string)b["op"] ?? "") == "peek")
        {
            // No token: this is how a link opens the page before anyone has joined.
            Ops.Add("peek");
            var r = Resolve((string)b["code"] ?? "");
            // A dead code answers "gone" with 410; an unknown one answers "code" with 404.
            return r.er == 0 ? (200, PeekOut(r.st, r.kind, r.inviter, r.email)) : Fail(r.er, r.er == 410 ? "gone" : "code");
        }
        return Inner(b);
    }
    (int, JsonObject) Inner(JsonObject b)
    {
        // A missing or unknown token fails before anything is logged or looked up.
        if (!tokens.TryGetValue((string)b["token"] ?? "", out var me)) return Fail(401, "token");
        var op = (string)b["op"] ?? "";
        var pid = (string)b["project"] ?? "";
        // An op "commit" by an account named Tester with entries e1 and e2 logs "commit tester e1
        // e2"; TrimEnd drops the trailing space when there are no entries.
        Ops.Add($"{op} {me.Name.ToLowerInvariant()} {string.Join(" ", (b["entries"] is JsonArray eev ? eev : new JsonArray()).OfType<JsonObject>().Select(e => (string)e["id"]).OfType<string>())}".TrimEnd());
        // The feedback channel is not a project; `list` and `ping` still speak for it below,
        // so the project list is one fetch either way.
        if (SharedProjects.IsFeedback(pid) && op is not ("list" or "ping"))
            return FeedbackOp(b, me);
        // The client declares feedback support with "feedback" of 1 or more; without it list and
        // ping leave the feedback project out.
        var fb = (SharedProjects.Int(b["feedback"]) ?? 0) >= 1;

        // Looks the project up again on each call and yields null for an unknown pid.
        Proj Project() => projects.GetValueOrDefault(pid);
        (int, JsonObject)? Check(params string[] roles)
        {
            // Returns null when allowed. The order is 404, 403 "member", 410, 403 "role", so a
            // non-member asking about a deleted project gets 403, not 410.
            var st = Project();
            if (st == null) return Fail(404, "project");
            var role = st.RoleOf(me.Id);
            if (role == null) return Fail(403, "member");
            if (st.DeletedAt != null) return Fail(410, "deleted");
            return roles.Contains(role) ? null : Fail(403, "role");
        }
        (int, JsonObject) Out(Proj st) => (200, new JsonObject { ["project"] = ProjectOut(st, me.Id) });

        switch (op)
        {
            case "list":
            {
                // A deleted project still appears, with deletedAt, but only to its owner.
                var mine = new JsonArray(projects.Values.Where(p => p.RoleOf(me.Id) != null && (p.DeletedAt == null || p.Owner == me.Id)).Select(p => (JsonNode)ProjectOut(p, me.Id)).ToArray());
                // Live projects the caller is not in but holds an invite for; the inviter comes
                // from the first invite to the caller's address.
                var pending = projects.Values.Where(p => p.DeletedAt == null && p.RoleOf(me.Id) == null && p.Invites.Values.Any(i => i.email == me.Email))
                    .Select(p => (JsonNode)PeekOut(p, "email", p.Invites.Values.First(i => i.email == me.Email).by, null)).ToArray();
                // the feedback card comes in the same fetch as the projects
                if (fb && FeedbackList(me) is { } card) mine.Add(card);
                // v lets the client compare its list version with the one ping reports.
                return (200, new JsonObject { ["projects"] = mine, ["pending"] = new JsonArray(pending), ["v"] = index.GetValueOrDefault(me.Id) });
            }
            case "create":
            {
                // A name that is empty after trimming is refused with 400.
                var name = ((string)b["name"] ?? "").Trim();
                if (name.Length == 0) return Fail(400, "name");
                // The pid hashes the full name plus the clock, so two projects with one name
                // differ; the stored name is cut to 40 characters.
                var st = new Proj { Pid = Sha(name + (clock++).ToString())[..16],
                                    Name = name[..Math.Min(40, name.Length)],
                                    Color = (string)b["color"] ?? "", Owner = me.Id };
                // The creator is the owner; the "created" activity has no rev, and Rev stays at 1.
                st.Members.Add((me.Id, "owner", me.Email, me.Name, Iso()));
                st.Activity.Add(new JsonObject { ["at"] = Iso(), ["by"] = me.Id, ["name"] = me.Name, ["kind"] = "created" });
                projects[st.Pid] = st;
                index[me.Id] = index.GetValueOrDefault(me.Id) + 1;
                return Out(st);
            }
            case "get":
                // Check returns null when allowed, so the project is sent only to an owner or
                // contributor.
                return Check("owner", "contributor") ?? Out(Project());
            case "invite":
            {
                // Owner only.
                if (Check("owner") is { } no) return no;
                var st = Project();
                // Addresses are trimmed, lowercased and deduplicated; empty ones are dropped.
                var emails = (b["emails"] is JsonArray ea ? ea : new JsonArray()).Select(e => ((string)e ?? "").Trim().ToLowerInvariant())
                    .Where(e => e.Length > 0).Distinct().ToList();
                // The whole request is refused unless every address yields exactly one item in
                // SharedMerge.Emails' first result.
                if (emails.Count == 0 || !emails.All(e => SharedMerge.Emails(e).Item1.Count == 1)) return Fail(400, "emails");
                var sent = new JsonArray();
                foreach (var email in emails)
                {
                    // Existing members are skipped silently and do not appear in "sent".
                    if (st.Members.Any(m => m.email == email)) continue;
                    // An earlier invite to the same address is dropped, so its old code now
                    // resolves 410.
                    foreach (var old in st.Invites.Where(i => i.Value.email == email).Select(i => i.Key).ToList()) st.Invites.Remove(old);
                    var code = NewCode();
                    // Only the hash goes onto the project; the raw code reaches codes and the
                    // mail.
                    st.Invites[Sha(code)] = (email, me.Id, Iso());
                    codes[code] = (st.Pid, "email", 0);
                    Mail.Add((email, "https://app.example/join/" + code));
                    sent.Add(email);
                }
                // Rev moves only when at least one invite went out.
                if (sent.Count > 0) st.Rev++;
                return (200, new JsonObject { ["project"] = ProjectOut(st, me.Id), ["sent"] = sent });
            }
            case "revokeInvite":
            {
                if (Check("owner") is { } no) return no;
                var st = Project();
                var id = (string)b["invite"] ?? "";
                // Matches by prefix on the 12-character id that ProjectOut shows.
                var key = st.Invites.Keys.FirstOrDefault(k => k.StartsWith(id, StringComparison.Ordinal));
                // The id must be exactly 12 characters; otherwise an empty id would match the
                // first key of any project.
                if (id.Length != 12 || key == null) return Fail(404, "invite");
                st.Invites.Remove(key);
                st.Rev++;
                return Out(st);
            }
            case "setLink":
            {
                if (Check("owner") is { } no) return no;
                var st = Project();
                // A missing or non-boolean "on" turns the link off.
                st.LinkOn = SharedProjects.Bool(b["on"]).GetValueOrDefault();
                // A given domain is normalized, so " @Example.org" becomes "example.org"; a
                // missing one keeps the old domain.
                if ((string)b["domain"] is { } domain) st.LinkDomain = domain.Trim().ToLowerInvariant().TrimStart('@');
                // The current code is registered only while on; turning off leaves old codes in
                // place, which Resolve then refuses.
                if (st.LinkOn) codes[LinkCode(st.Pid, st.LinkV)] = (st.Pid, "link", st.LinkV);
                st.Rev++;
                return Out(st);
            }
            case "resetLink":
            {
                if (Check("owner") is { } no) return no;
                var st = Project();
                // The previous code stays in codes, but its version no longer matches, so it
                // resolves 410.
                st.LinkV++;
                if (st.LinkOn) codes[LinkCode(st.Pid, st.LinkV)] = (st.Pid, "link", st.LinkV);
                st.Rev++;
                return Out(st);
            }
            case "join":
            {
                var code = (string)b["code"] ?? "";
                var r = Resolve(code);
                // A caller who is already a member gets the project back even when the code itself
                // is dead, since this runs before the error check.
                if (r.st != null && r.st.DeletedAt == null && r.st.RoleOf(me.Id) != null) return Out(r.st);
                if (r.er != 0) return Fail(r.er, r.er == 410 ? "gone" : "code");
                // An email invite only admits the account whose address was invited.
                if (r.kind == "email" && r.email != me.Email) return Fail(403, "email");
                if (r.kind == "link" && r.st.LinkDomain.Length > 0 && !me.Email.EndsWith("@" + r.st.LinkDomain, StringComparison.Ordinal))
                    return Fail(403, "domain");
                // An email invite is used up on joining; a link code stays reusable.
                if (r.kind == "email") r.st.Invites.Remove(Sha(code));
                AddMember(r.st, me);
                return Out(r.st);
            }
            case "accept":
            {
                // Joins by project id instead of a code, using the first invite sent to the
                // caller's address.
                var st = Project();
                if (st == null) return Fail(404, "project");
                if (st.DeletedAt != null) return Fail(410, "gone");
                if (st.RoleOf(me.Id) != null) return Out(st);
                // FirstOrDefault over a dictionary yields a pair with a null Key when nothing
                // matches.
                var key = st.Invites.FirstOrDefault(i => i.Value.email == me.Email).Key;
                if (key == null) return Fail(410, "gone");
                st.Invites.Remove(key);
                AddMember(st, me);
                return Out(st);
            }
            case "leave":
            {
                // No Check here, so a member can still leave a deleted project; the owner must
                // transfer ownership first.
                var st = Project();
                var role = st?.RoleOf(me.Id);
                if (role == null) return Fail(403, "member");
                if (role == "owner") return Fail(400, "owner");
                Act(st, me, "left");
                st.Members.RemoveAll(m => m.acct == me.Id);
                st.Rev++;
                // The leaver's list version moves so their next ping shows the project gone.
                index[me.Id] = index.GetValueOrDefault(me.Id) + 1;
                return (200, new JsonObject());
            }
            case "remove":
            {
                // Owner only; the owner cannot remove itself.
                if (Check("owner") is { } no) return no;
                var st = Project();
                var who = (string)b["member"] ?? "";
                if (who == me.Id || st.RoleOf(who) == null) return Fail(400, "member");
                // The activity text is the removed member's name, read before the row is removed.
                Act(st, me, "removed", text: st.Members.First(m => m.acct == who).name);
                st.Members.RemoveAll(m => m.acct == who);
                index[who] = index.GetValueOrDefault(who) + 1;
                st.Rev++;
                return Out(st);
            }
            case "transfer":
            {
                // Owner only; the two role swaps below happen together, so there is still exactly
                // one owner afterwards.
                if (Check("owner") is { } no) return no;
                var st = Project();
                var who = (string)b["member"] ?? "";
                var to = st.Members.FindIndex(m => m.acct == who);
                if (to < 0 || who == me.Id) return Fail(400, "member");
                // Member rows are value tuples, so each change is read, edited and written back
                // into the list.
                var member = st.Members[to]; member.role = "owner"; st.Members[to] = member;
                var old = st.Members.FindIndex(m => m.acct == me.Id);
                member = st.Members[old]; member.role = "contributor"; st.Members[old] = member;
                st.Owner = who;
                st.Rev++;
                return Out(st);
            }
            case "rename":
            {
                // Anyone may give a project its first icon; everything else is the owner's.
                var firstIcon = b["name"] == null && (string)b["icon"] is { Length: > 0 } && Project() is { } cur && cur.Icon == "";
                // A first icon is allowed with no name in the request, a non-empty icon, and no
                // icon on the project yet; everything else needs the owner.
                if ((firstIcon ? Check("owner", "contributor", "viewer") : Check("owner")) is { } no) return no;
                var st = Project();
                // A missing or blank name leaves the name unchanged without failing.
                var name = ((string)b["name"])?.Trim();
                if (name is { Length: > 0 }) { st.Name = name; Act(st, me, "renamed", text: name); }
                if ((string)b["icon"] is { } icon)
                {
                    // An empty icon string decodes to no bytes and clears the icon.
                    var bytes = Convert.FromBase64String(icon);
                    // PNG files begin with the bytes 137, 'P', 'N', 'G'; JPEG files begin with
                    // 255, 216.
                    var png = bytes.Length >= 4 && bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71;
                    var jpg = bytes.Length >= 2 && bytes[0] == 255 && bytes[1] == 216;
                    // A non-empty icon must be PNG or JPEG and at most 60000 bytes.
                    if (bytes.Length != 0 && (!(png || jpg) || bytes.Length > 60000)) return Fail(400, "icon");
                    st.IconBytes = bytes.Length != 0 ? bytes : null;
                    // The icon hash lets clients tell whether to fetch new bytes with "icon".
                    st.Icon = bytes.Length != 0 ? Convert.ToHexStringLower(SHA256.HashData(bytes)) : "";
                }
                // Rev moves even when the request changed nothing.
                st.Rev++;
                return Out(st);
            }
            case "settings":
            {
                if (Check("owner") is { } no) return no;
                var st = Project();
                // Only a boolean includeContext is applied; anything else leaves the setting as it
                // was.
                if (SharedProjects.Bool(b["includeContext"]) is bool include) st.IncludeContext = include;
                st.Rev++;
                return Out(st);
            }
            case "delete":
            {
                if (Check("owner") is { } no) return no;
                var st = Project();
                // A soft delete: the state is kept, later project ops get 410 from Check, and the
                // owner still sees it in list.
                st.DeletedAt = Iso();
                st.Rev++;
                return (200, new JsonObject());
            }
            case "seen":
            {
                if (Check("owner", "contributor") is { } no) return no;
                var st = Project();
                var my = st.Me.GetValueOrDefault(me.Id) ?? new MeSettings();
                // The rev is clamped and never lowered: SeenRev 3 with Rev 7 and a request of 10
                // stores 7; a request of 2 keeps 3.
                if (SharedProjects.Int(b["rev"]) is int rev) my.SeenRev = Math.Max(my.SeenRev, Math.Min(rev, st.Rev));
                foreach (var id in (b["entries"] is JsonArray se ? se : new JsonArray()).Select(x => (string)x).OfType<string>())
                    if (st.Entries.ContainsKey(id) && !my.Opened.Contains(id)) my.Opened.Add(id);
                st.Me[me.Id] = my;
                return (200, new JsonObject());
            }
            case "follow":
            {
                if (Check("owner", "contributor") is { } no) return no;
                var st = Project();
                var level = (string)b["level"];
                // The level is optional, but when given it must be "all", "mine" or "none".
                if (level != null && level is not ("all" or "mine" or "none")) return Fail(400, "level");
                var my = st.Me.GetValueOrDefault(me.Id) ?? new MeSettings();
                if (level != null) my.Follow = level;
                // For an entry, a missing or null watch removes the override, a boolean sets it,
                // and anything else is refused.
                if ((string)b["entry"] is { } entry)
                {
                    if (b["watch"] == null) my.Watch.Remove(entry);
                    else if (SharedProjects.Bool(b["watch"]) is bool watch) my.Watch[entry] = watch;
                    else return Fail(400, "watch");
                }
                if (SharedProjects.Bool(b["digest"]) is bool digest) my.Digest = digest;
                st.Me[me.Id] = my;
                return Out(st);
            }
            case "icon":
            {
                if (Check("owner", "contributor") is { } no) return no;
                var st = Project();
                // A project without an icon answers with an empty image and an empty sha.
                return (200, new JsonObject { ["image"] = st.IconBytes != null ? Convert.ToBase64String(st.IconBytes) : "", ["sha"] = st.Icon });
            }
            case "setStatus":
            {
                if (Check("owner", "contributor") is { } no) return no;
                var st = Project();
                var id = (string)b["entry"] ?? "";
                var status = (string)b["status"];
                // A given status must be one of SharedWords.Statuses after mapping each through
                // SharedWork.Raw.
                if (status != null && !SharedWords.Statuses.Select(SharedWork.Raw).Contains(status)) return Fail(400, "status");
                var assignee = (string)b["assignee"];
                // At least one of status or assignee must be sent.
                if (status == null && assignee == null) return Fail(400, "status");
                if (!st.Entries.TryGetValue(id, out var e) || (e["deleted"]?.GetValue<bool>() ?? false)) return Fail(404, "entry");
                // A non-empty assignee must be a member; an empty string clears the assignment.
                if (assignee is { Length: > 0 } && st.RoleOf(assignee) == null) return Fail(400, "assignee");
                var moved = false;
                // An entry without a status counts as "new".
                if (status != null && ((string)e["status"] ?? "new") != status)
                {
                    e["status"] = status;
                    Act(st, me, "status", id, status);
                    moved = true;
                }
                if (assignee != null && ((string)e["assignee"] ?? "") != assignee)
                {
                    e["assignee"] = assignee;
                    // Clearing the assignee logs no activity.
                    if (assignee.Length > 0) Act(st, me, "assigned", id, st.Members.First(m => m.acct == assignee).name, to: assignee);
                    moved = true;
                }
                // When nothing changed, the entry is returned at the current rev and Rev does not
                // move.
                if (!moved) return (200, new JsonObject { ["rev"] = st.Rev, ["entry"] = EntryOut(id, e) });
                st.Rev++;
                // srev marks the status change at the new rev, so changes picks the entry up even
                // though its content rev did not move.
                e["srev"] = st.Rev; e["sby"] = me.Id; e["sat"] = Iso();
                return (200, new JsonObject { ["rev"] = st.Rev, ["entry"] = EntryOut(id, e) });
            }
            case "deleteComment":
            {
                if (Check("owner", "contributor") is { } no) return no;
                var st = Project();
                var entry = (string)b["entry"] ?? "";
                var id = (string)b["comment"] ?? "";
                // Only live comments are found, so a deleted one answers 404.
                var c = st.Comments.GetValueOrDefault(entry)?.FirstOrDefault(x => (string)x["id"] == id && x["deleted"]?.GetValue<bool>() != true);
                if (c == null) return Fail(404, "comment");
                // Its author or the project owner may delete it.
                if ((string)c["by"] != me.Id && st.RoleOf(me.Id) != "owner") return Fail(403, "role");
                // The tombstone gets a newer rev, so changes resends that entry's comment list and
                // the deleted comment drops out of it.
                c["deleted"] = true; c["text"] = ""; c["rev"] = st.Rev + 1;
                st.Rev++;
                return (200, new JsonObject { ["rev"] = st.Rev });
            }
            case "changes":
            {
                if (Check("owner", "contributor") is { } no) return no;
                var st = Project();
                // A missing since counts as 0 and returns everything.
                long since = b["since"] is JsonValue sv && sv.TryGetValue<long>(out var s) ? s : 0;
                // An entry is sent when its content rev or its status rev is newer than since.
                var entries = new JsonArray(st.Entries.Where(e => e.Value["rev"].GetValue<int>() > since
                    || SharedProjects.Int(e.Value["srev"]).GetValueOrDefault() > since).Select(e => (JsonNode)EntryOut(e.Key, e.Value)).ToArray());
                var comments = new JsonObject();
                // When any comment of an entry, deleted ones included, is newer than since, the
                // entry's whole live list is resent, so deletions show as absence.
                foreach (var (id, cs) in st.Comments)
                    if (cs.Any(c => c["rev"].GetValue<int>() > since))
                        comments[id] = new JsonArray(cs.Where(c => c["deleted"]?.GetValue<bool>() != true).Select(c => c.DeepClone()).ToArray());
                var urls = new JsonObject();
                // Urls are given only for hashes already committed to this project.
                foreach (var h in (b["want"] is JsonArray want ? want : new JsonArray()).Select(x => (string)x).OfType<string>())
                    if (st.Blobs.Contains(h)) urls[h] = "mem://p/" + st.Pid + "/" + h;
                return (200, new JsonObject { ["rev"] = st.Rev, ["project"] = ProjectOut(st, me.Id), ["entries"] = entries, ["comments"] = comments, ["urls"] = urls });
            }
            case "upload":
            {
                // Offers put targets for hashes the project has not committed; nothing is refused,
                // and blobs count for an entry only once commit finds them in Blobs.
                if (Check("owner", "contributor") is { } no) return no;
                var st = Project();
                var put = new JsonObject();
                foreach (var f in (b["files"] is JsonArray fa ? fa : new JsonArray()).OfType<JsonObject>())
                    if ((string)f["hash"] is { } h && !st.Blobs.Contains(h))
                        put[h] = new JsonObject { ["url"] = "mem://p/" + st.Pid + "/" + h,
                            ["headers"] = new JsonObject { ["Content-Type"] = "application/octet-stream" } };
                return (200, new JsonObject { ["put"] = put, ["refused"] = new JsonArray() });
            }
            case "commit":
            {
                if (Check("owner", "contributor") is { } no) return no;
                var st = Project();
                var role = st.RoleOf(me.Id);
                var results = new JsonObject();
                // Every entry applied in one commit shares rev Rev + 1, and Rev takes that value
                // only if something changed.
                var rev = st.Rev + 1;
                var changed = false;
                var added = new List<string>();
                foreach (var e in (b["entries"] is JsonArray ca ? ca : new JsonArray()).OfType<JsonObject>())
                {
                    var id = (string)e["id"] ?? "";
                    var cur = st.Entries.GetValueOrDefault(id);
                    var del = SharedProjects.Bool(e["deleted"]).GetValueOrDefault();
                    var curDeleted = cur?["deleted"]?.GetValue<bool>() ?? false;
                    // the same files and notes again: nothing to do
                    if (cur != null && !del && !curDeleted && JsonNode.DeepEquals(cur["files"], e["files"])
                        && JsonNode.DeepEquals(cur["meta"], e["meta"] ?? new JsonObject()))
                    { results[id] = "ok"; continue; }
                    var first = (string)e["meta"]?["firstShot"];
                    // A new or re-made entry whose firstShot matches another live entry is not
                    // stored; clients sending v 2 or more learn the other id as "same:<id>".
                    if (!del && (cur == null || curDeleted) && first != null
                        && st.Entries.FirstOrDefault(x => x.Key != id && x.Value["deleted"]?.GetValue<bool>() != true && (string)x.Value["meta"]?["firstShot"] == first).Key is { } same)
                    { results[id] = (SharedProjects.Int(b["v"]) ?? 0) >= 2 ? "same:" + same : "ok"; continue; }
                    // Stale when the stored rev is newer than the base the client last saw: stored
                    // 5 with base 4 is stale.
                    var stale = cur != null && cur["rev"].GetValue<int>() > SharedProjects.Int(e["base"]).GetValueOrDefault();
                    // a shot made again after its deletion wins over it
                    if (stale && curDeleted && !del && SyncText.Date((string)e["at"] ?? "") is { } pushed
                        && SyncText.Date((string)cur["at"] ?? "") is { } was && pushed > was)
                        stale = false;
                    if (stale) results[id] = "stale";
                    else if (del && cur != null && (string)cur["by"] != me.Id && role != "owner") results[id] = "forbidden";
                    else if (del && cur == null) results[id] = "ok";
                    else
                    {
                        // A delete stores the entry with no files.
                        var files = !del ? (JsonObject)(e["files"] ?? new JsonObject()).DeepClone() : new JsonObject();
                        if (del && cur != null && cur["deleted"]?.GetValue<bool>() != true) Act(st, me, "deleted", id);
                        if (!del && (cur == null || curDeleted)) added.Add(id);
                        // Every file hash must already be stored under the project's blob path, or
                        // the entry answers "missing" and is not stored.
                        if (files.Any(f => !Blobs.ContainsKey("p/" + st.Pid + "/" + (string)f.Value))) { results[id] = "missing"; continue; }
                        foreach (var f in files) st.Blobs.Add((string)f.Value);
                        // The rebuilt entry keeps the original author, status, assignee and status
                        // receipt from the stored one.
                        st.Entries[id] = new JsonObject { ["rev"] = rev, ["at"] = (string)e["at"] ?? Iso(), ["by"] = (string)cur?["by"] ?? me.Id, ["mac"] = "", ["deleted"] = del,
                            ["meta"] = e["meta"]?.DeepClone() ?? new JsonObject(), ["files"] = files,
                            ["status"] = (string)cur?["status"] ?? "new", ["assignee"] = (string)cur?["assignee"] ?? "",
                            ["srev"] = SharedProjects.Int(cur?["srev"]).GetValueOrDefault(),
                            ["sby"] = (string)cur?["sby"] ?? "", ["sat"] = (string)cur?["sat"] ?? "" };
                        results[id] = "ok";
                        changed = true;
                    }
                }
                // Only ids that ended "ok" count, and they share one "added" activity naming the
                // first id and the count.
                added.RemoveAll(a => (string)results[a] != "ok");
                if (added.Count > 0) Act(st, me, "added", added[0], n: added.Count);
                if (changed) st.Rev = rev;
                return (200, new JsonObject { ["rev"] = st.Rev, ["results"] = results });
            }
            case "comment":
            {
                if (Check("owner", "contributor") is { } no) return no;
                var st = Project();
                var entry = (string)b["entry"] ?? "";
                // Text that is empty after trimming is refused.
                var text = ((string)b["text"] ?? "").Trim();
                if (text.Length == 0) return Fail(400, "text");
                if (!st.Entries.TryGetValue(entry, out var e) || (e["deleted"]?.GetValue<bool>() ?? false)) return Fail(404, "entry");
                // Mentions keep current members other than the commenter, each once.
                var mentions = (b["mentions"] is JsonArray ma ? ma : new JsonArray()).Select(x => (string)x).OfType<string>()
                    .Where(a => st.RoleOf(a) != null && a != me.Id).Distinct();
                // A 12-hex-character random id; the comment's rev is the Rev it is about to
                // create.
                var c = new JsonObject { ["id"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)), ["by"] = me.Id,
                    ["name"] = me.Name, ["at"] = Iso(), ["text"] = text, ["rev"] = st.Rev + 1,
                    ["mentions"] = new JsonArray(mentions.Select(m => (JsonNode)m).ToArray()) };
                if (!st.Comments.TryGetValue(entry, out var cs)) st.Comments[entry] = cs = new List<JsonObject>();
                cs.Add(c);
                // The activity keeps at most the first 140 characters of the text.
                Act(st, me, "commented", entry, text.Length > 140 ? text[..140] : text);
                // The activity just appended, the list's last item, also gets the mention list.
                if (c["mentions"] is JsonArray named && named.Count > 0) st.Activity[^1]["mentions"] = named.DeepClone();
                st.Rev++;
                return (200, new JsonObject { ["rev"] = st.Rev, ["comment"] = c.DeepClone() });
            }
            case "activity":
            {
                if (Check("owner", "contributor") is { } no) return no;
                var st = Project();
                // The last 100 activities, newest first, cloned so the stored ones stay untouched.
                return (200, new JsonObject { ["activity"] = new JsonArray(st.Activity.TakeLast(100).Reverse().Select(a => a.DeepClone()).ToArray()) });
            }
            case "ping":
            {
                var revs = new JsonObject();
                var gone = new JsonArray();
                // The tuple is (project id, rev to compare, badge count), present only when the
                // client supports feedback and the caller is in the channel.
                var fbPing = fb ? FeedbackPing(me) : null;
                if (fbPing is { } fp) revs[fp.Item1] = fp.Item2;
                foreach (var id in (b["projects"] is JsonArray pa ? pa : new JsonArray()).Select(x => (string)x).OfType<string>())
                {
                    // The feedback id has no Proj, so it is skipped here rather than reported
                    // gone.
                    if (fbPing is { } own && id == own.Item1) continue;
                    // Unknown projects, deleted ones and ones the caller no longer belongs to are
                    // listed as gone.
                    if (projects.TryGetValue(id, out var known) && known.DeletedAt == null && known.RoleOf(me.Id) != null) revs[id] = known.Rev;
                    else gone.Add(id);
                }
                var pending = projects.Values.Where(p => p.DeletedAt == null && p.RoleOf(me.Id) == null && p.Invites.Values.Any(i => i.email == me.Email))
                    .Select(p => (JsonNode)p.Pid).ToArray();
                SeenAt[me.Id] = SyncText.Iso(DateTime.UtcNow);
                var res = new JsonObject { ["revs"] = revs, ["gone"] = gone, ["v"] = index.GetValueOrDefault(me.Id), ["pending"] = new JsonArray(pending) };
                if (fbPing is { } badge) res["feedback"] = new JsonObject { ["project"] = badge.Item1, ["badge"] = badge.Item3 };
                // With "seen" true, each reported project gets the last ping time of every member
                // who has pinged; the feedback id has no Proj and is skipped.
                if (b["seen"] is JsonValue sv && sv.TryGetValue<bool>(out var seen) && seen)
                {
                    var seenOut = new JsonObject();
                    foreach (var (key, _) in revs)
                        if (projects.TryGetValue(key, out var pr))
                        {
                            var who = new JsonObject();
                            foreach (var m in pr.Members) if (SeenAt.TryGetValue(m.acct, out var when)) who[m.acct] = when;
                            seenOut[key] = who;
                        }
                    res["seen"] = seenOut;
                }
                return (200, res);
            }
            default:
                // An unknown op is refused with 400 "op".
                return Fail(400, "op");
        }
    }

    /// The stored file of a project shot, for the staging tests.
    public byte[] File(string pid, string hash)
    {
        // Null when no such file has been put.
        lock (gate) return Blobs.GetValueOrDefault("p/" + pid + "/" + hash);
    }

    // ── FEEDBACK ─────────────────────────────────────────────────────────────────────────

    /// Who is in the feedback channel: admins see every sender's shots, testers only their own.
    public void Feedback(IEnumerable<string> admins, IEnumerable<string> testers)
    { lock (gate) { fbAdmins.UnionWith(admins); fbTesters.UnionWith(testers); } }

    /// <summary>
    /// True for admins and testers alike.
    /// </summary>
    bool InFeedback(string acct) => fbAdmins.Contains(acct) || fbTesters.Contains(acct);

    /// Every file the feedback channel holds.
    public List<string> FeedbackFileKeys()
    {
        // Feedback files all sit under the "f/" prefix that FileKey builds.
        lock (gate) return Blobs.Keys.Where(k => k.StartsWith("f/", StringComparison.Ordinal)).ToList();
    }

    /// <summary>
    /// An account seen for the first time gets an empty box that stays stored.
    /// </summary>
    Box BoxOf(string acct) => boxes.TryGetValue(acct, out var b) ? b : boxes[acct] = new Box(acct);

    /// <summary>
    /// "f/", then Fid, then the account, then the hash, joined with "/".
    /// </summary>
    static string FileKey(string acct, string h) => $"f/{Fid}/{acct}/{h}";

    /// The team's id embeds the stamp only when the entry id begins with one.
    static string TeamID(string entry, int seq) => $"{(StampRe.IsMatch(entry) ? entry[..15] + "-" : "")}fb{seq}";
    /// <summary>
    /// The team's member row, shown as the owner of a sender's feedback project.
    /// </summary>
    static JsonObject Team() => new JsonObject { ["acct"] = SharedProjects.FeedbackTeam, ["role"] = "owner", ["email"] = "",
        ["name"] = "TormeTec team", ["picture"] = "", ["joined"] = "" };
    /// <summary>
    /// The caller's own member row, marked "you".
    /// </summary>
    JsonObject SenderMember(Acct a) => new JsonObject { ["acct"] = a.Id, ["role"] = "contributor", ["email"] = a.Email,
        ["name"] = a.Name, ["picture"] = Pictures.GetValueOrDefault(a.Id, ""), ["joined"] = "", ["you"] = true };

    /// A sender's view: marked as feedback, with the team among the members so that its
    /// comments already have a name.
    JsonObject SenderProject(Box box, Acct a) => new()
    {
        ["id"] = Pid, ["kind"] = "feedback", ["name"] = "TormeTec Feedback", ["color"] = "#FFF1D6", ["icon"] = "",
        ["role"] = "contributor", ["owner"] = SharedProjects.FeedbackTeam,
        ["members"] = new JsonArray(Team(), SenderMember(a)),
        ["rev"] = box.Rev, ["shots"] = box.Entries.Values.Count(e => e["deleted"]?.GetValue<bool>() != true), ["comments"] = 0,
        ["settings"] = new JsonObject { ["includeContext"] = true },
        ["link"] = new JsonObject { ["on"] = false, ["role"] = "contributor", ["domain"] = "" },
        ["me"] = new JsonObject { ["follow"] = "mine", ["watch"] = new JsonObject(), ["digest"] = true,
            ["seen"] = box.Rev, ["opened"] = new JsonArray(box.Opened.Select(x => (JsonNode)x).ToArray()) },
        ["feedback"] = new JsonObject { ["admin"] = false, ["unread"] = box.Unread.Count }
    };
    /// <summary>
    /// The admin's view: the admin as owner, plus the senders whose rows a TeamChanges call is
    /// sending; shots is headSeq and fresh is the count past the admin's cursor.
    /// </summary>
    JsonObject AdminProject(Acct a, Dictionary<string, (string, string, string)> people = null)
    {
        var owner = SenderMember(a);
        owner["role"] = "owner";
        var members = new JsonArray(owner);
        // The admin's own account is skipped since it already heads the list.
        foreach (var (acct, m) in people ?? new Dictionary<string, (string, string, string)>())
            if (acct != a.Id) members.Add(new JsonObject { ["acct"] = acct, ["role"] = "contributor", ["email"] = m.Item2,
                ["name"] = m.Item1, ["picture"] = m.Item3, ["joined"] = "" });
        return new JsonObject { ["id"] = Pid, ["kind"] = "feedback", ["name"] = "TormeTec Feedback", ["color"] = "#FFF1D6", ["icon"] = "",
            ["role"] = "owner", ["owner"] = a.Id, ["members"] = members, ["rev"] = headRev, ["shots"] = headSeq,
            ["comments"] = 0, ["settings"] = new JsonObject { ["includeContext"] = true },
            ["link"] = new JsonObject { ["on"] = false, ["role"] = "contributor", ["domain"] = "" },
            ["me"] = new JsonObject { ["follow"] = "mine", ["watch"] = new JsonObject(), ["digest"] = true,
                ["seen"] = headRev, ["opened"] = new JsonArray() },
            ["feedback"] = new JsonObject { ["admin"] = true, ["fresh"] = Math.Max(0, headSeq - seenSeq.GetValueOrDefault(a.Id)) } };
    }

    /// <summary>
    /// A normalized entry with missing fields defaulted; assignee and mac are always empty here.
    /// </summary>
    static JsonObject FbEntryOut(string id, JsonObject e) => new()
    {
        ["id"] = id, ["rev"] = SharedProjects.Int(e["rev"]).GetValueOrDefault(), ["at"] = (string)e["at"] ?? "",
        ["by"] = (string)e["by"] ?? "", ["mac"] = "", ["deleted"] = e["deleted"]?.GetValue<bool>() ?? false,
        ["meta"] = e["meta"]?.DeepClone() ?? new JsonObject(), ["files"] = e["files"]?.DeepClone() ?? new JsonObject(),
        ["status"] = (string)e["status"] ?? "new", ["assignee"] = "",
        ["srev"] = SharedProjects.Int(e["srev"]).GetValueOrDefault(),
        ["sby"] = (string)e["sby"] ?? "", ["sat"] = (string)e["sat"] ?? ""
    };
    /// A sender's entry: a moderator who changed it is named as the team.
    static JsonObject ForSender(string id, JsonObject e)
    {
        var o = FbEntryOut(id, e);
        // A status set by someone other than the entry's author is shown as set by the team.
        if ((string)o["sby"] is { Length: > 0 } s && s != (string)e["by"]) o["sby"] = SharedProjects.FeedbackTeam;
        return o;
    }
    /// <summary>
    /// For a sender, comments by anyone other than that sender show as the team and mentions keep
    /// only the sender; the admin view keeps the real names.
    /// </summary>
    static JsonObject CommentOut(JsonObject c, bool asSender, string owner)
    {
        var by = c["by"]?.ToString() ?? "";
        var team = asSender && by != owner;
        return new JsonObject { ["id"] = (string)c["id"], ["rev"] = SharedProjects.Int(c["rev"]).GetValueOrDefault(), ["at"] = (string)c["at"], ["text"] = (string)c["text"],
            ["by"] = team ? SharedProjects.FeedbackTeam : by, ["name"] = team ? "TormeTec team" : (string)c["name"],
            ["mentions"] = new JsonArray(((c["mentions"]) is JsonArray ma ? ma : new JsonArray()).Select(m => (string)m).OfType<string>().Where(m => !asSender || m == owner).Select(m => (JsonNode)m).ToArray()) };
    }

    /// <summary>
    /// Null outside the channel; admins get the team view, everyone else their own box.
    /// </summary>
    JsonObject FeedbackList(Acct me) => !InFeedback(me.Id) ? null
        : fbAdmins.Contains(me.Id) ? AdminProject(me)
        : SenderProject(BoxOf(me.Id), me);

    /// Ping's badge for the feedback project; none for someone outside the channel.
    (string, int, int)? FeedbackPing(Acct me) => !InFeedback(me.Id) ? null
        : fbAdmins.Contains(me.Id) ? (Pid, headRev, Math.Max(0, headSeq - seenSeq.GetValueOrDefault(me.Id)))
        : BoxOf(me.Id) is var b ? (Pid, b.Rev, b.Unread.Count) : null;

    /// Copies the changed entries of a box into the team's channel, after the box has changed.
    void Mirror(Box box, IReadOnlyList<string> ids)
    {
        // Every new entry is numbered before any row is written, all under one rev.
        var fresh = ids.Where(id => box.Entries.TryGetValue(id, out var e) && SharedProjects.Int(e["seq"]) == null).ToList();
        // One team rev per Mirror call: with headSeq 4 and two fresh ids, they get seqs 5 and 6,
        // and both rows are written under the same new headRev.
        headRev++;
        var rev = headRev;
        foreach (var id in fresh) box.Entries[id]["seq"] = ++headSeq;
        // Ids no longer in the box, or without a seq, are skipped.
        foreach (var id in ids) if (box.Entries.TryGetValue(id, out var e) && SharedProjects.Int(e["seq"]) is int seq)
        {
            var prev = rows.GetValueOrDefault(seq);
            // Erev keeps the older team rev while the box rev is unchanged, and Srev keeps its rev
            // while the status rev is unchanged, so a new comment alone does not move the entry's
            // line.
            var brev = SharedProjects.Int(e["rev"]).GetValueOrDefault();
            var bsrev = SharedProjects.Int(e["srev"]).GetValueOrDefault();
            // Earlier comments by id: a comment with unchanged text keeps its grev, while new or
            // edited ones get the current team rev. Empty name, email or picture on the box fall
            // back to the row's previous values.
            var was = (prev?.Comments ?? new()).ToDictionary(c => (string)c["id"]);
            // The line and the status receipt are kept while the entry and its status have not moved.
            rows[seq] = new Row { Acct = box.Acct, Entry = id, Seq = seq, Brev = brev,
                Erev = prev != null && prev.Brev == brev ? prev.Erev : rev,
                Bsrev = bsrev, Srev = prev != null && prev.Bsrev == bsrev ? prev.Srev : (bsrev > 0 ? rev : 0),
                E = (JsonObject)e.DeepClone(),
                Comments = (box.Comments.GetValueOrDefault(id) ?? new()).Where(c => c["deleted"]?.GetValue<bool>() != true).Select(c =>
                { var o = (JsonObject)c.DeepClone(); o["grev"] = was.TryGetValue((string)c["id"], out var p) && (string)p["text"] == (string)c["text"] ? SharedProjects.Int(p["grev"]).GetValueOrDefault(rev) : rev; return o; }).ToList(),
                Who = (box.Name.Length > 0 ? box.Name : prev?.Who.Item1 ?? "",
                       box.Email.Length > 0 ? box.Email : prev?.Who.Item2 ?? "",
                       box.Picture.Length > 0 ? box.Picture : prev?.Who.Item3 ?? ""),
                Hidden = prev?.Hidden ?? false };
            // One record per row write; TeamChanges deduplicates seqs it reads from here.
            recent.Add((rev, seq));
        }
    }

    (string acct, string entry, Row row)? Locate(string id, string me)
    {
        // An id not in team form names the caller's own entry, and no row comes with it.
        var m = TeamIdRe.Match(id);
        // "shot1" gives (caller, "shot1", null) without any lookup.
        if (!m.Success || !TeamIdWhole.IsMatch(id)) return (me, id, null);
        var seq = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        // A team id whose seq has no row gives null.
        if (!rows.TryGetValue(seq, out var row)) return null;
        // An id handed to a sender is theirs: the row decides ownership, not the id's shape.
        if (TeamID(row.Entry, seq) != id && row.Acct != me) return null;
        return (row.Acct, row.Entry, row);
    }
    /// <summary>
    /// Found through the seq stored on the box entry; null until the entry has been mirrored.
    /// </summary>
    Row RowOf(string acct, string entry) =>
        BoxOf(acct).Entries.TryGetValue(entry, out var e) && SharedProjects.Int(e["seq"]) is int seq ? rows.GetValueOrDefault(seq) : null;

    /// Once you are caught up, catching up is pointless: read -> unread must not leave "1 new shots".
    void BumpSeen(string acct, bool onlyIfCaughtUp)
    {
        var at = seenSeq.GetValueOrDefault(acct);
        // With onlyIfCaughtUp, the cursor moves only when at most one shot behind: at 9 with
        // headSeq 10 it becomes 10, at 8 it stays.
        if (onlyIfCaughtUp && headSeq - at > 1) return;
        // The cursor never moves backwards.
        if (at >= headSeq) return;
        seenSeq[acct] = headSeq;
    }

    (int, JsonObject) FeedbackOp(JsonObject b, Acct me)
    {
        // A client that does not declare feedback support is refused with 403 "update".
        if ((SharedProjects.Int(b["feedback"]) ?? 0) < 1) return Fail(403, "update");
        // Only the fixed feedback id is accepted, and only from admins or testers.
        if (b["project"]?.ToString() != Pid || !InFeedback(me.Id)) return Fail(403, "member");
        var admin = fbAdmins.Contains(me.Id);
        // A box is made even for an admin, since an admin's own shots live in one.
        var box = BoxOf(me.Id);
        // The account's current name, email and picture, for the rows the team sees.
        box.Name = me.Name; box.Email = me.Email; box.Picture = Pictures.GetValueOrDefault(me.Id, "");
        // The feedback project is a single shared view with no settings, membership or activity of
        // its own.
        switch (b["op"]?.ToString() ?? "")
        {
            case "get":
                return (200, new JsonObject { ["project"] = admin ? AdminProject(me) : SenderProject(box, me) });
            case "changes":
                // Admins read the team rows; senders read their own box.
                return admin ? TeamChanges(b, me) : SenderChanges(b, me, box);
            case "upload": return FbUpload(b, me, box);
            case "commit": return FbCommit(b, me, admin);
            case "comment": return FbComment(b, me, admin);
            // Only an admin sets a status.
            case "setStatus": return admin ? FbSetStatus(b, me) : Fail(403, "role");
            case "seen": return FbSeen(b, me, admin, box);
            // Follow is accepted and changes nothing.
            case "follow":
                return (200, new JsonObject { });
            case "activity": return (200, new JsonObject { ["activity"] = new JsonArray() });
            // Nobody can leave the feedback project.
            case "leave": return Fail(400, "feedback");
            default: return Fail(403, "role");
        }
    }
    (int, JsonObject) SenderChanges(JsonObject b, Acct me, Box box)
    {
        // A missing since counts as 0 and returns everything.
        long since = b["since"] is JsonValue sv && sv.TryGetValue<long>(out var s) ? s : 0;
        // The same rule as project changes: the content rev or the status rev newer than since.
        var entries = new JsonArray(box.Entries.Where(e => SharedProjects.Int(e.Value["rev"]).GetValueOrDefault() > since
            || SharedProjects.Int(e.Value["srev"]).GetValueOrDefault() > since).Select(e => (JsonNode)ForSender(e.Key, e.Value)).ToArray());
        var comments = new JsonObject();
        foreach (var (id, cs) in box.Comments)
            if (cs.Any(c => SharedProjects.Int(c["rev"]).GetValueOrDefault() > since))
                comments[id] = new JsonArray(cs.Where(c => c["deleted"]?.GetValue<bool>() != true).Select(c => (JsonNode)CommentOut(c, true, me.Id)).ToArray());
        var urls = new JsonObject();
        // Only well-formed hashes that the sender's box holds get a url.
        foreach (var h in (b["want"] is JsonArray want ? want : new JsonArray()).Select(x => (string)x).OfType<string>().Where(x => HashRe.IsMatch(x)))
            if (box.Blobs.Contains(h)) urls[h] = "mem://" + FileKey(me.Id, h);
        return (200, new JsonObject { ["rev"] = box.Rev, ["project"] = SenderProject(box, me), ["entries"] = entries, ["comments"] = comments, ["urls"] = urls });
    }
    (int, JsonObject) TeamChanges(JsonObject b, Acct me)
    {
        // Revs compared here are team revs from headRev, not box revs.
        long since = b["since"] is JsonValue sv && sv.TryGetValue<long>(out var s) ? s : 0;
        // Files the admin asks for, each named by the entry that holds it ("of").
        var urls = new JsonObject();
        // File urls are worked out first, so an admin who is up to date can still fetch files.
        if (b["want"] is JsonArray tw && tw.Count > 0)
        {
            var named = b["of"] is JsonObject of ? of : new JsonObject();
            foreach (var h in tw.Select(x => (string)x).OfType<string>().Where(x => HashRe.IsMatch(x)))
            {
                // "of" maps each wanted hash to the id of the entry holding it, which is a team id
                // or the admin's own entry id.
                var entry = (string)named[h] ?? "";
                if (!EntryRe.IsMatch(entry)) continue;
                // The hash must be one of that row's files; the url points at the sending
                // account's file key.
                if (Locate(entry, me.Id) is { } loc && (loc.Item3 ?? RowOf(loc.Item1, loc.Item2)) is { } row
                    && (row.E["files"] is JsonObject fl ? fl : new JsonObject()).Any(f => (string)f.Value == h))
                    urls[h] = "mem://" + FileKey(row.Acct, h);
            }
            // Up to date with files asked for: only the urls are sent, with no rows.
            if (since >= headRev) return (200, new JsonObject { ["rev"] = headRev, ["entries"] = new JsonArray(), ["comments"] = new JsonObject(), ["urls"] = urls, ["project"] = AdminProject(me) });
        }
        // The log is used when its first record reaches back to since + 1; otherwise the newest
        // Window seqs are sent, so headSeq 350 sends 350 down to 51, and since 0 always takes this
        // path.
        var news = since > 0 && recent.Count > 0 && recent[0].rev <= since + 1
            ? recent.Where(x => x.rev > since).Select(x => x.seq).Distinct().ToList()
            : Enumerable.Range(0, Math.Min(Window, headSeq)).Select(i => headSeq - i).ToList();
        var entries = new JsonArray(); var comments = new JsonObject();
        var people = new Dictionary<string, (string, string, string)>();
        foreach (var seq in news)
        {
            if (!rows.TryGetValue(seq, out var row)) continue;
            var id = row.Acct == me.Id ? row.Entry : TeamID(row.Entry, seq);   // his own shots show as he made them
            // A hidden or sender-deleted shot is sent with no files and no comments.
            var hidden = row.Hidden || (row.E["deleted"]?.GetValue<bool>() ?? false);
            // rev is Erev and srev is Srev, both team revs, so the admin's next since compares
            // with headRev.
            entries.Add(new JsonObject { ["id"] = id, ["seq"] = seq, ["rev"] = row.Erev, ["at"] = (string)row.E["at"] ?? "", ["by"] = row.Acct,
                ["mac"] = "", ["deleted"] = hidden, ["meta"] = row.E["meta"]?.DeepClone() ?? new JsonObject(),
                ["files"] = hidden ? new JsonObject() : row.E["files"]?.DeepClone() ?? new JsonObject(),
                ["status"] = (string)row.E["status"] ?? "new", ["assignee"] = "",
                ["srev"] = row.Srev, ["sby"] = (string)row.E["sby"] ?? "", ["sat"] = (string)row.E["sat"] ?? "" });
            // Each comment's rev is replaced by its grev; the row's sender details go into the
            // member list.
            if (!hidden) { comments[id] = new JsonArray(row.Comments.Select(c => { var o = CommentOut(c, false, row.Acct); o["rev"] = SharedProjects.Int(c["grev"]).GetValueOrDefault(); return (JsonNode)o; }).ToArray()); people[row.Acct] = row.Who; }
        }
        // oldest is the smallest seq sent, or 0 when none.
        return (200, new JsonObject { ["rev"] = headRev, ["project"] = AdminProject(me, people), ["entries"] = entries, ["comments"] = comments,
            ["urls"] = urls, ["oldest"] = news.Count > 0 ? news.Min() : 0 });
    }
    (int, JsonObject) FbUpload(JsonObject b, Acct me, Box box)
    {
        // A request without a files array is refused with 400.
        if (b["files"] is not JsonArray files) return Fail(400, "files");
        var urls = new JsonObject();
        foreach (var f in files.OfType<JsonObject>())
        {
            var h = (string)f["hash"];
            // Malformed hashes and hashes the box already holds are skipped without being refused.
            if (h != null && HashRe.IsMatch(h) && !box.Blobs.Contains(h))
                urls[h] = new JsonObject { ["url"] = "mem://" + FileKey(me.Id, h),
                    ["headers"] = new JsonObject { ["Content-Type"] = "application/octet-stream" } };
        }
        return (200, new JsonObject { ["put"] = urls, ["refused"] = new JsonArray() });
    }

    /// How one pushed entry meets the stored one: "apply", "stale", "noop" or "same:<id>".
    static string Decide(JsonObject cur, JsonObject e, int @base, Dictionary<string, JsonObject> entries)
    {
        var id = (string)e["id"];
        var curRev = SharedProjects.Int(cur?["rev"]).GetValueOrDefault();
        var curDeleted = cur?["deleted"]?.GetValue<bool>() ?? false;
        // A delete applies when the stored entry is live and no newer than base, is stale when
        // live but newer, and does nothing when absent or already deleted.
        if (SharedProjects.Bool(e["deleted"]) == true) return cur != null && !curDeleted && curRev <= @base ? "apply" : cur != null && !curDeleted ? "stale" : "noop";
        // New and re-made entries are checked for a live entry with the same firstShot.
        if (cur == null || curDeleted)
        {
            var first = (string)e["meta"]?["firstShot"];
            if (first != null && entries.FirstOrDefault(x => x.Key != id && x.Value["deleted"]?.GetValue<bool>() != true && (string)x.Value["meta"]?["firstShot"] == first).Key is { } same)
                return "same:" + same;
        }
        if (cur == null) return "apply";
        // Stored deleted at rev 6, base 4, pushed "at" later than the stored "at": applied; with
        // an earlier "at", stale.
        if (curDeleted) return @base >= curRev || (SyncText.Date((string)e["at"] ?? "") is { } ph && SyncText.Date((string)cur["at"] ?? "") is { } ch && ph > ch) ? "apply" : "stale";  // a shot made after the deletion wins
        // Stored rev 6, base 5: the same files give "noop", different files give "stale".
        if (curRev > @base) return JsonNode.DeepEquals(cur["files"], e["files"]) ? "noop" : "stale";
        return "apply";
    }

    (int, JsonObject) FbCommit(JsonObject b, Acct me, bool admin)
    {
        // Every entry is checked before any change, so one bad id or a non-delete without files
        // refuses the whole commit.
        var entries = (b["entries"] is JsonArray ca ? ca : new JsonArray()).OfType<JsonObject>().ToList();
        foreach (var e in entries)
        {
            if (!EntryRe.IsMatch((string)e["id"] ?? "")) return Fail(400, "entry");
            if (SharedProjects.Bool(e["deleted"]) != true && (e["files"] is JsonObject ff ? ff : new JsonObject()).Count == 0) return Fail(400, "files");
        }
        var results = new JsonObject();
        var work = new List<(JsonObject e, bool owned, int? erev)>();   // whether the actor owns the shot decides the base
        foreach (var e in entries)
        {
            var id = (string)e["id"];
            // A sender's entries all go to their own box. An admin's ids are resolved: the admin's
            // own go to the box with their row's Erev; another sender's shot may only be hidden,
            // which bumps headRev, logs it, marks the row and leaves that sender's box untouched.
            if (!admin) work.Add((e, false, null));
            else if (Locate(id, me.Id) is not { } loc) results[id] = "forbidden";
            else if (loc.Item1 == me.Id) work.Add((e, true, RowOf(me.Id, id)?.Erev));
            // A moderator may hide another sender's shot, and nothing else of theirs.
            else if (SharedProjects.Bool(e["deleted"]) == true) { headRev++; recent.Add((headRev, loc.Item3.Seq)); loc.Item3.Hidden = true; loc.Item3.Erev = headRev; results[id] = "ok"; }
            else results[id] = "forbidden";
        }
        // When nothing touches the caller's box, only the team rev and the results are returned.
        if (work.Count == 0) return (200, new JsonObject { ["rev"] = headRev, ["results"] = results });
        // Every entry applied in one commit shares box rev Rev + 1.
        var box = BoxOf(me.Id); var rev = box.Rev + 1; var touched = new List<string>();
        foreach (var (e, owned, erev) in work)
        {
            var id = (string)e["id"]; var cur = box.Entries.GetValueOrDefault(id);
            // An admin's own shot is judged against the line it was last sent.
            var sent = SharedProjects.Int(e["base"]).GetValueOrDefault();
            // An admin's base is a team rev, so for their own shot it is turned into a box rev:
            // stored rev 4 with Erev 20 and sent base 18 gives 3, making the stored entry count as
            // newer; sent base 20 gives 4.
            var bb = !owned ? sent
                   : cur == null ? 0
                   : erev is int er && sent < er ? SharedProjects.Int(cur["rev"]).GetValueOrDefault() - 1
                   : SharedProjects.Int(cur["rev"]).GetValueOrDefault();
            var d = Decide(cur, e, bb, box.Entries);
            // "noop" reports ok; "same:" reaches only clients sending v 2 or more; any other
            // outcome but "apply" is passed through.
            if (d == "noop") results[id] = "ok";
            else if (d.StartsWith("same:", StringComparison.Ordinal)) results[id] = (SharedProjects.Int(b["v"]) ?? 0) >= 2 ? d : "ok";
            else if (d != "apply") results[id] = d;
            else
            {
                var del = SharedProjects.Bool(e["deleted"]) == true;
                var files = del ? new JsonObject() : (JsonObject)e["files"]!.DeepClone();
                // Each file must already be in the box or have been put under the caller's file
                // key, or the entry answers "missing".
                if (files.Any(f => !box.Blobs.Contains((string)f.Value) && !Blobs.ContainsKey(FileKey(me.Id, (string)f.Value))))
                { results[id] = "missing"; continue; }
                foreach (var f in files) box.Blobs.Add((string)f.Value);
                var at = (string)e["at"] ?? Iso();
                // The existing seq is kept so Mirror rewrites the same row.
                var seq = SharedProjects.Int(cur?["seq"]);
                // A hide keeps the whole entry; an edit keeps the status the team gave it.
                var next = !del
                    ? new JsonObject { ["by"] = me.Id, ["meta"] = e["meta"]?.DeepClone() ?? new JsonObject(),
                        ["status"] = (string)cur?["status"], ["srev"] = SharedProjects.Int(cur?["srev"]),
                        ["sby"] = (string)cur?["sby"], ["sat"] = (string)cur?["sat"] }
                    : (JsonObject)(cur ?? new JsonObject()).DeepClone();
                // An edit builds a fresh entry keeping the status fields; a delete clones the
                // stored entry. Both then take the new rev, time, flag, files and seq.
                next["rev"] = rev; next["at"] = at; next["deleted"] = del; next["files"] = files; next["seq"] = seq;
                box.Entries[id] = next;
                results[id] = "ok"; touched.Add(id);
            }
        }
        // Mirror runs only when something applied, and the box rev moves once for the whole
        // commit.
        if (touched.Count > 0) { box.Rev = rev; Mirror(box, touched); }
        // An admin's commit clears the "1 new" their own shot would otherwise leave.
        if (admin) BumpSeen(me.Id, true);
        // Admins are answered in team revs, senders in box revs.
        return (200, new JsonObject { ["rev"] = admin ? headRev : box.Rev, ["results"] = results });
    }

    /// A sender acts only on their own entries; a moderator may act on the team's shots too,
    /// under the team's id.
    (string acct, string entry, int er, string em) Target(string id, Acct me, bool admin)
    {
        // A malformed id is refused before any lookup.
        if (!EntryRe.IsMatch(id)) return ("", "", 400, "entry");
        if (!admin) return (me.Id, id, 0, "");
        // Ids not in team form always resolve to the admin's own entry, so 404 comes only from
        // team ids that Locate rejects.
        if (Locate(id, me.Id) is { } loc) return (loc.Item1, loc.Item2, 0, "");
        return ("", "", 404, "entry");
    }
    (int, JsonObject) FbComment(JsonObject b, Acct me, bool admin)
    {
        // Carriage returns are dropped before trimming; empty text is refused.
        var text = (b["text"]?.ToString() ?? "").Replace("\r", "").Trim();
        if (text.Length == 0) return Fail(400, "text");
        var (acct, entry, er, em) = Target(b["entry"]?.ToString() ?? "", me, admin);
        if (er != 0) return Fail(er, em);
        var box = BoxOf(acct);
        // A sender naming an entry not in their box is told "not yours"; an admin is told 404.
        if (!box.Entries.TryGetValue(entry, out var ce) || (ce["deleted"]?.GetValue<bool>() ?? false))
            return admin ? Fail(404, "entry") : Fail(403, "not yours");
        // The box rev is bumped first so the new comment carries it.
        box.Rev++;
        // Only a moderator mentions, and only the sender.
        var named = (b["mentions"] is JsonArray ma ? ma : new JsonArray()).Select(x => (string)x).OfType<string>().Distinct();
        // An admin may mention only the entry's sender, and never themselves; senders cannot
        // mention anyone.
        var mentions = admin ? named.Where(a => a == acct && a != me.Id).Take(5).ToList() : new List<string>();
        var c = new JsonObject { ["id"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)), ["by"] = me.Id,
            ["name"] = me.Name, ["at"] = Iso(), ["text"] = text, ["rev"] = box.Rev,
            ["mentions"] = new JsonArray(mentions.Select(m => (JsonNode)m).ToArray()) };
        if (!box.Comments.TryGetValue(entry, out var cs)) box.Comments[entry] = cs = new List<JsonObject>();
        cs.Add(c);
        // An admin's comment on another sender's entry marks that entry unread for the sender.
        if (admin && acct != me.Id) box.Unread[entry] = (string)c["at"];
        // Every comment, including a sender's own, is mirrored so the team row shows it.
        Mirror(box, new[] { entry });
        // A sender's own comment keeps their name in the answer, since the owner passed is the
        // author.
        return (200, new JsonObject { ["rev"] = admin ? headRev : box.Rev, ["comment"] = CommentOut(c, !admin, me.Id) });
    }

    (int, JsonObject) FbSetStatus(JsonObject b, Acct me)
    {
        var status = b["status"]?.ToString() ?? "";
        // The status must be one of SharedWords.Statuses after mapping each through
        // SharedWork.Raw.
        if (!SharedWords.Statuses.Select(SharedWork.Raw).Contains(status)) return Fail(400, "status");
        var id = b["entry"]?.ToString() ?? "";
        // Resolved as an admin, so team ids and the admin's own entry ids both work.
        var (acct, entry, er, em) = Target(id, me, true);
        if (er != 0) return Fail(er, em);
        var box = BoxOf(acct);
        if (!box.Entries.TryGetValue(entry, out var e) || (e["deleted"]?.GetValue<bool>() ?? false)) return Fail(404, "entry");
        if (((string)e["status"] ?? "new") != status)
        {
            // "new" is stored as null, which FbEntryOut turns back into "new".
            box.Rev++; e["status"] = status == "new" ? (JsonNode)null : status;
            e["srev"] = box.Rev; e["sby"] = me.Id; e["sat"] = Iso();
            // A status change on someone else's entry marks it unread for that sender.
            if (acct != me.Id) box.Unread[entry] = (string)e["sat"];
            Mirror(box, new[] { entry });
        }
        var r = FbEntryOut(id, e);
        // The answer keeps the requested id, names the sender as "by", and reports the team rev as
        // srev in place of box revs.
        r["by"] = acct; r["srev"] = headRev; r.Remove("rev");
        return (200, new JsonObject { ["rev"] = headRev, ["entry"] = r });
    }

    (int, JsonObject) FbSeen(JsonObject b, Acct me, bool admin, Box box)
    {
        // An admin's "seen" moves the cursor to headSeq when it carries "rev" or "all" true, and
        // does nothing otherwise.
        if (admin)
        {
            if (b["rev"] != null || (SharedProjects.Bool(b["all"]) ?? false)) BumpSeen(me.Id, false);
            return (200, new JsonObject { });
        }
        // For a sender, each well-formed id is cleared from Unread and recorded as opened if the
        // box holds it.
        foreach (var id in ((b["entries"]) is JsonArray se ? se : new JsonArray()).Select(x => (string)x).OfType<string>().Where(x => EntryRe.IsMatch(x)))
        { box.Unread.Remove(id); if (box.Entries.ContainsKey(id)) box.Opened.Add(id); }
        return (200, new JsonObject { });
    }
}
