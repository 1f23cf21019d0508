/*
 * Builds a WPF card for one shared shot: a comment thread with a follow bell and tracking pickers,
 * or, for feedback projects, a reply thread whose status only an admin sets. The constructor lays
 * out a fixed stack of body, error line, mention suggestions, reply box with an overlaid hint, a
 * keys line and a foot. Rebuild empties and refills body and foot from Sharing.Store each time it
 * runs. Sending, status and assignee changes, following and deleting all pass through Run, which
 * clears the error, awaits the store, rebuilds on success and shows a message on known failures.
 * Lines walks the built controls to produce the words a reader would hear.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using TormeTec.App.Canvas;
using TormeTec.Core;
using static TormeTec.Core.SharedProjects;
using static TormeTec.Core.SharedWork;
using Buttons = System.Windows.Controls.Button;
using Keyboard = System.Windows.Input.Keyboard;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using Key = System.Windows.Input.Key;

namespace TormeTec.App.Projects.Shared;

/// <summary>
/// A Border whose single child is the stacked layout built in the constructor; everything shown is
/// recreated from the store rather than kept as separate state.
/// </summary>
internal sealed class DiscussionCard : Border
{
    /// <summary>
    /// Replaced by Apply. Brushes made from it are fixed into controls at build time, which is why
    /// a theme change must rebuild.
    /// </summary>
    Theme theme;
    /// <summary>
    /// Body and suggestions are cleared and refilled on every Rebuild or keystroke; nothing else
    /// holds references to their children.
    /// </summary>
    readonly StackPanel body = new(), suggestions = new() { Margin = new Thickness(0, 0, 0, 6) };
    readonly TextBlock error = new() { FontSize = 11.5, Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    readonly TextBox reply = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLines = 6, MinLines = 1, FontSize = 12.5, Padding = new Thickness(6, 4, 6, 4), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly TextBlock hint = new() { Text = "Write a comment…", FontSize = 12.5, IsHitTestVisible = false, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(9, 5, 9, 5) };
    readonly TextBlock keys = new() { Text = "Enter sends. Shift+Enter starts a new line.", FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 4, 0, 0) };
    readonly StackPanel foot = new();
    /// <summary>
    /// Guards Send against a second Enter while the first post is still awaited, so one comment is
    /// not posted twice.
    /// </summary>
    bool sending;

    /// <summary>
    /// The key into Store.Entries and the argument passed to every store call this card makes.
    /// </summary>
    public string Entry { get; }

    /// The least width of a dropdown, so the longest status fits.
    public const double MinPicker = 96;

    public DiscussionCard(string entry, Theme theme)
    {
        Entry = entry;
        this.theme = theme;
        Padding = new Thickness(12);
        Margin = new Thickness(0, 0, 0, 10);
        Paint();
        // PreviewKeyDown runs before the TextBox handles the key, so marking Enter handled keeps
        // AcceptsReturn from inserting a line break.
        reply.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is not Key.Enter and not Key.Return) return;
            // Shift held means a new line, the way every comment box runs.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
            e.Handled = true;
            // The send task is discarded here; failures surface through the error line that Run
            // sets.
            _ = Send();
        };
        reply.TextChanged += (_, _) =>
        {
            // The hint sits in the same grid cell on top of the box and ignores hit testing, so
            // clicks reach the box and it shows only while the text is empty.
            hint.Visibility = reply.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Each edit re-reads the text for a mention in progress.
            ShowSuggestions();
        };
        AutomationProperties.SetName(reply, "Comment");
        // Child order is the vertical order on screen; the Grid stacks hint over reply in one
        // cell.
        Child = new StackPanel { Children = { body, error, suggestions, new Grid { Children = { reply, hint } }, keys, foot } };
        // With no store or no matching project, Rebuild leaves body and foot empty.
        Rebuild();
        // Marked read once the card is up.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            () => Sharing.Store?.MarkRead(entry));
    }

    /// The card is a surface above the panel it sits on.
    void Paint()
    {
        // Applies the card surface; hint and keys brushes follow because they are not rebuilt by
        // Rebuild.
        SidebarLook.Card(this, theme, false);
        hint.Foreground = new SolidColorBrush(theme.Secondary);
        keys.Foreground = new SolidColorBrush(theme.Tertiary);
    }

    public void Apply(Theme t)
    {
        // Only a different Theme object triggers work; passing the same instance again skips the
        // repaint and rebuild.
        if (ReferenceEquals(t, theme)) return;
        theme = t;
        Paint();
        // Rebuild is needed because every row captured brushes from the old theme when it was
        // built.
        Rebuild();
    }

    /// The project this shot travels with, or null when it can't show anything.
    SharedProjects? Store => Sharing.Store;
    /// <summary>
    /// Null when the store is absent, the entry is unknown, or the entry's project cannot be found.
    /// </summary>
    Project? Project => Store?.Entries.GetValueOrDefault(Entry) is { } e ? Store!.ProjectById(e.Project) : null;

    /// <summary>
    /// Both return a new brush on each read, so every control gets its own.
    /// </summary>
    Brush Secondary => new SolidColorBrush(theme.Secondary);
    Brush Label => new SolidColorBrush(theme.Label);

    public void Rebuild()
    {
        // Clearing happens before the early return, so a card whose store or project has vanished
        // goes blank instead of keeping stale rows.
        body.Children.Clear();
        foot.Children.Clear();
        if (Store is not { } store || Project is not { } p) return;
        keys.Visibility = Visibility.Visible;

        // Feedback projects take a separate layout and skip the bell and tracking rows.
        if (p.IsFeedback) { FeedbackBody(store, p); ShowSuggestions(); return; }

        // Heading with the bell, which follows this shot's comments.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Read once per build; the bell's label, tooltip and name reflect this value until the
        // next Rebuild, which ToggleBell triggers through Run.
        var on = store.Follows(Entry);
        var bell = new ToggleButton { IsChecked = on, VerticalAlignment = VerticalAlignment.Center, Style = (System.Windows.Style)SettingsWindow.ChoiceLooksFor(Look)["Toggle"],
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = {
                // An unticked checkbox would sit as an empty box, so the mark
                // stays in the drawing and only changes colour with the state.
                new TextBlock { Text = "\uEA8F", FontFamily = Theme.Icons, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 4, 0) },
                new TextBlock { Text = on ? "Following" : "Follow", VerticalAlignment = VerticalAlignment.Center },
            } },
            ToolTip = on ? "You get a notification when someone comments on this shot. Click to stop." : "Click to get a notification when someone comments on this shot.",
        };
        AutomationProperties.SetName(bell, on ? "Following: stop notifications for this shot" : "Follow this shot");
        bell.Click += (_, _) => ToggleBell();
        // Docked right before the heading text is added, so the text, as the last child, fills the
        // remaining width.
        DockPanel.SetDock(bell, Dock.Right);
        head.Children.Add(bell);
        head.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = {
            new TextBlock { Text = "\uE8F2", FontFamily = Theme.Icons, FontSize = 13, Foreground = Secondary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 6, 0) },
            new TextBlock { Text = "Comments", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Label, VerticalAlignment = VerticalAlignment.Center },
        } });
        body.Children.Add(head);
        body.Children.Add(new TextBlock { Text = "About this shot. Everyone in " + p.Name + " sees them.", FontSize = 11.5, Foreground = Secondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

        // Each comment becomes one row; the empty-state box appears only when there are none.
        var all = store.CommentsOf(Entry);
        if (all.Count == 0)
        {
            body.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(9, 128, 128, 128)), CornerRadius = new CornerRadius(10), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 10), Child = new StackPanel { Children = {
                new TextBlock { Text = "No comments yet", FontSize = 12, FontWeight = FontWeights.Medium, Foreground = Label, Margin = new Thickness(0, 0, 0, 3) },
                new TextBlock { Text = "Ask a question or say what’s wrong. Type @ and a name to tell someone.", FontSize = 12, Foreground = Secondary, TextWrapping = TextWrapping.Wrap },
            } } });
        }
        foreach (var c in all) body.Children.Add(CommentRow(store, p, c));
        // The hint and the box's accessible name switch from starting a thread to replying once at
        // least one comment exists.
        hint.Text = all.Count == 0 ? "Write a comment…" : "Reply…";
        AutomationProperties.SetName(reply, all.Count == 0 ? "Write a comment" : "Reply");

        // Tracking: where the shot stands and who works on it.
        foot.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(theme.RowStroke), Margin = new Thickness(0, 10, 0, 7) });
        // A transparent background makes the whole text area hit-testable, so the tooltip shows
        // anywhere over it rather than only over the glyphs.
        foot.Children.Add(new TextBlock { Text = "Tracking", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Label,
            Margin = new Thickness(0, 0, 0, 4), ToolTip = "Where this shot stands and who works on it. Everyone in " + p.Name + " sees it.", Background = Brushes.Transparent });
        foot.Children.Add(WorkRows(store, p));

        ShowSuggestions();
    }

    /// Feedback reads as a thread back to the sender, with a status that
    /// only an admin changes.
    void FeedbackBody(SharedProjects store, Project p)
    {
        // False when the project carries no feedback data at all.
        var admin = p.Feedback?.Admin == true;
        var by = store.ByOf(Entry);
        // For example, a shot by someone else named in ByOf gives their first name, your own gives
        // "you", and none gives "the sender".
        var who = by == null ? "the sender" : by.You ? "you" : by.FirstName;

        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6), Children = {
            new TextBlock { Text = "\uE8F2", FontFamily = Theme.Icons, FontSize = 13, Foreground = Secondary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 6, 0) },
            new TextBlock { Text = "Replies", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Label, VerticalAlignment = VerticalAlignment.Center },
        } });
        // A name is passed only when an admin reads another person's feedback; otherwise null.
        body.Children.Add(new TextBlock
        {
            Text = FeedbackWords.RepliesLine(admin, admin && by != null && !by.You ? who : null), FontSize = 11.5, Foreground = Secondary,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
        });

        var all = store.CommentsOf(Entry);
        if (all.Count == 0)
            // Saying "No comments" back to someone who wrote a shot would make
            // the thing look like it never went anywhere.
            body.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(9, 128, 128, 128)), CornerRadius = new CornerRadius(10), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 10), Child = new StackPanel { Children = {
                new TextBlock { Text = FeedbackWords.NoRepliesTitle(admin), FontSize = 12, FontWeight = FontWeights.Medium, Foreground = Label, Margin = new Thickness(0, 0, 0, 3), TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = FeedbackWords.NoRepliesBody(admin, who), FontSize = 12, Foreground = Secondary, TextWrapping = TextWrapping.Wrap },
            } } });
        foreach (var c in all) body.Children.Add(CommentRow(store, p, c));

        // The pattern fails on a null sender, so an admin with no known sender gets the same hint
        // as a non-admin.
        hint.Text = FeedbackWords.ReplyHint(admin && by is { You: false }, who);
        // Trailing ellipsis characters are dropped for screen readers, so "Reply…" is announced as
        // "Reply".
        AutomationProperties.SetName(reply, hint.Text.TrimEnd('…'));

        // An admin sets the status. The sender sees it once it has moved
        // past New.
        var work = store.WorkOf(Entry) ?? new SharedWork.Shot(Status.New, null, null);
        if (admin)
        {
            foot.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(theme.RowStroke), Margin = new Thickness(0, 10, 0, 7) });
            var dot = new Border
            {
                Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5), Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = SharedWords.Outlined(work.Status) ? Brushes.Transparent : Rgb(SharedWords.Rgb(work.Status)),
                BorderBrush = Rgb(SharedWords.Rgb(work.Status)),
                BorderThickness = new Thickness(SharedWords.Outlined(work.Status) ? 1.6 : 0),
            };
            // The admin's picker is always enabled; each item's action calls SetStatus with its
            // own status.
            var box = Picker(SharedWords.Statuses.Select(st => (SharedWork.Title(st), st == work.Status,
                (System.Action)(() => SetStatus(st)))).ToList(), true, "Where this shot stands. The sender sees it.");
            AutomationProperties.SetName(box, "Status: " + SharedWork.Title(work.Status));
            var rows = new TrackRows();
            rows.Children.Add(new TextBlock { Text = "Status", FontSize = 12, Foreground = Secondary, Margin = new Thickness(0, 3, 10, 3) });
            rows.Children.Add(Beside(dot, box));
            foot.Children.Add(rows);
        }
        else if (work.Status != Status.New)
        {
            // Non-admins get read-only text, and only once the status has moved past New.
            foot.Children.Add(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Inlines =
            {
                new Run("Status  ") { Foreground = Secondary },
                new Run(SharedWork.Title(work.Status)) { Foreground = Label, FontWeight = FontWeights.SemiBold },
            } });
        }

        // Marked viewed and opened once it is on screen.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Queued at background priority on every feedback Rebuild, not only the first, so each
            // refresh reports the shot as viewed and opened again.
            store.Viewed(Entry);
            store.FeedbackOpened(Entry);
        });
    }

    /// <summary>
    /// Picks the settings palette that matches the theme, used for the bell style and the picker
    /// styles.
    /// </summary>
    SettingsWindow.Palette Look => theme.Dark ? SettingsWindow.Palette.DarkLook : SettingsWindow.Palette.LightLook;

    /// Who added the shot, where it stands and who it is assigned to. Only
    /// the roles that may edit can change them.
    UIElement WorkRows(SharedProjects store, Project p)
    {
        var work = store.WorkOf(Entry) ?? new SharedWork.Shot(Status.New, null, null);
        // Only owners and contributors get enabled pickers; other roles see the same values
        // disabled, with a tooltip that still shows.
        var can = p.Role is SharedMerge.Role.Owner or SharedMerge.Role.Contributor;
        var grid = new TrackRows { Margin = new Thickness(0, 0, 0, 6) };
        TextBlock Caption(string t) => new() { Text = t, FontSize = 12, Foreground = Secondary, Margin = new Thickness(0, 3, 10, 3) };

        var by = store.ByOf(Entry);
        // The Added by row appears only when the store knows who added the shot.
        if (by != null)
        {
            grid.Children.Add(Caption("Added by"));
            var added = Face(by.Acct, by.Name, by.Email, 16);
            added.Margin = new Thickness(0, 0, 5, 0);
            grid.Children.Add(new WrapPanel { VerticalAlignment = VerticalAlignment.Center, Children = {
                added,
                new TextBlock { Text = by.You ? "You" : by.FirstName, FontSize = 12, Foreground = Label, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
            } });
        }

        grid.Children.Add(Caption("Status"));
        // Outlined statuses draw a ring with a transparent fill and a 1.6 border; the rest draw a
        // solid dot with no border.
        var dot = new Border
        {
            Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5), Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = SharedWords.Outlined(work.Status) ? Brushes.Transparent : Rgb(SharedWords.Rgb(work.Status)),
            BorderBrush = Rgb(SharedWords.Rgb(work.Status)),
            BorderThickness = new Thickness(SharedWords.Outlined(work.Status) ? 1.6 : 0),
        };
        var status = Picker(SharedWords.Statuses.Select(s => (SharedWork.Title(s), s == work.Status,
            (System.Action)(() => SetStatus(s)))).ToList(), can, can ? "Where this shot stands: New, In progress, Needs you, Fixed, Done or Won’t fix" : "Contributors change the status");
        AutomationProperties.SetName(status, "Status: " + SharedWork.Title(work.Status));
        grid.Children.Add(Beside(dot, status));

        grid.Children.Add(Caption("Assigned to"));
        // Null when nobody is assigned or the assignee is not among the members; either way
        // "Nobody" is the chosen item and no face is shown.
        var held = work.Assignee == null ? null : p.Members.FirstOrDefault(m => m.Acct == work.Assignee);
        var face = held == null ? null : Face(held.Acct, held.Name, held.Email, 16);
        if (face != null) face.Margin = new Thickness(0, 0, 6, 0);
        // "Nobody" is always the first item and assigns an empty account; members follow in their
        // stored order.
        var pick = Picker(new List<(string, bool, System.Action)>
        {
            ("Nobody", held == null, () => Assign("")),
        }.Concat(p.Members.Select(m => (m.ShownName + (m.You ? " (you)" : ""), m.Acct == work.Assignee,
            (System.Action)(() => Assign(m.Acct))))).ToList(), can, can ? "Who works on it. They get a notification." : "Who works on it");
        AutomationProperties.SetName(pick, "Assigned to: " + (held == null ? "Nobody" : held.ShownName));
        // Face may be null here; Beside then adds only the dropdown.
        grid.Children.Add(Beside(face, pick));

        return grid;
    }

    static Border Face(string acct, string? name, string? email, double size)
    {
        var face = ProjectStrip.PersonFace(acct, name, email, size, 0, null);
        // Tagged so Lines skips the picture; its name is in the text beside it.
        face.Tag = "face";
        return face;
    }

    /// <summary>
    /// Splits a 0xRRGGBB value; for example 0x3366CC gives red 0x33, green 0x66 and blue 0xCC, and
    /// any bits above the low 24 are dropped by the byte casts.
    /// </summary>
    static SolidColorBrush Rgb(uint rgb) => new(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    /// A dropdown in the settings look. Each item carries its label, whether
    /// it is the current choice, and what picking it does.
    ComboBox Picker(List<(string label, bool chosen, System.Action apply)> items, bool can, string tip)
    {
        // The width is kept between MinPicker and 220, and a disabled box still shows its tooltip.
        var box = new ComboBox
        {
            Style = SettingsWindow.InputStyleFor(Look, typeof(ComboBox)),
            ItemContainerStyle = SettingsWindow.InputStyleFor(Look, typeof(ComboBoxItem)),
            FontSize = 12,
            IsEnabled = can, ToolTip = tip, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = MinPicker, MaxWidth = 220,
        };
        foreach (var (label, _, _) in items)
            box.Items.Add(new ComboBoxItem { Content = label, FontSize = 12 });
        // FindIndex gives -1 when no item is marked chosen, which leaves the box with no
        // selection.
        box.SelectedIndex = items.FindIndex(i => i.chosen);
        // The handler is attached after the initial selection is set, so building the box never
        // fires an action.
        box.SelectionChanged += (_, _) =>
        {
            // Choosing the current item again does nothing. A real change runs its action, whose
            // Run rebuilds and replaces this box.
            if (box.SelectedIndex >= 0 && !items[box.SelectedIndex].chosen)
                items[box.SelectedIndex].apply();
        };
        // Lets read-only users see the tooltip explaining why the box is disabled.
        ToolTipService.SetShowOnDisabled(box, true);
        return box;
    }

    /// A picture, a face or a status dot, docked left of its dropdown.
    static DockPanel Beside(FrameworkElement? picture, ComboBox box)
    {
        // The dropdown, added last, fills what the picture leaves.
        var row = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
        if (picture != null) { picture.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(picture, Dock.Left); row.Children.Add(picture); }
        row.Children.Add(box);
        return row;
    }

    UIElement CommentRow(SharedProjects store, Project p, Comment c)
    {
        // An unknown author still gets a row, with "?" for the face and "Someone" as the name.
        var who = store.Person(c.By, p.Id);
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var face = Face(c.By, who?.Name ?? "?", who?.Email ?? "", 22);
        face.VerticalAlignment = VerticalAlignment.Top;
        face.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(face, Dock.Left);
        row.Children.Add(face);
        var col = new StackPanel();
        var head = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // On feedback the team answers under its shown name.
        var shown = who == null ? "Someone" : p.IsFeedback && who.Acct == SharedProjects.FeedbackTeam ? who.ShownName : who.FirstName;
        head.Inlines.Add(new Run(shown) { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Label });
        // The age is worked out against the current UTC time at build time and does not change
        // until the next Rebuild.
        head.Inlines.Add(new Run("  " + SharedWords.Ago(c.At, DateTime.UtcNow)) { FontSize = 11, Foreground = Secondary });
        col.Children.Add(head);
        col.Children.Add(Styled(c.Text));
        row.Children.Add(col);
        // The delete menu appears only on your own comments, or on every comment when you own the
        // project; with no known You, only owners get it.
        if (c.By == p.You?.Acct || p.Role == SharedMerge.Role.Owner)
        {
            var del = new System.Windows.Controls.MenuItem { Header = "Delete Comment" };
            var id = c.Id;
            // On success Run rebuilds without the comment; on failure the row stays and the
            // message shows.
            del.Click += (_, _) => _ = Run(() => store.DeleteComment(Entry, id), "Couldn’t delete it. Try again.");
            row.ContextMenu = StripMenu.Dress(new System.Windows.Controls.ContextMenu { Items = { del } });
        }
        return row;
    }

    /// Mentions drawn in the accent.
    TextBlock Styled(string text)
    {
        var t = new TextBlock { FontSize = 12.5, Foreground = Label, TextWrapping = TextWrapping.Wrap };
        // Index just past the last piece written, plain or highlighted.
        var at = 0;
        // Relies on runs arriving in ascending, non-overlapping order. For "hi @ana ok" with a run
        // at 3, length 4, this writes "hi ", then "@ana" in the accent, sets at to 7, and the tail
        // adds " ok".
        foreach (var (s, l) in SharedWords.MentionRuns(text))
        {
            if (s > at) t.Inlines.Add(new Run(text[at..s]));
            t.Inlines.Add(new Run(text.Substring(s, l)) { Foreground = new SolidColorBrush(theme.Accent), FontWeight = FontWeights.SemiBold });
            at = s + l;
        }
        if (at < text.Length) t.Inlines.Add(new Run(text[at..]));
        return t;
    }

    /// Offers the people you can still mention while you are typing one.
    void ShowSuggestions()
    {
        // Rebuilt from nothing on every text change and every Rebuild.
        suggestions.Children.Clear();
        if (Store is not { } store || Project is not { } p) return;
        // The offered people depend on the current text, the people who may be mentioned on this
        // entry, and your own account.
        foreach (var person in SharedWords.Suggestions(reply.Text, store.MentionPeople(Entry), p.You?.Acct))
        {
            var face = Face(person.Acct, person.Name, person.Email, 16);
            face.Margin = new Thickness(0, 0, 6, 0);
            var row = new Buttons
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Left,
                FocusVisualStyle = KeyboardReach.Ring(6), Padding = new Thickness(4, 2, 4, 2),
                Template = Sidebar.HoverTemplate(),
                Content = new WrapPanel { Children = {
                    face,
                    new TextBlock { Text = person.Name.Length == 0 ? person.Email : person.Name, FontSize = 12, Foreground = Label, Margin = new Thickness(0, 0, 6, 0) },
                    new TextBlock { Text = "@" + person.Handle, FontSize = 11, Foreground = Secondary },
                } },
            };
            var picked = person;
            row.Click += (_, _) =>
            {
                // Complete rewrites the whole text; the caret goes to the end so typing continues
                // after the name, and focus returns from the button.
                reply.Text = SharedWork.Complete(reply.Text, picked);
                reply.CaretIndex = reply.Text.Length;
                reply.Focus();
            };
            suggestions.Children.Add(row);
        }
    }

    void Fail(string? text)
    {
        // A null text both clears the message and collapses the line.
        error.Text = text ?? "";
        error.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// Runs an action, refreshes, and says why when it comes back as an answer.
    async System.Threading.Tasks.Task<bool> Run(Func<System.Threading.Tasks.Task> work, string failed)
    {
        // Any earlier message is cleared before trying again.
        Fail(null);
        try
        {
            await work();
            // The card is redrawn from the store only on success; after a failure the controls
            // stay as they were.
            Rebuild();
            return true;
        }
        catch (ProjectsFailure f) { Fail(f.Text); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Fail(failed); }
        // Only ProjectsFailure, HttpRequestException and TaskCanceledException are turned into a
        // message and false; other exceptions are not caught here.
        return false;
    }

    // What the card's controls do, callable from outside.
    public string Reply { get => reply.Text; set => reply.Text = value; }

    public async System.Threading.Tasks.Task<bool> Send()
    {
        // Whitespace-only input trims to empty and is not sent.
        var text = reply.Text.Trim();
        // Returns false without doing anything when empty, already sending, or without a store.
        if (text.Length == 0 || sending || Store is not { } store) return false;
        sending = true;
        // The box is disabled for the duration, and finally re-enables it even when the post
        // fails.
        reply.IsEnabled = false;
        try
        {
            // On failure the typed text stays in the box so it can be sent again.
            if (!await Run(() => store.AddComment(Entry, text, null), "Not sent. Try again.")) return false;
            // Cleared only after the rebuild; this fires TextChanged, which restores the hint and
            // empties the suggestions.
            reply.Text = "";
            return true;
        }
        finally
        {
            sending = false;
            reply.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sends the new status with a null in the assignee slot.
    /// </summary>
    public System.Threading.Tasks.Task<bool> SetStatus(Status s) =>
        Store is not { } store ? System.Threading.Tasks.Task.FromResult(false)
            : Run(() => store.SetStatus(Entry, s, null), "Not changed. Try again.");

    /// <summary>
    /// The same store call as SetStatus, with a null status and the chosen account.
    /// </summary>
    public System.Threading.Tasks.Task<bool> Assign(string acct) =>
        Store is not { } store ? System.Threading.Tasks.Task.FromResult(false)
            : Run(() => store.SetStatus(Entry, null, acct), "Not changed. Try again.");

    /// Turns notifications for this shot's comments on or off.
    public System.Threading.Tasks.Task<bool> ToggleBell()
    {
        if (Store is not { } store || Project is not { } p)
            return System.Threading.Tasks.Task.FromResult(false);
        // The target state is the opposite of what the store reports right now, not what the bell
        // button shows.
        var on = !store.Follows(Entry);
        return Run(() => store.Follow(p.Id, null, Entry, true, on, null), "Couldn’t change that. Try again.");
    }

    /// What the panel is showing, as the words that would be read aloud.
    public List<string> Lines()
    {
        // Collected in the order the walk visits the controls.
        var out_ = new List<string>();
        void Walk(DependencyObject d)
        {
            // Mentions put highlighted pieces inside one text block, so reading
            // the block's own text would say the name twice. Its pieces say it
            // once, and an icon left there would read as a word. A picker
            // reads as its chosen item.
            if (d is TextBlock text)
            {
                // A block built from runs is read by joining the run texts, so a highlighted
                // mention is read once, not twice.
                var all = text.Inlines.Count > 0
                    ? string.Concat(text.Inlines.OfType<Run>().Select(r => r.Text))
                    : text.Text;
                // Empty text and icon-font glyphs are left out.
                if (all.Length > 0 && text.FontFamily != Theme.Icons) out_.Add(all);
                return;
            }
            // A dropdown reads as its selected label only.
            if (d is ComboBox cb && cb.SelectedItem is ComboBoxItem item && item.Content is string picked)
            { out_.Add(picked); return; }
            // Text boxes, and dropdowns with no selected label, add nothing, and their insides are
            // not walked.
            if (d is TextBox or ComboBox) return;
            // A face's name is in the text beside it, so it is not read twice.
            if (d is FrameworkElement f && f.Tag as string is "face") return;
            // Walks logical children, so it follows the controls this card built rather than their
            // templates.
            foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>()) Walk(child);
        }
        // Body, foot, error, then suggestions, which is not the order they appear on screen.
        Walk(body);
        Walk(foot);
        if (error.Visibility == Visibility.Visible) out_.Add(error.Text);
        Walk(suggestions);
        return out_;
    }

    /// <summary>
    /// Lets outside code read the current hint and keys text without reaching into the controls.
    /// </summary>
    public string Placeholder => hint.Text;
    public string KeysLine => keys.Text;
    /// <summary>
    /// Asks the store live, so it can differ from the bell's drawn state until the next Rebuild.
    /// </summary>
    public bool BellOn => Store?.Follows(Entry) == true;
}
