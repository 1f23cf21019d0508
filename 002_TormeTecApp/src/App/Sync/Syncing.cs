using System.Linq;
using System.Windows;
using System.Windows.Threading;
using TormeTec.Core;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.App.Share;
using TormeTec.App.Capture;

namespace TormeTec.App.Sync;

/// <summary>
/// The running client — one for the whole app, built from the active profile. It loads the
/// live copy's save at ours, reports a save and a delete, and waits for the server's reply on
/// a delay. Work stops between beats. Re-made when the profile changes.
/// </summary>
static class Syncing
{
    /// <summary>
    /// Every timer is rebuilt by Restart and dropped by Stop; soon is also replaced by each Nudge.
    /// </summary>
    static DispatcherTimer? every, soon, live;
    static bool hooked;
    static bool launched;

    /// <summary>A beat asks for another at once — how a backlog drains. A run of those stops at a cap, on
    /// another's schedule: without it two followers keep a beat while they each refuse the other's.</summary>
    static int againInRow;

    /// <summary>The time-only pulls a beat in ten times does anyway — when it next rebuilds.</summary>
    static DateTime nextFull;

    public static SyncClient? Client { get; private set; }
    public static string MacId => Prefs.SyncMacId;
    public static string MachineName => Environment.MachineName;
    public static string MachineModel => "Windows";

    /// <summary>A change a beat made here — the picture, plan, settings and folder lists redraw.</summary>
    public static event Action? Changed;

    /// <summary>The device list or a name changed — only the Devices manager cares.</summary>
    public static event Action? DevicesChanged;

    /// <summary>A round learned a shot was taken away elsewhere — a window on one is told and asks.</summary>
    public static event Action<IReadOnlyList<string>, string>? ArchivedElsewhere;

    /// <summary>The app's start of sync, called once at launch: the accounts on this computer are read, the
    /// history points at the one in use, and sync (over <see cref="MakeTransport"/>, with <see cref="SyncHost"/>
    /// reaching the open windows), shared projects and plans start under it.</summary>
    public static void Start() => Accounts.Load();

    public static void Restart()
    {
        // The old timers stop before the new client exists, so no tick of theirs starts a round
        // against it.
        Stop();
        var root = Recents.ProfileRoot;
        Client = new SyncClient(MacId, Path.Combine(root, "Sync", "state.json"), MakeTransport(), new SyncHost(root),
            () => TokenStore.Read(root), token => TokenStore.Write(root, token))
        {
            Log = AppLog.Write,
            KeptOut = Projects.Shared.Sharing.KeptOut,
            ThisName = MachineName, ThisModel = MachineModel,
            NudgeAsked = seconds => OnMain(() => Nudge(seconds)),
            Pause = SelfCheck ? new ServerPause() : ServerPause.Shared,
            Allowance = SelfCheck ? new UploadAllowance() : UploadAllowance.Shared,
        };
        UploadAllowance.Shared.Clear();
        Client.StatusChanged += () => OnMain(() => Changed?.Invoke());
        Client.DevicesChanged += () => OnMain(() => { Changed?.Invoke(); DevicesChanged?.Invoke(); });
        Client.ArchivedElsewhere += (names, from) => OnMain(() => ArchivedElsewhere?.Invoke(names, from));
        // These handlers live for the whole process and read Client when they fire, so they follow
        // each new client without being added again. The client's own events above are wired
        // afresh for each new client.
        if (!hooked)
        {
            hooked = true;
            UploadAllowance.Shared.Changed += () => OnMain(() => Changed?.Invoke());
            // Quiet is set while a reconcile trashes a shot, so that change is not reported back
            // to the server as a delete.
            Recents.EntrySaved += id => { if (!SyncHost.Quiet) Client?.Saved(id); };
            Recents.EntryTrashed += id => { if (!SyncHost.Quiet) Client?.Deleted(id); };
            Recents.EntryUntrashed += id => { if (!SyncHost.Quiet) Client?.Saved(id); };
        }
        Plans.Planning.Restart();
        // Planning has already restarted by here; only the timers depend on being signed in with a
        // window-based app.
        if (!Timed || !Accounts.Available || !Client.IsSignedIn || Application.Current == null) return;
        every = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        nextFull = DateTime.UtcNow + ServerPause.FullPullEvery();
        every.Tick += (_, _) =>
        {
            // The full pull is flagged before the nudge, so the round it starts is the full one.
            if (DateTime.UtcNow >= nextFull) { Client?.FullNext(); nextFull = DateTime.UtcNow + ServerPause.FullPullEvery(); }
            Nudge(0);
        };
        every.Start();

        live = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        live.Tick += async (_, _) =>
        {
            // Client is read once, so a restart during the awaited ping leaves the old client to
            // finish alone.
            try { var c = Client; if (c != null && c.PingDue(ActiveHere)) await c.Ping(); }
            catch (Exception e) when (e is not OutOfMemoryException) { AppLog.Write($"sync: the ping stopped ({e.GetType().Name})"); }
        };
        live.Start();
        // Only the first start after launch adds the spread: with a spread of 7 seconds the first
        // round waits 10, and a later restart waits 3.
        Nudge(3 + (launched ? 0 : ServerPause.LaunchSpread().TotalSeconds));
        launched = true;
    }

