using TormeTec.Core;
using static TormeTec.Core.PeopleMatch;

namespace TormeTec.App.Projects.Shared;

/// <summary>
/// The share card's invite form without its window: the rows of names and addresses, what is
/// wrong with them, and the people offered under the row being typed in. The card draws it and
/// hands it its keys; the same rules as the project wizard's people step.
/// </summary>
internal sealed class InviteCardModel
{
    /// <summary>The keys the form answers before the card does.</summary>
    public enum Key { Up, Down, Enter, Tab, Escape }

    /// <summary>Where the keyboard should go: a row's name box, or its email box.</summary>
    public sealed record Ask(int Row, bool Email);

    /// <summary>Something in the rows, the problems or the suggestions changed.</summary>
    public event Action? Changed;

    /// <summary>A row came or went, so the card lays its rows out again.</summary>
    public event Action? RowsChanged;

    /// <summary>The keyboard belongs somewhere else now.</summary>
    public event Action<Ask>? FocusAsked;

    readonly List<InviteRows.Row> rows;

    /// <summary>The rows as typed, always at least one.</summary>
    public IReadOnlyList<InviteRows.Row> Rows => rows;

    /// <summary>What is wrong with each row, by its index.</summary>
    public Dictionary<int, string> Problems { get; set; }

    /// <summary>The people the suggestions are drawn from.</summary>
    public List<Person> People { get; set; } = [];

    /// <summary>The people offered under <see cref="SuggestRow"/>, best first.</summary>
    public List<Person> Suggestions { get; private set; } = [];

    /// <summary>The row the suggestions are open under, null for none.</summary>
    public int? SuggestRow { get; private set; }

    /// <summary>The suggestion Return or Tab takes. The arrows and the pointer move it.</summary>
    public int Highlight { get; private set; }

    // The words the list was closed on with Esc, so the same words don't bring it back.
    string? dismissed;

    // Which of a row's boxes was typed in last, so its words are the ones matched.
    bool typedEmail;

    public InviteCardModel(IReadOnlyList<InviteRows.Row>? rows = null, Dictionary<int, string>? problems = null)
    {
        this.rows = rows is { Count: > 0 } given ? given.ToList() : [new("", "")];
        Problems = problems ?? [];
    }

    /// <summary>Everyone the rows invite, as they would go out now.</summary>
    public IReadOnlyList<InviteRows.Invitee> Invitees => InviteRows.Parse(rows).Invitees;

    /// <summary>The purple button's words: how many invitations it sends, or that they are going.</summary>
    public static string PrimaryTitle(int count, bool busy) =>
        busy ? "Sending…" : count == 1 ? "Send invitation" : "Send invitations";

    /// <summary>The addresses already in a project: its members and the people invited and not yet in.</summary>
    public static List<string> Inside(SharedProjects.Project? project) =>
        project == null ? []
        : project.Members.Select(m => m.Email).Concat((project.Invites ?? []).Select(i => i.Email))
            .Where(e => e.Length > 0).ToList();

    /// <summary>Who the form may offer: everyone worked with, less anyone already inside.</summary>
    public static List<Person> Suggestable(IEnumerable<string> inside, List<Person> collaborators)
    {
        var taken = inside.Select(e => e.ToLowerInvariant()).ToHashSet();
        return collaborators.Where(p => !taken.Contains(p.Email.ToLowerInvariant())).ToList();
    }

    /// <summary>Words typed into a row's box: null leaves that box as it was. The row's problem
    /// goes, and the people its words match are offered.</summary>
    public void Type(int i, string? name, string? email)
    {
        if (i < 0 || i >= rows.Count) return;
        rows[i] = new(name ?? rows[i].Name, email ?? rows[i].Email);
        Problems.Remove(i);
        typedEmail = email != null;
        lastRow = i;
        Typed(i, redraw: false);
    }

    /// <summary>
    /// Offers the people whose names or addresses match what a row holds now, in the box typed in
    /// last. Words the list was closed on with Esc keep it closed, unless <paramref name="redraw"/>
    /// asks for it again.
    /// </summary>
    public void Typed(int i, bool redraw = true)
    {
        if (i < 0 || i >= rows.Count) return;
        var query = typedEmail ? rows[i].Email : rows[i].Name;
        if (!redraw && query == dismissed)
        {
            Close();
            Changed?.Invoke();
            return;
        }
        dismissed = null;
        var taken = rows.Where((_, k) => k != i).Select(r => r.Email.ToLowerInvariant()).Where(e => e.Length > 0).ToHashSet();
        var list = Rank(query, People, taken, 3);
        // An address typed out in full would only offer itself.
        if (list.Count == 1 && list[0].Email == rows[i].Email.ToLowerInvariant()) list = [];
        Suggestions = list;
        SuggestRow = list.Count > 0 ? i : null;
        Highlight = 0;
        Changed?.Invoke();
    }

