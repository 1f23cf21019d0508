namespace TormeTec.App.Canvas;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using TormeTec.App.Native;
using TormeTec.App.Sync;
using TormeTec.Core;

using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using Control = System.Windows.Controls.Control;
using DragDropEffects = System.Windows.DragDropEffects;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using PixelFormat = System.Windows.Media.PixelFormat;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using TextDataFormat = System.Windows.TextDataFormat;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;


/// The coach-mark tour: its steps, its card, and where the card points.
internal sealed partial class CanvasWindow : Window, Talk.ITalkView
{
    /// <summary>
    /// The list is rebuilt from the window's state on each call. Which tips are included depends on
    /// the rail's item count, the feedback tile, the devices panel and the account card at that
    /// moment.
    /// </summary>
    private List<TourStep> CurrentTourSteps(bool handsOn = false)
    {
        // The first four rail tips always lead. The fifth tip is added further down, and only for
        // the rail tour when the rail holds two or more items.
        var steps = RailTourSteps.Take(4).ToList();
        // The hands-on tour's first step is the one about opening a project.
        if (handsOn && rail.Items.Count > 0) steps[0] = RailShotsStep();
        // The hands-on tour drops the third rail tip. It is removed by equality, so it is found at
        // whatever index it has in the list.
        if (handsOn) steps.Remove(RailTourSteps[2]);
        if (projectStrip.FeedbackTileForTest is not null) steps.Add(FeedbackStep);
        // A person with their devices shown gets the tip for them (Devices.cs).
        if (!handsOn && devices.Visibility == Visibility.Visible) steps.Add(DevicesStep);
        if (!handsOn && rail.Items.Count >= 2) steps.Add(RailTourSteps[4]);
        // Signed-in state is read when the list is built. Signing in or out during the tour does
        // not change which account step is shown.
        if (accountCard is not null)
            steps.Add(Syncing.Client is { IsSignedIn: true } ? SignedInStep : SignInStep);
        return steps;
    }

    /// <summary>Start the tour at its first step, or, with resume, at the step
    /// the last tour ended on. A window that is not shown yet, or one whose tour
    /// is already playing, has nothing to start.</summary>
    public void StartRailTour(bool resume = false, bool handsOn = true)
    {
        // The hands-on tour opens even with nothing in the rail to point at.
        if (tour is not null || (!handsOn && rail.Items.Count == 0) || !IsVisible) return;
        // Setting the feedback flag here keeps TellAboutFeedback from later showing the Feedback
        // card again by itself.
        Prefs.TourPending = false;
        Prefs.SetFlag(FeedbackTourKey, true);
        // The hands-on tour opens on its own steps, then carries on to the rail's tips.
        var steps = (handsOn ? HandsOnSteps() : new List<TourStep>())
            .Concat(CurrentTourSteps(handsOn)).ToList();
        // FindIndex returns -1 when the saved id is not in this list. Math.Max turns that into 0,
        // so the tour starts at step 1.
        var from = resume
            ? Math.Max(0, steps.FindIndex(s => s.Id == Prefs.TourResumeAt)) : 0;
        // The step is logged counting from 1. For example, from = 2 with 7 steps logs "step 3 of
        // 7".
        AppLog.Write($"first run: tour started at step {from + 1} of {steps.Count}");
        BeginTour(steps, from);
    }

    // ------------------------------------------------------------------
    // The Feedback step alone, for a person that took the tour before the tile existed.
    public void TellAboutFeedback()
    {
        // Only once, only while no tour is playing, and only when the feedback tile is shown.
        if (tour is not null || !IsVisible || projectStrip.FeedbackTileForTest is null
            || Prefs.Flag(FeedbackTourKey, false)) return;
        Prefs.SetFlag(FeedbackTourKey, true);
        AppLog.Write("first run: the Feedback step for one who took the tour before");
        // This is a one-card tour, so ending it leaves the saved resume point as it was.
        BeginTour([FeedbackStep]);
    }

