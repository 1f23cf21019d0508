using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using TormeTec.App.Capture;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.App.Projects;
using TormeTec.App.Sync;
using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Projects.Shared;

/// The app's end of shared projects: one SharedProjects per account, wired here.
internal static class Sharing
{
    /// The store's host for one profile: trashes, places and burns shots in that profile's history.
    private sealed class Host(string root) : IProjectsHost
    {
        public string HistoryFolder => Path.Combine(root, "History");

        /// True while the profile this host was made for is still the open one.
        private bool Current =>
            string.Equals(Recents.ProfileRoot, root, StringComparison.OrdinalIgnoreCase);

        public static bool Inline { get; set; }

        /// Set while the host itself trashes a shot, so the Recents hooks don't hand it back to the store.
        [ThreadStatic] public static bool Quiet;

        public void Trash(string id) => Sharing.OnMain(() =>
        {
            // A bad id or a profile that is no longer open is dropped without a word, unlike Put,
            // which throws.
            if (!SafeName.Id(id) || !Current) return;
            // Both flags stay set only for the Recents.Trash call, so the EntryTrashed hook does
            // not hand the same id back to the store as a fresh delete. They are thread-static, so
            // they cover only hooks raised on this thread during that call.
            Quiet = true; SyncHost.Quiet = true;
            try { Recents.Trash(id); }
            finally { Quiet = false; SyncHost.Quiet = false; }
        });

        /// REFUSES A NON-PLAIN NAME, and a profile that is no longer the open one.
        public void Put(string dir, string id)
        {
            if (!SafeName.Id(id)) throw new IOException("not a plain shot id");
            // Throwing fails the round instead of moving a shot into another profile's history.
            // The root was fixed when this host was made.
            if (!Current) throw new IOException("the account changed during the round");
            string target = Path.Combine(HistoryFolder, id);
            // A folder already holding this id is replaced whole, because Directory.Move fails
            // when the target exists.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            // Move needs the parent folder to exist; this does nothing when it already does.
            Directory.CreateDirectory(HistoryFolder);
            Directory.Move(dir, target);
        }

        public byte[] Burn(byte[] png, Shot shot, Markup markup, double pixelScale) =>
            Burner.Burn(png, shot, markup, pixelScale);

        /// Tells every open canvas which shots changed, then the rest of the app.
        public void Changed(IReadOnlyList<string> ids, IReadOnlyList<string> closing) =>
            Sharing.OnMain(() =>
            {
                if (!Current) return;
                // Under Inline, and when no ids are given, canvases are skipped; the app-wide
                // event still fires.
                if (!Inline && ids.Count > 0)
                    foreach (var w in Application.Current?.Windows.OfType<CanvasWindow>().ToList() ?? new())
                        w.SyncChanged(ids);
                Sharing.Changed?.Invoke(ids);
            });
    }

    public static SharedProjects? Store { get; private set; }
    public static event Action<IReadOnlyList<string>>? Changed;

    public static event Action<SharedProjects.Invitation>? Invited;

    /// A project's hidden marks changed.
    public static event Action? HiddenChanged;
    public static event Action? SeenChanged;

    /// The mailbox connection the projects hear each other's news on.
    public static LiveClient Live { get; } = new LiveClient();

    /// The token the store and the mailbox use. By default the signed-in account's own saved
    /// token, read only at that moment. Tests bind this — `null` is signed out.
    public static Func<string?> Token { get; set; } = () => SafeToken();

    private static string? SafeToken()
    {
        // Only file and decryption failures count as signed out; any other exception propagates.
        try { return TokenStore.Read(Recents.ProfileRoot); }
        catch (Exception e) when (e is IOException or CryptographicException) { return null; }
    }

    /// The transport behind a store. Tests bind this to one pointed at a local service. The default
    /// under `--autopilot` is a transport that refuses every call, so the suite can never slip into
    /// the shipped default server.
    public static Func<string, ISyncTransport> MakeTransport { get; set; } = _ =>
        SelfCheck
            ? new Refusing()
            : new HttpSyncTransport(
                Environment.GetEnvironmentVariable("TORMETEC_PROJECTS_URL")
                ?? "https://projects.example/v1/projects");

    /// The testing transport: refuses every call. A `--autopilot` process that never binds a
    /// transport is then SAFE BY CONSTRUCTION — its rounds fail locally instead of speaking to the
    /// live account.
    private sealed class Refusing : ISyncTransport
    {
        /// <summary>
        /// A 503 with an error body, so the store handles it as a server refusal.
        /// </summary>
        public Task<(int Status, JsonObject Body)> Call(JsonObject body) =>
            Task.FromResult((503, new JsonObject { ["error"] = "self-check" }));

