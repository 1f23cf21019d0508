using SkiaSharp;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using static TormeTec.Core.PeopleMatch;
using static TormeTec.Core.SharedProjects;
using InputKey = System.Windows.Input.Key;

namespace TormeTec.App.Canvas;

/// <summary>The new-project wizard's state: create a project step by step, or
/// join one by its invitation link.</summary>
internal sealed partial class ProjectWizardModel
{
    /// <summary>
    /// Focus compares by value. The ==, IndexOf and Where checks against Focus.RowName(i) and the
    /// others rely on Spot and Row both matching.
    /// </summary>
    public readonly record struct Focus(Spot Spot, int Row = 0)
    {
        public static readonly Focus Name = new(Spot.Name), Url = new(Spot.Url), AddAnother = new(Spot.AddAnother),
            Back = new(Spot.Back), Primary = new(Spot.Primary), ChoiceCreate = new(Spot.ChoiceCreate), ChoiceJoin = new(Spot.ChoiceJoin),
            JoinLink = new(Spot.JoinLink);
        public static Focus RowName(int i) => new(Spot.RowName, i);
        public static Focus RowEmail(int i) => new(Spot.RowEmail, i);
        public static Focus RemoveRow(int i) => new(Spot.RemoveRow, i);
        public bool IsButton => Spot is Spot.ChoiceCreate or Spot.ChoiceJoin or Spot.RemoveRow or Spot.AddAnother or Spot.Back or Spot.Primary;
        public bool IsChoice => Spot is Spot.ChoiceCreate or Spot.ChoiceJoin;
        public override string ToString() => Spot is Spot.RowName or Spot.RowEmail or Spot.RemoveRow ? $"{Spot}({Row})" : $"{Spot}";
    }
    public enum Spot { ChoiceCreate, ChoiceJoin, Name, Url, RowName, RowEmail, RemoveRow, AddAnother, JoinLink, Back, Primary }

    public event Action Changed, Moved, Revealed, Cancelled, FocusAsked;
    public event Action<ProjectWizard.Made> Finished;
    public event Action<int?> RowsChanged;

    public Focus? Current { get; private set; }
    /// <summary>People for the suggestions.</summary>
    public List<Person> People { get; set; } = [];
    public List<Person> Suggestions { get; private set; } = [];
    /// <summary>Whose field the dropdown is open under, null for none.</summary>
    public int? SuggestRow { get; private set; }
    /// <summary>The highlighted suggestion's index. Arrows move it, Enter takes
    /// it into the row.</summary>
    public int Highlight { get; private set; }
    // The text the dropdown was dismissed for, so it does not reopen for the
    // same text. Cleared as soon as the text differs.
    string dismissed;
    public enum Steps { Name, Url, People, Choice, Join }
    /// <summary>Where the wizard opens: Create opens on the name, Join skips
    /// straight to the link.</summary>
    public enum Start { Choice, Create, Join }

    /// <summary>True for the steps that create a project: name, address and
    /// people.</summary>
    public static bool IsCreateStep(Steps s) => s is Steps.Name or Steps.Url or Steps.People;

    string name = "";
    public string Name
    {
        get => name;
        set
        {
            // Capped at 24 characters.
            string clean = value ?? "";
            // The text is trimmed before it is compared with the stored name. Pasting 30
            // characters over a name that is already those 24 leaves it unchanged and raises no
            // Changed.
            if (clean.Length > 24) clean = clean[..24];
            if (clean == name) return;
            name = clean;
            // A name clears the complaint about it.
            if (name.Length > 0) NameProblem = null;
            Changed?.Invoke();
        }
    }
    string url = "";
    public string Url
    {
        get => url;
        set
        {
            string v = value ?? "";
            if (v == url) return;
            url = v;
            UrlChanged();
            Changed?.Invoke();
        }
    }
    /// <summary>The site's icon when one was fetched.</summary>
    public SKBitmap Icon { get; private set; }
    /// <summary>The icon encoded, kept alongside it.</summary>
    public byte[] Picture { get; private set; }
    public enum Icons { None, Invalid, Looking, Found, Missing }
    public Icons IconState { get; private set; }
    public string IconHost { get; private set; } = "";
    /// <summary>Counts what arrived after the step drew in, a site icon or an
    /// invitation, so a host can give it a draw-in of its own.</summary>
    public int Reveals { get; private set; }

