using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace TormeTec.Core;

public sealed partial class SharedProjects
{
    /// <summary>
    /// A plain capture sits in pending this many seconds before it can go up. Undo works only
    /// inside that window.
    /// </summary>
    public const double UndoSeconds = 6;

    public const string Endpoint = "https://sync.example/v1/projects";

    private readonly string stateFile;
    private readonly ISyncTransport transport;
    private readonly IProjectsHost host;
    private readonly System.Func<string?> token;
    private int v;
    private bool running;
    private bool again;
    /// <summary>
    /// Seconds between pings that ask the server for "seen".
    /// </summary>
    public const double SeenEvery = 120;
    public const string FeedbackPublic = "fbpublic00000000";
    public const string FeedbackStaging = "fbstaging0000000";
    public const string FeedbackTeamName = "TormeTec team";
    public const string FeedbackTitle = "TormeTec Feedback";
    private int? feedbackBadge;
    public const double ComingFor = 180;

    public bool Offers { get; set; }
    public event Action<Invitation>? Invited;
    public string? LastError { get; private set; }
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
    public Action<string> Log { get; set; } = _ => { };

    private List<JsonObject> projectsJson = new();
    private List<Project> projects = new();
    private readonly Dictionary<string, int> since = new();
    private readonly Dictionary<string, int> seen = new();
    private readonly Dictionary<string, int> read = new();
    public Dictionary<string, Entry> Entries { get; } = new();
    private readonly Dictionary<string, string> names = new();
    private readonly Dictionary<string, List<Comment>> comments = new();
    private readonly Dictionary<string, DateTime> pending = new();
    private readonly Dictionary<string, double> snoozed = new();
    private readonly Dictionary<string, Member> people = new();
    private readonly List<string> told = new();
    private List<Invitation> invitations = new();
    private readonly HashSet<string> offered = new();
    private readonly HashSet<string> inFlight = new();
    private DateTime seenAsked = DateTime.MinValue;
    private Dictionary<string, IReadOnlyDictionary<string, DateTimeOffset>> lastSeen = new();

    public ServerPause Pause { get; set; } = new();
    public System.Func<System.Collections.Generic.IReadOnlyDictionary<string, string>> WaitingIcons { get; set; } = () => new System.Collections.Generic.Dictionary<string, string>();
    public System.Action<string> IconSettled { get; set; } = _ => { };

    public System.Action<string, byte[], string> IconUp { get; set; } = (_, _, _) => { };

    private readonly System.Collections.Generic.Dictionary<string, int> start = new();

    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> openedOut = new();
    private readonly Dictionary<string, Hold> holds = new();
    private readonly HashSet<string> refusedFull = new();

    public UploadAllowance Allowance { get; set; } = new();
    private readonly Dictionary<string, string> wasIn = new();
    private readonly Dictionary<string, DateTime> backAt = new();
    private readonly Dictionary<string, string> moving = new();
    private readonly List<string> refusedForTest = new();
    public System.Action<string> SayChanged { get; set; } = _ => { };

    public System.Action<string, string, Sz?, bool> SayShot { get; set; } = (_, _, _, _) => { };
    public System.Func<string, Sz?> ShotSize { get; set; } = _ => null;

    // A mock has no clock; it says when to fire instead, so the wait is timed, not waited on.
    public System.Action<TimeSpan, System.Action> Later { get; set; } = (wait, work) =>
    {
        // The work runs on the thread pool, not on the caller's context.
        System.Threading.Tasks.Task.Delay(wait).ContinueWith(
            _ => work(), System.Threading.Tasks.TaskScheduler.Default);
    };
    public System.Action<double> WantsRound { get; set; } = _ => { };

    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, Coming>> coming = new();
    private readonly System.Collections.Generic.HashSet<string> everListed = new();

    private readonly System.Collections.Generic.Dictionary<string, string> filters = new();

    private readonly System.Collections.Generic.Dictionary<string, string> who = new();

    private readonly System.Collections.Generic.Dictionary<string, int> toldUpTo = new();

    private readonly System.Collections.Generic.List<string> draftsIn = new();
    private readonly System.Collections.Generic.List<string> drafts = new();

    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ActivityItem>> activity = new();
    private readonly List<Notice> toldForTest = new();
    private SharedContacts? contacts;

