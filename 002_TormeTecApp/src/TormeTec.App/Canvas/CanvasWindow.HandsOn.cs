/*
 * Assembles the hands-on tour steps for the practice shot, plus a rail step copied from an
 * existing one. Each step's OnEnter stores counters in tourBase (marks, tool picks, rail clicks,
 * widths), and its Task checks compare live counters with them through Base, so only actions taken
 * after the step began count. Base gives infinity for a key never stored, so a check like count >
 * Base stays false until a value is stored.
 */
using System.Windows.Controls;
using System.Windows.Input;
using TormeTec.App.History;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow
{
    // The hands-on half of the tour: the main tools tried on the practice shot, then the
    // sidebars.
    private List<TourStep> HandsOnSteps()
    {
        // What was last typed in the comment step, and since when.
        var lastWords = ""; var wordsSince = DateTime.MaxValue;
        var steps = new List<TourStep?>
        {
            new("Meet your practice shot",
                "Here’s a made-up screen to play on, so your own shots stay just as they are. "
                + "We’ll try the main tools in the bar on it, then the sidebars, and it melts "
                + "away like butter when we’re done.")
            { Key = "practice", Aim = () => copyPillButton, OnEnter = ShowPractice },
            HandsOnToolStep(CanvasTool.Arrow, ItemKind.Arrow, "Draw an arrow",
                "Click the arrow in the bar.",
                "Now drag across the practice shot, from where the note goes to what it points at."),
            new("Write a comment", "Click Aa in the bar.")
            {
                Key = "tool.text", Above = true, Aim = () => toolButtons[nameof(CanvasTool.Text)], OnEnter = () =>
                {
                    // If Aa has already been picked at least as often as the stored base, the base
                    // drops to 0 so the first task passes at once (base 2, picks 2 → 0, and 2 >
                    // 0); otherwise the base is kept.
                    tourBase["tool.text"] = Base("tool.text") <= Picks(CanvasTool.Text) ? 0 : Base("tool.text");
                    // With 2 marks and 1 comment present on entry, the checks below need a third
                    // mark or a second comment.
                    tourBase["marks"] = PracticeMarks();
                    tourBase["count"] = PracticeCount(ItemKind.Text);
                    Opened("tool.text");
                    // lastWords and wordsSince are locals captured by these lambdas, so they
                    // persist for this list of steps.
                    lastWords = "";
                },
                Task = [new("Click Aa in the bar.", () => toolButtons[nameof(CanvasTool.Text)], () => Picks(CanvasTool.Text) > Base("tool.text")),
                        new("Click anywhere on the practice shot and type a note, any words you like.",
                            () => editor, () =>
                        {
                            // Any new practice mark, even of another kind, finishes this task, and
                            // AnnotatedInstead keeps the Text tool armed.
                            if (AnnotatedInstead(CanvasTool.Text, Base("marks"))) return true;
                            if (editor.Text != lastWords) { lastWords = editor.Text; wordsSince = DateTime.UtcNow; }
                            return PracticeCount(ItemKind.Text) > Base("count");
                        })],
                WaitsForNext = true, Again = "Write another if you like, then click Next."},
            HandsOnToolStep(CanvasTool.Box, ItemKind.Box, "Draw a box",
                "Click the box in the bar (or press B).",
                "Drag a box round something on the practice shot. Ctrl-drag draws one any time."),
            HandsOnToolStep(CanvasTool.Redaction, ItemKind.Redaction, "Hide something private",
                "Click Redact, the chequered square, or press R.",
                "Drag over a bit of the practice shot to pixelate it, as you would a password or an email."),
            HandsOnToolStep(CanvasTool.Highlighter, ItemKind.Highlight, "Highlight a line",
                "Click the highlighter, or press H.",
                "Drag along a line of the practice shot, like a marker pen on paper."),
            HandsOnToolStep(CanvasTool.Pencil, ItemKind.Pencil, "Scribble with the pencil",
                "Click the pencil, the squiggle beside the arrow, or press P.",
                "Draw anything you like on the practice shot: a circle, a tick, your initials. Esc puts the pencil down."),
            HandsOnTaskStep(copyPillButton, "copy", "Copy it, or send it",
                "Click Copy (or press Enter) and the marked-up shot is on your clipboard, or click the arrow beside the send button to pick the AI coder Ctrl+Enter sends it to. Spotlight, the magnifier, colours, sizes and Undo are in the bar too, whenever you fancy them.",
                () =>
                {
                    // Cleared first so a copy pressed before this step does not count.
                    TormeTec.App.Capture.CaptureSession.CopyWasPressed = false;
                    // Ask reruns CheckTourStep as soon as the flag turns true; the Closed handler
                    // detaches it from the static CaptureSession event so a closed window is no
                    // longer called.
                    TormeTec.App.Capture.CaptureSession.CopyWasPressedChanged += Ask;
                    Closed += (_, _) => TormeTec.App.Capture.CaptureSession.CopyWasPressedChanged -= Ask;
                    return;
                    void Ask() { if (TormeTec.App.Capture.CaptureSession.CopyWasPressed) CheckTourStep(); }
                },
                () => TormeTec.App.Capture.CaptureSession.CopyWasPressed),
            new TourStep(
                "Your sidebars",
                "Click the arrow at the top left to fold the project sidebar away.")
            {
                Key = "sidebar.strip", Aim = () => sidebarRows, OnEnter = () =>
                {
                    Opened("sidebar.strip"); Opened("sidebar.rail");
                    tourBase["strip"] = projectStrip.Width;
                    tourBase["pane"] = sidebarRows.Width;
                },
                Task =
                [
                    new("Click the arrow at the top left to fold the project sidebar away.",
                        () => projectStrip, () => !projectStrip.Expanded),
                    new("Now click it again to open it out. Your projects live here: make one with + and drag shots onto it. "
                        + "Drag the edge of the rail or of the right sidebar to make either wider or narrower.",
                        () => sidebarRows, () => tourStage > 0 && projectStrip.Expanded || History.Recents.Paged),
                ]
            },
        };
        // OfType drops null entries, so the returned list holds only real steps.
        return steps.OfType<TourStep>().ToList();
    }
    /// <summary>
    /// The with expression copies the first rail step and replaces only Key, Aim, OnEnter and Task;
    /// its wording and other settings come from the original.
    /// </summary>
    private TourStep RailShotsStep() => RailTourSteps[0] with
    {
        Key = "rail.shots",
        Aim = RailShotsAim,
        OnEnter = () =>
        {
            // The open entry's string hash ("" when none) is stored as a double to fit tourBase;
            // it is compared only within the same run, where the hash is stable.
            tourBase["rail.shots"] = (EntryId ?? "").GetHashCode();
            tourBase["thumbs"] = rail.Clicks;
        },
        Task =
        [
            new("Every screenshot lands at the top of this rail. Click yours to open it; Up and Down step through them.",
                RailShotsAim, () =>
                {
                    // Nothing counts while the practice shot is up. After that, a different open
                    // entry passes, as does any new rail click: entering with 4 clicks, a fifth
                    // passes even on the same shot.
                    if (IsPractice) return false;
                    var now = EntryId;
                    return (now is not null && now.GetHashCode() != Base("rail.shots"))
                        || rail.Clicks > Base("thumbs");
                }),
        ],
    };
}
