namespace TormeTec.Core;

/// <summary>
/// What a build put in its own metadata, and the two questions the title bar
/// asks of it: is this the newest build, and how long ago was it made.
///
/// A build without these keys has no info, and the title shows nothing of it.
/// </summary>
public sealed record DevBuildInfo(string Commit, bool Edited, string? Branch, DateTimeOffset? BuiltAt)
{
	/// <summary>
	/// The metadata keys read. <c>BSCommit</c> is the commit hash, with a
	/// <c>+</c> suffix when the build had uncommitted changes. <c>BSBranch</c>
	/// is the branch and <c>BSBuildDate</c> the build time; both may be missing.
	/// </summary>
	public const string CommitKey = "BSCommit";
	public const string BranchKey = "BSBranch";
	public const string DateKey = "BSBuildDate";

	public enum State
	{
		/// <summary>No comparison was made.</summary>
		Unknown,
		/// <summary>This build is the newest build of its branch.</summary>
		Latest,
		/// <summary>The branch has moved past what is running.</summary>
		Behind,
	}

	/// <summary>From the assembly's metadata dictionary, null when there is none.</summary>
	public static DevBuildInfo? From(IReadOnlyDictionary<string, string> metadata)
	{
		if (!metadata.TryGetValue(CommitKey, out var sha) || string.IsNullOrWhiteSpace(sha))
		{
			return null;
		}
		// "abc1234+" splits to "abc1234" and "", so a trailing plus alone marks Edited. A leading
		// plus leaves an empty hash, which gives no info.
		var parts = sha.Trim().Split('+', 2);
		if (parts[0].Length == 0)
		{
			return null;
		}

		metadata.TryGetValue(BranchKey, out var branch);
		metadata.TryGetValue(DateKey, out var date);
		// A missing date reaches TryParse as null and fails, leaving BuiltAt null. A time with no
		// offset is read as UTC.
		var built = DateTimeOffset.TryParse(date, System.Globalization.CultureInfo.InvariantCulture,
			System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : (DateTimeOffset?)null;
		return new(parts[0], parts.Length > 1, string.IsNullOrWhiteSpace(branch) ? null : branch.Trim(), built);
	}

	/// <summary>The newest build of a branch, and when that was checked.</summary>
	public sealed record Newest(string Commit, DateTimeOffset CheckedAt, string Ref);

	/// <summary>
	/// The first non-empty line of <paramref name="text"/>: the commit hash,
	/// the time it was checked, and optionally the ref, separated by spaces.
	/// Null when the line is missing or malformed.
	/// </summary>
	public static Newest? ParseNewest(string? text)
	{
		// Splitting on '\n' and then trimming also drops a '\r', so CRLF text reads the same.
		var line = text?.Split('\n')
			.Select(l => l.Trim())
			.FirstOrDefault(l => l.Length > 0);
		if (line is null)
		{
			return null;
		}

		// There are at most three fields. The time must be one token without spaces, and the ref
		// keeps whatever follows it, spaces included.
		var f = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
		if (f.Length < 2 || !IsHash(f[0]))
		{
			return null;
		}
		// Without a ref, the default one is named.
		return DateTimeOffset.TryParse(f[1], System.Globalization.CultureInfo.InvariantCulture,
			System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
			? new(f[0], d, f.Length > 2 ? f[2] : "origin/windows")
			: (Newest?)null;
	}

	/// <summary>
	/// A hash is 7 to 40 hex digits, in either case.
	/// </summary>
	private static bool IsHash(string s) =>
		s.Length is >= 7 and <= 40 && s.All(Uri.IsHexDigit);

	/// <summary>
	/// Whether this build is the newest one of <paramref name="newest"/>'s branch.
	/// A hash may be given short or in full, so the common length is compared.
	/// </summary>
	public State Compare(Newest? newest)
	{
		if (newest is null)
		{
			return State.Unknown;
		}
		// A 7-character hash against a 40-character one compares 7 characters, and case is
		// ignored.
		var n = Math.Min(Commit.Length, newest.Commit.Length);
		return string.Equals(Commit[..n], newest.Commit[..n], StringComparison.OrdinalIgnoreCase)
			? State.Latest
			: State.Behind;
	}

	/// <summary>The short hashes, for the title bar.</summary>
	public string TitleBuild(Newest? newest)
	{
		// Hashes shorter than 7 characters are shown whole.
		static string Short(string c) => c[..Math.Min(7, c.Length)];
		var mine = Short(Commit) + (Edited ? "+changes" : "");
		return newest is null ? $"(build {mine})" : $"(build {mine}/{Short(newest.Commit)})";
	}

	/// <summary>
	/// One line for the title's hover text: this build's commit and branch,
	/// how long ago it was built, and how it compares to the newest build.
	/// </summary>
	public string Note(Newest? newest, DateTimeOffset now)
	{
		var head = $" · dev {Commit}" +
			(Edited ? " (edited)" : "") +
			(Branch is null ? "" : $" on {Branch}");
		var built = BuiltAt is { } t ? $", built {Ago(now - t)}" : "";

		return Compare(newest) switch
		{
			State.Latest => $"{head}{built} · newest code (seen {Ago(now - newest!.CheckedAt)})",
			State.Behind => $"{head}{built} · {newest!.Ref} is at {newest.Commit[..Math.Min(7, newest.Commit.Length)]} (seen {Ago(now - newest.CheckedAt)})",
			_ => head + built,
		};
	}

	/// <summary>"3 hours ago"-shaped, coarse on purpose.</summary>
	public static string Ago(TimeSpan t)
	{
		// A negative span, as from a build time ahead of now, also reads "just now".
		if (t < TimeSpan.FromMinutes(1))
		{
			return "just now";
		}
		// Counts round down, so 59.9 minutes is "59 minutes ago" and 90 minutes is "1 hour ago".
		if (t < TimeSpan.FromHours(1))
		{
			return Plural((int)t.TotalMinutes, "minute");
		}
		if (t < TimeSpan.FromDays(1))
		{
			return Plural((int)t.TotalHours, "hour");
		}
		return Plural((int)t.TotalDays, "day");
	}

	private static string Plural(int n, string unit) => $"{n} {unit}{(n == 1 ? "" : "s")} ago";
}
