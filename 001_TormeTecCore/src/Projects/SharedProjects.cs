using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>Projects you share with people.</summary>
public sealed partial class SharedProjects
{
    /// <summary>Every picture waiting here goes up to its shared project once there is one to answer.</summary>
    public async Task SendPendingIcons(string? given = null)
    {
        var t = given ?? token();
        if (t is null) return;
        var waiting = WaitingIcons();
        // The list is copied first because Adopt inside the loop can replace the projects being
        // walked.
        foreach (var p in Projects.Where(p => p.DeletedAt is null).ToList())
        {
            if (!waiting.TryGetValue(p.Id, out var hex)) continue;
            // Only the owner may replace an icon; anyone may set the first one.
            var canSet = p.Role == SharedMerge.Role.Owner || string.IsNullOrEmpty(p.Icon);
            if (ProjectImageRules.DropPending(p.Icon, canSet))
            { IconSettled(p.Id); continue; }
            byte[] mine;
            // The waiting value is read as Base64; one that does not decode is settled, so it is
            // dropped and never retried.
            try { mine = Convert.FromBase64String(hex); }
            catch (FormatException) { IconSettled(p.Id); continue; }
            // Not settled here, so the picture keeps waiting until the rules allow the upload.
            if (!ProjectImageRules.ShouldUpload(p.Icon, true, canSet)) continue;
            try
            {
                // The icon goes up through the rename verb, with no name in the request.
                var r = await Call("rename", new JsonObject { ["project"] = p.Id, ["icon"] = hex }, t);
                Adopt(r["project"]);
                var theirs = ProjectById(p.Id)?.Icon;
                // The picture counts as settled only once the project comes back with an icon of
                // its own; otherwise it stays waiting and is sent again next round.
                if (theirs is not null && theirs.Length > 0)
                { IconSettled(p.Id); IconUp(p.Id, mine, theirs); Log("projects: a picture waiting here went up to its shared project"); }
            }
            catch (ProjectsFailure x) when (x.Code == 400 || x.Code is 403 or 404)
            { IconSettled(p.Id); Log($"projects: a picture waiting here was refused ({x.Code})"); }
            catch (Exception x) when (x is ProjectsFailure or HttpRequestException or TaskCanceledException or IOException)
            { Log("projects: a picture waiting here did not go up; tried again next round"); }
        }
    }

    // the verbs - each one goes up and comes back with the project as it now stands

    /// <summary>Invite by email, to edit.</summary>
    public async Task Invite(string project, IEnumerable<string> emails, string message = "")
    {
        var r = await Call("invite", new JsonObject
        {
            ["project"] = project,
            ["emails"] = new JsonArray(emails.Select(e => (JsonNode?)e).ToArray()),
            ["role"] = "contributor",
            ["message"] = message,
        });
        Adopt(r["project"]);
    }

    /// <summary>Take back an open invitation.</summary>
    public async Task RevokeInvite(string project, string invite)
    {
        var r = await Call("revokeInvite", new JsonObject { ["project"] = project, ["invite"] = invite });
        Adopt(r["project"]);
    }

    /// <summary>Switch this project's link on, or off, for the given email domain; without one, the domain stays as it is.</summary>
    public async Task SetLink(string project, bool on, string? domain = null)
    {
        var r = await Call("setLink", new JsonObject
        {
            ["project"] = project, ["on"] = on, ["role"] = "contributor", ["domain"] = domain,
        });
        Adopt(r["project"]);
    }

    /// <summary>A new link value, so out goes every link given out before.</summary>
    public async Task ResetLink(string project)
    {
        var r = await Call("resetLink", new JsonObject { ["project"] = project });
        Adopt(r["project"]);
    }

    /// <summary>Take someone off the project.</summary>
    public async Task Remove(string project, string member)
    {
        var r = await Call("remove", new JsonObject { ["project"] = project, ["member"] = member });
        Adopt(r["project"]);
    }

    /// <summary>Put the whole project in someone else's hands.</summary>
    public async Task Transfer(string project, string member)
    {
        var r = await Call("transfer", new JsonObject { ["project"] = project, ["member"] = member });
        Adopt(r["project"]);
    }

    /// <summary>Put a new name on the project.</summary>
    public async Task Rename(string project, string name)
    {
        var r = await Call("rename", new JsonObject { ["project"] = project, ["name"] = name });
        Adopt(r["project"]);
    }