    /// <summary>Fills the row from a suggestion, name and address both, and the keyboard moves on to its address.</summary>
    public void Accept(int k)
    {
        if (SuggestRow is not { } i || i >= rows.Count || k < 0 || k >= Suggestions.Count) return;
        var p = Suggestions[k];
        rows[i] = new(p.Name.Length > 0 ? p.Name : InviteRows.GuessName(p.Email), p.Email);
        Problems.Remove(i);
        Close();
        AppLog.Write("projects: share card invitee picked from suggestions");
        Changed?.Invoke();
        FocusAsked?.Invoke(new Ask(i, true));
    }

    /// <summary>The pointer moved onto a suggestion, so the one highlight follows it.</summary>
    public void SetHighlight(int k)
    {
        if (k < 0 || k >= Suggestions.Count || k == Highlight) return;
        Highlight = k;
        Changed?.Invoke();
    }

    /// <summary>The keyboard left a row: a name and an address typed into each other's box are put
    /// right, and its suggestions fold away.</summary>
    public void Left(int i)
    {
        if (i < 0 || i >= rows.Count) return;
        var changed = false;
        if ((InviteRows.Unswapped(rows[i], InviteRows.Field.Name) ?? InviteRows.Unswapped(rows[i], InviteRows.Field.Email)) is { } right)
        {
            rows[i] = right;
            Problems.Remove(i);
            changed = true;
        }
        if (SuggestRow == i)
        {
            Close();
            changed = true;
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>A key from the card: the arrows move among the suggestions, Return and Tab take the
    /// highlighted one, Esc folds the list away. True when the form used it.</summary>
    public bool Press(Key key, bool shift = false)
    {
        var open = Suggestions.Count > 0;
        switch (key)
        {
            case Key.Down when !open:
                // Down on a row whose list was closed asks for it again.
                if (LastRow is { } row) Typed(row, redraw: true);
                return Suggestions.Count > 0;
            case Key.Up or Key.Down when open:
                Highlight = (Highlight + (key == Key.Down ? 1 : Suggestions.Count - 1)) % Suggestions.Count;
                Changed?.Invoke();
                return true;
            case Key.Enter when open:
            case Key.Tab when open && !shift:
                Accept(Highlight);
                return true;
            case Key.Escape when open:
                Dismiss();
                return true;
            default:
                return false;
        }
    }

    // The row typed in last, while it is still there.
    int? LastRow => lastRow is { } r && r < rows.Count ? r : null;
    int? lastRow;

    /// <summary>Closes the list and keeps it closed for the same words.</summary>
    void Dismiss()
    {
        if (SuggestRow is { } i && i < rows.Count)
            dismissed = typedEmail ? rows[i].Email : rows[i].Name;
        Close();
        Changed?.Invoke();
    }

    void Close()
    {
        Suggestions = [];
        SuggestRow = null;
        Highlight = 0;
    }

    /// <summary>One more row, with the keyboard in its name.</summary>
    public void AddRow()
    {
        rows.Add(new("", ""));
        Close();
        RowsChanged?.Invoke();
        FocusAsked?.Invoke(new Ask(rows.Count - 1, false));
    }

    /// <summary>Takes a row away; the only row is emptied instead.</summary>
    public void RemoveRow(int i)
    {
        if (i < 0 || i >= rows.Count) return;
        if (rows.Count == 1) rows[0] = new("", "");
        else rows.RemoveAt(i);
        Problems = [];
        Close();
        RowsChanged?.Invoke();
        FocusAsked?.Invoke(new Ask(Math.Min(i, rows.Count - 1), false));
    }

    /// <summary>Whether a row shows its removal mark: any row of several, and the only one once something is in it.</summary>
    public bool Removable(int i) => i >= 0 && i < rows.Count && (rows.Count > 1 || rows[i].Name.Length > 0 || rows[i].Email.Length > 0);

    /// <summary>Back to one empty row, as after the invitations went.</summary>
    public void Clear()
    {
        rows.Clear();
        rows.Add(new("", ""));
        Problems = [];
        dismissed = null;
        Close();
        RowsChanged?.Invoke();
    }
}
