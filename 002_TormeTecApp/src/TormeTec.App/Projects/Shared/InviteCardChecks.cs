using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using TormeTec.Core;
using static TormeTec.Core.PeopleMatch;
using TextBox = System.Windows.Controls.TextBox;
using Application = System.Windows.Application;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Brushes = System.Windows.Media.Brushes;

namespace TormeTec.App.Projects.Shared;

/// <summary>The share card's sheet, its keys and Tab's round.</summary>
internal static class InviteCardChecks
{
    /// <summary>The people the typeahead can offer: two with a name that starts the way the check
    /// types, and one known by email alone.</summary>
    private static readonly List<Person> TestPeople =
    [
        new("Lee Park", "lee@tormetec.example", "", 3),
        new("Orly Lehmann", "orly@tormetec.example", "", 2),
        new("", "alex.lee@tormetec.example", "", 1),
    ];

    public static void Run(Action<string, Func<bool>> check, string folder, SharedProjects store, ProjectsStandIn server)
    {
        // Its own project, not one of the others — this window has to watch its shots come in, and
        // nothing else is changing them.
        string? pid = Pump(store.Create("Share card check"))?.Id;
        // No project means nothing to clean up, so the run ends here after one failed check.
        if (pid is null)
        {
            check("share card: the check's own project is made", () => false);
            return;
        }

        Window? base_ = null;
        try
        {
            // A link that is on, and one invitation waiting, for the card to show.
            Pump(store.SetLink(pid, on: true));
            Pump(store.Invite(pid, ["sam@tormetec.example"]));
            // These counts are taken before any card opens. Typeahead and Done compare against
            // them to show nothing went out.
            int mails = server.Mail.Count;
            int invites = store.ProjectById(pid)?.Invites?.Count ?? 0;

            Pictures(check, folder, pid);
            Suggestable(check, store, pid);

            // The card belongs over a window — for the purple to be somewhere — and floats there, free to be
            // dragged from.
            base_ = new Window
            {
                Title = "TormeTec™ share card check",
                Width = 1000, Height = 720, Left = 40, Top = 40,
                WindowStartupLocation = WindowStartupLocation.Manual, ShowInTaskbar = false,
                Content = new Grid { Background = Brushes.White },
            };
            base_.Show();
            Settle();
            Keys(check, folder, base_, pid);
            Typeahead(check, base_, pid, server, mails);
            Done(check, base_, pid, server, store, mails, invites);
        }
        // The sheet's own checks are its own: a failure reads here as a failed promise, not a crash of the
        // run (the rest of CanvasChecks must still happen).
        catch (Exception e) when (e is InvalidOperationException or NullReferenceException or ArgumentException or IOException or ProjectsFailure)
        {
            check("share card: the checks ran to the end (" + e.GetType().Name + ": " + e.Message + ")", () => false);
        }
        finally
        {
            // This runs even when a check threw before Esc. It closes whatever card is still up,
            // then the window, then deletes the project.
            InviteCard.Showing?.Close();
            base_?.Close();
            Pump(store.Delete(pid));
        }
        // This runs after the finally, so it checks that the delete happened even on a failed run.
        check("share card: the check's own project is gone afterwards", () => store.ProjectById(pid) is null);
    }

