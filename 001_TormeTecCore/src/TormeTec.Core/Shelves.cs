namespace TormeTec.Core;

// The rails, and how they become filters.
//
// Archived: a flat set of app names, the same form Filed keys take, so Filter works on
// it unchanged.
// Projects: who exists. The Id is kept apart from the Name: it is the generated key the
// filings point at, so renaming a project changes one line and nothing else.
// Filed: app name to project Id.

using System.Globalization;

public static class Shelves
{
	public const string ArchivedKey = "rail.archived";
	public const string ProjectsKey = "rail.projects";
	public const string FiledKey = "rail.filed";
	public const string CurrentKey = "rail.project";

	public const int NameLimit = 24;

	public sealed record Project(string Id, string Name);

	/// <summary>
	/// Duplicates collapse and the order is ordinal, so the same set of names always writes the
	/// same lines.
	/// </summary>
	public static List<string> WriteArchived(IEnumerable<string> archived) => [.. archived.Distinct().OrderBy(s => s, StringComparer.Ordinal)];

	public static List<Project> ReadProjects(IEnumerable<string> lines) =>
		// Same tab encoding as Filed: the first tab splits, lines without one are skipped.
		[.. lines.Select(l => l.Split('\t', 2)).Where(p => p.Length == 2).Select(p => new Project(p[0], p[1]))];

	public static List<string> WriteProjects(IEnumerable<Project> projects) => [.. projects.Select(p => $"{p.Id}\t{p.Name}")];

	public static Dictionary<string, string> ReadFiled(IEnumerable<string> lines)
	{
		var filed = new Dictionary<string, string>();
		// A later line for the same app overwrites an earlier one. Only the first tab splits, so
		// the project Id may hold tabs but the app name cannot.
		foreach (var pair in lines.Select(l => l.Split('\t', 2)).Where(p => p.Length == 2)) filed[pair[0]] = pair[1];
		return filed;
	}

	public static List<string> WriteFiled(IReadOnlyDictionary<string, string> filed) =>
		[.. filed.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}\t{p.Value}")];

	// Trimmed and clamped to NameLimit before it is saved. Null when nothing is left.
	public static string? CleanName(string name)
	{
		var cleaned = name.Trim();
		// Trimming comes first, so outer spaces don't use up the limit. A 30-character name keeps
		// its first 24.
		if (cleaned.Length > NameLimit) cleaned = cleaned[..NameLimit];
		return cleaned.Length == 0 ? null : cleaned;
	}

	/// <summary>
	/// Format "N" has no dashes, so this is the first 8 hex digits of a new GUID. Nothing here
	/// checks it against existing Ids.
	/// </summary>
	public static string NewId() => Guid.NewGuid().ToString("N")[..8];

	// What one rail choice means. The archive view shows archived apps only; everything
	// else leaves archived apps out (unless searching) and, when a project is current,
	// keeps only apps filed under it. A null name always passes outside the archive.
	public static Func<string, bool> Filter(ISet<string> archived, IReadOnlyDictionary<string, string> filed,
		string? current, bool showingArchive, bool searching = false) =>
		showingArchive
			? name => name is not null && archived.Contains(name)
			: name => name is null
				|| ((!archived.Contains(name) || searching)
					&& (current is null || (filed.TryGetValue(name, out var to) && to == current)));

	// Shared apps over a rail filter. With a shared project current, only apps shared
	// into it pass: archived ones only while searching, and `passes` must accept them
	// when given. Otherwise shared apps are left out and the rest go through `inner`.
	public static Func<string, bool> WithShared(Func<string, bool> inner,
		IReadOnlyDictionary<string, string> shared, string? current, bool currentShared,
		bool showingArchive, ISet<string> archived, bool searching = false,
		Func<string, bool>? passes = null)
	{
		// Wrapping would change nothing in these cases: the archive view ignores sharing, and with
		// no shared apps and no shared project current there is nothing to exclude.
		if (showingArchive || (shared.Count == 0 && !currentShared)) return inner;
		return name =>
		{
			// A null name passes only outside a shared project.
			if (name is null) return !currentShared && inner(name);
			if (currentShared)
				return (!archived.Contains(name) || searching)
					&& shared.TryGetValue(name, out var to) && to == current
					&& (passes?.Invoke(name) ?? true);
			// Outside a shared project, shared apps never show, even when `inner` would accept
			// them.
			return !shared.ContainsKey(name) && inner(name);
		};
	}

