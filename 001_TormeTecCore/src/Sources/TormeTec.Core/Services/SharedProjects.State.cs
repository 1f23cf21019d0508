namespace TormeTec.Core;

using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>
/// What project sharing keeps between runs: the projects, the entries that came
/// along with them, and the revision watermarks.
/// </summary>
public sealed partial class SharedProjects
{
	/// <summary>Writes the state file, atomically.</summary>
	public void Save()
	{
		var document = new JsonObject { ["projects"] = new JsonArray([.. projectsJson.Select(j => (JsonNode)j.DeepClone())]), ["since"] = IntsJson(since), ["seen"] = IntsJson(seen), ["read"] = IntsJson(read), ["v"] = v, ["told"] = new JsonArray([.. told.Select(x => (JsonNode?)x)]) };
		var names = new JsonObject();
		foreach(var (key, name) in this.names)
			names[key] = name;
		document["names"] = names;
		var pending = new JsonObject();
		foreach(var (key, at) in this.pending)
			pending[key] = SyncText.Iso(at);
		document["pending"] = pending;
		var snoozed = new JsonObject();
		foreach(var (project, until) in this.snoozed)
			snoozed[project] = until;
		document["snoozed"] = snoozed;
		var folks = new JsonObject();
		foreach(var (acct, member) in people)
			folks[acct] = new JsonObject { ["role"] = SharedMerge.Raw(member.Role), ["email"] = member.Email, ["name"] = member.Name, ["picture"] = member.Picture };
		document["people"] = folks;

		var entries = new JsonObject();
		foreach(var (id, entry) in Entries)
		{
			var files = new JsonObject();
			foreach(var (name, hash) in entry.Files)
				files[name] = hash;
			entries[id] = new JsonObject { ["project"] = entry.Project, ["rev"] = entry.Rev, ["files"] = files, ["base"] = entry.Base, ["by"] = entry.By, ["dirty"] = entry.Dirty, ["deleted"] = entry.Deleted, ["at"] = entry.At, ["name"] = entry.Name, ["status"] = entry.Status, ["assignee"] = entry.Assignee, ["sby"] = entry.Sby, ["sat"] = entry.Sat, ["srev"] = entry.Srev };
			if(entry.Fresh) entries[id]!["fresh"] = true;
		}
		document["entries"] = entries;
		var all = new JsonObject();
		foreach(var (entry, list) in comments)
			all[entry] = new JsonArray([.. list.Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["by"] = c.By, ["at"] = c.At, ["text"] = c.Text, ["rev"] = c.Rev, ["mentions"] = new JsonArray([.. c.Mentions.Select(m => (JsonNode?)m)]) })]);
		document["comments"] = all;
		SaveWork(document);
		SaveOnce(document);

		if(feedbackBadge is { } badge)
			document["feedbackBadge"] = badge;
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
			var tmp = stateFile + ".tmp";
			File.WriteAllText(tmp, document.ToJsonString());
			File.Move(tmp, stateFile, overwrite: true);
		}
		catch(IOException) { }
	}

	static void Ints(JsonNode? node, Dictionary<string, int> into)
	{
		foreach(var (key, n) in node as JsonObject ?? [])
			if(Int(n) is { } number) into[key] = number;
	}

	static JsonObject IntsJson(Dictionary<string, int> d)
	{
		var o = new JsonObject();
		foreach(var (key, number) in d)
			o[key] = number;
		return o;
	}

	internal static int? Int(JsonNode? n) => n is JsonValue v
		? v.TryGetValue<int>(out var i) ? i
		: v.TryGetValue<long>(out var l) ? (int)Math.Clamp(l, int.MinValue, int.MaxValue)
		: v.TryGetValue<double>(out var d) ? (int)d
		: null
		: null;

	internal static bool? Bool(JsonNode? n) =>
		n is JsonValue v && v.TryGetValue<bool>(out var flag) ? flag : null;

	public override string ToString() =>
		string.Create(CultureInfo.InvariantCulture, $"{projects.Count} project(s), {Entries.Count} shared shot(s)");

	/// <summary>Whether a project id is one of the feedback projects.</summary>
	public static bool IsFeedback(string? id) => id is not null && FeedbackIDs.Contains(id);

	static FeedbackInfo? ParseFeedback(JsonNode? node) => node is JsonObject o
		? new FeedbackInfo(Bool(o["admin"]) ?? false, Int(o["fresh"]) ?? Int(o["unread"]))
		: null;

	/// <summary>Your own settings on a project as the server keeps them: what you follow, the shots whose bell you set, the digest, how far you have seen and what you have opened. Null when the project came without them.</summary>
	static ProjectMe? ParseMe(JsonNode? node) => node is JsonObject o
		? new ProjectMe((string?)o["follow"] ?? "mine",
			(o["watch"] as JsonObject ?? []).Where(w => Bool(w.Value) is not null).ToDictionary(w => w.Key, w => Bool(w.Value)!.Value),
			Bool(o["digest"]) ?? true)
		{
			Seen = Int(o["seen"]),
			Opened = (o["opened"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>().ToList(),
		}
		: null;

	/// <summary>The feedback project, if we're in one.</summary>
	public Project? FeedbackProject => Projects.FirstOrDefault(p => p.IsFeedback);

	/// <summary>Where new feedback gets written: the one we're in, or the default.</summary>
	public string FeedbackID => FeedbackProject?.Id ?? FeedbackPublic;

	/// <summary>Whether we're admin of the feedback project.</summary>
	public bool IsFeedbackTeam => FeedbackProject?.Feedback?.Admin ?? false;

	/// <summary>The count on the feedback button: the server's count for the team, otherwise the feedback project's notifications.</summary>
	public int FeedbackBadge(Func<string, Entry, bool>? shown = null)
	{
		if(FeedbackProject is not { } feedback) return 0;
		return feedback.Feedback?.Admin ?? false ? feedbackBadge ?? feedback.Feedback!.Badge ?? 0 : Notifications(feedback.Id, shown);
	}

	/// <summary>Takes the feedback count the server pushed, so the button needn't wait for the poll.</summary>
	void PingFeedback(JsonNode? node)
	{
		if(node is not JsonObject o || Int(o["badge"]) is not int badge || badge == feedbackBadge) return;
		feedbackBadge = badge;
		Save();
		host.Changed([], []);
	}

	/// <summary>Clears the feedback team's count once it's been looked at, and tells the server.</summary>
	void FeedbackSeen(string id)
	{
		if(ProjectById(id) is not { IsFeedback: true, Feedback.Admin: true } project || (feedbackBadge ?? project.Feedback?.Badge) is not > 0) return;
		feedbackBadge = 0;
		Save();
		host.Changed([], []);
		Try(() => Call("seen", new JsonObject { ["project"] = id, ["rev"] = project.Rev }));
	}

	/// <summary>When you aren't on the feedback team, opening a feedback entry that somebody else has commented on or set the status of tells the server it's been seen.</summary>
	public void FeedbackOpened(string entry)
	{
		if(Entries.GetValueOrDefault(entry) is not { } shot || ProjectById(shot.Project) is not { IsFeedback: true } project || (project.Feedback?.Admin ?? false)) return;
		var quiet = !CommentsOf(entry).Any(c => c.By != project.You?.Acct) && (string.IsNullOrEmpty(shot.Sby) || shot.Sby == project.You?.Acct);
		if(quiet) return;
		Try(() => Call("seen", new JsonObject { ["project"] = project.Id, ["entries"] = new JsonArray((JsonNode?)entry) }));
	}

	static JsonObject FilesOf(IEnumerable<JsonObject> list, IEnumerable<string> chunk)
	{
		var wanted = chunk.ToHashSet();
		var entryOfFile = new JsonObject();
		foreach(var entry in list)
			if((string?)entry["id"] is { } id)
				foreach(var (_, value) in entry["files"] as JsonObject ?? [])
					if((string?)value is { } sha && wanted.Contains(sha))
						entryOfFile[sha] = id;
		return entryOfFile;
	}


	/// <summary>Who can be <c>@</c>-mentioned on an entry: the project's people, or on a feedback project the entry's author and whoever has commented on it.</summary>
	public List<SharedWork.Person> MentionPeople(string entry)
	{
		static SharedWork.Person As(Member m) => new(m.Acct, m.Name, m.Email, m.Picture);
		if(Entries.GetValueOrDefault(entry)?.Project is not { } pid || ProjectById(pid) is not { } project) return [];
		if(!project.IsFeedback) return PeopleIn(pid);
		var by = ByOf(entry);
		return SharedWork.FeedbackMentions(by is not null ? As(by) : null, CommentsOf(entry).Select(c => Person(c.By, pid)).OfType<Member>().Select(As).ToList(), project.You?.Acct ?? "", project.Feedback?.Admin ?? false);
	}

	/// <summary>A project's people as a comment names them: every member, you too.</summary>
	public List<SharedWork.Person> PeopleIn(string project) =>
		ProjectById(project)?.Members.Select(m => new SharedWork.Person(m.Acct, m.Name, m.Email, m.Picture)).ToList() ?? [];

	/// <summary>Who added an entry: the member its row names, or you for one that has not gone up yet.</summary>
	public Member? ByOf(string entry)
	{
		if(Entries.GetValueOrDefault(entry) is not { } shot) return null;
		return shot.By is { } by ? Person(by, shot.Project) : ProjectById(shot.Project)?.You;
	}

	/// <summary>The feedback team and everyone met only through feedback: the other members of feedback projects and the authors of feedback entries, less anyone on another project. Computed, not saved.</summary>
	HashSet<string> FeedbackPeople()
	{
		HashSet<string> set = [FeedbackTeam];
		foreach(var project in projects.Where(p => p.IsFeedback))
			set.UnionWith(project.Members.Where(m => !m.You).Select(m => m.Acct));
		foreach(var shot in Entries.Values.Where(e => IsFeedback(e.Project)))
			if(shot.By is { } by)
				set.Add(by);
		foreach(var p in projects.Where(p => !p.IsFeedback))
			set.ExceptWith(p.Members.Select(m => m.Acct));
		return set;
	}

	/// <summary>How many shots in a project are new to you.</summary>
	public int NewShots(string project) => Entries.Values.Count(e => e.Project == project && !e.Deleted && e.Fresh);

	/// <summary>How many of an entry's comments from other people came after the last one read here.</summary>
	public int Unread(string entry)
	{
		var me = Entries.GetValueOrDefault(entry) is { } shot ? ProjectById(shot.Project)?.You?.Acct : null;
		var upTo = read.GetValueOrDefault(entry);
		return (comments.GetValueOrDefault(entry) ?? []).Count(c => c.By != me && c.Rev > upTo);
	}

	/// <summary>How many entries in a project would show a badge: new or with unread comments, listed in the rail, and let through by <paramref name="shown"/> when one is given.</summary>
	public int Notifications(string project, Func<string, Entry, bool>? shown = null)
	{
		var listed = ListedInRail(project);
		return Entries.Count(x => x.Value.Project == project && !x.Value.Deleted && (x.Value.Fresh || Unread(x.Key) > 0) && listed(x.Value) && (shown?.Invoke(x.Key, x.Value) ?? true));
	}

	/// <summary>Marks a shot as opened and reports whether it had been new. Somebody else's shots you open are queued in <c>openedOut</c> and sent to the server in batches; what fails to go is tried again next time.</summary>
	public bool Viewed(string entry) => Viewed(entry, false);

	/// <summary>Marks a shot as opened; when <paramref name="quietly"/>, nothing is saved or sent.</summary>
	private bool Viewed(string entry, bool quietly)
	{
		if(!Entries.TryGetValue(entry, out var e) || e.Deleted || ProjectById(e.Project) is not { } p)
			return false;
		var fresh = e.Fresh;
		e.Fresh = false;
		if(e.By is not null && e.By != p.You?.Acct && !(p.Me?.Opened.Contains(entry) ?? false))
		{
			if(!openedOut.TryGetValue(p.Id, out var list))
				openedOut[p.Id] = list = [];
			if(!list.Contains(entry)) list.Add(entry);
		}
		if((!fresh && !openedOut.ContainsKey(p.Id)) || quietly)
			return fresh;
		Save();
		if(fresh) host.Changed([], []);
		Try(() => SendOpened());
		return fresh;
	}

	private async Task SendOpened(string? t = null)
	{
		var tok = t ?? token();
		if(tok is null) return;
		foreach(var (pid, batch) in openedOut.ToList())
		{
			var chunk = batch.Take(500).ToList();
			if(chunk.Count == 0) { openedOut.Remove(pid); continue; }
			try { await Call("seen", new JsonObject { ["project"] = pid, ["entries"] = new JsonArray([.. chunk.Select(x => (JsonNode?)x)]) }, tok); }
			catch(Exception ex) when(ex is ProjectsFailure or HttpRequestException or TaskCanceledException or IOException) { continue; }
			if(openedOut.TryGetValue(pid, out var left))
			{
				left.RemoveAll(chunk.Contains);
				if(left.Count == 0) openedOut.Remove(pid);
			}
			if(projects.FindIndex(x => x.Id == pid) is var j && j >= 0)
			{
				var me = projects[j].Me ?? new ProjectMe(null, new Dictionary<string, bool>(), true);
				var opened = me.Opened.Union(chunk).ToList();
				projects[j] = projects[j] with { Me = me with { Opened = opened } };
				if(projectsJson[j]["me"] is not JsonObject meJson)
					projectsJson[j]["me"] = meJson = new JsonObject();
				meJson["opened"] = new JsonArray([.. opened.Select(x => (JsonNode?)x)]);
			}
			Save();
		}
	}

	/// <summary>Has anything arrived in a project you're on?</summary>
	public bool HasNew(string id)
	{
		if(NewShots(id) > 0) return true;
		if(ProjectById(id)?.You?.Acct is not { } me) return false;
		var floor = Math.Max(seen.GetValueOrDefault(id), start.TryGetValue(id, out var s) ? s : int.MaxValue);
		return Entries.Any(x => x.Value.Project == id && !x.Value.Deleted && (comments.GetValueOrDefault(x.Key) ?? []).Any(c => c.By != me && c.Rev > floor));
	}
}