    /// <summary>The card drawn on its own, as every sheet is: light, dark, typed in and with suggestions,
    /// with no words cut short and every TormeTec mention carrying its ™.</summary>
    private static void Pictures(Action<string, Func<bool>> check, string folder, string pid)
    {
        var cut = new List<string>();
        var tm = new List<string>();
        List<string> drawn = [];
        int shown = 0;
        void Save(InviteCard card, string file)
        {
            if (WindowShots.Save(card, Path.Combine(folder, file))) drawn.Add(file);
            // Icon-font blocks are glyphs, not words, so they are left out.
            foreach (var t in card.WordBlocks().Where(t => !Equals(t.FontFamily, Theme.Icons)))
                if (t.TextTrimming != TextTrimming.None
                    || (t.IsVisible && t.TextWrapping == TextWrapping.Wrap && t.ActualWidth + 0.5 < t.DesiredSize.Width))
                    cut.Add(file + ": " + t.Text);
            tm.AddRange(card.Lines().Where(l => l.Contains("TormeTec", StringComparison.Ordinal)
                && !l.Contains("TormeTec™", StringComparison.Ordinal)));
            card.Close();
        }

        // Nothing typed yet, light and dark.
        Save(new InviteCard(pid, dark: false), "share-card.png");
        Save(new InviteCard(pid, dark: true), "share-card-dark.png");
        // A valid row beside one whose address stops at the @ — its error ring and the valid row side
        // by side in the pictures.
        Save(new InviteCard(pid, dark: false, model: new InviteCardModel(
            [new("Dana Levi", "dana@tormetec.example"), new("Lee", "lee@")],
            new() { [1] = "That doesn’t look like an email address" })), "share-card-typed.png");

        // The typeahead drawn for road-testing too: a suggestion list under the row being typed in, in
        // both purples — who it lists is somebody's to judge, so the pictures carry it for that reading.
        shown = 0;
        foreach (bool night in new[] { false, true })
        {
            var typed = new InviteCardModel([new("Dana Levi", "dana@tormetec.example"), new("le", "")]) { People = TestPeople };
            var open = new InviteCard(pid, night, model: typed);
            // Row 1's "le" fills the suggestions without asking the card to redraw.
            // SuggestionsShown is read after that, and Save draws it.
            typed.Typed(1, redraw: false);
            shown = Math.Max(shown, open.SuggestionsShown);
            Save(open, night ? "share-card-suggest-dark.png" : "share-card-suggest.png");
        }

        check("share card: drawn light, dark, typed and with suggestions (" + string.Join(", ", drawn)
            + $"; {shown} suggested)", () => drawn.Count == 5 && shown is >= 2 and <= 3);
        check("share card: no words cut short (" + string.Join(" | ", cut.Take(6)) + ")", () => cut.Count == 0);
        check("share card: every TormeTec mention has its ™ ("
            + string.Join(" | ", tm.Take(4)) + ")", () => tm.Count == 0);
    }

    /// <summary>Who the dialog can offer to a project with people in it already: everyone who
    /// worked with them, and never someone already inside.</summary>
    private static void Suggestable(Action<string, Func<bool>> check, SharedProjects store, string pid)
    {
        SharedProjects.Project? project = store.ProjectById(pid);
        // Addresses are lower-cased on both sides, so the comparison ignores case.
        var inside = InviteCardModel.Inside(project).Select(e => e.ToLowerInvariant()).ToHashSet();
        List<Person> offered = InviteCardModel.Suggestable(InviteCardModel.Inside(project), ProjectWizardModel.Collaborators(store));
        check("suggestions: everyone worked with, never someone already in the project ("
            + string.Join(", ", offered.Select(o => o.Email)) + ")",
            () => inside.Count >= 2
                && !offered.Any(o => inside.Contains(o.Email.ToLowerInvariant())) && offered.Any(o => o.Email == "dina@studio.co"));
    }