        public Task<byte[]> Get(string url) =>
            Task.FromException<byte[]>(new HttpRequestException("self-check"));

        public Task<int> Put(string url, IReadOnlyDictionary<string, string> headers, byte[] data) =>
            Task.FromResult(503);
    }

    /// <summary>
    /// Matches only this exact argument, anywhere on the command line.
    /// </summary>
    private static readonly bool SelfCheck =
        Environment.GetCommandLineArgs().Contains("--autopilot");

    /// Whether the timers run. Off under `--autopilot` and in tests.
    public static bool Timed { get; set; } = !SelfCheck;

    private static DateTime lastPing = DateTime.MinValue;

    /// Away: no canvas shown, or no input for longer than IdleAway.
    public static Func<bool> IsAway { get; set; } = () =>
        Application.Current is not { } app
        || !app.Windows.OfType<CanvasWindow>().Any(w => w.IsVisible)
        || App.IdleTime().TotalSeconds > IdleAway;

    public static bool On => Store is not null && Store.IsSignedIn;

    /// Wires the signed-in account's store, its mailbox and its timers.
    public static void Restart()
    {
        // The timers stop and the mailbox closes before the old store is dropped, so no round or
        // message lands on a store being replaced.
        Stop();
        Live.Close();
        Store = null;
        if (!Accounts.Available) { Changed?.Invoke([]); return; }
        string? token = Token();
        // The token is read once here. The store and the mailbox both keep this value until the
        // next Restart. When signed out it is null, which the default MakeTransport ignores.
        Store = new SharedProjects(Path.Combine(Recents.ProfileRoot, "Projects", "state.json"),
            MakeTransport(token!), new Host(Recents.ProfileRoot), () => token)
        {
            Log = AppLog.Write,
            Offers = Timed,
            // TESTING NEVER WRITES THE SHARED ROOT.
            Pause = SelfCheck ? new ServerPause() : ServerPause.Shared,
            Allowance = SelfCheck ? new UploadAllowance() : UploadAllowance.Shared,
        };
        // Limits changed: the rail refreshes.
        Store.LimitsChanged += () => OnMain(() => Changed?.Invoke([]));
        Store.Invited += i => OnMain(() => Invited?.Invoke(i));
        // Work read somewhere else: the rail badge refreshes.
        Store.SeenChanged += () => OnMain(() => SeenChanged?.Invoke());
        // The server refused taking shots back out of a project: they are filed back and the
        // member is told.
        Store.MoveRefused += (names, project) => OnMain(() =>
        {
            ShelfStore.File(names, null);
            Capsule.Show(names.Count == 1
                ? $"Couldn’t move the shot: {project} kept it. Only who added it, or the owner, can take it out."
                : $"Couldn’t move {names.Count} shots: {project} kept them. Only who added a shot, or the owner, can take it out.");
            Changed?.Invoke([]);
        });
        HookWork(Store);
        HookTogether(Store);
        // The mailbox uses the same token as the transport.
        Live.Token = () => token;
        Live.Url = () =>
        {
            string? pinned = Environment.GetEnvironmentVariable("TORMETEC_LIVE_URL");
            if (pinned is not null) return new Uri(pinned);
            // Otherwise the URL the sync client published; none means no mailbox.
            string? published = Syncing.Client?.LiveUrl;
            return published is not null && Uri.TryCreate(published, UriKind.Absolute, out var live)
                ? live : null;
        };
        Live.Post = a => OnMain(a);
        Live.Log = AppLog.Write;
        // The Recents and Live hooks are attached once per process. They read Store when called,
        // so they follow every later Restart.
        if (!hooked)
        {
            hooked = true;
            HookLive();
            Recents.EntrySaved += id =>
            {
                // A round is asked for only when the store answers true.
                if (!Host.Quiet && Store?.Saved(id, Recents.ShelfName(id)) == true) Nudge(2);
            };
            Recents.EntryTrashed += id =>
            {
                if (!Host.Quiet && Store?.Deleted(id) == true) Nudge(1);
            };
            Recents.EntryBack += id =>
            {
                if (!Host.Quiet && Store?.Saved(id, Recents.ShelfName(id)) == true) Nudge(1);
            };
        }
        Changed?.Invoke([]);
        // The timers run only with a running WPF application and a signed-in store.
        if (!Timed || !On || Application.Current is null) return;
        // This tick only checks whether a ping is due; the spacing is decided in Tick.
        tick = new() { Interval = TimeSpan.FromSeconds(2) };
        tick.Tick += (_, _) => Tick();
        tick.Start();
        keepAlive = new() { Interval = TimeSpan.FromMinutes(4) };
        keepAlive.Tick += (_, _) => Live.KeepAlive();
        keepAlive.Start();
        // The first round after a launch waits a spread-out moment more.
        Nudge(2 + (launched ? 0 : ServerPause.LaunchSpread().TotalSeconds));
        launched = true;
    }