    private void BeginTour(List<TourStep> steps, int at = 0)
    {
        tourSteps = steps;
        // The steps must not be empty. With no steps the upper bound would be -1, and Math.Clamp
        // throws when its max is below its min.
        tourStep = Math.Clamp(at, 0, steps.Count - 1);
        tour = new Popup { AllowsTransparency = true, StaysOpen = true,
            PopupAnimation = PopupAnimation.Fade };
        // These two handlers are removed in EndRailTour, so each tour adds them only for its own
        // lifetime.
        Deactivated += HideTourWhileAway;
        Activated += ShowTourAgain;
        // Nudge and EndRailTour return at once when no tour is open, so these handlers do nothing
        // between tours.
        Closed += (_, _) => EndRailTour();
        // A popup's placement is computed when it opens, so a window that moves or resizes
        // behind it leaves the card where its target used to be; reopening it lays it out again.
        LocationChanged += (_, _) => Nudge();
        SizeChanged += (_, _) => Nudge();
        LoadTourStep();
    }

    private void Nudge()
    {
        var open = tour;
        if (open is null || !open.IsOpen) return;
        // Closing and reopening is what makes the popup place itself again against its target.
        tour.IsOpen = false;
        tour.IsOpen = true;
    }

    /// Another window taking the screen is not the tour failing. The card goes while
    /// this window is away from our windows and returns when it is active again
    /// (CheckAway).
    private void HideTourWhileAway(object sender, EventArgs e)
    {
        if (tour is null) return;
        // The window coming forward can arrive a beat after focus leaves this one.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, CheckAway);
    }

    /// While one of our own windows is in front, look again shortly; otherwise the
    /// card goes until this window is active again.
    private void CheckAway()
    {
        // If this window is active again by the time the check runs, focus came back and the card
        // stays.
        if (tour is null || IsActive) return;
        if (OursInFront())
        {
            // Each wait uses a new one-shot timer that stops itself, so the check repeats every
            // half second only while one of our own windows is in front.
            var again = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            again.Tick += (_, _) => { again.Stop(); CheckAway(); };
            again.Start();
            return;
        }
        // ShowTourAgain reopens the card when this window is activated.
        tour.IsOpen = false;
        TourRing.Away(true);
    }

    private static bool OursInFront()
    {
        var front = Win32.GetForegroundWindow();
        // With no foreground window, for instance in the middle of a switch, the front is counted
        // as not ours.
        if (front == IntPtr.Zero) return false;
        Win32.GetWindowThreadProcessId(front, out uint pid);
        // The foreground window's owning process is compared with this process, so any window of
        // this app counts as ours.
        return (int)pid == Environment.ProcessId;
    }

    private void ShowTourAgain(object sender, EventArgs e)
    {
        if (tour is null) return;
        tour.IsOpen = true;
        TourRing.Away(false);
    }
    private void TourAdvance()
    {
        if (tour is null) return;
        // Passing the last step ends the tour as finished, which clears the resume point.
        if (tourStep >= tourSteps.Count - 1) { EndRailTour(finished: true); return; }
        tourStep++;
        LoadTourStep();
    }

    /// <summary>Say a line for the person: through TourAnnounce, and as a
    /// screen-reader notification raised from the tour card.</summary>
    private void Announce(string text)
    {
        TourAnnounce(text);
        var holder = tour?.Child;
        if (holder is not null)
        {
            var peer = UIElementAutomationPeer.CreatePeerForElement(holder);
            // The peer can be null. In that case the line goes only through TourAnnounce.
            // ImportantMostRecent lets a newer line replace an older one that is still waiting to
            // be read.
            peer?.RaiseNotificationEvent(AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantMostRecent, text, "TormeTec tour");
        }
    }