    public List<InviteRows.Row> Rows { get; private set; } = [new("", "")];
    public Dictionary<int, string> Problems { get; private set; } = [];
    public bool Busy { get; private set; }
    public string Failure { get; private set; }
    public string Id { get; } = Guid.NewGuid().ToString("N")[..8];
    public bool? SignedInOverride { get; set; }
    /// <summary>
    /// When the override is set it always wins over the live sharing state.
    /// </summary>
    public bool SignedIn => SignedInOverride ?? Sharing.On;
    public string NormalizedUrl => ProjectURL.Normalize(url);

    public IReadOnlyList<InviteRows.Invitee> Invitees => InviteRows.Parse(Rows).Invitees;
    public bool ForPictures { get; }
    public Start StartedAt { get; }
    /// <summary>A project link on the clipboard to join with, when there is one.</summary>
    public string ClipboardLink { get; }
    /// <summary>Called instead of starting a project when another cannot be
    /// made right now, as at a plan's limit. Null to allow it.</summary>
    public Action CreateBlocked { get; set; }
    public string CreateNote { get; init; }
    public ProjectWizard.Moving Moving { get; set; }

    // A pasted link is checked with PeekAt, so the invitation's own words show
    // before anyone has to join.
    public enum Joining { None, Invalid, Checking, Found, Problem }
    public Peek Peek { get; private set; }
    public Joining JoinState { get; private set; }
    public string JoinProblemText { get; private set; } = "";
    /// <summary>The project the link opens, when it is one of ours already: the
    /// box then offers to open it instead of joining it again.</summary>
    public Project AlreadyIn => Peek?.Id is { } id ? Sharing.Store?.ProjectById(id) is { You: not null } p ? p : null : null;
    /// <summary>The code out of the pasted link, when the text holds one.</summary>
    public string JoinCode => SharedMerge.JoinCode(link);
    CancellationTokenSource peekStop;
    Task peekTask;

    /// <summary>True once the pasted link has been checked, found or not.</summary>
    public Task JoinChecked() => peekTask;

    void LinkChanged()
    {
        // The picture version does not check links.
        if (ForPictures) return;
        peekStop?.Cancel();
        Peek = null;
        if (link.Trim().Length == 0) { JoinState = Joining.None; return; }
        var stop = (peekStop = new()).Token;
        string code = JoinCode;
        // Paused mid-paste is not a wrong link yet: telling her it is flashes a
        // problem on every partial string. Wait longer and say it then.
        if (code is null)
        {
            // An Invalid state is kept while the text is still not a link, so the complaint does
            // not blink off at every keystroke. Checking, Found or Problem from an earlier link go
            // back to None.
            if (JoinState is not (Joining.None or Joining.Invalid)) JoinState = Joining.None;
            peekTask = NotALink(stop);
            return;
        }
        JoinState = Joining.Checking;
        peekTask = Check(code, stop);
    }

    async Task NotALink(CancellationToken stop)
    {
        // A paste can arrive a few characters at a time, so this waits long
        // enough to tell the text is still coming.
        try { await Task.Delay(900, stop); }
        catch (TaskCanceledException) { return; }
        // After the wait the text may have become a link or been cleared. The token only covers
        // later edits, so these checks catch the rest.
        if (stop.IsCancellationRequested || JoinCode is not null || link.Length == 0) return;
        JoinState = Joining.Invalid;
        Changed?.Invoke();
    }

    async Task Check(string code, CancellationToken stop)
    {
        // A short pause before asking the store, so typing a link by hand does not send one
        // request per character.
        try { await Task.Delay(300, stop); }
        catch (TaskCanceledException) { return; }
        try
        {
            // With no store, a 401 failure is thrown into the catch below. JoinProblem then gives
            // the sign-in message when sharing is off.
            Peek peek = Sharing.Store is { } store ? await store.PeekAt(code) : throw new ProjectsFailure(401, "", null);
            // The link may have changed while the request ran, so a result for an older code is
            // dropped.
            if (stop.IsCancellationRequested || JoinCode != code) return;
            // The invitation's own words count as the reveal: the box grows to
            // show them, so the card has to re-measure like any other step's.
            AppLog.Write("projects: wizard found an invitation");
            Peek = peek;
            JoinState = Joining.Found;
            Reveals++;
            Changed?.Invoke();
            Revealed?.Invoke();
        }
        catch (Exception e) when (e is ProjectsFailure or System.Net.Http.HttpRequestException or TaskCanceledException or IOException)
        {
            // A failure for an older code is also dropped, so it cannot overwrite the state of the
            // current link.
            if (stop.IsCancellationRequested || JoinCode != code) return;
            Problem(JoinProblem(e));
        }
    }

