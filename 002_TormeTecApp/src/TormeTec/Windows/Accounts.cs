namespace TormeTec.App.Sync;

using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using SkiaSharp;
using TormeTec.Core;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Share;

/// <summary>All the signed-in accounts on this computer. Signing in adds a profile rather than
/// replacing it, and every profile has its own folder. "This computer only" is a choice too, so
/// switching is a straight swap.</summary>
internal static class Accounts {
    static List<AccountsLayout.Profile> profiles = new();
    public static bool Available => GoogleSignIn.Client != null;

    /// <summary>Whether Microsoft sign-in can be offered.</summary>
    public static bool MicrosoftAvailable => MicrosoftSignIn.Available;
    public static IReadOnlyList<AccountsLayout.Profile> Profiles => profiles;

    static string? active;
    public static string? Active => active;
    public static AccountsLayout.Profile? ActiveProfile => profiles.FirstOrDefault(p => p.Id == active);

    static string Base => Recents.Root;
    static string FilePath => AccountsLayout.FilePath(Base);

    /// <summary>Reads the accounts and which one was active when the app closed, so sync carries on under it.</summary>
    public static void Load() {
        try { (profiles, active) = AccountsLayout.Parse(File.Exists(FilePath) ? File.ReadAllText(FilePath) : null); }
        catch (IOException) { profiles = new(); active = null; }
        // An active id with no matching profile is dropped, so ActiveProfile and the history
        // override never point at an account that is not listed.
        if (active != null && profiles.All(p => p.Id != active)) active = null;
        Point();
    }

