/*
 * Drives the plan purchase flow through three scenarios and reports each outcome through the
 * supplied check callback, saving PNG snapshots of the plans overlay along the way. Run saves the
 * global Planning and Capsule settings, then runs Moments, Escape and CardTrial in that order
 * against one shared PlanStandIn server, and restores everything in its finally block. Each
 * scenario stages a sample account, sets the canned server replies it needs, and replaces the
 * payment sheet with a delegate that returns a chosen CheckoutOutcome. It then clicks buttons or
 * calls Planning directly, and pumps the dispatcher with Until until the expected Planning.Moment
 * appears. Draw and Save render the overlay to image files, logging instead of failing when an
 * image cannot be written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Automation;
using System.Windows.Threading;
using TormeTec.Core;

namespace TormeTec.App.Plans;

/// <summary>
/// Checks for the plans' moments: a started trial celebrates, Keep Pro is confirmed on
/// Plans before Stripe is opened, Not Now goes back to the cards, paying brings Welcome
/// to Pro (and when it renews, with the price), an honest "nothing was charged" when the
/// form is closed unpaid, Esc closes only what is on top, and Start using Pro closes the
/// plans. Stripe's checkout page is stood in for, so nothing is paid.
/// </summary>
internal static class PlanMomentChecks
{
    /// <summary>
    /// The check callback takes a label and a predicate. The scenarios share global state, so they
    /// are not independent: Moments clears the sheet presenter before Escape runs, and each
    /// scenario sets ShowsMoments itself.
    /// </summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // The quiet flag and the moments switch are read before anything changes them, so the
        // finally block can put back exactly what the caller had.
        var wasQuiet = Capsule.Quiet;
        var old = Planning.ShowsMoments;
        // Snapshots go under folder/plans/moments, and the directory is created before any Draw or
        // Save writes into it.
        var dir = Path.Combine(folder, "plans", "moments");
        try
        {
            Directory.CreateDirectory(dir);
            Capsule.Quiet = true;
            var server = new PlanStandIn();
            Moments(check, dir, server);
            Escape(check, dir, server);
            CardTrial(check, dir, server);
        }
        catch (Exception f) when (f is IOException or InvalidOperationException
            or NullReferenceException or KeyNotFoundException or ArgumentException)
        {
            // Only the listed exception types are caught. One of them turns into a single failing
            // check whose label names the type and message, so the run still records a result.
            check($"plan moments: the checks ran to the end ({f.GetType().Name}: {f.Message})",
                () => false);
        }
        finally
        {
            // Every global the scenarios touch is reset here, whether they finished or threw. That
            // covers the moments switch, the sheet presenter, the sheet parent, any open checkout
            // window, the overlay, the current moment, the notes and the staged account, so
            // nothing from the checks leaks into later code.
            Planning.ShowsMoments = old;
            Planning.PresentForChecks = null;
            Planning.SheetParentForChecks = null;
            PlanCheckoutWindow.CloseOpen();
            PlansOverlay.Close();
            Planning.Moment = null;
            Planning.Notes.Forget();
            Planning.Unstage();
            Capsule.Quiet = wasQuiet;
        }
    }

    /// <summary>Waits for the work to finish (reporting a quiet failure rather than a hang).</summary>
    static void Wait(Func<Task> work, double seconds = 15)
    {
        // The task starts at once and is never awaited. Completion is detected by polling
        // IsCompleted from the pumped dispatcher loop.
        var task = work();
        // If the seconds run out first, Wait returns anyway with the task still running, and the
        // caller's next check sees whatever state had been reached.
        Until(() => task.IsCompleted, seconds);
        // Only the first inner exception of a faulted task is logged. Nothing is thrown, so the
        // checks that follow decide pass or fail from the resulting state.
        if (task.IsFaulted)
            AppLog.Write("plan moments check: "
                         + task.Exception?.InnerException?.GetType().Name + ": "
                         + task.Exception?.InnerException?.Message);
    }

    /// <summary>Runs until the work settles (or the seconds run out), keeping the UI pumping.</summary>
    static bool Until(Func<bool> done, double seconds = 15)
    {
        // The deadline uses UTC, so it is unaffected by local clock changes during the wait.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var frame = new DispatcherFrame();
        // Ticks every 20 ms at Background priority, after input, layout and render work already
        // queued on the dispatcher. Setting frame.Continue to false ends the nested PushFrame
        // loop, either when the condition holds or when the deadline passes. With the default 15
        // seconds that allows roughly 750 ticks.
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background,
            (_, _) => { if (done() || DateTime.UtcNow > deadline) frame.Continue = false; },
            System.Windows.Threading.Dispatcher.CurrentDispatcher);
        timer.Start();
        // When the condition already holds, no frame is pushed, which saves at least one 20 ms
        // tick.
        if (!done()) System.Windows.Threading.Dispatcher.PushFrame(frame);
        timer.Stop();
        // The condition is evaluated again rather than the last tick's result being reused, so
        // false here means the deadline passed first.
        return done();
    }

    /// <summary>
    /// Builds an embedded-checkout reply from a session id. For example, Embedded("cs_1") gives
    /// client_secret "cs_1_secret_x", the fixed publishable key, and session "cs_1".
    /// </summary>
    static JsonObject Embedded(string id) => new()
    {
        ["client_secret"] = id + "_secret_x",
        ["publishable_key"] = "pk_test_x",
        ["session"] = id,
    };

    /// <summary>
    /// Flattens the rows of a wording result into one space-separated string of titles and texts,
    /// so a phrase can be matched with Contains whichever row holds it. The heading in Item1 is not
    /// included.
    /// </summary>
    static string All((string, IReadOnlyList<PlanMomentWords.Row>) w) =>
        string.Join(" ", w.Item2.Select(r => r.Title + " " + r.Text));

    static void Moments(Action<string, Func<bool>> check, string dir, PlanStandIn server)
    {
        // Moments are recorded here whether or not the overlay is open. Escape later narrows this
        // to an open overlay.
        Planning.ShowsMoments = () => true;

        //------ A free trial starts, and it celebrates what it just gave -----------
        var shown = new List<string>();
        // The presenter lambda captures this variable, not its value. Reassigning it further down,
        // to Paid and then back to Closed, changes what every later sheet reports.
        var answer = CheckoutOutcome.Closed;
        // Stands in for the payment sheet. It records each sheet title so the checks can count
        // sheets and read titles, and returns the current answer without showing anything.
        Planning.PresentForChecks = (_, title) =>
        {
            shown.Add(title);
            return Task.FromResult(answer);
        };

        Planning.Stage(PlanSamples.Personal(0.92), server);
        server.Replies["trial"] = (200, PlanSamples.Pro("active"));
        Wait(() => Planning.StartTrial("pro"));
        // StartTrial can complete before the moment is published, so the dispatcher is pumped
        // until it appears.
        Until(() => Planning.Moment != null);
        check($"plan moments: a started trial shows the celebration, not just a changed button ({Planning.Moment})",
            () => Planning.Moment == new PlanMoment.TrialStarted("pro"));
        var party = PlanMomentWords.Celebrate("pro", false, Planning.Info);
        // The expected end day is formatted by the same PlanInfo.Date and PlanInfo.Day the wording
        // uses. The check therefore compares text without depending on the date format.
        var end = PlanInfo.Day(PlanInfo.Date(JsonValue.Create("2026-12-10T00:00:00Z"))!.Value);
        check("plan moments: the celebration: you're on Pro, what it gives, the end day, then Personal with nothing lost",
            () => party.Title == "You’re on Pro!"
                  && party.Features.Contains("10 GB cloud storage")
                  && !party.Features.Any(f => f.StartsWith("Everything in", StringComparison.Ordinal))
                  && party.Next.Contains(end)
                  && party.Next.Contains("Personal")
                  && party.Next.Contains("every shot and project kept"));
        Draw(dir, "50-moment-trial-started.png", new PlanMoment.TrialStarted("pro"),
            PlanSamples.Pro(), server);

        //------ Keeping Pro is confirmed on Plans, before Stripe --------------------
        Planning.Stage(PlanSamples.Pro(), server);
        server.Replies["checkout"] = (200, Embedded("cs_1"));
        var keepMonth = new PlanPurchase("pro", "month", null);
        // Lay returns a tuple: Item1 is the frame to render and Item2 is the plans view with its
        // pane, scroller and moment view.
        var view = PlansOverlayChecks.Lay(1280, 800).Item2;
        // The card button is found by its Tag. If it is missing, the result is null and the check
        // label reports that.
        var keepButton = view.Pane.CardButtons
            .FirstOrDefault(b => b.Tag as string == "Keep Pro");
        // Requests already sent are counted first, so Skip(sent) below looks only at requests
        // caused by the click.
        var sent = server.Sent.Count;
        keepButton?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The click is expected to propose the yearly Pro purchase. keepMonth is used only for the
        // wording and drawings below.
        var keepYear = new PlanPurchase("pro", "year", null);
        var keepBought = server.Sent.Skip(sent).Count(b => (string?)b["op"] is "checkout" or "trial");
        check($"plan moments: Keep Pro shows the step before Stripe, and opens nothing yet (button {keepButton is not null}, step {Planning.Moment == new PlanMoment.Confirm(keepYear)}: {Planning.Moment}, sheets {shown.Count}, checkout/trial calls {keepBought})",
            () => keepButton is not null
                  && Planning.Moment == new PlanMoment.Confirm(keepYear)
                  && shown.Count == 0 && keepBought == 0);
        // The view is refreshed so it picks up the moment the click set before its layout is
        // inspected.
        view.Refresh();
        check($"plan moments: the step shows in place of the cards, Continue to Payment the default, Not Now beside it ({view.MomentView?.Main.Tag})",
            () => view.MomentView is { } v
                  && view.Scroller.Content is Border { Child: PlanMomentView }
                  && v.Main.Tag as string == "Continue to Payment" && v.Main.IsDefault
                  && v.Other.Tag as string == "Not Now"
                  && v.Main.FocusVisualStyle is not null);
        var ask = PlanMomentWords.Confirm(keepMonth, Planning.Info);
        var all = All(ask);
        check($"plan moments: the step says the plan, the price, the first payment, that Stripe takes it, Link's code, and cancelling ({ask.Item1})",
            () => ask.Item1 == "Keep Pro"
                  && all.Contains("$9 a month")
                  && all.Contains("Today")
                  && all.Contains("in place of the rest of your free trial")
                  && all.Contains("Stripe’s secure form")
                  && all.Contains("Pay without Link")
                  && all.Contains("Cancel in Plans"));
        // Three renderings of the same step: the default size, a narrow 700 by 900 layout, and the
        // dark theme.
        Draw(dir, "51-moment-keep-pro.png", new PlanMoment.Confirm(keepMonth),
            PlanSamples.Pro(), server);
        Draw(dir, "51b-moment-keep-pro-narrow.png", new PlanMoment.Confirm(keepMonth),
            PlanSamples.Pro(), server, width: 700, height: 900);
        Draw(dir, "51c-moment-keep-pro-dark.png", new PlanMoment.Confirm(keepMonth),
            PlanSamples.Pro(), server, dark: true);
        // Draw clears Planning.Moment once it has saved, so the step is set again before the view
        // is refreshed for the Not Now click.
        Planning.Moment = new PlanMoment.Confirm(keepMonth);
        view.Refresh();

        //Not Now buys nothing: it goes straight back to the cards.
        view.MomentView?.Other.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        view.Refresh();
        check("plan moments: Not Now goes back to the cards, buying nothing",
            () => Planning.Moment == null && view.MomentView is null
                  && view.Scroller.Content == view.Pane.Root && shown.Count == 0);

        //------ The step, Continue: Stripe's form, then Welcome --------------------
        //
        //The stand-in form closes unanswered at first, so nothing is paid; then it
        //reports the change, and the plans show Welcome to Pro and when it renews.
        Planning.Moment = new PlanMoment.Confirm(keepMonth);
        // Not Now cleared the step, so it is restored to reach Continue to Payment.
        view.Refresh();
        var go = view.MomentView?.Main;
        go?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // With the answer still Closed, the click should show exactly one sheet. The wait lasts
        // until no client work is in flight and the moment has turned into NotPaid.
        Until(() => shown.Count == 1 && Planning.Client?.Working is null
                    && Planning.Moment is PlanMoment.NotPaid);
        // The note's text comes from the account info. The check then requires the pane's note to
        // carry exactly these words.
        var note = PlanMomentWords.NotPaid(Planning.Info);
        view.Refresh();
        check($"plan moments: the form closed without paying: back on the plans, a note says nothing was charged and the trial goes on ({Planning.Moment})",
            () => go is not null
                  && shown.Count == 1
                  && Planning.Moment == new PlanMoment.NotPaid("pro")
                  && note.Contains("still on the Pro trial until " + end)
                  && view.Pane.NotPaidNote is { } notPaid
                  && notPaid.Words == note
                  && view.Pane.Words().Contains("No payment was made"));
        Draw(dir, "52-plans-not-paid.png", new PlanMoment.NotPaid("pro"),
            PlanSamples.Pro(), server);

        //Paid: the form reports the change, the plans come back on their own, Welcome.
        answer = CheckoutOutcome.Paid;
        // Before Checkout is called directly, the account is staged again and a fresh session
        // reply is set, so this purchase starts from the same account as the trial step.
        Planning.Stage(PlanSamples.Pro(), server);
        server.Replies["checkout"] = (200, Embedded("cs_2"));
        //The server already shows when the new plan renews - what the welcome names.
        server.Replies["get"] = (200, PlanSamples.Pro("active", trial: false));
        // Here the purchase is yearly, which is why the welcome is expected to quote the yearly
        // price after the renewal day.
        Wait(() => Planning.Checkout("pro", "year", null));
        Until(() => Planning.Moment is PlanMoment.Subscribed);
        var welcome = PlanMomentWords.Celebrate("pro", true, Planning.Info);
        // Uses the same date route as the end day above, so the expected "Renews on" text matches
        // the wording's own formatting.
        var renews = PlanInfo.Day(PlanInfo.Date(JsonValue.Create("2027-11-26T00:00:00Z"))!.Value);
        check($"plan moments: paid: back on the plans with Welcome to Pro and when it renews ({welcome.Next})",
            () => Planning.Moment == new PlanMoment.Subscribed("pro")
                  && welcome.Title == "Welcome to Pro!"
                  && welcome.Next.StartsWith("Renews on " + renews + " ($72 a year)", StringComparison.Ordinal));
        Draw(dir, "53-moment-welcome.png", new PlanMoment.Subscribed("pro"),
            PlanSamples.Pro(trial: false), server);

        //------ Closing Stripe's form just after paying says the truth --------------
        answer = CheckoutOutcome.Closed;
        Planning.Stage(PlanSamples.Pro(), server);
        server.Replies["get"] = (200, PlanSamples.Pro("active", trial: false));
        // The moment is cleared so the Until below waits for a new one, not the Subscribed moment
        // left by the previous section.
        Planning.Moment = null;
        Wait(() => Planning.Checkout("pro", "year", null));
        Until(() => Planning.Moment != null);
        check($"plan moments: closed just after paying: Welcome, not 'no payment' ({Planning.Moment})",
            () => Planning.Moment == new PlanMoment.Subscribed("pro"));

        //------ The moment itself: Start using Pro closes the plans -----------------
        var closed = false;
        Planning.Moment = new PlanMoment.Subscribed("pro");
        // The moment view is built directly with a close callback that sets a local flag. Clicking
        // its main button must both call the callback and clear Planning.Moment.
        var party2 = new PlanMomentView(Planning.Moment, Planning.Info, () => closed = true);
        party2.Main.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        check("plan moments: Start Using Pro closes the plans, back to work",
            () => closed && Planning.Moment is null
                  && party2.Main.Tag as string == "Start Using Pro"
                  && party2.Other.Tag as string == "Back to Plans");

        // The presenter is cleared so Escape runs with an actual checkout window, which it detects
        // through PlanCheckoutWindow.IsOpen.
        Planning.PresentForChecks = null;
    }

    /// <summary>Esc closes only what is on top: the payment form (the plans stay, saying
    /// nothing was paid), then the step before Stripe (back to the cards), then the plans
    /// themselves. Close is a white pill in the top right of the plans.</summary>
    static void Escape(Action<string, Func<bool>> check, string dir, PlanStandIn server)
    {
        // From here on, moments are kept only while the plans overlay is open.
        Planning.ShowsMoments = () => PlansOverlay.IsOpen;
        Planning.Stage(PlanSamples.Pro(), server);
        // This checkout reply carries a url instead of embedded keys.
        server.Replies["checkout"] = (200, new JsonObject
            { ["url"] = "https://plans.example/plan/checkout/" });
        server.Replies["get"] = (200, PlanSamples.Pro());

        //A host window off the screen for the sheets to sit over; closed whatever happens.
        var host = new Window { Width = 1200, Height = 860, Left = -3000, Top = -3000,
            ShowInTaskbar = false, WindowStyle = WindowStyle.None, Content = new Grid() };
        host.Show();
        // Sheets are parented to this host for the rest of the scenario, and the finally block
        // below removes that link.
        Planning.SheetParentForChecks = host;
        try
        {
            PlansOverlay.Show(host);
            var window = PlansOverlay.Showing;

            // The checkout task is kept, not waited on, so Esc can be pressed while the form is
            // still open.
            var paying = Planning.Checkout("pro", "month", null);
            // Records whether the form opened at all. Otherwise a form that never opened would
            // look like a form that Esc closed.
            var formOpen = Until(() => PlanCheckoutWindow.IsOpen);
            // Esc goes to the overlay window. The expected result is that only the topmost layer,
            // the checkout form, closes.
            window?.Press(Key.Escape);
            // The wait lasts until the checkout call has finished and has published its moment,
            // which the check expects to be NotPaid.
            Until(() => paying.IsCompleted && Planning.Moment is not null);
            check($"plan moments: Esc with the payment form open closes only the form; the plans stay, saying nothing was paid ({(formOpen ? "form was open" : "form never opened")}, {Planning.Moment})",
                () => formOpen && !PlanCheckoutWindow.IsOpen && PlansOverlay.IsOpen
                      && Planning.Moment == new PlanMoment.NotPaid("pro"));

            // Shows the step before Stripe directly, without a click. The view is refreshed so
            // MomentView exists before Esc is pressed.
            Planning.AskToBuy(new PlanPurchase("pro", "month", null));
            window?.View.Refresh();
            var stepShown = window?.View.MomentView is not null;
            // This second Esc should clear only the step, leaving the overlay open on the cards.
            window?.Press(Key.Escape);
            check("plan moments: Esc on the step before Stripe goes back to the cards",
                () => stepShown && PlansOverlay.IsOpen && Planning.Moment is null);

            //The plans on their own: Esc closes them without a change.
            window?.Press(Key.Escape);
            check("plan moments: Esc on the cards closes the plans, back to the main window",
                () => !PlansOverlay.IsOpen);
        }
        finally
        {
            // Cleanup runs even if a check path threw: the checkout window and overlay close
            // first, then the sheet parent is cleared before its host window closes.
            PlanCheckoutWindow.CloseOpen();
            PlansOverlay.Close();
            Planning.SheetParentForChecks = null;
            host.Close();
        }

        //Close: a white pill with ✕, Close and esc, named for automation, focusable with
        //a keyboard ring, and a help text that says Esc does too.
        var laid = PlansOverlayChecks.Lay(1280, 800);
        // Lay returns the frame, used for coordinates and for the snapshot, and the view holding
        // the close button.
        var frame = laid.Item1;
        var view = laid.Item2;
        var close = view.CloseButton;
        var words = new List<string>();
        // Walks the visual tree depth first and collects TextBlock texts in order. The check below
        // therefore compares both the three labels and their order.
        void CollectWords(DependencyObject d)
        {
            if (d is TextBlock t) words.Add(t.Text);
            for (var c = 0; c < VisualTreeHelper.GetChildrenCount(d); ++c)
                CollectWords(VisualTreeHelper.GetChild(d, c));
        }
        CollectWords(close);
        var face = close.Content as Border;
        // The button must have a white face, a height of at least 44, an automation name and help
        // text, a focus visual and focusability. IsCancel must be false, so WPF's cancel-button
        // behaviour does not click it on Esc.
        bool CloseLooksRight() => words.SequenceEqual(["\uE711", "Close", "esc"])
            && face?.Background is SolidColorBrush { Color: { } back }
            && back == Colors.White
            && close.ActualHeight >= 44
            && AutomationProperties.GetName(close) == "Close"
            && AutomationProperties.GetHelpText(close).Contains("Esc does too", StringComparison.Ordinal)
            && close.FocusVisualStyle is not null && close.Focusable && !close.IsCancel;
        check($"plan moments: Close is a white pill {close.ActualWidth:0}x{close.ActualHeight:0} with ✕, Close and esc ({string.Join(" ", words)})", CloseLooksRight);
        // The button's origin is mapped into frame coordinates, so it can be compared with the
        // card and title mapped the same way.
        var at = close.TranslatePoint(new Point(0, 0), frame);
        // Right means the button's right edge lies beyond 60 units short of the card's right edge.
        // Top means its top is within 60 units of the card's top. It must also start to the right
        // of where the title text ends.
        bool CloseSitsTopRight() => at.X + close.ActualWidth
                                    > view.Card.TranslatePoint(new Point(view.Card.ActualWidth - 60, 0), frame).X
                                    && at.Y < 60
                                    + view.Card.TranslatePoint(new Point(0, 0), frame).Y
                                    && view.TitleText.TranslatePoint(new Point(view.TitleText.ActualWidth, 0), frame).X
                                    < at.X;
        check($"plan moments: Close sits at the top right of the plans, clear of the title ({at.X:0},{at.Y:0})", CloseSitsTopRight);
        Save(frame, 1280, 800, Path.Combine(dir, "54-plans-close.png"));
    }

    /// <summary>The card trial, with Stripe's form stood in for: the request header that
    /// asks for it, the footnote, one Start 14-day free trial button per paid plan, the
    /// step before Stripe with nothing sent, what checkout asks and the sheet's title, the
    /// celebration, the status once on it, billing and Cancel trial in Settings and the
    /// plans' header, cancelling, the form closing unpaid, an old no-card trial, and an
    /// older app being asked to update.</summary>
    static void CardTrial(Action<string, Func<bool>> check, string dir, PlanStandIn server)
    {
        // Card-trial moments are kept whether or not the overlay is open, and each sheet is paid
        // until answer is reassigned further down.
        Planning.ShowsMoments = () => true;
        var titles = new List<string>();
        var answer = CheckoutOutcome.Paid;
        Planning.PresentForChecks = (_, title) =>
        {
            titles.Add(title);
            return Task.FromResult(answer);
        };

        // Builds a request against a placeholder endpoint and reads its header values. The check
        // requires exactly one value, "1", and that card trials are switched on.
        check("card trial: this build asks the server for it (X-BS-Card-Trial: 1 on every /v1/plan call)",
            () => HttpPlanTransport.CardTrialOn
                  && new HttpPlanTransport("https://plans.example/v1/plan")
                         .Request(new JsonObject()).Headers.TryGetValues(
                             "X-BS-Card-Trial", out var v)
                  && v.SequenceEqual(new[] { "1" }));

        //An account with the trial on, not yet a subscriber.
        Planning.Stage(PlanSamples.PersonalCardTrial(), server);
        // This info snapshot is taken from the staged card-trial account. It is reused later for
        // the step wording even after other accounts have been staged.
        var info = Planning.Info;
        check("card trial: read from the server",
            () => info.CardTrial && !info.HasSubscription);
        check("card trial: the footnote says the card is billed after 14 days and cancelling before costs nothing (" + info.FootLine + ")",
            () => info.FootLine.Contains("free for 14 days, then billed to the card you add", StringComparison.Ordinal)
                  && info.FootLine.Contains("won’t be charged", StringComparison.Ordinal)
                  && !info.FootLine.Contains("no card", StringComparison.Ordinal));

        var view = PlansOverlayChecks.Lay(1280, 800).Item2;
        // Untagged buttons map to an empty string, so they still count against the expected pair
        // of trial buttons.
        var buttons = view.Pane.CardButtons
            .Select(b => b.Tag as string ?? "").ToList();
        check("card trial: Pro and Teams each show one butter Start 14-day free trial, no Upgrade beside it (" + string.Join(", ", buttons) + ")",
            () => buttons.SequenceEqual(["Start 14-day free trial", "Start 14-day free trial"])
                  && view.Pane.Words().Contains(info.FootLine));

        var sent = server.Sent.Count;
        // With the card trial on, StartTrial should only open the step, which carries the trial
        // flag. The requests sent since may be get calls only, never checkout or trial.
        Wait(() => Planning.StartTrial("pro"));
        var trialSent = server.Sent.Skip(sent).Select(x => (string?)x["op"] ?? "?").ToList();
        var trialBought = trialSent.Count(o => o is "checkout" or "trial");
        var trialStep = Planning.Moment == new PlanMoment.Confirm(new PlanPurchase("pro", "month", null, true));
        check($"card trial: Try Pro free opens the step before Stripe, nothing sent yet (step {trialStep}: {Planning.Moment}, sent since: {(trialSent.Count == 0 ? "none" : string.Join(", ", trialSent))})",
            () => trialStep && trialBought == 0 && trialSent.All(o => o == "get"));
        // Closes the overlay that Lay opened before the wording and drawing checks that follow.
        PlansOverlay.Close();

        var end = PlanInfo.Date(JsonValue.Create("2026-12-02T10:00:00Z"))!.Value;
        // The end day shown in the step is derived from the given date through TrialEnd, and only
        // then formatted by Day.
        var endDay = PlanInfo.Day(PlanMomentWords.TrialEnd(end));
        var step = PlanMomentWords.Confirm(new PlanPurchase("pro", "month", null, true),
            info, end);
        var all = All(step);
        check("card trial: the step says $0 today, the end day, then $9 a month on the card, cancel before and pay nothing ("
              + step.Item1 + ")",
            () => step.Item1 == "Start your free Pro trial"
                  && all.Contains("You pay nothing today")
                  && all.Contains("until " + endDay)
                  && all.Contains("Then $9 a month, unless you cancel")
                  && all.Contains("first charge is on " + endDay)
                  && all.Contains("Cancel any time before " + endDay)
                  && all.Contains("won’t be charged")
                  && all.Contains("Pay without Link"));
        // A yearly Teams purchase for 3 members. The second row's title must give the team price,
        // which is "$540 a year for 3 team members" in this wording.
        var teamStep = PlanMomentWords.Confirm(new PlanPurchase("teams", "year", 3, true),
            info, end);
        check("card trial: Teams follows the same rule, priced for the team ("
              + teamStep.Item2[1].Title + ")",
            () => teamStep.Item1 == "Start your free Teams trial"
                  && teamStep.Item2[1].Title == "Then $540 a year for 3 team members, unless you cancel");
        var stepView = new PlanMomentView(
            new PlanMoment.Confirm(new PlanPurchase("pro", "month", null, true)),
            info, () => { });
        check("card trial: the step's main button is Continue to Stripe, Not Now beside it",
            () => stepView.Main.Tag as string == "Continue to Stripe"
                  && stepView.Other.Tag as string == "Not Now");
        Draw(dir, "60-card-trial-cards.png", null, PlanSamples.PersonalCardTrial(), server);
        Draw(dir, "61-card-trial-step.png",
            new PlanMoment.Confirm(new PlanPurchase("pro", "month", null, true)),
            PlanSamples.PersonalCardTrial(), server);

        //What Stripe receives, and the celebration once the server has the trial.
        Planning.Stage(PlanSamples.PersonalCardTrial(), server);
        server.Replies["checkout"] = (200, Embedded("cs_t"));
        server.Replies["get"] = (200, PlanSamples.ProCardTrial());
        Wait(() => Planning.Continue(new PlanPurchase("pro", "month", null, true)));
        Until(() => Planning.Moment is PlanMoment.TrialStarted);
        // The body of the last checkout request is inspected. Both its trial flag and its plan
        // must match the trial purchase.
        var asked = server.Sent.LastOrDefault(b => (string?)b["op"] == "checkout");
        check("card trial: checkout asks for the trial",
            () => (asked?["trial"]?.GetValue<bool>() ?? false) && (string?)asked["plan"] == "pro");
        // titles[^1] is the most recent sheet title. The guard on Count keeps the label from
        // failing when no sheet was shown.
        check("card trial: Stripe's sheet is titled 14 days free, then the price ("
              + (titles.Count > 0 ? titles[^1] : "none") + ")",
            () => titles.Count > 0
                  && titles[^1] == "TormeTec™ Pro, 14 days free, then $9 a month");
        var party = PlanMomentWords.Celebrate("pro", false, Planning.Info);
        var trialEnd = PlanInfo.Day(PlanInfo.Date(JsonValue.Create("2026-12-16T00:00:00Z"))!.Value);
        check("card trial: back on the plans with the celebration: the end day, the price on the card, cancel before and pay nothing (" + party.Next + ")",
            () => Planning.Moment == new PlanMoment.TrialStarted("pro")
                  && party.Next.Contains("until " + trialEnd)
                  && party.Next.Contains("at $9 a month, charged to the card you added")
                  && party.Next.Contains("won’t be charged"));
        Draw(dir, "62-card-trial-started.png", new PlanMoment.TrialStarted("pro"),
            PlanSamples.ProCardTrial(), server);

        //...and on it: the plans say when the trial ends and what follows.
        var on = PlanInfo.From(PlanSamples.ProCardTrial());
        check("card trial: on it, Plans says when it renews (" + on.StatusLine + ")",
            () => on.IsCardTrial && on.HasSubscription && !on.IsFreeTrial
                  && on.StatusLine.StartsWith("Your free trial ends on " + trialEnd
                                              + ". Then Pro carries on at $9 a month, unless you cancel before.", StringComparison.Ordinal));
        Planning.Stage(PlanSamples.ProCardTrial(), server);
        // Words() is expected to include button tags in square brackets. The header walk below
        // produces the same form so both can be matched alike.
        var settings = new PlanPane(true, false, false, null).Words();
        //Settings and the plans' header keep Manage billing, carrying Cancel trial and
        //not Cancel plan.
        var view2 = PlansOverlayChecks.Lay(1280, 800).Item2;
        var header = new List<string>();
        // Walks the logical tree. A tagged button is recorded as its bracketed tag and not
        // descended into, so its inner label text is not collected as well.
        void CollectHeader(DependencyObject d)
        {
            if (d is TextBlock t) header.Add(t.Text);
            else if (d is Button b && b.Tag is string tag) header.Add("[" + tag + "]");
            else
                foreach (var c in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
                    CollectHeader(c);
        }
        CollectHeader(view2.Pane.HeaderSummary);
        check("card trial: on it, billing can be managed and the trial cancelled, in Settings and the plans' header ("
              + string.Join(" | ", header.Where(h => h.StartsWith('['))) + ")",
            () => settings.Contains("[Manage billing]") && settings.Contains("[Cancel trial]")
                  && !settings.Contains("[Cancel plan]")
                  && header.Contains("[Manage billing]") && header.Contains("[Cancel trial]"));
        // With the date argument the sample reads as a cancelled trial, and its status line must
        // say it will not renew.
        var gone = PlanInfo.From(PlanSamples.ProCardTrial("2026-12-16T00:00:00Z"));
        check("card trial: cancelled, it says it won't renew and nothing is charged",
            () => gone.StatusLine.Contains("won’t renew, so you won’t be charged", StringComparison.Ordinal));
        Draw(dir, "63-card-trial-on-it.png", null, PlanSamples.ProCardTrial(), server);

        //Cancelling the trial says it carries on to its end with nothing charged.
        Planning.Stage(PlanSamples.ProCardTrial(), server);
        // The cancel reply is the cancelled trial, so the sheet's finishing words can state the
        // trial's end day.
        server.Replies["cancel"] = (200, PlanSamples.ProCardTrial("2026-12-16T00:00:00Z"));
        var confirm = CancelSheet.ForTest(CancelSheet.Step.Confirm, "other");
        // CancelPlan is passed as the task-returning work, and the sheet's DoneWords are read once
        // it settles.
        Wait(confirm.CancelPlan);
        check("card trial: Cancel trial says the trial carries on to its end and nothing is charged ("
              + confirm.DoneWords + ")",
            () => confirm.DoneWords?.StartsWith(
                "Cancelled. Your Pro trial carries on until " + trialEnd
                + ", and you won’t be charged.", StringComparison.Ordinal) == true);
        confirm.Close();

        //The form closing without a card.
        answer = CheckoutOutcome.Closed;
        Planning.Stage(PlanSamples.PersonalCardTrial(), server);
        server.Replies["get"] = (200, PlanSamples.PersonalCardTrial());
        Planning.Moment = null;
        Wait(() => Planning.Checkout("pro", "month", null, true));
        Until(() => Planning.Moment is not null);
        check($"card trial: the form closed without a card says no payment was made ({Planning.Moment})",
            () => Planning.Moment == new PlanMoment.NotPaid("pro"));

        //An old no-card trial running where the card trial is on: Keep Pro is charged
        //when the trial ends, not today.
        var old = PlanSamples.Pro();
        old["cardTrial"] = true;
        old["interval"] = "month";
        var keep = PlanMomentWords.Confirm(new PlanPurchase("pro", "month", null), PlanInfo.From(old),
            PlanInfo.Date(JsonValue.Create("2026-11-30T00:00:00Z")));
        var oldEnd = PlanInfo.Day(PlanInfo.Date(JsonValue.Create("2026-12-10T00:00:00Z"))!.Value);
        // The second row must say the charge falls on the old trial's end day, and that nothing is
        // charged today.
        check("card trial on, old no-card trial: Keep Pro is charged when the trial ends, nothing today (" + keep.Item2[1].Text + ")",
            () => keep.Item2[1].Text.StartsWith("On " + oldEnd + ", when your free trial ends", StringComparison.Ordinal)
                  && keep.Item2[1].Text.Contains("Nothing is charged today", StringComparison.Ordinal));
        // A 409 failure carrying this message must map to the update request shown to the user.
        check("card trial: an old app's no-card trial, refused: please update",
            () => PlanClient.Words(new PlanFailure(409, "update needed"))
                  == "Please update TormeTec™ to start your free trial.");
        // The presenter is cleared so the finally block in Run finds nothing left from this
        // scenario.
        Planning.PresentForChecks = null;
    }

    /// <summary>Lays the plans over the given moment, with the account first in it.</summary>
    static void Draw(string dir, string name, PlanMoment? moment, JsonObject json,
        PlanStandIn server, double width = 1180, double height = 1000, bool dark = false)
    {
        // Stages the account and sets the moment, then renders a fresh overlay layout. Afterwards
        // the moment is cleared, so callers that need it again must set it.
        Planning.Stage(json, server);
        Planning.Moment = moment;
        Save(PlansOverlayChecks.Lay(width, height, dark).Item1, width, height,
            Path.Combine(dir, name));
        Planning.Moment = null;
    }

    static void Save(FrameworkElement frame, double width, double height, string path)
    {
        try
        {
            // Renders at double size and 192 DPI. For example, 1280 by 800 becomes a 2560 by 1600
            // pixel bitmap, and Ceiling rounds fractional sizes up.
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(width * 2), (int)Math.Ceiling(height * 2),
                192, 192, PixelFormats.Pbgra32);
            bmp.Render(frame);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites an earlier snapshot with the same name.
            using var stream = File.Create(path);
            encoder.Save(stream);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException
            or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            // A snapshot that cannot be rendered or written is logged by file name and skipped, so
            // drawing never fails a run.
            AppLog.Write($"plan moments check: {Path.GetFileName(path)} not drawn ({e.Message})");
        }
    }
}
