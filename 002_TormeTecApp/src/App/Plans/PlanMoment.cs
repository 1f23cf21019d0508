/*
 * Builds the WPF cards that the Plans screen shows around a purchase, with their text supplied by
 * PlanMomentWords. PlanMomentView chooses its layout from the subtype of the PlanMoment it is
 * given: a confirmation for a pending purchase, or a celebration for a started trial or a paid
 * plan. Its buttons either move the purchase on through Planning or clear Planning.Moment. When a
 * card loads, it announces its spoken text through UI Automation, plays its pop animation and
 * focuses the main button. PlanNotPaidNote is a smaller one-button note that uses the same
 * Announce helper.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using TormeTec.Core;

namespace TormeTec.App.Plans;

/// <summary>The moment card that opens on the Plans screen around a purchase: a confirmation before
/// checkout continues, and a celebration when a trial starts or a plan is paid. The note for a checkout
/// that took no payment is a different class.</summary>
internal sealed class PlanMomentView : Border
{
    /// <summary>
    /// Moment is kept exactly as passed in, and Spoken is worked out once in the constructor from
    /// the moment and the plan info.
    /// </summary>
    public PlanMoment Moment { get; }
    /// <summary>
    /// Main and Other stay null until Buttons runs, which happens inside Confirm or Celebration.
    /// </summary>
    public Button? Main { get; private set; }
    public Button? Other { get; private set; }
    public string Spoken { get; }

    /// <summary>
    /// Only Celebration fills this list, and Pop animates each entry, so on a confirmation card the
    /// Pop loop has nothing to do.
    /// </summary>
    private readonly List<FrameworkElement> sparkles = new();
    /// <summary>
    /// Only Celebration sets this; while it is null, Pop returns without animating anything.
    /// </summary>
    private FrameworkElement? art;

    /// <summary>The last thing a moment card announced, captured for checks that must prove the
    /// announcement reached the screen.</summary>
    public static string? AnnouncedForChecks { get; private set; }

    public PlanMomentView(PlanMoment moment, PlanInfo info, Action closePlans)
    {
        Moment = moment;
        Spoken = PlanMomentWords.Spoken(moment, info);
        MaxWidth = 600;
        HorizontalAlignment = HorizontalAlignment.Center;
        Margin = new Thickness(0, 30, 0, 0);
        CornerRadius = new CornerRadius(26);
        Background = Brushes.White;
        BorderBrush = PlanLook.B(PlanLook.Yellow);
        BorderThickness = new Thickness(3);
        Padding = new Thickness(28, 26, 28, 24);
        Effect = new System.Windows.Media.Effects.DropShadowEffect
        { Color = PlanLook.PurpleDeep, Opacity = 0.16, BlurRadius = 36, ShadowDepth = 8, Direction = 270 };

        // Both celebrations share one layout and differ only in the paid flag; a moment of any
        // other subtype gets an empty Grid and no buttons.
        Child = moment switch
        {
            PlanMoment.Confirm c => Confirm(c.Purchase, info),
            PlanMoment.TrialStarted t => Celebration(t.Plan, paid: false, info, closePlans),
            PlanMoment.Subscribed s => Celebration(s.Plan, paid: true, info, closePlans),
            _ => new Grid(),
        };

        // Loaded runs once the card is in the visual tree, so the automation peer can be found and
        // focus can move; the announcement is raised before the pop and the focus change.
        Loaded += (_, _) =>
        {
            Announce(this, Spoken);
            Pop();
            // Relies on Confirm or Celebration having already assigned Main through Buttons while
            // the constructor built Child.
            Main!.Focus();
        };
    }

    private static FrameworkElement Butter(string plan, double height)
    {
        // The plan "teams" passes 10 to TrimmedButter and every other plan passes 5.
        FrameworkElement b = PlanLook.TrimmedButter(plan == "teams" ? 10 : 5, height);
        b.HorizontalAlignment = HorizontalAlignment.Center;
        b.VerticalAlignment = VerticalAlignment.Bottom;
        return b;
    }

    private UIElement Confirm(PlanPurchase p, PlanInfo info)
    {
        var (title, rows) = PlanMomentWords.Confirm(p, info);
        // The card's automation name is the title; Celebration does the same with its own title.
        AutomationProperties.SetName(this, title);

        var stack = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
        FrameworkElement icon = Butter(p.Plan, 52);
        icon.Margin = new Thickness(0, 0, 14, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        // The icon is docked left and the text stack is added last, so the text fills the width
        // that remains.
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);

        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var heading = PlanLook.Text(title, 24, PlanLook.Ink, FontWeights.Heavy);
        // Marking the title as a level-2 heading lets screen reader users jump to it.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        words.Children.Add(heading);
        var sub = PlanLook.Text("Here’s what happens next.", 14, PlanLook.Body);
        sub.Margin = new Thickness(0, 3, 0, 0);
        words.Children.Add(sub);
        head.Children.Add(words);
        stack.Children.Add(head);

        // One Line is added per row, in the order PlanMomentWords returns them.
        foreach (PlanMomentWords.Row row in rows)
            stack.Children.Add(Line(row.Glyph, row.Title, row.Text));

        // Continue hands the purchase to Planning.Continue; Not Now only clears Planning.Moment
        // and leaves the purchase untouched.
        stack.Children.Add(Buttons(
            (PlanMomentWords.ContinueTitle(p), () => Planning.Continue(p)),
            ("Not Now", () => Planning.Moment = null)));

        return stack;
    }

    private static FrameworkElement Line(string glyph, string title, string text)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        // The round marker is purple at alpha 23 out of 255, roughly 9 percent, so the glyph drawn
        // in full purple stands out against it.
        var marker = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
            Background = PlanLook.B(Color.FromArgb(23, PlanLook.Purple.R, PlanLook.Purple.G, PlanLook.Purple.B)),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock
            {
                Text = glyph, FontFamily = Theme.Icons, FontSize = 15, Foreground = PlanLook.B(PlanLook.Purple),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        DockPanel.SetDock(marker, Dock.Left);
        row.Children.Add(marker);
        var words = new StackPanel();
        words.Children.Add(PlanLook.Text(title, 14, PlanLook.Ink, FontWeights.Bold));
        var t = PlanLook.Text(text, 13.5, PlanLook.Body);
        t.Margin = new Thickness(0, 2, 0, 0);
        words.Children.Add(t);
        row.Children.Add(words);
        // Gives the row a single spoken name, so that a title "Trial" with the text "Ends soon" is
        // read as "Trial. Ends soon".
        AutomationProperties.SetName(row, title + ". " + text);
        return row;
    }

    private UIElement Celebration(string plan, bool paid, PlanInfo info, Action closePlans)
    {
        PlanMomentWords.Celebration c = PlanMomentWords.Celebrate(plan, paid, info);
        AutomationProperties.SetName(this, c.Title);

        var stack = new StackPanel();
        var well = new Grid { Height = 120, Margin = new Thickness(0, 0, 0, 16) };

        // Butter with glints around it; the sparkles carry their own drift as a Tag, so the
        // same pop plays for both celebrations without a panel per card.
        var glints = new[]
        {
            (-96.0, -30.0, 20.0), (-70.0, 30.0, 13.0), (92.0, -38.0, 17.0),
            (110.0, 20.0, 12.0), (-30.0, -52.0, 11.0), (40.0, -56.0, 14.0),
        };
        // Six glints in all. Even indexes use one glyph and odd indexes the other. Indexes 0 and 3
        // (i % 3 == 0) are purple at alpha 179, and the rest are yellow. Each one starts at its
        // final offset, so if Pop does not run they still sit in place.
        for (int i = 0; i < glints.Length; i++)
        {
            (double dx, double dy, double size) = glints[i];
            var spark = new TextBlock
            {
                Text = i % 2 == 0 ? "\uE734" : "\uE735",
                FontFamily = Theme.Icons, FontSize = size,
                Foreground = PlanLook.B(i % 3 == 0
                    ? Color.FromArgb(179, PlanLook.Purple.R, PlanLook.Purple.G, PlanLook.Purple.B) : PlanLook.Yellow),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = new TranslateTransform(dx, dy), Tag = (dx, dy, size),
            };
            sparkles.Add(spark);
            well.Children.Add(spark);
        }

        // The centre origin and the ScaleTransform are what Pop looks for, so the art grows out
        // from its middle; any other transform would make Pop skip the card.
        art = Butter(plan, 92);
        art.VerticalAlignment = VerticalAlignment.Center;
        art.RenderTransformOrigin = new Point(0.5, 0.5);
        art.RenderTransform = new ScaleTransform(1, 1);
        art.Effect = new System.Windows.Media.Effects.DropShadowEffect
        { Color = PlanLook.PurpleDeep, Opacity = 0.25, BlurRadius = 20, ShadowDepth = 6, Direction = 270 };
        well.Children.Add(art);
        stack.Children.Add(well);

        TextBlock title = PlanLook.Text(c.Title, 30, PlanLook.Ink, FontWeights.Heavy, TextAlignment.Center);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        stack.Children.Add(title);
        TextBlock lead = PlanLook.Text(c.Lead, 15, PlanLook.Body, FontWeights.Medium, TextAlignment.Center);
        lead.Margin = new Thickness(0, 6, 0, 16);
        stack.Children.Add(lead);

        var facts = new StackPanel();
        // The label uses ButterInk at alpha 204 of 255 so it reads a little softer than the
        // feature text.
        TextBlock factsTitle = PlanLook.Text("What you have now", 12.5,
            Color.FromArgb(204, PlanLook.ButterInk.R, PlanLook.ButterInk.G, PlanLook.ButterInk.B), FontWeights.Heavy);
        factsTitle.Margin = new Thickness(0, 0, 0, 8);
        facts.Children.Add(factsTitle);
        // Each feature label becomes its own row with a small yellow check badge docked on the
        // left.
        foreach (string label in c.Features)
        {
            var fr = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var check = new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = PlanLook.B(PlanLook.Yellow),
                Margin = new Thickness(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = "\uE73E", FontFamily = Theme.Icons, FontSize = 8, FontWeight = FontWeights.Bold,
                    Foreground = PlanLook.B(PlanLook.ButterInk),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            DockPanel.SetDock(check, Dock.Left);
            fr.Children.Add(check);
            fr.Children.Add(PlanLook.Text(label, 13.5, PlanLook.Ink));
            facts.Children.Add(fr);
        }
        stack.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(16), Background = PlanLook.B(PlanLook.ButterSoft),
            Padding = new Thickness(16, 14, 16, 6), Child = facts, Margin = new Thickness(0, 0, 0, 16),
        });

        // The next-step row reuses the same Line layout as the confirmation rows.
        stack.Children.Add(Line("\uE787", c.NextTitle, c.Next));
        // Start Using clears the moment and then closes Plans; Back to Plans only clears the
        // moment, so the Plans screen stays open.
        stack.Children.Add(Buttons(
            (PlanMomentWords.StartUsing(plan), () => { Planning.Moment = null; closePlans(); }),
            ("Back to Plans", () => Planning.Moment = null)));

        return stack;
    }

    private void Pop()
    {
        // Skips all animation when the system turns off client-area animation, and also on
        // confirmation cards, where art is null.
        if (!SystemParameters.ClientAreaAnimation || art?.RenderTransform is not ScaleTransform scale) return;
        var ease = new System.Windows.Media.Animation.ElasticEase { Oscillations = 1, Springiness = 6, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        var ms = TimeSpan.FromSeconds(0.5);
        // The art scales from 0.6 to 1 over half a second, and the elastic ease with one
        // oscillation makes it overshoot once before it settles.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.6, 1, ms) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(0.6, 1, ms) { EasingFunction = ease });
        foreach (FrameworkElement spark in sparkles)
        {
            // Sparks whose transform or Tag differs from what Celebration set are skipped. Each of
            // the others moves from the centre (0, 0) out to its stored offset over 0.45 s and
            // fades in over 0.3 s, so a glint with Tag (-96, -30, 20) ends 96 left and 30 up.
            if (spark.RenderTransform is not TranslateTransform t || spark.Tag is not ValueTuple<double, double, double> drift) continue;
            var fall = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            var dur = TimeSpan.FromSeconds(0.45);
            t.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(0, drift.Item1, dur) { EasingFunction = fall });
            t.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(0, drift.Item2, dur) { EasingFunction = fall });
            spark.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3)));
        }
    }

    /// <summary>
    /// Buttons sets the Main and Other properties as it builds them. Other is added first so it
    /// sits to the left. The WrapPanel lets the pair wrap on a narrow card, and the bottom margin
    /// of 6 keeps wrapped buttons apart.
    /// </summary>
    private FrameworkElement Buttons((string Title, Action Act) main, (string Title, Action Act) other)
    {
        Other = PlanLook.Pill(other.Title, PlanLook.Kind.White, other.Act);
        Main = PlanLook.Pill(main.Title, PlanLook.Kind.Violet, main.Act);
        // IsDefault makes Enter trigger the main action.
        Main.IsDefault = true;
        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
        Other.Margin = new Thickness(0, 0, 10, 6);
        Main.Margin = new Thickness(0, 0, 0, 6);
        row.Children.Add(Other);
        row.Children.Add(Main);
        return row;
    }

    /// <summary>Hands the words to anything reading the screen: the card announcing itself and the
    /// closing note.</summary>
    internal static void Announce(FrameworkElement on, string said)
    {
        // The text is recorded before the try block, so it is captured even when raising the event
        // throws.
        AnnouncedForChecks = said;
        // An InvalidOperationException from the automation calls is swallowed, so a failed
        // announcement does not break loading the card.
        try
        {
            // Uses the element's existing automation peer when one exists, and otherwise creates
            // one.
            AutomationPeer? peer = UIElementAutomationPeer.FromElement(on)
                                   ?? UIElementAutomationPeer.CreatePeerForElement(on);
            // ImportantAll asks the screen reader to speak this text and not drop it, and the
            // fixed activity id tags every notification from these cards alike.
            peer?.RaiseNotificationEvent(AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantAll, said, "TormeTec.PlanMoment");
        }
        catch (InvalidOperationException) { }
    }
}

/// <summary>The closing statement for a checkout nobody paid: information only, with one Dismiss that
/// closes the matter. Deliberately a different shape from the two-button cards — there is no Continue
/// to restart and nobody to thank here, and a moment that asked for either would be wrong.</summary>
internal sealed class PlanNotPaidNote : Border
{
    /// <summary>
    /// Dismiss clears Planning.Moment, the same as Not Now and Back to Plans on the other cards.
    /// </summary>
    public Button Dismiss { get; }
    public string Words { get; }

    public PlanNotPaidNote(PlanInfo info)
    {
        // Words is computed once and used for the visible text, the automation name and the
        // announcement.
        Words = PlanMomentWords.NotPaid(info);
        CornerRadius = new CornerRadius(12);
        Background = Brushes.White;
        BorderBrush = PlanLook.B(Color.FromArgb(89, PlanLook.Purple.R, PlanLook.Purple.G, PlanLook.Purple.B));
        BorderThickness = new Thickness(1.5);
        Padding = new Thickness(14, 12, 12, 12);
        Margin = new Thickness(0, 20, 0, 0);

        var row = new DockPanel();
        var glyph = new TextBlock
        { Text = "\uE946", FontFamily = Theme.Icons, FontSize = 18, Foreground = PlanLook.B(PlanLook.Purple), Margin = new Thickness(0, 1, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(glyph, Dock.Left);
        row.Children.Add(glyph);
        // The last argument, 12.5, is passed as a separate number to the Pill helper, unlike the
        // other cards' buttons.
        Dismiss = PlanLook.Pill("Dismiss", PlanLook.Kind.White, () => Planning.Moment = null, 12.5);
        Dismiss.VerticalAlignment = VerticalAlignment.Top;
        Dismiss.Margin = new Thickness(12, 0, 0, 0);
        // The glyph is docked left and Dismiss right, both added before the text stack, so the
        // text, as the last child, fills the space between them.
        DockPanel.SetDock(Dismiss, Dock.Right);
        row.Children.Add(Dismiss);
        var words = new StackPanel();
        words.Children.Add(PlanLook.Text("No payment was made", 13.5, PlanLook.Ink, FontWeights.Bold));
        var t = PlanLook.Text(Words, 13, PlanLook.Body);
        t.Margin = new Thickness(0, 3, 0, 0);
        words.Children.Add(t);
        row.Children.Add(words);
        Child = row;
        // The automation name joins the heading and the words, while the announcement on load
        // speaks only the words.
        AutomationProperties.SetName(this, "No payment was made. " + Words);
        Loaded += (_, _) => PlanMomentView.Announce(this, Words);
    }
}