    public static void Stop()
    {
        tick?.Stop(); soon?.Stop(); keepAlive?.Stop();
        keepAlive = null; soon = null; tick = null;
    }

    private static DispatcherTimer? tick, soon, keepAlive;
    private static bool hooked, launched;

    /// Rounds in a row that asked to run again soon — each one backs the next retry off.
    private static int againInRow;

    /// Seconds of no input after which the app counts as away, even with a canvas shown.
    public const double IdleAway = 300;

    private static void Tick()
    {
        var s = Store;
        if (s is null || !s.IsSignedIn) return;
        Live.Tick();
        // Checks come every 5 s while a window is active, 30 s otherwise, a minute with no projects.
        bool active = Application.Current?.Windows.OfType<Window>().Any(w => w.IsActive) == true;
        // With no projects, for example, a ping goes out at most once every 60 s, however often
        // the 2 s timer fires.
        double wait = s.Projects.Count == 0 ? 60 : active ? 5 : 30;
        if ((DateTime.UtcNow - lastPing).TotalSeconds < wait) return;
        // The time is set before the ping returns, so a slow ping is not repeated on the next 2 s
        // tick.
        lastPing = DateTime.UtcNow;
        _ = PingThenRun(s);
    }

    /// Asks the server whether there is work; a yes runs a round at once. An error is logged and
    /// the next check still comes.
    private static async Task PingThenRun(SharedProjects s)
    {
        try
        {
            // A ping that answers after a Restart does not start a round for the new store.
            if (await s.Ping() && Store == s) Nudge(0);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            AppLog.Write($"projects: the ping stopped ({e.GetType().Name}: {e.Message})");
        }
    }

