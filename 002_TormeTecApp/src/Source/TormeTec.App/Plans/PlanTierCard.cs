/*
 * Two sidebar cards, each a Border that rebuilds its child from static app state. PlanTierCard
 * reads Planning and listens to Planning.Changed only while loaded. It places the tier name and an
 * optional Upgrade pill on one row or stacks the pill below, based on measured text width, and
 * redraws when a width change flips that choice. ProjectLimitCard asks the Sharing store for a
 * notice about the current drop and shows it, with a "Get more room" pill when flagged, announcing
 * each new notice to screen readers. Both return early when asked to show what is already shown.
 */
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace TormeTec.App.Plans;

/// <summary>
///     What plan the box is on, and what the next one offers — the sidebar settings
///     card's top section. Hidden when signed out and when the numbers are unknown.
/// </summary>
internal sealed class PlanTierCard : Border
{
    /// <summary>
    /// The last layout choice; null until the first Draw, so SizeChanged can redraw only when the
    /// choice flips.
    /// </summary>
    private bool? beside;

    public PlanTierCard()
    {
        Visibility = Visibility.Collapsed;
        Margin = new(0, 0, 0, 10);
        CornerRadius = new(14);
        Padding = new(0);
        Background = new LinearGradientBrush(Color.FromRgb(42, 22, 96), Color.FromRgb(75, 47, 160), 90);
        BorderBrush = PlanLook.B(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
        BorderThickness = new(1);
        Loaded += (_, _) =>
        {
            // Subscribing on Loaded and removing on Unloaded stops the static event from keeping
            // an unloaded card alive; the Refresh picks up changes missed while unloaded.
            Planning.Changed += OnPlan;
            Refresh();
        };
        Unloaded += (_, _) => Planning.Changed -= OnPlan;
        SizeChanged += (_, e) =>
        {
            // A resize rebuilds only when a tier is shown and the new width moves the pill across
            // the fit threshold.
            if (Tier is { } tier && e.WidthChanged && FitsBeside(tier, ActualWidth) != beside) Draw();
        };
    }

    public PlanTier? Tier { get; private set; }

    /// <summary>
    /// Any of signed out, not visible or no Info yields null, which hides the card.
    /// </summary>
    public void Refresh() => Show(Planning.SignedIn && Planning.Visible && Planning.Info is { } info ? PlanTier.From(info) : null);

    public void Show(PlanTier? now)
    {
        // Parsed as (Visibility == Visible) == (now is not null), so this skips when the tier
        // compares equal under == and the visibility already matches it.
        if (now == Tier && Visibility == Visibility.Visible == (now is not null)) return;
        Tier = now;
        Visibility = now is null ? Visibility.Collapsed : Visibility.Visible;
        if (now is null)
        {
            Child = null;
            return;
        }

        Draw();
    }

    /// This tier's name and the word the upgrade wears — do they share the line?
    public static bool FitsBeside(PlanTier tier, double width)
    {
        // With no pill to place, the name always counts as fitting.
        if (!tier.CanUpgrade) return true;
        double name = TextWidth(tier.Name, 15, FontWeights.Bold);
        double upgrade = TextWidth("Upgrade", 12, FontWeights.Bold);
        // Fixed space is 14 + 12 + 30 + 14 = 70 px; e.g. a 90 px name and a 44 px word need 204,
        // fitting exactly at the fallback width.
        double have = 14 + name + 12 + upgrade + 30 + 14;
        return have <= width;
    }

    private void Draw()
    {
        PlanTier tier = Tier!;
        // Before layout, ActualWidth can be 0; anything up to 40 uses 204 instead.
        beside = FitsBeside(tier, ActualWidth > 40 ? ActualWidth : 204);
        TextBlock name = PlanLook.Text(tier.Name, 15, Colors.White, FontWeights.Bold);
        name.TextWrapping = TextWrapping.NoWrap;
        name.VerticalAlignment = VerticalAlignment.Center;
        TextBlock line = PlanLook.Text(tier.Line, 12, Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF));
        line.Margin = new(0, 4, 0, 0);
        StackPanel row = new();
        // Docking the pill right before adding the name lets the name fill what is left.
        if (beside.Value && Upgrade() is { } pill)
        {
            DockPanel dock = new() { LastChildFill = true };
            pill.Margin = new(8, 0, 0, 0);
            DockPanel.SetDock(pill, Dock.Right);
            dock.Children.Add(pill);
            dock.Children.Add(name);
            row.Children.Add(dock);
        }
        else
            row.Children.Add(name);
        row.Children.Add(line);
        // beside is false only for an upgradable tier, so here the pill goes under the line text.
        if (beside == false && Upgrade() is { } below)
        {
            below.HorizontalAlignment = HorizontalAlignment.Left;
            below.Margin = new(0, 7, 0, 0);
            row.Children.Add(below);
        }

        // The 28 bottom margin keeps the text clear of the 24-high band beneath it.
        row.Margin = new(14, 12, 14, 28);
        Grid all = new();
        // The band ignores hits so clicks reach the row; its mask fades its top edge in over the
        // first 35%.
        Grid band = new() { Height = 24, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        band.OpacityMask = new LinearGradientBrush(Colors.Transparent, Colors.Black, 90)
        {
            GradientStops = { new GradientStop(Colors.Transparent, 0), new GradientStop(Colors.Black, 0.35), new GradientStop(Colors.Black, 1) }
        };
        // Added before the row so the row draws over the band.
        all.Children.Add(band);
        all.Children.Add(row);
        // On each resize the sky is rebuilt at the new width and the grid is clipped with radius
        // 13, inside the card's 14 corner and 1 px border; widths under 1 leave the band empty.
        SizeChangedEventHandler sky = (_, _) =>
        {
            band.Children.Clear();
            if (all.ActualWidth < 1) return;
            band.Children.Add(ProjectWizardView.Sky(true, all.ActualWidth, 24));
            all.Clip = new RectangleGeometry(new(0, 0, all.ActualWidth, all.ActualHeight), 13, 13);
        };
        all.SizeChanged += sky;
        Child = all;
        AutomationProperties.SetName(this, "Your plan: " + tier.Name + ". " + tier.Line);
    }

    /// For the tests — whether the upgrade the card will draw sits beside the name.
    internal bool BesideForTest => beside == true;

    private void OnPlan()
    {
        // Changed may be raised off the UI thread, so Refresh is queued to the dispatcher there.
        if (Dispatcher.CheckAccess()) Refresh();
        else Dispatcher.BeginInvoke(Refresh);
    }

    /// The Upgrade word — gone where there is no plan above.
    private Button? Upgrade()
    {
        // Null when no tier is shown or it has no plan above.
        if (Tier is not { CanUpgrade: true }) return null;
        Button button = PlanLook.Pill("Upgrade", PlanLook.Kind.Butter, () =>
        {
            AppLog.Write("plan: Upgrade from the sidebar's plan card");
            PlansOverlay.Show(null);
        }, 12, false, false, true, null);
        AutomationProperties.SetHelpText(button, "Opens Plans");
        return button;
    }

    /// <summary>
    /// Measured in Theme.Ui at 1 pixel per DIP, counting trailing spaces, to match the fit test's
    /// arithmetic.
    /// </summary>
    internal static double TextWidth(string s, double size, FontWeight weight) => new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(Theme.Ui, FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black, 1).WidthIncludingTrailingWhitespace;
}

/// <summary>
///     The allowance that is gone, in words, with the way out on it.
/// </summary>
internal sealed class ProjectLimitCard : Border
{
    /// <summary>
    /// Called on each Refresh for the id of the drop at hand.
    /// </summary>
    private readonly Func<string> entry;
    /// <summary>
    /// Text and flag of the notice on screen, joined; null while hidden.
    /// </summary>
    private string? shown;