    /// <summary>Turn including context on or off for the project.</summary>
    public async Task SetIncludeContext(string project, bool on)
    {
        var r = await Call("settings", new JsonObject { ["project"] = project, ["includeContext"] = on });
        Adopt(r["project"]);
    }

    /// <summary>Leave a project someone else owns.</summary>
    public async Task Leave(string project)
    {
        await Call("leave", new JsonObject { ["project"] = project });
        // The local copy goes only after the server agrees; a failed call throws before this line
        // and keeps it.
        RemoveLocal(project);
    }

    /// <summary>Delete the whole project.</summary>
    public async Task Delete(string project)
    {
        await Call("delete", new JsonObject { ["project"] = project });
        RemoveLocal(project);
    }

    /// <summary>The link people can be invited by, up. Switches the link on first if it is off - that is what it is for: asking for the link is asking to invite through it.</summary>
    public async Task<string?> InviteLink(string project)
    {
        var p = ProjectById(project);
        if (p is null) return null;
        if (p.Link is { On: true } already && already.Url is { } url) return url;
        // The current domain is passed along so switching the link on keeps it; with no link yet,
        // an empty domain is sent.
        await SetLink(project, true, p.Link?.Domain ?? "");
        // Read again after the call; null if the project still reports the link off.
        return ProjectById(project)?.Link is { On: true } now ? now.Url : null;
    }

    /// <summary>What is known about the project behind a link, with no membership in it - for the screen that asks before you join.</summary>
    public async Task<Peek> PeekAt(string code)
    {
        var (status, json) = await transport.Call(new JsonObject { ["op"] = "peek", ["code"] = code });
        // The transport is called directly, so failure is raised here: any status but 200, or no
        // project object, throws with the server's error text or an empty one.
        if (status != 200 || json["project"] is not JsonObject p)
            throw new ProjectsFailure(status, (string?)json["error"] ?? "");
        return PeekOf(json, p, (string?)json["email"]);
    }

    /// <summary>Join a project that was offered to this account. Every open invitation to this project is dropped.</summary>
    public async Task<Project?> Accept(string project)
    {
        var json = await Call("accept", new JsonObject { ["project"] = project });
        invitations.RemoveAll(i => i.Project == project);
        return Joined(json);
    }

    /// <summary>Join a project by its link code.</summary>
    public async Task<Project?> Join(string code)
    {
        var json = await Call("join", new JsonObject { ["code"] = code });
        return Joined(json);
    }

    private Project? Joined(JsonObject json)
    {
        Adopt(json["project"]);
        var joined = json["project"] is JsonObject p ? ParseProject(p) : null;
        // The joined revision is stored as seen, so what came with the join is not counted as new.
        if (joined is not null) { seen[joined.Id] = joined.Rev; Save(); }
        return joined;
    }

    /// <summary>Say something about a shared dictation.</summary>
    /// <remarks><paramref name="only"/> replaces the list of people mentioned outright for this one comment; without it the names in the text are taken, less your own.</remarks>
    public async Task AddComment(string entry, string text, IReadOnlyList<string>? only = null)
    {
        var pid = Entries.GetValueOrDefault(entry)?.Project
            ?? throw new ProjectsFailure(404, "entry");
        // The author's own account is never mentioned unless the caller lists it in only.
        var mentions = (only ?? SharedWork.Mentions(text, MentionPeople(entry)).Where(a => a != ProjectById(pid)?.You?.Acct).ToList()).ToList();
        var json = await Call("comment", new JsonObject
        {
            ["project"] = pid,
            ["entry"] = entry,
            ["text"] = text,
            ["mentions"] = new JsonArray(mentions.Select(m => (JsonNode?)m).ToArray()),
        });
        // Nothing is stored unless the server returns a comment with an id; SayChanged still runs
        // either way.
        if (json["comment"] is JsonObject c && c["id"]?.GetValue<string>() is { } id)
        {
            // Missing fields fall back to what was sent, to the local time, and for the revision
            // to the comment's, then the response's, then 0.
            var comment = new Comment(id, c["by"]?.GetValue<string>() ?? "", c["at"]?.GetValue<string>() ?? SyncText.Iso(Now()),
                c["text"]?.GetValue<string>() ?? text, Int(c["rev"]) ?? Int(json["rev"]) ?? 0, mentions);
            if (!comments.TryGetValue(entry, out var all)) comments[entry] = all = [];
            all.Add(comment);
            // The read mark only moves forward, never back.
            read[entry] = Math.Max(read.GetValueOrDefault(entry), comment.Rev);
            Save();
            host.Changed([entry], []);
        }
        SayChanged(pid);
    }

