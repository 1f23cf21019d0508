using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// What the app's shared views ask of a project and its shots: where a shot stands and who
/// works on it, what this person follows, the rail's filters, the project's picture, its
/// activity feed, and the comments read or taken back.  Each verb goes up and the answer is
/// taken in, as the other verbs do.
/// </summary>
public sealed partial class SharedProjects
{
    // ------------------------------------------------------------------ work

    /// <summary>A shot's work: where it stands, who it is assigned to, and who added it — you for one that has not gone up yet. Null for a shot not held here.</summary>
    public SharedWork.Shot? WorkOf(string entry)
    {
        // Unknown and deleted shots both give null.
        if (Entries.GetValueOrDefault(entry) is not { Deleted: false } e) return null;
        // A null By means the shot has not gone up yet, so you stand in as the adder. The copy
        // carries that, and the held Work keeps its null. When you aren't a member, By stays null.
        return e.Work is { By: null } w ? w with { By = ProjectById(e.Project)?.You?.Acct } : e.Work;
    }

    /// <summary>How many of a project's shots wait on you: assigned to you, or marked Needs you on a shot you added.</summary>
    public int NeedsYou(string project)
    {
        var me = ProjectById(project)?.You?.Acct;
        // A project you are not a member of never waits on you.
        if (me == null) return 0;
        return Entries.Count(x => x.Value.Project == project && !x.Value.Deleted && WorkOf(x.Key) is { } work && SharedWork.NeedsMe(work, me));
    }

    /// <summary>
    /// Moves a shot's status, gives it to someone, or both: null leaves that one as it is, and an
    /// empty assignee gives it to nobody.  The server's row comes back and its work is taken in.
    /// </summary>
    public async Task SetStatus(string entry, SharedWork.Status? status, string? assignee)
    {
        // An unknown shot fails before anything is sent.
        var e = Entries.GetValueOrDefault(entry) ?? throw new ProjectsFailure(404, "entry");
        var body = new JsonObject { ["project"] = e.Project, ["entry"] = entry };
        // A null status is left out of the body, so the server keeps the current one. An empty
        // assignee is still sent, which clears it.
        if (status is { } s) body["status"] = s.Raw();
        if (assignee != null) body["assignee"] = assignee;
        var json = await Call("setStatus", body);
        // When the reply carries no entry row, local work stays as it was, but it is still saved
        // and announced.
        if (json["entry"] is JsonObject row) ApplyWork(row, e);
        Save();
        host.Changed([entry], []);
        SayChanged(e.Project);
    }

    // ------------------------------------------------------------------ following

    /// <summary>
    /// Changes what you follow in a project: its level when given; one shot's bell when an entry
    /// is given — set to <paramref name="watch"/> when <paramref name="setWatch"/>, else taken off
    /// so the shot follows the project again; and the digest when given.
    /// </summary>
    public async Task Follow(string project, SharedWork.Follow? level, string? entry = null, bool setWatch = false, bool watch = false, bool? digest = null)
    {
        var body = new JsonObject { ["project"] = project };
        if (level is { } l) body["level"] = l.Raw();
        if (entry != null)
        {
            body["entry"] = entry;
            // An entry sent without "watch" takes the shot's bell off.
            if (setWatch) body["watch"] = watch;
        }
        if (digest is { } d) body["digest"] = d;
        var json = await Call("follow", body);
        Adopt(json["project"]);
        Log("projects: what you follow changed");
    }

    /// <summary>
    /// Whether someone's comments on a shot are told to you: never with Nothing; else the shot's
    /// own bell when you set one; else always with Everything, and with Mentions and My Shots
    /// only on the shots you added or that are yours to work on.
    /// </summary>
    public bool Follows(string entry)
    {
        if (Entries.GetValueOrDefault(entry) is not { } e || ProjectById(e.Project) is not { } p) return false;
        // Order matters: Nothing beats a shot's bell, and the bell beats the project's level.
        if (p.Follow == SharedWork.Follow.None) return false;
        if (p.Me?.Watch.TryGetValue(entry, out var watch) == true) return watch;
        if (p.Follow == SharedWork.Follow.All) return true;
        var me = p.You?.Acct;
        // A shot with no By has not gone up, so it counts as one you added.
        return me != null && ((e.By ?? me) == me || e.Assignee == me);
    }

    // ------------------------------------------------------------------ reading

