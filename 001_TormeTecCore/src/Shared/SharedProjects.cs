/*
 * Tracks which shots in shared projects are new to this account, marks them seen, and reconciles
 * that with the server's seen and opened lists. It also keeps per-project limit holds that expire
 * by time or by a change in project revision. Shots can be moved out of projects or carried into
 * them. Live news of members' shots is turned into short-lived "coming" entries. Pull and push
 * rounds run one at a time and are retried, and the LoadFresh/SaveFresh and LoadOnce/SaveOnce
 * pairs read and write this state in a JsonObject.
 */
using System.Text.Json.Nodes;

namespace TormeTec.Core;

public sealed partial class SharedProjects
{
    /// <summary>
    /// Raised when HoldProject sets a hold and when HoldOn drops an expired one.
    /// </summary>
    public event Action? LimitsChanged;

    public void MarkAllRead(string id)
    {
        // The matches are copied to a list first, so the loop stays valid even if Viewed changes
        // Entries.
        foreach (var (shot, entry) in Entries.Where(e => e.Value.Project == id && e.Value.Fresh).ToList())
            Viewed(shot);
        MarkSeen(id);
        host.Changed([], []);
    }

    /// <summary>
    /// Adopts the server's seen counter only when it is higher, so the local value never goes down
    /// (local 5, server 3 keeps 5). It then clears Fresh on this project's entries whose ids the
    /// server lists as opened.
    /// </summary>
    private void Reconcile(Project p)
    {
        if (p.Me?.Seen is int mine && mine > seen.GetValueOrDefault(p.Id)) seen[p.Id] = mine;
        var opened = (p.Me?.Opened ?? []).ToHashSet();
        if (opened.Count == 0) return;
        foreach (var (shot, entry) in Entries)
            if (entry.Project == p.Id && entry.Fresh && opened.Contains(shot)) entry.Fresh = false;
    }

    private void StartAt(string pid, int from, int? rev)
    {
        // Only the first call per project counts. A positive from wins, otherwise rev, otherwise
        // 0; for example, from 0 and rev 12 store 12.
        if (!start.ContainsKey(pid)) start[pid] = from > 0 ? from : rev ?? 0;
    }

    private bool IsFresh(JsonObject r, string pid)
    {
        // A shot is fresh only if it names an adder other than you, and its rev is above the
        // project's start. With no start recorded, the int.MaxValue fallback makes nothing fresh.
        if ((string?)r["by"] is not string by) return false;
        var me = ProjectById(pid)?.You;
        if (me == null || me.Acct == null || by == me.Acct || Int(r["rev"]) is not int rev
            || rev <= (start.TryGetValue(pid, out var s) ? s : int.MaxValue)) return false;
        if ((string?)r["id"] is not string id) return false;
        // A shot the server already lists as opened by you is not fresh.
        return !(ProjectById(pid)?.Me?.Opened ?? []).Contains(id);
    }

    private void LoadFresh(JsonObject o)
    {
        Ints(o["start"], start);
        // Values that are not strings are skipped. In openedOut arrays, null or non-string items
        // are dropped.
        foreach (var (p, n) in (o["moving"] as JsonObject) ?? [])
            if ((string?)n is string dest) moving[p] = dest;
        foreach (var (pid, node) in (o["openedOut"] as JsonObject) ?? [])
            if (node is JsonArray ids)
                openedOut[pid] = ids.Select(x => (string?)x).OfType<string>().ToList();
    }

