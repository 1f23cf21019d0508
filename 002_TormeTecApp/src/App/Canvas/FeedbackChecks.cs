using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

internal static class FeedbackChecks
{
    // The feedback card's checks: its steps, the reply address it sends and keeps,
    // the version line never reading 0, and renders of the card in both themes.
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // What was handed to the send, which is exactly what the person asked for.
        var sent = new List<(string Message, FeedbackReply Reply)>();
        // Every check name gets the "feedback: " prefix, so results from this card can be told
        // apart from other cards' results.
        void Test(string name, Func<bool> test) => check("feedback: " + name, test);
        // This is read before anything is cleared, so the finally block can restore the person's
        // own saved address.
        var savedEmail = Prefs.String("feedback.replyEmail");
        // Each send is recorded in `sent` and reports success, so nothing leaves the machine. The
        // finally block sets this back to null.
        FeedbackCard.SendOverride = (message, reply) =>
        {
            sent.Add((message, reply));
            return Task.FromResult(true);
        };
        try
        {
            // A clean slate, so the first step is the one a new person sees.
            Prefs.SetString("feedback.replyEmail", null);
            var (card, done) = FeedbackCard.MakeForTest(dark: false, text: "Pin shots to the top", kind: true);
            Lay(card);
            Save(card, folder, "feedback-1-reply.png");

            // A malformed address holds the card open, and the note names the fault.
            card.EmailForTest.Text = "dana@studio";
            // The wait's result is thrown away. The check below reads the card's state, whether or
            // not the send finished.
            _ = card.SendForTest(closes: true).Wait(2000);
            Test("a bad address is named and nothing goes (" + card.Note + ")",
                () => sent.Count == 0 && card.Note.Contains("email address") && card.Step == 1);

            // A good address goes as the person's reply address and is kept for
            // next time; then the pitch, not a close.
            card.EmailForTest.Text = "dana@studio.co";
            // Pump keeps the dispatcher running while the send completes, for up to three seconds.
            Pump(card.SendForTest(closes: true));
            Test("a good one goes as the reply address, and is kept for next time",
                () => sent.Count == 1 && sent[0].Reply.Email == "dana@studio.co"
                      && sent[0].Message == "Feature or bug: Pin shots to the top"
                      && done.IsCompletedSuccessfully && done.Result
                      && Prefs.String("feedback.replyEmail") == "dana@studio.co");
            Test("then the sign-in pitch", () => card.Step == 2);
            Lay(card);
            Save(card, folder, "feedback-2-pitch.png");
            card.Close();

            // A second card, dark this time, already knows the remembered address.
            var (quiet, _) = FeedbackCard.MakeForTest(dark: true, text: "Dark rail", kind: false);
            Lay(quiet);
            Save(quiet, folder, "feedback-1-reply-dark.png");
            Test("the address typed last time is offered again",
                () => quiet.EmailForTest.Text == "dana@studio.co");
            Pump(quiet.SendForTest(closes: false));
            Test("Send without email goes with nobody to answer, and with the pitch declined this week it just closes",
                () => sent.Count == 2 && sent[1].Reply == FeedbackReply.None && quiet.Step == 1);
            Test("the version line never says (0)",
                () => !SettingsWindow.VersionAndBuild.EndsWith("(0)"));
            // One more dark card, sent on to its sign-in step for a render.
            var signed = FeedbackCard.MakeForTest(dark: true, text: "x y", kind: true).Item1;
            Lay(signed);
            Pump(signed.SendForTest(closes: false));
            // The card is laid out again after the step changes. Otherwise Save would measure the
            // previous step, or skip if its width is zero.
            Lay(signed);
            Save(signed, folder, "feedback-2-pitch-dark.png");
            signed.Close();
        }
        catch (Exception e) when (e is InvalidOperationException or NullReferenceException
                                      or ArgumentException or IOException or AggregateException)
        {
            Test("the checks ran (" + e.GetType().Name + ": " + e.Message + ")", () => false);
        }
        finally
        {
            FeedbackCard.SendOverride = null;
            Prefs.SetString("feedback.replyEmail", savedEmail);
        }
    }

    private static void Pump(Task t)
    {
        // The three-second cap means a send that never completes returns here unfinished, and the
        // check that follows fails.
        var until = DateTime.UtcNow.AddSeconds(3);
        while (!t.IsCompleted && DateTime.UtcNow < until)
            Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.Background);
    }

    private static void Lay(Window w)
    {
        if (w.Content is not FrameworkElement root) return;
        // The width is fixed to the window and the height is unbounded, so the content decides the
        // height. It is then arranged at exactly its desired size.
        root.Measure(new Size(w.Width, double.PositiveInfinity));
        root.Arrange(new Rect(root.DesiredSize));
        root.UpdateLayout();
    }

    private static void Save(Window w, string folder, string name)
    {
        // A card with no laid-out width is skipped, because a zero-sized bitmap cannot be made.
        if (w.Content is not FrameworkElement root || root.ActualWidth <= 0) return;
        var m = root.Margin;
        // ActualWidth excludes the margin, so it is added back, then doubled for 192 dpi. For
        // example, 300 wide with margins of 6 and 6 gives 624 pixels.
        var w2 = (int)Math.Ceiling((root.ActualWidth + m.Left + m.Right) * 2);
        var h2 = (int)Math.Ceiling((root.ActualHeight + m.Top + m.Bottom) * 2);
        var bmp = new RenderTargetBitmap(w2, h2, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(root);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(Path.Combine(folder, name));
        enc.Save(fs);
    }
}
