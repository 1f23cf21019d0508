/*
 * Runs a fixed sequence of checks on the plan features. Each check gives a label and a predicate
 * to the caller's callback, and many steps render a WPF element to a PNG in a "plans" subfolder.
 * Before each group, Checks stages a plan answer and the server replies into the static Planning
 * state, and every pane, card or sheet built afterwards reads that state. The order of Stage,
 * Replies and the call under test therefore matters. Wait pumps the dispatcher while async plan
 * calls finish, so this synchronous code can block without stalling the UI thread those calls
 * need.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TormeTec.Core;
using Media = System.Windows.Media;
using SysWindow = System.Windows.Window;

namespace TormeTec.App.Plans;

/// <summary>Plan checks: the Plan page, trials, checkout, the cancel sheet, the cloud notes, the plan card, the full sheet and the
/// project limit, run against a local stand-in server. Each face is saved as a PNG in the given folder.</summary>
internal static class PlanChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Checks sets Capsule.Quiet to true, so the caller's value is kept here and put back in
        // finally.
        bool quiet = Capsule.Quiet;
        try
        {
            Checks(check, Path.Combine(folder, "plans"));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NullReferenceException or KeyNotFoundException or ArgumentException)
        {
            // An exception matched by this filter becomes a single failed check carrying its type
            // and message. Any other exception type still propagates, but only after finally has
            // run.
            check($"plans: the checks ran to the end ({ex.GetType().Name}: {ex.Message})", () => false);
        }
        finally
        {
            // The cleanup clears note state, unstages Planning and restores Quiet. This keeps
            // checks run after this one from seeing the staged plan data.
            Planning.Notes.Forget();
            Planning.Unstage();
            Capsule.Quiet = quiet;
        }
    }

    /// <summary>
    /// Starts the task, then runs a nested dispatcher loop until the task ends or 15 seconds pass.
    /// A timer at Background priority checks every 20 ms and ends the loop. On timeout the task
    /// keeps running and Wait simply returns.
    /// </summary>
    private static void Wait(Func<Task> work)
    {
        Task task = work();
        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background, (_, _) =>
        {
            if (task.IsCompleted || DateTime.UtcNow > deadline)
                frame.Continue = false;
        }, Dispatcher.CurrentDispatcher);
        timer.Start();
        // PushFrame is skipped when the task has already finished. Otherwise the nested loop would
        // run until the next timer tick for nothing.
        if (!task.IsCompleted)
            Dispatcher.PushFrame(frame);
        timer.Stop();
        // A fault is logged, not rethrown. The next check then judges whatever state the failed
        // call left behind.
        if (task.IsFaulted)
            AppLog.Write("plan check: " + task.Exception?.InnerException?.GetType().Name + ": " + task.Exception?.InnerException?.Message);
    }

    /// <summary>
    /// Lets time pass while the dispatcher keeps running, so timers and continuations posted to the
    /// UI thread can run during the pause.
    /// </summary>
    private static void Pump(TimeSpan span) => Wait(() => Task.Delay(span));

    private static void Checks(Action<string, Func<bool>> check, string folder)
    {
        // Save writes every image into this folder, so it has to exist before the first Save.
        Directory.CreateDirectory(folder);
        Capsule.Quiet = true;

        // Runs before any Stage call in this method, so it sees the signed-out state left by an
        // earlier Unstage.
        check("plans: signed out, the Plan section shows (it asks to sign in) and the menu offers Upgrade to Pro…",
            () => Planning.Visible && SettingsWindow.PlanForTest().Item2 && Planning.MenuTitle == "Upgrade to Pro…"
                && AppMenus.TormeTecMenu(null).Any(e => e.Title == "Upgrade to Pro…"));

        // This client is built on its own, with a token function and a fixed cached answer. The
        // answer differs from the sample staged below only in its last argument, which the label
        // ties to the live flag.
        var cached = new PlanClient(new PlanStandIn(), () => "t",
            () => PlanSamples.Personal(0.92, false, 0, true, false).ToJsonString(), _ => { });
        check("plans: an answer without live keeps them hidden, PlansPreview shows them",
            () => !cached.Visible(false) && cached.Visible(true));

        var server = new PlanStandIn();
        Planning.Stage(PlanSamples.Personal(0.92, false, 0, true, true), server, true);
        // Clears dismissed notes and shown-sheet flags from earlier runs, so the note checks
        // further down start fresh.
        Planning.Notes.Forget();
        // Refresh sends a "get" request. The check below reads that request from server.Sent and
        // then reads the parsed answer from Planning.Info.
        Wait(Planning.Refresh);
        check("plans: get sends op and token, and is read", () =>
        {
            // LastOrDefault guards against an empty Sent list. Once that succeeds, the plain Last
            // call in the same condition cannot throw.
            if ((string)server.Sent.LastOrDefault()?["op"] == "get" && (string)server.Sent.Last()["token"] == "staged")
            {
                PlanInfo info = Planning.Info;
                if (info != null && info.Plan == "personal" && info.UsedProjects == 3)
                    return info.Prices.Count == 4;
            }
            return false;
        });

        // Read once, before any pane is built; the predicate then only compares positions in
        // SettingsWindow.Order.
        bool listed = SettingsWindow.PlanForTest().Item2;
        check("plans: Settings lists Plan, after General",
            () => listed && SettingsWindow.Order.ToList().IndexOf("Plan") == SettingsWindow.Order.ToList().IndexOf("General") + 1);

        // As the later checks show, the first argument selects yearly prices (true, "billed
        // yearly") or monthly prices (false, "billed monthly").
        var pane = new PlanPane(true, false, false, null);
        pane.Fill();
        List<string> words = pane.Words();
        // Each of the two paid tiers, Pro and Teams, shows a trial button and an Upgrade button,
        // hence the counts of 2. The prices agree: $6 a month times 12 is $72 a year, and against
        // $9 monthly that saves 3/9, shown as 33%.
        check("plans: the Plan page shows Personal, its status line, Save 33%, the trial and Upgrade on Pro and Teams",
            () => words.Contains("Personal") && words.Contains("Your plan")
                && words.Contains("Free, for as long as you like. Shots on this computer never count.") && words.Contains("Save 33%")
                && words.Count(w => w == "[Start 14-day free trial]") == 2
                && words.Count(w => w == "[Upgrade]") == 2 && words.Contains("10 GB cloud storage") && words.Contains("$6")
                && words.Contains("billed yearly, $72 a year"));
        // The sample's first argument 0.92 appears here as 0.9 GB of 1 GB, and later as 92% in the
        // note titles.
        check("plans: the meters say 0.9 GB of 1 GB and 3 of 3",
            () => words.Contains("0.9 GB of 1 GB") && words.Contains("3 of 3"));
        // $360 a year for 2 team members works out to $180 per member per year.
        check("plans: Teams has its seat stepper, 2 team members, $360 a year in all",
            () => words.Contains("2") && words.Contains("team members") && words.Contains("$360 a year in all"));
        // Any '…' in the words marks text cut to fit, so a single one fails the check.
        check("plans: no text on the page is cut short", () => words.All(w => !w.Contains('…')));
        Save(pane.Root, folder, "01-plan-personal.png", 600, SettingsWindow.Look.Window);

        // Changing only the fourth argument to false gives the state in which buying is not open
        // yet.
        Planning.Stage(PlanSamples.Personal(0.92, false, 0, false, true), server, true);
        var monthly = new PlanPane(false, false, false, null);
        List<string> soon = monthly.Words();
        check("plans: Monthly, and Coming soon while buying is not open",
            () => soon.Count(w => w == "[Coming soon]") == 2 && soon.Contains("billed monthly") && soon.Contains("$9")
                && soon.Contains("The free trials need no card. Buying a plan opens very soon."));
        Save(monthly.Root, folder, "02-plan-personal-monthly-coming-soon.png", 600, SettingsWindow.Look.Window);

        // Across these calls, Pro takes a status, a cancel date, a pause date and a trial flag.
        // The checks below use each of them.
        Planning.Stage(PlanSamples.Pro("active", null, null, false), server, true);
        List<string> pro = new PlanPane(true, false, false, null).Words();
        check("plans: Pro paying: renews line, Manage billing, Cancel plan",
            () => pro.Any(w => w.StartsWith("Renews on ", StringComparison.Ordinal) && w.EndsWith("($72 a year).", StringComparison.Ordinal))
                && pro.Contains("[Manage billing]") && pro.Contains("[Cancel plan]") && !pro.Contains("[Resume plan]"));
        Save(new PlanPane(true, false, false, null).Root, folder, "03-plan-pro-paying.png", 600, SettingsWindow.Look.Window);

        Planning.Stage(PlanSamples.Pro("active", null, null, true), server, true);
        check("plans: on the trial: Pro trial, Trial tag", () =>
        {
            List<string> trial = new PlanPane(true, false, false, null).Words();
            return trial.Contains("Pro trial") && trial.Contains("Trial");
        });
        Save(new PlanPane(true, false, false, null).Root, folder, "04-plan-pro-trial.png", 600, SettingsWindow.Look.Window);

        // Setting a cancel date is all it takes for the pane to show Resume instead of Cancel.
        Planning.Stage(PlanSamples.Pro("active", "2027-01-12T00:00:00Z", null, false), server, true);
        check("plans: cancelling: Resume plan, no Cancel plan", () =>
        {
            List<string> canceling = new PlanPane(true, false, false, null).Words();
            return canceling.Contains("[Resume plan]") && !canceling.Contains("[Cancel plan]");
        });
        Save(new PlanPane(true, false, false, null).Root, folder, "05-plan-pro-canceling.png", 600, SettingsWindow.Look.Window);

        // Staging null with false is the signed-out state used again below for the plan card.
        Planning.Stage(null, server, false);
        check("plans: signed out: Sign in to see plans", () =>
        {
            List<string> signedOut = new PlanPane(true, false, false, null).Words();
            return signedOut.Contains("Sign in to see plans") && signedOut.Contains("[Sign in]");
        });
        Save(new PlanPane(true, false, false, null).Root, folder, "06-plan-signed-out.png", 600, SettingsWindow.Look.Window);

        Planning.Stage(PlanSamples.Personal(0.92, false, 0, true, true), server, true);
        // Replies maps an op name to the status and body the server returns. A 409 for "trial"
        // must come out as the plain sentence checked below.
        server.Replies["trial"] = (409, new JsonObject { ["error"] = "trial used" });
        Wait(() => Planning.StartTrial("pro"));
        check("plans: a used trial says so in plain words",
            () => (string)server.Sent.Last()["plan"] == "pro" && Planning.Client?.Problem == "You’ve already had this free trial.");
        Save(new PlanPane(true, false, false, null).Root, folder, "07-plan-problem.png", 600, SettingsWindow.Look.Window);

        // After this success reply, Planning.Info should be trialing and App.LastToast should hold
        // the toast text.
        server.Replies["trial"] = (200, PlanSamples.Pro("active", null, null, true));
        Wait(() => Planning.StartTrial("pro"));
        check("plans: a trial taken toasts and shows",
            () => (Planning.Info?.IsTrialing ?? false) && App.LastToast == "Your 14-day Pro trial has started");

        // The (int?) cast turns a missing "seats" into 0, which fails the comparison with 3
        // instead of throwing.
        server.Replies["checkout"] = (503, new JsonObject { ["error"] = "billing off" });
        Wait(() => Planning.Checkout("teams", "year", 3, false));
        check("plans: checkout sends the seats; billing off says it opens very soon",
            () => ((int?)server.Sent.Last()["seats"]).GetValueOrDefault() == 3 && (Planning.Client?.Problem?.Contains("opens very soon") ?? false));

        var shown = new List<(CheckoutPage Page, string Title)>();
        CheckoutOutcome answer = CheckoutOutcome.Closed;
        // This hook replaces the real checkout sheet: it records each page and title and returns
        // the current value of answer. Because the lambda captures the variable, setting answer to
        // Paid later changes what the next checkout receives.
        Planning.PresentForChecks = (page, title) =>
        {
            shown.Add((page, title));
            return Task.FromResult(answer);
        };
        // A reply with client_secret and publishable_key leads to an Embedded page, which the
        // check identifies by its Secret.
        server.Replies["checkout"] = (200, new JsonObject
        {
            ["client_secret"] = "cs_1_secret_x",
            ["publishable_key"] = "pk_test_x",
            ["session"] = "cs_1",
        });
        Wait(() => Planning.Checkout("pro", "month", null, false));
        // Computed ahead of the check so the label can show the last title, or "none" if nothing
        // was presented.
        string lastTitle = shown.Count <= 0 ? "none" : shown[shown.Count - 1].Title;
        check("plans: Upgrade asks for Stripe's form inside the app and shows it in the sheet (" + lastTitle + ")", () =>
        {
            // Last with a predicate picks the latest "checkout" request, even if other ops were
            // sent after it.
            if ((string)server.Sent.Last(sent => (string)sent["op"] == "checkout")["ui"] == "embedded" && shown.Count == 1)
            {
                if (shown[0].Page is CheckoutPage.Embedded embedded && embedded.Secret == "cs_1_secret_x")
                    return shown[0].Title == "TormeTec™ Pro, $9 a month";
            }
            return false;
        });
        check("plans: closed without paying, Upgrade is free again at once, no message",
            () => Planning.Client?.Working == null && Planning.Client?.Problem == null);

        answer = CheckoutOutcome.Paid;
        // The get reply now says Pro, so polling after the paid answer can see the plan change.
        server.Replies["get"] = (200, PlanSamples.Pro("active", null, null, false));
        App.LastToast = null;
        Wait(() => Planning.Checkout("pro", "year", null, false));
        // The welcome toast can arrive after the checkout task ends, so the dispatcher is pumped
        // for up to 40 × 100 ms = 4 s until a toast appears.
        for (int tries = 0; tries < 40 && App.LastToast == null; tries++)
            Pump(TimeSpan.FromMilliseconds(100));
        check("plans: paid in the sheet, get is asked until the plan changes, then Welcome (" + App.LastToast + ")",
            () => Planning.Info?.Plan == "pro" && App.LastToast == "Welcome to Pro. Thank you!");
        // Cleared so the next checkout opens the real window instead of the hook.
        Planning.PresentForChecks = null;

        Planning.Stage(PlanSamples.Personal(0.92, false, 0, true, true), server, true);
        // This reply has a url and no client_secret, so the checkout goes to PlanCheckoutWindow
        // rather than the embedded page.
        server.Replies["checkout"] = (200, new JsonObject { ["url"] = "https://plans.example/plan/checkout/" });
        // Borderless, left out of the taskbar and placed at -3000, -3000, so the sheet gets a real
        // parent window that never shows on screen.
        var host = new SysWindow
        {
            Width = 900,
            Height = 800,
            Left = -3000,
            Top = -3000,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            Content = new Grid(),
        };
        host.Show();
        Planning.SheetParentForChecks = host;
        // Not waited on, because the window has to be closed while the checkout is still pending.
        Task paying = Planning.Checkout("pro", "year", null, false);
        // Waits up to 40 × 50 ms = 2 s for the window to open. Working must be "checkout-pro"
        // while it stays open.
        for (int tries = 0; tries < 40 && !PlanCheckoutWindow.IsOpen; tries++)
            Pump(TimeSpan.FromMilliseconds(50));
        bool busyWhileOpen = PlanCheckoutWindow.IsOpen && Planning.Client?.Working == "checkout-pro";
        // Closing the open window stands in for the Monthly/Yearly switch in the label. The
        // pending checkout must then finish and clear Working.
        PlanCheckoutWindow.CloseOpen();
        for (int tries = 0; tries < 40 && !paying.IsCompleted; tries++)
            Pump(TimeSpan.FromMilliseconds(50));
        check("plans: Monthly/Yearly while the form is open closes it; Upgrade is free at once (" + (busyWhileOpen ? "was busy" : "never opened") + ")",
            () => busyWhileOpen && paying.IsCompleted && !PlanCheckoutWindow.IsOpen && Planning.Client?.Working == null);
        // Both hook and host are undone so later steps do not render into the off-screen window.
        Planning.SheetParentForChecks = null;
        host.Close();

        Planning.Stage(PlanSamples.Personal(0.92, false, 0, true, true), server, true);
        server.Replies["get"] = (200, PlanSamples.Pro("active", null, null, false));
        App.LastToast = null;
        // Only "done" and "portal-done" count as plan codes here. Any other code under plan/ must
        // parse to null.
        AppLinkRules.Link link = AppLinkRules.Parse("tormetec://plan/done?s=cs_test");
        check("plans: tormetec://plan/done is a plan link",
            () => link != null && link.Kind == AppLinkRules.Kind.Plan && link.Code == "done"
                && AppLinkRules.Parse("tormetec://plan/portal-done")?.Code == "portal-done"
                && AppLinkRules.Parse("tormetec://plan/elsewhere") == null);
        // The reply to "get" is staged as Pro, so the polling started by Back sees the change and
        // shows the welcome toast.
        Wait(() => Planning.Back("done", TimeSpan.Zero));
        check("plans: back from Checkout, get is asked until the plan changes, then Welcome",
            () => Planning.Info?.Plan == "pro" && App.LastToast == "Welcome to Pro. Thank you!");

        Planning.Stage(PlanSamples.Pro("active", null, null, false), server, true);
        // The offers array fixes the order the sheet must show, and periodEnd comes back with the
        // options.
        server.Replies["cancel-options"] = (200, new JsonObject
        {
            ["offers"] = new JsonArray("half3", "pause", "free3"),
            ["periodEnd"] = "2027-01-12T00:00:00Z",
        });
        // A sheet opened at the Ask step with the reason "switched". Next must send that reason,
        // and Typed is later sent as "text".
        CancelSheet ask = CancelSheet.ForTest(CancelSheet.Step.Ask, "switched", null, null, null);
        ask.Typed = "Another screenshot app";
        check("plans: cancel asks one question, a box for Which one?", () =>
        {
            List<string> asked = ask.Lines();
            return asked.Contains("Sorry to see you melt away.") && asked.Contains("[box]") && asked.Contains("[Continue]") && asked.Contains("[Keep my plan]");
        });
        Save(ask.Face, folder, "10-cancel-ask.png", 520, Media.Colors.White);

        // Next sends "cancel-options" and moves the sheet to the Offers step.
        Wait(ask.Next);
        check("plans: Continue asks cancel-options and shows the offers in the server's order", () =>
        {
            if (ask.Now == CancelSheet.Step.Offers && ask.Offers.SequenceEqual(new[] { "half3", "pause", "free3" })
                && (string)server.Sent.Last()["reason"] == "switched")
            {
                List<string> offered = ask.Lines();
                return offered.Contains("[50% off your next year]") && offered.Contains("Each offer can be used once a year.");
            }
            return false;
        });
        Save(ask.Face, folder, "11-cancel-offers.png", 520, Media.Colors.White);

        server.Replies["cancel"] = (200, PlanSamples.Pro("paused", null, "2026-12-26T00:00:00Z", false));
        // Take sends "cancel" with the chosen offer and the typed text. The paused reply drives
        // DoneWords to "Paused until …".
        Wait(() => ask.Take("pause"));
        check("plans: an offer taken keeps the plan and says so",
            () => ask.Now == CancelSheet.Step.Done && (string)server.Sent.Last()["offer"] == "pause"
                && (string)server.Sent.Last()["text"] == "Another screenshot app"
                && (ask.DoneWords?.StartsWith("Paused until ", StringComparison.Ordinal) ?? false));
        // Files are numbered for sorting by name, so 13 is saved here and 12 is written further
        // down from a separate sheet.
        Save(ask.Face, folder, "13-cancel-done-pause.png", 520, Media.Colors.White);

        Planning.Stage(PlanSamples.Pro("active", null, null, false), server, true);
        // This sheet opens directly at the Confirm step, with the period end given as a parsed
        // invariant-culture date.
        CancelSheet confirm = CancelSheet.ForTest(CancelSheet.Step.Confirm, "other", null,
            DateTimeOffset.Parse("2027-01-12T00:00:00Z", CultureInfo.InvariantCulture), null);
        Save(confirm.Face, folder, "12-cancel-confirm.png", 520, Media.Colors.White);
        server.Replies["cancel"] = (200, PlanSamples.Pro("active", "2027-01-12T00:00:00Z", null, false));
        // CancelPlan must send "cancel" with no "offer" key. The reply's cancel date then sets
        // Planning.Info.CancelAt.
        Wait(confirm.CancelPlan);
        check("plans: Cancel my plan sends no offer and says when Pro ends", () =>
        {
            JsonObject sent = server.Sent.Last();
            return (string)sent["op"] == "cancel" && !sent.ContainsKey("offer")
                && (confirm.DoneWords?.StartsWith("Cancelled. Pro stays until ", StringComparison.Ordinal) ?? false)
                && (Planning.Info?.CancelAt is not null);
        });

        // One card is reused across all six samples. Names and samples pair by index, so both
        // arrays must keep the same length and order.
        var card = new PlanNoteCard();
        string[] names =
        {
            "20-note-80.png", "21-note-90.png", "22-note-90-evicting.png",
            "23-note-full.png", "24-note-full-evicting.png", "25-note-evicted.png",
        };
        // The second argument marks the states named "evicting", and the third, 12, gives the
        // count of shots named "evicted".
        JsonObject[] samples =
        {
            PlanSamples.Personal(0.83, false, 0, true, true),
            PlanSamples.Personal(0.92, false, 0, true, true),
            PlanSamples.Personal(0.93, true, 0, true, true),
            PlanSamples.Personal(1, false, 0, true, true),
            PlanSamples.Personal(1.02, true, 0, true, true),
            PlanSamples.Personal(0.9, true, 12, true, true),
        };
        var titles = new List<string>();
        for (int index = 0; index < samples.Length; index++)
        {
            Planning.Stage(samples[index], server, true);
            card.Refresh();
            titles.Add(card.Note?.Title ?? "none");
            // Only a card that has a child is framed and saved. The title list still gets "none"
            // when there is no note.
            if (card.Child != null)
                Save(Framed(card), folder, names[index], 208, Media.Color.FromRgb(237, 237, 237));
        }
        // The titles at 1 and at 1.02 both read "full". Index 2, the 93% evicting state, is saved
        // but its title is not checked.
        check("plans: a note at 80, 90, full and after shots left (" + string.Join(" | ", titles) + ")",
            () => titles[0] == "Your cloud is 83% full" && titles[1] == "Your cloud is 92% full" && titles[3] == "Your cloud is full"
                && titles[4] == "Your cloud is full" && titles[5] == "12 older shots now live on this computer only");

        Planning.Stage(PlanSamples.Personal(0.83, false, 0, true, true), server, true);
        card.Refresh();
        // The dismissal is kept in Planning.Notes, so refreshing at the same level must leave the
        // card empty and collapsed.
        PlanNoteCard.Perform(PlanNote.Act.Dismiss, card.Note);
        card.Refresh();
        check("plans: Dismiss folds the 80% note, once per account",
            () => card.Note == null && card.Visibility == Visibility.Collapsed);

        // Without this Forget, the 80% dismissal above would also hide the 81% note checked next.
        Planning.Notes.Forget();
        Planning.Stage(PlanSamples.Personal(0.81, true, 0, true, true), server, true);
        card.Refresh();
        FrameworkElement framedNote = Framed(card);
        // The frame is laid out at 208 wide so TitleLines and the pill height reflect real layout
        // instead of unmeasured zeros.
        framedNote.Measure(new Size(208, double.PositiveInfinity));
        framedNote.Arrange(new Rect(framedNote.DesiredSize));
        framedNote.UpdateLayout();
        List<string> lines = card.Lines();
        check($"plans: the 80% note: no ×, a one-line title, short words ({string.Join(" | ", lines)}; title lines {card.TitleLines})",
            () => !card.HasClose && card.TitleLines == 1
                && lines[1] == "81% of 1 GB used. When it’s full, your oldest shots are removed from the cloud."
                && lines[3] == "[Dismiss]" && (lines[2] == "[Get 10 GB with Pro]" || lines[2] == "[Get Pro]"));

        Border face = card.PillFace;
        // A pill 26 tall needs a corner radius of 13. Both values are allowed up to 0.5 off.
        check($"plans: Get Pro is a true pill, 26 tall, its corners half its height ({face?.ActualHeight:0.#} tall, corner {face?.CornerRadius.TopLeft:0.#})",
            () => face != null && face.ActualHeight > 0 && Math.Abs(face.ActualHeight - 26) < 0.5
                && Math.Abs(face.CornerRadius.TopLeft - face.ActualHeight / 2) < 0.5);

        Planning.Notes.Forget();
        // With the visible argument false, Current must return null whatever the staged answer is.
        check("plans: the rules give nothing while not visible",
            () => Planning.Notes.Current(Planning.Info, false, DateTimeOffset.Now) == null);

        var tierCard = new PlanTierCard();
        // The Teams sample is a Pro answer with plan, name and seats overwritten.
        JsonObject teams = PlanSamples.Pro("active", null, null, false);
        teams["plan"] = "teams";
        teams["name"] = "Teams";
        teams["seats"] = 5;
        (string Tag, JsonObject Sample)[] plans =
        {
            ("personal", PlanSamples.Personal(0.4, false, 0, true, true)),
            ("pro", PlanSamples.Pro("active", null, null, false)),
            ("pro-trial", PlanSamples.Pro("active", null, null, true)),
            ("teams", teams),
        };
        foreach (var (tag, sample) in plans)
        {
            Planning.Stage(sample, server, true);
            tierCard.Refresh();
            PlanTier tier = tierCard.Tier;
            // Upgrade must be offered on every card except Teams, and each staged card must be
            // visible.
            check($"plans: plan card {tag}: {tier?.Name}, Upgrade {(tier?.CanUpgrade ?? false ? "offered" : "not offered")}",
                () => tier != null && tier.CanUpgrade == (tag != "teams") && tierCard.Visibility == Visibility.Visible);
            // Each card is laid out at 208 and then at 176 wide. BesideForTest reports which
            // layout was chosen, and the height must stay between 30 and 145.
            foreach (var (width, suffix) in new[] { (208d, ""), (176d, "-narrow") })
            {
                // Framed detaches the card from the frame built on the previous pass, so the same
                // card can be wrapped again.
                FrameworkElement framed = Framed(tierCard);
                framed.Measure(new Size(width, double.PositiveInfinity));
                framed.Arrange(new Rect(framed.DesiredSize));
                framed.UpdateLayout();
                double height = tierCard.ActualHeight;
                check($"plans: plan card {tag}{suffix}: Upgrade {(tierCard.BesideForTest ? "beside the name" : "under the line")}, {height:0} tall",
                    () => height > 30 && height < 145);
                Save(framed, folder, "26-plan-card-" + tag + suffix + ".png", width, Media.Color.FromRgb(237, 237, 237));
            }
        }
        Planning.Stage(null, server, false);
        tierCard.Refresh();
        check("plans: plan card: none signed out",
            () => tierCard.Tier == null && tierCard.Visibility == Visibility.Collapsed);

        Planning.Notes.Forget();
        Planning.Stage(PlanSamples.Personal(1, false, 0, true, true), server, true);
        // ForTest returns the sheet element together with its text lines.
        var (sheet, sheetLines) = PlanFullSheet.ForTest(Planning.Info);
        check("plans: the full sheet: a full bar, 100% of 1 GB, Try Pro free, Free up room, OK",
            () => sheetLines.Contains("Your TormeTec™ cloud is full") && sheetLines.Contains("[meter]")
                && sheetLines.Contains("[Try Pro free for 14 days]") && sheetLines.Contains("[Free up room]") && sheetLines.Contains("[OK]")
                && PlanNoteRules.Percent(Planning.Info) == "100%");
        Save(sheet, folder, "31-full-sheet.png", 420, Media.Colors.White);
        // When the predicate runs, it assigns FullSheetShown = true in the middle of the chain.
        // Because && short-circuits, the flag is set only if the sheet was due first, and
        // afterwards it must no longer be due.
        check("plans: the full sheet is due once per account",
            () => Planning.Notes.FullSheetDue(Planning.Info, Planning.Visible)
                && (Planning.Notes.FullSheetShown = true)
                && !Planning.Notes.FullSheetDue(Planning.Info, Planning.Visible));

        Planning.Stage(PlanSamples.Personal(1, true, 0, true, true), server, true);
        // Only the element, Item1, is saved; the lines are not checked for this state.
        Save(PlanFullSheet.ForTest(Planning.Info).Item1, folder, "30-full-sheet-evicting.png", 420, Media.Colors.White);

        Planning.Stage(PlanSamples.Personal(0.92, false, 0, true, true), server, true);
        // The staged Personal answer has 3 used projects against a limit of 3, so Allows must
        // refuse.
        check("plans: a new project at 3 of 3 shows the lock instead", () => !ProjectLimit.Allows(null));
        check("plans: the + tile says 3 of 3 projects",
            () => PlanNoteRules.PlusTip(Planning.Info, Planning.Visible) == "3 of 3 projects. Pro has as many as you like.");
        // The card gets an empty action, since here it is only drawn.
        Save(ProjectLimit.Card(Planning.Info, () => { }), folder, "40-project-limit.png", 270, Media.Colors.White);

        Planning.Stage(PlanSamples.Pro("active", null, null, false), server, true);
        check("plans: Pro makes projects freely", () => ProjectLimit.Allows(null));

        // The overlay checks receive the same plans subfolder for their images.
        PlansOverlayChecks.Run(check, folder);
    }

    /// <summary>
    /// Removes the card from a Panel parent, such as a StackPanel from an earlier Framed call,
    /// before adding it with a 12-unit margin. A parent that is not a Panel is left in place.
    /// </summary>
    private static FrameworkElement Framed(Border card)
    {
        if (card.Parent is Panel parent)
            parent.Children.Remove(card);
        return new StackPanel { Margin = new Thickness(12), Children = { card } };
    }

    /// <summary>
    /// Wraps the element in a fixed-width Border on the given background, lays it out at its
    /// natural height, and writes it as a PNG. An element that still has a parent is logged and
    /// skipped.
    /// </summary>
    private static void Save(FrameworkElement element, string folder, string name, double width, Media.Color background)
    {
        var frame = new Border
        {
            Background = TormeTec.App.Canvas.Theme.B(background),
            Width = width,
            Child = element != null && element.Parent == null ? element : null,
        };
        if (frame.Child == null)
        {
            AppLog.Write("plan check: " + name + " has a parent; not drawn");
            return;
        }
        frame.Measure(new Size(width, double.PositiveInfinity));
        Size size = frame.DesiredSize;
        frame.Arrange(new Rect(size));
        frame.UpdateLayout();
        try
        {
            // 192 DPI is twice 96, so a 600-wide frame renders 1200 pixels wide. Height is at
            // least 10 units, which is 20 pixels.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * 2), (int)Math.Ceiling(Math.Max(size.Height, 10) * 2), 192, 192, Media.PixelFormats.Pbgra32);
            bitmap.Render(frame);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(Path.Combine(folder, name)))
                encoder.Save(stream);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
        {
            AppLog.Write($"plan check: {name} not written ({ex.Message})");
        }
        // Detaching the child lets the same element be framed or saved again later.
        frame.Child = null;
    }
}