    void Problem(string text)
    {
        JoinState = Joining.Problem;
        JoinProblemText = text;
        Changed?.Invoke();
    }

    /// <summary>A joined project, and one already joined that the link opens,
    /// by id.</summary>
    public event Action<string> JoinedProject, OpenedProject;

    /// <summary>
    /// A 401 while signed in, and any other code, shows the failure's own text. Every
    /// non-ProjectsFailure error is reported as a connection problem.
    /// </summary>
    public static string JoinProblem(Exception error) => error is ProjectsFailure f
        ? f.Code switch
        {
            401 when !Sharing.On => "Connect with Google at the top of the sidebar first, then join.",
            404 => "This link doesn’t open a project. Check that you copied all of it.",
            410 => "This invitation has expired or was cancelled. Ask for a new link.",
            429 => "That’s a lot of tries. Wait a minute, then try again.",
            _ => f.Text,
        }
        : "Couldn’t reach TormeTec™ to check the link. Check your connection and try again.";

    /// <summary>Joins the project and, when it works, tells the host the project
    /// exists. A project already joined is opened instead.</summary>
    public void JoinNow()
    {
        if (Busy) return;
        string code = JoinCode;
        if (code is null)
        {
            if (link.Trim().Length == 0) Problem("Paste the invitation link first.");
            else { JoinState = Joining.Invalid; Changed?.Invoke(); }
            return;
        }
        // While the link is still being checked, Enter does nothing. That way a join cannot start
        // before AlreadyIn is known.
        if (JoinState == Joining.Checking) return;
        // A project the person is already a member of (You set) is opened, not joined a second
        // time.
        if (AlreadyIn is { } mine) { OpenedProject?.Invoke(mine.Id); return; }
        if (!SignedIn || Sharing.Store is not { } store) { Problem("Connect with Google at the top of the sidebar first, then join."); return; }
        Busy = true;
        Changed?.Invoke();
        // The task is not awaited. JoinWith catches the failures it expects itself.
        _ = JoinWith(store, code);
    }

    async Task JoinWith(SharedProjects store, string code)
    {
        try
        {
            Project project = await store.Join(code);
            // Busy is cleared before the events fire, so a host that reacts to them sees the
            // wizard idle.
            Busy = false;
            Changed?.Invoke();
            AppLog.Write("projects: wizard joined a project");
            // A join that returns no project closes the wizard rather than leaving it busy.
            if (project is not null)
            {
                // The joined project goes first in the strip.
                ProjectStrip.PutFirst(project.Id);
                JoinedProject?.Invoke(project.Id);
            }
            else Cancelled?.Invoke();
        }
        catch (Exception e) when (e is ProjectsFailure or System.Net.Http.HttpRequestException or TaskCanceledException or IOException)
        {
            Busy = false;
            // 404, 410 and 429 get the friendlier JoinProblem wording. Other store failures show
            // their own text, and network errors show the connection text.
            Problem(e is ProjectsFailure { Code: not (404 or 410 or 429) } f ? f.Text : JoinProblem(e));
        }
    }

    /// <summary>A screenshot's picture of the join form, showing her link and
    /// the state it reached. For shots only, like ShowForPicture.</summary>
    public void ShowJoinForPicture(Peek peek, Joining state, string problem = "")
    {
        Peek = peek;
        JoinState = state;
        JoinProblemText = problem;
        Changed?.Invoke();
    }

    public void Typed(int i, bool email)
    {
        // The dropdown belongs to signed-in people: a stale list from a session
        // that expired must not appear on a field she cannot invite from.
        if (i < 0 || i >= Rows.Count || !SignedIn) return;
        string query = email ? Rows[i].Email : Rows[i].Name;
        // The text she dismissed the dropdown for keeps it closed.
        if (query == dismissed) { if (Suggestions.Count > 0) CloseSuggestions(); Changed?.Invoke(); return; }
        dismissed = null;
        // Emails already in the other rows, lowercased and without empty ones, are kept out of the
        // suggestions. The row being typed in is not counted, so its own person can still be
        // suggested.
        var taken = Rows.Where((_, k) => k != i).Select(r => r.Email.ToLowerInvariant()).Where(e => e.Length > 0).ToHashSet();
        var list = PeopleMatch.Rank(query, People, taken, 3);
        // The email that is already typed would only suggest itself.
        if (list.Count == 1 && list[0].Email == Rows[i].Email.ToLowerInvariant()) list = [];
        Suggestions = list;
        SuggestRow = list.Count > 0 ? i : (int?)null;
        Highlight = 0;
        Changed?.Invoke();
    }

