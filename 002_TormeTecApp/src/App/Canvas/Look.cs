using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.Core;
using SkiaSharp;
using TormeTec.App.Sync;
using TormeTec.App.Share;
using TormeTec.App.Native;

namespace TormeTec.App.Canvas;

/// <summary>The checks of the window's sidebar, the hover tips and the script fonts.</summary>
static class LookChecks
{
    /// <summary>
    /// A no-op until Run installs the real callback, so a Check made outside Run records nothing.
    /// </summary>
    static Action<string, Func<bool>> check = (_, _) => { };
    static string folder = ".";

    static void Check(string name, Func<bool> test) => check("look: " + name, test);

    /// <summary>The sidebar, the hover tips and the script fonts.</summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Check and Render read these statics, so they must be set before either group runs.
        LookChecks.check = check;
        LookChecks.folder = folder;
        // Always passes. Its only purpose is to record the desktop's mode in the check's name.
        Check("Windows' app mode reads (" + (Theme.SystemIsDark() ? "dark" : "light") + ")", () => true);
        // Each group has its own try, so a failure in Sidebar still lets Fonts run.
        foreach (var (name, test) in new (string, Action)[] { (nameof(Sidebar), Sidebar), (nameof(Fonts), Fonts) })
        {
            try { test(); }
            catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException or ArgumentException or IOException or KeyNotFoundException)
            {
                // Only the listed exception types become a failing check named after the group.
                // Any other exception leaves Run, and the reset below is skipped.
                Check($"the {name.ToLowerInvariant()} checks ran ({ex.GetType().Name}: {ex.Message})", () => false);
            }
        }
        // Sidebar forces the light theme. This puts the desktop's choice back once both groups are
        // done.
        Theme.Override = null;
    }

    /// <summary>
    /// Each call builds a new controller and window, and the caller closes it.
    /// </summary>
    static CanvasWindow Window()
    {
        // A plain screenshot: a white ground with a little colour, which is what the toolbar is
        // meant to keep legible over.
        var image = new SKBitmap(new SKImageInfo(1600, 1000, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(image)) canvas.Clear(new SKColor(244, 245, 247));
        var (markup, images) = CaptureSession.Document(new FrozenScreen(
            new Win32.RECT { Left = 0, Top = 0, Right = 1600, Bottom = 1000 },
            2, image, "fake"), new SKRectI(200, 200, 1000, 700));
        var controller = new CanvasController(markup, images);
        return new CanvasWindow(controller, markup.Shots[0].Rect, 2, null);
    }

    static bool Wired(UIElement b, RoutedEvent? e = null)
    {
        // EventHandlersStore is non-public, so it is read by reflection. It is null until a
        // handler has been added, and then the answer is false. If the property or method cannot
        // be found, the result is also false.
        var store = typeof(UIElement).GetProperty("EventHandlersStore",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(b);
        if (store is null) return false;
        var handlers = store.GetType().GetMethod("GetRoutedEventHandlers", [typeof(RoutedEvent)])?
            .Invoke(store, [e ?? System.Windows.Controls.Primitives.ButtonBase.ClickEvent]);
        return handlers is RoutedEventHandlerInfo[] list && list.Length > 0;
    }

    /// <summary>
    /// The routed Click is raised directly, not through mouse input, so its handlers have run by
    /// the time this returns.
    /// </summary>
    static void Click(System.Windows.Controls.Primitives.ButtonBase b) =>
        b.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, b));

    static void Sidebar()
    {
        Theme.Override = false; // Light, explicitly, so the pictures and the checks do not depend on the desktop.
        // The sidebar starts expanded so the Ctrl+Shift+S checks below begin from a known state.
        Prefs.SetFlag("canvas.sidebarCollapsed", false);
        var w = Window();
        var c = w.Controller;
        var bar = w.SidebarForTest;
        var tb = w.ToolbarForTest;
        w.LayoutForTest(1000, 528);

        var buttons = w.BarButtonsForTest;
        CommandRow[] rows = [w.CopyRowForTest, w.SendRowForTest, w.AddRowForTest];

        Check("the sidebar's commands: " + string.Join(", ", rows.Select(r => r?.Title ?? "missing")),
            () => rows.All(r => Desc(r, bar) && r.Title.Length > 0) && w.CopyRowForTest.Title == "Copy to clipboard" && w.AddRowForTest.Title == "Add another screenshot to this canvas" && (w.SendRowForTest.Title == "Paste into…" || w.SendRowForTest.Title.StartsWith("Paste into ", StringComparison.Ordinal)));
        // Send is Ctrl+Enter, the Mac's "Paste into…": the destination's own name, or just
        // "Paste into…" when there is none. It never repeats Copy's title.
        Check("the Send row never repeats Copy's title", () => w.SendRowForTest.Title != w.CopyRowForTest.Title);
        // The panel holding Copy's row is the sidebar's list that the orders below are measured
        // in.
        var panel = (Panel)VisualTreeHelper.GetParent(w.CopyRowForTest);
        int IndexOf(UIElement e)
        {
            // The walk climbs from the element to the ancestor that sits directly in that panel.
            // It gives -1 when the element is not under the panel at all.
            for (UIElement? node = e; node is not null; node = VisualTreeHelper.GetParent(node) as UIElement)
                if (VisualTreeHelper.GetParent(node) == panel) return panel.Children.IndexOf(node);
            return -1;
        }
        Check("in the Mac's order: Copy, Send, another shot, the share link",
            () => IndexOf(w.CopyRowForTest) < IndexOf(w.SendRowForTest) && IndexOf(w.SendRowForTest) < IndexOf(w.AddRowForTest)
                  && IndexOf(w.AddRowForTest) < IndexOf(w.ShareSlotForTest));
        Check("the account heads the project strip, not the sidebar (the Mac's 094ec97): Sign in with Google signed out, the account signed in",
            () => !Accounts.Available || w.IsWelcome
                || (w.AccountCardForTest is { } account
                    && ReferenceEquals(w.Projects.AccountForTest, account) && IndexOf(account) < 0
                    && (Accounts.ActiveProfile is not { } profile
                        ? w.AccountCardLinesForTest().Contains(w.Projects.Expanded ? "Sign in with Google" : "Sign in")
                        : !w.Projects.Expanded ? !w.AccountCardLinesForTest().Contains(profile.Email)
                        : w.AccountCardLinesForTest().Contains(profile.Email))));
        Check("the share link card is in the sidebar", () => w.ShareSlotForTest is Border { Child: ShareCard }
            && Desc(w.ShareSlotForTest, bar));
        Check("the rows show their keys: Enter, Ctrl Enter, Ctrl N",
            () => w.CopyRowForTest.Keys.SequenceEqual(new[] { "Enter" })
                && w.SendRowForTest.Keys.SequenceEqual(new[] { "Ctrl", "Enter" })
                && w.AddRowForTest.Keys.SequenceEqual(new[] { "Ctrl", "N" }));

        // Every control on the bar answers a click, and arms what it shows. Copy and Send are the
        // look's two commands (Copy and Share), in the Mac's circles.
        var toolControls = w.ToolButtonsForTest.Select(t => ((string Key, UIElement Element))(t.Key, t.Value));
        var circles = new List<(string Name, UIElement Element)>
        {
            ("Colour", buttons.Colour), ("Size and font", buttons.Size), ("Microphone", w.MicForTest),
            ("Undo", buttons.Undo), ("Redo", buttons.Redo), ("Zoom chip", buttons.Zoom), ("Copy", buttons.Copy), ("Send", buttons.Share), ("More", buttons.More),
        };
        // Tool buttons go first so the list follows the bar's order. The same list is reused for
        // the hover-tip check.
        circles.InsertRange(0, toolControls);
        var unwired = circles.Where(a => a.Element is not FrameworkElement e || !Desc(e, tb) || !Wired(e))
            .Select(a => a.Name).ToList();
        Check($"every toolbar control is on the bar and answers a click ({circles.Count}){(unwired.Count > 0 ? ": not " + string.Join(", ", unwired) : "")}", () => unwired.Count == 0);
        // Colour and size and font sit in one pop-out each, above the bar, and are hidden until asked.
        var popped = w.SwatchesForTest.Cast<UIElement>().Concat(w.SizeButtonsForTest).Append(w.FontButtonForTest).ToList();
        // Eleven controls: six swatches, four sizes and the font button.
        Check($"the colour and size-and-font pop-outs hold the six colours, the four sizes and the font ({popped.Count})",
            () => popped.Count == 11
                  && w.SwatchesForTest.All(s => Desc(s, (FrameworkElement)w.ColorPopupForTest.Child) && Wired(s))
                  && w.SizeButtonsForTest.Cast<System.Windows.Controls.Primitives.ButtonBase>().Append(w.FontButtonForTest)
                      .All(s => Desc(s, (FrameworkElement)w.StylePopupForTest.Child) && Wired(s)));
        // Same positions as the Mac: tools, the pop-out circles, the microphone, undo, redo,
        // then Copy, Send and More.
        var tools = w.ToolButtonsForTest.Values.ToList();
        Check("in the Mac's order: tools, colour, size and font, microphone, undo, redo, Copy, Send, More",
            () => tools.All(t => X(t, tb) < X(buttons.Colour, tb))
                  && X(buttons.Colour, tb) < X(buttons.Size, tb) && X(buttons.Size, tb) < X(w.MicForTest, tb)
                  && X(w.MicForTest, tb) < X(buttons.Undo, tb) && X(buttons.Undo, tb) < X(buttons.Redo, tb)
                  && X(buttons.Redo, tb) < X(buttons.Copy, tb) && X(buttons.Copy, tb) < X(buttons.Share, tb) && X(buttons.Share, tb) < X(buttons.More, tb));
        Check($"Copy and Send on the bar say so ({w.CopyPillForTest}, {w.SendPillForTest})",
            () => w.CopyPillForTest == "Copy" && w.SendPillForTest.Length > 0);
        // Send is a pill with a chevron on its right edge, at least 28 wide and the pill's height.
        var chev = w.sendChevronButton;
        // 34 is the height the pill is expected to have.
        Check($"Send's chevron is a segment of its own, at least 28 wide and the pill's height ({chev?.ActualWidth:0}×{chev?.ActualHeight:0})",
            () => chev is not null && chev.ActualWidth >= 28 && chev.ActualHeight >= 34);
        if (chev is not null)
        {
            // A click on the ▾ opens the card and the next closes it. StaysOpen keeps the card up
            // by itself; presses in the window go through WindowPress, which decides whether
            // they close it and whether they are used up.
            SendPicker.Close();
            // Each step below starts from the state the one before left. Close makes sure the
            // first click opens the card instead of closing one left up.
            Click(chev);
            bool opened = SendPicker.IsOpen;
            Check($"Send's card stays up by itself, its window closing it (StaysOpen {SendPicker.Current?.StaysOpen})",
                () => SendPicker.Current?.StaysOpen ?? false);
            // A press on the ▾ is not used up (see the last case below), so the click that follows
            // still reaches the ▾ and toggles the card closed.
            SendPicker.WindowPress(chev);
            Click(chev);
            Check($"Send's chevron opens the card and a second click closes it (opened {opened}, open {SendPicker.IsOpen})",
                () => opened && !SendPicker.IsOpen);
            // The next click opens it again, and Esc in the window closes it.
            Click(chev);
            bool third = SendPicker.IsOpen;
            SendPicker.WindowKey(Key.Escape);
            Check($"the next click opens it, and Esc in the window closes it (opened {third}, open {SendPicker.IsOpen})",
                () => third && !SendPicker.IsOpen);
            Click(chev);
            bool swallowed = SendPicker.WindowPress(w.CanvasAreaForTest);
            Check($"a press elsewhere in the window closes it, and goes no further (open {SendPicker.IsOpen})",
                () => !SendPicker.IsOpen && swallowed);
            Click(chev);
            bool openAgain = SendPicker.IsOpen;
            var sendPart = w.SendPillPartForTest;
            // With no Send part there is nothing to press. eaten is set to true so nothing is
            // called with null, and the check fails anyway.
            bool eaten = sendPart is null || SendPicker.WindowPress(sendPart);
            Check($"a press on the pill's Send part while the card is open closes it and is not used up, so the pill's own click sends (open {SendPicker.IsOpen}, eaten {eaten})",
                () => openAgain && sendPart is not null && !eaten && !SendPicker.IsOpen);
            Click(chev);
            bool onChevron = SendPicker.WindowPress(chev);
            Check($"…and a press on its ▾ is left to the ▾, which closes it (eaten {onChevron})",
                () => !onChevron && SendPicker.IsOpen);
            // The card is closed so nothing after this runs with it up.
            SendPicker.Close();
        }
        // The light sliders and the preview box are tall, so they pop out above the bar rather
        // than being sliced at the toolbar's height — and cost nothing until a spotlight or a
        // magnifier is asked for, or its context menu is.
        Check("the light sliders sit above the bar, hidden until a spotlight or a magnifier",
            () => w.SpotlightPanelForTest.Visibility == Visibility.Collapsed
                  && w.LensPanelForTest.Visibility == Visibility.Collapsed
                  && w.SpotlightPanelForTest.Parent is Border { Visibility: Visibility.Collapsed });
        Check("the send row's ▾ and right-click open where Ctrl+Enter sends",
            () => w.SendRowForTest.HasChevron && Wired(w.SendRowForTest, UIElement.PreviewMouseRightButtonUpEvent));

        // The rail scrolls on an overlay bar that reserves no width, so the cards keep theirs.
        var area = w.CanvasAreaForTest;
        var scroll = w.SidebarScrollForTest;
        // The overlay bar reserves no width, so the viewport is as wide as the ScrollViewer
        // itself, within half a unit.
        Check($"the sidebar scrolls only by an overlay bar ({scroll.ExtentHeight:0} in {scroll.ViewportHeight:0}, cards {scroll.ViewportWidth:0} wide of {scroll.ActualWidth:0})",
            () => scroll.ViewportHeight > 0 && Math.Abs(scroll.ViewportWidth - scroll.ActualWidth) < 0.5);
        var barBox = Box(tb, area);
        // Half a unit of slack on each edge absorbs layout rounding.
        Check($"the toolbar is whole inside the canvas area ({barBox} in {area.ActualWidth:0}×{area.ActualHeight:0}{(w.CompactForTest ? ", compact" : "")})",
            () => barBox.Width > 0 && barBox.Left >= -0.5 && barBox.Top >= -0.5 && barBox.Right <= area.ActualWidth + 0.5 && barBox.Bottom <= area.ActualHeight + 0.5);

        // A timing line and a first-opening key line are set so that both strips are present when
        // their positions are compared. Layout is then redone so the new text is measured.
        w.CaptureTiming = CanvasWindow.TimingText(43, 256);
        Prefs.CanvasesOpened = 1;
        w.UpdateKeyLineForTest();
        w.LayoutForTest(1000, 528);
        var content = (FrameworkElement)w.Content!;
        // The timing above the key line, the key line its own strip above the toolbar, down the
        // canvas' right edge: close together, clear of each other and of the bar.
        var timingBox = Box(w.TimingForTest, content);
        var keyBox = Box(w.KeyLineBoxForTest, content);
        var toolBox = Box(tb, content);
        Check($"the timing ({timingBox}) and the key line ({keyBox}) do not overlap, nor the key line and the bar ({toolBox})",
            () => timingBox.Width > 0 && keyBox.Width > 0 && !timingBox.IntersectsWith(keyBox) && !keyBox.IntersectsWith(toolBox));
        var send = w.SendRowForTest;
        // A title never wraps: the row widens for the sentence instead.
        Check($"no command title wraps: Copy {w.CopyRowForTest.TitleLines} line, Send ({send.Title}) {send.TitleLines}; another shot {w.AddRowForTest.TitleLines} (two on the Mac, up to three in Segoe UI)",
            () => w.CopyRowForTest.TitleLines == 1
                && (send.TitleLines == 1
                    || (send.Title.Length >= "Paste into Claude".Length && send.TitleLines is 2 or 3))
                && w.AddRowForTest.TitleLines is >= 1 and <= 3);

        Render(content, 1000, 528, "look-window-light.png", Theme.Light.Rail);
        w.CaptureTiming = null;

        // The tools arm, the way a click on a tool lands.
        Click(w.ToolButtonsForTest["Box"]);
        // Box arms as ItemKind.Box. Arrow then arms as no tool at all, so Tool reads null.
        bool box = c.Tool is ItemKind.Box;
        Click(w.ToolButtonsForTest["Arrow"]);
        Check("the tools arm: Box, then Arrow", () => box && c.Tool is null);
        // One colour across every tool: the swatch in the bar recolours the marks.
        Click(w.SwatchesForTest[3]);
        Check("a swatch picks its colour (blue)", () => c.Color == 3);
        // Swatch 0 puts the first colour back for the checks that follow.
        Click(w.SwatchesForTest[0]);
        // The size-and-font pop-out holds the Mac's four sizes.
        var size = c.Size;
        Click(w.SizeButtonsForTest[0]);
        Check("S makes the next mark small and the bar shows it (" + w.SizeShownForTest + ")",
            () => c.Size == 0 && w.SizeShownForTest == "S");
        Click(w.SizeButtonsForTest[size]);
        Check("and back", () => c.Size == size);

        // Undo, redo, copy, share, reset.
        Check("Undo is greyed with nothing to undo", () => !buttons.Undo.IsEnabled);
        c.Tool = ItemKind.Box;
        c.PointerDown(new Pt(150, 150), CanvasController.Mods.None, 4, 1);
        c.PointerMove(new Pt(300, 260), CanvasController.Mods.None);
        c.PointerUp(new Pt(300, 260), CanvasController.Mods.None);
        // Expected to be 1: the one box drawn above on an empty markup.
        var drawn = c.Markup.Items.Count;
        Click(buttons.Undo);
        Check($"the bar's Undo takes the box back ({drawn} then {c.Markup.Items.Count})",
            () => drawn == 1 && c.Markup.Items.Count == 0 && buttons.Redo.IsEnabled);
        Click(buttons.Redo);
        Check("and Redo brings it", () => c.Markup.Items.Count == 1);
        // The copy is written to Exporter.ClipboardOverride, whose file is what the check looks
        // for.
        Click(w.CopyRowForTest);
        // Flashed updates the row and the bar's Copy at once.
        Check("Copy copies, and its row and the bar's Copy say so until the shot changes",
            () => w.CopyRowForTest.IsFlashed && w.CopyRowForTest.ShownTitle == "Copied to clipboard"
                  && w.CopyPillForTest == "Copied" && File.Exists(Exporter.ClipboardOverride));
        // Share's window is the picker case above; nothing else is checked about it here.

        // The sheet: the card and its ? button both open it.
        w.ToggleShortcuts();
        bool sheet = w.ShortcutsShown;
        w.PressLookForTest(Key.Escape, false, false);
        Check("All shortcuts opens the sheet, Escape puts it away", () => sheet && !w.ShortcutsShown);
        // PressLookForTest returns whether the look handled the key. ? must be handled both times,
        // opening and then closing the sheet.
        Check("? opens it too", () => w.PressLookForTest(Key.OemQuestion, false, false) && w.ShortcutsShown
            && w.PressLookForTest(Key.OemQuestion, false, false) && !w.ShortcutsShown);
        Check("Ctrl+S alone is not the look's", () => !w.PressLookForTest(Key.S, true, false));
        w.PressLookForTest(Key.S, true, true);
        // Read with a default of false, so this only passes when the fold was actually stored.
        bool folded = !w.SidebarShown && Prefs.Flag("canvas.sidebarCollapsed", false);
        // A second window reads the stored preference as it opens. It is closed at once.
        var next = Window();
        bool stays = !next.SidebarShown;
        next.Close();
        // The second press unfolds it again, so the stored preference ends where this run found
        // it.
        w.PressLookForTest(Key.S, true, true);
        Check("Ctrl+Shift+S folds the sidebar away, the next canvas opens without it, and it comes back",
            () => folded && stays && w.SidebarShown && !Prefs.Flag("canvas.sidebarCollapsed", true));

        // Every control has a hover tip, and the tip answers the right question: a chord is
        // drawn as one key, the pop-outs show the size and the destination behind Send.
        var tips = w.TipsForTest;
        var controls = circles
            .Concat(rows.Select(r => ((string Title, UIElement Element))(r.Title, r)))
            .Concat(w.SwatchesForTest.Select(s => ((string Title, UIElement Element))("swatch", s)));
        // Entries that are not FrameworkElements are not looked up and never count as missing.
        var missing = controls.Where(a => a.Element is FrameworkElement e && string.IsNullOrEmpty(tips.TipFor(e))).ToList();
        Check("every control has a hover tip" + (missing.Count > 0 ? ": not " + string.Join(", ", missing.Select(a => a.Item1)) : ""),
            () => missing.Count == 0);
        tips.Show(buttons.Undo);
        Check($"Undo's tip is its name with Ctrl+Z big beside it ({tips.Shown})",
            () => tips.Shown is (_, "Undo", "Ctrl+Z"));
        tips.Show(w.ToolButtonsForTest["Redaction"]);
        Check($"Redact's tip keys R ({tips.Shown})",
            () => tips.Shown is { Item2: var title, Item3: "R" } && title.StartsWith("Redact", StringComparison.Ordinal));
        tips.Show(w.SendRowForTest);
        Check($"Send's tip follows the menu: Ctrl+Enter and where it goes ({tips.Shown})",
            () => tips.Shown is (_, _, "Ctrl+Enter"));
        tips.Show(buttons.Size);
        Check($"the size-and-font tip names both, with [ and ] ({tips.Shown})",
            () => tips.Shown is { Item2: var sized, Item3: "[+]" } && sized.StartsWith("Size ", StringComparison.Ordinal));
        tips.Dismiss();
        Check("a click or a key puts the tip away", () => tips.Shown is null);
        // 450 ms before the first tip, and 700 ms within which the next tip shows at once.
        Check($"the tips wait {HoverTips.Rest.TotalSeconds} s, and the next comes at once within {HoverTips.Warm.TotalSeconds} s",
            () => HoverTips.Rest.TotalMilliseconds == 450 && HoverTips.Warm.TotalMilliseconds == 700);

        // The key line names the three gestures for a canvas' first openings,
        // then only ? for more.
        Prefs.CanvasesOpened = 1;
        w.UpdateKeyLineForTest();
        var early = w.KeyLineForTest;
        // 13 openings is past the first ones, when the key line shrinks to "?". The count is put
        // back to 0 afterwards.
        Prefs.CanvasesOpened = 13;
        w.UpdateKeyLineForTest();
        var late = w.KeyLineForTest;
        Check($"the key line names the gestures at first ({early}), then only ? ({late})",
            () => early.Contains("Drag: arrow", StringComparison.Ordinal) && early.Contains("Click: text", StringComparison.Ordinal)
                  && early.EndsWith("All shortcuts  ?", StringComparison.Ordinal) && late == "?");
        Prefs.CanvasesOpened = 0;
        w.UpdateKeyLineForTest();

        // The corner keeps the capture's timing, as one compact line.
        w.CaptureTiming = CanvasWindow.TimingText(38.2, 71.6);
        Check($"the window's corner shows the capture's timing ({w.CaptureTiming})",
            () => w.CaptureTiming == "frozen in 38 ms, overlay up in 72 ms");
        Check($"the last capture's timing is kept ({CaptureSession.LastTiming ?? "none yet"})",
            () => CaptureSession.LastTiming is null || Regex.IsMatch(CaptureSession.LastTiming, @"^frozen in \d+ ms(, overlay up in \d+ ms)?$"));

        // In dark as well, which is how the look opens on a dark desktop: the same controls, the
        // dark plates, and not a sliver of a card cut short.
        foreach (var dark in new[] { false, true })
        {
            var t = dark ? Theme.DarkTheme : Theme.Light;
            w.ApplyTheme(t);
            string name = dark ? "dark" : "light";
            Check($"the sidebar draws in {name} ({t.Panel})", () => w.ThemeForTest == t);
            if (dark)
            {
                w.LayoutForTest(1000, 528);
                Render((FrameworkElement)w.Content!, 1000, 528, "look-window-dark.png", t.Rail);
            }
            // A larger layout, 1440×900, for the sidebar pictures and the cut-short checks.
            w.LayoutForTest(1440, 900);
            Render(bar, bar.ActualWidth, bar.ActualHeight, "look-sidebar-" + name + ".png", t.Rail);
            var cut = Cut(w.ShareSlotForTest).Concat(Cut(w.CopyRowForTest)).Concat(Cut(w.SendRowForTest)).Concat(Cut(w.AddRowForTest)).ToList();
            Check($"the sidebar ({name}): no card or line in it is cut short ({string.Join("; ", cut)})", () => cut.Count == 0);
            Render(tb, double.PositiveInfinity, double.PositiveInfinity, "look-toolbar-" + name + ".png", Colors.White);
            Render(HoverTips.Bubble("Undo", "Ctrl+Z", t), 340, double.PositiveInfinity, "look-tip-" + name + ".png", Colors.White);
            // A tip longer than the cap, which must wrap on the words and not run off the screen.
            Render(HoverTips.Bubble("Click to talk, click again to finish (or hold the key): the words become a comment", "Right Ctrl", t), 340, double.PositiveInfinity, "look-tip-long-" + name + ".png", Colors.White);
            Render(CanvasWindow.ShortcutsSheet("Right Ctrl", t), 760, double.PositiveInfinity,
                "look-shortcuts-" + name + ".png", Colors.White);
        }
        // Back to light for the Trash and Archive pictures.
        w.ApplyTheme(Theme.Light);
        Check("the pictures are written", () => File.Exists(Path.Combine(folder, "look-window-light.png")) && File.Exists(Path.Combine(folder, "look-sidebar-dark.png")));
        // These pictures are only logged on failure, never failed as checks. The finally block
        // always returns the shelf to Shots for whatever runs next.
        try
        {
            foreach (var (shot, file) in new[] { (ShelfStore.View.Trash, "look-window-trash-light.png"), (ShelfStore.View.Archive, "look-window-archive-light.png") })
            {
                ShelfStore.Showing = shot;
                w.RelistForTest();
                w.LayoutForTest(1000, 528);
                Render((FrameworkElement)w.Content!, 1000, 528, file, Theme.Light.Rail);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or NullReferenceException)
        {
            AppLog.Write("look check: Trash/Archive pictures not written (" + ex.Message + ")");
        }
        finally { ShelfStore.Showing = ShelfStore.View.Shots; }
        w.Close();
    }

    static Rect Box(FrameworkElement e, FrameworkElement within)
    {
        // A zero-width element, or one outside `within`, gives Rect.Empty instead of a transform
        // that would throw.
        if (e.ActualWidth <= 0 || !e.IsDescendantOf(within)) return Rect.Empty;
        return e.TransformToAncestor(within).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));
    }

    static double X(FrameworkElement e, FrameworkElement within)
    {
        var b = Box(e, within);
        // NaN makes every comparison false, so a missing or unlaid control fails the order checks
        // instead of passing by accident.
        return b.IsEmpty ? double.NaN : b.X;
    }

    /// <summary>Whether an element stands inside another's tree. `Visual.IsDescendantOf` is the
    /// call; a missing element is inside nothing.</summary>
    internal static bool Desc(FrameworkElement? e, FrameworkElement where) =>
        e is not null && e.IsDescendantOf(where);

    /// <summary>Every element of a view's visible tree, reporting any that draws past its own
    /// height: a sidebar that clips its cards is worse than one that scrolls.</summary>
    static IEnumerable<string> Cut(FrameworkElement root)
    {
        var all = new List<FrameworkElement>();

        void Walk(DependencyObject d)
        {
            if (d is FrameworkElement f && f.IsVisible) all.Add(f);
            // An element that is not Visible contributes nothing below it, so its subtree is not
            // walked. The element itself is only listed when IsVisible.
            if (d is FrameworkElement { Visibility: not Visibility.Visible }) return; // Collapsed adds no height, such as a popped-out style.
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                Walk(VisualTreeHelper.GetChild(d, i));
        }
        Walk(root);
        foreach (var e in all)
        {
            // DesiredSize includes the margins but RenderSize does not, so the margins come off
            // before comparing. For example, a desired 40 with margins 4 and 4 is 32 of content.
            // Rendered at 30, it is reported as "30 of 32". Half a unit is allowed for rounding.
            if (e.DesiredSize.Height - e.Margin.Top - e.Margin.Bottom > e.RenderSize.Height + 0.5)
                yield return $"{e.GetType().Name}{(e is TextBlock t ? " '" + t.Text + "'" : "")} " +
                             $"{e.RenderSize.Height:0.#} of {e.DesiredSize.Height - e.Margin.Top - e.Margin.Bottom:0.#}";
        }
    }

    static void Render(FrameworkElement e, double width, double height, string name, System.Windows.Media.Color plate)
    {
        try
        {
            // Pending layout is flushed before the element is measured again at the picture's
            // size.
            e.UpdateLayout();
            e.Measure(new Size(width, height));
            // An infinite width or height means "as big as the content wants": the measured
            // DesiredSize is used instead. That is how the toolbar and the tips are rendered at
            // their natural size.
            var size = new Size(double.IsInfinity(width) ? e.DesiredSize.Width : width,
                double.IsInfinity(height) ? e.DesiredSize.Height : height);
            e.Arrange(new Rect(size));
            e.UpdateLayout();
            // The bitmap is drawn at 192 DPI, twice WPF's 96, so every unit becomes two pixels. A
            // 1000×528 layout gives a 2000×1056 PNG, which is why both sides are doubled and
            // rounded up.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * 2), (int)Math.Ceiling(size.Height * 2), 192, 192, PixelFormats.Pbgra32);
            var backing = new DrawingVisual();
            using (var context = backing.RenderOpen())
                context.DrawRectangle(new SolidColorBrush(plate), null, new Rect(size));
            // The plate goes down first so transparent parts of the element show the plate colour
            // instead of being left empty in the PNG.
            bitmap.Render(backing);
            bitmap.Render(e);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(folder, name));
            encoder.Save(file);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or NullReferenceException or System.Runtime.InteropServices.COMException)
        {
            AppLog.Write($"look check: {name} not written ({ex.Message})");
        }
    }

    /// <summary>The script fonts: a comment lays out in the maps, and falls back on Hebrew,
    /// Arabic, Thai, Korean, Japanese and kanji. Each fallback must be the expected family, bold,
    /// and the one the comment's runs actually use.</summary>
    static void Fonts()
    {
        var primary = FontMap.Typeface("Menlo-Bold");
        (string Script, string Text, string Family)[] probes =
        [
            ("Hebrew", "שלום, זה חץ", "Rubik"), ("Arabic", "مرحبا بالعالم", "Readex Pro"),
            ("Thai", "สวัสดีครับ", "IBM Plex Sans Thai"), ("Korean", "안녕하세요", "Noto Sans KR"),
            ("Japanese", "これを直して", "Yu Gothic UI"),
        ];
        var items = new List<Item>();
        double top = 30;
        foreach (var (script, text, family) in probes)
        {
            // The fallback is chosen from the text's first code point together with the whole
            // text, so the rest of the string can weigh in, as the kana do for Japanese.
            var face = FontMap.Fallback(primary, char.ConvertToUtf32(text, 0), text);
            var probe = new Item
            {
                Id = Guid.NewGuid(), Kind = ItemKind.Text, Color = 0, Size = 2,
                Anchor = new Pt(20, top), Side = TextSide.Right, Width = 520, Font = "Menlo-Bold",
                String = script + ": " + text,
            };
            var laid = new CommentLayout(probe, 1);
            var used = laid.Lines.SelectMany(l => l.Runs).Select(r => r.Typeface.FamilyName).Distinct().ToList();
            Check($"{script} falls back to {family} ({face.FamilyName}, bold {face.FontStyle.Weight}; the comment uses {string.Join(", ", used)})",
                () => string.Equals(face.FamilyName, family, StringComparison.OrdinalIgnoreCase) && face.FontStyle.Weight >= (int)SKFontStyleWeight.SemiBold
                      && used.Contains(face.FamilyName));
            items.Add(probe);
            // Probes sit 48 apart from 30 down: 30, 78, 126, 174 and 222.
            top += 48;
        }
        // Kanji by themselves, in a font that cannot form them: Yu Gothic UI has some kanji glyphs
        // but leaves 感じ, 川 and 府 blank, and only kana count as evidence.
        var kanji = FontMap.Fallback(primary, '漢', "漢字");
        Check("kanji without kana is not set in Yu Gothic UI (" + kanji.FamilyName + ")",
            () => kanji.FamilyName != "Yu Gothic UI");
        // The comment's text box must take the same chain: a run set in a face that cannot write
        // the script shows it as boxes while typing, however right it is in the drawing.
        var editor = ScriptFontFiles.EditorFamily(primary.FamilyName, "שלום", bold: true);
        Check("the comment's text box has the same fallbacks (" + editor.Source + ")",
            () => editor.Source.Contains("./#Rubik", StringComparison.Ordinal) && editor.Source.StartsWith(primary.FamilyName, StringComparison.Ordinal)
                  && ScriptFontFiles.Folder is { } folder && File.Exists(Path.Combine(folder, "Rubik-Bold.ttf")));
        // Drawn from the comments, the way a capture's comments are.
        var id = Guid.NewGuid();
        using var backing = new SKBitmap(new SKImageInfo(1200, 600, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(backing)) canvas.Clear(SKColors.White);
        // A 600×300 shot backed by a 1200×600 bitmap, at 2 pixels per unit.
        var scene = new Scene(new Markup([new Shot(id, Pt.Zero, new Sz(600, 300), new Rct(0, 0, 600, 300))],
                1, items), new Dictionary<Guid, ShotImage> { [id] = new(backing, 2) });
        var drawn = items.Select(i => Renderer.DrawnBounds(i, 1, false, new CommentLayout(i, 1))).ToList();
        var image = Exporter.Render(scene, drawn, 16);
        try
        {
            // A null image writes no file and fails the check. The finally block disposes the
            // image either way.
            if (image is not null) File.WriteAllBytes(Path.Combine(folder, "look-scripts.png"), Exporter.Png(image));
            Check("the five scripts are drawn to look-scripts.png", () => image is not null);
        }
        finally { image?.Dispose(); }
    }
}