    /// <summary>The dialog's own keys: focus on the name, Tab's round over each control once,
    /// focus there made visible (the screenshot), and Esc closing it without a message or a key down.</summary>
    private static void Keys(Action<string, Func<bool>> check, string folder, Window parent, string pid)
    {
        var card = InviteCard.Open(parent, pid, dark: false);
        // The second pass picks up work that the first pass queued, such as focus and layout after
        // the window loads.
        Settle(); Settle();

        var shade = card.Owner; // the whole window over, in the purple, as the wizard
        check("share card: a card over the whole window in the purple, as the wizard",
            () => SignInShade.CardsShaded.TryGetValue("share card", out bool s) && s && shade is SignInShade
                && shade.IsVisible && card.IsVisible);

        check("share card: opens with the keyboard in the first name (" + Focused() + ")",
            () => ReferenceEquals(Keyboard.FocusedElement, card.RowName(0)));
        check($"share card: the middle scrolls inside the window ({card.Middle.ScrollableHeight:0} to scroll)",
            () => card.Middle.ScrollableHeight > 0);

        var all = KeyboardReach.Focusables(card.Card);
        var names = all.Select(Name).ToList();
        // The first row's name and email boxes carry "Name of person 1", "Email of person 1", and the
        // switch, its @ address and the buttons carry their own ("Resend the invitation to …", "Cancel …").
        check("share card: Tab's round is every control once, top to bottom: the name, the email, Add another user, the note, the roles, the link's switch, its @ address, Copy link, Reset link, "
                + "where shots were taken, Done, Send invitations (" + string.Join(", ", names) + ")",
            () => names.Count >= 12
            && names[0] == "Name of person 1" && names[1] == "Email of person 1" && names[2] == "Add another user"
            && names[3] == "Note for the invitation, optional"
            && names.Contains("Resend the invitation to sam@tormetec.example")
            && names.Contains("Cancel the invitation to sam@tormetec.example")
            && names.IndexOf("Invite link") < names.IndexOf("Only people with an address at")
            && names.IndexOf("Only people with an address at") < names.IndexOf("Copy link")
            && names.IndexOf("Copy link") < names.IndexOf("Reset link")
            && names.IndexOf("Reset link") < names.IndexOf("Include where shots were taken")
            && names[^2] == "Done" && names[^1] == "Send invitations"
            && all.Distinct().Count() == all.Count);

        // The keys reach every element. The ring comes on where it should and the
        // element is where Tab lands on: a control drawn past the pane's bottom or right edge gets Tab
        // focus with nothing on screen.
        bool walked = all.Count > 0;
        string where = "";
        var ringless = new List<string>();    // a control owes its ring
        var hidden = new List<string>();      // and the element it lands on is scrolled into view
        var cut = new HashSet<string>();
        if (all.Count > 0)
        {
            Keyboard.Focus(all[0]);
            Settle();
            // The loop runs one step past the last control: i % all.Count wraps the final Tab back
            // to all[0]. With 12 controls, step 12 must land on the first name, which proves the
            // round closes.
            for (int i = 1; i <= all.Count; i++)
            {
                Press(Key.Tab);
                // The walk stops at the first wrong stop, so where names only the first break.
                if (!ReferenceEquals(Keyboard.FocusedElement, all[i % all.Count]))
                {
                    walked = false;
                    where = $"step {i}: {Focused()} for {Name(all[i % all.Count])}";
                    break;
                }
                // A text box keeps its own caret ring, as everywhere else; an icon button and a switch owe theirs.
                if (all[i % all.Count] is not TextBox && all[i % all.Count].FocusVisualStyle is null)
                    ringless.Add(Name(all[i % all.Count]));
                if (!InViewWithRing(all[i % all.Count]))
                    hidden.Add(Name(all[i % all.Count]));
                foreach (string c in KeyboardReach.CutRings(card.Card).Where(c => c.StartsWith(Name(all[i % all.Count]) + " by ", StringComparison.Ordinal)))
                    cut.Add(c);
            }
        }
        check("share card: Tab goes through each in turn and comes round to the name " + where, () => walked);
        check("share card: each button and switch shows the ring (" + string.Join(", ", ringless) + ")", () => ringless.Count == 0);
        check("share card: each control Tab lands on is scrolled into view with room for its ring ("
            + string.Join(", ", hidden) + ")", () => walked && hidden.Count == 0);

        // The loop ends with focus back on the first name, so one step back must reach the last
        // control.
        ShiftTab();
        check("share card: Shift-Tab from the name goes back to Send invitations (" + Focused() + ")",
            () => all.Count > 1 && ReferenceEquals(Keyboard.FocusedElement, all[^1]));
        // With no controls, LastOrDefault is null, InViewWithRing returns false, and this adds to
        // hidden.
        if (!InViewWithRing(all.LastOrDefault())) hidden.Add("Send invitations, back");
        foreach (string c in KeyboardReach.CutRings(card.Card).Where(c => c.StartsWith("Send invitations by ", StringComparison.Ordinal)))
            cut.Add(c);
        SaveRing(card, Path.Combine(folder, "share-card-ring.png"));
        check("share card: no focus ring cut (" + string.Join("; ", cut.Take(8)) + ")",
            () => cut.Count == 0 && hidden.Count == 0);

        Press(Key.Escape);
        Settle();
        check("share card: Esc closes it, the purple with it",
            () => !card.IsVisible && InviteCard.Showing is null && shade is not null && !shade.IsVisible);
    }

