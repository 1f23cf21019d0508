using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>Shared projects, pure and sync: the per-project access panel's
///  shape — owner, members and who you are as they see you, the sharing link,
///  pending invites — off the server's project snapshot; and the invite
///  sentence beneath it (the "I'm just a ..." everything — invited, export
///  only, full access, can't edit, the link, why editing is closed, made
///  private — composed from the real flags).</summary>
public sealed partial class SharedProjects
{
   /// <summary>One member of a shared project, as the server's snapshot shows
   ///  it: who they are (<see cref="Acct"/> -> their @handle), their <see cref="Role"/>,
   ///  and the fields that render their people-chip — display <see cref="Email"/>,
   ///  <see cref="Name"/>, the display-safe <see cref="Picture"/> URL — and
   ///  <see cref="You"/>, whether this member is the current user (the nucleus of the
   ///  persistent access panel: the project list flags it "(you)" and the out-of-date
   ///  fix deep-links to "your role").</summary>
   public sealed record Member(string Acct, SharedMerge.Role Role, string Email, string Name, string Picture, bool You)
   {
      /// <summary>What a member card or a "who you last edited" chip names them: the
      ///  accounts service's <see cref="Name"/> when it has one, else that member's
      ///  <see cref="Email"/> — the same rule <see cref="SharedHistory.Edited"/> uses
      ///  to render the card history's attribution, so people-chips of one shared
      ///  project read consistently across the panel.</summary>
      public string ShownName => Name.Length > 0 ? Name : Email;

      /// <summary>Everyday vocabulary — the leftmost word of <see cref="ShownName"/>
      ///  when <see cref="Name"/> is available, so the access panel's role bar reads
      ///  "Alice's"/"Bob's" instead of an account identifier ("1234's"); falls back
      ///  to the whole <see cref="ShownName"/> only in the corner case a name is
      ///  somehow just whitespace.</summary>
      public string FirstName =>
         ShownName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
      ?? ShownName;
   }

   /// <summary>An invited-but-not-signed-in person this user manages — the
   ///  server's pending invite (a hashed, single-use, time-limited grant; lose
   ///  it and the person is gone until someone sends another).</summary>
   public sealed record Invitee(string Id, string Email, SharedMerge.Role Role, string At);

   /// <summary>A project's sharing link as the server shows it: promised while
   ///  on, gone the moment it's switched off.</summary>
   public sealed record Link(bool On, SharedMerge.Role Role, string Domain, string Url);

   /// <summary>One project off the server's project snapshot: what it is
   ///  (<see cref="Id"/>, <see cref="Name"/>, <see cref="Color"/>), your
   ///  <see cref="Role"/> on it, the <see cref="Owner"/>'s acct, the
   ///  <see cref="Members"/>, the project's <see cref="Rev"/> (the revision
   ///  counter the edit flow opens on and the server accepts or refuses edits
   ///  at), the <see cref="Shots"/> count when known, and whether the shared
   ///  copy still carries its <see cref="IncludeContext"/>.</summary>
   /// <remarks>Mirrors the server's <c>Shared.SnapshotMsg</c> /
   ///  <c>ShareProject.Projects</c>: the owner's list has the panel's extra
   ///  fields, an editor's list is just its own <see cref="Role"/> on each.
   ///  A missing or unreadable snapshot is no projects.</remarks>
   public sealed partial record Project(
      string Id,
      string Name,
      string Color,
      SharedMerge.Role Role,
      string Owner,
      IReadOnlyList<Member> Members,
      int Rev,
      int? Shots,
      bool IncludeContext,
      Link Link,
      IReadOnlyList<Invitee> Invites,
      string? DeletedAt,
      string? Icon)
   {
      /// <summary>Your entry in this project's <see cref="Members"/> list when
      ///  the server marked it with the snapshot's <c>you</c> flag — the one
      ///  row the access panel shows in the profile's normal colors with a
      ///  trailing "(you)", which the out-of-date fix paragraph links to too.
      ///  Null when nothing is marked: no flags at all on an old server's
      ///  snapshot, or no matching member (grown past the server's member
      ///  listing). The authority for "you" stays the server's <c>yours/</c> +
      ///  <c>Shared.IsYours</c> — this is only its echo back.</summary>
      public Member? You => Members.FirstOrDefault(m => m.You);
      /// <summary>
      /// When null, Follow passes null to SharedWork.ReadFollow instead of reading a saved value.
      /// </summary>
      public ProjectMe? Me { get; init; }
      /// <summary>Your local follow state for this shared project, if this member has
      ///  one. Scratch-backed (see <see cref="Me"/>), never the snapshot — the
      ///  server's params already carry the lab's shared truth, and each
      ///  member's follow is exactly one of them.</summary>
      public SharedWork.Follow Follow => SharedWork.ReadFollow(Me?.Follow);
      /// <summary>What this shared thing is: "feedback" when the user-feedback
      ///  account shared it (the lab's catalog snapshot ORs the project's list,
      ///  <c>Shared.KindOf</c>, with the reserved UUID list — so an older lab, or
      ///  a fresh share the list picks up only on reload, still reads right), else
      ///  unset — a user's own project, which the access panel has always meant.</summary>
      public string? Kind { get; init; }
      public FeedbackInfo? Feedback { get; init; }
      /// <summary>Whether this is the user-feedback project — by the lab's kind, or
      ///  by its fixed UUID ("I shared feedback from that member's own panel"
      ///  names the one the state machine watches).</summary>
      public bool IsFeedback => Kind == "feedback" || SharedProjects.IsFeedback(Id);
   }