    static void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, AccountsLayout.Write(profiles, active));
    }

    /// <summary>Points the history at the active profile's folder, and reloads or restarts
    /// everything that works there.</summary>
    static void Point() {
        // With no active account the override is cleared, so the history uses the base root
        // itself.
        Recents.ProfileOverride = active == null ? null : AccountsLayout.Root(Base, active);
        ShareStore.Reload();
        Syncing.Restart();
        Sharing.Restart();
    }

    /// <summary>Opens another profile: its history replaces what is on screen, and sync signs in under
    /// it. Nothing of the old account’s is touched.
    /// <para>Without carry, the outgoing account's settings are kept under its folder and the new
    /// account's are loaded. With carry, the outgoing folder gets an empty settings file and the live
    /// settings go on under the new account.</para></summary>
    public static void SwitchTo(string? id, bool say = true, bool carry = false) {
        // Switching to the account already in use does nothing. This includes null to null.
        if (id == active) return;
        // Open windows keep their drawing: it is saved to the outgoing history and the page emptied
        // until the new history's latest is shown.
        var windows = (Application.Current?.Windows.OfType<TormeTec.App.Canvas.CanvasWindow>().ToList()) ?? new();
        foreach (var w in windows) { w.SaveToHistory(true); w.ShowEmptyPage(); }
        Syncing.Stop();
        string wasRoot = AccountsLayout.Root(Base, active);                     // settings under the account in use now
        if (carry) AccountSettings.Save(wasRoot, new Dictionary<string, JsonNode?>());
        else AccountSettings.Save(wasRoot);                                    // outgoing account’s file under it
        active = id;
        Save();
        Recents.ProfileOverride = id == null ? null : AccountsLayout.Root(Base, id);   // after the save
        // Every account key is overwritten here, including keys missing from the kept file. An
        // incoming profile never inherits the previous account's values.
        if (!carry) AccountSettings.Load(AccountsLayout.Root(Base, id), isAccount: id != null);
        Point();
        ShelfStore.Announce();
        ProjectImages.Announce("*");
        foreach (var w in windows) w.ShowLatestOrEmpty();
        AppLog.Write("accounts: switched to " + (id == null ? "this computer only" : "an account"));
        if (say) App.Toast(ActiveProfile is { } p ? "Switched to " + p.Email : "Switched to this computer only");
    }

    /// <summary>Signs in (another) account and switches to it. Returns false if the person
    /// cancelled or the sign-in failed.</summary>
    public static async Task<bool> Connect(Window? owner, SignInProvider provider = SignInProvider.Google) {
        AppLog.Write("accounts: connect (" + SignInProviders.Wire(provider) + ")");
        try {
            await (AddForTest ?? ((p) => Add(p)))(provider);
            App.Toast("Connected. Your screenshots now sync");
            return true;
        } catch (GoogleSignIn.Failure f) when (f.Cancelled) {
            return false;
        } catch (Exception ex) when (ex is GoogleSignIn.Failure or System.Net.Http.HttpRequestException or TaskCanceledException) {
            Alert.Tell(owner, SignInWords.Failed(provider), ex.Message);
            return false;
        }
    }

    /// <summary>Swapped in by tests: signing in needs a browser and the network, neither of which the
    /// suite can rely on. Null in the app, where the real sign-in runs.</summary>
    public static Func<SignInProvider, Task>? AddForTest { get; set; }

    /// <summary>Takes this computer off sync, after asking whether the screenshots that came from
    /// other computers stay. Returns false if cancelled.</summary>
    public static async Task<bool> AskDisconnect(Window? owner) {
        int pick = Alert.Ask(owner, "Disconnect this computer?",
            "This computer stops syncing. Your other computers and the screenshots taken here are not touched. Keep the screenshots that came from your other computers?",
            new[] { "Keep Them", "Move Them to the Trash", "Cancel" }, null, false).Item1;
        // Buttons are indexed in order: 0 keeps, 1 trashes, 2 cancels.
        if (pick == 2) return false;
        await Disconnect(removeOthers: pick == 1);
        return true;
    }

    /// <summary>Deletes the copy kept on the server for syncing, after asking. True when deleted.</summary>
    public static async Task<bool> AskWipe(Window? owner) {
        // Only the first button (Delete) goes on. Any other answer, including closing the dialog,
        // returns false.
        if (Alert.Ask(owner, "Delete your synced data?",
            "The copy of your screenshots and settings kept for syncing is deleted from TormeTec\u2122\u2019s servers within a day. Every computer keeps the screenshots it has. Sync turns off on this computer.",
            new[] { "Delete", "Cancel" }, null, true).Item1 != 0) return false;
        // Without a running sync client there is nothing to delete, even after the person
        // confirmed.
        if (Syncing.Client is not { } c) return false;
        try {
            await c.WipeCloud();
            App.Toast("Synced data deleted");
            return true;
        } catch (Exception ex) when (ex is SyncClient.SyncException or HttpRequestException or TaskCanceledException) {
            App.Toast("Couldn\u2019t delete it now. Try again later");
            return false;
        }
    }

    public static async Task Add(SignInProvider provider = SignInProvider.Google, System.Threading.CancellationToken ct = default) {
        string idToken = provider == SignInProvider.Microsoft
            ? await MicrosoftSignIn.IdToken(ct)
            : await GoogleSignIn.IdToken(ct);
        var (status, body) = await Syncing.MakeTransport().Call(
            GoogleAuth.LoginBody(idToken, Syncing.MacId, Syncing.MachineName, Syncing.MachineModel, provider));
        var (token, account, error) = GoogleAuth.ParseLogin(status, body);
        // A missing token or a missing account is reported as a failure that was not cancelled, so
        // Connect shows it.
        if (token == null || account == null)
            throw new GoogleSignIn.Failure(SignInProviders.Title(provider) + " sign-in failed: " + error, false);
        Register(account, token);
    }

    /// <summary>Adds and switches to an account whose token <paramref name="token"/> this computer has
    /// been handed. The account’s profile is the only place that token is kept.</summary>
    public static void Register(GoogleAuth.Account account, string token) {
        // The id comes from the email, so signing the same email in again finds its existing
        // profile instead of adding a second one.
        string id = AccountsLayout.Id(account.Email);
        bool already = profiles.Any(p => p.Id == id);
        // The first account ever, signed in while on this computer only. The local history moves
        // into it and the switch carries the live settings, so nothing on screen or in preferences
        // is lost.
        bool empty = !already && profiles.Count == 0 && active == null;
        if (!already) {
            // Anything on screen comes across with the first account. Its shot must be in its own
            // history first, so the two can never disagree about what it took.
            if (empty) {
                var windows = (Application.Current?.Windows.OfType<TormeTec.App.Canvas.CanvasWindow>().ToList()) ?? new();
                // Drawings are saved into the base history before it is moved, so the moved
                // history already holds what the windows show.
                foreach (var w in windows) { w.SaveToHistory(true); w.ShowEmptyPage(); }
                AccountsLayout.MoveHistory(Base, id);
            }
            profiles.Add(new AccountsLayout.Profile(id, account.Email, account.Name, account.Picture));
            Save();
        }
        TokenStore.Write(AccountsLayout.Root(Base, id), token);
        // SwitchTo is skipped when this account is already active. The token written above still
        // replaces the old one.
        if (active != id) SwitchTo(id, say: false, carry: empty);
        // The second argument tells the client whether this account was newly added on this
        // computer.
        Syncing.Client?.Adopt(account, !already);
        Syncing.Restart();
        Sharing.Restart();
        // Zero runs sync at once rather than waiting for the next period.
        Syncing.Nudge(0);                                          // carry straight across, whatever the period
    }

    /// <summary>Takes this computer off the current account, telling the sync client first, and goes
    /// back to this computer only.</summary>
    public static async Task Disconnect(bool removeOthers) {
        var c = Syncing.Client;
        if (c != null) await c.Disconnect(removeOthers);
        if (active is { } id) {
            // The profile is removed before switching, so the save inside SwitchTo already leaves
            // it out. When no account is active, only the client is disconnected.
            profiles.RemoveAll(p => p.Id == id);
            SwitchTo(null, say: true);
            Save();
        }
    }

    // Seeded for tests: two profiles and a choice between them, without signing anyone in.
    public static void SetForTest(List<AccountsLayout.Profile> list, string? activeId) { profiles = list; active = activeId; }
}