    /// <summary>Choosing one of the names a row is offered: the row is built once the mail
    /// is down and not once a key is pressed, the list folds away either way, and nothing is sent — the
    /// dialog is where the invitations go out.</summary>
    private static void Typeahead(Action<string, Func<bool>> check, Window parent, string pid, ProjectsStandIn server, int mails)
    {
        var card = InviteCard.Open(parent, pid, dark: false);
        Settle(); Settle();
        var m = card.Rows;
        m.People = TestPeople;
        Keyboard.Focus(card.RowName(0));
        Settle();
        card.RowName(0).Text = "le";
        Settle();
        check("suggestions: typing a name lists who matches, best first, under that row ("
                + string.Join(", ", m.Suggestions.Select(s => s.Email)) + ")",
            () => m.SuggestRow == 0 && m.Suggestions.FirstOrDefault()?.Email == "lee@tormetec.example"
                && m.Suggestions.Count >= 2 && card.SuggestionsShown == m.Suggestions.Count);

        Press(Key.Down);
        check($"suggestions: Down moves to the next one ({m.Highlight})", () => m.Highlight == 1);
        // The pick is captured before Return, because Return empties Suggestions.
        Person? picked = m.Suggestions.Count > 1 ? m.Suggestions[1] : null;
        Press(Key.Return);
        check($"suggestions: Return takes it, its name and email fill the row, nothing sent ({m.Rows[0]})",
            () => picked is not null && m.Rows[0].Email == picked.Email && card.RowEmail(0).Text == picked.Email
                && m.Rows[0].Name.Length > 0 && m.Suggestions.Count == 0 && card.IsVisible
                && server.Mail.Count == mails);

        // The email is emptied first, so the row's email afterwards can only be the one Tab filled
        // in.
        card.RowEmail(0).Text = "";
        card.RowName(0).Text = "or";
        Settle();
        Press(Key.Tab);
        check($"suggestions: Tab takes the one picked too ({m.Rows[0]})",
            () => m.Rows[0].Email == "orly@tormetec.example" && card.IsVisible);

        // Esc closes the list first — it doesn't close the card — and is then Esc again.
        card.RowEmail(0).Text = "";
        card.RowName(0).Text = "le";
        Keyboard.Focus(card.RowName(0));
        Settle();
        Press(Key.Escape);
        check("suggestions: Esc closes the list, the card stays",
            () => m.Suggestions.Count == 0 && card.IsVisible && !card.Escaped);
        // Typing the same text again after Esc must leave the list closed.
        m.Typed(0, redraw: false);
        check("suggestions: and the same words don't bring it back", () => m.Suggestions.Count == 0);
        Press(Key.Escape);
        Settle();
        check("suggestions: Esc again closes the card, nothing sent",
            () => !card.IsVisible && server.Mail.Count == mails);
    }

    /// <summary>Done: at the card's left, small and grey, not a Cancel — nothing to give up —
    /// and it ends the dialog like Esc, touching neither the key nor a message.</summary>
    private static void Done(Action<string, Func<bool>> check, Window parent, string pid, ProjectsStandIn server,
        SharedProjects store, int mails, int invites)
    {
        var card = InviteCard.Open(parent, pid, dark: false);
        Settle(); Settle();
        // Mail typed but not yet sent: Done ends the dialog with it all the same.
        card.RowEmail(0).Text = "typed@tormetec.example";
        Keyboard.Focus(card.RowName(0));
        Settle();
        // From the first name, one step back wraps to Send invitations and the second lands on
        // Done, the last two stops of the round.
        ShiftTab(); ShiftTab(); // around the end of the round to Done
        string where = Focused();
        Press(Key.Space); // the focused button answers Space
        Settle();
        // Done is a button at the card's left, small and grey and not blue — pictures read that for
        // themselves.
        check("share card: Done, left of the purple button, closes it and sends nothing (on " + where + ")",
            () => !card.IsVisible && server.Mail.Count == mails
                && (store.ProjectById(pid)?.Invites?.Count ?? 0) == invites);
    }

    /// <summary>Whether the control would be drawn entirely inside the dialog's pane — every Tab stop
    /// must be visible, or it is a focus sink with nothing on screen.</summary>
    private static bool InViewWithRing(FrameworkElement? f)
    {
        if (f is null) return false;
        DependencyObject? host = f;
        while (host is not null and not ScrollContentPresenter) host = VisualTreeHelper.GetParent(host);
        // A control with no ScrollContentPresenter above it can't be scrolled out of view, so it
        // counts as visible.
        if (host is not ScrollContentPresenter pane) return true; // not behind a ScrollViewer: nothing to be cut by
        Rect box;
        // TransformToAncestor throws when the pane is no longer an ancestor of the control, so
        // that case counts as not in view.
        try { box = f.TransformToAncestor(pane).TransformBounds(new Rect(f.RenderSize)); }
        catch (InvalidOperationException) { return false; } // not in the same visual tree any more
        // 4 px on every side leaves room for the ring. A control whose top is at 2 ends up at -2
        // after inflating and fails the check. The 0.5 allowance below absorbs sub-pixel layout.
        box.Inflate(4, 4); // the ring — the caret ring when it is one — has a thickness past the control
        return box.Left >= -0.5 && box.Top >= -0.5
            && box.Right <= pane.ActualWidth + 0.5 && box.Bottom <= pane.ActualHeight + 0.5;
    }