    /// <summary>Fills a row from a suggestion, name and email both.</summary>
    public void Accept(int k)
    {
        if (SuggestRow is not { } i || i >= Rows.Count || k < 0 || k >= Suggestions.Count) return;
        var p = Suggestions[k];
        // A suggestion without a name gets one guessed from its email, so the row's name is never
        // left empty by a pick.
        Rows[i] = new(p.Name.Length > 0 ? p.Name : InviteRows.GuessName(p.Email), p.Email);
        Problems.Remove(i);
        CloseSuggestions();
        AppLog.Write("projects: wizard invitee picked from suggestions");
        // The row's remove button is skipped: focus goes on to what follows it.
        var order = FocusOrder.Where(f => f != Focus.RemoveRow(i)).ToList();
        int at = order.IndexOf(Focus.RowEmail(i));
        if (at >= 0 && at + 1 < order.Count) MoveTo(order[at + 1]);
        else Changed?.Invoke();  // no focus moves, so close the dropdown here too
    }

    /// <summary>Closes the dropdown and does not bring it back for the same
    /// text.</summary>
    public void DismissSuggestions()
    {
        // Rows can be removed while the dropdown is open, so the index is checked before it is
        // read.
        if (SuggestRow is { } i && i < Rows.Count)
            dismissed = Current is { } c && c == Focus.RowEmail(i) ? Rows[i].Email : Rows[i].Name;
        CloseSuggestions();
        Changed?.Invoke();
    }

    /// <summary>The pointer moved onto a line, so the keyboard's highlight
    /// should follow it: two highlights at once would mean opposite actions.</summary>
    public void SetHighlight(int k)
    {
        if (k < 0 || k >= Suggestions.Count || k == Highlight) return;
        Highlight = k;
        Changed?.Invoke();
    }

    void CloseSuggestions()
    {
        Suggestions = [];
        SuggestRow = null;
        Highlight = 0;
    }

    /// <summary>A screenshot's picture of the dropdown, opening where the person
    /// is typing as Typed would leave it.</summary>
    public void ShowSuggestionsForPicture(int row, string query)
    {
        // Current is set directly, not through MoveTo, so no unswap happens and no focus is
        // requested.
        Current = Focus.RowName(row);
        var taken = Rows.Where((_, k) => k != row).Select(r => r.Email.ToLowerInvariant()).Where(e => e.Length > 0).ToHashSet();
        Suggestions = PeopleMatch.Rank(query, People, taken, 3);
        SuggestRow = Suggestions.Count > 0 ? row : null;
        Changed?.Invoke();
    }

    public void FocusForPicture(Focus f)
    {
        Current = f;
        Changed?.Invoke();
    }

    /// <summary>People from the store's projects, their members and invitees,
    /// and the people it knows, for the suggestions; the signed-in person is
    /// left out.</summary>
    public static List<Person> Collaborators(SharedProjects store)
    {
        if (store is null) return [];
        var people = new List<Person>();
        var me = new HashSet<string>();
        foreach (var project in store.Projects.Where(p => !p.IsFeedback))
        {
            if (project.You?.Email is { Length: > 0 } mine) me.Add(mine.ToLowerInvariant());
            foreach (var member in project.Members.Where(m => !m.You))
                people.Add(new Person(member.Name, member.Email, member.Picture, 1));
            foreach (var invite in project.Invites ?? Array.Empty<Invitee>())
                people.Add(new Person("", invite.Email, "", 1));
        }
        foreach (var known in store.KnownPeople.Where(m => !m.You))
            people.Add(new Person(known.Name, known.Email, known.Picture, 0));
        return PeopleMatch.Gather(people).Where(p => !me.Contains(p.Email)).ToList();
    }

    void SetIcon(SKBitmap icon)
    {
        Icon = icon;
        Picture = icon is null ? null : WizardIcon.Avatar(icon);
    }

    string looked;
    CancellationTokenSource lookup;
    Task lookupTask;

