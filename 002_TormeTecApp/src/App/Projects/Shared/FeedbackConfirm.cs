using System.Windows;
using System.Windows.Interop;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.App.Sync;
using TormeTec.Core;
using static TormeTec.Core.Shelves;
using Forms = System.Windows.Forms;

namespace TormeTec.App.Projects.Shared;

/// The "send as feedback?" question raised when a pasted shot looks like a bug report
/// (Feedback words). A TaskDialog rather than a MessageBox. Audits and headless runs
/// answer in silence, and choosing to move the shot somewhere lists the places it can
/// go (None, Shelves, shared projects).
internal static class FeedbackConfirm
{
    /// Test seam: answers without showing the dialog.
    public static Func<int, bool, Answer>? AnswerForTest { get; set; }

    /// Test seam: consulted right where the place list is shown - after filtering
    /// shared stacks to project roles - so the filter itself is testable.
    public static Func<IReadOnlyList<(Place place, string name)>, Place?>? ChooseForTest { get; set; }

    /// One question at a time: the dialog is modal, but a second paste queued behind it
    /// would pop its own window when the first one closes.
    public static bool Showing { get; private set; }

    private static bool InChecks =>
        Updates.IsAutopilot || Environment.GetEnvironmentVariable("TORMETEC_TEST") != null;

    public static Answer Ask(Window? owner, int count, bool dropping = false)
    {
        // The test seam wins over the headless check, so tests get the answer they scripted rather
        // than the silent default.
        if (AnswerForTest is { } fake) return fake(count, dropping);
        if (InChecks)
        {
            // The queue records the question that WOULD be asked: audits count what
            // reaches the dialog rather than an answer no run could check.
            UnansweredForTest.Add(FeedbackWords.Question(count));
            // With no one to answer, a drop falls back to Cancel and a paste to Move. The same
            // defaults are used below when a question is already showing.
            return dropping ? Answer.Cancel : Answer.Move;
        }
        // A second question while one is open gets the silent default instead of a second window.
        if (Showing) return dropping ? Answer.Cancel : Answer.Move;
        Showing = true;
        try
        {
            // When dropping, the second button is a plain Cancel instead of the move.
            var send = new Forms.TaskDialogButton("Send", true, true);
            var move = dropping
                ? Forms.TaskDialogButton.Cancel
                : new Forms.TaskDialogButton("Move to Another Project…", true, true);
            var dlg = new Forms.TaskDialogPage
            {
                Caption = "TormeTec Feedback",
                Heading = FeedbackWords.Question(count),
                Text = FeedbackWords.QuestionMessage(count),
                Buttons = { send, move },
                DefaultButton = send,
                AllowCancel = true,
                Icon = Icon(),
            };
            var hit = Show(owner, dlg);
            // Any button but Send maps to the fallback. Because AllowCancel lets the dialog close
            // without a choice, closing it counts as Cancel when dropping and as Move when
            // pasting.
            return hit == send ? Answer.Send : dropping ? Answer.Cancel : Answer.Move;
        }
        finally
        {
            // Reset even if the dialog throws; otherwise every later question would take the
            // silent default.
            Showing = false;
        }
    }

    private static Forms.TaskDialogButton Show(Window? owner, Forms.TaskDialogPage page)
    {
        // Visual styles are enabled once; the dialog centers on the owner only while the
        // owner is visible and has a window handle, otherwise on the screen.
        if (!styled)
        {
            Forms.Application.EnableVisualStyles();
            styled = true;
        }
        // A hidden owner or one without a handle yet cannot anchor CenterOwner, so those cases
        // center on the screen.
        if (owner is { IsVisible: true } &&
            new WindowInteropHelper(owner).Handle is { } handle && handle != nint.Zero)
            return Forms.TaskDialog.ShowDialog(handle, page, Forms.TaskDialogStartupLocation.CenterOwner);
        return Forms.TaskDialog.ShowDialog(page, Forms.TaskDialogStartupLocation.CenterScreen);
    }

    /// Every place a pasted feedback shot can go: None (strips it, stays local), each
    /// personal stack - named to match the strip and Shelves - and each shared stack
    /// whose role allows adding (viewers are left out).
    public static List<(Place place, string name)> Places()
    {
        // None is always first, so the list is never empty even with no projects and sharing off.
        var list = new List<(Place place, string name)> { (Place.None, "No Project (All Shots)") };
        // Shared ids are skipped here so a shared project is listed once, in the shared part, not
        // also as private.
        list.AddRange(ProjectStrip.OrderedProjects()
            .Where(p => !Sharing.IsShared(p.Id))
            .Select(p => (Place.Private(p.Id), p.Name)));
        // Feedback entries stay out of the shared list.
        if (Sharing.On && Sharing.Store is { } store)
            list.AddRange(store.Projects.Where(p => !p.IsFeedback && SharedMerge.CanAdd(p.Role))
                .Select(p => (Place.Shared(p.Id), $"{p.Name} (shared)")));
        return list;
    }