    /// <summary>The card as its own picture, ring and all — to read the corners for themselves.</summary>
    private static void SaveRing(Window w, string path)
    {
        try
        {
            // An empty or not yet laid out window gives no picture, since a zero-size bitmap can't
            // be made.
            if (VisualTreeHelper.GetChildrenCount(w) == 0 || VisualTreeHelper.GetChild(w, 0) is not FrameworkElement root
                || root.ActualWidth <= 0)
                return;
            var bmp = new RenderTargetBitmap(
                (int)Math.Ceiling(root.ActualWidth * 2), (int)Math.Ceiling(root.ActualHeight * 2), 192, 192, PixelFormats.Pbgra32);
            bmp.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var stream = File.Create(path);
            encoder.Save(stream);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException)
        {
            AppLog.Write("share card check: no ring picture (" + e.Message + ")");
        }
    }

    /// <summary>A control's name — labels, thumbs and switches carry no automation name of their own.</summary>
    private static string Name(FrameworkElement f)
    {
        string? name = AutomationProperties.GetName(f);
        if (!string.IsNullOrEmpty(name)) return name;
        // A control with no automation name and no string content falls back to its type name. Two
        // such controls share a name, and IndexOf finds only the first.
        return f is ContentControl { Content: string s } ? s : f.GetType().Name;
    }

    private static string Focused() =>
        Keyboard.FocusedElement is FrameworkElement f ? Name(f) : "nothing";

    private static void Settle()
    {
        var frame = new DispatcherFrame();
        // ContextIdle sits below input, layout and render, so everything already queued runs
        // before the frame ends.
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Func<bool>(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    /// <summary>A key pressed at the focused element — it decides what answers it, as the window does.
    /// Shift can't be pressed like this: WPF reads the state the machine has at release, hence
    /// ShiftTab below.</summary>
    private static void Press(Key key)
    {
        var target = (DependencyObject?)Keyboard.FocusedElement;
        // When nothing focused is a Visual, the key goes to the active window instead. With
        // neither, the key is dropped and the check that follows fails on its own.
        var source = target is Visual v ? PresentationSource.FromVisual(v)
            : Application.Current?.Windows.OfType<Window>().Where(w => w.IsActive).Select(PresentationSource.FromVisual).FirstOrDefault();
        if (source is null) return;
        // The key is sent as a preview down followed by a preview up. The input manager routes
        // each pair the way a real key would be routed, so the focused element decides what the
        // key does.
        InputManager.Current.ProcessInput(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key)
            { RoutedEvent = Keyboard.PreviewKeyDownEvent });
        InputManager.Current.ProcessInput(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key)
            { RoutedEvent = Keyboard.PreviewKeyUpEvent });
        Settle();
    }

    /// <summary>Shift-Tab by request (UIElement.MoveFocus), since Shift can't be pressed with a
    /// made-up key event.</summary>
    private static void ShiftTab()
    {
        (Keyboard.FocusedElement as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
        Settle();
    }

    /// <summary>Pumps; null on timeout or failure (a failure reads as a failed promise).</summary>
    private static T? Pump<T>(Task<T?> t)
    {
        Pump((Task)t);
        // Timeout, fault and cancellation all give default, so a failed Create leaves pid null and
        // Run stops at its first check.
        return t.IsCompletedSuccessfully ? t.Result : default;
    }

    /// <summary>Pumps the dispatcher until the task is done or ten seconds have passed; a failure
    /// is written to the log.</summary>
    private static void Pump(Task t)
    {
        // The 20 ms timer is what ends the frame. The deadline caps the wait at ten seconds, but
        // the task keeps running past it, and Pump<T> then returns default because the task has
        // not completed successfully.
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background, (_, _) =>
        {
            if (t.IsCompleted || DateTime.UtcNow > deadline) frame.Continue = false;
        }, Dispatcher.CurrentDispatcher);
        timer.Start();
        // An already finished task skips the frame, so it doesn't wait for the first tick.
        if (!t.IsCompleted) Dispatcher.PushFrame(frame);
        timer.Stop();
        // A faulted task wraps its error in an AggregateException, so the inner exception is the
        // one worth logging.
        if (t.IsFaulted) AppLog.Write("share card check: " + t.Exception?.InnerException?.GetType().Name
            + ": " + t.Exception?.InnerException?.Message);
    }
}
