/*
 * Tests a project shared by two people. Each person gets a `SharedProjects` store with its own
 * host folder under one temp root, and both stores talk to the same `server` object. Nothing moves
 * between the two people until each store's `Run` is awaited, so the order of the `Run` calls in
 * each test matters. The later tests call the static helpers directly, with no server: mention
 * typing, mention routing, tags, invite rows and people ranking.
 */
using System.Text.Json.Nodes;

namespace TormeTec.Core.Tests;

/// <summary>Core job 6: a shared project between two people, through the projects service's stand-in.</summary>
public class SharedProjectsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test and calls `Dispose` after it, so each
    /// test gets a fresh temp root and a fresh server.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("tormetec-projects").FullName;
    readonly ProjectsStandIn server = new();

    public void Dispose() => Directory.Delete(root, true);

    (SharedProjects Store, Host Host, string Acct) Person(string name, string email)
    {
        // Registers the account on the server first: the token it returns is captured by the
        // lambda handed to the store, and the store keeps its state file at
        // root/name/Projects/state.json.
        var token = server.Account(name, email);
        var host = new Host(Path.Combine(root, name));
        var store = new SharedProjects(Path.Combine(root, name, "Projects", "state.json"), server.For(token), host, () => token);
        return (store, host, server.AcctOf(name));
    }

    [Fact]
    public async Task CreateInviteJoinShareCommentAndSetAStatus()
    {
        // Both people are set up against the same server, each with a separate history folder, so
        // a shot can only reach the second person by going through the server.
        var (allon, allonHost, allonAcct) = Person("Allon", "allon@example.com");
        var (dina, dinaHost, dinaAcct) = Person("Dina", "dina@studio.example");

        var project = await allon.Create("Checkout");
        await allon.Invite(project!.Id, ["dina@studio.example"], "");
        // The join code is taken from the URL of the last mail the server recorded, which here is
        // the invite sent just before; the `!` states that this URL must yield a code.
        var joined = await dina.Join(SharedMerge.JoinCode(server.Mail.Last().url)!);
        Assert.Equal(project.Id, joined?.Id);
        // The creator's store learns about the new member only on its own `Run`, which brings the
        // member count to two.
        await allon.Run();
        Assert.Equal(2, allon.ProjectById(project.Id)!.Members.Count);

        var entry = "20261126-080000-E1";
        var folder = Path.Combine(allonHost.HistoryFolder, entry);
        Directory.CreateDirectory(folder);
        // The entry folder and a minimal canvas.json are written straight to disk, as a capture
        // would leave them, before `Add` links the entry to the project.
        File.WriteAllText(Path.Combine(folder, "canvas.json"), "{\"markup\":{\"unit\":1,\"items\":[],\"shots\":[]},\"pixelScale\":2,\"created\":800000000}");
        allon.Add([(entry, "shot-one")], project.Id);
        // The creator's `Run` must come first so the entry is on the server before the second
        // person's `Run` pulls it; `ByOf` then names the uploader's account.
        await allon.Run();
        await dina.Run();
        Assert.True(File.Exists(Path.Combine(dinaHost.HistoryFolder, entry, "canvas.json")));
        Assert.Equal(allonAcct, dina.ByOf(entry)?.Acct);

        await allon.AddComment(entry, "@Dina please look");
        // The mention written in the comment text is resolved to the second person's account id
        // when the comment is added.
        Assert.Equal([dinaAcct], allon.CommentsOf(entry).Last().Mentions);
        await dina.Run();
        // After its `Run`, the receiving store counts one unread comment on the entry and records
        // a comment notice that carries its own account among the mentions.
        Assert.Equal(1, dina.Unread(entry));
        Assert.Contains(dina.ToldForTest, n => n.Kind == SharedWork.EventKind.Comment && n.Mentions!.Contains(dinaAcct));

        // `Call` sends a raw operation by name with a JSON body, as the app would. The status set
        // by the second person reaches the creator's `Entries` only after the creator's next
        // `Run`.
        await dina.Call("setStatus", new JsonObject { ["project"] = project.Id, ["entry"] = entry, ["status"] = SharedWork.Status.Progress.Raw(), ["assignee"] = allonAcct });
        await allon.Run();
        Assert.Equal(new SharedWork.Shot(SharedWork.Status.Progress, allonAcct, allonAcct), allon.Entries[entry].Work);

        // What was told once is not told again after a restart.
        var again = new SharedProjects(Path.Combine(root, "Allon", "Projects", "state.json"), server.For(server.Account("Allon", "allon@example.com")), allonHost, () => null);
        // A second store is opened over the same state file, with a token lambda that returns null
        // and no `Run`, so the single comment it holds must come from what the first store saved
        // to disk.
        Assert.Single(again.CommentsOf(entry));
    }

    [Fact]
    public async Task ACaptureWaitsOutItsUndoWindowBeforeItGoesUp()
    {
        var (allon, allonHost, _) = Person("Allon", "allon@example.com");
        var project = await allon.Create("Checkout");
        var now = DateTime.UtcNow;
        // `Now` is replaced with a closure over the local `now`, so moving that variable later in
        // the test moves the store's clock.
        allon.Now = () => now;
        var entry = "20261126-090000-E2";
        Directory.CreateDirectory(Path.Combine(allonHost.HistoryFolder, entry));
        File.WriteAllText(Path.Combine(allonHost.HistoryFolder, entry, "canvas.json"), "{\"markup\":{\"unit\":1,\"items\":[],\"shots\":[]},\"pixelScale\":2,\"created\":800000000}");
        allon.Captured("shot-two", project!.Id);
        allon.Saved(entry, "shot-two");

        await allon.Run();
        // `Rev` stays 0 because the capture is still inside its undo window, so the first `Run`
        // does not upload it.
        Assert.Equal(0, allon.Entries[entry].Rev);

        // The clock moves one second past `UndoSeconds`, so the next `Run` uploads the entry and
        // it gets a revision above zero.
        now = now.AddSeconds(SharedProjects.UndoSeconds + 1);
        await allon.Run();
        Assert.True(allon.Entries[entry].Rev > 0);
    }

    [Fact]
    public void MentionsAreTypedAndCompletedByName()
    {
        // The word after a trailing @ is returned while it is being typed. An @ inside a word, as
        // in an email address, gives null.
        Assert.Equal("Di", SharedWork.TypingMention("Thanks @Di"));
        Assert.Null(SharedWork.TypingMention("mail a@b"));
        // Completion replaces the partial word with the first word of the person's name and adds a
        // space, so "@Di" becomes "@Dina ".
        Assert.Equal("Thanks @Dina ", SharedWork.Complete("Thanks @Di", new SharedWork.Person("a", "Dina Levi", "d@x", "")));
    }

    [Fact]
    public void OnlyAMentionOfYouIsToldInTheApp()
    {
        // A comment that mentions the current account goes to an in-app toast while the app is
        // active and to a system alert while it is not, unless alerts are not allowed. A mention
        // of someone else, or a status event, goes to the system route even while the app is
        // active.
        Assert.Equal(MentionRoute.Where.Toast, MentionRoute.Of(SharedWork.EventKind.Comment, ["me"], "me", appActive: true));
        Assert.Equal(MentionRoute.Where.System, MentionRoute.Of(SharedWork.EventKind.Comment, ["me"], "me", appActive: false));
        Assert.Equal(MentionRoute.Where.Toast, MentionRoute.Of(SharedWork.EventKind.Comment, ["me"], "me", false, alertsAllowed: false));
        Assert.Equal(MentionRoute.Where.System, MentionRoute.Of(SharedWork.EventKind.Comment, ["you"], "me", true));
        Assert.Equal(MentionRoute.Where.System, MentionRoute.Of(SharedWork.EventKind.Status, ["me"], "me", true));
    }

    [Fact]
    public void TagsInvitesAndPeopleAreReadFromWhatIsTyped()
    {
        // The full stop after the tag is not part of it, and the email address yields no tag.
        // `Common` keeps the first spelling when "#ui" and "#UI" both appear, and it also keeps
        // "@dana", which appears in only one of the texts.
        Assert.Equal(["@dina", "#bug-42"], CommentTags.Tags("ask @dina about #bug-42. mail a@b.c").Select(t => t.Text));
        Assert.Equal(["#ui", "@dana"], CommentTags.Common(["#ui @dana", "#UI later"]));

        // Emails are lowercased, and a "Name <email>" value is split into a name and an address.
        // The third row repeats an email already listed, so it is dropped without being reported
        // as a problem. Rows 3 (no email) and 4 (not an email) are reported by their zero-based
        // index.
        var parsed = InviteRows.Parse([new("Dina", "DINA@studio.example"), new("", "Dana Levi <dana@x.example>"),
            new("Dup", "dina@studio.example"), new("Noam", ""), new("", "not-an-email")]);
        Assert.Equal([new InviteRows.Invitee("Dina", "dina@studio.example"), new InviteRows.Invitee("Dana Levi", "dana@x.example")], parsed.Invitees);
        Assert.Equal([3, 4], parsed.Problems.Keys.Order());

        var people = new[] { new PeopleMatch.Person("Dina Levi", "dina@studio.example"), new PeopleMatch.Person("Ari", "levi.ari@x.example", Count: 3) };
        // One person matches "levi" by name and the other only through the email, and the name
        // match ranks first even though the other person has a `Count` of 3. The set passed as the
        // third argument removes people by email, which leaves nothing.
        Assert.Equal(["Dina Levi", "Ari"], PeopleMatch.Rank("levi", people).Select(p => p.Name));
        Assert.Empty(PeopleMatch.Rank("levi", people, new HashSet<string> { "dina@studio.example", "levi.ari@x.example" }));
    }

    public sealed class Host(string root) : IProjectsHost
    {
        public string HistoryFolder => Path.Combine(root, "History");
        public void Trash(string id) { var d = Path.Combine(HistoryFolder, id); if (Directory.Exists(d)) Directory.Delete(d, true); }
        /// <summary>
        /// `Put` deletes any existing folder for the id before it moves the incoming folder into
        /// place, so an entry that is received again replaces the old copy.
        /// </summary>
        public void Put(string dir, string id) { var at = Path.Combine(HistoryFolder, id); if (Directory.Exists(at)) Directory.Delete(at, true); Directory.CreateDirectory(HistoryFolder); Directory.Move(dir, at); }
        /// <summary>
        /// Returns null in every case.
        /// </summary>
        public byte[]? Burn(byte[] png, Shot shot, Markup markup, double pixelScale) => null;
        public void Changed(IReadOnlyList<string> ids, IReadOnlyList<string> closing) { }
    }
}
