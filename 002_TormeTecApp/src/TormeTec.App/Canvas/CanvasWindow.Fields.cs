using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TormeTec.App.Talk;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow : Window, ITalkView
{
    /// <summary>The account card at the top of the sidebar — built once, reused.</summary>
    private Border? accountCard;

    /// <summary>Connect has been pressed and this window is waiting for the browser; the card says so and goes away.</summary>
    private bool connecting;

    private AccountPanel? accountPanel;
    private bool accountPanelOpen;
    private const double CardWidth = 252, CardIcon = 40, CardGap = 12, CardInset = 10, CardName = 14, CardText = 12;
    private string? cardKey;
    private SignedInCard? signedIn;
    /// <summary>
    /// 13 top and bottom against the 10 side inset.
    /// </summary>
    internal const double CardPadY = 13;
    internal const string SignedInTip = "Your account, sync and other accounts";
    private Action<bool>? compactHover;
    private bool expandedHot;

    private ButterCard? butterCard;
    private readonly Border butterSlot;
    public const string ButterHideQuestion = "Hide “Buy us butter” for 90 days?";
    public const string ButterHide = "Hide for 90 Days";
    public const string ButterKeep = "Keep It";

    private DispatcherTimer? caretBlink;
    private bool caretOn;
    private bool chipEditorHooked;
    internal const string BoltGlyph = "\uE945";

    private MacSwitch? submitSwitch;
    private TextBlock? submitText;
    private TextBlock? submitTitle;
    private ContentControl? submitIcon;
    private Border? submitCard;

    private readonly StackPanel railComing;
    private readonly DispatcherTimer relistLater;
    private DateTime keptAt;
    private string? entryId;
    private readonly Rail rail;
    private readonly DispatcherTimer autosave;
    private string? lastTrashed;

    private readonly CanvasView view;                  // the board (canvas + drawing + annotator)
    private readonly TextBox editor;
    private readonly Grid surface;
    private readonly TextBlock status;
    private double zoom;
    private Pt pan;
    private bool spacePan;
    private Point? panFrom;
    private bool copied;

    private readonly Rct placedFrom;                     // where this shot's pixels sit when its markup arrived on the wire
    private bool trashedOpen;
    private readonly Border discussSlot;                           // the Discuss indicator, when someone else has compose open
    private readonly TormeTec.App.Projects.Shared.RailPeople railPeople;  // project order, keys, locks
    private readonly DispatcherTimer presenceLater;                // the settled presence, once people stop joining and leaving
    private double uiScale = 1;
    private bool fitted;                               // whether the toolbar has been sized to the screen and flipped once
    private string? toast;
    private readonly DispatcherTimer toastTimer;
    private Vector jolt;
    private DispatcherTimer? joltTimer;
    private Button? fontButton;
    private StackPanel? spotlightPanel, lensPanel;
    private Slider? dimSlider, blurSlider, zoomSlider;
    private TextBlock? zoomValue;
    private bool syncing;
    private Markup? exportBoxFor;
    private Rct? exportBox;
    public const string FeedbackTourKey = "feedback.tourShown";   // true once the tour has offered the ask
    private bool closedForFeedback;                                // the window closed to leave a review rather than for good
    private string? practiceFrom;                               // what the learner should pick, until they do
    private readonly Dictionary<string, double> tourBase;       // a control's own size before a tour enlarges it, so it can go back

    public const string OpenAfterOnText = "Each screenshot opens here to mark up.";
    public const string OpenAfterOffText = "Screenshots save here and to the clipboard. You stay where you are.";
    private MacSwitch? openAfterSwitch;
    private TextBlock? openAfterText;
    private TextBlock? openAfterTitle;
    private ContentControl? openAfterIcon;
    private Border? openAfterCard;

    private (Guid, int)? grownHandle;
    private DateTime grownAt;
    private DispatcherTimer? growTimer;
    private const double GrowSeconds = 0.12;
    private const double GripGrowth = 1.5;

    private string? liveRoom;
    private Dictionary<Guid, Item>? liveSent;
    private readonly Dictionary<string, (TormeTec.Core.LiveClient.Person, Pt, DateTime)> livePointers;

    public const string SidebarCollapsedKey = "canvas.sidebarCollapsed";
    public const int LearnedAfter = 12;
    private const bool UseMica = false;

    private Theme theme;
    private HoverTips tips = new();
    private readonly Border sidebar;                       // the sidebar as it looks
    private readonly Border sidebarPanel;                  // the sidebar's own frosted look, behind everything in it
    private readonly StackPanel sidebarRows;               // the sidebar's column
    private readonly ScrollViewer sidebarScroll;           // scrolls everything under the copy and share rows
    private readonly CommandRow copyRow;                   // the sidebar's full-width Copy tool
    private readonly CommandRow addRow;                    // the sidebar's full-width Add Screenshot tool
    private readonly Border shareSlot;
    private readonly Dictionary<string, Button> toolButtons;   // every tool button, by name
    private readonly List<Button> swatches;                    // the recent-colour squircles
    private readonly List<Button> roundButtons;                // every round toolbar button, so they grow together
    private Button? undoButton, redoButton;
    private readonly Grid overlay;
    private readonly StackPanel keyLine;
    private readonly Viewbox keyLineBox;                   // scales the line down past the drawn width
    private readonly TextBlock gestures;
    private readonly TextBlock shortcutsLink;              // the underlined "Keyboard Shortcuts" that opens the sheet
    private readonly TextBlock timing;
    private readonly Border statusPill;                        // the key line's own glass pill, behind it and nothing else
    private readonly Button sidebarTab;                    // the arrow at the middle of its edge, over the board
    private Border? sheet;                                     // the frosted sheet listing every shortcut — null until asked
    private Viewbox? sheetBox;                                 // the caption and its keys, scaled as one
    private bool sidebarCollapsed;                         // folded to a tab at the window's edge
    private bool sidebarRoom;                              // the screenshot is too wide to fit beside the sidebar
    private bool micaOn;                                   // the effect the tracker reported last, so an unchanged signal moves nothing
    private object? lookShown;                             // what dresses the edges now
    private const double PrintMargin = 24;                 // the space a printed shot keeps from the edge of the sheet
    private readonly Popup mentionPopup;            // the composer's @ picker — plain, no frosted card
    private List<TormeTec.Core.SharedWork.Person> mentionMatches = [];                  // who a person can mean
    private int mentionChosen;
    private int mentionAt = -1;                                // where the @ is in the text; -1 when no picker is open
    private int? mentionDismissedAt;                           // an @ the sender closed with Escape — left alone until their words leave it
    private string mentionsMe = "";                            // their own name — red when someone @s it
    private bool mentionsHooked;                               // whether their writing is listened to yet
    private bool mentionShowing;
    private bool closedForTells;
    internal string? MentionHoverWhy;
    public const string ToldKey = "mentions.told";

    private readonly Border menuBar;
    private readonly StackPanel menuHeads;
    private ContextMenu? openMenu;
    private int openIndex = -1;                                // the head whose menu is open; -1 when the menu is shut
    private int barPick = -1;                                  // which head the Alt selection rests on; -1 when none

    private bool altAlone, f10;                                // the last bare press was Alt / F10, so its release summons the bar

    // The menu closing eats the press that closed it, so a second Alt press did nothing. The window sees
    // the Alt key as a system key and Windows goes on to open its own menu on top, which is what turns a
    // repeated Alt into the native File/Edit menu. Refusing that command before it reaches Windows leaves
    // the key with nothing to act on.
    private const int WM_SYSCOMMAND = 0x0112, SC_KEYMENU = 0xF100;
    private const int WM_NCLBUTTONDOWN = 0x00A1, WM_NCLBUTTONDBLCLK = 0x00A3, HTSYSMENU = 3;

    private readonly Border offerHint;                         // the assist strip that nudges toward near-matches

    private IReadOnlyList<Guid>? litShots;                     // the offered near-matches, so the list lights them once asked about

    // The rail's search pill — the same glyph column and left shift as the tab search, so the two read as one set.
    private readonly Border searchPill;
    private readonly TextBlock searchGlass, searchHint;
    private readonly Border searchClear;

    // The rail's own width and where its thumbnails sit between the small squares and the big view.
    public const string RailWidthKey = "canvas.railWidth", RailThumbKey = "canvas.railThumb";

    private readonly SourceStrip sourceStrip;
    private readonly ProjectStrip projectStrip;
    private readonly TextBox railSearch;
    private readonly TextBlock railTitle;
    private readonly Thumb railEdge;
    private double railAsked;                                  // the width wanted, before fitting either way keeps it
    private double railThumb;                                  // thumbnail height wanted, before fitting shrinks it

    private readonly DispatcherTimer organiseLater;
    /// <summary>
    /// Static, so this is shared by every window in the process rather than held per window.
    /// </summary>
    private static bool trashCheckedThisRun;
    /// <summary>
    /// Static, so one timer is shared by every window.
    /// </summary>
    private static DispatcherTimer? trashPurge;
    private readonly DispatcherTimer searchLater;

    internal static bool OldEmptyLineForTest;

    private readonly RailEmptyCard railCard = new();
    private string? railEmptyWords;
    private readonly TextBlock railEmpty;
    private readonly Button emptyTrashButton;

    internal static bool AnswerEmptyTrashForTest;
    private Button? sendButton;
    private TormeTec.App.Share.ShareSession? share;              // open only while a sync is running, and says how far
    private List<string>? shareTrashed;
    private readonly Border sharedBar;                             // who just arrived, above the sidebar
    private string sharedBarName = "";
    private bool sharedBarFirst;
    private readonly DispatcherTimer sharedBarHide;
    private readonly Border marksSlot;
    private HashSet<string>? hiddenNow;
    private Popup? joinedBubble;
    private const string MadeTipsKey = "tour.madeTips";
    private bool tipOpenedStrip;
    public const string CopiedFresh = "Copied to clipboard";
    public const string JoinedAndCopied = "Added to this canvas and copied";
    private bool rendered;
    /// <summary>
    /// Static, so this is shared across all windows.
    /// </summary>
    private static CanvasWindow? lastActive;

    public const string SidebarWidthKey = "canvas.sidebarWidth";
    private double sidebarAsked;
    private double sidebarKept;
    private (double, double, bool, double)? sidebarDrag;
    private double sidebarShown;
    private EventHandler? sidebarGlide;
    private readonly Thumb sidebarEdge;
    private (Point, double)? tabDown;
    private bool tabDragging;
    private double? testFromRight;
    private readonly SuggestCard suggest;
    private readonly InviteButton invite;
    private readonly StackPanel sidebarFoot;
    private readonly UpdateCard updateCard;                    // the update offer, above the account rows
    private readonly CanvasLayer under;
    private Kept? kept;                           // the shots that can be reopened here — null once the window closes
    private readonly TagChips tagChips;                            // tags added here, left in the sidebar foot
    private TormeTec.App.Talk.TalkSession? talk;                 // seeing, listening, shared pointers; opens only by hand here
    private readonly TormeTec.App.Talk.TalkBadge badge;          // mic/tally at the composer, opening this on a tap
    private Border? talkNote;                                  // the one correction worth showing while a note is up — else null
    private Button? micButton;
    private readonly DispatcherTimer noteGone;                     // clears a note that has gone stale
    private static bool talkKeysWatched;                       // the composer's shortcuts are watched only once

    // Sizes, padding, and positions for every state the bar draws — normal, compact, small window, small screen.
    private const double Big = 40, Small = 32, BarPad = 8, PillTall = 36;

    private readonly Border toolbar;                   // the toolbar's frame — its light, dark, and blurred looks
    private readonly StackPanel barRow;
    private readonly StackPanel bottomStack;
    private readonly Viewbox bottomBox;
    private readonly Ellipse wellDot;                  // the small circle between the present colour and the edge
    private readonly TextBlock styleBadge;             // the present line drawn on the caret button, small in the corner
    private readonly Popup colorPopup;
    private readonly Popup stylePopup;
    private readonly List<RadioButton> sizeButtons;
    private MacSegmented? sizeControl;
    private Theme? sizeTheme;
    private readonly List<Button> highlightSwatches;
    private readonly StackPanel highlightRow;
    private StackPanel? paletteRow;
    private readonly StackPanel fillSection;
    private readonly MacSwitch fillSwitch;
    private Theme? fillTheme;
    private readonly Border copyPill;
    private readonly Border sendPill;
    private readonly Border zoomChip;
    private readonly TextBlock copyWords;
    private readonly TextBlock copyKeys;
    private readonly TextBlock sendWords;
    private readonly TextBlock sendKeys;
    private readonly TextBlock zoomWords;
    private readonly ContentControl copyIcon;
    private readonly ContentControl sendIcon;
    private Button? wellButton;
    private Button? styleButton;
    private Button? moreButton;
    private Button? copyPillButton;
    private Button? sendPillButton;
    private Button? zoomButton;
    private readonly Border spotlightCapsule, lensCapsule;
    private bool compact;                                          // the bar is in its one-row-of-icons state
    internal const double ChevronWidth = 30, PillTallForTest = PillTall;   // the compact pill's chevron and height, named for the test
    private const string MoreGlyph = "\uE712";                             // the ••• glyph — Segoe MDL2's More, drawn solid like the rest
    private readonly Border sendChevron;                           // the narrow cap of the compact send pill that opens Copy
    private UIElement? sendChevronGlyph;                               // the chevron itself, turned when the pill goes wide
    internal Button? sendChevronButton;                           // the same cap as a control of its own, for a test that presses it
    private bool chevronHot;                                       // the pointer is over the chevron, so the whole pill reads as one button
    private bool copyDone;                                         // the one dot glances once per copy
    private ContextMenu? moreMenu;
    private readonly Dictionary<CanvasTool, FrameworkElement> lockBadges = [];   // shown only on these tools, only in the Free build

    internal const double IconGrow = 19d / 17d;            // each tool's glyph grows a size on compact

    private Popup? tour;
    private int tourStep;
    private List<TourStep>? tourSteps;
    private int tourStage;
    private bool tourStepDone;
    private DispatcherTimer? tourWatch;
    internal Action<string>? TourAnnounce;

    private readonly TormeTec.App.Plans.PlanNoteCard planNote;  // the note a lapsed plan leaves behind
    private readonly TormeTec.App.Plans.PlanTierCard planTier;  // what this account's plan looks like
    private TormeTec.App.Plans.ProjectLimitCard? limitNote; // why the open project cannot grow yet
    private readonly DockPanel railTitleRow;
    private readonly TormeTec.App.Sync.DeviceSwitcher devices;

    internal Border? AccountCardForTest => accountCard;

    internal List<string> AccountCardLinesForTest()
    {
        // With no card, or a child that is not a FrameworkElement, a test gets an empty list
        // rather than null.
        if (accountCard?.Child is not FrameworkElement face) return [];
        return [.. Texts(face)];
    }

    private static IEnumerable<string> Texts(object? d)
    {
        // Only text that is not empty is returned. Any TextBlock whose font family name contains
        // "Fluent" is skipped, using a case-sensitive ordinal match.
        if (d is TextBlock t && t.Text is { Length: > 0 } && t.FontFamily.Source.IndexOf("Fluent", System.StringComparison.Ordinal) < 0)
            yield return t.Text; // the logo's glyph is a name, not a readable line
        // The method recurses through every logical child, so a test sees the card's lines in tree
        // order.
        if (d is DependencyObject dep)
            foreach (var child in LogicalTreeHelper.GetChildren(dep))
                foreach (var s in Texts(child)) yield return s;
    }

    private void SetUpAccountCard()
    {
        // With no card built, accountCard stays null, and every method below returns early on
        // that.
        if (!Sync.Accounts.Available || IsWelcome) return;

        // PressBorder is the one remaining tile whose chrome is not UiButton: its width animates while the
        // sidebar is in transit, and a width change means a fresh template, so the phase clock would
        // restart every frame of the glide. The remap reads the palette keys this control still applies.
        accountCard = new PressBorder
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(CardInset),
            Margin = new Thickness(0, 0, 0, CardInset),
            Cursor = Cursors.Hand,
        };
        projectStrip.SetAccount(accountCard);
        // Expanding or collapsing the strip swaps between the compact face and the wide one.
        projectStrip.ExpandedChanged += FillAccountCard;
        accountCard.MouseEnter += CompactHover;
        accountCard.MouseLeave += CompactLeave;
        // Marked handled so the release does not also reach whatever sits under the card in the
        // sidebar.
        accountCard.MouseLeftButtonUp += (_, e) => { e.Handled = true; CardClicked(); };
        KeyboardReach.Press(accountCard, CardClicked, "Account", 14);

        Sync.Syncing.Changed += RefillAccountCard;
        // The handler is removed on close, so later sync changes stop refilling the card of a
        // closed window.
        Closed += (_, _) => Sync.Syncing.Changed -= RefillAccountCard;

        // Signing in happens in the browser, not in this window, so the account can appear while the
        // window is open. Looking again every time it takes the front is enough for that — there is no
        // running clock here, and the card stays cheap when there is nothing to read.
        Activated += (_, _) => FillAccountCard();
        tips.Add(accountCard, () =>
        {
            if (Sync.Accounts.ActiveProfile != null)
            {
                var client = Sync.Syncing.Client;
                // A signed-in client gives its own tip; a profile without a signed-in client falls
                // back to the generic account tip.
                return client is { IsSignedIn: true } ? CardView.Of(client).Tip : SignedInTip;
            }
            // Microsoft is named only when it is available, matching the marks shown on the card.
            return (Sync.Accounts.MicrosoftAvailable ? "Sign in with Google or Microsoft. " : "Sign in with Google. ")
                   + "Back up your screenshots, use them on any computer, and share them with your team";
        }, HoverTips.Side.Left);
        // The card is filled once at setup, before any activation or sync change arrives.
        FillAccountCard();
    }

    internal void CardClicked()
    {
        if (accountCard == null) return;
        // A card that has accounts toggles the panel; a machine with none goes straight to
        // choosing a provider.
        if (HasAccountPanel)
        {
            if (accountPanel?.IsOpen == true) accountPanel.Close();
            else OpenAccountPanel();
            return;
        }
        AppLog.Write("account card: connect pressed");
        Sync.SignInChooser.Choose(accountCard, provider => ConnectWith(provider));
    }

    internal AccountPanel? AccountPanelForTest => accountPanel;

    /// <summary>True when the card holds an account that is signed in or accounts that are locally signed out — not a never-used machine.</summary>
    private bool HasAccountPanel =>
        (Sync.Accounts.ActiveProfile != null && Sync.Syncing.Client is { IsSignedIn: true })
        || (Sync.Accounts.Active == null && Sync.Accounts.Profiles.Count > 0);

    internal void OpenAccountPanel()
    {
        if (accountCard == null) return;
        // Any panel still showing is closed at once before a new one is made, so only one exists
        // per window.
        accountPanel?.CloseNow();
        accountPanel = new AccountPanel(accountCard, theme, new AccountPanel.Actions(
            id => { if (id != Sync.Accounts.Active) Sync.Accounts.SwitchTo(id, true, false); FillAccountCard(); },
            provider => ConnectWith(provider),
            on =>
            {
                Sync.Syncing.Client?.SetEnabled(on);
                // Sync is nudged only when turning on. Turning off just disables the client.
                if (on) Sync.Syncing.Nudge(0.2);
            },
            () => { Sync.Syncing.Client?.FullNext(); Sync.Syncing.Nudge(0); },
            async () => { await Sync.Accounts.AskDisconnect(this); FillAccountCard(); },
            async () => { await Sync.Accounts.AskWipe(this); FillAccountCard(); }),
            () => (CardAvatarRect(), !projectStrip.Expanded));
        // Keeps the flag the card's hover look and Show read in step with the panel, then redraws.
        accountPanel.OpenChanged += open => { accountPanelOpen = open; FillAccountCard(); };
        accountPanel.Open();
    }

    /// <summary>Avatar rect inside the card, from the layout that actually drew it — 40px fallback.</summary>
    internal Rect CardAvatarRect()
    {
        // 11 is the 10 of padding plus the 1 of border, which is where the avatar's top-left
        // starts.
        var fallback = new Rect(CardInset + 1, CardInset + 1, 40, 40);
        if (accountCard == null) return fallback;
        try
        {
            var face = signedIn?.Face ?? FindFace(accountCard);
            // TransformToAncestor throws if the face is not under the card, for example after the
            // card's child has been swapped. This check and the catch both fall back instead of
            // throwing.
            if (face == null || !face.IsDescendantOf(accountCard)) return fallback;
            var r = face.TransformToAncestor(accountCard)
                .TransformBounds(new Rect(0, 0, face.ActualWidth, face.ActualHeight));
            // Width is clamped to the height, so the rect is square against the avatar's height; a
            // 44 by 40 face gives 40 by 40. A face that has not been laid out yet (width 0) uses
            // the fallback.
            return r.Width > 0 ? new Rect(r.X, r.Y, Math.Min(r.Width, r.Height), r.Height) : fallback;
        }
        catch (InvalidOperationException) { return fallback; }
    }

    /// <summary>The card's chevron glyph, for a test to compare between a window and its new one.</summary>
    internal string? CardChevronForTest => signedIn?.ChevronText;

    private async System.Threading.Tasks.Task ConnectWith(SignInProvider provider)
    {
        // Set before the await so the card reads "finish signing in" while the browser is open.
        // The finally clears it even if Connect throws or is abandoned, so the card never stays
        // stuck in that state.
        connecting = true;
        FillAccountCard();
        try
        {
            await Sync.Accounts.Connect(this, provider);
        }
        finally
        {
            connecting = false;
            FillAccountCard();
        }
    }

    /// <summary>The signed-in card's last key — so a test can tell a rebuilt face from one left alone.</summary>
    internal string? CardKeyForTest => cardKey;
    internal void FillAccountCardForTest() => FillAccountCard();

    /// <summary>Sets whether the card reads as hovered — the same flag the enter and leave handlers own — and redraws it the way the pointer's own handlers do.</summary>
    internal void HoverAccountCardForTest(bool on)
    {
        // Sets the same flag that the enter and leave handlers set, so a test can drive the
        // hovered look.
        expandedHot = on;
        FillAccountCard();
    }

    private void FillAccountCard()
    {
        if (accountCard == null) return;
        accountPanel?.Refresh();
        var client = Sync.Syncing.Client;

        if (!projectStrip.Expanded)
        {
            // Both are cleared in the compact state, so the wide face is always rebuilt the next
            // time the strip expands rather than reusing a face from before.
            cardKey = null;
            signedIn = null;
            FillCompactAccount(client);
            return;
        }

        var card = accountCard;
        // The card keeps its hovered look while the panel is open, even after the pointer leaves.
        SidebarLook.Card(card, theme, expandedHot || accountPanelOpen);

        // Wide and left-aligned again — on the compact home card these two, plus the tight padding and the
        // avatar-sized cell, hold the face in its square and centred.
        card.Width = CardWidth;
        card.HorizontalAlignment = HorizontalAlignment.Left;
        card.Margin = new Thickness(CardInset, CardInset, CardInset, 0);
        // Whatever effect the card carried is removed in the wide state.
        card.Effect = null;

        // Who it is decides the styles. IsSignedIn needs both held values and is taken next to Client above;
        // Active alone stays set through the window between SignedOut clearing them, which built a second
        // account's face off the same profile and put it where the logged-out card was about to go.
        var profile = Sync.Accounts.ActiveProfile;
        if (profile == null || client == null || !client.IsSignedIn)
        {
            signedIn = null;
            // Padding is reset before the key check, so it goes back to the even inset after the
            // signed-in padding even when the existing signed-out face is kept.
            card.Padding = new Thickness(CardInset);
            // The key covers everything the signed-out face shows (connecting, local accounts,
            // Microsoft availability, dark theme), so the face is rebuilt only when one of them
            // changes and otherwise left as it is.
            var key = $"out|{connecting}|{LocalWithAccounts}|{Sync.Accounts.MicrosoftAvailable}|{theme.Dark}";
            if (key == cardKey) return;
            cardKey = key;
            card.Child = SignedOutCard();
            return;
        }

        var face = $"in|{profile.Email}|{profile.Name}|{profile.Picture}|{theme.Dark}";
        // The face is rebuilt only when the identity or theme changes, or when none exists yet;
        // Show below still runs on every fill, so sync state and the open panel update without a
        // rebuild.
        if (face != cardKey || signedIn == null)
        {
            cardKey = face;
            signedIn = new SignedInCard(profile, theme);
            card.Child = signedIn.Root;
        }
        signedIn.Show(CardView.Of(client), accountPanelOpen);
        // Padding is applied after Show, from the face that Show just updated.
        card.Padding = CardPadding(signedIn.BarShown);
    }

    internal static Thickness CardPadding(bool barShown) =>
        new(CardInset, CardPadY, CardInset, CardPadY);

    /// <summary>The biggest size that one line still fits at, down to a floor — so a long address gets smaller instead of cut off.</summary>
    internal static double OneLineSize(string text, double width)
    {
        // Starts at 12.5 and steps down by 0.5 to a floor of 9, at most seven steps. For example,
        // a line that is too wide at 12.5 and 12 but fits at 11.5 returns 11.5. A line that never
        // fits returns 9 and may still overrun. The one-unit slack keeps a line that fits exactly
        // from touching the edge.
        double size = 12.5;
        while (size > 9 && TextWidth(text, size) > width - 1) size -= 0.5;
        return size;
    }

    /// <summary>How a line at this size runs out its full width.</summary>
    internal static double TextWidth(string text, double size)
    {
        var fmt = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            LineFace, size, Brushes.Black, 1.0);
        // Trailing spaces are counted so the measure is never narrower than what is drawn. A
        // pixels-per-dip of 1.0 keeps the result in layout units.
        return fmt.WidthIncludingTrailingWhitespace;
    }

    /// <summary>One line laid out the card's way — the same size it is drawn at, so the width it asks for is the width it gets.</summary>
    internal static void FitLine(TextBlock t, string text, double width)
    {
        t.Text = text;
        t.FontSize = OneLineSize(text, width);
    }

    /// <summary>
    /// Signed out on this machine, yet profiles remain to switch back to.
    /// </summary>
    private static bool LocalWithAccounts =>
        Sync.Accounts.Active == null && Sync.Accounts.Profiles.Count > 0;

    /// <summary>Sign in — plain text now rather than a block that looked like another row of tiles under Shares.</summary>
    private FrameworkElement SignedOutCard()
    {
        var label = Theme.B(theme.Label);
        var dim = Theme.B(theme.Secondary);
        TextBlock Line()
        {
            var line = new TextBlock
            {
                FontFamily = Theme.Ui, Foreground = dim, TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.None, Height = SignedInCard.LineHeight, Margin = new Thickness(0, 8, 0, 0),
            };
            // 230 is the card's inner width: 252 minus 10 of padding on each side, minus 1 of
            // border on each side. Connecting takes priority over the local-accounts line, which
            // takes priority over the pitch.
            FitLine(line, connecting ? "Finish signing in in your browser"
                : LocalWithAccounts ? "Not synced · click to switch"
                : "Back up, sync and share your screenshots", 230);
            return line;
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Marks that fail to load are skipped rather than leaving a gap.
        foreach (var provider in SignInWords.Choices(Sync.Accounts.MicrosoftAvailable))
        {
            var mark = Sync.SignInChooser.Mark(provider);
            if (mark == null) continue;
            // The Google mark is drawn at 17 and the others at 22. Every mark after the first is
            // spaced 7 from the one before.
            icons.Children.Add(new Image { Source = mark, Width = provider == SignInProvider.Google ? 17 : 22, Height = provider == SignInProvider.Google ? 17 : 22, Margin = new Thickness(icons.Children.Count > 0 ? 7 : 0, 0, 0, 0) });
        }
        // The tile is added only when at least one mark loaded. Without it, the title still sits
        // in column 1 and the auto column is empty.
        if (icons.Children.Count > 0)
            grid.Children.Add(new Border
            {
                MinWidth = 40, Height = 40,
                Padding = new Thickness(icons.Children.Count > 1 ? 9 : 0, 0, icons.Children.Count > 1 ? 9 : 0, 0),
                CornerRadius = new CornerRadius(9),
                Background = Brushes.White,
                Margin = new Thickness(0, 0, 12, 0),
                BorderBrush = new SolidColorBrush(Color.FromArgb(20, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                Child = icons,
                VerticalAlignment = VerticalAlignment.Center,
            });

        var wrench = new TextBlock
        {
            Text = SignInWords.CardTitle(Sync.Accounts.MicrosoftAvailable), FontFamily = Theme.Ui,
            FontSize = CardName, FontWeight = FontWeights.SemiBold, Foreground = label,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(wrench, 1);
        grid.Children.Add(wrench);

        return new StackPanel { Children = { grid, Line() } };
    }
}