    /// <summary>Is this machine in use — an active window or a capture here?</summary>
    public static bool ActiveHere =>
        (Application.Current?.Windows.OfType<Window>().Any(w => w.IsActive) ?? false) || CaptureSession.Current != null;

    public static void Stop()
    {
        every?.Stop(); soon?.Stop();
        live?.Stop(); live = null;
        soon = null; every = null;
    }

    /// <summary>A list around here changed — when signed in and syncing, a round follows after a moment.</summary>
    public static void ListsChangedHere()
    {
        var c = Client;
        // A null State fails the pattern too, so no round is asked before the state loads.
        if (c == null || !c.IsSignedIn || c.State is not { Enabled: true }) return;
        Nudge(1);
    }

    public static void Nudge(double seconds)
    {
        if (!Timed || Application.Current == null || Client == null) return;
        // A pending round is replaced, not queued: Nudge(5) followed by Nudge(1) runs a single
        // round after 1 second.
        soon?.Stop();
        soon = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        soon.Tick += async (_, _) =>
        {
            // One shot per timer: the first tick stops it.
            soon?.Stop();
            var c = Client;                                  // the account as it WAS: the round ends, quiet, after a switch
            if (c == null) return;
            try { await c.Run(); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                AppLog.Write($"sync: the round stopped ({e.GetType().Name}: {e.Message})");
                Reports.StoreCaught(e, "sync round");
                return;
            }
            if (Client != c) return;                         // the account changed while it ran — nothing to carry on
            // A retry resets the run of back-to-back rounds and waits at least 1 second; a RetryIn
            // of 0.2 seconds becomes 1.
            if (c.RetrySoon) { againInRow = 0; Nudge(Math.Max(c.RetryIn.TotalSeconds, 1)); }       // a hiccup — the backoff it set
            else if (c.AgainSoon) Nudge(Math.Max(1, ServerPause.Again(++againInRow).TotalSeconds)); // what remains — soon, but capped
            else againInRow = 0;
        };
        soon.Start();
    }

    public static void OnMain(Action a)
    {
        var d = Application.Current?.Dispatcher;
        // Dispatcher.Invoke waits until the action has run, which IsOpen relies on to read its
        // result afterwards.
        if (d == null || d.CheckAccess() || SyncHost.Inline) a();
        else d.Invoke(a);
    }

    /// <summary>The server named in the environment, else the default one.</summary>
    public static Func<ISyncTransport> MakeTransport { get; set; } = () => new HttpSyncTransport(
        Environment.GetEnvironmentVariable("TORMETEC_SYNC_URL") ?? "https://sync-service.example/v1/sync");

    /// <summary>Off under the launch check, which must make no network call at all.</summary>
    public static bool Timed { get; set; } = true;
    /// <summary>
    /// Under this switch the client gets its own pause and allowance instead of the shared ones.
    /// </summary>
    static readonly bool SelfCheck = Environment.GetCommandLineArgs().Contains("--autopilot");
}

/// <summary>
/// The sync engine's seam into the app: marking a shot for trash without the owner — the same
/// path the window uses — and asking whether a window has it open.
/// </summary>
sealed class SyncHost(string root) : ISyncHost
{
    /// <summary>True while a reconcile is changing the lists — its Trash must not mark the shot
    /// deleted again. A flag on the calling thread, not on the object: a gesture running on
    /// another thread meanwhile is recorded, and the one that cleared the shared flag would
    /// have lost it.</summary>
    [ThreadStatic] public static bool Quiet;

    /// <summary>Work runs at once on the calling thread — a test, with no window open.</summary>
    public static bool Inline { get; set; }

    /// <summary>
    /// The root is fixed when the host is made, so a host built for an earlier account compares
    /// false after a switch.
    /// </summary>
    private bool Current => string.Equals(Recents.ProfileRoot, root, StringComparison.OrdinalIgnoreCase);

    public string HistoryFolder => Path.Combine(root, "History");

    /// <summary>A reconcile's change reaching every window of this program as one group, in its
    /// order — what ApplyChanges lists, read once its part of the pass is done.
    /// Empty is a group too: a beat's whole carry is the marks.</summary>
    public static IReadOnlyList<string> LastChanged { get; private set; } = [];

    /// <summary>A shot moved to the trash at the server's say — the same path the window
    /// uses, quietly, and only for a shot of this account: another's beat never takes a shot
    /// of the open one.</summary>
    public void Trash(string id) => Syncing.OnMain(() =>
    {
        // Quiet is set on the UI thread, the same thread the trash event fires on; finally clears
        // it even when Trash throws.
        if (!SafeName.Id(id) || !Current) return;
        Quiet = true;
        try { Recents.Trash(id); }
        finally { Quiet = false; }
    });