    public SharedProjects(string stateFile, ISyncTransport transport, IProjectsHost host, Func<string?> token)
    {
        this.stateFile = stateFile;
        this.transport = new FeedbackAware(transport);
        this.host = host;
        this.token = token;
        // Saved state is read before the object is used.
        Load();
    }

    // Removed for everyone, but kept until every device has let go of it; see Del.
    public IReadOnlyList<Project> Projects => projects.Where(p => p.DeletedAt == null).ToList();

    // Everyone known from the account, less the feedback team's own accounts.
    public IReadOnlyList<Member> KnownPeople
    {
        get
        {
            var feedback = FeedbackPeople();
            return people.Values.Where(m => !feedback.Contains(m.Acct)).ToList();
        }
    }
    public Project? ProjectById(string id) => projects.FirstOrDefault(p => p.Id == id);
    public bool IsMember(string id) => ProjectById(id) is { You: not null };

    // For the reaching-out pane's own background loop: the first invitation this
    // device has not yet been shown AND is not yet a member of (a stale invitation the device is
    // already a member of would otherwise be re-offered every poll); marks it shown only, not
    // accepted. Returns null when there is nothing new.
    public Invitation? TakeOffer()
    {
        // Unix seconds, the unit snoozed holds. A project never snoozed reads 0, so it always
        // counts as past.
        double now = (Now() - System.DateTime.UnixEpoch).TotalSeconds;
        var o = invitations.FirstOrDefault(i => !offered.Contains(i.Project)
            && !IsMember(i.Project) && snoozed.GetValueOrDefault(i.Project) < now);
        if (o is null) return null;
        // Marked shown as soon as it is handed out, so the next call moves on to the next
        // invitation.
        offered.Add(o.Project);
        return o;
    }
    public bool IsSignedIn => token() != null;
    public bool IsShared(string project) => projects.Any(p => p.Id == project && p.DeletedAt == null);

    public IReadOnlyList<Invitation> Invitations => invitations;
    public Invitation? InvitationFor(string project) => invitations.FirstOrDefault(i => i.Project == project);

    // Whether the last round returned before the project had caught up, so the next one should not wait.
    public bool AgainSoon => again;

    // What each of this device's captures went up from, so a tap can say where it went.
    public string? ProjectOfShot(string name) => names.GetValueOrDefault(name);

    // This device's captures by name, for one more project list: the server's rows cover only those
    // SHARED with the caller, so `mine` is this machine's names per project.
    public IReadOnlyDictionary<string, string> Names => names;
    /// <summary>
    /// Null when the name isn't held. It is also null when no live entry has that name yet, because
    /// the default pair's key is null.
    /// </summary>
    public string? EntryOfShot(string name) =>
        !names.ContainsKey(name) ? null
        : Entries.FirstOrDefault(p => !p.Value.Deleted && p.Value.Name == name).Key;
    public IReadOnlyList<Comment> CommentsOf(string entry) => comments.GetValueOrDefault(entry) ?? new();

    /// <summary>
    /// The project's own member record wins over the account-wide one.
    /// </summary>
    public Member? Person(string acct, string? project) =>
        (project is null ? null : ProjectById(project)?.Members.FirstOrDefault(m => m.Acct == acct))
        ?? people.GetValueOrDefault(acct);

    public string? Reporter(string name)
    {
        var p = ProjectOfShot(name);
        var you = p == null ? null : ProjectById(p)?.You;
        if (you == null) return null;
        string? by = EntryOfShot(name) is { } e ? Entries[e].By : null;
        // No By means the shot has not gone up, so you are its reporter.
        return by ?? you.Acct;
    }
    /// <summary>
    /// An elapsed undo window no longer counts as pending, even while it is still in the map.
    /// </summary>
    public bool IsPending(string name) => pending.TryGetValue(name, out var until) && until > Now();

    // The first capture into a given project, no matter which way it came: once, ever, because
    // the project is where it lives — not the device that captured. Not the account's once any
    // more; see told. The mark is the project's id.
    public bool FirstCaptureHere(string project) => !told.Contains(project);

    // Whether a capture into a project starts there as a draft, seen only here until it is shared:
    // the project's «Start New Screenshots as Drafts».
    public bool StartsAsDrafts(string project) => draftsIn.Contains(project);