/// <summary>How one account’s preferences travel with it: kept in the account’s own folder,
/// one entry per key.</summary>
internal static class AccountSettings {
    public static void Save(string profileRoot) {
        var values = new Dictionary<string, JsonNode?>();
        // Keys with no raw value are left out, so the kept file holds only keys that were set.
        foreach (string key in AccountPrefs.Keys) {
            JsonNode? v = Prefs.Raw(key);
            if (v != null) values[key] = v;
        }
        Save(profileRoot, values);
    }

    /// <summary>Writes these exact values under a profile root. A key absent from the map is removed.</summary>
    public static void Save(string profileRoot, IReadOnlyDictionary<string, JsonNode?> values) {
        lock (gate) {
            try {
                Directory.CreateDirectory(profileRoot);
                File.WriteAllText(AccountPrefs.FilePath(profileRoot), AccountPrefs.Write(values));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                AppLog.Write("accounts: account settings not kept (" + ex.Message + ")");
            }
        }
    }

    /// <summary>Applies <paramref name="profileRoot"/>'s kept settings as the live preferences,
    /// choosing between the kept file and the profile's sync state.</summary>
    public static void Load(string profileRoot, bool isAccount) {
        var (values, from) = AccountPrefs.Choose(Read(AccountPrefs.FilePath(profileRoot)), isAccount,
            Read(System.IO.Path.Combine(profileRoot, "Sync", "state.json")));
        foreach (string key in AccountPrefs.Keys)
            Prefs.SetRaw(key, values.GetValueOrDefault(key));
        AppLog.Write($"accounts: {values.Count} account settings from {from}");
    }

    /// <summary>The kept value of one key under <paramref name="profileRoot"/>'s folder, or null.
    /// A copy, so a live preference the caller goes on to read is untouched.</summary>
    public static JsonNode? Kept(string profileRoot, string key) {
        lock (gate) {
            // A missing or unreadable file parses to null, and the whole lookup then answers null.
            return AccountPrefs.Parse(Read(AccountPrefs.FilePath(profileRoot)))?
                .GetValueOrDefault(key)?.DeepClone();
        }
    }

    /// <summary>Restamps one value on one profile, leaving the rest of its file as written elsewhere.</summary>
    public static void Put(string profileRoot, string key, JsonNode? value) {
        lock (gate) {
            var values = AccountPrefs.Parse(Read(AccountPrefs.FilePath(profileRoot))) ?? new();
            // A deep copy is stored, so the written map never shares a node with the caller's
            // value.
            values[key] = value?.DeepClone();
            // This runs inside the gate that Save takes again. C# locks are re-entrant on the same
            // thread, so the nested lock does not deadlock.
            Save(profileRoot, values);
        }
    }

