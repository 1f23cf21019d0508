using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using SkiaSharp;
using TormeTec.App.Capture;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.App.Sync;
using TormeTec.Core;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;

namespace TormeTec.App.Projects.Shared;

/// <summary>
/// The feedback project's checks: the project, its tile and its page, the Choose Project
/// picker, and each person's own Replies.
/// </summary>
internal static class FeedbackProjectChecks
{
    // What the capsule said last, if anything.
    static string? Said => Capsule.Last?.Item1;

    // Runs while the checks say where their shots live, and puts those back when they finish.
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Every global the checks change is saved here. The finally block puts each one back, even
        // after a check throws.
        var previous = Recents.FolderOverride;
        var previousProfile = Recents.ProfileOverride;
        var previousTransport = Sharing.MakeTransport;
        var previousToken = Sharing.Token;
        var historyPaused = Prefs.HistoryPaused;
        var feedbackHide = ProjectStrip.FeedbackHidden;
        var tourShown = Prefs.Flag("feedback.tourShown", false);
        Recents.FolderOverride = Path.Combine(folder, "feedback-project");
        Recents.ProfileOverride = null;
        // Starts from an empty root so nothing left by an earlier run shows up in these checks.
        if (Directory.Exists(Recents.Root)) Directory.Delete(Recents.Root, recursive: true);
        Prefs.HistoryPaused = false;
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = null;
        // Take puts the shelf state aside. Restore in finally brings it back.
        var shelfState = ShelfStore.Take();
        var windows = new List<CanvasWindow>();
        try
        {
            EmptyStates(check, folder, windows);
            Round(check, folder, windows);
            PickerChecks(check, folder);
        }
        catch (Exception problem) when (problem is IOException or InvalidOperationException or NullReferenceException or ProjectsFailure
            or KeyNotFoundException or ArgumentException)
        {
            // An exception of these types stops the remaining steps and is reported as one failed
            // check. Any other type still propagates.
            check($"feedback: the checks ran to the end ({problem.GetType().Name}: {problem.Message})", () => false);
        }
        finally
        {
            // An empty Invoke at ContextIdle returns only after higher-priority work has run. That
            // lets queued layout and questions settle before the windows close and the unanswered
            // list is read.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            foreach (var window in windows) window.Close();
            SignInNudge.Showing?.Close();
            // This runs after the windows close, so a question raised while one was closing is
            // counted too.
            check("feedback: no question was left unanswered or shown during the checks (" +
                string.Join("; ", FeedbackConfirm.UnansweredForTest) + ")",
                () => FeedbackConfirm.UnansweredForTest.Count == 0);
            FeedbackConfirm.AnswerForTest = null;
            FeedbackConfirm.ChooseForTest = null;
            ProjectStrip.FeedbackHidden = feedbackHide;
            Prefs.SetFlag("feedback.tourShown", tourShown);
            ShelfStore.Restore(shelfState);
            ShelfStore.Showing = ShelfStore.View.Shots;
            ShelfStore.Current = null;
            var keepPrevious = previous;
            var keepProfile = previousProfile;
            Recents.FolderOverride = keepPrevious;
            Recents.ProfileOverride = keepProfile;
            GoogleSignIn.ClientOverride = null;
            Sharing.MakeTransport = previousTransport;
            Sharing.Token = previousToken;
            // Test mode goes off before Restart, so the rebuilt store uses the restored transport
            // and token.
            Sharing.ForTest(false);
            Sharing.Restart();
            Prefs.HistoryPaused = historyPaused;
        }
    }

    // The feedback project's empty rail from the sender's seat and the team's: the old one
    // line, then the card, in both themes.
    static void EmptyStates(Action<string, Func<bool>> check, string folder, List<CanvasWindow> windows)
    {
        var server = new ProjectsStandIn();
        var teamAccount = server.Account("Team Admin", "team@example.com");
        var sender = server.Account("Dina Sender", "dina@studio.example");
        // The first list is the team side and the second the senders. The sender's card is
        // expected to differ from the team's.
        server.Feedback([server.AcctOf("Team Admin")], [server.AcctOf("Dina Sender")]);
        GoogleSignIn.ClientOverride = new GoogleClient(
            "000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com", "check");
        Sharing.ForTest(true);
        ProjectStrip.FeedbackHidden = false;
        // The tour counts as already shown for the windows opened here.
        Prefs.SetFlag("feedback.tourShown", true);
        // The rail's width and thumb and the theme, set back at the end.
        var savedRailWidth = Prefs.Number("canvas.railWidth");
        var savedRailThumb = Prefs.Number("canvas.railThumb");
        var savedTheme = Theme.Override;
        try
        {
            foreach (var (who, token, team) in new[]
                {("sender", sender, false), ("team", teamAccount, true)}) Pass(who, token, team);
            void Pass(string who, string token, bool team)
            {
                // Each seat gets its own profile folder under the root, so the two passes share no
                // local state.
                Recents.ProfileOverride = Path.Combine(Recents.Root, "profiles", "empty-" + who);
                Sharing.MakeTransport = _ => server.For(token);
                Sharing.Token = () => token;
                Sharing.Restart();
                // The store's first run has to finish (up to 10 s) before the window reads the
                // project from it.
                Pump(Sharing.Store.Run());
                ShelfStore.Showing = ShelfStore.View.Shots;
                ShelfStore.Current = "fbstaging0000000";
                // The two seats use different seeds, so each window gets a different generated
                // picture.
                var window = Window(team ? 47 : 46);
                windows.Add(window);
                var want = FeedbackWords.EmptyCard(signedIn: true, listed: true, team, HotKeys.HintKeys);
                // Parts with no words are dropped because the card shows no line for them. The
                // start words are trimmed because they sit on either side of the keycaps, and
                // SpokenOf gives only the runs there.
                var wantWords = new[] { want.Headline, want.Body, want.StartBefore.Trim(), want.StartAfter.Trim(), want.Note }
                    .Where(words => words.Length > 0).ToList();
                // A sender's card carries no for-the-team line, for either theme.
                if (!team) check($"feedback empty, {who}: no blunt “You check each one before it’s sent” line",
                    () => want.Note.Length == 0 && !want.Spoken.Contains("You check each one", StringComparison.Ordinal));
                // — Each theme in turn: the old one line, then the card at two rail widths
                // and in a short window.
                foreach (var dark in new[] { false, true })
                {
                    var themeName = dark ? "dark" : "light";
                    // The window and the pictures take the Theme object, while Override only
                    // records whether it is dark.
                    var oldTheme = dark ? Theme.DarkTheme : Theme.Light;
                    Theme.Override = dark;
                    window.ApplyTheme(oldTheme);
                    // — The past version, in the place of the card: the one line and nothing else.
                    CanvasWindow.OldEmptyLineForTest = true;
                    Lay(window, RailGrid.Narrowest, 1200, 760);
                    if (!dark) check($"feedback empty, {who}: before, the one line (\"{window.RailEmptyText}\")",
                        () => window.RailCardForTest == null &&
                              window.RailEmptyText == FeedbackWords.EmptyLine(signedIn: true, listed: true, team));
                    SaveRail(window, Path.Combine(folder, $"feedback-empty-before-{who}-{themeName}.png"), oldTheme);
                    CanvasWindow.OldEmptyLineForTest = false;
                    // — The card: its words in order, the keycaps on their own row, the butter
                    // drawn, nothing overlapping, nothing cut off — at the narrowest rail and at
                    // a wider one.
                    foreach (var (wide, name) in new[] { (RailGrid.Narrowest, "narrowest"), (420.0, "wider") })
                    {
                        Lay(window, wide, 1200, 760);
                        var card = window.RailCardForTest;
                        check($"feedback empty, {who}, {themeName}, {name} rail: the card shows in the line's place ({card?.Words?.Headline})",
                            () => card != null && window.RailEmptyText == null && card.Words?.Spoken == want.Spoken);
                        // Without a card, the checks below would throw on null; the failed check
                        // above already reports it.
                        if (card == null) continue;
                        var texts = card.TextsForTest.ToList();
                        check($"feedback empty, {who}, {themeName}, {name} rail: its words ({string.Join(" | ", texts.Select(SpokenOf))})",
                            () => texts.Select(SpokenOf).SequenceEqual(wantWords) &&
                                  texts[0].FontSize == 17 && texts[0].FontWeight == FontWeights.Bold &&
                                  texts[1].FontSize == 13);
                        // A collapsed keycap row counts as no keys.
                        var keycaps = card.CapsForTest.Visibility == Visibility.Visible ? card.CapsForTest.Children.Count : 0;
                        check($"feedback empty, {who}, {themeName}, {name} rail: the capture keys are keycaps on their own row " +
                              $"({keycaps} of {want.Keys.Count})",
                            () => keycaps == want.Keys.Count);
                        var cardLook = card.CardForTest as Panel;
                        var parts = cardLook == null ? [] : cardLook.Children.OfType<FrameworkElement>()
                            .Where(child => child.Visibility == Visibility.Visible && child.ActualHeight > 0)
                            .Select(child => child.TransformToAncestor(card.CardForTest)
                                .TransformBounds(new Rect(0, 0, child.ActualWidth, child.ActualHeight)))
                            .OrderBy(rect => rect.Top).ToList();
                        // Parts are sorted by top. A part counts as overlapping when it starts
                        // more than half a pixel above the previous part's bottom: a bottom of 40
                        // and a next top of 39.4 counts.
                        var overlap = parts.Zip(parts.Skip(1)).Count(pair => pair.Second.Top < pair.First.Bottom - 0.5);
                        check($"feedback empty, {who}, {themeName}, {name} rail: nothing overlapping ({overlap} of {parts.Count})",
                            () => parts.Count > 0 && overlap == 0);
                        // — Narrator names the whole card as one element reading all its words.
                        var peer = System.Windows.Automation.Peers.UIElementAutomationPeer
                            .CreatePeerForElement(card.CardForTest);
                        check($"feedback empty, {who}, {themeName}, {name} rail: Narrator reads one element, all the words in order",
                            () => peer != null && peer.GetName() == want.Spoken && peer.GetChildren() == null &&
                                  peer.GetAutomationControlType() == System.Windows.Automation.Peers.AutomationControlType.Text);
                        // — Nothing past the rail's edges, nothing clipped, and the card within
                        // what the rail scrolls to.
                        var cut = Cut(card, window.RailView);
                        check($"feedback empty, {who}, {themeName}, {name} rail ({window.RailView.ActualWidth:0} wide): nothing is cut ({cut ?? "whole"})",
                            () => cut == null);
                        check($"feedback empty, {who}, {themeName}, {name} rail: the butter is drawn, in its grey",
                            () => card.ArtForTest.ActualWidth == 72 && card.ArtForTest.Stroke is System.Windows.Media.SolidColorBrush gray &&
                                  gray.Color == RailEmptyCard.Ink(oldTheme));
                        if (name == "narrowest")
                            SaveRail(window, Path.Combine(folder, $"feedback-empty-after-{who}-{themeName}.png"), oldTheme);
                    }
                    // — In a window too short for the whole card, it scrolls rather than cutting off.
                    Lay(window, RailGrid.Narrowest, 1200, 420);
                    var shortCard = window.RailCardForTest;
                    var shortCut = shortCard != null ? Cut(shortCard, window.RailView) : "no card";
                    check($"feedback empty, {who}, {themeName}: in a short window it scrolls, nothing cut ({shortCut ?? "whole"})",
                        () => shortCut == null);
                }
            }
        }
        finally
        {
            CanvasWindow.OldEmptyLineForTest = false;
            Theme.Override = savedTheme;
            // A value is written back only if one was saved. A setting that was unset before stays
            // as the checks left it.
            if (savedRailWidth.HasValue) Prefs.SetNumber("canvas.railWidth", savedRailWidth.Value);
            if (savedRailThumb.HasValue) Prefs.SetNumber("canvas.railThumb", savedRailThumb.Value);
        }
    }

    // Sizes the window and its rail for one grid size, laid twice because the tiles' widths
    // and the wrapped card's height only settle after the first layout pass.
    static void Lay(CanvasWindow window, double railWide, double width, double height)
    {
        window.SetRailForTest(railWide, thumb: 96, width);
        window.RefreshTilesForTest();
        window.LayoutForTest(width, height);
        window.LayoutForTest(width, height);
    }

    // What of the card is cut off — a part past the rail's edges, a part shorter than it asks
    // for, or the card past what the rail scrolls to; null when nothing is.
    static string? Cut(RailEmptyCard card, FrameworkElement rail)
    {
        Rect Box(FrameworkElement part)
        {
            try
            {
                // The part's own box, mapped into the rail's coordinates. Throws when the part
                // isn't under the rail.
                return part.TransformToAncestor(rail).TransformBounds(new Rect(part.RenderSize));
            }
            catch (InvalidOperationException)
            {
                // Not under the rail.
                return Rect.Empty;
            }
        }
        var captured = card.CardForTest;
        var whole = Box(captured);
        // No box, or zero width, means the card was never laid out. That is reported as cut rather
        // than passing.
        if (whole.IsEmpty || captured.ActualWidth <= 0) return "not laid out";
        foreach (FrameworkElement part in card.TextsForTest.Cast<FrameworkElement>().Append(card.ArtForTest))
        {
            var box = Box(part);
            var words = part is TextBlock line && line.Text.Length > 0
                ? line.Text[..Math.Min(24, line.Text.Length)] : "the butter";
            if (box.Left < -0.5 || box.Right > rail.ActualWidth + 0.5)
                return $"\"{words}\" reaches {box.Left:0.#} to {box.Right:0.#} of {rail.ActualWidth:0.#}";
            // DesiredSize includes the margins and ActualHeight does not, so the margins are added
            // before comparing.
            if (part.DesiredSize.Height > part.ActualHeight + part.Margin.Top + part.Margin.Bottom + 0.5)
                return $"\"{words}\" is {part.ActualHeight:0.#} tall of {part.DesiredSize.Height:0.#}";
        }
        // whole.Top is measured in the rail's current view; adding the scroll offset places it in
        // the scrolled content. A top of 300 with offset 120 and height 400 ends at 820, which
        // against an extent of 800 is 20 past the end.
        var shown = whole.Top + card.VerticalOffset;
        if (shown + whole.Height > card.ExtentHeight + 0.5)
            return $"the card ends at {shown + whole.Height:0.#}, the rail scrolls to {card.ExtentHeight:0.#}";
        return null;
    }

    // The rail's host by itself, drawn in the theme's window colours, once it has been laid out.
    static void SaveRail(CanvasWindow window, string path, Theme theme)
    {
        // Without a laid-out host there is nothing to draw, so no picture is written.
        if (window.RailView.Parent is not FrameworkElement host || host.ActualWidth <= 0) return;
        RailPolishChecks.SaveAlone(host, host.ActualWidth, host.ActualHeight, path, RailLook.Window(theme));
    }

    static void Round(Action<string, Func<bool>> check, string folder, List<CanvasWindow> windows)
    {
        var server = new ProjectsStandIn();
        var teamToken = server.Account("Team Admin", "team@example.com");
        var sender = server.Account("Dina Sender", "dina@studio.example");
        var ramiToken = server.Account("Rami Other", "rami@other.example");
        var teamAccount = server.AcctOf("Team Admin");
        var dina = server.AcctOf("Dina Sender");
        var rami = server.AcctOf("Rami Other");
        server.Feedback([teamAccount], [dina, rami]);
        GoogleSignIn.ClientOverride = new GoogleClient(
            "000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com", "check");
        Sharing.ForTest(true);
        ProjectStrip.FeedbackHidden = false;
        Prefs.SetFlag("feedback.tourShown", true);
        // The seat opened last. Switching to a different person triggers the handover in OpenAs.
        string? asWho = null;
        var asked = new List<(int n, bool dropping)>();
        // Set inside the answer hook: true when the asking window's shot had already been
        // committed by the time it was asked about.
        var sentBeforeAnswer = false;
        CanvasWindow? asking = null;
        // Opens the shared store as that person, the way the sharing checks swap accounts.
        SharedProjects OpenAs(string who, string token)
        {
            // The first call only records the person. Later calls that switch person hand the
            // windows over first.
            var changed = asWho != null && asWho != who;
            asWho = who;
            if (changed)
            {
                // A new person: each window saves and shows its empty page, and the old store finishes.
                foreach (var other in windows) { other.SaveToHistory(true); other.ShowEmptyPage(); }
                // The old store runs to the end before the swap, so its pending work reaches the
                // server under the old token.
                if (Sharing.Store is { } gone) Pump(gone.Run());
            }
            Recents.ProfileOverride = Path.Combine(Recents.Root, "profiles", who);
            Sharing.MakeTransport = _ => server.For(token);
            Sharing.Token = () => token;
            Sharing.Restart();
            Pump(Sharing.Store.Run());
            return Sharing.Store;
        }
        bool Committed(string? id) => id != null && server.Ops.Any(o => o.StartsWith("commit", StringComparison.Ordinal) && o.Contains(id, StringComparison.Ordinal));
        // Answers each feedback question with that answer, noting what was asked and whether
        // the shot had already gone up before the answer.
        void AnswerWith(FeedbackConfirm.Answer answer) =>
            FeedbackConfirm.AnswerForTest = (n, dropping) => { asked.Add((n, dropping)); Pump(Sharing.Store.Run());
                                                               sentBeforeAnswer = Committed(asking?.EntryId); return answer; };

        // — A person who sends belongs to the feedback project the moment it exists, and their
        // copy lists only themselves and the TormeTec Team: the others' seats don't cross.
        var store = OpenAs("dina", sender);
        check("feedback: a sender gets the feedback project, and is not the team",
            () => store.FeedbackProject?.Id == "fbstaging0000000" && !store.IsFeedbackTeam);
        check("feedback: a sender's copy lists only themselves and the team, no count of anyone else",
            () => new HashSet<string>(store.FeedbackProject!.Members.Select(m => m.Acct))
                  .SetEquals([dina, SharedProjects.FeedbackTeam]));
        // — Their feedback tile, pinned above the Archive.
        ShelfStore.Showing = ShelfStore.View.Shots;
        ShelfStore.Current = "fbstaging0000000";
        var w = Window(41);
        windows.Add(w);
        w.RefreshTilesForTest();
        w.RefreshDiscussForTest();
        var strip = w.Projects;
        check("feedback: the tile is pinned above the Archive with one menu item (" +
              string.Join(", ", strip.FeedbackMenuForTest) + ")",
            () => strip.FeedbackPinnedAboveArchive
                  && strip.FeedbackMenuForTest.SequenceEqual(SiteRouting.FeedbackAlways
                      ? new[] { FeedbackWords.Hide, "Stop Putting TormeTec Screenshots Here" }
                      : new[] { FeedbackWords.Hide })
                  && strip.FeedbackBadgeForTest == null
                  // Feedback is among the last three tiles, never before them.
                  && !strip.TileNames.Take(strip.TileNames.Count - 3).Contains("Feedback"));
        // — Their rail is titled for the feedback project and shows the feedback empty card;
        // the header says who sees it.
        check("feedback: the rail's title and its empty state for a sender (" +
              w.RailCardForTest?.Words?.Headline + ")",
            () => w.RailTitleText.StartsWith("TormeTec Feedback", StringComparison.Ordinal)
                  && w.RailEmptyText == null
                  && w.RailCardForTest?.Words?.Spoken == FeedbackWords.EmptyCard(
                      signedIn: true, listed: true, team: false, HotKeys.HintKeys).Spoken);
        check("feedback: the header says who sees, no faces, no count (" +
              string.Join(" | ", w.RailPeopleForTest.Lines()) + ")",
            () => w.RailPeopleForTest.Lines().SequenceEqual([FeedbackWords.Header(team: false)]));

        // — A capture asks once; Move offers a list with No Project first and never Feedback.
        IReadOnlyList<(FeedbackConfirm.Place place, string title)> places = [];
        // Returning None stands for picking the No Project row. places keeps what the chooser was
        // offered.
        FeedbackConfirm.ChooseForTest = list => { places = list; return FeedbackConfirm.Place.None; };
        AnswerWith(FeedbackConfirm.Answer.Move);
        asking = w;
        w.SaveToHistory(true);
        // The question may come after SaveToHistory returns, so this waits up to 3 s for it.
        Until(() => asked.Count == 1, seconds: 3);
        var moved = w.EntryId;
        var movedName = moved == null ? null : Recents.ShelfName(moved);
        Pump(store.Run());
        check($"feedback: a capture asks once, and nothing goes up before the answer ({asked.Count} asked)",
            () => asked.Count == 1 && asked[0] == (1, false) && !sentBeforeAnswer);
        check("feedback: Move to Another Project… offers No Project first, never Feedback, and sends nothing (" + Said + ")",
            () => places.Count > 0 && places[0].title == "No Project (All Shots)" &&
                  !places.Any(p => p.title.Contains("Feedback", StringComparison.Ordinal)) &&
                  movedName != null && store.ProjectOfShot(movedName) == null && !Committed(moved) &&
                  Said == FeedbackWords.Moved("All shots"));
        // — Moved out, they're back on All shots (its tile and page), so the next capture asks.
        check("feedback: after Move, All shots is shown (" + (ShelfStore.Current ?? "All shots") + ")",
            () => ShelfStore.Current == null && ShelfStore.Showing == ShelfStore.View.Shots);
        // Back on the feedback project, so the next window captures into it.
        ShelfStore.Current = "fbstaging0000000";
        w.RefreshTilesForTest();
        var w2 = Window(42);
        windows.Add(w2);
        asking = w2;
        AnswerWith(FeedbackConfirm.Answer.Send);
        w2.SaveToHistory(true);
        Until(() => asked.Count == 2, seconds: 3);
        Pump(store.Run());
        var sentId = w2.EntryId;
        check("feedback: Send sends it, only then (" + Said + ")",
            () => asked.Count == 2 && !sentBeforeAnswer && Committed(sentId) && Said == FeedbackWords.Sent(1));
        w2.RailForTest.Reload(sentId);
        // Null when the window has no entry, which fails the check.
        bool? sentDraft = sentId != null ? w2.RailForTest.DraftForTest(sentId) : null;
        check($"feedback: a sent shot without marks is no draft tile, the team has it ({sentDraft}; " +
              $"{w2.Controller.Markup.Items.Count} mark(s))",
            () => sentDraft == false && w2.Controller.Markup.Items.Count == 0 &&
                  !w2.RailForTest.MarksOn(sentId!).Contains("draft"));
        // Their own folder, at the fixed place — `f/staging/<dina's account>/`.
        check("feedback: its files are kept in the sender's own folder",
            () => server.FeedbackFileKeys().Count > 0 && server.FeedbackFileKeys().All(k => k.StartsWith(
                "f/staging/" + dina + "/", StringComparison.Ordinal)));
        // — Cancel in the Choose Project card leaves it a draft in the feedback project, with
        // its own bar and nothing sent.
        var w3 = Window(43);
        windows.Add(w3);
        asking = w3;
        // A null choice is Cancel on the Choose Project card.
        FeedbackConfirm.ChooseForTest = _ => null;
        AnswerWith(FeedbackConfirm.Answer.Move);
        w3.SaveToHistory(true);
        Until(() => asked.Count == 3, seconds: 3);
        check($"feedback: cancelled, it waits as a draft with its own bar ({w3.SharedBarText} | {string.Join(", ", w3.SharedBarButtons)})",
            () => w3.SharedBarText == "Not sent yet: only you see it" &&
                  w3.SharedBarButtons.SequenceEqual(["Send to the TormeTec Team…"]) &&
                  !Committed(w3.EntryId) &&
                  Said == "Not sent. It waits in TormeTec Feedback as a draft until you press Send.");
        // Marks on a draft save to the staging shot like any other.
        var c3 = w3.Controller;
        // A drag from (150, 120) to (450, 380) makes one mark. FinishText ends any text the tool
        // left open, so the mark is saved.
        c3.PointerDown(new Core.Pt(150, 120), CanvasController.Mods.None);
        c3.PointerMove(new Core.Pt(300, 250), CanvasController.Mods.None);
        c3.PointerUp(new Core.Pt(450, 380), CanvasController.Mods.None);
        c3.FinishText();
        w3.RailForTest.Reload(w3.EntryId);
        bool? unsent = w3.EntryId != null ? w3.RailForTest.DraftForTest(w3.EntryId) : null;
        check($"feedback: an unsent shot with a mark is still a draft tile ({unsent}; " +
              $"{c3.Markup.Items.Count} mark(s))",
            () => unsent == true && c3.Markup.Items.Count > 0
                  && w3.RailForTest.MarksOn(w3.EntryId).Contains("status:Draft"));
        // — The draft's own bar sends it, asking first.
        AnswerWith(FeedbackConfirm.Answer.Send);
        // ShareDraft is the bar's Send. The hook above answers the question with Send.
        w3.ShareDraft();
        Pump(store.Run());
        check("feedback: the draft bar's Send to the TormeTec Team… asks, then sends",
            () => asked.Count == 4 && Committed(w3.EntryId) && w3.SharedBarText == "");
        // — Dropping their own shot on their feedback tile asks too…
        ShelfStore.Current = null;
        var own = Window(44);
        windows.Add(own);
        own.SaveToHistory(true);
        ShelfStore.Current = "fbstaging0000000";
        // With Cancel as the answer, the dropped shot must stay out of the project and unsent.
        AnswerWith(FeedbackConfirm.Answer.Cancel);
        w.DropOnTile([own.EntryId!], "fbstaging0000000", ShelfStore.View.Shots);
        Pump(store.Run());
        var ownName = Recents.ShelfName(own.EntryId);
        check("feedback: shots dropped on the tile are asked about too, and Cancel leaves them",
            () => asked.Count == 5 && asked[4] == (1, true) && store.ProjectOfShot(ownName) == null &&
                  !Committed(own.EntryId));

        // — Their own page's Replies card: no Following, Tracking or Assigned to.
        w2.RefreshDiscussForTest();
        var card = w2.DiscussionForTest;
        check("feedback: the sender's Replies card (" + string.Join(" | ", card?.Lines() ?? []) + ")",
            () => card != null && card.Lines() is var cardLines
                  && cardLines.Take(2).SequenceEqual(["Replies", FeedbackWords.RepliesLine(team: false, null)])
                  && cardLines.Contains(FeedbackWords.NoRepliesTitle(team: false))
                  && !cardLines.Contains("Following") && !cardLines.Contains("Tracking")
                  && !cardLines.Contains("Assigned to")
                  && card.Placeholder == FeedbackWords.ReplyHint(team: false, "you"));
        // — The sidebar's cards sweep on a sender's page sends nothing.
        // The feedback project's live shots, each with its name, rev and whether it waits to go up.
        string SweepShape() => string.Join(", ", store.Entries
            .Where(x => x.Value.Project == "fbstaging0000000" && !x.Value.Deleted)
            .Select(x => $"{x.Key} name {x.Value.Name ?? "?"} rev {x.Value.Rev}{(x.Value.Dirty ? " dirty" : "")}")
            .OrderBy(x => x));
        // The shape is an ordered string, so the same set of shots gives the same text before and
        // after.
        var beforeSweep = SweepShape();
        SidebarCardsChecks.Sweep(check, folder, w2, team: false, replies: false);
        Pump(store.Run());
        var afterSweep = SweepShape();
        check($"feedback: the sidebar sweep sends nothing (before: {beforeSweep}; after: {afterSweep})",
            () => afterSweep == beforeSweep);

        // — A second sender, Rami, with a store of his own.
        var ramiFolder = Path.Combine(Recents.Root, "rami");
        // The second sender's store is built directly on its own folder and token, not through
        // Sharing. That keeps both senders' stores open side by side.
        var ramiHost = new FolderHost(ramiFolder);
        var ramiStore = new SharedProjects(Path.Combine(ramiFolder, "Projects", "state.json"),
            server.For(ramiToken), ramiHost, () => ramiToken);
        Pump(ramiStore.Run());
        var r1 = His(ramiHost);
        // Rami's own shot, the way a capture goes: captured into the feedback project, saved,
        // then sent.
        ramiStore.Captured(r1.id, "fbstaging0000000");
        ramiStore.Saved(r1.old, r1.id);
        ramiStore.ShareDraft(r1.id);
        Pump(ramiStore.Run());
        Pump(store.Run());
        check("feedback: each sender holds only their own shots",
            () => store.Entries.Values.Where(e => e.Project == "fbstaging0000000")
                      .All(e => e.By == dina)
                  && ramiStore.Entries.Values.Where(e => e.Project == "fbstaging0000000")
                      .All(e => e.By == rami)
                  // Dina's sent shot has no folder in Rami's history.
                  && !Directory.Exists(Path.Combine(ramiHost.HistoryFolder, sentId!)));
        // A sender can't comment on another's shot — the server's rule, seen from this seat.
        var notYours = Pump(Catch(() => ramiStore.Call("comment", new JsonObject
        {
            ["project"] = "fbstaging0000000", ["entry"] = sentId, ["text"] = "hi",
        })));
        check($"feedback: a sender can't comment on another's shot ({notYours?.Code} {notYours?.Error})",
            () => notYours is { Code: 403, Error: "not yours" });
        // — The team's copy: every sender's shots.
        store = OpenAs("admin", teamToken);
        // The Ping's result is discarded; it brings the team's copy up to date before anything is
        // counted.
        _ = Pump(store.Ping());
        var team3 = Window(45);
        windows.Add(team3);
        team3.RefreshTilesForTest();
        team3.RefreshDiscussForTest();
        var inProject = store.Entries.Where(x => x.Value.Project == "fbstaging0000000" && !x.Value.Deleted).ToList();
        // Shots neither by the team account nor drafts are the ones senders sent. Three are
        // expected: the first sender's two sent shots and the second sender's one.
        var teamShots = inProject.Where(x => x.Value.By != teamAccount && !(x.Value.Name != null && store.IsDraft(x.Value.Name)))
            .ToList();
        // Every remaining shot has to be the team's own, or a draft with no sender.
        var extras = inProject.Except(teamShots).ToList();
        check($"feedback: the team's red number counts the new shots ({team3.Projects.FeedbackBadgeForTest}, {Sharing.FeedbackBadge()})",
            () => store.IsFeedbackTeam && Sharing.FeedbackBadge() == 3
                  && team3.Projects.FeedbackBadgeForTest == "3");
        check($"feedback: the team holds everyone's shots, each with its sender ({teamShots.Count}: " +
              string.Join("; ", teamShots.Select(x => $"{x.Key} by {(x.Value.By == dina ? "Dina" : x.Value.By == rami ? "Rami" : x.Value.By ?? "?")} name {x.Value.Name ?? "?"} rev {x.Value.Rev}{(x.Value.Fresh ? " fresh" : "")}")) +
              $"; others here: {(extras.Count == 0 ? "none" : string.Join("; ", extras.Select(x => $"{x.Key} by {(x.Value.By == teamAccount ? "the team" : x.Value.By ?? "?")} name {x.Value.Name ?? "?"} draft {(x.Value.Name != null && store.IsDraft(x.Value.Name))}")))})",
            () => teamShots.Count == 3
                  && teamShots.Select(x => store.ByOf(x.Key)?.Acct)
                      .ToHashSet().SetEquals([dina, rami])
                  && teamShots.All(x => x.Key.Contains("fb", StringComparison.Ordinal))
                  && extras.All(x => x.Value.By == teamAccount
                                     || (x.Value.By == null && x.Value.Name is { } name && store.IsDraft(name))));
        // The team's header carries the face-less status filter — no people, no count.
        check("feedback: the team's header has the status filter, no faces (" +
              string.Join(" | ", team3.RailPeopleForTest.Lines()) + ")",
            () => team3.RailPeopleForTest.Lines().SequenceEqual([FeedbackWords.Header(team: true), "Open"]));
        // Who sent it: the source strip of one of Dina's shots.
        var dinaShot = teamShots.First(x => store.ByOf(x.Key)?.Acct == dina).Key;
        team3.OpenSharedEntry(dinaShot);
        team3.RefreshSourceForTest();
        var from = team3.SourceStripForTest.SenderWordsForTest ?? [];
        check("feedback: the source strip says who sent it (" + string.Join(" ", from) + ")",
            () => from.Take(3).SequenceEqual(["From", "Dina Sender", "dina@studio.example"]));
        // The team's own page card: Status, nobody to be assigned, no Follow.
        team3.RefreshDiscussForTest();
        card = team3.DiscussionForTest;
        check("feedback: the team's Replies card: Status, no assignee, no Follow (" +
              string.Join(" | ", card?.Lines() ?? []) + ")",
            () => card != null && card.Lines() is var teamLines
                  && teamLines.Take(2).SequenceEqual(["Replies", FeedbackWords.RepliesLine(team: true, "Dina")])
                  && teamLines.Contains("Status") && teamLines.Contains("New")
                  && !teamLines.Contains("Assigned to") && !teamLines.Contains("Following")
                  && card.Placeholder == "Reply to Dina…");
        // The sidebar's cards sweep, from the team's seat.
        SidebarCardsChecks.Sweep(check, folder, team3, team: true, replies: false);
        // Typing @ offers the shot's sender first, and never the other sender.
        card = team3.DiscussionForTest;
        // A trailing @ opens the mention list, which then shows up in the card's lines.
        card.Reply = "Thanks @";
        var offered = card.Lines();
        check($"feedback: @ offers the shot's sender first (" +
              string.Join(", ", store.MentionPeople(dinaShot).Select(p => p.Name)) + ")",
            () => store.MentionPeople(dinaShot).FirstOrDefault()?.Acct == dina &&
                  offered.Contains("Dina Sender") && !offered.Contains("Rami Other"));
        card.Reply = "@Dina fixed in the next build, thanks!";
        _ = Pump(card.Send());
        // The status is set to Fixed here; the sender's seat later expects to see Fixed.
        _ = Pump(card.SetStatus(SharedWork.Status.Fixed));
        check("feedback: the reply mentions the sender",
            () => store.CommentsOf(dinaShot).LastOrDefault() is { } mentioned && mentioned.Mentions.SequenceEqual([dina]));
        team3.RefreshDiscussForTest();
        SidebarCardsChecks.Sweep(check, folder, team3, team: true, replies: true);
        // Seeing the project clears the team's red number.
        store.MarkSeen("fbstaging0000000");
        _ = Pump(store.Ping());
        team3.RefreshTilesForTest();
        check("feedback: opening the tile clears the team's red number",
            () => Sharing.FeedbackBadge() == 0 && team3.Projects.FeedbackBadgeForTest == null);

        // — The tour has one step for it, the fifth.
        check("feedback: the tour has its step after Archive and Trash (" +
              string.Join(" / ", team3.TourStepTitlesForTest) + ")",
            () => team3.TourStepTitlesForTest.ElementAtOrDefault(4) == "Tell us what to fix"
                  && team3.TourStepTitlesForTest.Count(t => t == "Tell us what to fix") == 1);

        // — Hide takes the tile (and its page) away, and its tour step; Send Feedback… shows it
        // again and opens it.
        team3.HideFeedback();
        team3.RefreshTilesForTest();
        check("feedback: Hide takes the tile away, and out of it (" + Said + ")",
            () => ProjectStrip.FeedbackHidden && team3.Projects.FeedbackTileForTest == null
                  && ShelfStore.Current == null && Said == FeedbackWords.Hidden
                  && !team3.TourStepTitlesForTest.Contains("Tell us what to fix"));
        team3.OpenFeedback();
        team3.RefreshTilesForTest();
        check("feedback: Send Feedback… shows it again and opens it",
            () => !ProjectStrip.FeedbackHidden && team3.Projects.FeedbackTileForTest != null
                  && ShelfStore.Current == "fbstaging0000000");
        // — Dina's red number shows the reply; reading it clears it back.
        store = OpenAs("dina", sender);
        // This picks the sender's shot that has the reply. It is an empty string when there is
        // none, which leaves the thread empty and fails the check below.
        var mine = store.Entries.Where(x => x.Value.Project == "fbstaging0000000"
                                            && store.CommentsOf(x.Key).Count > 0).Select(x => x.Key).FirstOrDefault() ?? "";
        var thread = store.CommentsOf(mine);
        check("feedback: the sender gets the reply from the TormeTec team, not the admin's account (" +
              string.Join(" | ", thread.Select(c => (c.By[..4]) + ": " + c.Text)) + ")",
            () => thread.Count == 1 && thread[0].By == SharedProjects.FeedbackTeam
                  && store.Person(thread[0].By, "fbstaging0000000")?.Name == "TormeTec team"
                  && store.WorkOf(mine) is { } work && work.Status == SharedWork.Status.Fixed);
        check($"feedback: the sender's red number shows the reply ({Sharing.FeedbackBadge()})",
            () => Sharing.FeedbackBadge() == 1);
        // Their own page's card holds it: the conversation panel the sender gets.
        var answered = new[] { w2, w3 }.FirstOrDefault(x =>
        {
            x.RefreshDiscussForTest();
            return x.DiscussionForTest?.Entry == mine;
        });
        if (answered == null)
        {
            w2.OpenSharedEntry(mine);
            w2.RefreshDiscussForTest();
            if (w2.DiscussionForTest?.Entry == mine) answered = w2;
        }
        check("feedback: a sender's window shows the answered shot's Replies", () => answered != null);
        if (answered != null)
            SidebarCardsChecks.Sweep(check, folder, answered, team: false, replies: true);
        store.MarkRead(mine);
        check("feedback: read, it goes", () => Sharing.FeedbackBadge() == 0);

        // — Another sender's copy has none of it: nobody else's project, person or page.
        Pump(ramiStore.Run());
        var ramiText = File.ReadAllText(Path.Combine(ramiFolder, "Projects", "state.json"));
        check("feedback: another sender gets nothing of it, nor anything about Dina or the team's account",
            () => ramiStore.CommentsOf(r1.old).Count == 0 && !ramiText.Contains(dina)
                  && !ramiText.Contains("dina@studio.example") && !ramiText.Contains("Dina")
                  && !ramiText.Contains(teamAccount) && !ramiText.Contains("team@example.com"));
        // Only the profile is cleared here. Run's finally restores the saved override.
        Recents.ProfileOverride = null;
    }

    // The Choose Project picker: its strip's rows and keys, and the card around it.
    static void PickerChecks(Action<string, Func<bool>> check, string folder)
    {
        // The shelf state the strip is built from is put away and put back, and the strip is
        // never shown.
        var previous = ShelfStore.Take();
        var windows = new List<ProjectPicker>();
        try
        {
            ShelfStore.Projects =
            [
                new("pick0001", "Checkout redesign"),
                new("pick0002", "Marketing site, the long name that wraps onto a second line"),
            ];
            // Counts are keyed by project id, and "*all" is All shots. pick0002 has no entry.
            var counts = new Dictionary<string, int> { ["pick0001"] = 4, ["*all"] = 9 };
            var picked = new List<string>();
            var cancelled = 0;
            // picked and cancelled record the strip's callbacks; 460 is the width the strip is
            // laid out at.
            var strip = ProjectStrip.MakePicker(Theme.Light, counts, 460, id => picked.Add(id),
                () => cancelled++);
            var rows = strip.PickRowsForTest;
            var keys = rows.Select(r => r.key).ToList();
            check("feedback: the picker lists All shots first, then the projects, never Feedback, +, Archive or Trash (" +
                  string.Join(", ", rows.Select(r => r.name)) + ")",
                () => keys.FirstOrDefault() == "*all" && keys.Contains("pick0001") && keys.Contains("pick0002")
                      && !keys.Any(SharedProjects.IsFeedback)
                      && !strip.TileNames.Any(n => n is "+" or "Archive" or "Trash" or "Feedback"));
            // The strip laid out at its width: each row at least 58 tall and wide, a hand
            // cursor, no tooltip, menu or drop, and the names whole.
            strip.Measure(new Size(460, double.PositiveInfinity));
            strip.Arrange(new Rect(strip.DesiredSize));
            strip.UpdateLayout();
            check("feedback: the picker's rows are the rail's open rows, as tall, the names whole (" +
                  string.Join(", ", rows.Select(r => $"{r.part.ActualWidth:0}x{r.part.ActualHeight:0}")) + ")",
                () => rows.All(r => r.part.ActualHeight >= 58
                        && r.part.ActualWidth > 300 && r.part.Cursor == System.Windows.Input.Cursors.Hand
                        && r.part.ToolTip == null && r.part.ContextMenu == null && !r.part.AllowDrop)
                   && rows[0].name == "All shots"
                   && rows.First(r => r.key == "pick0001").name == "Checkout redesign"
                   && rows.First(r => r.key == "pick0002").name == "Marketing site, the long name that wraps onto a second line");
            // The keyboard: All shots first, Down walks the rows, End and Home, Return picks.
            check("feedback: the keyboard starts on All shots", () => strip.PickedForTest == "*all");
            strip.PickKey(System.Windows.Input.Key.Down);
            check($"feedback: Down moves to the next project ({strip.PickedForTest})",
                () => strip.PickedForTest == keys[1]);
            strip.PickKey(System.Windows.Input.Key.Up);
            // The first Up returns to All shots; the second must leave it there.
            strip.PickKey(System.Windows.Input.Key.Up);
            check("feedback: Up stops at the top", () => strip.PickedForTest == "*all");
            // End goes to the last row, Home back to the first.
            strip.PickKey(System.Windows.Input.Key.End);
            var end = strip.PickedForTest;
            strip.PickKey(System.Windows.Input.Key.Home);
            check("feedback: End and Home go to the last row and the first",
                () => end == keys[^1] && strip.PickedForTest == "*all");
            strip.PickKey(System.Windows.Input.Key.Down);
            strip.PickKey(System.Windows.Input.Key.Enter);
            check($"feedback: Return picks the row the keyboard is on ({string.Join(", ", picked)})",
                () => picked.Count == 1 && picked[0] == keys[1]);
            // Esc after a pick has to cancel once and pick nothing more.
            strip.PickKey(System.Windows.Input.Key.Escape);
            check("feedback: Esc cancels", () => cancelled == 1 && picked.Count == 1);
            // What Narrator hears: every row, its name whole and its count group word.
            var spoken = strip.PickRowsForTest.Select(r => r.spoken).ToList();
            check("feedback: screen readers hear every row's name and count (" + string.Join(" | ", spoken) + ")",
                () => spoken.Count == rows.Count && spoken[0] == "All shots, no project"
                      && spoken.Contains("Checkout redesign, 4 shots")
                      && ProjectStrip.PickName("Team", 3, 1) == "Team, shared with 3 people, 1 shot");
            // — The card's heading counts the shots, and Cancel sits in the foot after the list.
            var answers = new List<FeedbackConfirm.Place>();
            // The 1 is the number of shots the heading counts. A null wizard leaves no New
            // Project… button, as checked near the end of FootChecks.
            var card = new ProjectPicker(1, Theme.Light, counts, answers.Add, null);
            windows.Add(card);
            var cancel = card.CancelButton;
            check("feedback: the card asks \"" + card.HeadingText.Text + "\", whole, with Windows' own Cancel in the foot after the list",
                () => card.HeadingText.Text == FeedbackWords.MoveHeading(1)
                      && card.HeadingText.TextTrimming == System.Windows.TextTrimming.None
                      && card.HeadingText.TextWrapping == System.Windows.TextWrapping.Wrap
                      && cancel.Content as string == "Cancel" && cancel.IsCancel
                      && cancel.IsTabStop && cancel.Focusable
                      && cancel.Style != null
                      // Cancel is in the Windows dialog's foot: after the list, not above it.
                      && card.Strip.Parent is System.Windows.Controls.StackPanel panel
                      && panel.Children.IndexOf(card.Strip) < panel.Children.IndexOf(card.Foot)
                      && card.Foot.Children.Contains(cancel));
            // Keyboard reach: the list is one Tab stop, the keyboard moves inside it with the
            // arrows, and each Tab after it lands on a button — the focus ring drawn there.
            check("feedback: Tab goes into the list once (on the keyboard's row) and on to Cancel, round the card",
                () => System.Windows.Input.KeyboardNavigation.GetTabNavigation(card.Strip) == System.Windows.Input.KeyboardNavigationMode.Once
                      && System.Windows.Input.KeyboardNavigation.GetTabNavigation(card.Card) == System.Windows.Input.KeyboardNavigationMode.Cycle
                      && card.Strip.PickRowsForTest.All(r => r.part.Focusable
                            && System.Windows.Input.KeyboardNavigation.GetIsTabStop(r.part)
                            && KeyboardReach.IsPressable(r.part)
                            && r.part.FocusVisualStyle != null));
            FootChecks(check, folder, counts);
            // A click on a row picks it — once.
            ((System.Windows.UIElement)card.Strip.PickRowsForTest.First(r => r.key == "pick0001").part).RaiseEvent(
                new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice,
                    Environment.TickCount, System.Windows.Input.MouseButton.Left)
                    { RoutedEvent = System.Windows.Input.Mouse.MouseUpEvent });
            check($"feedback: one click on a row picks it, once ({string.Join<FeedbackConfirm.Place>(", ", answers)})",
                () => answers.Count == 1 && answers[0] == FeedbackConfirm.Place.Private("pick0001"));
            var answers2 = new List<FeedbackConfirm.Place>();
            var cardOutside = new ProjectPicker(2, Theme.DarkTheme, counts, answers2.Add, null);
            windows.Add(cardOutside);
            // A click outside and then Cancel's own click must still give exactly one null answer.
            cardOutside.CancelFromOutside();
            ((System.Windows.UIElement)cardOutside.CancelButton).RaiseEvent(new System.Windows.RoutedEventArgs(
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            check("feedback: a click outside cancels (once), and the card counts its shots",
                () => answers2.Count == 1 && answers2[0] is null && cardOutside.HeadingText.Text == FeedbackWords.MoveHeading(2));
            // The feedback project, and ids no longer on the shelf, give no place at all.
            check("feedback: a row's place is where its shots go, never Feedback",
                () => FeedbackConfirm.PlaceFor(null) == FeedbackConfirm.Place.None
                      && FeedbackConfirm.PlaceFor("pick0001") == FeedbackConfirm.Place.Private("pick0001")
                      && FeedbackConfirm.PlaceFor("fbstaging0000000") is null
                      && FeedbackConfirm.PlaceFor("gone0001") is null);
        }
        finally
        {
            foreach (var card in windows) card.Close();
            ShelfStore.Restore(previous);
        }
    }

    // The card's two columns — Cancel on the left, New Project… and Save on the right — its
    // light and dark pictures, its own seats, and its own Tab stops.
    static void FootChecks(Action<string, Func<bool>> check, string folder,
        Dictionary<string, int> counts)
    {
        var answers = new List<FeedbackConfirm.Place>();
        var news = 0;
        var card = new ProjectPicker(1, Theme.Light, counts, answers.Add, () => news++);
        try
        {
            var inside = card.Card;
            // 480 wide; the position check requires the card to keep exactly that width.
            inside.Measure(new System.Windows.Size(480, double.PositiveInfinity));
            inside.Arrange(new System.Windows.Rect(inside.DesiredSize));
            inside.UpdateLayout();
            // A part's left edge within the card.
            double Left(System.Windows.FrameworkElement e) => e
                .TransformToAncestor(inside).Transform(new System.Windows.Point(0, 0)).X;
            var cancel = card.CancelButton;
            var save = card.SaveButton;
            var made = card.NewButton;
            check("picker: Cancel on the left; New Project… and Save on the right, Save the default (" +
                  (made == null ? "no New Project…"
                      : $"Cancel {Left(cancel):0}, New Project… {Left(made):0}, Save {Left(save):0}..{Left(save) + save.ActualWidth:0} of {inside.ActualWidth:0}") + ")",
                () => made != null && Left(cancel) < 40 && Left(cancel) + cancel.ActualWidth < Left(made)
                      && Left(made) + made.ActualWidth <= Left(save) + 0.5
                      && Left(save) + save.ActualWidth > inside.ActualWidth - 40
                      && Left(save) + save.ActualWidth <= inside.ActualWidth
                      && save.IsDefault && !made.IsDefault
                      && System.Windows.Automation.AutomationProperties.GetName(made) == "New Project…"
                      && inside.ActualWidth == 480);
            // Save names its row; a row too long for two button widths next to New Project…
            // and Cancel falls back to plain Save, the button never overlapping its neighbours.
            var titles = new List<string>();
            titles.Add(card.SaveTitle);
            // Two Downs move to Checkout redesign and then to the long name that leaves Save no
            // room.
            card.Strip.PickKey(System.Windows.Input.Key.Down);
            titles.Add(card.SaveTitle);
            card.Strip.PickKey(System.Windows.Input.Key.Down);
            titles.Add(card.SaveTitle);
            inside.UpdateLayout();
            check("picker: Save names the row picked, plain Save when a long name leaves no room (" +
                  string.Join(" | ", titles) + "; Save " + $"{save.ActualWidth:0} wide of {card.SaveRoom:0} room" + ")",
                () => titles[0] == "Save to All shots"
                      && titles[1] is "Save to Checkout redesign" or "Save"
                      && titles[2] == "Save"
                      && save.ActualWidth <= card.SaveRoom + 0.5
                      // Save sits to the right of New Project…, a gap between them.
                      && Left(save) >= Left(made!) + made!.ActualWidth + 10 - 0.5
                      && System.Windows.Automation.AutomationProperties.GetName(save) == "Save"
                      && ProjectPicker.SaveTitleFor("pick0002")!.StartsWith("Save to Marketing", StringComparison.Ordinal));
            check("picker: its words are whole, with ™ (\"" + card.MessageText.Text + "\")",
                () => card.MessageText.Text == "Nothing is sent to the TormeTec™ team."
                      && card.HeadingText.TextTrimming == System.Windows.TextTrimming.None);
            check("picker: every button in the foot is a Tab stop with its focus ring",
                () => new[] { cancel, save, made! }.All(b => b.IsTabStop && b.Focusable
                       && (b.FocusVisualStyle != null || b.Style != null)));
            // — Tab walks the whole card: the list once, then every button — Cancel, New
            // Project…, then Save the default — and round to the list again.
            var stops = new List<System.Windows.DependencyObject>();
            void Collect(System.Windows.DependencyObject d)
            {
                // The list counts as a single stop, so its rows aren't walked.
                if (d == card.Strip) { stops.Add(d); return; }   // the cycle group is one stop
                if (d is System.Windows.UIElement ui && ui.Focusable
                    && System.Windows.Input.KeyboardNavigation.GetIsTabStop(ui)
                    && (d is not System.Windows.FrameworkElement fw || fw.Visibility == System.Windows.Visibility.Visible))
                {
                    stops.Add(d); return;
                }
                for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
                    Collect(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
            }
            Collect(inside);
            string Name(System.Windows.DependencyObject d) => d == card.Strip ? "list"
                : d == cancel ? "Cancel" : d == made ? "New Project…"
                : d == save ? "Save" : d.GetType().Name;
            check("picker: Tab goes list → Cancel → New Project… → Save, and round to the list (" +
                  string.Join(" → ", stops.Select(Name)) + ")",
                () => stops.SequenceEqual([card.Strip, cancel, made!, save])
                      && new[] { cancel, made!, save }.All(b =>
                             System.Windows.Input.KeyboardNavigation.GetTabIndex(b) == int.MaxValue)
                      && System.Windows.Input.KeyboardNavigation.GetTabNavigation(inside)
                             == System.Windows.Input.KeyboardNavigationMode.Cycle
                      && System.Windows.Input.KeyboardNavigation.GetTabNavigation(card.Strip)
                             == System.Windows.Input.KeyboardNavigationMode.Once);
            card.Strip.PickKey(System.Windows.Input.Key.Up);   // back to All shots before the pictures
            // Its pictures, light and dark, on the second row, 508 wide.
            foreach (var dark in new[] { false, true })
            {
                var vessel = new ProjectPicker(1, dark ? Theme.DarkTheme : Theme.Light, counts, _ => { }, () => { });
                // One Down first, so the picture shows a project row picked.
                vessel.Strip.PickKey(System.Windows.Input.Key.Down);
                var part = (System.Windows.FrameworkElement)vessel.Content!;
                // The content is taken out of its window so it can be drawn alone. The window is
                // closed afterwards.
                vessel.Content = null;
                // The card's content, taken out of its window to draw.
                ProjectChecks.SavePicture(part, 508, double.NaN, folder,
                    dark ? "dialogs-move-picker-dark.png" : "dialogs-move-picker.png");
                vessel.Close();
            }
            check("picker: its pictures are written (dialogs-move-picker, -dark)",
                () => File.Exists(Path.Combine(folder, "dialogs-move-picker.png"))
                      && File.Exists(Path.Combine(folder, "dialogs-move-picker-dark.png")));
            // Save (the foot's default): the keyboard's row.
            ((System.Windows.UIElement)save).RaiseEvent(new System.Windows.RoutedEventArgs(
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            check("picker: Save picks the row the keyboard is on, once (" +
                  string.Join<FeedbackConfirm.Place>(", ", answers) + ")",
                () => answers.Count == 1 && answers[0] == FeedbackConfirm.Place.Private("pick0001"));
            // New Project…: handed to the wizard, never an answer here.
            var withNew = new ProjectPicker(1, Theme.Light, counts, answers.Add, () => news++);
            ((System.Windows.UIElement?)withNew.NewButton)?.RaiseEvent(new System.Windows.RoutedEventArgs(
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // After the New Project… click, an outside cancel must answer nothing either; answers
            // stays at its one Save.
            withNew.CancelFromOutside();
            withNew.Close();
            check($"picker: New Project… goes on to the wizard, answering nothing here ({news}, {answers.Count})",
                () => news == 1 && answers.Count == 1);
            var plain = new ProjectPicker(1, Theme.Light, counts, _ => { }, null);
            check("picker: without a wizard to open, no New Project…", () => plain.NewButton == null);
            plain.Close();
        }
        finally
        {
            card.Close();
        }
    }

    /// <summary>
    /// Turns only a ProjectsFailure into a value. Any other exception still throws.
    /// </summary>
    static async Task<ProjectsFailure?> Catch(Func<Task> work)
    {
        try { await work(); return null; }
        catch (ProjectsFailure failure) { return failure; }
    }

    // What a line of the card says: its text, or, where keycaps sit among its words, its runs.
    internal static string SpokenOf(TextBlock text) =>
        text.Inlines.Any(inline => inline is System.Windows.Documents.InlineUIContainer)
            ? string.Concat(text.Inlines.OfType<System.Windows.Documents.Run>().Select(run => run.Text))
            : text.Text;

    /// <summary>
    /// Waits up to 10 s. Gives the default when the task failed, was cancelled, or hadn't finished
    /// by then.
    /// </summary>
    static T? Pump<T>(Task<T> task) { Until(() => task.IsCompleted, seconds: 10); return task.IsCompletedSuccessfully ? task.Result : default; }
    static void Pump(Task task) => Until(() => task.IsCompleted, seconds: 10);

    static void Until(Func<bool> done, double seconds)
    {
        // The wait runs a nested dispatcher frame, so layout, timers and continuations keep going
        // on this thread meanwhile.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var frame = new System.Windows.Threading.DispatcherFrame();
        // Every 20 ms at Background priority the condition is tested. The frame ends on success or
        // once the deadline has passed; the deadline never throws.
        var timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(20),
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => { if (done() || DateTime.UtcNow > deadline) frame.Continue = false; },
            System.Windows.Threading.Dispatcher.CurrentDispatcher);
        timer.Start();
        // When the condition already holds, no frame is pushed and there is no 20 ms wait.
        if (!done()) System.Windows.Threading.Dispatcher.PushFrame(frame);
        timer.Stop();
    }

    // A window on a generated shot, without marks.
    static CanvasWindow Window(int seed)
    {
        // A 1200×800 screen. The capture below takes the region from (200, 150) to (1000, 650),
        // which is 800×500.
        var screen = new FrozenScreen(new Native.Win32.RECT { Left = 0, Top = 0, Right = 1200, Bottom = 800 },
            1, DemoImage.Make(1200, 800, seed), "feedback");
        var (markup, images) = CaptureSession.Document(screen, new SKRectI(200, 150, 1000, 650));
        return new CanvasWindow(new CanvasController(markup, images)
        {
            Visible = new Rct(0, 0, 1400, 900),
        }, markup.Shots[0].Rect, 1, null);
    }

    // One shot saved into the host's history the way a capture is: its canvas file and its
    // picture, no marks.
    static (string old, string id) His(FolderHost host)
    {
        // A fixed folder name works because His is called only once here.
        const string old = "20261129-120000-R001";
        var shot = Guid.NewGuid();
        var dir = Path.Combine(host.HistoryFolder, old);
        Directory.CreateDirectory(dir);
        var remark = new Markup([new Shot(shot, Pt.Zero, new Sz(200, 140), new Rct(0, 0, 200, 140))], 1, []);
        File.WriteAllText(Path.Combine(dir, "canvas.json"),
            new CanvasFile(remark, 1, null, CanvasFile.ToCreated(DateTime.UtcNow), null, null).ToJson());
        // A 200×140 opaque bitmap in a single colour, enough for a picture without marks.
        using (var bitmap = new SKBitmap(200, 140, false))
        {
            bitmap.Erase(new SKColor(200, 120, 40));
            File.WriteAllBytes(Path.Combine(dir, "shot-" + Markup.Uuid(shot) + ".png"),
                bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        return (old, Markup.Uuid(shot));
    }

    // A history folder standing in for the app's own host: shots are filed and trashed as
    // folders, none are burned.
    sealed class FolderHost(string folder) : IProjectsHost
    {
        public string HistoryFolder { get; } = Path.Combine(folder, "History");
        /// <summary>
        /// The shot's folder is removed; a missing folder is skipped.
        /// </summary>
        public void Trash(string id) { var dir = Path.Combine(HistoryFolder, id); if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        public void Put(string dir, string id)
        {
            var taken = Path.Combine(HistoryFolder, id);
            // A folder already there under the id is replaced by the one moved in.
            if (Directory.Exists(taken)) Directory.Delete(taken, recursive: true);
            Directory.CreateDirectory(HistoryFolder);
            Directory.Move(dir, taken);
        }
        /// <summary>
        /// This host never burns redactions into a shot.
        /// </summary>
        public byte[]? Burn(byte[] png, Shot shot, Markup markup, double pixelScale) => null;
        public void Changed(IReadOnlyList<string> ids, IReadOnlyList<string> closing) { }
    }
}