    void UrlChanged()
    {
        // The picture version looks up no icon.
        if (ForPictures) return;
        lookup?.Cancel();
        // Clearing the box forgets the last origin. The next address is then always looked up
        // afresh.
        if (url.Trim().Length == 0) { looked = null; SetIcon(null); IconState = Icons.None; return; }
        // When it does not parse yet the box may just be halfway through typing,
        // so wait before marking the link bad.
        if (NormalizedUrl is not { } normal || ProjectURL.Origin(normal) is not { } origin)
        {
            var stop2 = (lookup = new()).Token;
            lookupTask = Later(stop2);
            return;
        }
        string host = ProjectURL.Display(new System.Uri(origin).Host);
        // Same site, already looked up: keep the icon. Deleting and retyping the
        // same address should not fetch it again.
        if (origin == looked && Icon is not null) { IconState = Icons.Found; IconHost = host; return; }
        // A link that was marked bad and parses now loses the complaint.
        if (IconState == Icons.Invalid) IconState = Icons.None;
        var stop = (lookup = new()).Token;
        lookupTask = Look(origin, host, stop);
    }

    async Task Later(CancellationToken stop)
    {
        try { await Task.Delay(900, stop); }
        catch (TaskCanceledException) { return; }
        // The link is marked bad only if, after the pause, it still does not parse and is not
        // empty.
        if (stop.IsCancellationRequested || NormalizedUrl is not null || url.Length == 0) return;
        IconState = Icons.Invalid;
        Changed?.Invoke();
    }

    async Task Look(string origin, string host, CancellationToken stop)
    {
        // Waits a beat first, so an address still being typed out does not cost
        // a request per letter.
        try { await Task.Delay(450, stop); }
        catch (TaskCanceledException) { return; }
        // Looking is shown only after the pause, so fast typing does not flash a spinner.
        IconState = Icons.Looking;
        IconHost = host;
        Changed?.Invoke();
        SKBitmap icon;
        try { icon = await WizardIcon.Fetch(origin, stop); }
        catch (OperationCanceledException) { return; }
        // A result for an origin that is no longer typed is dropped, so an old site's icon never
        // shows.
        if (stop.IsCancellationRequested || NormalizedUrl is not { } n || ProjectURL.Origin(n) != origin) return;
        looked = origin;
        if (icon is not null)
        {
            AppLog.Write($"projects: wizard found a site icon ({Math.Max(icon.Width, icon.Height)} px)");
            SetIcon(icon);
            IconState = Icons.Found;
            // Revealed lets a host draw the late icon in.
            Reveals++;
            Changed?.Invoke();
            Revealed?.Invoke();
        }
        else { SetIcon(null); IconState = Icons.Missing; Changed?.Invoke(); }
    }

    /// <summary>The last icon lookup, for hosts that only take the icon once the
    /// fetch has settled.</summary>
    public Task IconSettled() => lookupTask;

    /// <summary>Carry out the creation the current step is waiting on.</summary>
    public void Create()
    {
        // A name mis-filled into Email and an email mis-filled into Name become a
        // valid invitee in the right field. Only when the swap is the whole fix,
        // and only silently: flagging the shape would read as her mistake.
        for (int i = 0; i < Rows.Count; i++)
            if ((InviteRows.Unswapped(Rows[i], InviteRows.Field.Name) ?? InviteRows.Unswapped(Rows[i], InviteRows.Field.Email)) is { } r) Rows[i] = r;
        var parsed = InviteRows.Parse(Rows);
        Problems = parsed.Problems;
        // On a problem, null is passed rather than a row index, as SetRows does, and nothing is
        // created.
        if (!parsed.Ok) { RowsChanged?.Invoke(null); Changed?.Invoke(); return; }
        // Signed out, nobody can be invited, so the rows are left out.
        IReadOnlyList<InviteRows.Invitee> people = SignedIn ? parsed.Invitees : [];
        Busy = true;
        Failure = null;
        Changed?.Invoke();
        // The task is not awaited. Finish clears Busy and sets Failure itself.
        _ = Finish(people);
    }

    async Task Finish(IReadOnlyList<InviteRows.Invitee> people)
    {
        // Waits for the icon lookup to settle; one that failed just leaves no
        // icon.
        try { await IconSettled(); }
        catch (Exception e) when (e is OperationCanceledException or System.Net.Http.HttpRequestException) { }
        try
        {
            var made = await Make(people);
            Busy = false;
            Changed?.Invoke();
            Finished?.Invoke(made);
        }
        catch (Exception e) when (e is ProjectsFailure or ProjectImageFailure or System.Net.Http.HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            Busy = false;
            // Store and image failures show their own text. Everything else in the filter gets one
            // general message.
            Failure = e is ProjectsFailure f ? f.Text : e is ProjectImageFailure i ? i.Message : "Couldn’t make the project. Try again.";
            AppLog.Write($"projects: wizard could not make the project ({e.GetType().Name})");
            Changed?.Invoke();
        }
    }