    public ProjectLimitCard(Func<string> entry)
    {
        this.entry = entry;
        Visibility = Visibility.Collapsed;
        Margin = new(0, 0, 0, 10);
        CornerRadius = new(14);
        Padding = new(12);
        BorderBrush = PlanLook.B(Color.FromArgb(0x12, 0, 0, 0));
        BorderThickness = new(1);
        Background = PlanLook.B(Color.FromRgb(255, 222, 120));
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
    }

    /// <summary>
    /// Plain-text copy of the card, the pill written as "[Get more room]".
    /// </summary>
    public List<string> Lines { get; } = [];

    public Button? MoreRoom { get; private set; }

    public string? AnnouncedForChecks { get; private set; }

    /// The notice for the drop at hand, if there is one to show; the flag is whether it is the allowance.
    public static (string Text, bool MoreRoom)? Current(string? entryId)
    {
        // A notice for the shot itself wins; otherwise the project is the current shelf if shared,
        // else the project of the shelf holding the entry.
        if (!Sharing.On || Sharing.Store is not { } store) return null;
        if (entryId is not null && store.ShotNotice(entryId) is { } shot) return (shot, false);
        string? project = ShelfStore.Current is { } current && store.IsShared(current)
            ? current
            : entryId is not null && Recents.ShelfName(entryId) is { } onShelf
                ? store.ProjectOfShot(onShelf)
                : null;
        return project is not null && store.NoticeFor(project) is { } notice ? (notice.Text, notice.MoreRoom) : null;
    }