   /// <summary>
   /// Writes the five work keys into the caller's object; LoadWork reads back exactly these names,
   /// so renaming one here without renaming it there loses that state on the next load.
   /// </summary>
   private void SaveWork(JsonObject o)
   {
      var f = new JsonObject();
      foreach (var (id, to) in filters) f[id] = to;
      o["filters"] = f;
      var w = new JsonObject();
      foreach (var (id, acct) in who) w[id] = acct;
      o["who"] = w;
      // Stored under "told2"; LoadWork reads the same key through Ints.
      o["told2"] = IntsJson(toldUpTo);
      // The explicit JsonNode cast gives the array its element type; each string becomes one JSON
      // string value.
      o["draftsIn"] = new JsonArray(draftsIn.Select(x => (JsonNode)x).ToArray());
      o["drafts"] = new JsonArray(drafts.Select(x => (JsonNode)x).ToArray());
      // SaveFresh writes into the same object, so its keys share one namespace with the five
      // above, and a clash would overwrite one of them.
      SaveFresh(o);
   }

   /// <summary>What <see cref="SaveWork"/> wrote, read back: each project's
   ///  rail filters, how far each was told, the projects that start shots as
   ///  drafts and the drafts waiting here.</summary>
   private void LoadWork(JsonObject o)
   {
      // A missing or non-object "filters" reads as empty, and null values are skipped rather than
      // stored.
      foreach (var (id, to) in o["filters"] as JsonObject ?? [])
         if ((string?)to is { } raw) filters[id] = raw;
      foreach (var (id, acct) in o["who"] as JsonObject ?? [])
         if ((string?)acct is { } whose) who[id] = whose;
      // Existing entries in filters, who and toldUpTo are overwritten only where the saved object
      // has the same id; nothing here clears them first.
      Ints(o["told2"], toldUpTo);
      // AddRange appends to whatever draftsIn and drafts already hold, so loading twice into the
      // same instance repeats entries; null array elements are dropped by OfType.
      draftsIn.AddRange((o["draftsIn"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>());
      drafts.AddRange((o["drafts"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>());
      // Runs after the work keys, mirroring the order in SaveWork.
      LoadFresh(o);
   }

   /// <summary>
   /// Compared with the default string comparer, so the ids must match exactly, case included.
   /// </summary>
   public static readonly IReadOnlySet<string> FeedbackIDs =
      new HashSet<string> { "fbpublic00000000", "fbstaging0000000" };

   /// <summary>
   /// A 32-character run of the letter 'b', built once when the type is first used.
   /// </summary>
   public static readonly string FeedbackTeam = new('b', 32);

   public static readonly TimeSpan LimitHold = TimeSpan.FromHours(1);
}