    /// <summary>Moves to a step and focuses its first stop.</summary>
    void Go(Steps to, bool forward)
    {
        // Step must be set before FirstFocus is read, because FirstFocus comes from FocusOrder,
        // and that depends on Step.
        Failure = null;
        Forward = forward;
        Step = to;
        CloseSuggestions();
        Current = FirstFocus;
        Moved?.Invoke();
        Changed?.Invoke();
        FocusAsked?.Invoke();
    }

    /// <summary>Taking a card: straight to the step it opens.</summary>
    public void Pick(Focus card)
    {
        if (Step != Steps.Choice) return;
        if (card == Focus.ChoiceCreate && CreateBlocked is { } blocked)
        {
            AppLog.Write("projects: wizard choice create, at the plan's limit");
            blocked.Invoke();
            return;
        }
        AppLog.Write($"projects: wizard choice {(card == Focus.ChoiceJoin ? "join" : "create")}");
        if (card == Focus.ChoiceJoin)
        {
            Go(Steps.Join, forward: true);
            // Nothing pasted yet: a link on the clipboard is the one the person
            // most plainly meant, so the form opens with it.
            if (link.Length == 0 && ClipboardLink is { } copied) Link = copied;
        }
        else Go(Steps.Name, forward: true);
    }

    /// <summary>The primary button: on to the next step, or carry out the
    /// step's action.</summary>
    public void Next()
    {
        if (Busy) return;
        switch (Step)
        {
            case Steps.Name:
                if (name.Trim().Length == 0) { NameProblem = "Give your project a name"; Changed?.Invoke(); return; }
                Go(Steps.Url, forward: true);
                break;
            case Steps.Url:
                // With an address typed, it must parse before moving on.
                if (url.Trim().Length > 0 && NormalizedUrl is null)
                {
                    IconState = Icons.Invalid;
                    Changed?.Invoke();
                    return;
                }
                Go(Steps.People, forward: true);
                break;
            case Steps.Choice:
                // Any focus other than the Join card counts as Create.
                Pick(Current == Focus.ChoiceJoin ? Focus.ChoiceJoin : Focus.ChoiceCreate);
                break;
            case Steps.Join:
                JoinNow();
                break;
            // The People step is the last step, so the primary button creates the project there.
            default:
                Create();
                break;
        }
    }

    public void Back()
    {
        if (Busy || Previous is not { } to) return;
        // Back on the choice step, focus the card that led here.
        var focus = Step == Steps.Join ? Focus.ChoiceJoin : Focus.ChoiceCreate;
        Go(to, forward: false);
        // This overrides the FirstFocus that Go just set, so the card that was taken stays
        // focused.
        if (to == Steps.Choice) MoveTo(focus, ask: true);
    }

    /// <summary>The step Back returns to, null when there is none.</summary>
    public Steps? Previous => Step switch
    {
        Steps.Choice => null,
        // With somewhere to come back to, this is where the back button goes to.
        Steps.Name or Steps.Join => StartedAt == Start.Choice ? Steps.Choice : null,
        Steps.Url => Steps.Name,
        _ => Steps.Url,
    };

    public void Cancel()
    {
        // Stopping the lookups means a late icon or invitation does not raise events after
        // Cancelled.
        if (Busy) return;
        lookup?.Cancel();
        peekStop?.Cancel();
        AppLog.Write($"projects: wizard cancelled at {Step}");
        Cancelled?.Invoke();
    }

    public void SetRow(int i, string? name = null, string? email = null)
    {
        if (i < 0 || i >= Rows.Count) return;
        Rows[i] = new(name ?? Rows[i].Name, email ?? Rows[i].Email);
        Problems.Remove(i);
        Changed?.Invoke();
    }

    /// <summary>Keys from a text field: save the row and refresh the suggestions.
    /// SetRow stays silent for hosts that only carry text over without wanting a
    /// dropdown to appear behind it.</summary>
    public void TypeInRow(int i, string? name = null, string? email = null)
    {
        SetRow(i, name, email);
        Typed(i, email is not null);
    }

    public void AddRow()
    {
        Rows.Add(new("", ""));
        CloseSuggestions();
        RowsChanged?.Invoke(Rows.Count - 1);
        MoveTo(Focus.RowName(Rows.Count - 1));
        Changed?.Invoke();
    }

