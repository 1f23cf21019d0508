/*
 * Declares immutable records nested in SharedProjects: a record holding one time value, a record
 * of follow, watch and digest settings, a notice tied to an event kind and entry, and an activity
 * row.
 */
using System.Collections.Concurrent;

namespace TormeTec.Core;

public sealed partial class SharedProjects
{
    public sealed partial record Coming
    {
        /// <summary>
        /// The initializer reads At before any init accessor runs, so an object initializer setting
        /// At later replaces this value.
        /// </summary>
        readonly DateTime at = At;

        public DateTime At
        {
            get => at;
            init => at = value;
        }
    }

    public sealed record ProjectMe(string Follow, IReadOnlyDictionary<string, bool> Watch, bool Digest)
    {
        public int? Seen { get; init; }

        /// <summary>
        /// Defaults to an empty list rather than null when no initializer sets it.
        /// </summary>
        public IReadOnlyList<string> Opened { get; init; } = [];
    }

    public sealed record Notice(SharedWork.EventKind Kind, string Entry, string By, int Rev, string Text, IReadOnlyList<string>? Mentions = null, string? Assignee = null, string? Comment = null);

    public sealed record ActivityItem(string At, string By, string Kind, string Entry, string Text, int? N, string To, IReadOnlyList<string>? Mentions = null);
}