    public void Refresh() => Show(Current(entry()));

    public void Show((string Text, bool MoreRoom)? notice)
    {
        // The flag is part of the key, so the same text with a changed flag still rebuilds.
        string? asShown = notice is { } n ? $"{n.Text}\n{n.MoreRoom}" : null;
        if (asShown == shown) return;
        shown = asShown;
        // Cleared before either branch so a hidden card keeps no stale pill.
        Lines.Clear();
        MoreRoom = null;
        if (notice is not { } shown0)
        {
            Visibility = Visibility.Collapsed;
            Child = null;
            return;
        }

        StackPanel column = new();
        TextBlock text = PlanLook.Text(shown0.Text, 12.5, PlanLook.Ink, FontWeights.SemiBold);
        text.TextWrapping = TextWrapping.Wrap;
        column.Children.Add(text);
        Lines.Add(shown0.Text);
        if (shown0.MoreRoom)
        {
            Button pill = PlanNoteCard.NotePill("Get more room", () => Planning.OpenPage());
            pill.HorizontalAlignment = HorizontalAlignment.Left;
            pill.Margin = new(0, 8, 0, 0);
            AutomationProperties.SetName(pill, "Get more room");
            column.Children.Add(pill);
            MoreRoom = pill;
            Lines.Add("[Get more room]");
        }

        Child = column;
        Visibility = Visibility.Visible;
        string said = shown0.Text;
        AutomationProperties.SetName(this, said);
        // Reached only when the notice changed, so an unchanged notice is not spoken twice.
        Announce(said);
    }

    /// Speak what the reader will be shown.
    private void Announce(string said)
    {
        // Recorded before raising, so it holds the text even if the event fails.
        AnnouncedForChecks = said;
        try
        {
            // Uses the existing peer or creates one; a thrown InvalidOperationException is
            // swallowed so showing the card never depends on the announcement.
            AutomationPeer? peer = UIElementAutomationPeer.FromElement(this) ?? UIElementAutomationPeer.CreatePeerForElement(this);
            peer?.RaiseNotificationEvent(AutomationNotificationKind.Other, AutomationNotificationProcessing.ImportantAll, said, "TormeTec.ProjectLimit");
        }
        catch (InvalidOperationException)
        {
        }
    }
}
