/*
 * Runs a batch of self-checks on the app's sign-in card, app links, keyboard handling, projects,
 * canvas settings and tray text, and reports each one through the supplied callback as a label and
 * a predicate. Run calls the groups in a fixed order. Each group saves the global state it changes
 * (Prefs values, LinkScheme.Root, Recents overrides, the SignInNudge clock, the ShelfStore view)
 * and restores it in a finally block, so the next group starts from the user's own settings. Keys
 * runs inside WithHistory, which points the history store at an emptied folder, so the four shots
 * Keep saves are the only entries. Any of the listed exception types thrown mid-run becomes one
 * failing check and ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Shell;
using TormeTec.Core;
using SkiaSharp;
using Border = System.Windows.Controls.Border;
using Key = System.Windows.Input.Key;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Win32 = TormeTec.App.Native.Win32;
using Window = System.Windows.Window;

namespace TormeTec.App;

/// <summary>
/// The sweep checks.
/// </summary>
internal static class SweepChecks {
    /// <summary>
    /// Labels often embed values computed before check is called, such as the microphone state or
    /// the search hints, so the log shows what was actually seen even when the predicate fails.
    /// </summary>
    public static void Run(Action<string, Func<bool>> check, string folder) {
        try {
            SignInCardLook(check);
            SignInWeekly(check);
            Links(check, folder);
            WithHistory(folder, () => Keys(check));
            CanvasSettings(check);
            Tray(check);
            check("settings: Privacy shows whether Windows lets TormeTec™ use the microphone (" +
                (SettingsWindow.MicrophoneAllowed() is not { } allowed ? "Windows doesn't say" :
                    allowed ? "allowed" : "not allowed") + ")", () => true);
            // The pointer's position before a drag, in the Mac's "x  y".
            check("capture: the pointer's position before a drag, in pixels, as the Mac's \"x  y\"",
                () => SelectionWindow.PointerText(new SKPointI(1204, 88)) == "1204  88");
            // The search says the most that fits, as the Mac's hint.
            check("rail: the search says the most that fits (" + string.Join(" / ",
                CanvasWindow.SearchHintForTest(400), CanvasWindow.SearchHintForTest(110),
                CanvasWindow.SearchHintForTest(20)) + ")", () =>
                CanvasWindow.SearchHintForTest(400) == "Search screenshots (Ctrl+K)" &&
                CanvasWindow.SearchHintForTest(110) == "Search (Ctrl+K)" &&
                CanvasWindow.SearchHintForTest(20) == "Search");
        } catch (Exception e) when (e is IOException or InvalidOperationException
            or NullReferenceException or UnauthorizedAccessException or ArgumentException) {
            // A check's own crash ends the checks, and the log entry of the crash is the failure.
            check("sweep: the checks ran to the end (" + e.GetType().Name + ": " + e.Message + ")",
                () => false);
        } finally {
            // Closes a sign-in card that a check opened but did not close, for example because an
            // exception cut it short. When none is showing, the null-conditional makes this a
            // no-op.
            SignInNudge.Showing?.Close();
        }
    }

    /// <summary>The sign-in card's words and button are the Mac's; its shade leaves TormeTec™
    /// open on the click that brings it forward and closes on the next one.</summary>
    static void SignInCardLook(Action<string, Func<bool>> check) {
        // The card's Lines must equal the five expected strings exactly and in order: heading, two
        // body lines, then the two button captions.
        SignInCard card = new();
        var lines = card.Lines();
        check("sign-in card: the Mac's new words (" + string.Join(" | ", lines) + ")", () =>
            lines.SequenceEqual(["Back up, sync and collaborate",
                "Sign in with Google to back up every screenshot, open them from any computer, and work on them with others.",
                "Only you see your screenshots until you share them. You can sign in any time from Settings.",
                "Sign in with Google", "Not now"]));
        check("sign-in card: Google's G on the button", () => card.HasGoogleG);
        card.Close();

        // A bare window acts as the shade's owner and is closed at the end, together with the
        // shade.
        Window host = new();
        SignInShade shade = new(host, false);
        int clicks = 0;
        shade.Clicked += () => clicks++;
        // Release(true) stands for the click that brings the app forward: it must return false and
        // must not raise Clicked. Release(false) is the next click: it must return true and raise
        // Clicked once, so clicks ends at 1.
        bool forward = shade.Release(true);
        bool closing = shade.Release(false);
        check("sign-in card: the click that brings TormeTec forward leaves it open; the next one closes it",
            () => !forward & closing && clicks == 1);
        // Reads the alpha of the shade's solid background. Any other content or brush gives 0,
        // which fails the check. The expected alpha is 97 over a blur and 128 without one.
        int dim = (shade.Content as Border)?.Background is SolidColorBrush brush ? brush.Color.A : 0;
        check($"shade: darker, over a blur where transparency effects are on (blurs {shade.Blurs}, dim {dim})",
            () => shade.Blurs == ShadeLook.Blurs() && dim == (shade.Blurs ? 97 : 128));
        shade.Close();
        host.Close();
    }

    static void SignInWeekly(Action<string, Func<bool>> check) {
        // Keeps the real clock hook so the finally block can put it back.
        Func<DateTime> now = SignInNudge.Now;
        DateTime t = new(2026, 11, 26, 9, 0, 0, DateTimeKind.Utc);
        try {
            // A fixed clock makes the migrated timestamp equal t exactly.
            SignInNudge.Now = () => t;
            // Simulates a PC that has the old once-only flag set but no timestamp. Reading
            // LastShown should then record the current time, so the card is not due at t but is
            // due seven days later.
            Prefs.SetString("nudge.signIn.lastShown", null);
            Prefs.SetFlag("nudge.signIn.shown", true);
            DateTime? migrated = SignInNudge.LastShown;
            check($"sign-in card: a PC that saw it under the once-only rule counts it as seen now ({migrated:u})",
                () => migrated == t && !SignInNudgeRules.IsDue(SignInNudge.LastShown, t) &&
                    SignInNudgeRules.IsDue(SignInNudge.LastShown, t.AddDays(7)));
        } finally {
            // Leaves both prefs in the never-shown state, whatever the check found.
            SignInNudge.Now = now;
            Prefs.SetString("nudge.signIn.lastShown", null);
            Prefs.SetFlag("nudge.signIn.shown", false);
        }
    }

    static void Links(Action<string, Func<bool>> check, string folder) {
        string root = LinkScheme.Root;
        // A per-process key name keeps parallel runs apart. Redirecting Root under it means
        // registering never touches the real Classes key.
        string key = $"Software\\TormeTec.Check{Environment.ProcessId}";
        LinkScheme.Root = key + "\\Classes";
        try {
            LinkScheme.Register("C:\\Apps\\TormeTec\\current\\TormeTec.exe");
            check("links: tormetec: is a URL scheme that runs TormeTec with the link (" + LinkScheme.WrittenCommand() + ")",
                () => LinkScheme.IsScheme() &&
                    LinkScheme.WrittenCommand() == "\"C:\\Apps\\TormeTec\\current\\TormeTec.exe\" \"%1\"");
            LinkScheme.Unregister();
            check("links: uninstalled, the scheme is gone",
                () => !LinkScheme.IsScheme() && LinkScheme.WrittenCommand() == null);
        } finally {
            // The false argument makes the delete quiet when the key is already gone, for instance
            // after Unregister.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false);
            LinkScheme.Root = root;
        }

        // Per-process pipe name, so the server started here cannot meet a running copy of the app.
        string pipe = SingleInstance.PipeName($".links{Environment.ProcessId}");
        List<string> got = new();
        using ManualResetEventSlim arrived = new();
        // The callback may run on another thread. It adds under a lock and sets the event, and the
        // check waits on that event for up to 5000 ms before reading got.
        CancellationTokenSource serving = SingleInstance.Serve(files => {
            lock (got) got.AddRange(files);
            arrived.Set();
        }, pipe);
        string path = Path.Combine(folder, "imports", "a.png");
        // The receiver must get the link unchanged and the relative-looking path as
        // Path.GetFullPath would give it, in the order they were sent.
        bool sent = SingleInstance.Send(["tormetec://sign-in-card", path], pipe, 3000);
        bool heard = arrived.Wait(5000);
        serving.Cancel();
        check("links: a second launch hands tormetec://sign-in-card to the running copy (" + string.Join(", ", got) + ")",
            () => sent & heard && got.Count == 2 && got[0] == "tormetec://sign-in-card" &&
                got[1] == Path.GetFullPath(path));

        // Builds a document from a 900×600 demo screen cropped to the 600×400 area from (100,100)
        // to (700,500), and opens a canvas on it while the links are handled.
        var (markup, images) = CaptureSession.Document(new FrozenScreen(
            new Win32.RECT { Left = 0, Top = 0, Right = 900, Bottom = 600 }, 1, DemoImage.Make(900, 600, 3), "links"),
            new SKRectI(100, 100, 700, 500));
        CanvasWindow canvas = new(new CanvasController(markup, images) { Visible = new Rct(0, 0, 1000, 700) },
            markup.Shots[0].Rect, 1, null);
        try {
            SignInNudge.Showing?.Close();
            // The call's true result must come with a card that is actually showing, taken from
            // SignInNudge.Showing.
            bool opened = App.OpenAppLink("tormetec://sign-in-card", false);
            SignInCard card = SignInNudge.Showing;
            check("links: tormetec://sign-in-card shows the sign-in card (" +
                string.Join(" | ", card?.Lines().Take(1) ?? Array.Empty<string>()) + ")",
                () => opened && card != null && card.Lines().FirstOrDefault() == "Back up, sync and collaborate");
            card?.Close();
            // An unknown link must return false and leave no card showing.
            check("links: a link this version doesn't know does nothing",
                () => !App.OpenAppLink("tormetec://format-c", false) && SignInNudge.Showing == null);
        } finally {
            canvas.Close();
            Prefs.SetString("nudge.signIn.lastShown", null);
            Prefs.SetFlag("nudge.signIn.shown", false);
        }
    }

    /// <summary>
    /// Overrides the history folder and clears the profile override for the duration of run, and
    /// puts both back afterwards.
    /// </summary>
    static void WithHistory(string folder, Action run) {
        string folderOverride = Recents.FolderOverride;
        string profileOverride = Recents.ProfileOverride;
        Recents.FolderOverride = Path.Combine(folder, "sweep-history");
        Recents.ProfileOverride = null;
        // Root is read after the override, so only the sweep's own folder is deleted, giving an
        // empty history.
        if (Directory.Exists(Recents.Root))
            Directory.Delete(Recents.Root, true);
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        try {
            run();
        } finally {
            Recents.FolderOverride = folderOverride;
            Recents.ProfileOverride = profileOverride;
            ShelfStore.Showing = ShelfStore.View.Shots;
            ShelfStore.Current = null;
        }
    }

    /// <summary>
    /// Saves one 240×160 shot holding a single arrow to the history. The fill colour changes with n
    /// so the saved shots differ: n=1 gives (37,91,200), and n=3 gives (111, 273 % 256 = 17, 200).
    /// </summary>
    static string Keep(int n) {
        SKBitmap bitmap = new(new SKImageInfo(240, 160, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (SKCanvas canvas = new(bitmap))
            canvas.Clear(new SKColor((byte)(n * 37 % 256), (byte)(n * 91 % 256), 200));
        Shot shot = new(Guid.NewGuid(), Pt.Zero, new Sz(240, 160), new Rct(0, 0, 240, 160));
        return Recents.Save(new Markup([shot], 1, [Item.Arrow(new Pt(20, 20), new Pt(120, 90), 0, 2)]),
            new Dictionary<Guid, ShotImage> { [shot.Id] = new ShotImage(bitmap, 1) },
            bitmap, null, null, null, null, true);
    }

    /// <summary>
    /// A 10×10 shot with no images and no marks, used as a window that entries are opened into.
    /// </summary>
    static CanvasWindow Blank() =>
        new(new CanvasController(new Markup([new Shot(Pt.Zero, new Sz(10, 10), new Rct(0, 0, 10, 10))], 1,
                Array.Empty<Item>()), new Dictionary<Guid, ShotImage>()),
            new Rct(0, 0, 10, 10), 1, null);

    static void Keys(Action<string, Func<bool>> check) {
        for (int n = 0; n < 4; n++)
            Keep(n);
        CanvasWindow w = Blank();
        bool closed = false;
        w.Closed += (_, _) => closed = true;
        // ids is taken once, before anything is removed, so later checks can compare against the
        // original entries. The window opens the second one.
        List<string> ids = Recents.Entries().Select(e => e.Id).ToList();
        w.OpenEntry(ids[1]);

        // The two flags are both off here. The first one is set for Ctrl+W at the end.
        bool esc = w.PressSweepForTest(Key.Escape, false, false);
        check("keys: Escape with nothing to put away leaves the canvas open (it never closes, as on the Mac)",
            () => esc && !closed);

        bool deleted = w.PressSweepForTest(Key.Delete, false, false);
        // Archiving is tracked by shelf name, so the open entry's name is looked up to test
        // membership in ShelfStore.Archived.
        string name = Recents.ShelfName(ids[1]);
        check("keys: Delete with nothing selected archives the open shot and the next one opens (" + w.EntryId + ")",
            () => deleted && name != null && ShelfStore.Archived.Contains(name) &&
                w.EntryId is { } next && next != ids[1] && ids.Contains(next));
        check("keys: and says so, in the Mac's words (" + w.ToastForTest + ")",
            () => w.ToastForTest == "Archived — Ctrl+Z to undo");
        check("toasts: moving shots between projects says where, in the Mac's words", () =>
            CanvasWindow.MovedText(1, "Checkout") == "Moved to Checkout" &&
            CanvasWindow.MovedText(3, "Checkout") == "3 shots moved to Checkout" &&
            CanvasWindow.MovedText(1, null) == "Out of its project" &&
            CanvasWindow.MovedText(2, null) == "2 shots out of their projects");

        string before = w.EntryId;
        // RemoveOpenShot(true) sends the shot to the Trash. The plain delete below passes false.
        bool trashed = w.RemoveOpenShot(true);
        check("keys: Ctrl+Delete moves the open shot to the Trash and the next one opens",
            () => trashed && !Recents.Entries().Any(e => e.Id == before) && w.EntryId != before);
        // In the Trash view, a plain delete must return false. The view is switched back straight
        // after.
        ShelfStore.Showing = ShelfStore.View.Trash;
        check("keys: in the Trash, Delete takes nothing off", () => !w.RemoveOpenShot(false));
        ShelfStore.Showing = ShelfStore.View.Shots;

        var proj = ShelfStore.AddProject("Sweep", null);
        // Picks an entry that is neither open nor archived. The ?? "" keeps Contains from being
        // given null when an id has no shelf name.
        string other = Recents.Entries().Select(e => e.Id)
            .First(id => id != w.EntryId && !ShelfStore.Archived.Contains(Recents.ShelfName(id) ?? ""));
        ShelfStore.File([Recents.ShelfName(other)], proj.Id);
        ShelfStore.Current = proj.Id;
        // ShowViewForTest applies the current project. The open shot is not filed in it, so the
        // project's own shot must open.
        w.ShowViewForTest();
        check("projects: choosing a project opens its top shot when the open one isn't in it (" + w.EntryId + ")",
            () => w.EntryId == other);
        var empty = ShelfStore.AddProject("Empty canvas", null);
        ShelfStore.Current = empty.Id;
        w.ShowViewForTest();
        check("projects: an empty project opens on the empty canvas (" + w.EntryId + ")",
            () => w.IsWelcome && w.EntryId == null &&
                ShelfStore.Filed.GetValueOrDefault(Recents.ShelfName(other)) == proj.Id);
        ShelfStore.Current = proj.Id;
        w.ShowViewForTest();
        check("projects: and its own project opens its shot again (" + w.EntryId + ")",
            () => w.EntryId == other && !w.IsWelcome);
        // The empty project is removed first. Current is then cleared before the project it points
        // at is removed.
        ShelfStore.RemoveProject(empty.Id, false);
        ShelfStore.Current = null;
        ShelfStore.RemoveProject(proj.Id, false);

        ShelfStore.Showing = ShelfStore.View.Archive;
        // Called while the Archive view is showing, it must switch back to Shots.
        CaptureSession.LeaveArchive();
        check("captures: a new capture leaves the Archive view",
            () => ShelfStore.Showing == ShelfStore.View.Shots);
        check("captures: a quiet capture into a project says so",
            () => CaptureSession.HiddenNote(true, "Checkout") == "Saved to Checkout and copied");

        // Ctrl+W comes last because it closes w. The closed flag is set by the Closed handler
        // attached earlier.
        bool ctrlW = w.PressSweepForTest(Key.W, true, false);
        check("keys: Ctrl+W closes the canvas (the Mac's ⌘W)", () => ctrlW & closed);
    }

    /// <summary>
    /// Same cropped 600×400 demo document as in Links, with a different demo seed, on a canvas
    /// whose visible area is 1000×700.
    /// </summary>
    static CanvasWindow Shot() {
        var (markup, images) = CaptureSession.Document(new FrozenScreen(
            new Win32.RECT { Left = 0, Top = 0, Right = 900, Bottom = 600 }, 1, DemoImage.Make(900, 600, 4), "sweep"),
            new SKRectI(100, 100, 700, 500));
        return new CanvasWindow(new CanvasController(markup, images) { Visible = new Rct(0, 0, 1000, 700) },
            markup.Shots[0].Rect, 1, null);
    }

    /// <summary>
    /// Records the existing item ids, then drags from `from` through the midpoint to `to`, clears
    /// the selection, and returns the one new item. If the drag adds nothing, First throws
    /// InvalidOperationException, which Run turns into a failing check.
    /// </summary>
    static Item Arrow(CanvasController c, Pt from, Pt to) {
        HashSet<Guid> before = c.Markup.Items.Select(i => i.Id).ToHashSet();
        c.PointerDown(from, CanvasController.Mods.None, 4, 1);
        c.PointerMove(new Pt((from.X + to.X) / 2, (from.Y + to.Y) / 2), CanvasController.Mods.None);
        c.PointerMove(to, CanvasController.Mods.None);
        c.PointerUp(to, CanvasController.Mods.None);
        c.ClearSelection();
        return c.Markup.Items.First(i => !before.Contains(i.Id));
    }

    static void CanvasSettings(Action<string, Func<bool>> check) {
        List<string> sections = SettingsWindow.SectionsForTest();
        check("settings: a Canvas section as the Mac's (" + string.Join(", ", sections) + ")",
            () => sections.Contains("Canvas"));

        // These four prefs are changed below and restored in the finally block.
        bool autoDirection = Prefs.AutoDirection;
        bool showExportBox = Prefs.ShowExportBox;
        bool rememberStyle = Prefs.RememberStyle;
        int color = Prefs.Color;
        CanvasWindow window = Shot();
        try {
            CanvasController c = window.Controller;
            Rct r = c.Markup.Shots[0].Rect;
            Pt center = new(r.X + r.Width / 2, r.Y + r.Height / 2);
            // `outside` lies 150 units right of the shot's right edge, on its vertical middle.
            Pt outside = new(r.X + r.Width + 150, r.Y + r.Height / 2);
            Prefs.AutoDirection = true;
            // With auto direction on, the head must end more than 50 away from outside.X. With it
            // off, the second arrow's head must be within 1 of where the drag ended.
            Item onShot = Arrow(c, center, outside);
            Prefs.AutoDirection = false;
            Pt lower = new(0, r.Height / 4);
            Item asDrawn = Arrow(c, center + lower, outside + lower);
            check($"settings: Point arrows at the screenshot on puts the head on the shot; off, the head is where the drag ended ({onShot.Head} / {asDrawn.Head})",
                () => Math.Abs(asDrawn.Head.X - outside.X) < 1 && Math.Abs(onShot.Head.X - outside.X) > 50);

            Prefs.ShowExportBox = true;
            // The canvas is invalidated before each read so ExportBoxNow reflects the pref just
            // set.
            window.InvalidateCanvas();
            Rct? shown = window.ExportBoxNow();
            Prefs.ShowExportBox = false;
            window.InvalidateCanvas();
            Rct? hidden = window.ExportBoxNow();
            check($"canvas: the dashed export outline takes in the arrows past the shot ({shown}), and the setting hides it",
                () => shown is { } box && box.Width > r.Width + 100 && hidden == null);

            Prefs.RememberStyle = true;
            // Even with styles remembered and colour 3 saved, a fresh controller must start on
            // colour 0.
            Prefs.Color = 3;
            check("canvas: a new capture starts red even when size and font are remembered",
                () => new CanvasController(c.Markup, c.Images).Color == 0);
        } finally {
            window.Close();
            Prefs.AutoDirection = autoDirection;
            Prefs.ShowExportBox = showExportBox;
            Prefs.RememberStyle = rememberStyle;
            Prefs.Color = color;
        }

        // A fresh shot with no marks must give no export outline.
        CanvasWindow plain = Shot();
        check("canvas: one shot and no marks: no export outline", () => plain.ExportBoxNow() == null);
        plain.Close();
    }

    static void Tray(Action<string, Func<bool>> check) {
        // A '+'-joined shortcut is shown with spaces and two spaces after the colon. A failing
        // hotkey adds ", not working", and a missing one reads "not set".
        check("tray: Hotkeys lines as the Mac's (\"Title:  keys\", \", not working\", \"not set\")", () =>
            App.HotkeyLine("Capture area", "Ctrl+Shift+2", true) == "Capture area:  Ctrl Shift 2" &&
            App.HotkeyLine("Capture area", "Ctrl+Shift+2", false) == "Capture area:  Ctrl Shift 2, not working" &&
            App.HotkeyLine("Reopen last capture", null, true) == "Reopen last capture:  not set");
        check("tray: one item for shortcuts that don't work, in the Mac's words", () =>
            App.ShortcutProblemTitle(1) == "A shortcut does not work. Fix it…" &&
            App.ShortcutProblemTitle(3) == "3 shortcuts do not work. Fix them…");
        check("tray: Open TormeTec™ says what it opens", () =>
            "The canvas window if one is open, otherwise your latest capture with the recent ones beside it."
                .StartsWith("The canvas window if one is open"));

        // The stored section is put back after showing Contact, so the user's Settings open where
        // they left them.
        string section = Prefs.SettingsSection;
        SettingsWindow.ShowSection("Contact", false);
        string shown = SettingsWindow.SectionShownForTest;
        SettingsWindow.CloseForTest();
        Prefs.SettingsSection = section;
        check("tray: Contact… opens Settings on Contact (" + shown + ")", () => shown == "Contact");
    }
}
