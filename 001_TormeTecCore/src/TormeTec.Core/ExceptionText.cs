namespace TormeTec.Core;

/// <summary>
/// Turns an exception into short text for the log.
///
/// <c>Exception.ToString()</c> is the whole trace, which for a deep chain runs
/// to many lines. What matters is the shape of the failure: its type, its
/// message, and the first frame that is ours.
/// </summary>
/// <remarks>
/// Frames are read with and without a source location, so a trace from a build
/// without file paths and line numbers is read as well.
/// </remarks>
public static class ExceptionText
{
	/// <summary>
	/// The prefix a frame needs to be ours. It matches both frame forms:
	/// <c>   at TormeTec.X()</c> and
	/// <c>   at TormeTec.X() in /path/To/File.cs:line 5</c>.
	/// </summary>
	public const string OwnPrefix = "TormeTec.";

	/// <summary>
	/// The most lines of the exception's text kept in a description; the rest
	/// is counted, not printed.
	/// </summary>
	private const int MaxLines = 80;

	/// <summary>
	/// Everything to log for one failure: a header line with the type and the
	/// message, then the exception's text, cut to <see cref="MaxLines"/> lines.
	/// </summary>
	/// <param name="fatal">
	/// Whether the exception was uncaught; the header says "Uncaught" or
	/// "Caught" accordingly.
	/// </param>
	/// <param name="where">Where it was caught, appended in brackets when given.</param>
	public static string Describe(Exception e, bool fatal,
		string? where = null)
	{
		var head = $"{(fatal ? "Uncaught" : "Caught")} {e.GetType().FullName}: {OneLine(e.Message)}" +
			(where is null ? "" : $" [{where}]");

		// CRLF is folded first so each line is counted once and carries no stray '\r'.
		var lines = e.ToString().Replace("\r\n", "\n").Split('\n');
		var body = string.Join('\n', lines.Take(MaxLines));
		// A 100-line text keeps 80 lines and ends with "[20 more lines]".
		if (lines.Length > MaxLines)
		{
			body += $"\n[{lines.Length - MaxLines} more lines]";
		}
		return head + "\n" + body;
	}

	/// <summary>
	/// What threw. A TargetInvocationException or an AggregateException is
	/// unwrapped to its inner exception; an AggregateException with exactly one
	/// inner exception is unwrapped to that one.
	/// </summary>
	public static Exception Root(Exception e)
	{
		// Nested wrappers are peeled one at a time, and a wrapper with no inner exception is
		// returned as it is. With several inner exceptions, InnerException is followed.
		while (e is System.Reflection.TargetInvocationException or AggregateException &&
			e.InnerException is not null)
		{
			e = e is AggregateException a && a.InnerExceptions is { Count: 1 } ? a.InnerExceptions[0]
				: e.InnerException;
		}
		return e;
	}

	/// <summary>
	/// One line: the root exception's type, followed by " in " and the first of
	/// our own frames when there is one. When the root's stack has none, the
	/// outer exception's stack is tried.
	/// </summary>
	public static string Summary(Exception e)
	{
		var root = Root(e);
		// An exception that was never thrown has a null StackTrace, which is read here as having
		// no frame.
		var place = Place(root.StackTrace ?? "", OwnPrefix);
		// There is a second stack to try only when the root differs from e.
		if (place.Length == 0 && !ReferenceEquals(root, e))
		{
			place = Place(e.StackTrace ?? "", OwnPrefix);
		}

		// FullName can be null, so the short name stands in.
		var type = root.GetType().FullName ?? root.GetType().Name;
		return place.Length == 0 ? type : $"{type} in {place}";
	}

	/// <summary>
	/// The first frame of a stack trace that starts with
	/// <paramref name="ownPrefix"/>, without its source location. With an empty
	/// prefix any frame counts. Empty when no frame matches.
	/// </summary>
	public static string Place(string stackTrace,
		string ownPrefix = ExceptionText.OwnPrefix)
	{
		foreach (var raw in stackTrace.Replace("\r\n", "\n").Split('\n'))
		{
			var line = raw.Trim();
			// The word before the first space is the frame's "at"; the frame
			// itself follows it.
			var gap = line.IndexOf(' ');
			if (gap < 0)
			{
				continue; // a line with no frame on it
			}
			var rest = line[(gap + 1)..].TrimStart();
			// The match is ordinal and case-sensitive, and an empty prefix matches every frame.
			if (!rest.StartsWith(ownPrefix, StringComparison.Ordinal))
			{
				continue;
			}
			// " in /path/File.cs:line 5" is the frame's location, not its name.
			var cut = rest.IndexOf(") in ", StringComparison.Ordinal);
			return cut < 0 ? rest : rest[..(cut + 1)];
		}
		return "";
	}

	/// <summary>
	/// Line breaks and tabs in a message are folded so the header stays on one line.
	/// </summary>
	private static string OneLine(string s) => System.Text.RegularExpressions.Regex.Replace(s, @"[\r\n\t]+", " ").Trim();
}