    // What told remembers now. One set for everything said about any project.
    // Drafts land in projects one at a time, so only the first gets the line; one that is
    // already up earns its own when it arrives.
    public void ToldAbout(string project)
    {
        if (told.Contains(project)) return;
        told.Add(project);
        Save();
    }
    public void MarkSeen(string id)
    {
        FeedbackSeen(id);
        var p = ProjectById(id);
        // The default of -1 makes the first mark send even at rev 0. Saving comes first, and the
        // server call is not awaited.
        if (p == null || seen.GetValueOrDefault(id, -1) == p.Rev) return;
        seen[id] = p.Rev;
        Save();
        Try(() => Call("seen", new JsonObject { ["project"] = id, ["rev"] = p.Rev }, null));
    }

    // Whether a project's shot stays here rather than following it elsewhere.
    public bool KeptOut(string id, string? firstShot) =>
        Entries.TryGetValue(id, out var e) ? !e.Deleted || (e.Name is { } n && moving.ContainsKey(n)) : firstShot != null && names.ContainsKey(firstShot);

    // Outside projects entirely until it lands in one, after which it syncs with any other.
    // `size` is parsed from the file already on disk at save time; when absent (not necessarily a fresh
    // save: `Saved` often has no new parse either) `ShotSize` is asked by name, which returns null
    // when the device simply has no record of that shot (`State`/`History.Size` lookup, not a parse).
    public void Captured(string name, string project, Sz? size = null)
    {
        names[name] = project;
        // Feedback projects always start as drafts.
        bool asDrafts = StartsAsDrafts(project) || IsFeedback(project);
        if (asDrafts) drafts.Add(name);
        else pending[name] = Now().AddSeconds(UndoSeconds);
        // Only captures bound to go up are announced now. Drafts stay quiet until shared.
        if (!asDrafts) SayShot(project, name, size ?? ShotSize(name), false);
        Save();
        host.Changed(Array.Empty<string>(), Array.Empty<string>());
        Log(asDrafts ? "projects: a capture went into a shared project as a draft"
            : $"projects: a capture went into a shared project, up in {(int)UndoSeconds} s");
    }

    // A tap on the rail that was taken back in time, before the capture went up. Held for a
    // moment at a time, so a putback is a handful of local calls either way.
    public bool Undo(string name)
    {
        if (!pending.ContainsKey(name) && !drafts.Contains(name)) return false;
        // Key is null when no entry has the name.
        var id = Entries.FirstOrDefault(p => p.Value.Name == name).Key;
        // Only a pending capture was announced, so only it gets the taking-back notice.
        if (pending.ContainsKey(name) && names.TryGetValue(name, out var project))
            SayShot(project, name, null, true);
        pending.Remove(name);
        drafts.Remove(name);
        names.Remove(name);
        // A row the server has a rev for stays, and only a never-uploaded one is dropped.
        if (id != null && Entries[id].Rev == 0) Entries.Remove(id);
        Save();
        host.Changed(Array.Empty<string>(), Array.Empty<string>());
        Log("projects: a capture undone before it went up");
        return true;
    }

    // A shot already made here joins a project: uploaded one at a time inside the round, or
    // counted as one on a revision the project already had.
    public void Add(IEnumerable<(string Dir, string Name)> shots, string project)
    {
        foreach (var (dir, name) in shots)
        {
            names[name] = project;
            // The shot now belongs to this project, so Saved must not bring it back into the old
            // one.
            wasIn.Remove(name);
            // An existing entry is reused, so its Rev and Base carry over.
            var e = Entries.GetValueOrDefault(dir) ?? new Entry();
            e.Project = project;
            e.Dirty = true;
            e.Deleted = false;
            e.Name = name;
            Entries[dir] = e;
        }

        Save();
        host.Changed(Array.Empty<string>(), Array.Empty<string>());
    }

