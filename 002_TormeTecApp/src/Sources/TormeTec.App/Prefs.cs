using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using TormeTec.App.Canvas;
using TormeTec.App.History;

namespace TormeTec.App;

/// <summary>Remembered settings. A missing or unreadable file means every default.</summary>
internal static class Prefs
{
    private static JsonObject? data;
    private static readonly object gate = new();

    /// <summary>
    /// Per-user Run key: a value here launches the program at this user's login.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string KeyboardKey = @"Control Panel\Keyboard";
    /// <summary>
    /// Marks that the one-time clipboard-keys restore has run.
    /// </summary>
    private const string ClipboardKeysKeptKey = "capture.clipboardKeysKept";

    // Take a photo now, share it later: after a shot, open a submit card so a repeat capture
    // can be taken now and submitted in one go, with the canvas left for when you have time.
    public static bool ImmediateSubmit { get => Get("capture.immediateSubmit", false); set => Set("capture.immediateSubmit", value); }

    // Hiding is an exit (TormeTec.Core.ImmediateSubmitRules.ExitHides): style, never a ship mode,
    // so its mark lives apart from every "this mode set itself" memory.
    public static bool ImmediateSubmitCardHidden
    { get => Get("immediateSubmit.card.hidden", false); set => Set("immediateSubmit.card.hidden", value); }
    public static string ClaudeTarget { get => Get("claude.target", ""); set => Set("claude.target", value); }

    // Several paste-then-submit tools (Butter sends one Enter) are allowed too, e.g.
    // "windsurf;cursor": one paste, then each program's trigger. Empty means just Butter's Enter.
    public static List<string> SubmitAfterPaste { get => Strings("send.submitAfterPaste"); set => SetStrings("send.submitAfterPaste", value); }
    public static bool StayHidden { get => Get("capture.stayHidden", false); set => Set("capture.stayHidden", value); }
    public static string Font
    {
        // An empty or whitespace-only stored font reads as the default.
        get { string f = Get("style.font", ""); return string.IsNullOrWhiteSpace(f) ? "Menlo-Bold" : f; }
        set
        {
            // Most recent first, no duplicates, at most five. With A,B,C,D,E, picking C gives
            // C,A,B,D,E, and picking F gives F,A,B,C,D.
            string[] recent = RecentFonts.Where(f => f != value).Prepend(value).Take(5).ToArray();
            lock (gate) Data["style.recentFonts"] = new JsonArray(recent.Select(f => JsonValue.Create(f)!).ToArray());
            Set("style.font", value);
        }
    }
    public static IReadOnlyList<string> RecentFonts
    {
        get
        {
            lock (gate)
            {
                try
                {
                    // A single non-string entry throws, and the whole list then falls back to the
                    // default. Empty names are dropped. An empty stored array gives an empty list,
                    // not the default.
                    if (Data["style.recentFonts"] is JsonArray a)
                        return a.Select(n => n?.GetValue<string>() ?? "")
                            .Where(s => s.Length > 0).ToList();
                }
                catch (Exception e) when (e is InvalidOperationException or FormatException) { }
                return ["Menlo-Bold"];
            }
        }
    }
    /// <summary>
    /// Clamped on both read and write, so a hand-edited out-of-range value still lands in range.
    /// </summary>
    public static double UIScale { get => Core.UIScale.Clamp(Get("canvas.uiScale", 1.0)); set => Set("canvas.uiScale", Core.UIScale.Clamp(value)); }

    public static Capture.CaptureSound.Kind CaptureSoundKind
    {
        // Unknown or hand-edited text falls back to Pop.
        get => Get("capture.sound", "pop") switch { "camera" => Capture.CaptureSound.Kind.Camera, "off" => Capture.CaptureSound.Kind.Off, _ => Capture.CaptureSound.Kind.Pop };
        // Lower-cased enum names ("camera", "off", "pop") match the strings the getter looks for.
        set => Set("capture.sound", value.ToString().ToLowerInvariant());
    }