	// The project a combined strip belongs to: the first among `names` filed under a
	// live project, null when none are. When `current` is already among them it is kept.
	public static string? ProjectForCombined(IEnumerable<string> names, IReadOnlyDictionary<string, string> filed,
		IEnumerable<Project> projects, string? current)
	{
		var live = projects.Select(p => p.Id).ToHashSet();
		// Filings that point at a deleted project are dropped here. The order of `names` is kept,
		// so found[0] comes from the earliest name.
		var found = names.Select(n => filed.TryGetValue(n, out var to) ? to : null).OfType<string>().Where(live.Contains).ToList();
		if (found.Count == 0) return null;
		// Keeping `current` stops the strip jumping to another project when it also holds apps
		// filed elsewhere.
		return current is not null && found.Contains(current) ? current : found[0];
	}

	// A rail cell's label: the first two words' first letters, upper then lower. A single
	// word falls back to its first two letters, since two initials would be the whole
	// name. The rest is lowered, so a name written in capitals does not shout next to
	// the others.
	//
	// Grapheme-based: StringInfo segments by text element, so a letter outside the
	// basic plane is taken whole rather than split between its surrogate halves.
	public static string Initials(string name)
	{
		// Empty pieces are dropped, so "Web  Tools" still counts as two words and becomes "Wt".
		// "MAIL" becomes "Ma", and "my-app" becomes "Ma".
		var words = name.Split(' ', '-', '_').Where(w => w.Length > 0).ToArray();
		var take = words.Length >= 2 ? Take(words[0], 1) + Take(words[1], 1) : Take(name, 2);
		// Only an empty name reaches this return, because a name made only of separators falls
		// back to its own first letters.
		if (take.Length == 0) return take;
		var info = new StringInfo(take);
		var lead = info.LengthInTextElements > 0 ? info.SubstringByTextElements(0, 1) : "";
		// The slice uses lead.Length in UTF-16 units, so a lead made of a surrogate pair is
		// skipped whole.
		return lead.ToUpperInvariant() + take[lead.Length..].ToLowerInvariant();
	}

	private static string Take(string s, int n)
	{
		var info = new StringInfo(s);
		return info.LengthInTextElements > n ? info.SubstringByTextElements(0, n) : s;
	}

	// Default project colours: a pale panel with a dark glyph on it.
	public static readonly (uint Panel, uint Glyph)[] Palette =
	[
		(0x00FAEEDA, 0x00633806),
		(0x00E1F5EE, 0x00085041),
		(0x00EEEDFE, 0x003C3489),
		(0x00FAECE7, 0x00712B13),
		(0x00E6F1FB, 0x000C447C),
		(0x00FBEAF0, 0x0072243E),
		(0x00EAF3DE, 0x0027500A),
		(0x00F1EFE8, 0x00444441),
	];

	// A multiply-by-31 fold over the id's codepoints, kept to 16 bits, mod the palette.
	// Deterministic across processes, which the string's own GetHashCode is not (the
	// runtime randomises it per run, and a colour that moved each launch would defeat
	// the point of assigning one).
	public static (uint Panel, uint Glyph) Colors(string id)
	{
		var hash = 0;
		// The mask keeps the hash non-negative and small, so the modulo index is never negative.
		// For "a" the hash is 97, and 97 % 8 gives slot 1.
		foreach (var rune in id.EnumerateRunes()) hash = (hash * 31 + rune.Value) & 0xFFFF;
		return Palette[hash % Palette.Length];
	}
}