    // Keeping a shot: out of whatever it was, somewhere else if asked (that capture's space), or
    // here. Deleted for the rest when it is only leaving; handed to the member it came from if
    // that device still has it, since a delete names a revision and this one's is already filed
    // under a name that device never had.
    public string? KeepPrivate(string name, string? into = null)
    {
        // By the name, not by the entry: the fan-out that follows a delete reloads the canvas,
        // which takes the dropped shot's sketch with it, so the entry is already gone from
        // canvas.shots by the time this call is made.
        var dir = EntryOfShot(name) ?? Entries.FirstOrDefault(p => p.Value.Name == name).Key;
        pending.Remove(name);
        drafts.Remove(name);
        names.Remove(name);
        moving.Remove(name);
        wasIn.Remove(name);
        var sent = false;
        if (dir is not null && Entries.TryGetValue(dir, out var e))
        {
            // A row the server has, or one on its way up, stays as a deleted, dirty row so the
            // delete travels. Dropping it would leave the server copy behind.
            if (e.Rev > 0 || inFlight.Contains(dir))
            {
                e.Deleted = true;
                e.Dirty = true;
                sent = true;
            }
            else Entries.Remove(dir);
        }

        if (into is not null)
        {
            if (sent)
            {
                // The delete has to go up first, so the move is recorded. KeptOut and Saved read
                // moving so the row isn't revived meanwhile.
                names[name] = into;
                moving[name] = into;
            }
            else if (dir is string edir)
            {
                // Add saves and announces on its own, hence the early return.
                Save();
                Add([(edir, name)], into);
                return edir;
            }
        }

        Save();
        host.Changed(Array.Empty<string>(), Array.Empty<string>());
        return dir;
    }

    // The history folder changed, with the shot under its new name: a new file is uploaded.
    // Moving FROM a project to here rides along when the shot left one; another shot in
    // the same place has no record here, and nothing lands for it.
    public bool Saved(string id, string? firstShot)
    {
        // With no first shot there is nothing to match by name.
        if (firstShot is null) return false;
        bool back = false;

        // One that went away while held (a project left meanwhile) is the shot again: the
        // evening's work comes back with it. Deleted for the project, only from here.
        if (!names.ContainsKey(firstShot) && wasIn.TryGetValue(firstShot, out var wasProject) && IsShared(wasProject))
        {
            // It returns to the project it left, but only while that project is still shared.
            names[firstShot] = wasProject;
            wasIn.Remove(firstShot);
            // A shot being moved elsewhere stays deleted here.
            if (Entries.TryGetValue(id, out var g) && g.Deleted && !moving.ContainsKey(firstShot))
            {
                g.Deleted = false;
                g.Dirty = true;
            }

            back = true;
            backAt[id] = Now();
            Log("projects: a shot deleted here is back; back in its shared project");
            Save();
            host.Changed([id], Array.Empty<string>());
        }

        if (!names.TryGetValue(firstShot, out var into)) return false;
        if (IsLeaving(id)) return back;
        // A new entry starts at Rev 0, so it is treated as never uploaded.
        var entry = Entries.GetValueOrDefault(id) ?? new Entry { Project = into };
        var hash = CanvasHash(id);

        // Every flatten writes canvas.json again, so writing it IS the edit signal. A sketch
        // the server already has renders to the same bytes, and skipping the call is the point:
        // it is what stops a rail tap from looking like an edit. What advances the rev is the
        // layer changing, and that arrives as a call of its own.
        if (entry.Rev > 0 && hash != null && entry.Base != null && hash == SyncText.Sha(entry.Base)) return back;
        entry.Project = into;
        entry.Dirty = true;
        entry.Deleted = false;
        entry.Name = firstShot;

        Entries[id] = entry;
        Save();
        return true;
    }

    // Deleted in app (not just hidden): the server drops the shot and reports the rest.
    public bool Deleted(string id)
    {
        if (!Entries.TryGetValue(id, out var e)) return false;
        if (e.Name is { } name)
        {
            // Only a live shot still bound to a project is remembered as having been in it.
            if (!e.Deleted && names.ContainsKey(name)) RememberWasIn(name, e.Project);
            pending.Remove(name);
            drafts.Remove(name);
            names.Remove(name);
            moving.Remove(name);
        }

        // Never sent: nothing (not even a delete) needs to travel. In flight: a delete now would
        // race the save that is going up, and clearing the flag here would let pings ask for
        // revisions the server does not have yet.
        if (e.Rev == 0 && !inFlight.Contains(id)) Entries.Remove(id);
        else { e.Deleted = true; e.Dirty = true; }
        Save();
        host.Changed(Array.Empty<string>(), Array.Empty<string>());
        return true;
    }