    private void SaveFresh(JsonObject o)
    {
        // All three keys are written even when empty, unlike SaveOnce.
        o["start"] = IntsJson(start);
        var opened = new JsonObject();
        foreach (var (pid, ids) in openedOut)
            opened[pid] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray());
        o["openedOut"] = opened;
        var moved = new JsonObject();
        foreach (var (p, dest) in moving) moved[p] = dest;
        o["moving"] = moved;
    }

    /// <summary>
    /// Finds asked-for records whose ids did not come back and returns a starting point just below
    /// the lowest missed rev, so the next pull covers it. With from 10 and missed revs 14 and 17,
    /// it returns 13; with from 15, it keeps 15. It returns null when nothing was missed or no
    /// missed record has a rev.
    /// </summary>
    private int? RetryFrom(List<JsonObject> asked, List<string> done, int from)
    {
        var missed = asked.Where(r => (string?)r["id"] is string id && !done.Contains(id)).ToList();
        var revs = missed.Select(r => Int(r["rev"])).OfType<int>().ToList();
        if (revs.Count == 0) return null;
        int low = revs.Min();
        Log($"projects: {missed.Count} shared shot(s) did not come in; asked for again next round");
        return Math.Max(from, low - 1);
    }

    private void ReachBack(string pid, int rev)
    {
        // Only lowers an existing value. An absent project reads as 0, which is never above a
        // non-negative rev, so no entry is created.
        if (since.GetValueOrDefault(pid) > rev) since[pid] = rev;
    }

    /// <summary>
    /// 0 when the project is not listed.
    /// </summary>
    private int RevOf(string pid) => projects.FirstOrDefault(p => p.Id == pid)?.Rev ?? 0;

    private Hold? HoldOn(string pid)
    {
        // Reading a hold can expire it. It stays while younger than LimitHold and the project's
        // rev is unchanged. Otherwise it is removed, this project's refused-as-full shots are
        // forgotten, and listeners are told.
        if (!holds.TryGetValue(pid, out var hold)) return null;
        if (Now() - hold.At < LimitHold && RevOf(pid) == hold.Rev) return hold;
        holds.Remove(pid);
        refusedFull.RemoveWhere(id => Entries.GetValueOrDefault(id)?.Project == pid);
        LimitsChanged?.Invoke();
        return null;
    }

    private void HoldProject(string pid, Hold h)
    {
        // Replaces any earlier hold on the project.
        holds[pid] = h;
        Log(h.Kind == LimitKind.Storage ? "projects: a project's cloud is full; its new shots stay on this computer" : "projects: a project holds all the shots it may; new ones stay on this computer");
        LimitsChanged?.Invoke();
    }

    public LimitNotice? NoticeFor(string pid)
    {
        if (HoldOn(pid) is not { } hold || ProjectById(pid) is not { } p) return null;
        // A shot-count limit offers no more room. For storage, the owner gets the plan offer, and
        // other members are told the owner's first name.
        if (hold.Kind == LimitKind.Shots)
            return new LimitNotice(LimitWords.ShotsFull((int?)hold.Limit), false);
        string full = LimitWords.StorageFull(hold.Limit);
        if (hold.Owner)
            return new LimitNotice(full, LimitWords.OffersMoreRoom(true, hold.Plan));
        string owner = LimitWords.FirstName(p.Members.FirstOrDefault(m => m.Acct == p.Owner)?.Name);
        return new LimitNotice(full + " " + LimitWords.StorageFullMember(owner), false);
    }

    public string? ShotNotice(string entryId)
    {
        // A notice appears only for a shot refused as full while its project still holds a
        // shot-count hold. The HoldOn call may expire that hold here.
        if (!refusedFull.Contains(entryId) || !Entries.TryGetValue(entryId, out var e)) return null;
        if (HoldOn(e.Project) is not { Kind: LimitKind.Shots } hold) return null;
        return LimitWords.ShotsFull((int?)hold.Limit);
    }

    public void CloudFullForTest(string pid, long limit, string? plan, bool owner)
        => HoldProject(pid, new Hold(LimitKind.Storage, limit, plan, owner, Now(), RevOf(pid)));

    public string? WasIn(string name) => wasIn.GetValueOrDefault(name);

    public string? ProjectForCopy(System.Collections.Generic.IEnumerable<string> shotNames, string? shown)
    {
        // Maps each shot to its project and keeps only shared ones, in input order, duplicates
        // included.
        var shared = shotNames.Select(n => names.GetValueOrDefault(n))
            .OfType<string>().Where(IsShared).ToList();
        if (shared.Count == 0) return null;
        // With a→P1, b→P2 and shown P2, this returns P2; with shown null, it returns P1.
        if (shown == null || !shared.Contains(shown)) return shared[0];
        return shown;
    }

    public bool CombineMayRemove(string name)
    {
        // Unknown shots and entries without an adder may be removed. Otherwise only the adder may
        // remove; an unknown project gives a null account and so false.
        if (!names.ContainsKey(name) || EntryOfShot(name) is not { } id || Entries[id].By is not { } by)
            return true;
        return by == ProjectById(Entries[id].Project)?.You?.Acct;
    }

    public bool Carry(string name, string project, string? id = null)
    {
        if (!IsShared(project)) return false;
        // Assigns the shot to the project and forgets where it was before, then saves and
        // notifies.
        names[name] = project;
        wasIn.Remove(name);
        Save();
        host.Changed([], []);
        Log("projects: a canvas made from shared shots stays in their project");
        // Without an id, this reports false even though the carry happened.
        return id != null && Saved(id, name);
    }

    public (int Archived, int Hidden) HiddenHere(string project,
        IReadOnlySet<string> archived, IReadOnlySet<string> kept)
    {
        int archivedN = 0, filteredN = 0;
        // Counts only non-deleted entries of the project whose names are in kept. Archived names
        // are counted as archived without checking the rail filters.
        foreach (var e in Entries.Values.Where(e => e.Project == project && !e.Deleted))
        {
            if (e.Name is not { } name || !kept.Contains(name)) continue;
            if (archived.Contains(name)) archivedN++;
            else if (!Passes(name, project)) filteredN++;
        }
        return (archivedN, filteredN);
    }

    private void RememberWasIn(string name, string project)
    {
        // A shot that is moving is headed for another project, so its old project is not recorded.
        if (!moving.ContainsKey(name)) wasIn[name] = project;
    }

    private DateTime? EditedAt(string id)
    {
        var file = Path.Combine(host.HistoryFolder, id, "canvas.json");
        var disk = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : (DateTime?)null;
        // Returns the later of the canvas file's write time and the recorded backAt time, or null
        // when neither exists.
        if (backAt.TryGetValue(id, out var back) && (disk == null || back > disk))
            return back;
        return disk;
    }

    private void LoadOnce(JsonObject o)
    {
        foreach (var (p, n) in (o["wasIn"] as JsonObject) ?? [])
            if ((string?)n is string proj) wasIn[p] = proj;
        foreach (var (p, n) in (o["backAt"] as JsonObject) ?? [])
            if (SyncText.Date((string?)n ?? "") is { } t) backAt[p] = t;
    }

    private void SaveOnce(JsonObject o)
    {
        var w = new JsonObject();
        foreach (var (p, proj) in wasIn) w[p] = proj;
        // Empty maps are left out of the saved object.
        if (w.Count > 0) o["wasIn"] = w;
        var b = new JsonObject();
        foreach (var (p, t) in backAt) b[p] = SyncText.Iso(t);
        if (b.Count > 0) o["backAt"] = b;
    }

    public string? AddedBy(string name)
    {
        if (EntryOfShot(name) is not { } id || !Entries.TryGetValue(id, out var e)) return null;
        return e.By;
    }

    public bool CanTakeOut(string name)
    {
        // Shots with no entry or no adder can always be taken out. Otherwise it needs a known
        // project, and you must be the adder or the project's owner.
        if (EntryOfShot(name) is not { } id || !Entries.TryGetValue(id, out var e) || e.By is not { } by)
            return true;
        if (ProjectById(e.Project) is not { } p) return false;
        return by == p.You?.Acct || p.Role == SharedMerge.Role.Owner;
    }

    public event Action<IReadOnlyList<string>, string?>? MoveRefused;
    public IReadOnlyList<string> RefusedForTest => refusedForTest;

    /// <summary>
    /// Deleted and dirty means the removal has not yet been sent.
    /// </summary>
    public bool IsLeaving(string id) => Entries.TryGetValue(id, out var e) && e.Deleted && e.Dirty;

    private void Left(string id, string? name)
    {
        Entries.Remove(id);
        // After the entry goes, a shot that was moving is added to its destination. If that
        // project is no longer known, the shot's name is forgotten.
        if (name == null || !moving.Remove(name, out var dest)) return;
        if (ProjectById(dest) == null) { names.Remove(name); return; }
        Add([(id, name)], dest);
    }

    /// <summary>
    /// Undoes a refused removal: it clears the delete, cancels any move, and puts the shot back
    /// under its project. It returns the name so callers can report it.
    /// </summary>
    private string? Refused(string id)
    {
        if (!Entries.TryGetValue(id, out var e)) return null;
        e.Deleted = false;
        e.Dirty = false;
        if (e.Name is not { } name) return null;
        moving.Remove(name);
        names[name] = e.Project;
        return name;
    }

    public List<string> TakeOut(IEnumerable<string> names, string? into = null, bool isChecked = true)
    {
        // The parameter shadows the field; this.names is the field. The permission check is
        // skipped when isChecked is false.
        var shots = names.Where(n => this.names.ContainsKey(n) && (!isChecked || CanTakeOut(n))).Distinct().ToList();
        var ids = shots.Select(EntryOfShot).OfType<string>().ToList();
        foreach (var name in shots) KeepPrivate(name, into);
        if (shots.Count > 0) Log($"projects: {shots.Count} shot(s) taken out of a shared project here{(into == null ? "" : ", moving to another")}");
        // Returns only ids whose removal is still waiting to be sent.
        return ids.Where(IsLeaving).ToList();
    }

    public async Task<bool> WaitGone(IReadOnlyCollection<string> ids,
        Func<TimeSpan, Task>? delay = null)
    {
        delay ??= Task.Delay;
        // Up to 6 rounds. Each waits up to 100×80 ms for a running round to end, runs one, then
        // pauses 400 ms if removals remain. The delay can be swapped in, for tests.
        for (int round = 0; round < 6 && ids.Any(IsLeaving); round++)
        {
            for (int waited = 0; running && waited < 100; waited++)
                await delay(TimeSpan.FromMilliseconds(80));
            await Run();
            if (ids.Any(IsLeaving)) await delay(TimeSpan.FromMilliseconds(400));
        }
        return !ids.Any(IsLeaving);
    }

    public event Action? Listed;
    public IReadOnlyList<Coming> ComingShots(string pid)
    {
        var t = Now();
        var list = coming.GetValueOrDefault(pid)?.Values ?? Enumerable.Empty<Coming>();
        // Skips shots already known here and those older than ComingFor seconds, newest first.
        return list.Where(c => !names.ContainsKey(c.Name) && (t - c.At).TotalSeconds < ComingFor)
            .OrderByDescending(c => c.At).ToList();
    }

    public static string ComingTip(string byName) => byName + "’s new screenshot is on its way";

    public void Heard(LiveClient.ProjectNews news)
    {
        if (news is LiveClient.ProjectChanged changed)
        {
            if (ProjectById(changed.Project) == null) return;
            Log("projects: a project changed elsewhere; pulling it now");
            _ = PullNow(changed.Project);
            return;
        }
        if (news is not LiveClient.ShotNews shot) return;
        var p = ProjectById(shot.Project);
        // Your own shot news is ignored.
        if (p == null || shot.From.Id == p.You?.Acct) return;
        if (shot.Gone)
        {
            coming.GetValueOrDefault(shot.Project)?.Remove(shot.Name);
        }
        else if (!names.ContainsKey(shot.Name))
        {
            // The first name comes from the member record when there is one, otherwise from the
            // first word of the sender's name. If that name has no words, the whole name is used.
            var first = Person(shot.From.Id, shot.Project)?.FirstName
                ?? shot.From.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? shot.From.Name;
            if (!coming.TryGetValue(shot.Project, out var byName))
                coming[shot.Project] = byName = new();
            byName[shot.Name] = new Coming(shot.Name, shot.Size, shot.From.Id, first, Now());
            Log("projects: a member's new shot is on its way");
            var pid = shot.Project;
            var name = shot.Name;
            // Pulls after 10 seconds if the shot is still only coming. Refreshes again just after
            // ComingFor so the expired entry drops out of the list.
            Later(TimeSpan.FromSeconds(10), () => { if (ComingShots(pid).Any(x => x.Name == name)) _ = PullNow(pid); });
            Later(TimeSpan.FromSeconds(ComingFor + 0.5), () => host.Changed([], []));
        }
        host.Changed([], []);
    }

    public Task PullNow(string pid) => QuickRound(t => Pull(pid, t));
    public Task PushNow() => QuickRound(t => Push(t));

    private async Task QuickRound(Func<string, Task> work)
    {
        // Without a token there is nothing to do. A call during a running round only sets again,
        // so one more round follows.
        if (token() is not { } t) return;
        if (running) { again = true; return; }
        // While paused, a round is asked for just after the pause ends.
        if (Pause.Paused) { WantsRound(Pause.Left.TotalSeconds + 0.1); return; }
        running = true;
        again = false;
        try { await work(t); Pause.Succeeded(); }
        catch (ProjectsFailure f) { Log("projects: " + f.Text); if (!ServerPause.Holds(f.Code) && f.Code != 401) again = true; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException
                              or UnauthorizedAccessException or InvalidOperationException or ArgumentException or FormatException
                              or NullReferenceException or InvalidCastException or System.Collections.Generic.KeyNotFoundException)
        { Log("projects: the quick round stopped (" + e.GetType().Name + ")"); again = true; }
        finally { running = false; }
        if (again) { again = false; WantsRound(0.5); }
    }

    /// <summary>
    /// Either you are a member, or the project was seen in an invitation list and no invitation for
    /// it remains.
    /// </summary>
    public bool Answered(string project) =>
        IsMember(project) || (everListed.Contains(project) && InvitationFor(project) == null);

    private void NoteListed()
    {
        // everListed only grows, so a project once invited stays known.
        everListed.UnionWith(invitations.Select(i => i.Project));
        Listed?.Invoke();
    }

    /// <summary>Which of a project's shots the rail lists by where they stand; Open until another is chosen.</summary>
    public SharedWork.StatusFilter StatusFilterOf(string project) =>
        filters.TryGetValue(project, out var raw) && SharedWords.ReadFilter(raw) is { } f ? f : SharedWork.StatusFilter.Open;

    /// <summary>Whose shots of a project the rail lists: one account's, or everyone's for null.</summary>
    public string? WhoFilter(string project) => who.GetValueOrDefault(project);

    /// <summary>Whether a shot is let through by its project's two rail filters; one not up yet counts as a new shot of yours.</summary>
    public bool Passes(string name, string project) =>
        ListedInRail(project)(EntryOfShot(name) is { } id ? Entries[id] : new Entry { Project = project, Name = name });

    public Func<Entry, bool> ListedInRail(string project)
    {
        // The filters and your account are read once. Later filter changes do not affect a
        // predicate already returned.
        var status = StatusFilterOf(project);
        var whose = WhoFilter(project);
        var me = ProjectById(project)?.You?.Acct;
        return e =>
        {
            // A work record with no adder is treated as yours, so it matches filters for your own
            // shots.
            var shot = e.Work is { By: null } w ? w with { By = me } : e.Work;
            return SharedWork.Matches(status, shot, me) && SharedWork.WhoMatches(shot, whose);
        };
    }

    /// <summary>
    /// Marks fresh, non-deleted shots that pass the rail filters and the optional shown check as
    /// viewed. It then saves, notifies, and sends the opened list, returning how many shots were
    /// marked; it returns 0 when the project is unknown or nothing is fresh.
    /// </summary>
    public int ViewedInRail(string project, System.Func<string, Entry, bool>? shown = null)
    {
        if (ProjectById(project) == null) return 0;
        var listed = ListedInRail(project);
        var fresh = Entries.Where(x => x.Value.Project == project && !x.Value.Deleted
            && x.Value.Fresh && listed(x.Value) && (shown?.Invoke(x.Key, x.Value) ?? true)).Select(x => x.Key).ToList();
        if (fresh.Count == 0) return 0;
        foreach (var id in fresh) Viewed(id, true);
        Save();
        host.Changed([], []);
        Try(() => SendOpened());
        Log($"projects: {fresh.Count} new shot(s) seen in the rail");
        return fresh.Count;
    }

    public event Action<IReadOnlyList<Notice>, Project>? Notices;
    public IReadOnlyList<Notice> ToldForTest => toldForTest;
}