    // ---- the file ----

    private void Load()
    {
        // GetValue on a node of the wrong kind throws InvalidOperationException; any caught
        // failure stops loading partway, and whatever was read before it is kept.
        try
        {
            // With no file, or a file that is not a JSON object, the state in memory is left as it
            // is.
            if (!File.Exists(stateFile) || JsonNode.Parse(File.ReadAllText(stateFile)) is not JsonObject o) return;
            // Each project is cloned so it no longer belongs to the parsed document and can be
            // edited or placed in another node.
            projectsJson = (o["projects"] as JsonArray ?? []).OfType<JsonObject>().Select(j => (JsonObject)j.DeepClone()).ToList();
            projects = projectsJson.Select(ParseProject).OfType<Project>().ToList();
            // All or none: if any stored project fails to parse, every project is dropped rather
            // than keeping a partial list.
            if (projects.Count != projectsJson.Count) { projectsJson = []; projects = []; }
            Ints(o["since"], since); Ints(o["seen"], seen); Ints(o["read"], read);
            foreach (var (id, n) in o["names"] as JsonObject ?? [])
                if (n?.GetValue<string>() is { } nm) names[id] = nm;
            foreach (var (id, n) in o["pending"] as JsonObject ?? [])
                if (SyncText.Date(n?.GetValue<string>() ?? "") is { } when) pending[id] = when;
            foreach (var (id, n) in o["snoozed"] as JsonObject ?? [])
                if (n is JsonValue jv && jv.TryGetValue<double>(out var until)) snoozed[id] = until;
            told.AddRange((o["told"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>());
            v = Int(o["v"]) ?? 0;
            foreach (var (id, n) in o["people"] as JsonObject ?? [])
                if (n is JsonObject j)
                    people[id] = new Member(id, SharedMerge.ReadRole((string?)j["role"]),
                        j["email"]?.GetValue<string>() ?? "", j["name"]?.GetValue<string>() ?? "",
                        j["picture"]?.GetValue<string>() ?? "", false);
            foreach (var (entry, n) in o["entries"] as JsonObject ?? [])
                if (n is JsonObject j) Entries[entry] = new Entry
                {
                    Project = j["project"]?.GetValue<string>() ?? "", Rev = Int(j["rev"]) ?? 0,
                    Files = (j["files"] as JsonObject ?? []).Where(f => f.Value?.GetValue<string>() is not null)
                        .ToDictionary(f => f.Key, f => f.Value!.GetValue<string>()),
                    Base = j["base"]?.GetValue<string>(), By = j["by"]?.GetValue<string>(),
                    Dirty = Bool(j["dirty"]) ?? false, Deleted = Bool(j["deleted"]) ?? false, At = j["at"]?.GetValue<string>(),
                    Name = j["name"]?.GetValue<string>(), Status = j["status"]?.GetValue<string>(), Assignee = j["assignee"]?.GetValue<string>(),
                    Sby = j["sby"]?.GetValue<string>(), Sat = j["sat"]?.GetValue<string>(), Srev = Int(j["srev"]), Fresh = Bool(j["fresh"]) ?? false,
                };
            LoadWork(o);
            LoadOnce(o);
            feedbackBadge = Int(o["feedbackBadge"]);
            foreach (var (id, n) in o["comments"] as JsonObject ?? [])
                comments[id] = (n as JsonArray ?? []).OfType<JsonObject>().Select(c => new Comment(
                    c["id"]?.GetValue<string>() ?? "", c["by"]?.GetValue<string>() ?? "", c["at"]?.GetValue<string>() ?? "",
                    c["text"]?.GetValue<string>() ?? "", Int(c["rev"]) ?? 0,
                    (c["mentions"] as JsonArray ?? []).Select(m => (string?)m).OfType<string>().ToList())).ToList();
        }
        catch (Exception x) when (x is IOException or JsonException or InvalidOperationException)
        {
        }
    }
}