    /// Asks where moved shots should go. Headless runs record the question and answer
    /// null, as does a second question while one is already showing.
    public static Place? Choose(Window? owner, int count)
    {
        // Built before the seam so the fake receives the already filtered list.
        var places = Places();
        if (ChooseForTest is { } fake) return fake(places);
        if (InChecks)
        {
            UnansweredForTest.Add("Move to Another Project");
            return null;
        }
        if (Showing) return null;
        Showing = true;
        try
        {
            return ProjectPicker.Ask(owner, count);
        }
        finally
        {
            Showing = false;
        }
    }

    /// Where one shot already lives. Only a project the user could pick is a place:
    /// local projects and shared projects. null means the id is gone (removed after the
    /// shot) or belongs to the Feedback project, which is never a place.
    public static Place? PlaceFor(string? id)
    {
        // A shot with no project id sits in All Shots, which is the None place.
        if (id == null) return Place.None;
        if (SharedProjects.IsFeedback(id)) return null;
        // The shared check comes first, so an id known both locally and as shared resolves to
        // Shared.
        if (!Sharing.IsShared(id) && ShelfStore.Projects.Any(p => p.Id == id)) return Place.Private(id);
        var shared = Sharing.Store?.ProjectById(id);
        return shared is null || shared.IsFeedback ? null : Place.Shared(id);
    }

    /// Takes the named shots back out of the shared store, then files them in the
    /// chosen place: a shared project gets them added, a private one moves them locally.
    public static void Move(IReadOnlyList<string> names, Place place)
    {
        var store = Sharing.Store;
        if (store is null) return;
        foreach (var name in names) store.Undo(name);
        // Shots are matched by shelf name; entries with no shelf name or one not in names are left
        // out.
        var shots = Recents.Entries().Select(e => (id: e.Id, name: Recents.ShelfName(e.Id)))
            .Where(x => x.name is not null && names.Contains(x.name))
            .Select(x => (x.id, x.name!)).ToList();
        if (place.Kind == "shared")
        {
            store.Add(shots!, place.Id);
            Sharing.Nudge(0.5);
        }
        else
        {
            // None strips the tag; a private stack files it.
            if (place.Kind == "private")
                ShelfStore.Move(names, place.Id);
            // Only None and private places reach this, and nothing is reported when there is no
            // sync client.
            foreach (var (id, _) in shots) Syncing.Client?.Saved(id);
        }
    }

    /// <summary>
    /// A project removed since it was chosen still gets a readable name.
    /// </summary>
    public static string PlaceName(Place place) => place.Kind switch
    {
        "private" => ShelfStore.Projects.FirstOrDefault(p => p.Id == place.Id)?.Name ?? "the project",
        "shared" => Sharing.Store?.ProjectById(place.Id)?.Name ?? "the project",
        _ => "All shots",
    };

    /// The feedback face of the project strip, rendered as the dialog's icon - the
    /// question looks like what happens next instead of like a system warning.
    private static Forms.TaskDialogIcon Icon()
    {
        try
        {
            var face = new System.Windows.Controls.Border
            { Width = 60, Height = 60, Margin = new Thickness(2) };
            // The face is built off-screen with no window, so it gets no layout pass of its own.
            ProjectStrip.FeedbackFace(face, dark: false);
            // The render floats without background, so drop its drop-shadow rather
            // than leave a smudge on the icon.
            face.Effect = null;
            var host = new System.Windows.Controls.Grid { Width = 64, Height = 64, Children = { face } };
            // Measure and Arrange are called by hand because RenderTargetBitmap renders only
            // laid-out elements; skipping them would give a blank icon.
            host.Measure(new Size(64, 64));
            host.Arrange(new Rect(0, 0, 64, 64));
            host.UpdateLayout();
            // At 96 dpi a 64-unit host is exactly 64×64 pixels.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                64, 64, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(host);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using var ms = new System.IO.MemoryStream();
            encoder.Save(ms);
            // Rewound so Bitmap reads the PNG from its start.
            ms.Position = 0;
            using var image = new System.Drawing.Bitmap(ms);
            return new Forms.TaskDialogIcon(System.Drawing.Icon.FromHandle(image.GetHicon()));
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException
            or System.Runtime.InteropServices.ExternalException)
        {
            // If rendering fails, the stock information icon is shown instead and the question is
            // still asked.
            return Forms.TaskDialogIcon.Information;
        }
    }

    /// Visual styles are enabled once per run.
    private static bool styled;

    /// What the checks see of a question they could not answer.
    public static List<string> UnansweredForTest { get; } = [];

    public enum Answer { Send, Move, Cancel }

    /// A project the picker lists, by the origin that makes it addressable: a local
    /// ShelfStore id, a shared project id, or none.
    public sealed record Place(string Kind, string? Id)
    {
        public static readonly Place None = new("none", null);
        public static Place Private(string id) => new("private", id);
        public static Place Shared(string id) => new("shared", id);
    }
}