    private string? CanvasHash(string id)
    {
        var file = Path.Combine(host.HistoryFolder, id, "canvas.json");
        // With no canvas.json the hash is null, so Saved never skips the upload for it.
        return File.Exists(file) ? SyncText.Sha(File.ReadAllBytes(file)) : null;
    }

    // Each project's last-seen rev per device, for this device's own opened projects: a device
    // that has never opened a project sends no "seen" from the pings above, so it is omitted here
    // and that project's block reads an absent entry (no entry at all for the opener's own pill on
    // that project, since this map comes from the same account fetch as "projects" itself).
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, System.DateTimeOffset>> LastSeen => lastSeen;
    public event System.Action? SeenChanged;

    public static System.Collections.Generic.Dictionary<string, IReadOnlyDictionary<string, System.DateTimeOffset>> ReadSeen(JsonObject seen)
    {
        var to = new System.Collections.Generic.Dictionary<string, IReadOnlyDictionary<string, System.DateTimeOffset>>();
        foreach (var (id, node) in seen)
        {
            // Non-object values are skipped. A project whose stamps all fail to parse still gets
            // an empty map.
            if (node is not JsonObject byAccount) continue;
            var read = new System.Collections.Generic.Dictionary<string, System.DateTimeOffset>();
            foreach (var (account, stamp) in byAccount)
                if (stamp is JsonValue v && v.TryGetValue<string>(out var s)
                    && System.DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var when))
                    read[account] = when;
            to[id] = read;
        }

        return to;
    }

    public async Task<bool> Ping()
    {
        // Not signed in: no call, and no round is wanted.
        if (token() is not { } key) return false;
        try
        {
            var request = new JsonObject
            {
                ["op"] = "ping",
                ["token"] = key,
                ["projects"] = new JsonArray(Projects.Select(p => (JsonNode?)p.Id).ToArray()),
            };
            // shown once every window: named outright at most this often, and
            // only while some shared project actually has more than just the caller in it; a
            // truthy "seen": true just gets the globally-latest read, rather than asking about
            // anyone specifically.
            if ((Now() - seenAsked).TotalSeconds >= SeenEvery
                && Projects.Any(p => p.Members.Count > 1))
            {
                request["seen"] = true;
                // The clock restarts when asking, not when answered, so a failed ping still waits
                // SeenEvery. The MinValue start makes the first ping ask.
                seenAsked = Now();
            }

            var (status, reply) = await transport.Call(request);
            if (ServerPause.Holds(status)) { Pause.Fail(ServerPause.RetryAfterOf(reply)); return false; }
            if (status != 200) return false;
            if (reply["seen"] is JsonObject seen)
            {
                // The whole map is replaced, not merged.
                lastSeen = ReadSeen(seen);
                SeenChanged?.Invoke();
            }

            PingFeedback(reply["feedback"]);
            var revs = reply["revs"] as JsonObject ?? new JsonObject();
            var gone = reply["gone"] as JsonArray ?? new JsonArray();

            // A device that never opened a project learns nothing about it otherwise:
            // "revs" covers only projects something changed somewhere, so this is the one
            // place a device with invitations outstanding finds out about them at all, and a `since`
            // it keeps unchanged otherwise.
            var v = Int(reply["v"]) ?? this.v;
            // This local shadows the field, and the field is reached as this.pending below.
            var pending = (reply["pending"] as JsonArray ?? new JsonArray())
                .Select(x => (string?)x).OfType<string>().ToHashSet();
            // A round is wanted when the version moved, something is gone, any rev is past since,
            // or the invitations differ. It is also wanted when an undo window ran out.
            if (v == this.v && gone.Count == 0
                && !revs.Any(r => Int(r.Value).GetValueOrDefault() > since.GetValueOrDefault(r.Key))
                && pending.SetEquals(invitations.Select(i => i.Project))
                && !this.pending.Values.Any(u => u <= Now()))
                return Entries.Values.Any(e => e.Dirty && (e.Name == null || (!this.pending.ContainsKey(e.Name) && !drafts.Contains(e.Name))));
            return true;
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException or IOException) { return false; }
    }
}