    /// <summary>Watch the step's tasks while the tour is playing: each stage done
    /// moves the card on to the next, and the last one done finishes the step,
    /// which then waits for Next or moves on by itself.</summary>
    private void CheckTourStep()
    {
        // Once tourStepDone is set the step is not checked again until a fresh step resets it.
        if (tour is null || tourStepDone) return;
        var step = tourSteps[tourStep];
        // A step without tasks is moved on only by its buttons.
        if (step.Task is not { Count: > 0 }) return;
        // The step index is kept because the delayed advance below may fire after Skip or Next has
        // already moved the tour on. The timer advances only while the tour is still on the same
        // step.
        int doneStep = tourStep;
        // The last task finishing completes the step, whichever earlier stages are still open.
        if (step.Task[^1].Done())
        {
            tourStepDone = true;
            tourWatch?.Stop();
            // The redraw uses fresh: false, so OnEnter is not run again and the watch stays
            // stopped.
            LoadTourStep(fresh: false);
            if (tourSteps[doneStep].WaitsForNext)
            {
                Announce("Done: " + tourSteps[doneStep].Title + ". Next when you’re ready");
                return;
            }
            Announce("Done: " + tourSteps[doneStep].Title);
            // The autopilot moves on at once; a person gets a moment to see the step done.
            if (Updates.IsAutopilot) { TourAdvance(); return; }
            var later = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.9) };
            later.Tick += (_, _) =>
            { later.Stop(); if (tour is not null && tourStep == doneStep) TourAdvance(); };
            later.Start();
            return;
        }
        bool any = false;
        // Several stages that are already done can be passed in one tick. The walk stops before
        // the last stage, which the check above handles. Only the stage it lands on is announced.
        while (tourStage < step.Task.Count - 1 && step.Task[tourStage].Done())
        { tourStage++; any = true; }
        // Only the stage the walk lands on is announced.
        if (any) { LoadTourStep(fresh: false); Announce(step.Task[tourStage].Body); }
    }
    // Exposed so a test can check a step the moment it is done instead of waiting
    // for the timer.
    internal void CheckTourForTest() => CheckTourStep();
    // Redraw the current step as though the timer had just checked it.
    internal void ReloadTourStepForTest() => LoadTourStep(fresh: false);
    internal bool TourStepDoneForTest => tourStepDone;
    internal int TourStageForTest => tourStage;
    internal string TourIdForTest =>
        tour is not null ? tourSteps[tourStep].Id : "";
    // Every card id the current tour carries.
    internal List<string> TourIdsForTest =>
        tourSteps.Select(s => s.Id).ToList();
    // The card titles the current tour is walking, in order.
    internal List<string> TourTitlesNowForTest =>
        tourSteps.Select(s => s.Title).ToList();
    internal List<string> TourWaitingIdsForTest =>
        tourSteps.Where(s => s.WaitsForNext).Select(s => s.Id).ToList();
    internal string TourBodyForTest { get; private set; }
    /// The task bodies of the current step, in order: empty when it has none.
    internal List<string> TourTaskBodiesForTest =>
        tour is not null ? (tourSteps[tourStep].Task ?? []).Select(t => t.Body).ToList() : [];

    // The praise a done step shows, varied from step to step.
    private string DoneWords => new[] { "Nailed it.", "Lovely.", "That’s the one.", "Smooth as butter.", "Perfect.", "Spot on." }[tourStep % 6];

    /// <summary>Draw the current tip: number, title, passage, buttons.</summary>
    private void LoadTourStep(bool fresh = true)
    {
        if (tour is null) return;
        var step = tourSteps[tourStep];
        if (fresh)
        {
            // Only a fresh step resets its stage, runs OnEnter and restarts the watch. A redraw of
            // the same step keeps all three.
            tourStage = 0; tourStepDone = false;
            tourWatch?.Stop(); tourWatch = null;
            step.OnEnter?.Invoke();
            // A step that checks the person's own doing watches from the start.
            if (step.Task is not null)
            {
                // The person's doing is checked every 150 ms while the step has tasks.
                tourWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                tourWatch.Tick += (_, _) => CheckTourStep();
                tourWatch.Start();
            }
        }
        var last = tourStep == tourSteps.Count - 1;
        bool feedbackStep = step == FeedbackStep;
        // A step with a task open shows the task's own words until it is done.
        var upNow = step.Task is not null && !tourStepDone;
        var stage = step.Task is { } shown && tourStage < shown.Count
                    ? shown[tourStage] : null;
        // While a task is open the card shows the current stage's words, or the step's own words
        // if no stage is available. When the task is done it shows praise. A step that waits for
        // Next adds its Again line, or a default one.
        var body = !tourStepDone ? stage?.Body ?? step.Body
                   : !step.WaitsForNext ? DoneWords
                   : DoneWords + " " + (step.Again ?? "Try it again if you like, then click Next.");
        TourBodyForTest = body;

        var panel = new StackPanel { Margin = new Thickness(18, 14, 18, 14), MaxWidth = 300 };
        panel.Children.Add(new TextBlock { Text = $"{tourStep + 1} OF {tourSteps.Count}",
            FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xCC, 0x5C)) });
        panel.Children.Add(new TextBlock {
            Text = (tourStepDone ? "✓ " : "") + step.Title,
            FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = body, FontSize = 13.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0xD1, 0xD6)),
            Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });

        var row = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 16, 0, 0) };
        // End Tour is not offered on a one-card tour or on the last step. Escape still ends the
        // tour there.
        if (tourSteps.Count > 1 && !last)
        {   // Bottom-left, shown on every step but the last.
            var endTour = new Button { Content = "End Tour", Padding = new Thickness(10, 5, 10, 5),
                Style = SettingsWindow.PillFor(SettingsWindow.Palette.DarkLook, false),
                FocusVisualStyle = KeyboardReach.Ring(6) };
            AutomationProperties.SetHelpText(endTour,
                "Ends the tour. Help, Resume Tour picks it up from here");
            endTour.Click += (_, _) => EndRailTour();
            DockPanel.SetDock(endTour, Dock.Left);
            row.Children.Add(endTour);
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        if (feedbackStep)
        {   // Only on the feedback step: hides the tile and moves on.
            var hide = new Button { Content = "Hide It", Padding = new Thickness(14, 5, 14, 5),
                Style = SettingsWindow.PillFor(SettingsWindow.Palette.DarkLook, false),
                Margin = new Thickness(0, 0, 8, 0), FocusVisualStyle = KeyboardReach.Ring(6) };
            hide.Click += (_, _) => { HideFeedback(); TourAdvance(); };
            actions.Children.Add(hide);
        }
        Button skip = null;
        // Skip is not offered on the feedback step, which has Hide It instead. On the last step it
        // is offered only while a task is still open.
        if (!feedbackStep && (!last || upNow))
        {
            // While a task is open Next is left out, so Skip is the rightmost button. Its spacing
            // moves to its left side in that case.
            skip = new Button { Content = "Skip", Padding = new Thickness(14, 5, 14, 5),
                Style = SettingsWindow.PillFor(SettingsWindow.Palette.DarkLook, false),
                Margin = new Thickness(upNow ? 8 : 0, 0, upNow ? 0 : 8, 0),
                FocusVisualStyle = KeyboardReach.Ring(6) };
            AutomationProperties.SetHelpText(skip, "Passes this step");
            skip.Click += (_, _) => {
                // Focus is checked before advancing, because the advance rebuilds the card and its
                // buttons. Focus then moves to the new card's button once the popup has reopened.
                // On the last step the tour ends and TourNext becomes null, so no focus is moved.
                bool had = skip.IsKeyboardFocusWithin;
                TourAdvance();
                if (had && TourNext is { } then) Dispatcher.BeginInvoke(DispatcherPriority.Input,
                    () => { if (tour is { IsOpen: true }) System.Windows.Input.Keyboard.Focus(then); });
            };
            actions.Children.Add(skip);
        }
        var next = new Button { Content = last ? "Got it" : "Next",
            Padding = new Thickness(16, 5, 16, 5), FontWeight = FontWeights.SemiBold,
            Style = SettingsWindow.PillFor(SettingsWindow.Palette.DarkLook, true),
            FocusVisualStyle = KeyboardReach.Ring(6) };
        next.Click += (_, _) => {
            bool had = next.IsKeyboardFocusWithin;
            TourAdvance();
            if (had && TourNext is { } then) Dispatcher.BeginInvoke(DispatcherPriority.Input,
                () => { if (tour is { IsOpen: true }) System.Windows.Input.Keyboard.Focus(then); });
        };
        // A step whose task is still open offers Skip, not Next: only doing the
        // task moves it on.
        if (!upNow)
            actions.Children.Add(next);
        panel.Children.Add(row);

        var card = new Border { Child = panel, CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x26)),
            Margin = new Thickness(8), Effect = new DropShadowEffect { BlurRadius = 16, Opacity = 0.35, ShadowDepth = 3 } };
        // Tab and the arrow keys cycle within the card instead of leaving it for the window
        // behind.
        KeyboardNavigation.SetTabNavigation(card, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(card, KeyboardNavigationMode.Cycle);
        card.KeyDown += (_, e) => {
            if (e.Key != System.Windows.Input.Key.Escape) return;
            e.Handled = true;
            EndRailTour();
        };
        // Unmodified or Shift-only navigation keys stay with the card, as does Escape, which
        // reaches KeyDown above. Any other key moves focus to the canvas and goes through OnKey,
        // so shortcuts keep working while the card has focus.
        card.PreviewKeyDown += (_, e) => {
            // With Alt held, WPF reports Key.System, and the real key is in SystemKey.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            if (System.Windows.Input.Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift
                && key is System.Windows.Input.Key.Tab or System.Windows.Input.Key.Enter
                      or System.Windows.Input.Key.Escape or System.Windows.Input.Key.Space
                      or System.Windows.Input.Key.Left or System.Windows.Input.Key.Up
                      or System.Windows.Input.Key.Right or System.Windows.Input.Key.Down) return;
            // Bare Shift and Ctrl presses stay with the card too; every other key goes to the canvas.
            if (key is System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift
                    or System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl) return;
            System.Windows.Input.Keyboard.Focus(view); OnKey(this, e);
        };
        // On a feedback step with a task open there is neither Skip nor Next, so TourNext is null.
        TourNext = upNow ? skip : next;
        AutomationProperties.SetName(card,
            $"Tour, step {tourStep + 1} of {tourSteps.Count}: {step.Title}. {body}");

        // Point at the thing: the task's own target or the step's aim when it has
        // one, else the control the step is about.
        var index = Array.FindIndex(RailTourSteps, s => s.Title == step.Title);
        var marked = stage?.Target() ?? step.Aim?.Invoke();
        // The first rail item's container may not be generated yet. In that case the card points
        // at the rail.
        UIElement target = marked
            ?? (feedbackStep ? projectStrip.FeedbackTileForTest ?? (UIElement)projectStrip
                : step == DevicesStep ? devices
                : step == SignInStep || step == SignedInStep
                    ? accountCard ?? (UIElement)projectStrip
                : index switch
                {
                    0 => rail.ItemContainerGenerator.ContainerFromIndex(0) as UIElement ?? rail,
                    1 => railSearch,
                    2 or 3 => projectStrip,
                    _ => rail,
                });
        tour.PlacementTarget = target;
        // Above wins over below when a step asks for both.
        var below = index == 1 || step == DevicesStep;
        var above = step.Above;
        tour.Placement = above ? PlacementMode.Top
            : below ? PlacementMode.Bottom : PlacementMode.Right;
        // The pointer is part of the panel, measured with it.
        tour.Child = WithPointer(card, target, below, above);
        // The offsets are reset so the previous step's centring does not carry over to this
        // target.
        tour.HorizontalOffset = tour.VerticalOffset = 0;
        if (tour.Child is FrameworkElement cardMeasure && target is FrameworkElement under)
        {   // Centre the card on its target along the side it sits on.
            // The target's size comes from its last layout. For example, with a Right placement, a
            // target 200 tall and a card 120 tall give an offset of (200 − 120) / 2 = 40. Below
            // placements are not centred.
            cardMeasure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (above)
                tour.HorizontalOffset = (under.ActualWidth - cardMeasure.DesiredSize.Width) / 2;
            else if (!below)
                tour.VerticalOffset = (under.ActualHeight - cardMeasure.DesiredSize.Height) / 2;
        }
        TourRing.Show(target);
        // Close and reopen so placement is recomputed against the target (WPF quirk).
        tour.IsOpen = false;
        // A fresh step after the first one stays hidden while the window is inactive, and
        // Activated opens it later. Redraws and step 1 always open.
        tour.IsOpen = IsActive || tourStep == 0 || !fresh;
        if (fresh)  // a redraw of the same step is not read again
            Announce($"Step {tourStep + 1} of {tourSteps.Count}: {step.Title}. {body}");

        TourTitleForTest = step.Title;
    }

    /// Whether the tour's playing step is done and waiting for Next.
    internal bool TourWaitsForNext =>
        tour is not null && tourStepDone && tourSteps[tourStep].WaitsForNext;

    /// Advance past a step that is done and waiting for Next. False while the
    /// step is not waiting.
    private bool TourEnter()
    {
        // This advances only when the step is done and waiting for Next. In every other case it
        // returns false.
        if (!TourWaitsForNext) return false;
        TourAdvance();
        return true;
    }

    /// Tab from the canvas moves into the tour card, onto its Next (or Skip)
    /// button. True when the key was taken, and needs no handling after.
    private bool TourTab(KeyEventArgs e)
    {
        if (tour is not { IsOpen: true } || TourNext is not { } next
            || e.Key != System.Windows.Input.Key.Tab || System.Windows.Input.Keyboard.Modifiers != ModifierKeys.None)
            return false;
        // Tab is taken only from the canvas itself. Other focused controls keep their normal Tab
        // handling.
        if (System.Windows.Input.Keyboard.FocusedElement != view) return false;
        System.Windows.Input.Keyboard.Focus(next);
        return true;
    }

    /// The tour card's Next button, or its Skip button while a task is open;
    /// null outside a tour.
    internal Button TourNext { get; private set; }
    /// Whether the tour card is open.
    internal bool TourShownForTest =>
        tour is { IsOpen: true };
    internal int TourStepForTest => tourStep;
    /// The tip's title as last laid out.
    public string TourTitleForTest { get; private set; }

    /// The buttons the open tour card carries, by their captions.
    public List<string> TourButtonsForTest =>
        TourCardForTest is { } card
            ? Buttons(card).Select(x => (string)x.Content).ToList() : [];
    private static IEnumerable<Button> Buttons(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            // The search does not look inside a button, so only outermost buttons are listed.
            if (child is Button b) yield return b;
            else foreach (var inner in Buttons(child)) yield return inner;
        }
    }
    public void EndTourForTest() => EndRailTour();
    /// The tour card, while the tour is playing, for a test to look at its letters
    /// instead of rendering them.
    internal FrameworkElement TourCardForTest =>
        tour?.Child as FrameworkElement;
    /// The tips' titles in order, for a test to check the tour as a whole.
    public List<string> TourStepTitlesForTest =>
        CurrentTourSteps().Select(s => s.Title).ToList();

    /// Close the coach-mark tour, wherever it was left. finished only when the
    /// last step is passed; otherwise the step is kept for Resume Tour.
    private void EndRailTour(bool finished = false)
    {
        if (tour is null) return;
        // A one-card tour leaves the resume point alone.
        if (tourSteps.Count > 1)
            Prefs.TourResumeAt = finished ? "" : tourSteps[tourStep].Id;
        // Stopping the watch prevents a later tick from checking a step of a tour that has ended.
        tourWatch?.Stop(); tourWatch = null;
        var card = tour.Child as FrameworkElement;
        // Whether the card held focus is read before the popup closes. Focus then goes back to the
        // canvas instead of being left nowhere.
        bool hadFocus = card is not null && card.IsKeyboardFocusWithin;
        // Clearing TourNext switches off Tab-into-card and the skip/next focus hand-off.
        tour.IsOpen = false; tour = null; TourNext = null;
        TourRing.Hide();
        if (hadFocus) System.Windows.Input.Keyboard.Focus(view);
        Deactivated -= HideTourWhileAway; Activated -= ShowTourAgain;
        ClosePractice();
        AppLog.Write(finished ? "first run: tour finished" : "first run: tour ended");
    }
}