    /// <summary>Marks every comment on a shot read, up to the newest held here.</summary>
    public void MarkRead(string entry)
    {
        // The newest rev among held comments, or 0 when there are none.
        var upTo = CommentsOf(entry).Select(c => c.Rev).DefaultIfEmpty(0).Max();
        // Read marks only move forward, and an unchanged mark skips the save and the change
        // notice.
        if (upTo <= read.GetValueOrDefault(entry)) return;
        read[entry] = upTo;
        Save();
        host.Changed([], []);
    }

    /// <summary>Takes back a comment: yours, or any on a project you own.</summary>
    public async Task DeleteComment(string entry, string comment)
    {
        var pid = Entries.GetValueOrDefault(entry)?.Project ?? throw new ProjectsFailure(404, "entry");
        await Call("deleteComment", new JsonObject { ["project"] = pid, ["entry"] = entry, ["comment"] = comment });
        // The local copy is dropped only after the server call has returned.
        comments.GetValueOrDefault(entry)?.RemoveAll(c => c.Id == comment);
        Save();
        host.Changed([entry], []);
        SayChanged(pid);
    }

    /// <summary>Someone's picture address, as the projects they are in name it; null when none was given.</summary>
    public string? PictureOf(string acct) =>
        Person(acct, null)?.Picture is { Length: > 0 } picture ? picture
        : projects.SelectMany(p => p.Members).FirstOrDefault(m => m.Acct == acct && m.Picture.Length > 0)?.Picture;

    // ------------------------------------------------------------------ the rail

    /// <summary>Sets a project's rail filters: the status one when given, and whose shots when <paramref name="setWho"/> (null for everyone's).</summary>
    public void SetFilter(string project, SharedWork.StatusFilter? status, bool setWho, string? whose = null)
    {
        // A null status leaves the status filter as it is.
        if (status is { } s) filters[project] = s.Raw();
        if (setWho)
        {
            // With setWho, a null whose drops the entry, which means everyone's shots.
            if (whose == null) who.Remove(project);
            else who[project] = whose;
        }
        Save();
    }

    /// <summary>The project's «Start New Screenshots as Drafts»: captures into it wait here, only yours, until shared.</summary>
    public void SetDrafts(string project, bool on)
    {
        // Nothing changes, so nothing is saved or logged.
        if (on == draftsIn.Contains(project)) return;
        if (on) draftsIn.Add(project);
        else draftsIn.Remove(project);
        Save();
        Log(on ? "projects: new shots start as drafts in a project" : "projects: new shots go up at once in a project");
    }

    // ------------------------------------------------------------------ the picture

    /// <summary>The project's picture as the server keeps it, with the tag it goes by; null when it has none.</summary>
    public async Task<(byte[] Png, string Tag)?> FetchIcon(string project)
    {
        var json = await Call("icon", new JsonObject { ["project"] = project });
        // A missing or empty image means no picture.
        if ((string?)json["image"] is not { Length: > 0 } image) return null;
        // The tag is "" when the server gives no sha.
        return (Convert.FromBase64String(image), (string?)json["sha"] ?? "");
    }

    /// <summary>Puts a picture on the project, or takes it off for null.</summary>
    public async Task SetIcon(string project, byte[]? square)
    {
        // A null picture goes up as an empty base64 string, which takes the picture off.
        var json = await Call("rename", new JsonObject { ["project"] = project, ["icon"] = Convert.ToBase64String(square ?? []) });
        Adopt(json["project"]);
        SayChanged(project);
    }

    // ------------------------------------------------------------------ activity

    /// <summary>Asks for the project's activity, newest first, and keeps it for <see cref="ActivityOf"/>.</summary>
    public async Task LoadActivity(string project)
    {
        var json = await Call("activity", new JsonObject { ["project"] = project });
        // Items without a kind are dropped, and the whole list replaces what was held for the
        // project.
        activity[project] = (json["activity"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(a => (string?)a["kind"] != null)
            .Select(a => new ActivityItem(
                (string?)a["at"] ?? "", (string?)a["by"] ?? "", (string?)a["kind"] ?? "",
                (string?)a["entry"]!, (string?)a["text"] ?? "", Int(a["n"]), (string?)a["to"] ?? "",
                (a["mentions"] as JsonArray ?? []).Select(m => (string?)m).OfType<string>().ToList()))
            .ToList();
    }

    /// <summary>The project's activity as it last came, newest first; empty before it was asked for.</summary>
    public IReadOnlyList<ActivityItem> ActivityOf(string project) =>
        activity.GetValueOrDefault(project) ?? [];

    /// <summary>How far a project's notices were told, for the self-checks.</summary>
    public int ToldUpToForTest(string project) => toldUpTo.GetValueOrDefault(project);
}
