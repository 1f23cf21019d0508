/*
 * Declares the data shapes for shared project sync: records for comments, project previews,
 * invitations, limit holds and notices, plus the mutable per-project Entry and a transport
 * wrapper. FeedbackAware wraps another ISyncTransport and changes only Call bodies, while Get and
 * Put pass straight through to the inner transport.
 */
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>Client-side shared project sync.</summary>
public sealed partial class SharedProjects
{
    public sealed record Comment(string Id, string By, string At, string Text, int Rev, IReadOnlyList<string> Mentions)
    {
        /// <summary>The author's name as the server's entity block reads back, when it gave one; not kept in the state file.</summary>
        public string? Who { get; init; }
    }
    public sealed record Peek(string Name, string Color, int Shots, int People, string Inviter, SharedMerge.Role Role, string Email, string Id);
    public sealed record Invitation(string Project, Peek Peek);

    public sealed class Entry
    {
        public string Project = "";
        public Dictionary<string, string> Files = new();
        public int Rev;
        public string? Base;
        public string? By;
        public bool Dirty;
        public bool Deleted;
        public string? At;

        public string? Name;
        public string? Status;
        public string? Assignee;
        public string? Sby;
        public string? Sat;
        public int? Srev;
        public bool Fresh;

        public SharedWork.Shot Work
        {
            // Built fresh on each read. Status is parsed by SharedWork.ReadStatus, and a null or
            // empty Assignee becomes null, so callers never see an empty-string assignee.
            get => new(SharedWork.ReadStatus(Status), string.IsNullOrEmpty(Assignee) ? null : Assignee, By);
        }
    }

    public sealed record FeedbackInfo(bool Admin, int? Badge);

    /// <summary>Forces the body's "feedback" flag on every Call this instance makes.</summary>
    private sealed class FeedbackAware(ISyncTransport inner) : ISyncTransport
    {
        public Task<(int Status, JsonObject Body)> Call(JsonObject body)
        {
            // Writes into the caller's own JsonObject before forwarding, so the flag is still set
            // on that object after the call returns.
            body["feedback"] = 1;
            return inner.Call(body);
        }

        public Task<byte[]> Get(string url) => inner.Get(url);

        public Task<int> Put(string url, IReadOnlyDictionary<string, string> headers, byte[] data) =>
            inner.Put(url, headers, data);
    }

    public sealed record Hold(LimitKind Kind, long? Limit, string Plan, bool Owner, DateTime At, int Rev);

    public sealed record LimitNotice(string Text, bool MoreRoom);

    public sealed partial record Coming(string Name, Sz? Size, string By, string ByName, DateTime At);
}
