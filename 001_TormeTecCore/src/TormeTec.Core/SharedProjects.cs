using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// Shared Projects on this computer: the merge of the server's own
/// record into ours, the rounds that call the server, and the folders on disk.  The UI
/// reads <see cref="Projects"/> and asks for <see cref="Call"/>; it does not parse, rank, or
/// answer for the server.  Nothing here knows AppKit or WinForms.
/// </summary>
public sealed partial class SharedProjects
{
    // ------------------------------------------------------------------ Watchfolder

    public async Task Run()
    {
        // Only one round runs at a time. A call that arrives during a round sets again and returns
        // at once; a round that starts clears it.
        var t = token();
        if (t == null) return;
        if (Pause.Paused) return;                 // the server asked us to wait
        if (running)
        {
            again = true;
            return;
        }
        running = true;
        again = false;
        try
        {
            await List(t);
            await SendPendingIcons(t);              // waiting icons now, pushed as before
            // Iterates a copy, because Pull's Adopt replaces or adds projects while the loop runs.
            foreach (var p in Projects.ToList())
            {
                try
                {
                    // A 401 or a pause code is not caught per project. It ends the whole round
                    // through the outer catch, since it holds for every project alike.
                    await Pull(p.Id, t);
                }
                // Per-project isolation: a project that fails says its line
                // and the others go on.
                catch (ProjectsFailure e) when (e.Code != 401 && !ServerPause.Holds(e.Code))
                {
                    Log($"projects: one project's changes did not come ({e.Code})");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException
                                          or FormatException or NullReferenceException or InvalidCastException or JsonException)
                {
                    Log($"projects: one project's changes did not come ({e.GetType().Name})");
                }
            }
            await Push(t);
            if (openedOut.Count > 0) await SendOpened(t);
            // Cleared, and the pause eased, only when every step of the round got through.
            LastError = null;
            Pause.Succeeded();
        }
        catch (ProjectsFailure e)
        {
            LastError = e.Text;
            Log($"projects: {e.Text}");
        }
        // A network or data error here (timeout, I/O, DNS, etc.) must not drop the merged result.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            LastError = e.Message;
            Log($"projects: {e.GetType().Name}");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or InvalidOperationException or ArgumentException
                                  or FormatException or NullReferenceException or InvalidCastException or KeyNotFoundException)
        {
            // A programming fault must not be called a network fault («say what
            // happened, then hold still»), and must not take down the rounds that run after it.
            LastError = e.Message;
            Log($"projects: the round stopped ({e.GetType().Name}: {e.Message})");
        }
        finally
        {
            // Reset on every way out, including exceptions no catch here takes, or no later round
            // could start.
            running = false;
        }
    }

    // ------------------------------------------------------------------ verbs

    public async Task<JsonObject> Call(string op, JsonObject? body = null, string? given = null)
    {
        // With no token at all this fails as a 401, so callers treat it the same as the server
        // refusing the token.
        var t = given ?? token() ?? throw new ProjectsFailure((int)HttpStatusCode.Unauthorized, "token", null);
        // A given body is the caller's own object: op and token are written into it.
        var b = body ?? [];
        b["op"] = op;
        b["token"] = t;
        var (code, json) = await transport.Call(b);
        // The pause is recorded before the status check, so a pause code is both remembered and
        // thrown as a failure.
        if (ServerPause.Holds(code)) Pause.Fail(ServerPause.RetryAfterOf(json));
        if (code != (int)HttpStatusCode.OK && code != 204)
            throw new ProjectsFailure(code, (string?)json["error"] ?? "", json);
        return json;
    }

    /// <summary>Work that may wait for a later round: a refused call or a lost connection is let go, and the work is tried again then.</summary>
    private static async Task Try(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception e) when (e is ProjectsFailure or HttpRequestException or TaskCanceledException or IOException)
        {
        }
    }

    // ------------------------------------------------------------------ places taken in

    private async Task List(string t)
    {
        var json = await Call("list", null, t);
        // A missing array is not read as an empty list. An empty list would take every project off
        // this computer through RemoveLocal below.
        if (!(json["projects"] is JsonArray listed))
        {
            Log("projects: the list came without its projects; nothing changed");
            return;
        }
        var items = listed.OfType<JsonObject>().Select(j => (Json: j, Project: ParseProject(j))).Where(x => x.Project != null).ToList();
        // A project the server marks deleted counts as gone, the same as one missing from the
        // list.
        var live = items.Where(x => x.Project!.DeletedAt == null).Select(x => x.Project!.Id).ToHashSet();
        // A project missing from a list that did answer was taken away: this computer must follow,
        // or the folder keeps serving a project nobody's allowed in.
        foreach (var id in projects.Where(p => p.DeletedAt == null && !live.Contains(p.Id)).Select(p => p.Id).ToList())
            RemoveLocal(id);
        foreach (var (j, p) in items)
        {
            seen.TryAdd(p!.Id, 0);
            Remember(p);
            Reconcile(p);
            // A role that goes UP reopens the shots this person can now
            // change — every held shot not yet saved or whose own change record says they made it.
            // Dirty is kept, so the next push goes up.  Otherwise a promoted person can edit but nothing goes up.
            var previous = projects.FirstOrDefault(x => x.Id == p.Id);
            if (previous != null && previous.Role == SharedMerge.Role.Viewer && p.Role != SharedMerge.Role.Viewer)
                foreach (var e in Entries.Values.Where(e => e.Project == p.Id && !e.Deleted && (e.Rev == 0 || e.By == p.You?.Acct)))
                    e.Dirty = true;
        }
        // Both lists are rebuilt from the same items so that an index means the same project in
        // each; Adopt and RemoveLocal rely on that.
        projectsJson = items.Select(x => x.Json).ToList();
        projects = items.Select(x => x.Project!).ToList();
        // An answer without v keeps the one already held.
        v = Int(json["v"]) ?? v;
        invitations = (json["pending"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(ParseInvitation).OfType<SharedProjects.Invitation>().ToList();
        Save();
        host.Changed([], []);
        NoteListed();
        OfferInvitations();
    }

    /// <summary>
    /// Offers an invitation when offers are allowed now: the first one not offered yet and not
    /// put off with «Not now».  Each id is offered once.  Never more than one per call; the rest
    /// follow on later rounds.
    /// </summary>
    private void OfferInvitations()
    {
        if (!Offers) return;
        // An invitation to a project this person is already in needs no asking: it counts as offered.
        foreach (var i in invitations.Where(i => !offered.Contains(i.Project) && IsMember(i.Project)).ToList())
        {
            offered.Add(i.Project);
            Log("projects: an invitation to a project already in, not offered");
        }
        // Seconds since the Unix epoch, the unit snoozed holds. A project never snoozed reads 0
        // and is always past due.
        var now = (Now() - DateTime.UnixEpoch).TotalSeconds;
        // The first in the server's order wins; the rest wait for later calls.
        if (invitations.FirstOrDefault(i => !offered.Contains(i.Project) && snoozed.GetValueOrDefault(i.Project) < now) is not { } invitation) return;
        offered.Add(invitation.Project);
        Log("projects: offering an invitation");
        Invited?.Invoke(invitation);
    }

    /// <summary>«Not now» on Watching's ask: hold its sentence silent for a day.</summary>
    public void Snooze(string project)
    {
        // 86,400 seconds is 24 hours from now.
        snoozed[project] = (Now() - DateTime.UnixEpoch).TotalSeconds + 86_400;
        Save();
    }

    /// <summary>A project as the server wrote it; null when it comes without its id or name.</summary>
    public static SharedProjects.Project? ParseProject(JsonObject j)
    {
        if ((string?)j["id"] is not { } id || (string?)j["name"] is not { } name) return null;
        var members = (j["members"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Where(m => (string?)m["acct"] != null)
            .Select(m => new SharedProjects.Member((string)m["acct"]!, SharedMerge.ReadRole((string?)m["role"]), (string?)m["email"] ?? "", (string?)m["name"] ?? "", (string?)m["picture"] ?? "", Bool(m["you"]) == true))
            .ToList();
        var link = j["link"] is JsonObject lj
            ? new SharedProjects.Link(Bool(lj["on"]) == true, SharedMerge.ReadRole((string?)lj["role"]), (string?)lj["domain"], (string?)lj["url"])
            : null;
        var invites = j["invites"] is JsonArray ia
            ? ia.OfType<JsonObject>().Where(i => (string?)i["id"] != null).Select(i => new SharedProjects.Invitee((string)i["id"]!, (string?)i["email"] ?? "", SharedMerge.ReadRole((string?)i["role"]), (string?)i["at"] ?? "")).ToList()
            : null;
        var settings = j["settings"] as JsonObject;
        // A project with no rev reads as rev 0, and a missing includeContext reads as true.
        return new SharedProjects.Project(id, name, (string?)j["color"], SharedMerge.ReadRole((string?)j["role"]), (string?)j["owner"] ?? "", members, Int(j["rev"]) ?? 0,
                         Int(j["shots"]), Bool(settings?["includeContext"]) ?? true, link, invites, (string?)j["deletedAt"], (string?)j["icon"])
        {
            Me = ParseMe(j["me"]),
            Kind = (string?)j["kind"],
            Feedback = ParseFeedback(j["feedback"]),
        };
    }

    private static SharedProjects.Invitation? ParseInvitation(JsonObject j)
    {
        if (j["project"] is not JsonObject p || (string?)p["id"] is not { } id) return null;
        return new SharedProjects.Invitation(id, PeekOf(j, p, null));
    }

    private static SharedProjects.Peek PeekOf(JsonObject j, JsonObject p, string? email) => new(
        (string?)p["name"] ?? "", (string?)p["color"], Int(p["shots"]) ?? 0, Int(p["people"]) ?? 0,
        (string?)j["inviter"]?["name"] ?? "Someone",
        SharedMerge.ReadRole((string?)j["role"]), email,
        (string?)p["id"]);

    private void Adopt(JsonNode? node)
    {
        if (node is not JsonObject json || ParseProject(json) is not { } project) return;
        Remember(project);
        Reconcile(project);
        // A node still inside the response has a parent, and System.Text.Json will not attach it
        // to another tree; the clone has none.
        var copy = (JsonObject)json.DeepClone();
        var at = projects.FindIndex(x => x.Id == project.Id);
        if (at >= 0)
        {
            projects[at] = project;
            projectsJson[at] = copy;
        }
        else
        {
            projects.Add(project);
            projectsJson.Add(copy);
        }
        Save();
        host.Changed([], []);
    }

    /// <summary>The people in a project, as the server names them now.</summary>
    private void Remember(Project project)
    {
        foreach (var m in project.Members)
            people[m.Acct] = m with { You = false };
    }

    /// <summary>A project gone from this person: its shots come off this computer, except those that stay here as private shots.</summary>
    public void RemoveLocal(string id)
    {
        var ids = new List<string>();
        // A gap in the row must never delete the account's own shots.
        var me = ProjectById(id)?.You?.Acct;
        var kept = 0;
        foreach (var (eid, e) in Entries.Where(p => p.Value.Project == id).ToList())
        {
            ids.Add(eid);
            // A kept shot is only spared the trash: it still leaves Entries and its comments like
            // the rest.
            if (KeepsOnRemoval(e, me))
                kept++;
            else
                host.Trash(eid);
            Entries.Remove(eid);
            comments.Remove(eid);                  // a shot taken off this computer takes its thread with it
        }
        if (kept > 0) Log($"projects: {kept} of your own shot(s) kept here as private shots");
        foreach (var n in names.Where(p => p.Value == id).Select(p => p.Key).ToList())
            names.Remove(n);
        foreach (var n in wasIn.Where(p => p.Value == id).Select(p => p.Key).ToList())
            wasIn.Remove(n);
        since.Remove(id);
        seen.Remove(id);
        start.Remove(id);
        openedOut.Remove(id);
        var i = projects.FindIndex(p => p.Id == id);
        if (i >= 0)
        {
            projects.RemoveAt(i);
            projectsJson.RemoveAt(i);
        }
        Save();
        host.Changed(ids, ids);
        Log($"projects: a shared project's {ids.Count} shot(s) taken off this computer");
    }

    /// <summary>Whether a removed shot stays here as a private shot: one never saved to the server, one changed here and not sent yet, or one this account made; only another person's saved shot comes away with its project.</summary>
    public static bool KeepsOnRemoval(Entry e, string? me) =>
        !e.Deleted && (e.Rev == 0 || e.Dirty || (me != null && e.By == me));

    private async Task Pull(string pid, string t)
    {
        // An unknown project starts from 0. With from at 0 no notices are raised, so a first pull
        // does not announce the whole history.
        var from = since.GetValueOrDefault(pid);
        var json = await Call("changes", new JsonObject { ["project"] = pid, ["since"] = from }, t);
        StartAt(pid, from, Int(json["rev"]));
        Adopt(json["project"]);
        // An answer without rev leaves the position where it was.
        var newRev = Int(json["rev"]) ?? from;
        var touched = new List<string>();
        var closing = new List<string>();
        var downloads = new List<JsonObject>();
        var events = new List<SharedProjects.Notice>();
        var me = ProjectById(pid)?.You?.Acct;
        // Taken before any download adds rows, so the rows that come in this round are not in it.
        var knownEntries = Entries.Keys.ToHashSet();   // new this round ⇒ «added to this project»
        foreach (var e in (json["entries"] as JsonArray ?? []).OfType<JsonObject>())
        {
            // A row without id or rev, or with an id that SafeName.Id refuses, is skipped without
            // touching anything.
            if ((string?)e["id"] is not { } eid || Int(e["rev"]) is not { } rev || !SafeName.Id(eid)) continue;
            // This name belongs to another project or loose folder: do not adopt someone else's shot
            // into the folder the author is watching.
            var held = Entries.GetValueOrDefault(eid);
            if (held != null && held.Project != pid)
            {
                touched.Add(eid); // that folder's own round may check its own name
                continue;
            }
            // Our own removal, not sent yet: a removal there ends it here too; otherwise it goes up
            // again at the higher count.
            if (held is { Deleted: true, Dirty: true })
            {
                // Raising Rev sends the pending removal against the server's current count.
                if (Bool(e["deleted"]) == true)
                    Left(eid, held.Name);
                else if (rev > held.Rev)
                    held.Rev = rev;
                touched.Add(eid);
                continue;
            }
            if (held != null)
            {
                // Must run before ApplyWork, because it compares the incoming values with the ones
                // still held.
                WorkNotices(e, eid, held, from, me, events);
                ApplyWork(e, held);
            }
            // The work fields above are applied even when the shot itself is unchanged.
            if (held != null && held.Rev >= rev)      // already here
            {
                touched.Add(eid);
                continue;
            }
            if (Bool(e["deleted"]) == true)
            {
                if (held != null && held.Project != pid)
                {
                    touched.Add(eid);   // not wanted in this folder; its own round names it
                    continue;
                }
                // A deleted row must not erase a person's own unsaved work.
                if (held != null && held.Dirty && !held.Deleted)
                {
                    // Kept only when the edit here came after the removal there.
                    if (SharedEntryRules.KeepsLocalChange(EditedAt(eid), (string?)e["at"] is { } at ? SyncText.Date(at) : null))
                    {
                        // Raised to the server's count so the next push is not behind it.
                        held.Rev = rev;
                        touched.Add(eid);
                        Log("projects: a shot changed here was deleted there earlier; kept, and it goes up again");
                        continue;
                    }
                }
                if (held != null)
                {
                    // Recorded before the names are freed below.
                    if (!held.Deleted && held.Name is { } taken) RememberWasIn(taken, pid);
                    if (!held.Deleted)
                        host.Trash(eid);
                    closing.Add(eid);
                    // Its names are free again.
                    if ((string?)e["meta"]?["firstShot"] is { } lost) names.Remove(lost);
                    if (held.Name is { } missing) names.Remove(missing);
                    Entries.Remove(eid);
                    backAt.Remove(eid);
                    touched.Add(eid);
                }
            }
            else
                downloads.Add(e);
        }
        int? retryFrom = null;
        if (downloads.Count > 0)
        {
            // What came down counts as touched; what did not is asked for again from where it failed.
            var fetched = await Download(downloads, pid, t);
            touched.AddRange(fetched);
            retryFrom = RetryFrom(downloads, fetched, from);
        }
        if (json["comments"] is JsonObject co)
            foreach (var (k, v) in co)
            {
                // Built from the stored thread before it is replaced, so a name already found is
                // reused and not looked up again. A duplicate comment id in the stored thread
                // makes ToDictionary throw an ArgumentException, which Run catches for this
                // project alone.
                var known = (comments.GetValueOrDefault(k) ?? []).ToDictionary(c => c.Id);
                var prior = known.Keys.ToHashSet();
                // The thread is replaced whole. Deleted comments and comments without an id are
                // dropped.
                comments[k] = (v as JsonArray ?? [])
                    .OfType<JsonObject>()
                    .Where(c => (string?)c["id"] != null && Bool(c["deleted"]) != true)
                    .Select(c =>
                    {
                        var body = (string?)c["text"] ?? "";
                        // The server's entity block reads back as a name when the
                        // address is set; stored words and substring checks elsewhere still hold the truth.
                        string? who = known.TryGetValue((string?)c["id"] ?? "", out var was) ? was.Who : null;
                        if (who == null && c["eb"] is JsonObject n
                            && ((string?)n["account"] ?? (string?)n["email"]) is { } address && address != "")
                        {
                            contacts ??= new SharedContacts(Path.Combine(Path.GetDirectoryName(stateFile)!, "contacts.json"));   // lazy at first block, fast when none
                            who = contacts.NameOf(address);
                        }
                        return new SharedProjects.Comment(
                            (string?)c["id"] ?? "", (string?)c["by"] ?? "",
                            (string?)c["at"] ?? "",
                            SyncText.Unjoin(body), Int(c["rev"]) ?? 0,
                            (c["mentions"] as JsonArray ?? []).Select(m => (string?)m).OfType<string>().ToList())
                        { Who = who };
                    }).ToList();
                // Notices within the scope: other people's comments and edits, newly seen.
                if (from > 0) CommentNotices(k, comments[k], prior, me, events);
                touched.Add(k);                  // marks move with comments too
            }
        if (from > 0) AddedNotices(json["entries"] as JsonArray, from, newRev, me, knownEntries, events);
        Tell(events, pid, newRev);
        // The pull position moves to the new rev, or back to the first download that did not come.
        since[pid] = retryFrom.HasValue ? Math.Min(retryFrom.Value, newRev) : newRev;
        Save();
        if (touched.Count > 0 || closing.Count > 0 || from != newRev)
            host.Changed(touched, closing);
    }

    /// <summary>The work fields as the server has them: status, assignee, and who set it when.</summary>
    private static void ApplyWork(JsonObject r, Entry e)
    {
        e.Status = (string?)r["status"];
        e.Assignee = (string?)r["assignee"];
        e.Sby = (string?)r["sby"];
        e.Sat = (string?)r["sat"];
        e.Srev = Int(r["srev"]);
    }

    // ------------------------------------------------------------------ notices

    /// <summary>
    /// Another person's change to a shot's work, newer than the last pull: its status moved, or it
    /// was given to someone.  Read before <see cref="ApplyWork"/> puts the new values in.
    /// </summary>
    private static void WorkNotices(JsonObject r, string eid, Entry held, int from, string? me, List<Notice> events)
    {
        // Example: with from 10, a row with srev 12 while held.Srev is already 12 raises nothing.
        if (from <= 0 || Int(r["srev"]) is not { } srev || srev <= from || srev <= (held.Srev ?? 0)) return;
        if ((string?)r["sby"] is not { Length: > 0 } by || by == me) return;
        var status = SharedWork.ReadStatus((string?)r["status"]);
        if (status != SharedWork.ReadStatus(held.Status))
            events.Add(new Notice(SharedWork.EventKind.Status, eid, by, srev, status.Title()));
        if ((string?)r["assignee"] is { Length: > 0 } assignee && assignee != held.Assignee)
            events.Add(new Notice(SharedWork.EventKind.Assigned, eid, by, srev, "", Assignee: assignee));
    }

    /// <summary>Other people's comments on one shot that were not here before this pull.</summary>
    private static void CommentNotices(string entry, List<Comment> now, HashSet<string> prior, string? me, List<Notice> events)
    {
        foreach (var c in now.Where(c => !prior.Contains(c.Id) && c.By.Length > 0 && c.By != me))
            events.Add(new Notice(SharedWork.EventKind.Comment, entry, c.By, c.Rev, c.Text, c.Mentions, Comment: c.Id));
    }

    /// <summary>Shots other people added since the last pull: rows new to this computer, up to the rev the pull reached.</summary>
    private static void AddedNotices(JsonArray? entries, int from, int newRev, string? me, HashSet<string> known, List<Notice> events)
    {
        foreach (var e in (entries ?? []).OfType<JsonObject>())
        {
            if ((string?)e["id"] is not { } id || known.Contains(id) || Bool(e["deleted"]) == true) continue;
            if ((string?)e["by"] is not { Length: > 0 } by || by == me) continue;
            if (Int(e["rev"]) is { } rev && rev > from && rev <= newRev)
                events.Add(new Notice(SharedWork.EventKind.Added, id, by, rev, ""));
        }
    }

    /// <summary>
    /// Tells a pull's notices, each once: only those past what this project was told up to, and
    /// only within what this person follows there.  The mark moves to the pull's rev either way.
    /// </summary>
    private void Tell(List<Notice> events, string pid, int newRev)
    {
        var upTo = toldUpTo.GetValueOrDefault(pid);
        // The mark moves even when the project is unknown or nothing is told.
        if (newRev > upTo) toldUpTo[pid] = newRev;
        if (ProjectById(pid) is not { } p) return;
        var me = p.You?.Acct;
        // Only revs past the mark are told, so a pull that goes back for a failed download does
        // not tell again. Example: mark 20, pull from 14 reaching 22: notices at 15 to 20 are
        // dropped.
        var told = events.Where(n => n.Rev > upTo && InFollow(p, n, me)).ToList();
        if (told.Count == 0) return;
        toldForTest.AddRange(told);
        Log($"projects: {told.Count} notice(s) told");
        Notices?.Invoke(told, p);
    }

    /// <summary>
    /// Whether a notice is within what this person follows in the project: nothing with Nothing;
    /// a mention of them always; else the shot's own bell when they set one; else everything with
    /// Everything, and with Mentions and My Shots only the shots they added or that are theirs to work on.
    /// </summary>
    private bool InFollow(Project p, Notice n, string? me)
    {
        // The order matters. None silences even mentions, a mention outranks the shot's bell, and
        // a bell set off silences a shot even under All.
        if (p.Follow == SharedWork.Follow.None) return false;
        if (me != null && n.Mentions?.Contains(me) == true) return true;
        if (p.Me?.Watch.TryGetValue(n.Entry, out var watch) == true) return watch;
        if (p.Follow == SharedWork.Follow.All) return true;
        var e = Entries.GetValueOrDefault(n.Entry);
        return me != null && (e?.By == me || e?.Assignee == me || n.Assignee == me);
    }
}
