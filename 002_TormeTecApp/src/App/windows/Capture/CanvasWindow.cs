/*
 * Helpers for the capture canvas window. They refresh the send, submit and open-after controls,
 * attach a diamond pointer to a popup card, route dropped PDFs apart from other files, place the
 * device switcher beside or under the rail title, and react to sync, archive, sharing and plan
 * events. Handlers subscribed to the static Syncing, Sharing, ShelfStore and Planning events are
 * removed again in Closed handlers. Several methods queue their work on the window's Dispatcher
 * instead of running it in place. The static tables hold shortcut rows, size names and tour text,
 * and the ForTest members expose internal state to tests.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TormeTec.App.Sync;
using TormeTec.Core;
using TormeTec.App.Plans;
using TormeTec.App.Capture;
using TormeTec.App.Share;
using TormeTec.App.Projects.Shared;
using static TormeTec.Core.Shelves;
using TormeTec.App.History;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow : Window, TormeTec.App.Talk.ITalkView
{
    /// <summary>
    /// Reads the current ClaudeSend.ImmediateSubmit flag into the switch and its label, then
    /// repaints, so the switch shows the stored setting rather than whatever the user last clicked.
    /// </summary>
    private void RefreshImmediateSubmit()
    {
        submitSwitch.IsChecked = ClaudeSend.ImmediateSubmit;
        submitText.Text = SubmitText;
        PaintImmediateSubmit();
    }

    /// <summary>
    /// Queues the refresh instead of calling it, so the button is redrawn later on the window's
    /// dispatcher, after the caller returns.
    /// </summary>
    private void RefreshSendButtonSoon()
    {
        Dispatcher.BeginInvoke((Action)RefreshSendButton);
    }

    /// <summary>
    /// Refreshes only when the arriving icon's origin equals the origin of the current send site's
    /// address. A null SendSite or any other origin is ignored.
    /// </summary>
    private void FaviconArrived(string origin)
    {
        if (SendSite is { } site && Favicon.Origin(site.Address) == origin)
            Dispatcher.BeginInvoke((Action)RefreshSendButton);
    }

    /// <summary>
    /// The choice and the terminal window are both stored before RefreshSendButton runs, because
    /// the refresh reads the new state.
    /// </summary>
    private void ChooseSendTo(SendTo choice, TerminalWindows.Window? window = null)
    {
        Paste.Choice = choice;
        TerminalWindows.Pick(window);
        RefreshSendButton();
    }

    private void RefreshOpenAfter()
    {
        openAfterSwitch.IsChecked = CaptureSession.OpenAfter;
        openAfterText.Text = CaptureSession.OpenAfter ? OpenAfterOnText : OpenAfterOffText;
        PaintOpenAfter();
    }

    /// <summary>
    /// Builds a 16-pixel square rotated 45 degrees into a diamond whose outer half pokes past the
    /// card's edge, forming a speech-bubble pointer. If above is set it wins over below. Otherwise
    /// below puts the pointer on the top edge, and neither puts it on the left edge.
    /// </summary>
    private static System.Windows.FrameworkElement WithPointer(
        System.Windows.Controls.Border card,
        System.Windows.UIElement target, bool below, bool above = false)
    {
        const double S = 16;
        var pointer = new System.Windows.Controls.Border
        {
            Width = S,
            Height = S,
            CornerRadius = new System.Windows.CornerRadius(3),
            Background = card.Background,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new System.Windows.Media.RotateTransform(45),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        // The pointer side gets an 18 margin and the others get 8, leaving room for the
        // half-diamond that sticks out.
        card.Margin = above ? new System.Windows.Thickness(8, 8, 8, 18)
            : below ? new System.Windows.Thickness(8, 18, 8, 8)
            : new System.Windows.Thickness(18, 8, 8, 8);
        // The card is measured at unlimited size so DesiredSize is known before layout.
        // DesiredSize includes the margin, so the margin is subtracted to get the card's own
        // height.
        card.Measure(new System.Windows.Size(double.PositiveInfinity,
            double.PositiveInfinity));
        var cardHeight = card.DesiredSize.Height - card.Margin.Top - card.Margin.Bottom;
        if (above)
        {
            var cardWidth = card.DesiredSize.Width - card.Margin.Left - card.Margin.Right;
            // The pointer is centred under the card and straddles its bottom edge. For example,
            // with cardHeight 60 its top is 8 + 60 - 8 - 1 = 59.
            pointer.Margin = new System.Windows.Thickness(
                card.Margin.Left + cardWidth / 2 - S / 2,
                card.Margin.Top + cardHeight - S / 2 - 1, 0, 0);
            // The pointer is added before the card, so the card draws over the diamond's inner
            // half and only the tip shows.
            return new System.Windows.Controls.Grid { Children = { pointer, card } };
        }
        // t is the pointer's offset along the edge it sits on. For below, it is half the target's
        // width clamped to 36..120: a 100-wide target gives 50, and a target that is not a
        // FrameworkElement gives 24, which is raised to 36. For the side, it is half the card
        // height, at least 36.
        var t = below ? Math.Clamp((target as System.Windows.FrameworkElement)?.ActualWidth / 2 ?? 24, 36, 120) : Math.Max(36, cardHeight / 2);
        // For below with t = 50, the pointer sits at left 8 + 50 - 8 = 50 and top 18 - 8 + 1 = 11,
        // crossing the card's top edge at 18.
        pointer.Margin = below
            ? new System.Windows.Thickness(card.Margin.Left + t - S / 2,
                card.Margin.Top - S / 2 + 1, 0, 0)
            : new System.Windows.Thickness(card.Margin.Left - S / 2 + 1,
                card.Margin.Top + t - S / 2, 0, 0);
        return new System.Windows.Controls.Grid { Children = { pointer, card } };
    }

    /// <summary>
    /// Uses the tunnelling Preview drag events, so the hint reacts before child elements handle the
    /// drag. Leaving hides the hint with false, and dropping hides it with true.
    /// </summary>
    private void SetUpPdfHint()
    {
        void Over(object _, DragEventArgs e)
        {
            if (Pdf.PdfDropHint.Carried(e.Data) is { } hint)
                Pdf.PdfDropHint.Show(this, hint);
        }
        PreviewDragEnter += Over;
        PreviewDragOver += Over;
        PreviewDragLeave += (_, _) => Pdf.PdfDropHint.Hide(false);
        PreviewDrop += (_, _) => Pdf.PdfDropHint.Hide(true);
    }

    private void DropWithPdfs(string[] files)
    {
        // Except is a set operation, so duplicate non-PDF paths collapse to one. The non-PDF files
        // are dropped first, and only then are the user asked about the PDFs.
        var pdfs = Pdf.PdfImport.Pdfs(files);
        var rest = files.Except(pdfs).ToList();
        if (rest.Count > 0) DropFiles(rest);
        if (pdfs.Count > 0) Pdf.PdfImport.Ask(pdfs, over: this);
    }

    internal bool TourRingShownForTest => TourRing.Shown;

    /// <summary>Whether the first tour stop's ring is breathing, for the UI contract test.</summary>
    internal bool TourRingPulsingForTest => TourRing.Pulsing;

    /// <summary>
    /// Counts adorners on the window's content element. The result is 0 when the content is not a
    /// UIElement or has no adorner layer.
    /// </summary>
    internal int TourVeilsForTest => (Content as System.Windows.UIElement) is { } canvas
        ? System.Windows.Documents.AdornerLayer.GetAdornerLayer(canvas)
            ?.GetAdorners(canvas)?.Length ?? 0
        : 0;

    internal System.Windows.Media.Color PixelForTest(System.Windows.Point at)
    {
        // Renders the whole window at 96 DPI. The requested point is clamped into the bitmap, so
        // points outside the window read the nearest edge pixel.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(ActualWidth), (int)Math.Ceiling(ActualHeight),
            96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(this);
        var pixel = new byte[4];
        bitmap.CopyPixels(new System.Windows.Int32Rect((int)Math.Clamp(at.X, 0, bitmap.PixelWidth - 1),
            (int)Math.Clamp(at.Y, 0, bitmap.PixelHeight - 1), 1, 1), pixel, 4, 0);
        // Pbgra32 stores bytes as blue, green, red, alpha with colour premultiplied by alpha,
        // hence the reversed indices.
        return System.Windows.Media.Color.FromArgb(pixel[3], pixel[2], pixel[1], pixel[0]);
    }

    private System.Windows.FrameworkElement TitleRow()
    {
        var row = railTitleRow;
        row.Margin = new System.Windows.Thickness(16, 12, 8, 6);
        railTitle.Margin = new System.Windows.Thickness(0);
        devices.Margin = new System.Windows.Thickness(8, 0, 0, 0);
        devices.VerticalAlignment = VerticalAlignment.Center;
        System.Windows.Controls.DockPanel.SetDock(devices,
            System.Windows.Controls.Dock.Right);
        // The switcher is added before the title so it takes its docked edge first and the title
        // uses the space that remains.
        row.Children.Add(devices);
        row.Children.Add(railTitle);
        row.SizeChanged += (_, _) => PlaceDevices();
        devices.Chose += () =>
        {
            PlaceDevices();
            rail.Reload(EntryId);
        };
        // Each of these static-event subscriptions has a matching removal in Closed, so the static
        // events do not keep calling a closed window. Any handler added here needs a removal there
        // too. Syncing.Changed carries two handlers.
        Syncing.DevicesChanged += OnDevicesChanged;
        Syncing.Changed += OnSyncChanged;
        Syncing.Changed += OnDevicesSeen;
        Syncing.ArchivedElsewhere += OnArchivedElsewhere;
        Closed += (_, _) =>
        {
            Syncing.DevicesChanged -= OnDevicesChanged;
            Syncing.Changed -= OnSyncChanged;
            Syncing.Changed -= OnDevicesSeen;
            Syncing.ArchivedElsewhere -= OnArchivedElsewhere;
        };
        return row;
    }

    /// <summary>Another thread safe door into this window's UI thread work.</summary>
    private void OnUi(Action a)
    {
        // Runs inline on the UI thread. Otherwise it queues asynchronously, so the action may run
        // after OnUi returns.
        if (Dispatcher.CheckAccess()) a();
        else Dispatcher.BeginInvoke(a);
    }

    private void DevicesSeen()
    {
        // Compares the switcher's shown state before and after the reload, and re-places it only
        // when that state changed.
        var before = devices.ShownForTest;
        devices.Reload();
        if (before != devices.ShownForTest) PlaceDevices();
    }

    private void PlaceDevices()
    {
        if (devices.Visibility != Visibility.Visible) return;
        devices.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        // The switcher stays beside the title when at least 90 pixels remain after its width and a
        // 10-pixel gap. In a 300-wide row, a 180-wide switcher leaves 110 and docks right; a
        // 220-wide one leaves 70 and moves below.
        var beside = railTitleRow.ActualWidth - devices.DesiredSize.Width - 10 >= 90;
        var dock = beside
            ? System.Windows.Controls.Dock.Right
            : System.Windows.Controls.Dock.Bottom;
        // Returns early when the dock is unchanged, so margin and alignment are only rewritten
        // when the placement switches.
        if (System.Windows.Controls.DockPanel.GetDock(devices) == dock) return;
        System.Windows.Controls.DockPanel.SetDock(devices, dock);
        devices.Margin = beside
            ? new System.Windows.Thickness(8, 0, 0, 0)
            : new System.Windows.Thickness(0, 4, 0, 0);
        devices.HorizontalAlignment = beside ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    }

    private void ArchivedElsewhere(IReadOnlyList<string> names, string from)
    {
        // Nothing is announced while the Archive itself is shown.
        if (ShelfStore.Showing == ShelfStore.View.Archive) return;
        // Maps the rail's matching ids to shelf names, dropping nulls, and counts the arriving
        // names found there. For example, names a, b, c against {a, c} gives n = 2 and the plural
        // message.
        var here = rail.MatchingIds.Select(Recents.ShelfName).OfType<string>().ToHashSet();
        var n = names.Count(here.Contains);
        // Cleared before the zero check, so an arrival that touches no shown shot leaves
        // LastArchivedToast null instead of keeping an older message.
        LastArchivedToast = null;
        if (n == 0) return;
        LastArchivedToast =
            n == 1
                ? "1 shot archived on " + from + ": it is in the Archive"
                : $"{n} shots archived on {from}: they are in the Archive";
        App.Toast(LastArchivedToast);
    }

    internal DeviceSwitcher DevicesForTest => devices;
    internal bool DevicesBesideTitleForTest =>
        System.Windows.Controls.DockPanel.GetDock(devices) == System.Windows.Controls.Dock.Right;

    /// <summary>The toast the last arrival raised, kept so a test can read it without the screen.</summary>
    internal string? LastArchivedToast { get; private set; }

    internal void ArchivedElsewhereForTest(IReadOnlyList<string> names, string from) =>
        ArchivedElsewhere(names, from);

    public void SyncChanged(IReadOnlyList<string> ids)
    {
        var open = EntryId;
        // First path: a kept copy with the same id and stamp is already current, so only the rail
        // reloads.
        if (open is not null && kept is { } held && held.Id == open &&
            Recents.Stamp(open) == held.Stamp)
        {
            // The open capture is already the copy shown.
        }
        else if (open is not null && ids.Contains(open) &&
                 Controller is { Editing: null } here &&
                 Recents.Open(open) is var (markup, images))
        {
            // The open capture changed elsewhere: read it again.
            Controller.Changed -= ControllerChanged;
            Controller = new CanvasController(markup, images)
            {
                Color = Controller.Color,
                Size = Controller.Size,
            };
            Controller.Changed += ControllerChanged;
            HookController();
            TalkControllerChanged();
            share?.Follows(1.2);
            Refresh();
            AppLog.Write("sync: the open capture changed on another computer, read again");
        }
        // The rail reloads on every path, including when the open capture is untouched.
        rail.Reload(EntryId);
    }

    public void ShowImported(string? first, string project)
    {
        // The project and view are written only when one of them differs. The first imported
        // entry, if any, is then opened.
        if (ShelfStore.Current != project ||
            ShelfStore.Showing != ShelfStore.View.Shots)
        {
            ShelfStore.Current = project;
            ShelfStore.Showing = ShelfStore.View.Shots;
        }
        if (first is not null) OpenEntry(first);
    }

    private static readonly System.Windows.Media.Typeface LineFace = new(
        Theme.Ui, System.Windows.FontStyles.Normal,
        System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);

    internal static readonly Dictionary<string, int> OpenedCounts = new();

    /// <summary>
    /// Keys compare ignoring case, so names that differ only in letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, uint> iconColors = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, System.Windows.Media.ImageSource?> appIcons = new(StringComparer.OrdinalIgnoreCase);

    private static readonly SkiaSharp.SKColor AccentInk = new(10, 132, 255);

    internal static readonly SkiaSharp.SKColor ShotBorder = new(0, 0, 0, 56);

    /// <summary>
    /// Parallel to SizeWords below: four entries each, in the same order, from small to extra
    /// large.
    /// </summary>
    public static readonly string[] SizeNames = ["S", "M", "L", "XL"];
    /// <summary>
    /// Label and key pairs for the two columns of the shortcut sheet. The keys text is shown as
    /// written.
    /// </summary>
    public static readonly (string Label, string Keys)[] ShortcutsLeft =
    [
        ("Arrow", "Drag"), ("Text", "Click  or  T"),
        ("Box", "Ctrl-drag  or  B"), ("Redact", "Alt-drag  or  R"),
        ("Spotlight, magnifier", "S  M"), ("Highlighter", "H"),
        ("Pencil", "P"), ("Colour", "1 to 6"),
        ("Size", "[  and  ]"), ("Undo, Redo", "Ctrl+Z  Ctrl+Shift+Z"),
        ("Duplicate", "Ctrl+D"), ("Flip a comment", "F"),
    ];
    public static readonly (string Label, string Keys)[] ShortcutsRight =
    [
        ("Copy", "Enter"),
        ("Send", "Ctrl+Enter"), ("Save", "Ctrl+S"),
        ("Another shot", "Ctrl+N"), ("Paste as a shot", "Ctrl+V"),
        ("Next, previous shot", "↓  ↑"),
        ("Remove shot", "Delete"), ("Close", "Ctrl+W"),
        ("Fit, 100%", "Ctrl+Alt+0  Ctrl+1"),
        ("Everything smaller, larger, 100%", "Ctrl −  Ctrl +  Ctrl 0"),
        ("Hide sidebar", "Ctrl+Shift+S"),
        ("Project names", "Ctrl+Shift+P"), ("Search shots", "Ctrl+F"),
    ];
    private static readonly PendingTells tells = new();

    internal static string? ProjectName(string id)
    {
        // Looks in the local shelf projects first, then in the sharing store (which may be null),
        // then falls back to the feedback project's name. It returns null when none of these
        // match.
        return TormeTec.App.History.ShelfStore.Projects.FirstOrDefault(p => p.Id == id)?.Name ??
            Sharing.Store?.ProjectById(id)?.Name ??
            (SharedProjects.IsFeedback(id) ? "TormeTec Feedback" : null);
    }

    internal static readonly string[] SearchHints =
        ["Search screenshots (Ctrl+K)", "Search (Ctrl+K)", "Search"];

    private void RestartOrganise()
    {
        // Stopping before starting restarts the wait from now, so repeated calls push the organise
        // tick later instead of adding more ticks.
        organiseLater.Stop();
        organiseLater.Start();
    }

    private void ShowSourcesIfOpen(Guid id)
    {
        // Sources are shown only when a shot with this id is in the open markup.
        if (Controller.Markup.Shots.Any(s => s.Id == id)) ShowSources();
    }

    private void ReindexAndOrganise()
    {
        IndexOpenShots();
        RestartOrganise();
        RelistSoon();
    }

    public static readonly string[] SizeWords = ["Small", "Medium", "Large", "Extra large"];

    private void SetUpPlan()
    {
        // The cards are placed at the top of the sidebar at once. On Loaded they are removed and
        // put back only when the window is not the welcome one. Removing a child that is absent
        // does nothing.
        limitNote = new TormeTec.App.Plans.ProjectLimitCard(() => EntryId);
        sidebarRows.Children.Insert(0, planTier);
        sidebarRows.Children.Insert(1, planNote);
        sidebarRows.Children.Insert(2, limitNote);
        Loaded += (_, _) =>
        {
            sidebarRows.Children.Remove(planTier);
            sidebarRows.Children.Remove(planNote);
            sidebarRows.Children.Remove(limitNote);
            if (!IsWelcome)
            {
                sidebarRows.Children.Insert(0, planTier);
                sidebarRows.Children.Insert(1, planNote);
                sidebarRows.Children.Insert(2, limitNote);
            }

            limitNote?.Refresh();
        };
        Sharing.Changed += OnLimitsChanged;
        ShelfStore.Changed += ProjectsChanged;
        Closed += (_, _) =>
        {
            Sharing.Changed -= OnLimitsChanged;
            ShelfStore.Changed -= ProjectsChanged;
        };
        // The full plan sheet is offered only while the window is visible.
        planNote.Refreshed = () =>
        {
            if (IsVisible) PlanFullSheet.Offer(this);
        };
        Planning.Changed += PlansChanged;
        Closed += (_, _) => Planning.Changed -= PlansChanged;

        ContentRendered += (_, _) =>
        {
            // A one-shot timer: its first tick stops it, then refreshes the plan note 1.2 seconds
            // after content is rendered.
            var later = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.2)
            };
            later.Tick += (_, _) =>
            {
                later.Stop();
                planNote.Refresh();
            };
            later.Start();
        };
    }

    internal PlanTierCard PlanTierForTest => planTier;
    internal ProjectLimitCard? LimitNoteForTest => limitNote;
    internal PlanNoteCard PlanNoteForTest => planNote;

    internal bool DarkForOverlay => theme.Dark;

    /// <summary>
    /// The five rail tour stops, shown in array order.
    /// </summary>
    public static readonly TourStep[] RailTourSteps =
    [
        new("Your shots live here",
            "Every screenshot lands at the top of this rail. Click one to open it; Up and Down step through them."),
        new("Search everything",
            "Type a word to find shots by their comments, or by any text inside the picture. Ctrl+F jumps here."),
        new("Projects",
            "Make a project with +, then drag shots onto it to keep them together. Click a project to see only its shots."),
        new("Archive and Trash",
            "Delete moves a shot to the Archive, out of the way but kept. Ctrl+Delete, or Delete in the Archive, sends it to the Trash, which empties itself after 3 days."),
        new("Pick several, merge them",
            "Shift-click or Ctrl-click to pick shots, then right-click to send them all to your AI coder, or Combine them into one picture, side by side."),
    ];

    public static readonly TourStep FeedbackStep = new(
        "Tell us what to fix",
        "Found a bug or have an idea? Open TormeTec Feedback and take a screenshot. Only you and the TormeTec team see your shots, and we reply right here.");

    public static readonly TourStep DevicesStep = new(
        "Pick your devices",
        "Screenshots from all your computers and your iPhone show together. Use this menu to show only some of them.");

    public static readonly TourStep SignInStep = new(
        "Connect your account",
        "Sign in with Google here to back up your screenshots, have them on your other computers and your iPhone, and share them with your team. Then pick which devices to show, under the sidebar’s title. It’s optional, and you can do it any time.");

    public static readonly TourStep SignedInStep = new(
        "On all your computers",
        "You’re connected, so your screenshots show up on every computer where you sign in to TormeTec™, Mac or Windows.");

    private void RefillAccountCard()
    {
        // Runs at once on the UI thread, otherwise queues FillAccountCard on the dispatcher.
        if (Dispatcher.CheckAccess())
        {
            FillAccountCard();
            return;
        }
        Dispatcher.BeginInvoke((Action)FillAccountCard);
    }

    internal static System.Windows.FrameworkElement? FindAccountRow(System.Windows.DependencyObject d)
    {
        // A depth-first search over visible FrameworkElements only, so hidden subtrees are
        // skipped. A parent 40 high (within 0.5) and at least 39.5 wide is returned before its
        // children are searched.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
        {
            if (System.Windows.Media.VisualTreeHelper.GetChild(d, i)
                    is System.Windows.FrameworkElement child
                && child.Visibility == System.Windows.Visibility.Visible)
            {
                if (Math.Abs(child.ActualHeight - 40) < 0.5 &&
                    child.ActualWidth >= 39.5)
                    return child;
                if (FindAccountRow(child) is { } below)
                    return below;
            }
        }
        return null;
    }

    private void RequeryIfSearching()
    {
        // Reloads and redraws only while a search query is typed.
        if (rail.Query.Length > 0)
        {
            rail.Reload(EntryId);
            view.InvalidateVisual();
        }
    }

    internal static System.Windows.Controls.Button PillButton(string title, Action click,
        bool strong = false)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = title,
            Padding = new System.Windows.Thickness(12, 4, 12, 4),
            Style = SettingsWindow.PillFor(SettingsWindow.Palette.LightLook),
            Margin = new System.Windows.Thickness(6, 0, 0, 0),
        };
        // The strong style replaces the plain one, using a yellow accent. The 6-pixel left margin
        // spaces pills set in a row.
        if (strong)
            button.Style = SettingsWindow.PillFor(SettingsWindow.Palette.LightLook,
                false, System.Windows.Media.Color.FromRgb(245, 196, 66));
        button.Click += (_, _) => click();
        return button;
    }

    private void SharedProjectsChanged(IReadOnlyList<string> ids)
    {
        organiseLater.Stop();
        organiseLater.Start();
        // The organise timer restarts on every call and the shared view always refreshes. The rail
        // reloads only when some ids changed.
        if (ids.Count > 0) rail.Reload(EntryId);
        RefreshShared();
    }

    private void InvitationArrived(SharedProjects.Invitation i)
    {
        // Only the window for which IsNewestCanvas is true offers the invitation.
        if (IsNewestCanvas) OfferInvitation(i);
    }

    private void PeopleShownChanged()
    {
        // hiddenNow is reset to null before Refresh runs, then marks are recoloured by person.
        hiddenNow = null; Refresh(); RefreshMarksByPerson();
    }

    private void RestoreIfTrashedSoon(string id)
    {
        Dispatcher.BeginInvoke(() => share?.RestoreIfTrashed(id));
    }

    private void DiscussChanged()
    {
        RefreshDiscuss();
    }

    private void PresenceSoon()
    {
        presenceLater.Stop();
        presenceLater.Start();
    }

    private void ShowCopiedSoon()
    {
        // Queued at Background priority and checked when it runs, because the window may have
        // unloaded or become the welcome window after it was queued.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (!IsLoaded || IsWelcome) return;
            CopyFresh(CopiedFresh);
        });
    }

    internal static System.Windows.UIElement? IfVisible(System.Windows.UIElement? e) =>
        e is { IsVisible: true } ? e : null;

    private System.Windows.UIElement FirstRailRow() =>
        (rail.ItemContainerGenerator.ContainerFromIndex(0) as System.Windows.UIElement) ??
        (System.Windows.UIElement)rail;

    private void FeedbackShownChanged()
    {
        // When Feedback is hidden and the saved rail project is the feedback one, the current
        // project is cleared before re-organising.
        if (!ProjectStrip.FeedbackShown && SharedProjects.IsFeedback(Prefs.String("rail.project")))
            ShelfStore.Current = null;
        Organised();
    }

    private void RefreshImmediateSubmitSoon()
    {
        Dispatcher.BeginInvoke((Action)RefreshImmediateSubmit);
    }

    /// <summary>
    /// Adapters that fit event signatures. The list passed to ComingSoonFor is ignored, and both
    /// call ShowComing.
    /// </summary>
    private void ComingSoon() => ShowComing();

    private void ComingSoonFor(IReadOnlyList<string> which) => ShowComing();

    private void OnLiveEvent(TormeTec.Core.LiveClient.Event e) => LiveEvent(e);
}
