namespace TormeTec.Core;

/// <summary>
/// What a sync round does with each shot, from what this computer knows of it and what the
/// cloud lists, and the rules for the synced setting lists. No files and no network here:
/// <see cref="SyncClient"/> carries the plan out.
/// </summary>
public static class SyncPlan
{
	/// <summary>This computer's record of one shot.</summary>
	public sealed record Local
	{
		/// <summary>The cloud revision this copy is based on; 0 while the cloud has never had it.</summary>
		public int Rev { get; init; }

		/// <summary>When it last changed, as <see cref="SyncText.Iso"/> writes it.</summary>
		public string At { get; init; } = "";

		/// <summary>A change here the cloud has not taken yet.</summary>
		public bool Dirty { get; init; }

		/// <summary>Deleted: on this computer, or by the cloud.</summary>
		public bool Deleted { get; init; }

		/// <summary>Known from the cloud but not kept on this computer.</summary>
		public bool Absent { get; init; }

		/// <summary>The computer that took it; null for this one.</summary>
		public string? Origin { get; init; }

		/// <summary>Its files as last sent or fetched: name to hash.</summary>
		public IReadOnlyDictionary<string, string> Files { get; init; } = new Dictionary<string, string>();

		/// <summary>The <see cref="ContentKey"/> of the canvas last sent or fetched.</summary>
		public string? Content { get; init; }
	}

	/// <summary>One shot as the cloud lists it: its revision, when it changed, the computer that took it, and its files.</summary>
	public sealed record Remote(string Id, int Rev, string At, string Mac, bool Deleted, IReadOnlyDictionary<string, string> Files);

	public enum Step
	{
		/// <summary>Nothing to do: this computer has this revision already.</summary>
		None,
		/// <summary>The cloud's revision is what is here already: only its number and files are noted.</summary>
		Note,
		/// <summary>Not kept here: only noted, as absent.</summary>
		Skip,
		/// <summary>The change here goes up over the cloud's.</summary>
		Push,
		/// <summary>Deleted elsewhere: the copy here goes to the Trash.</summary>
		TrashLocal,
		/// <summary>The cloud's copy comes down.</summary>
		Download,
		/// <summary>The copy here is put away in the Trash first, then the cloud's comes down in its place.</summary>
		TrashLocalThenDownload,
	}

	/// <summary>
	/// The step for one shot the cloud lists. <paramref name="local"/> is this computer's record of it,
	/// <paramref name="here"/> whether its folder is on this computer, and <paramref name="wanted"/>
	/// whether this computer keeps a shot like it at all (a full history keeps only the newest).
	/// A change on both sides goes to the later one; an edit made after a deletion keeps the shot.
	/// </summary>
	public static Step StepFor(Local? local, bool here, Remote remote, bool wanted)
	{
		if (local is null)
		{
			if (remote.Deleted) return Step.Skip;
			if (here) return Step.TrashLocalThenDownload;   // a folder of the same name that was never synced: kept in the Trash
			return wanted ? Step.Download : Step.Skip;
		}

		var newer = remote.Rev > local.Rev;
		if (local.Dirty)
		{
			if (!newer) return Step.None;
			if (local.Deleted)
				return remote.Deleted ? Step.Note
					: Takes(remote.At, local.At) ? (wanted || here ? Step.Download : Step.Skip)   // changed elsewhere after it was deleted here
					: Step.Push;
			if (remote.Deleted) return here && !Takes(local.At, remote.At) ? Step.TrashLocal : Step.Push;
			return Step.Push;
		}

		if (!newer) return Step.None;
		if (remote.Deleted) return here ? Step.TrashLocal : Step.Skip;
		if (here && !local.Deleted && !local.Absent && SameFiles(local.Files, remote.Files)) return Step.Note;
		return wanted || here ? Step.Download : Step.Skip;
	}

