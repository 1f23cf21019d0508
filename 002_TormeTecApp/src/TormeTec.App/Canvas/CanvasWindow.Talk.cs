using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Sync;
using TormeTec.App.Talk;
using TormeTec.Core;
using Colors = System.Windows.Media.Colors;
using WinForms = System.Windows.Forms;
using WpfBrush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow : Window, ITalkView
{
    /// <summary>The toast a move earns, wording and all, so the test is about the wiring and not the sentence.</summary>
    internal static string MovedText(int n, string project) => ProjectMoves.Moved(n, project, []);
    internal string ToastForTest => toast;
    /// <summary>Jump to the top on entry: the Welcome page opens the first shot, and a shot no longer on the list gives way to the first one, or to an empty page when the list is empty. Not in Trash.</summary>
    internal void OpenTopIfGone()
    {
        // Trash view keeps whatever is open.
        if (ShelfStore.Showing == ShelfStore.View.Trash) return;
        var top = rail.Ids;
        if (IsWelcome) { if (top.Count > 0) OpenEntry(top[0]); return; }
        var id = EntryId;
        // A shot still listed, or matching the search, stays open.
        if (id is null || top.Contains(id) || rail.MatchingIds.Contains(id)) return;
        // The open shot is saved before an empty list shows the empty page.
        if (top.Count == 0) { SaveToHistory(true); ShowEmptyPage(); return; }
        OpenEntry(top[0]);
    }
    internal void ShowViewForTest() { Organised(); OpenTopIfGone(); }
    internal void RelistForTest() => Organised();
    /// <summary>The first hint that fits the room, so the search box shows as much as the toolbar makes room for; the last one otherwise.</summary>
    internal static string SearchHintForTest(double room) => SearchHint(room, new TextBlock());
    private static string SearchHint(double room, TextBlock like)
    {
        foreach (var hint in SearchHints)
        {
            var width = new System.Windows.Media.FormattedText(hint, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new System.Windows.Media.Typeface(like.FontFamily, like.FontStyle, like.FontWeight, like.FontStretch),
                like.FontSize, System.Windows.Media.Brushes.Gray, 1).WidthIncludingTrailingWhitespace;
            // If no hint fits, the last one is used even though it is wider than the room.
            if (width <= room) return hint;
        }
        return SearchHints[^1];
    }

    // The chips: the common tags of the listed comments, or the ones shown against the query.
    private void RefreshTags()
    {
        // With no query, the chips are the common tags of up to 300 listed comments. With a query,
        // the current chips stay and show against it.
        if (rail.Query.Length == 0) tagChips.Show(CommentTags.Common(rail.ListedComments(300)), "");
        else tagChips.Show(tagChips.Tags, rail.Query);
    }
    private void SetSearch(string text)
    {
        railSearch.Text = text;
        // The caret goes to the end of the text.
        railSearch.CaretIndex = text.Length;
        SearchNow();
    }
    public IReadOnlyList<string> TagChipsShown => tagChips.Shown;
    public void PickTagForTest(string tag) => tagChips.PickForTest(tag);
    public string RailQuery => rail.Query;

    /// <summary>Put shots in a project, or back on Recent. Shared and feedback projects take them as a drop; shots a shared project won't let go of stay where they are, and a toast says why.</summary>
    private void FileRows(IReadOnlyList<string> ids, string? project)
    {
        if (Sharing.IsShared(project) || SharedProjects.IsFeedback(project))
        {
            DropOnShared(ids, project);
            Organised();
            return;
        }
        var names = Names(ids);
        if (names.Count == 0) return;
        var store = Sharing.Store;
        // With no store, nothing counts as taken and every shot moves.
        var taken = store is null ? new List<string>() : names.Where(n => store.ProjectOfShot(n) is not null).ToList();
        var held = taken.Where(n => !store!.CanTakeOut(n)).ToList();
        var free = names.Except(held).ToList();
        // The held-back toast comes 1.6 s after the move's toast, not with it.
        void HoldHeld() { if (held.Count > 0) Later(1.6, () => this.HeldBack(held)); }
        // Nothing can move: only say why.
        if (free.Count == 0) { HeldBack(held); Organised(); return; }
        // The shots leaving a shared project, and the names of the projects they leave.
        var came = taken.Except(held).ToList();
        // Names of the distinct projects the shots leave. Unknown ids and unnamed projects are
        // dropped.
        var from = came.Select(n => store!.ProjectOfShot(n)).OfType<string>().Distinct().Select(id => store!.ProjectById(id)?.Name).OfType<string>().ToList();
        ShelfStore.Move(free, project);
        if (came.Count > 0)
        {
            // The open shot is saved before the shared store lets the shots go.
            SaveToHistory(true);
            var gone = store!.TakeOut(came, null, true);
            AppLog.Write($"rail: {came.Count} shot(s) taken out of a shared project");
            // Not awaited; sync is told when the store has finished.
            _ = Gone(gone);
        }
        Toast(ProjectMoves.Moved(free.Count, project is null ? null : Rail.ProjectName(project), from)); HoldHeld(); Organised();
    }
    /// <summary>Wait until the shared store has let the shots go, then, if they are kept, tell sync they were saved.</summary>
    internal static async Task Gone(List<string> ids, bool keep = true)
    {
        if (ids.Count == 0 || Sharing.Store is not { } store) return;
        await store.WaitGone(ids);
        // With keep false, sync isn't told.
        if (keep) foreach (var id in ids) Syncing.Client?.Saved(id);
    }
    /// <summary>Say why shots stayed put: named by who added the first of them and which project it is in, read from the store as it is now. A beep when the store can't tell.</summary>
    private void HeldBack(IReadOnlyList<string> names)
    {
        // When the store has no entry for the first shot, there is nothing to name, so it beeps.
        if (names.Count == 0 || Sharing.Store is not { } store || store.EntryOfShot(names[0]) is null) { System.Media.SystemSounds.Beep.Play(); return; }
        var where = store.ProjectOfShot(names[0]);
        // The adder's first name, or null when either the adder or their person record is unknown.
        var adder = store.AddedBy(names[0]) is { } id ? store.Person(id, where)?.FirstName : null;
        Toast(ProjectMoves.Held(names.Count, adder, where is null ? null : store.ProjectById(where)?.Name));
    }
    /// <summary>Do something after a moment, on the main loop.</summary>
    private void Later(double seconds, System.Action then)
    {
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // A one-shot timer: it stops itself before running the action.
        t.Tick += (_, _) => { t.Stop(); then(); };
        t.Start();
    }

    // === Talk to annotate ===
    public TalkSession? TalkForTest => talk;

    /// <summary>Sets up talk to annotate: the session, its badge on the page, the pen's keys, and the pointer and caret the session follows.</summary>
    private void SetUpTalk()
    {
        talk = new TalkSession(() => Controller, this);
        if (editor.Parent is System.Windows.Controls.Canvas c) c.Children.Add(badge);
        if (!talkKeysWatched)
        {
            // Registered once for the class, so every window hears the pen's keys through one handler.
            talkKeysWatched = true;
            // The class handler runs for every CanvasWindow. Registering it again would make each
            // key reach OnTalkKey twice.
            EventManager.RegisterClassHandler(typeof(CanvasWindow), PreviewKeyDownEvent, new KeyEventHandler((s, e) => (s as CanvasWindow)?.OnTalkKey(e, true)));
            EventManager.RegisterClassHandler(typeof(CanvasWindow), PreviewKeyUpEvent, new KeyEventHandler((s, e) => (s as CanvasWindow)?.OnTalkKey(e, false)));
        }
        // Losing focus interrupts any speech in progress.
        Deactivated += (_, _) => talk.Interrupted();
        // SpeechModel.Changed is static and is unhooked when the window closes.
        Closing += (_, _) => { talk.Drop(); SpeechModel.Changed -= ModelChanged; };
        // The session reads the pointer off the Controller; the window reports it.
        view.MouseMove += (_, e) => { Controller.PointerMoved(ToDoc(e.GetPosition(view))); PlaceBadge(); };
        // A null position tells the controller the pointer left the view.
        view.MouseLeave += (_, _) => Controller.PointerMoved(null);
        // The caret and selection of the visible box, whichever way they changed.
        editor.SelectionChanged += (_, _) => { if (editor.IsVisible) { Controller.TypingCaret = editor.CaretIndex; Controller.TypingSelection = editor.SelectionLength; } };
        noteGone.Tick += (_, _) => { noteGone.Stop(); HideNote(); };
        SpeechModel.Changed += ModelChanged;
        TalkControllerChanged();
    }

    /// <summary>A new controller drops any speech in progress and hears where spoken words were written or lost.</summary>
    private void TalkControllerChanged()
    {
        talk?.Drop();
        Controller.SpokenWritten += SpokenWritten;
        Controller.SpokenLost += () => talk?.Drop();
    }

    /// <summary>The words went to the ring's name, so a visible box catches up with the text and puts the caret where the words ended.</summary>
    private void SpokenWritten(int caret)
    {
        if (!editor.IsVisible) return;
        if (editor.Text != Controller.EditText) editor.Text = Controller.EditText;
        // The caret is clamped to the text, so 12 on a 10-character text becomes 10.
        editor.CaretIndex = Math.Clamp(caret, 0, editor.Text.Length);
    }

    /// <summary>The pen's keys, wherever focus is: tells the session which keys are down and whether this press or release was the pen's.</summary>
    private void OnTalkKey(KeyEventArgs e, bool down)
    {
        if (talk is null) return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Repeated downs are dropped so a held pen key counts as one press.
        if (e.IsRepeat && down) return;
        int vk = KeyInterop.VirtualKeyFromKey(key);
        var held = new HashSet<int>();
        // The held set comes from the modifiers' actual state plus this key. On release, this key
        // is removed whatever the keyboard reports.
        foreach (var mod in TalkKeys.Modifiers) if (Keyboard.IsKeyDown(KeyInterop.KeyFromVirtualKey(mod))) held.Add(mod);
        if (down) held.Add(vk); else held.Remove(vk);
        var took = down ? talk.KeyDown(vk, held, TalkSession.Now) : talk.KeyUp(vk, held, TalkSession.Now);
        // A key the pen took is swallowed so it types nothing; a bare modifier passes, except right Alt (0xA5), which would open the menu.
        if (took && (vk is 0xA5 || !TalkKeys.IsModifier(vk))) e.Handled = true;
    }

    private void TalkButton(StackPanel bar)
    {
        micButton = new WpfButton { Content = new TextBlock { Text = "\uE720", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16 }, Margin = new Thickness(3, 0, 3, 0), Padding = new Thickness(10, 4, 10, 4), FocusVisualStyle = KeyboardReach.Ring(6) };
        micButton.ToolTip = "Click to talk, click again to finish (or hold " + TalkKeys.Name(Prefs.TalkKey) + "): the words become a comment";
        micButton.ToolTipOpening += (_, _) => micButton.ToolTip = Prefs.TalkEnabled
            ? "Click to talk, click again to finish (or hold " + TalkKeys.Name(Prefs.TalkKey) + "): the words become a comment"
            : "Talk to annotate is off (Settings > General)";
        micButton.Click += (_, _) => talk?.Toggle();
        bar.Children.Add(micButton);
    }
    void ITalkView.Latched(bool on) { if (micButton is not null) micButton.Background = on ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x52, 0x4D)) : null; if (!on) micButton?.ClearValue(System.Windows.Controls.Control.BackgroundProperty); }
    void ITalkView.Language(string name) => badge.ToolTip = name;
    void ITalkView.ShowBadge() { badge.Reset(); badge.Visibility = Visibility.Visible; PlaceBadge(); }
    void ITalkView.HideBadge() => badge.Visibility = Visibility.Collapsed;
    void ITalkView.Level(float level) => badge.Push(level);
    void ITalkView.PlaceBadge() => PlaceBadge();
    private void PlaceBadge()
    {
        if (badge.Visibility != Visibility.Visible || Controller.TalkAnchor() is not { } anchor) return;
        var p = ToView(anchor.At);
        // After: the badge goes above the anchor at its x. Otherwise it goes 14 right of and 16
        // below the anchor.
        var x = anchor.After ? p.X : p.X + 14;
        var y = anchor.After ? p.Y - badge.Height - 6 : p.Y + 16;
        // The badge is kept 8 from every edge. If the view is narrower than the badge, Max(..., 8)
        // puts it at 8 rather than off the left: a width of 40 with a badge of 60 gives 8.
        x = Math.Min(Math.Max(x, 8), Math.Max(view.ActualWidth - badge.Width - 8, 8));
        y = Math.Min(Math.Max(y, 8), Math.Max(view.ActualHeight - badge.Height - 8, 8));
        // Rounded to whole units.
        System.Windows.Controls.Canvas.SetLeft(badge, Math.Round(x));
        System.Windows.Controls.Canvas.SetTop(badge, Math.Round(y));
    }
    public (bool Shown, Rect Position) BadgeForTest => (badge.Visibility == Visibility.Visible, new Rect(System.Windows.Controls.Canvas.GetLeft(badge), System.Windows.Controls.Canvas.GetTop(badge), badge.Width, badge.Height));

    /// <summary>A missing or arriving model gets a note; any other problem is a toast.</summary>
    void ITalkView.Problem(TalkProblem problem)
    {
        switch (problem.Kind)
        {
            case TalkProblem.Kinds.NeedsModel: OfferModel(); break;
            case TalkProblem.Kinds.GettingModel: ShowProgress(); break;
            // Any other problem closes an open note and shows a toast for 3.2 s.
            default: HideNote(); Toast(problem.Message(Prefs.TalkKey), lasting: 3.2); break;
        }
    }

    private const double NoteButtonPad = 14;   // the side padding of the buttons on a note

    /// <summary>Offers to download the speech model, saying what it is and where it comes from.</summary>
    private void OfferModel()
    {
        var model = Prefs.TalkModel;
        var download = new WpfButton { Content = "Download (" + model.SizeText + ")", Padding = new Thickness(NoteButtonPad, 5, NoteButtonPad, 5), Style = SettingsWindow.PillFor(SettingsWindow.Palette.DarkLook, true), Margin = new Thickness(0, 0, 8, 0) };
        var later = new WpfButton { Content = "Not now", Padding = new Thickness(NoteButtonPad, 5, NoteButtonPad, 5), Style = SettingsWindow.PillFor(SettingsWindow.Palette.DarkLook, false) };
        download.Click += (_, _) => { SpeechModel.Download(model); ShowProgress(); };
        later.Click += (_, _) => HideNote();
        Note("Talk to annotate turns your speech into text on this PC, so nothing you say is sent anywhere. It needs Whisper's speech model once: " + model.SizeText + ", downloaded from Hugging Face into your user folder.", download, later);
    }

    private void ShowProgress()
    {
        // Progress is read as a fraction and truncated: 0.457 gives 45.
        var progress = (int)(SpeechModel.Progress * 100);
        var stop = new WpfButton { Content = "Stop", Padding = new Thickness(NoteButtonPad, 5, NoteButtonPad, 5), Style = SettingsWindow.PillFor(SettingsWindow.Palette.DarkLook, false) };
        stop.Click += (_, _) => SpeechModel.Cancel();
        Note("Getting the speech model… " + progress + "% of " + Prefs.TalkModel.SizeText, stop);
    }

    /// <summary>Whatever happens to the download, the note should say it. Arrives off the main thread.</summary>
    private void ModelChanged() => Dispatcher.BeginInvoke(() =>
    {
        // With no note open, a finished download doesn't open one.
        if (talkNote is null) return;
        if (SpeechModel.Downloading is not null) { ShowProgress(); return; }
        if (SpeechModel.IsPresent(Prefs.TalkModel)) Note("Ready. Hold " + TalkKeys.Name(Prefs.TalkKey) + " and speak.");
        else if (SpeechModel.LastProblem is { } problem && problem != "stopped") Note("Could not get the speech model: " + problem + ". Hold " + TalkKeys.Name(Prefs.TalkKey) + " to try again.");
        else HideNote();
    });

    /// <summary>One note at a time, centred near the bottom of the page. With buttons it is asking something and stays; without, it goes away by itself.</summary>
    private void Note(string text, params WpfButton[] buttons)
    {
        // Any earlier note goes first, so only one note is ever shown.
        HideNote();
        if (editor.Parent is not System.Windows.Controls.Canvas page) return;
        var message = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.White, FontSize = 13, MaxWidth = 420 };
        var column = new StackPanel();
        column.Children.Add(message);
        if (buttons.Length > 0)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, CardInset, 0, 0) };
            foreach (var b in buttons) row.Children.Add(b);
            column.Children.Add(row);
        }
        talkNote = new Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(235, 28, 28, 30)), CornerRadius = new CornerRadius(CardInset), Padding = new Thickness(16, 12, 16, 12), Child = column };
        page.Children.Add(talkNote);
        // Measured with unlimited room to get its natural size, with the text capped at 420 wide,
        // before centring.
        talkNote.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        System.Windows.Controls.Canvas.SetLeft(talkNote, Math.Max(8, (view.ActualWidth - talkNote.DesiredSize.Width) / 2));
        // 24 above the bottom of the view, and never above 8 from the top.
        System.Windows.Controls.Canvas.SetTop(talkNote, Math.Max(8, view.ActualHeight - talkNote.DesiredSize.Height - 24));
        // Restarting the timer gives a replacing note its full time.
        if (buttons.Length == 0) { noteGone.Stop(); noteGone.Start(); }
        else noteGone.Stop();
    }
    private void HideNote()
    {
        if (talkNote?.Parent is System.Windows.Controls.Canvas p) p.Children.Remove(talkNote);
        // Cleared so ModelChanged treats the note as gone.
        talkNote = null;
    }
    public string? NoteForTest => ((talkNote?.Child as StackPanel)?.Children.OfType<TextBlock>().FirstOrDefault())?.Text;

    /// <summary>The bar's theme: the window's own.</summary>
    private Theme BarTheme => theme;
}