    static string? Read(string path) {
        // A missing or unreadable file reads as null, the same as one never written.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
    }

    static readonly object gate = new();
}

/// <summary>A quiet button that says what the tray shows: one device, some, or all, with a menu
/// carrying a switch per device and renaming underneath.</summary>
internal sealed class DeviceSwitcher : Border {
    public event Action? Chose;

    /// <summary>So automation finds this as a button.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new PressPeer(this);

    readonly TextBlock icon = new() { FontFamily = Theme.Icons, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 6, 0) };
    readonly TextBlock words = new() { FontSize = 12, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock chevron = new() { Text = "\uE70D", FontFamily = Theme.Icons, FontSize = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 2, 0, 0) };
    IReadOnlyList<(string Id, string Name)> devices = Array.Empty<(string Id, string Name)>();
    readonly Dictionary<string, MenuItem> switches = new();
    MenuItem? allItem;
    bool hot;

    /// <summary>Swapped in by tests (TestDevices) so the menu can be built and driven without a cloud
    /// to ask; null in the app, where the client answers.</summary>
    public static IReadOnlyList<(string Id, string Name)>? TestDevices { get; set; }

    public DeviceSwitcher() {
        Background = System.Windows.Media.Brushes.Transparent; Cursor = Cursors.Hand;
        Padding = new Thickness(2);
        Child = new DockPanel { Children = { icon, chevron, words } };
        DockPanel.SetDock(icon, Dock.Left); DockPanel.SetDock(chevron, Dock.Right);
        ToolTip = "Which devices’ screenshots to show";
        MouseEnter += (_, _) => { hot = true; Paint(); };
        MouseLeave += (_, _) => { hot = false; Paint(); };
        MouseLeftButtonUp += (_, e) => { Open(); e.Handled = true; };
        KeyboardReach.Press(this, Open, "Which devices’ screenshots to show");
        Reload();
    }

    static SyncClient? Client => Syncing.Client;

    public void Reload() {
        // Devices are listed only when the client shows machines. The test list, when set,
        // overrides the client.
        devices = TestDevices ?? (Client is { ShowsMachines: true } c ? c.Chips : Array.Empty<(string, string)>());
        Visibility = devices.Count == 0 ? Visibility.Collapsed : Visibility.Visible;  // nothing to choose between
        words.Text = Label;
        AutomationProperties_Name("Show screenshots from: " + Label);
        Paint();
    }

    void AutomationProperties_Name(string name) => AutomationProperties.SetName(this, name);

    /// <summary>What this computer is showing: null means every device (the client's own ShowsAll
    /// state answers); otherwise the chosen set, falling back to this computer alone when nothing
    /// is chosen yet.</summary>
    IReadOnlySet<string>? Shown {
        // An empty chosen set falls back to this computer's MacId alone, so the tray is never
        // filtered down to nothing.
        get { var c = Client; if (c == null || c.ShowsAll) return null; return c.Chosen.Count != 0 ? c.Chosen : new HashSet<string> { c.MacId }; }
    }

    /// <summary>What the tray shows, in words.</summary>
    public string Label {
        get {
            var shown = Shown; if (shown == null) return "All devices";
            var names = devices.Where(d => shown.Contains(d.Id)).Select(d => d.Name).ToList();
            // The label counts only chosen ids that are among the listed devices. None listed
            // reads as "All devices", and three read as the first name plus " + 2".
            return names.Count switch { 0 => "All devices", 1 => names[0], _ => $"{names[0]} + {names.Count - 1}" };
        }
    }

    /// <summary>
    /// An unknown id yields a default tuple whose Name is null, hence the fallback to an empty
    /// string before the "book" match.
    /// </summary>
    string Glyph(string? id) => id == null ? "\uE772" : SyncClient.IsPhone(id) ? "\uE8EA" : (devices.FirstOrDefault(d => d.Id == id).Name ?? "").Contains("book", StringComparison.OrdinalIgnoreCase) ? "\uE7F8" : "\uE7F4";

    void Paint() {
        var t = Theme.Current;
        bool custom = Shown != null;
        var fg = Theme.B(custom ? t.Accent : hot ? t.Label : t.Secondary);
        icon.Foreground = words.Foreground = chevron.Foreground = fg;
        // Only a single chosen device shows its own glyph. Several, or all of them, show the
        // all-devices glyph.
        icon.Text = Glyph(custom ? Shown!.Count == 1 ? Shown.Single() : null : null);
    }

    void Open() { var m = Menu(); m.PlacementTarget = this; m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; m.IsOpen = true; }

    /// <summary>What the little button opens, as its own object so it can be built and tested without opening;
    /// the menu is dressed like every other.</summary>
    public ContextMenu Menu() {
            var m = new ContextMenu();
            var shown = Shown; // snapshot: checks below are ours to draw, not a live binding
            m.Items.Add(allItem = new MenuItem { Header = "All devices", IsChecked = shown == null, Icon = Glyphed("\uE772") });
            allItem.Click += (_, _) => Pick(null);
            m.Items.Add(new Separator());
            switches.Clear();
            foreach (var (id, name) in devices) {
                // When all devices are shown, every row starts checked. StaysOpenOnClick lets
                // several switches be flipped before the menu closes.
                var row = new MenuItem { Header = name, IsCheckable = true, IsChecked = shown?.Contains(id) ?? true, StaysOpenOnClick = true, Icon = Glyphed(Glyph(id)) };
                switches[id] = row;
                string device = id;
                // IsChecked is read after the checkable item has toggled itself, so it is the new
                // state.
                row.Click += (_, _) => Set(device, row.IsChecked);
                m.Items.Add(row);
            }
            m.Items.Add(new Separator());
            var rename = new MenuItem { Header = "Rename", Icon = Glyphed("\uE8AC") };
            foreach (var (id, name) in devices) { var row = new MenuItem { Header = name + "…" }; string device = id; row.Click += (_, _) => RenameAsked(device); rename.Items.Add(row); }
            m.Items.Add(rename);
            return TormeTec.App.Canvas.StripMenu.Dress(m);
    }

    static TextBlock Glyphed(string glyph) => new() { Text = glyph, FontFamily = Theme.Icons, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center };

    /// <summary>Turns one device's switch on or off. Switching off the last one is refused with a
    /// beep; showing them all is the all-devices state.</summary>
    public void Set(string id, bool on) {
        if (Client == null) return;
        // The set is copied, because Shown can return the client's own Chosen set and it must not
        // be changed in place. When all devices are shown, the set starts from every listed id.
        var set = (Shown ?? devices.Select(d => d.Id).ToHashSet()).ToHashSet();
        if (on) set.Add(id); else set.Remove(id);
        // The menu item has already unchecked itself on click, so it is re-checked to match the
        // refused state.
        if (set.Count == 0) { System.Media.SystemSounds.Beep.Play(); if (switches.TryGetValue(id, out var cb)) cb.IsChecked = true; return; }
        // A set naming every listed device is stored as the all-devices state, so Shown goes back
        // to null rather than holding a full explicit set.
        if (set.SetEquals(devices.Select(d => d.Id))) Client!.ChooseAll(); else Client!.Choose(set);
        foreach (var (i, item) in switches) item.IsChecked = set.Contains(i);
        if (allItem != null) allItem.IsChecked = Shown == null;
        Reload();
        Chose?.Invoke();
    }

    /// <summary>Choosing one device on its own, or all of them.</summary>
    public void Pick(string? id) {
        if (Client == null) return;
        if (id == null) Client.ChooseAll(); else Client.Choose(new HashSet<string> { id });
        Reload();
        Chose?.Invoke();
    }

    void RenameAsked(string id) {
        var device = devices.FirstOrDefault(d => d.Id == id);
        // A default tuple's null Id means the device is no longer listed. A host window is also
        // needed to own the dialog.
        if (Window.GetWindow(this) is not { } owner || device.Id == null) return;
        string? name = TormeTec.App.Canvas.NameDialog.Ask(owner,
            SyncClient.IsPhone(id) ? "Rename this phone" : "Rename this computer", "Name", device.Name);
        // A null name means the dialog was cancelled.
        if (name == null) return;
        Client?.Rename(id, name);
        Reload();
        Chose?.Invoke();
    }

    public bool ShownForTest => Visibility == Visibility.Visible;
    public IReadOnlyDictionary<string, bool> SwitchesForTest => switches.ToDictionary(p => p.Key, p => p.Value.IsChecked);
}