    public bool IsOpen(string id)
    {
        bool open = false;
        Syncing.OnMain(() => { var a = Application.Current; open = a != null && a.Windows.OfType<CanvasWindow>().Any(w => w.EntryId == id); });
        return open;
    }

    public void Changed(IReadOnlyList<string> ids) => Syncing.OnMain(() =>
    {
        if (!Current) return;            // the account this beat was for is not the current one any more
        // Set before the Inline return so a test can read it.
        LastChanged = ids;
        if (Inline) return;              // a test reads LastChanged itself — no window is open there
        // The window list is copied first, so a window opening or closing during SyncChanged does
        // not disturb the loop.
        foreach (var w in Application.Current?.Windows.OfType<CanvasWindow>().ToList() ?? [])
            w.SyncChanged(ids);
    });

    public ShareLink? Link(string firstShot) => ShareStore.Existing(firstShot);
    public void AdoptLink(string firstShot, ShareLink link)
    {
        // Another account's beat never writes this one's record.
        if (Current) ShareStore.Set(link, firstShot);
    }

    public IReadOnlyList<string> SyncedPrefs => SyncPrefs.Synced;
    public System.Text.Json.Nodes.JsonNode? GetPref(string key) =>
        Current || !AccountPrefs.Keys.Contains(key) ? Prefs.Raw(key) : AccountSettings.Kept(root, key);
    public void SetPref(string key, System.Text.Json.Nodes.JsonNode value)
    {
        // The account a beat serves is gone: its carried change drains into nothing, watermarks
        // and all — never Prefs.Raw, which now means Elsewhere.
        if (!Current) { if (AccountPrefs.Keys.Contains(key)) AccountSettings.Put(root, key, value); return; }
        Prefs.SetRaw(key, value);
        if (key is "rail.icons" or "rail.order" or "rail.projects")
            Syncing.OnMain(() => Canvas.ProjectImages.Announce("*"));  // the thumbnails the gesture can't see
    }

    public IReadOnlySet<string> Held => MarkStore.Held;
}

/// <summary>The access token in this Windows profile, protected with DPAPI, bound to the
/// local user; a directory per Windows profile so none can read another's.</summary>
static class TokenStore
{
    /// <summary>A run where file work is unwanted — lists and tests.</summary>
    public static bool InMemory { get; set; }
    /// <summary>
    /// Keyed by profile root; storing null leaves an entry that reads back as null, like no token.
    /// </summary>
    static readonly Dictionary<string, string?> memory = [];

    static string FilePath(string profileRoot) => Path.Combine(profileRoot, "Sync", "token.bin");

    /// <summary>Nothing readable here is an error: no token, and the user signs in again.</summary>
    public static string? Read(string profileRoot)
    {
        if (InMemory) return memory.GetValueOrDefault(profileRoot);
        try
        {
            var path = FilePath(profileRoot);
            return File.Exists(path) ? Unprotect(File.ReadAllBytes(path)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Write(string profileRoot, string? token)
    {
        if (InMemory) { memory[profileRoot] = token; return; }
        var path = FilePath(profileRoot);
        try
        {
            // A null token means signed out: the file goes, and Read then returns null.
            if (token == null) { if (File.Exists(path)) File.Delete(path); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A refused Protect becomes an IOException, so the catch below logs it like any other
            // write failure.
            File.WriteAllBytes(path, Protect(token) ?? throw new IOException("data protection refused"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { AppLog.Write($"sync: token not kept ({e.GetType().Name})"); }
    }

    /// <summary>
    /// Field order matches the native blob, a size followed by a pointer; reordering breaks the
    /// marshalling.
    /// </summary>
    struct Blob { public int Size; public nint Data; }
    // CRYPTPROTECT_UI_FORBIDDEN: the call fails at once rather than open a prompt the sign-in does not expect.
    const int UiForbidden = 1;

    [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern nint LocalFree(nint mem);

    static byte[]? Run(byte[] data, bool protect)
    {
        // Pinned so the collector cannot move the array while the native call reads it through the
        // raw pointer.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            var input = new Blob { Size = data.Length, Data = pin.AddrOfPinnedObject() };
            var ok = protect
                ? CryptProtectData(ref input, "TormeTec sync", 0, 0, 0, UiForbidden, out var outb)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, UiForbidden, out outb);
            // On failure no output buffer exists, so nothing is freed.
            if (!ok) return null;                                  // no session, no user — signing in again
            // The output buffer is native memory that must go back through LocalFree, even when
            // the copy throws.
            try
            {
                var result = new byte[outb.Size];
                System.Runtime.InteropServices.Marshal.Copy(outb.Data, result, 0, outb.Size);
                return result;
            }
            finally { LocalFree(outb.Data); }
        }
        finally { pin.Free(); }
    }
    /// <summary>
    /// UTF-8 both ways, so Unprotect returns exactly the text Protect was given.
    /// </summary>
    public static byte[]? Protect(string text) => Run(System.Text.Encoding.UTF8.GetBytes(text), true);
    public static string? Unprotect(byte[] sealed_) => Run(sealed_, false) is { } b ? System.Text.Encoding.UTF8.GetString(b) : null;
}