    public void RemoveRow(int i)
    {
        if (i < 0 || i >= Rows.Count) return;
        // The only row is cleared rather than removed, so there is always at least one row.
        if (Rows.Count == 1) Rows[0] = new("", "");
        else Rows.RemoveAt(i);
        // Removing a row shifts the rows after it, so all problems keyed by index are dropped
        // rather than left pointing at the wrong row.
        Problems = [];
        CloseSuggestions();
        // This is the index of the row that is now in the removed one's place, or the new last
        // row. Removing index 2 of 3 reports 1.
        RowsChanged?.Invoke(Math.Min(i, Rows.Count - 1));
        // Focus goes to the row that moved into place. When the last row was removed it goes to
        // Add another, and the cleared single row keeps RowName(0).
        MoveTo(i < Rows.Count ? Focus.RowName(i) : Focus.AddAnother);
        Changed?.Invoke();
    }

    // The only row can be removed only when it has something in it, and
    // removing it then clears it.
    public bool Removable(int i) => i >= 0 && i < Rows.Count && (Rows.Count > 1 || Rows[i].Name.Length > 0 || Rows[i].Email.Length > 0);

    /// <summary>Replaces the rows, with their problems if any, always leaving
    /// one row.</summary>
    public void SetRows(IEnumerable<InviteRows.Row> rows, Dictionary<int, string>? problems = null)
    {
        Rows = rows.ToList();
        // An empty list still leaves one blank row, as RemoveRow does.
        if (Rows.Count == 0) Rows.Add(new("", ""));
        Problems = problems ?? [];
        RowsChanged?.Invoke(null);
        Changed?.Invoke();
    }