    /// <summary>The chosen combination. recorded is false until a pick is made; keys is empty for the unassigned ones.</summary>
    public static (bool recorded, Core.Shortcut? keys) RecordedShortcut(Capture.HotKeys.Action action)
    {
        lock (gate)
        {
            // A shortcut has three states: key missing (never recorded), "" (recorded as
            // unassigned), or any other node, which is parsed as a shortcut.
            var stored = Data["shortcut." + action];
            if (stored is null) return (false, null);
            return stored is JsonValue v && v.TryGetValue<string>(out var text) && text == ""
                ? (true, null)
                : (true, Core.Shortcut.FromJson(stored));
        }
    }

    public static void RecordShortcut(Capture.HotKeys.Action action, Core.Shortcut? keys)
    {
        lock (gate)
        {
            // Null is stored as "" rather than removed, so "unassigned on purpose" stays apart
            // from "never picked". The cast gives both sides of ?? the same JsonNode? type.
            Data["shortcut." + action] = (keys?.ToJson()) ?? (JsonNode?)JsonValue.Create("");
            Write();
        }
    }
    public static void ForgetShortcuts()
    {
        lock (gate)
        {
            // Every action goes back to "never recorded", and the file is written once.
            foreach (Capture.HotKeys.Action action in Enum.GetValues<Capture.HotKeys.Action>())
                Data.Remove("shortcut." + action);
            Write();
        }
    }
    /// <summary>Call with the gate held every time: lost writes are the file's whole failure mode.</summary>
    private static void Write()
    {
        try
        {
            // A first write on a new install needs the folder to exist. CreateDirectory does
            // nothing if it already does.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
    public static string FilePath => Path.Combine(Recents.Root, "settings.json");

    /// <summary>
    /// The file is read lazily on first use. A missing, unreadable or non-object file gives an
    /// empty object. Every use in this class holds gate.
    /// </summary>
    private static JsonObject Data => data ??= ReadFile() ?? new JsonObject();

    private static JsonObject? ReadFile()
    {
        try
        {
            // The as-cast treats a top-level array, a scalar or the literal null as no file. The
            // next write then replaces the file with only the keys set since.
            return File.Exists(FilePath)
                ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject
                : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static T Get<T>(string key, T fallback)
    {
        lock (gate)
        {
            // A missing key or a JSON null gives the fallback. A node of the wrong type or shape
            // (an object or array where T is expected, or text for an int) throws, and that is
            // caught as the fallback too.
            try { return Data[key] is { } node ? node.GetValue<T>() : fallback; }
            catch (Exception e) when (e is InvalidOperationException or FormatException) { return fallback; }
        }
    }
    private static void Set<T>(string key, T value)
    {
        lock (gate)
        {
            // The in-memory object is updated first, and the whole file is rewritten on every
            // change. If the write fails, the value still holds for this session but is gone from
            // disk after a restart or Reload.
            Data[key] = JsonValue.Create(value)!;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (IOException) { }
        }
    }
    public static bool RememberStyle { get => Get("style.remember", true); set => Set("style.remember", value); }
    /// <summary>
    /// The setter does not clamp, so an out-of-range stored value is corrected only when read.
    /// </summary>
    public static int Color { get => Math.Clamp(Get("style.color", 0), 0, 5); set => Set("style.color", value); }
    public static int HighlightColor { get => Math.Clamp(Get("style.highlightColor", 0), 0, 2); set => Set("style.highlightColor", value); }
    public static bool BoxFill { get => Get("style.boxFill", false); set => Set("style.boxFill", value); }
    /// <summary>
    /// Kept a valid index into SizeFactors.
    /// </summary>
    public static int Size { get => Math.Clamp(Get("style.size", 2), 0, TormeTec.Core.Markup.SizeFactors.Length - 1); set => Set("style.size", value); }
    public static string TourResumeAt { get => Get("tour.resumeAt", ""); set => Set("tour.resumeAt", value); }

    // Where a shot lands on disk after it is copied. Empty means the default folder.
    public static string SaveFolder { get => Get("save.folder", ""); set => Set("save.folder", value); }
    public static bool PrintScreen { get => Get("shortcut.printScreen", true); set => Set("shortcut.printScreen", value); }

    /// <summary>Whether TormeTec has taken PrintScreen for itself at least once. New installs start false,
    /// which turns Windows 11 Snipping Tool's ownership of the key off until they claim it; existing
    /// installs stored true from the first run, so they keep theirs untouched.</summary>
    public static bool PrintScreenClaimed
    { get => Get("shortcut.printScreenClaimed", false); set => Set("shortcut.printScreenClaimed", value); }

    /// <summary>
    /// Until set, this follows the channel the installed build came from.
    /// </summary>
    public static bool BetaUpdates { get => Get("updates.beta", Updates.InstalledChannel == "beta"); set => Set("updates.beta", value); }

    public static int CanvasesOpened { get => Get("canvas.opened", 0); set => Set("canvas.opened", value); }

    // How many times a 🗑 row has taught the trash button's long-press.
    public static int TrashHints { get => Get("hint.trashTile", 0); set => Set("hint.trashTile", value); }
    public static bool WelcomeShown { get => Get("welcome.shown", false); set => Set("welcome.shown", value); }
    public static bool LaunchAtLogin
    {
        // The packaged version has no Run key (see Packaged.cs); its login line enables a
        // sleeping startup task instead, so the toggle works exactly as it did on the developer version.
        get
        {
            // Packaged installs never touch the Run key; both read and write go through the
            // startup task.
            if (Packaged.Plan.LoginBy == Core.PackagedRules.Login.StartupTask) return Packaged.LoginOn;
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            // Any string value counts as on, whatever path it holds.
            return key?.GetValue("TormeTec") is string;
        }
        set
        {
            if (Packaged.Plan.LoginBy == Core.PackagedRules.Login.StartupTask) { Packaged.LoginOn = value; return; }
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so a folder with spaces still launches.
            if (value) key.SetValue("TormeTec", $"\"{Environment.ProcessPath}\" --background");
            else key.DeleteValue("TormeTec", throwOnMissingValue: false);
            AppLog.Write("launch at login " + (value ? "on" : "off"));
        }
    }

    /// <summary>Whether Snipping Tool owns PrintScreen. Windows 11 turns this on itself the first
    /// time Snipping Tool runs (twice, the first time Print Screen is pressed), and the Snip H chord
    /// then opens Snipping Tool instead of TormeTec. Turning it off is how TormeTec keeps
    /// PrintScreen. Every app that reads the shortcut reads this one value, Windows having turned
    /// the separate Win+Shift+S setting into an alias of it. Never Windows' own Print Screen
    /// screenshot, which is the full-screen shot below. Windows 10 and earlier have no such toggle.</summary>
    public static bool SnippingOwnsPrintScreen
    {
        get
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyboardKey);
            // Only a stored DWORD of 0 counts as off. A missing key or a value of another type
            // reads as Snipping Tool owning the key.
            return key?.GetValue("PrintScreenKeyForSnippingEnabled") is not int v || v != 0;
        }
        set
        {
            if (!Packaged.Plan.WritesPrintScreenKey) // Microsoft Store rules: never write values outside the package.
            {
                // Windows settings open only when the wanted state differs from the current one.
                if (value != SnippingOwnsPrintScreen) Packaged.OpenKeyboardSettings();
                return;
            }
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyboardKey);
            key.SetValue("PrintScreenKeyForSnippingEnabled", value ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
        }
    }

    // String arrays (default-speed debug, home lock, submit signatures, send-to apps).
    public static List<string> Strings(string key)
    {
        lock (gate)
        {
            try
            {
                // JSON null entries are skipped. A number or object entry throws, which makes the
                // whole list empty.
                return Data[key] is JsonArray a
                    ? a.Select(n => n?.GetValue<string>()).OfType<string>().ToList()
                    : [];
            }
            catch (Exception e) when (e is InvalidOperationException or FormatException) { return []; }
        }
    }
    public static void SetStrings(string key, IEnumerable<string> values)
        => Put(key, new JsonArray(values.Select(v => JsonValue.Create(v)!).ToArray()));

    public static string? String(string key)
    {
        lock (gate)
        {
            // TryGetValue returns null for a stored number instead of throwing. Number does the
            // same for stored text.
            try { return Data[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null; }
            catch (InvalidOperationException) { return null; }
        }
    }
    public static void SetString(string key, string? value)
        => Put(key, value is null ? null : JsonValue.Create(value));
    public static double? Number(string key)
    {
        lock (gate)
        {
            try { return Data[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null; }
            catch (InvalidOperationException) { return null; }
        }
    }
    public static void SetNumber(string key, double value) => Put(key, JsonValue.Create(value));
    public static bool Flag(string key, bool fallback) => Get(key, fallback);

    public static void SetFlag(string key, bool value) => Set(key, value);

    private static void Put(string key, JsonNode? node)
    {
        lock (gate)
        {
            if (node is null) Data.Remove(key); else Data[key] = node;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// The next access reads the file again. Any value whose write failed is dropped.
    /// </summary>
    public static void Reload() { lock (gate) data = null; }

    /// <summary>The layout a drop looked like last time, as a pick for Core.ImportLayoutRules to remember.</summary>
    public static bool? ImportLayoutRemembered
    {
        get => Core.ImportLayoutRules.Read(Get("import.layout.remembered", ""));
        set => Set("import.layout.remembered", Core.ImportLayoutRules.Store(value));
    }
    /// <summary>
    /// Runs once: an install from before the clipboard move on Ctrl+Alt+Shift+2 (an onboarding that
    /// finished after that version, or of the ordinary kind) finds Ctrl+Alt+Shift+2 still recorded on
    /// clipboard-only, and its muscle memory is exactly those keys. The choice is asked for once, in the
    /// first shot's own coach note (Basket.ClipboardKeptNote): keep them, or drop them, which unassigns
    /// clipboard-only and says so in that same note. Returns whether the stored shortcut was just put
    /// back, which Hotkeys' next Change then registers.
    /// </summary>
    public static bool KeepOldClipboardKeys()
    {
        // The flag is set before any check, so this runs at most once per settings file, even when
        // it ends up placing nothing.
        if (Flag(ClipboardKeysKeptKey, false)) return false;
        SetFlag(ClipboardKeysKeptKey, true);
        // Only a returner: a fresh install has no recorded canvas (onboarding hands the first shot its
        // own), and recordings made before the move read the same way. A choice already made (Settings
        // > Drawing > Shortcuts, or an onboarding keep on this version) stands.
        if (RecordedShortcut(Capture.HotKeys.Action.AreaToClipboard).recorded
            || (!OnboardingFinished && CanvasesOpened <= 0)) return false;
        // If another recordable action already holds the old keys, putting them back would give
        // two actions one chord.
        if (Capture.HotKeys.Recordable.Any(a =>
                a != Capture.HotKeys.Action.AreaToClipboard
                && RecordedShortcut(a) is (true, Core.Shortcut keys)
                && keys.SameKeys(Capture.HotKeys.OldClipboardKeys)))
            return false; // already taken: nothing to place
        RecordShortcut(Capture.HotKeys.Action.AreaToClipboard, Capture.HotKeys.OldClipboardKeys);
        AppLog.Write("shortcuts: clipboard-only keeps Ctrl+Alt+Shift+2 (an install from before it was unassigned)");
        // True tells the caller the stored shortcut changed and still needs registering.
        return true;
    }
    public static bool AutoDirection { get => Get("canvas.autoDirection", true); set => Set("canvas.autoDirection", value); }
    public static bool ShowExportBox { get => Get("canvas.exportBox", true); set => Set("canvas.exportBox", value); }
    public static string SettingsSection { get => Get("settings.section", "Shortcuts"); set => Set("settings.section", value); }

    // Talk: hold a modifier and speak where the caret is (Core.TalkRules). On by default; the model
    // is the runtime download (Settings > Talk), which the balloon's confirm asks before running.
    public static bool TalkEnabled { get => Get("talk.enabled", true); set => Set("talk.enabled", value); }
    public static Core.TalkKey TalkKey { get => Core.TalkKeys.FromRaw(Get("talk.key", "rightCtrl")); set => Set("talk.key", Core.TalkKeys.Raw(value)); }
    /// <summary>
    /// An unknown stored language reads as "". The setter stores whatever it is given.
    /// </summary>
    public static string TalkLanguage { get => Get("talk.language", "") is var l && Core.TalkLanguages.Knows(l) ? l : ""; set => Set("talk.language", value); }
    public static Core.TalkModel TalkModel { get => Core.TalkModel.FromId(Get("talk.model", Core.TalkModel.Standard.Id)); set => Set("talk.model", value.Id); }

    // Off by default: card 2 (this canvas's own comments + who added them) and card 3 (marks by
    // contributors).
    public static bool ShowCommentsCard { get => Get("ShowCommentsCard", false); set => Set("ShowCommentsCard", value); }
    public static bool ShowMarksByPersonCard { get => Get("ShowMarksByPersonCard", false); set => Set("ShowMarksByPersonCard", value); }

    // 🔗 Share (SharingRules): on reads turn finished shots into saved share links, quiet square
    // toasts with the same menu, a Send to lead, and a live subscription to links made on other
    // Macs. Settings > Sharing > Links. When every device is switched off before you join, there
    // is no account yet; ShareLinks is only the master toggle.
    public static bool ShareLinks { get => Get("share.links", true); set => Set("share.links", value); }

    // When Butter is hidden (✕) this is the instant it appears by itself; DateTime.MaxValue stays
    // hidden until clicked, null is nothing stored. Computed by Core.ButterRules.Hiding.
    public static DateTime? ButterHiddenUntil
    {
        // Empty or unparseable text reads as null. The styles make the parsed instant a UTC
        // DateTime.
        get => DateTime.TryParse(Get("butter.hiddenUntil", ""), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;
        // Round-trip "o" format in UTC, so the getter reads back the same instant. Null stores "".
        set => Set("butter.hiddenUntil", value is { } t ? t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : "");
    }
    // Pinboard off: finished shots are not saved to history (Core.HistoryRules.ShouldSave). Everything else keeps working.
    public static bool HistoryPaused { get => Get("history.paused", false); set => Set("history.paused", value); }

    // Preview lens clipboard: quarter size (half width and height) for wiki / doc pastes; on-disk unchanged.
    public static bool HalfSize { get => Get("export.halfSize", false); set => Set("export.halfSize", value); }
    public static string SendTo
    {
        get
        {
            // Nothing stored: seed from what is installed now, or nothing.
            string stored = Get<string?>("sendTo", null)
                ?? Core.SendTo.DefaultTarget(KnownApps.Installed().Select(f => f.Exe));
            return stored;
        }
        set => Set("sendTo", value);
    }

    /// <summary>Whether a card pick ever recorded a receiver.</summary>
    internal static bool SendToPicked => Get<string?>("sendTo", null) is not null;

    /// <summary>Undoes Basket.AutoRecordSendTo after the download ends as a failure nobody saw.</summary>
    internal static void ForgetSendTo() => Put("sendTo", null);
    public static string SendWindow { get => Get("sendTo.window", ""); set => Set("sendTo.window", value); }
    public static string SendToApps { get => Get("sendTo.apps", ""); set => Set("sendTo.apps", value); }
    public static string ReportContact { get => Get("reports.contact", ""); set => Set("reports.contact", value); }

    // Updates: what this install last ran as (the release notes are shown once after an updated launch),
    // and the installer build a push last announced (decimal, so it orders as a number).
    public static string LastVersion { get => Get("updates.lastVersion", ""); set => Set("updates.lastVersion", value); }
    public static string LastBuild { get => Get("updates.lastBuild", ""); set => Set("updates.lastBuild", value); }
    public static string PushStamp { get => Get("updates.pushStamp", ""); set => Set("updates.pushStamp", value); }

    /// <summary>The bell's build record for a Windows release (Core.BellRules, its own key),
    /// so a bell can never be eaten by a Mac update check.</summary>
    public static string WindowsPushStamp { get => Get("updates.windowsPushStamp", ""); set => Set("updates.windowsPushStamp", value); }
    public static bool WelcomeCanvasShown { get => Get("firstRun.welcomeShown", false); set => Set("firstRun.welcomeShown", value); }
    public static bool TourPending { get => Get("firstRun.tourPending", false); set => Set("firstRun.tourPending", value); }

    // FeatureSwitches.BuyUsButter: the optional Buy Us Butter speech bubble + (when ✕'d) menu/Find row.
    // Off until it bakes at the studio and opens on a real finish (BasketParts.WireCelebration).
    public static bool BuyUsButter { get => Get("feature.buyUsButter", false); set => Set("feature.buyUsButter", value); }

    /// <summary>
    /// Wipes every remembered setting: file to defaults, file deleted, the read-then-set onboarding
    /// flag left to recompute on its next read (with the welcome already shown it comes out true,
    /// which is why a reopened studio then restores the saved shots).
    /// </summary>
    public static void Reset()
    {
        lock (gate)
        {
            // An empty object rather than null, so the next read does not reload a file whose
            // delete failed.
            data = new JsonObject();
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        AppLog.Write("settings reset from the rescue prompt");
    }
    public static bool OnboardingFinished
    {
        get
        {
            lock (gate)
            {
                // This is computed once and stored. Afterwards the stored value wins, even if
                // WelcomeShown or the Recents change. Re-entering gate through Set is allowed
                // because C# locks are reentrant.
                if (Data["onboarding.finished"] is null)
                {
                    bool existingInstall = WelcomeShown && (WelcomeCanvasShown || Recents.Entries().Count > 0);
                    Set("onboarding.finished", existingInstall);
                }
            }
            return Get("onboarding.finished", false);
        }
        set => Set("onboarding.finished", value);
    }
    public static bool OnboardingShortcutKept { get => Get("onboarding.shortcutKept", false); set => Set("onboarding.shortcutKept", value); }
    public static bool OnboardingMicOK { get => Get("onboarding.micOK", false); set => Set("onboarding.micOK", value); }

    /// <summary>
    /// The user decided to add dictation later. Mutually exclusive with OnboardingMicOK
    /// (Core.OnboardingRules.VoicePick.Write); either turns the optional onboarding flow off.
    /// </summary>
    public static bool OnboardingMicSkipped { get => Get("onboarding.micSkipped", false); set => Set("onboarding.micSkipped", value); }

    // The coder the user picked in onboarding (Core.OnboardingRules.Target: the CLI binary, or ""
    // for none). Its own key, owned by both the onboarding flow and General settings the way
    // the tray's bell is: picking "none" in General wipes the wish and the card pick together.
    public static string OnboardingCoder
    {
        get => Get("onboarding.coder", "");
        set => Set("onboarding.coder", value);
    }

    // Did they pick at all? Only set by onboarding's write half (CoderStep.Step.Apply). The Helper
    // install handoff reads OnboardingCoder, which defaults to "" exactly like the pick of no coder,
    // so flows whose Context never wrote a card pick would wrongly treat the gate as answered.
    public static bool OnboardingCoderPicked
    {
        get => Get("onboarding.coderPicked", false);
        set => Set("onboarding.coderPicked", value);
    }
    public static bool TrayTipShown
    {
        get => Get("firstRun.menuTipShown", false);
        set => Set("firstRun.menuTipShown", value);
    }

    /// <summary>
    /// The id this install announces for shot sync: minted once on first read (a random GUID),
    /// kept in settings, and reset with them.
    /// </summary>
    public static string SyncMacId
    {
        get
        {
            // An empty stored id is treated as none and a new one is minted. The id lasts until
            // Reset.
            string id = Get("sync.macID", "");
            if (id.Length > 0) return id;
            // "pc-" followed by a 36-character hyphenated GUID makes a 39-character id.
            id = "pc-" + Guid.NewGuid().ToString("D");
            Set("sync.macID", id);
            return id;
        }
    }

    /// <summary>Copy of the raw JSON node for this key, or null: for features keeping their own
    /// structured settings in the per-install file (Sends.Preferences). Storing needs no serializer
    /// inside the type that owns the node.</summary>
    public static JsonNode? Raw(string key) { lock (gate) return Data[key]?.DeepClone(); }

    /// <summary>null removes the key.</summary>
    public static void SetRaw(string key, JsonNode? value)
    {
        lock (gate)
        {
            if (value is null) Data.Remove(key);
            else Data[key] = value.DeepClone();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (IOException) { }
        }
    }
}