	private static bool SameFiles(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b)
		=> a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var h) && h == p.Value);

	/// <summary>Whether a change stamped <paramref name="at"/> wins over what is held, stamped <paramref name="had"/>: strictly later only.</summary>
	public static bool Takes(string at, string? had)
	{
		if (string.IsNullOrEmpty(had)) return true;
		return SyncText.Date(at) is { } a && SyncText.Date(had) is { } h ? a > h : string.CompareOrdinal(at, had) > 0;
	}

	/// <summary>
	/// A three-way merge of a synced list: whatever either side added is kept, whatever either side
	/// took out of <paramref name="common"/> goes. Mine keeps its order; theirs' additions follow in theirs.
	/// With no common list (never sent from here), nothing is taken out.
	/// </summary>
	public static List<string> MergeList(List<string>? common, List<string> mine, List<string> theirs)
	{
		var before = common?.ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>(StringComparer.Ordinal);
		var mineSet = mine.ToHashSet(StringComparer.Ordinal);
		var theirsSet = theirs.ToHashSet(StringComparer.Ordinal);
		var merged = new List<string>();
		var placed = new HashSet<string>(StringComparer.Ordinal);
		foreach (var x in mine)
			if ((theirsSet.Contains(x) || !before.Contains(x)) && placed.Add(x)) merged.Add(x);
		foreach (var x in theirs)
			if (!mineSet.Contains(x) && !before.Contains(x) && placed.Add(x)) merged.Add(x);
		return merged;
	}

	/// <summary>What a list gained and lost, each in its own order.</summary>
	public static (List<string> Added, List<string> Removed) ListChange(List<string> before, List<string> after)
	{
		var was = before.ToHashSet(StringComparer.Ordinal);
		var now = after.ToHashSet(StringComparer.Ordinal);
		return (after.Where(x => !was.Contains(x)).Distinct().ToList(), before.Where(x => !now.Contains(x)).Distinct().ToList());
	}

	/// <summary>Whether a shot from <paramref name="origin"/> (null: this computer) shows when
	/// <paramref name="chosen"/> are picked; none picked is this computer alone.</summary>
	public static bool Shows(string? origin, IReadOnlySet<string> chosen, string mac)
		=> (chosen.Count != 0 ? chosen : new HashSet<string> { mac }).Contains(origin ?? mac);

	/// <summary>
	/// The short name each computer shows as: its name without the owner's "Robin's" in front
	/// ("MacBook Pro"), else its model, else "Computer". Names that come out the same for two
	/// computers go back to their whole names, and any still the same are numbered.
	/// </summary>
	public static Dictionary<string, string> ChipNames(IEnumerable<(string Id, string Name, string Model)> machines)
	{
		var all = machines.OrderBy(m => m.Id, StringComparer.Ordinal).ToList();
		var shorts = all.ToDictionary(m => m.Id, m => Short(m.Name, m.Model));
		var names = new Dictionary<string, string>();
		foreach (var m in all)
		{
			var name = shorts[m.Id];
			if (all.Count(o => shorts[o.Id] == name) > 1 && m.Name.Trim().Length > 0) name = m.Name.Trim();
			names[m.Id] = name;
		}
		foreach (var group in names.GroupBy(p => p.Value).Where(g => g.Count() > 1).ToList())
		{
			var n = 1;
			foreach (var (id, name) in group.OrderBy(p => p.Key, StringComparer.Ordinal).Skip(1))
				names[id] = $"{name} {++n}";
		}
		return names;
	}

	private static string Short(string name, string model)
	{
		var trimmed = name.Trim();
		foreach (var mark in new[] { "’s ", "'s " })
		{
			var at = trimmed.IndexOf(mark, StringComparison.Ordinal);
			if (at > 0 && at + mark.Length < trimmed.Length)
			{
				trimmed = trimmed[(at + mark.Length)..].Trim();
				break;
			}
		}
		if (trimmed.Length > 0) return trimmed;
		var plain = new string(model.TakeWhile(c => !char.IsDigit(c) && c != ',').ToArray()).Trim();
		return plain.Length > 0 ? plain : "Computer";
	}
}