    public void ShowForPicture(Steps step, Icons state, string host, SKBitmap icon, string nameProblem = null)
    {
        Step = step;
        IconState = state;
        IconHost = host;
        SetIcon(icon);
        NameProblem = nameProblem;
        Moved?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>Handles a key. True when the wizard used it.</summary>
    public bool Key(InputKey key, bool shift)
    {
        bool open = Suggestions.Count > 0;
        // Arrows on the choice step switch between its two cards.
        if (Step == Steps.Choice && Current is { } cur && cur.IsChoice && key is InputKey.Up or InputKey.Down or InputKey.Left or InputKey.Right)
        {
            MoveTo(cur == Focus.ChoiceCreate ? Focus.ChoiceJoin : Focus.ChoiceCreate);
            return true;
        }
        // Enter on a focused button presses it; the primary button goes
        // through Next below.
        if (key == InputKey.Enter && !open && Current is { } c && c.IsButton && !c.IsChoice && c.Spot != Spot.Primary)
        {
            if (!Busy) Activate(c);
            return true;
        }
        // Enter on the choice step takes the card in focus.
        if (Step == Steps.Choice && key == InputKey.Enter)
        {
            Pick(Current == Focus.ChoiceJoin ? Focus.ChoiceJoin : Focus.ChoiceCreate);
            return true;
        }
        switch (key)
        {
            case InputKey.Tab:
                // Tab takes the highlighted suggestion. Shift-Tab closes the dropdown without
                // taking one and moves back.
                if (open && !shift) Accept(Highlight);
                else { if (open) DismissSuggestions(); Tab(forward: !shift); }
                return true;
            case InputKey.Down:
            case InputKey.Up:
                // When the dropdown is closed the arrows are left to the text field.
                if (!open) return false;
                // Up adds Count - 1 instead of subtracting 1, so the index never goes negative and
                // wraps around. With 3 suggestions and the highlight on 0, Up gives (0 + 2) % 3 =
                // 2, the last line, and Down from 2 gives (2 + 1) % 3 = 0.
                Highlight = (Highlight + (key == InputKey.Down ? 1 : Suggestions.Count - 1)) % Suggestions.Count;
                Changed?.Invoke();
                return true;
            case InputKey.Enter:
                if (open) Accept(Highlight);
                else if (Current is { } cur2 && cur2.Spot == Spot.RemoveRow) Activate(cur2);
                else Next();
                return true;
            case InputKey.Space:
                // Space off a button is not used here, so it still types a space.
                if (Current is { } c2 && c2.IsButton && !Busy) Activate(c2);
                else return false;
                return true;
            case InputKey.Escape:
                // The first Escape only closes the dropdown, and a second one cancels the wizard.
                if (open) DismissSuggestions();
                else Cancel();
                return true;
            default:
                return false;
        }
    }

    string link = "";
    /// <summary>The pasted invitation link; on change it is checked (with a short
    /// debounce) and the box reveals or rejects the project.</summary>
    public string Link
    {
        get => link;
        set
        {
            string v = value ?? "";
            if (v == link) return;
            link = v;
            LinkChanged();
            Changed?.Invoke();
        }
    }

    /// <summary>The current step. A new one announces itself through Moved.</summary>
    public Steps Step { get; private set; }
    /// <summary>Which way the current step moved, for animating it in. False
    /// until the first move.</summary>
    public bool Forward { get; private set; }

    /// <summary>The step the wizard opens on: the choice, the link for Join, or
    /// the name for Create.</summary>
    public Steps FirstStep => StartedAt switch { Start.Choice => Steps.Choice, Start.Join => Steps.Join, _ => Steps.Name };

    /// <summary>The validation complaint under the name box, or null.</summary>
    public string NameProblem { get; private set; }

    /// <summary>Tab order for the current step.</summary>
    public List<Focus> FocusOrder => Step switch
    {
        Steps.Choice => [Focus.ChoiceCreate, Focus.ChoiceJoin, Focus.Back],
        Steps.Join => [Focus.JoinLink, Focus.Primary, Focus.Back],
        Steps.Name => [Focus.Name, Focus.Primary, Focus.Back],
        Steps.Url => [Focus.Url, Focus.Primary, Focus.Back],
        _ when !SignedIn =>
        [
            Focus.Primary,
            Focus.Back
        ],
        _ =>
        [
            ..Enumerable.Range(0, Rows.Count).SelectMany(i => Removable(i)
                ? new[] { Focus.RowName(i), Focus.RowEmail(i), Focus.RemoveRow(i) }
                : new[] { Focus.RowName(i), Focus.RowEmail(i) }),
            Focus.AddAnother,
            Focus.Primary,
            Focus.Back
        ]
    };

    /// <summary>The first stop of the step's order, or the primary button when
    /// that would be Back.</summary>
    public Focus FirstFocus => FocusOrder is [{ Spot: not Spot.Back } f, ..] ? f : Focus.Primary;

    /// <summary>Moves focus. Leaving a row's field whose name and email were
    /// typed into each other's box puts them right, and focus stays on it.</summary>
    public void MoveTo(Focus? f, bool ask = true)
    {
        // When the field being left gets unswapped, the requested target is dropped. Unswap
        // returns the field being left, which equals Current, so the call below does not recurse
        // again and focus stays where it was.
        if (f != Current && Unswap(Current) is { } moved) { MoveTo(moved); return; }
        if (f != Current && SuggestRow.HasValue) CloseSuggestions();
        Current = f;
        if (ask) FocusAsked?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>Swaps back a row's name and email when the field being left
    /// holds the other one's shape, and returns where focus goes then; null
    /// when nothing was swapped.</summary>
    Focus? Unswap(Focus? old)
    {
        if (old is not { Spot: Spot.RowName or Spot.RowEmail } o || o.Row < 0 || o.Row >= Rows.Count) return null;
        var field = o.Spot == Spot.RowName ? InviteRows.Field.Name : InviteRows.Field.Email;
        if (InviteRows.Unswapped(Rows[o.Row], field) is not { } pair) return null;
        Rows[o.Row] = pair;
        Problems.Remove(o.Row);
        if (SuggestRow.HasValue) CloseSuggestions();
        AppLog.Write($"projects: wizard moved a row's {(field == InviteRows.Field.Name ? "email out of Name" : "name out of Email")}");
        Changed?.Invoke();
        return field == InviteRows.Field.Name ? Focus.RowName(o.Row) : Focus.RowEmail(o.Row);
    }

    /// <summary>Moves focus to the next or previous stop of the step, wrapping
    /// around.</summary>
    public void Tab(bool forward)
    {
        var order = FocusOrder;
        if (order.Count == 0) return;
        int at = Current is { } cur ? order.IndexOf(cur) : -1;
        if (at < 0) { MoveTo(forward ? order[0] : order[^1]); return; }
        // Same wrap as the dropdown highlight. With 3 stops and focus on the first, going back
        // gives (0 + 2) % 3 = 2, the last stop. A focus not in the order (-1 above) starts from
        // the first or last stop instead.
        MoveTo(order[(at + (forward ? 1 : order.Count - 1)) % order.Count]);
    }

    /// <summary>Pressing a button.</summary>
    public void Activate(Focus f)
    {
        switch (f.Spot)
        {
            case Spot.Back:
                if (Previous is null) Cancel();
                else Back();
                break;
            case Spot.ChoiceCreate:
            case Spot.ChoiceJoin:
                Pick(f);
                break;
            case Spot.Primary:
                Next();
                break;
            case Spot.AddAnother:
                AddRow();
                break;
            case Spot.RemoveRow:
                RemoveRow(f.Row);
                break;
        }
    }
}