    /// Requests a round soon — repeated calls never stack up turns.
    public static void Nudge(double seconds)
    {
        if (!Timed || Application.Current is null || Store is null) return;
        // Any pending request is replaced, so only the latest wait counts.
        soon?.Stop();
        // The floor keeps zero or negative waits from reaching DispatcherTimer, which throws on a
        // negative interval. For example, -3 becomes 0.05 s.
        soon = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(seconds, 0.05)) };
        soon.Tick += async (_, _) =>
        {
            // DispatcherTimer repeats; stopping it makes each nudge a single round.
            soon?.Stop();
            var s = Store;
            if (s is null) return;
            try { await s.Run(); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // A BROKEN ROUND IS LOGGED AND THE NEXT ONE STILL COMES.
                AppLog.Write($"projects: the round stopped ({e.GetType().Name}: {e.Message})");
                Reports.StoreCaught(e, "shared round");
                // No follow-up is scheduled; later rounds come from the pings or other nudges.
                return;
            }
            // A Restart during the round leaves the old store without any follow-up.
            if (Store != s) return;
            // THE SERVER SAID HOW LONG ITS LIMIT LASTS — ask for nothing sooner than the end of it.
            if (s.Pause.Paused) { againInRow = 0; Nudge(s.Pause.Left.TotalSeconds + 0.1); return; }
            // Work left over asks again, backing off with each such round in a row.
            if (s.AgainSoon) Nudge(ServerPause.Again(againInRow = againInRow + 1).TotalSeconds);
            else againInRow = 0;
        };
        soon.Start();
    }

    /// Runs on the UI thread: at once when already there (or inline under test), else posted.
    public static void OnMain(Action a)
    {
        var d = (Application.Current as DispatcherObject)?.Dispatcher;
        // With no dispatcher, or under Inline, the action runs on the calling thread.
        if (d is null || d.CheckAccess() || Host.Inline) a();
        else d.BeginInvoke(a);
    }

    // ── What the app knows, shaped for the views ──────────────────────────────

    public static bool IsShared(string project) => project is not null && Store?.IsShared(project) == true;

    /// Which project, if any, this shot was put into.
    public static string? ProjectOfShot(string name) => name is null ? null : Store?.ProjectOfShot(name);

    /// The project a copy of these entries goes to — the store's call, given their shelf names and
    /// the open shelf.
    public static string? ProjectForCopy(IEnumerable<string> entryIds) =>
        Store?.ProjectForCopy(entryIds.Select(Recents.ShelfName).OfType<string>(), ShelfStore.Current);

    /// A copied shot came from the project's shelf — the store marks it, and the rail refreshes.
    public static void Carry(string entryId, string project)
    {
        if (Store is not { } s || Recents.ShelfName(entryId) is not { } name) return;
        if (s.Carry(name, project, entryId)) Nudge(1);
        // The views refresh even when the store had nothing new to push.
        Changed?.Invoke([entryId]);
    }

    /// Whether a combine may remove this entry — true unless the store says its shot must stay.
    public static bool CombineMayRemove(string entryId)
    {
        if (Store is not { } s || Recents.ShelfName(entryId) is not { } name) return true;
        return s.CombineMayRemove(name);
    }

    /// What the project's empty state says — the shared layer's own rule.
    public static string? EmptyLine(string project)
    {
        if (SharedProjects.IsFeedback(project))
            return TormeTec.Core.FeedbackWords.EmptyLine(On, Store?.ProjectById(project) is not null,
                Store?.IsFeedbackTeam == true);
        var p = Store?.ProjectById(project);
        // An unknown or deleted project has no empty line.
        if (p is not { DeletedAt: null }) return null;
        var live = Recents.Entries().Select(e => Recents.ShelfName(e)).OfType<string>().ToHashSet();
        // p came from Store, so Store is set here.
        var (hiddenHere, hiddenElsewhere) = Store!.HiddenHere(project, ShelfStore.Archived, live);
        return SharedEntryRules.EmptyLine(p.Name, SharedMerge.CanAdd(p.Role), hiddenHere, hiddenElsewhere);
    }

    /// The project's unread count in the rail.
    public static int Notifications(string project) => Store?.Notifications(project, InRail()) ?? 0;

    /// Which entries the rail shows: not archived, not trashed, still on disk.
    private static Func<string, SharedProjects.Entry, bool> InRail()
    {
        var archived = ShelfStore.Archived;
        var trashed = Recents.TrashItems();
        return (id, e) =>
        {
            string? name = Recents.ShelfName(id);
            // An entry with no shelf name never counts as archived.
            return (name is null || !archived.Contains(name)) && !trashed.ContainsKey(id)
                && Directory.Exists(Path.Combine(Recents.Folder, id));
        };
    }

    /// The rail badge's feedback count.
    public static int FeedbackBadge() => On && Store is { } s ? s.FeedbackBadge(InRail()) : 0;

    /// The store's names, empty while there is no store.
    public static IReadOnlyDictionary<string, string> Names => Store?.Names ?? new Dictionary<string, string>();

    /// Whether the store keeps this entry out; a store caught mid-change counts as keeping it out.
    public static bool KeptOut(string id)
    {
        // Only these three exceptions count as the store being mid-change. They answer "kept out";
        // any other exception propagates.
        try { return Store?.KeptOut(id, Recents.ShelfName(id)) == true; }
        catch (Exception e) when (e is InvalidOperationException or IndexOutOfRangeException or NullReferenceException)
        {
            return true;
        }
    }

    /// A shot captured while a shared project's shelf is open goes into that project. Returns the
    /// project, or null when none is open.
    public static SharedProjects.Project? Captured(string id)
    {
        // Only a capture taken while the shots view of a shared project's shelf is open is added.
        if (Store is not { } s || !On || ShelfStore.Showing != ShelfStore.View.Shots
            || ShelfStore.Current is not { } open || !s.IsShared(open)
            || Recents.ShelfName(id) is not { } name) return null;
        s.Captured(name, open);
        s.Saved(id, name);
        NudgeAfterUndo();
        return s.ProjectById(open);
    }

    /// Pushes the store's work once the undo window after a capture has passed.
    public static void NudgeAfterUndo()
    {
        if (!Timed || Application.Current is null) return;
        // Each call makes its own timer, so two captures push twice.
        var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6.3) };
        wait.Tick += (_, _) =>
        {
            wait.Stop();
            Store?.PushNow();
        };
        wait.Start();
    }

    /// The accounts whose marks are hidden in this project.
    public static HashSet<string> Hidden(string project) =>
        Prefs.Strings("projects.hiddenMarks." + project).ToHashSet();

    public static void SetHidden(string acct, bool hidden, string project)
    {
        var marks = Hidden(project);
        if (hidden) marks.Add(acct);
        else marks.Remove(acct);
        // Ordinal order keeps the saved list the same for the same accounts.
        Prefs.SetStrings("projects.hiddenMarks." + project, marks.OrderBy(a => a, StringComparer.Ordinal).ToList());
        HiddenChanged?.Invoke();
    }

    /// Each account's ink across every project's team.
    public static Dictionary<string, int> Inks() =>
        Faces.Inks((Store?.Projects ?? Array.Empty<SharedProjects.Project>())
            .Select(p => new Faces.Team(p.Owner, p.Members.Select(m => m.Acct).ToList())));

    /// An account's colour: its ink from the palette, else a colour of its own.
    public static SKColor ColorOf(string acct) =>
        Inks().TryGetValue(acct, out int ink)
            ? Canvas.Style.Palette[ink]
            : new SKColor(Faces.ColorOf(acct) | 0xFF000000u);

    /// Under test the timers stay off.
    public static void ForTest(bool on) => Timed = !on && !SelfCheck;

    private static void HookLive()
    {
        Live.IsAway = () => IsAway();
        Live.ProjectHeard += news => Store?.Heard(news);
    }

    private static void HookTogether(SharedProjects s)
    {
        s.SayChanged = pid => Live.SayProjectChanged(pid);
        s.SayShot = (pid, name, size, gone) => Live.SayShotComing(pid, name, size, gone);
        s.ShotSize = ShotSize;
        // Posted to the UI thread because a DispatcherTimer ticks on the dispatcher of the thread
        // that made it.
        s.Later = (wait, work) => OnMain(() =>
        {
            if (Application.Current is null) return;
            var timer = new DispatcherTimer { Interval = wait };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // The work is dropped when the store was replaced during the wait.
                if (Store == s) work();
            };
            timer.Start();
        });
        s.WantsRound = seconds => OnMain(() => Nudge(seconds));
        s.Listed += () => OnMain(JoinSheet.DropAnswered);
    }

    /// The size of a shot open in any canvas, by its name.
    private static Sz? ShotSize(string name)
    {
        foreach (var w in Application.Current?.Windows.OfType<CanvasWindow>() ?? Array.Empty<CanvasWindow>())
            foreach (var shot in w.Controller.Markup.Shots)
                if (Markup.Uuid(shot.Id) == name) return shot.ImageSize;
        return null;
    }

    public static void CanvasOpenedOrClosed() =>
        Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Live.RefreshAway()));

    /// Marks the project's rail as seen; returns what the store counted.
    public static int SeeRail(string project)
    {
        if (Store is not { } s || project is null || !s.IsShared(project)
            || ShelfStore.Showing != ShelfStore.View.Shots) return 0;
        return s.ViewedInRail(project, InRail());
    }

    /// The shots on their way into the open shared project.
    public static IReadOnlyList<SharedProjects.Coming> ComingHere()
    {
        if (Store is not { } s || ShelfStore.Showing != ShelfStore.View.Shots
            || ShelfStore.Current is not { } open || !s.IsShared(open)) return Array.Empty<SharedProjects.Coming>();
        return s.ComingShots(open);
    }

    public static bool Passes(string name, string project) => Store?.Passes(name, project) ?? true;

    private static void HookWork(SharedProjects s)
    {
        s.Notices += (list, p) => OnMain(() => SharedNotices.Post(list, p));
        s.WaitingIcons = () => ProjectImages.Stored;
        s.IconSettled = ProjectImages.Forget;
        s.IconUp = (project, data, sha) => OnMain(() =>
        {
            SharedIcons.Keep(sha, data);
            ProjectImages.Announce(project);
        });
    }

    /// Opens a shared entry: its project's shelf, then the entry in the last canvas or a new one.
    public static void OpenShared(string entry)
    {
        if (Store?.Entries.GetValueOrDefault(entry) is not { } found) return;
        ShelfStore.Current = found.Project;
        ShelfStore.Showing = ShelfStore.View.Shots;
        // The last canvas in Application.Windows order is reused; a new one opens only when none
        // exists.
        var window = Application.Current?.Windows.OfType<CanvasWindow>().LastOrDefault();
        if (window is not null)
        {
            window.OpenEntry(entry);
            window.Activate();
            return;
        }
        CaptureSession.OpenEntry(entry, true);
    }
}
