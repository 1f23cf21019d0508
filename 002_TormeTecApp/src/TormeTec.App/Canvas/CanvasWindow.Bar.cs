/*
 * Builds the canvas's bottom bar once and paints it in the window's theme. BuildToolbar makes the
 * tool buttons, the colour and size-and-font round buttons, the microphone, undo and redo, the
 * zoom chip, the Copy and Send pills and More, in that order, then sets the row into the toolbar
 * with the light-slider capsules stacked above it. The two pop-outs are built only after the
 * colour and size buttons exist, because each is anchored to one of them. DressBar runs last,
 * since it styles the pop-outs' Border cards. Any later theme change can run DressBar again;
 * barSyncing keeps its change to the fill switch from reaching the controller.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Color = System.Windows.Media.Color;

namespace TormeTec.App.Canvas;

// The bar at the foot of the canvas, the Mac's order: the tools, the colour and the size-and-font
// pop-outs, the microphone, undo and redo, the zoom, then Copy, Send and More. The light sliders
// float above it in capsules of their own, shown only while a spotlight or a magnifier is there.
internal sealed partial class CanvasWindow
{
    /// <summary>True while the bar is being brought in line with the canvas, so the switches it
    /// sets do not act as if someone had flipped them.</summary>
    private bool barSyncing;

    private void BuildToolbar()
    {
        // The tools in the Mac's order, the pencil beside the arrow, each with its key and what it is for.
        ToolButton(CanvasTool.Select, SelectIcon, "Select: pick marks and shots, drag to move them. Press V");
        ToolButton(CanvasTool.Arrow, c => Sidebar.CurvedArrow(c), "Arrow: drag from where the note goes to what it points at. Press A");
        ToolButton(CanvasTool.Pencil, c => Drawn("M3.5,13 C5.5,9 7,14.5 9,10.5 S12.5,6 14.5,9", c, false), "Pencil: draw freehand. Press P");
        ToolButton(CanvasTool.Text, TextIcon, "Text: click where the comment goes and type. Press T");
        ToolButton(CanvasTool.Box, c => Sidebar.BoxIcon(c), "Box: drag round something. Ctrl-drag draws one any time. Press B");
        ToolButton(CanvasTool.Redaction, c => Sidebar.RedactIcon(c), "Redact: drag over what is private to pixelate it. Alt-drag does it any time. Press R");
        ToolButton(CanvasTool.Spotlight, c => Sidebar.SpotlightIcon(c), "Spotlight: drag round what matters and the rest dims. Press S");
        ToolButton(CanvasTool.Magnifier, c => Sidebar.MagnifierIcon(c), "Magnifier: drag out a circle that enlarges what is under it. Press M");
        ToolButton(CanvasTool.Highlighter, c => Drawn("M4,13.5 L10.5,7 L13,9.5 L6.5,16 H4 Z M11.5,6 L13,4.5 L15.5,7 L14,8.5 Z", c, true),
            "Highlighter: drag along a line, like a marker pen. Press H");
        // The buttons join the row in one pass, after all nine are made, so the divider lands
        // straight after the last tool.
        foreach (var b in toolButtons.Values) barRow.Children.Add(b);   // in the order made: the Mac's
        barRow.Children.Add(Divider());

        // Colour and size-and-font, each opening its pop-out above the bar.
        wellButton = Sidebar.Round(c =>
        {
            (wellDot.Parent as Panel)?.Children.Remove(wellDot);
            // The dot is first taken off any panel it sits in, because a WPF element can have only
            // one parent; if this content is built again, the same dot is moved into the new Grid
            // instead of throwing.
            return new Grid { Children = { wellDot } };
        }, Big, () => BarTheme);
        // The pop-out uses StaysOpen false, so a click elsewhere closes it; this click flips it,
        // so a second click on the well closes it too.
        wellButton.Click += (_, _) => Toggle(colorPopup);
        AutomationProperties.SetName(wellButton, "Colour");
        tips.Add(wellButton, "Colour: for the next mark and the picked ones. Press 1 to 6", HoverTips.Side.Above);
        roundButtons.Add(wellButton);
        barRow.Children.Add(wellButton);

        styleBadge.FontSize = 9;
        styleBadge.FontWeight = FontWeights.Bold;
        styleBadge.FontFamily = Theme.Ui;
        styleBadge.HorizontalAlignment = HorizontalAlignment.Right;
        styleBadge.VerticalAlignment = VerticalAlignment.Bottom;
        // The negative right and bottom margins push the badge 4 px past the 22×22 grid's corner,
        // so it overhangs the text icon.
        styleBadge.Margin = new Thickness(0, 0, -4, -4);
        styleButton = Sidebar.Round(c =>
        {
            (styleBadge.Parent as Panel)?.Children.Remove(styleBadge);
            // Same detach as the colour dot, for the badge, before it goes into a fresh Grid.
            return new Grid { Width = 22, Height = 22, Children = { Larger(TextIcon(c)), styleBadge } };
        }, Big, () => BarTheme);
        styleButton.Click += (_, _) => Toggle(stylePopup);
        AutomationProperties.SetName(styleButton, "Size and font");
        tips.Add(styleButton, "Size and font  ([ and ] change the size)", HoverTips.Side.Above);
        roundButtons.Add(styleButton);
        barRow.Children.Add(styleButton);

        // The microphone: a click talks, a right click chooses the language.
        TalkButton(barRow);
        // TalkButton may leave micButton null; the template, menu and tip are set only when it
        // exists.
        if (micButton is { } mic)
        {
            mic.Template = Sidebar.PlainTemplate();
            // Marking the event handled keeps the right click from going on to the button; it only
            // opens the language menu.
            mic.PreviewMouseRightButtonUp += (_, e) => { OpenMicMenu(); e.Handled = true; };
            // The tip is given as a function, so its words can follow Prefs.TalkEnabled and the
            // current talk key rather than those at build time.
            tips.Add(mic, () => Prefs.TalkEnabled
                ? "Click to talk, click again to finish (or hold " + TormeTec.Core.TalkKeys.Name(Prefs.TalkKey) + "): the words become a comment"
                : "Talk to annotate is off (Settings > General)", HoverTips.Side.Above);
        }
        barRow.Children.Add(Divider());

        undoButton = Sidebar.Round(c => Sidebar.Glyph("\uE7A7", c, 16), Big, () => BarTheme);
        // Undo goes through the same UndoKey path as Ctrl+Z. Focus then goes back to the view,
        // since clicking the button takes keyboard focus and the canvas's keys would stop working.
        undoButton.Click += (_, _) => { UndoKey(System.Windows.Input.Key.Z, false); Keyboard.Focus(view); };
        AutomationProperties.SetName(undoButton, "Undo");
        tips.Add(undoButton, "Undo  (Ctrl+Z)", HoverTips.Side.Above);
        redoButton = Sidebar.Round(c => Sidebar.Glyph("\uE7A6", c, 16), Big, () => BarTheme);
        redoButton.Click += (_, _) => { Controller.Redo(); Keyboard.Focus(view); };
        AutomationProperties.SetName(redoButton, "Redo");
        tips.Add(redoButton, "Redo  (Ctrl+Shift+Z)", HoverTips.Side.Above);
        roundButtons.Add(undoButton);
        roundButtons.Add(redoButton);
        barRow.Children.Add(undoButton);
        barRow.Children.Add(redoButton);

        // The zoom, shown only while the page is not fitted; a click fits it again.
        zoomWords.FontFamily = Theme.Ui;
        zoomWords.FontSize = 12;
        zoomWords.FontWeight = FontWeights.SemiBold;
        zoomWords.VerticalAlignment = VerticalAlignment.Center;
        zoomChip.Child = zoomWords;
        zoomChip.CornerRadius = new CornerRadius(13);
        zoomChip.Padding = new Thickness(10, 4, 10, 4);
        zoomChip.VerticalAlignment = VerticalAlignment.Center;
        // A plain template, so the chip's own rounded background is all that shows; KeyboardReach
        // gives it a focus ring of the same 13 radius.
        zoomButton = new Button
        {
            Template = Sidebar.PlainTemplate(), Content = zoomChip, Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center, FocusVisualStyle = KeyboardReach.Ring(13), Cursor = Cursors.Hand,
        };
        zoomButton.Click += (_, _) => { FitAll(); Keyboard.Focus(view); };
        AutomationProperties.SetName(zoomButton, "Zoom to fit");
        tips.Add(zoomButton, "Zoom to fit  (Ctrl+Alt+0)", HoverTips.Side.Above);
        barRow.Children.Add(zoomButton);

        // Copy and Send, the bar's two commands, and More.
        copyPillButton = Pill(copyPill, copyIcon, copyWords, copyKeys, false);
        copyPillButton.Margin = new Thickness(6, 0, 0, 0);
        copyPillButton.Click += (_, _) => { Copy(); Keyboard.Focus(view); };
        tips.Add(copyPillButton, "Copy to the clipboard  (Enter)", HoverTips.Side.Above);
        sendPillButton = Pill(sendPill, sendIcon, sendWords, sendKeys, true);
        sendPillButton.Margin = new Thickness(6, 0, 0, 0);
        // An open send picker is closed first. With a target set, the click sends at once; with
        // none, it opens the send menu under this pill.
        sendPillButton.Click += (_, _) =>
        {
            if (SendPicker.IsOpen) SendPicker.Close();
            if (HasSendTarget) Send();
            else OpenSendMenu(sendPillButton);
        };
        // When SendPillTip is null, the tip falls back to the general Ctrl+Enter text.
        tips.Add(sendPillButton, () => SendPillTip ?? "Ctrl+Enter: paste into the app you were in", HoverTips.Side.Above);
        barRow.Children.Add(copyPillButton);
        barRow.Children.Add(sendPillButton);
        moreButton = Sidebar.Round(c => Sidebar.Glyph(MoreGlyph, c, 16), Big, () => BarTheme);
        moreButton.Click += (_, _) => OpenMore();
        AutomationProperties.SetName(moreButton, "More");
        tips.Add(moreButton, "More: save, another shot, zoom and every shortcut", HoverTips.Side.Above);
        roundButtons.Add(moreButton);
        barRow.Children.Add(moreButton);
        // Both pills exist by now, so their starting look can be set.
        SetCopyPill(false);
        RefreshSendButton();

        toolbar.Child = barRow;
        toolbar.HorizontalAlignment = HorizontalAlignment.Center;
        toolbar.Padding = new Thickness(BarPad, 6, BarPad, 6);
        AutomationProperties.SetName(toolbar, "Toolbar");

        // wellButton and styleButton are made above; PlaceAbove anchors each pop-out to one of
        // them, so these calls must follow.
        BuildColourPopup();
        BuildStylePopup();

        // The light sliders, each in a capsule over the bar.
        spotlightCapsule.Child = spotlightPanel;
        lensCapsule.Child = lensPanel;
        // The two capsules share padding and an 8 px bottom margin, which leaves the gap between
        // them and the bar.
        foreach (var capsule in new[] { spotlightCapsule, lensCapsule })
        {
            capsule.Padding = new Thickness(12, 6, 12, 8);
            capsule.Margin = new Thickness(4, 0, 4, 8);
        }
        var capsules = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        capsules.Children.Add(spotlightCapsule);
        capsules.Children.Add(lensCapsule);
        // The capsules go into the stack before the toolbar, so they sit above it.
        bottomStack.Children.Add(capsules);
        bottomStack.Children.Add(toolbar);
        bottomBox.Child = bottomStack;
        // DressBar comes after both pop-outs are built, because it skips any pop-out whose child
        // is not yet a Border.
        UpdateEditControls();
        DressBar();
    }

    /// <summary>The six colours, the highlighter's three when a highlight is what is in hand,
    /// and the box's fill.</summary>
    private void BuildColourPopup()
    {
        paletteRow = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < TormeTec.App.Canvas.Style.Palette.Length; i++)
        {
            // The index is copied on each pass, so each swatch's lambdas keep their own value. A
            // for loop's variable is shared, so without the copy every click would read the final
            // count.
            int index = i;
            var ink = TormeTec.App.Canvas.Style.Palette[i];
            var swatch = Sidebar.Swatch(Color.FromRgb(ink.Red, ink.Green, ink.Blue), () => BarTheme,
                () => !Controller.Highlighting && Controller.Color == index);
            swatch.Click += (_, _) => PickColour(index);
            AutomationProperties.SetName(swatch, TormeTec.App.Canvas.Style.PaletteNames[i]);
            tips.Add(swatch, $"{TormeTec.App.Canvas.Style.PaletteNames[i]}. Press {i + 1}", HoverTips.Side.Above);
            swatches.Add(swatch);
            paletteRow.Children.Add(swatch);
        }
        for (int i = 0; i < TormeTec.App.Canvas.Style.Highlighters.Length; i++)
        {
            int index = i;
            var ink = TormeTec.App.Canvas.Style.Highlighters[i];
            var swatch = Sidebar.Swatch(Color.FromRgb(ink.Red, ink.Green, ink.Blue), () => BarTheme,
                () => Controller.Highlighting && Controller.HighlightColor == index);
            // Both rows call PickColour with an index from 0, so 0 is the first palette colour or
            // the first highlighter. Which one it sets is left to Controller.SetColor, and the
            // tips' keys count from 1 in both rows.
            swatch.Click += (_, _) => PickColour(index);
            AutomationProperties.SetName(swatch, TormeTec.App.Canvas.Style.HighlighterNames[i] + " highlighter");
            tips.Add(swatch, $"{TormeTec.App.Canvas.Style.HighlighterNames[i]} highlighter. Press {i + 1}", HoverTips.Side.Above);
            highlightSwatches.Add(swatch);
            highlightRow.Children.Add(swatch);
        }
        // The highlighter row and the fill section start collapsed; nothing in this method shows
        // them.
        highlightRow.Visibility = Visibility.Collapsed;

        var fillLabel = new TextBlock
        {
            Text = "Fill boxes", FontFamily = Theme.Ui, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
        };
        var fillRow = new DockPanel { LastChildFill = true, Margin = new Thickness(4, 10, 4, 0) };
        // The switch is docked right and added first, so the label, added last, fills the rest of
        // the row under LastChildFill.
        DockPanel.SetDock(fillSwitch, Dock.Right);
        fillRow.Children.Add(fillSwitch);
        fillRow.Children.Add(fillLabel);
        fillSection.Children.Add(fillRow);
        fillSection.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(fillSwitch, "Fill boxes with their colour");
        // Only a click sets the fill: the bar sets the switch itself whenever the pick changes.
        fillSwitch.Click += (_, _) => { if (!barSyncing) Controller.SetBoxFill(fillSwitch.IsChecked == true); };

        colorPopup.Child = PopupCard(new StackPanel { Children = { paletteRow, highlightRow, fillSection } });
        // The colour pop-out opens above the well; the ! holds because BuildToolbar assigns
        // wellButton before calling here.
        PlaceAbove(colorPopup, wellButton!);
    }

    /// <summary>The four sizes and the comments' font.</summary>
    private void BuildStylePopup()
    {
        var edit = (Panel)EditControls();
        // The panel from EditControls is emptied here, before the size control and font row are
        // made.
        edit.Children.Clear();
        sizeControl = new MacSegmented(SizeNames, Controller.Size, MacSegmented.LookOf(BarTheme), "Size");
        sizeButtons.AddRange(sizeControl.Segments);
        sizeControl.Picked += n =>
        {
            // StepSize takes a change, not a size, so the picked segment becomes the difference:
            // size 1 with segment 3 picked steps by +2.
            Controller.StepSize(n - Controller.Size);
            RefreshLook();
        };
        var fontLabel = new TextBlock
        {
            Text = "Font", FontFamily = Theme.Ui, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        };
        var fontRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        fontRow.Children.Add(fontLabel);
        // Without a font button the row holds only its label.
        if (fontButton is not null)
        {
            fontButton.Margin = new Thickness(0);
            fontRow.Children.Add(fontButton);
            tips.Add(fontButton, "The font of the picked comments and the next ones", HoverTips.Side.Above);
        }
        stylePopup.Child = PopupCard(new StackPanel { Children = { sizeControl, fontRow } });
        PlaceAbove(stylePopup, styleButton!);
    }

    /// <summary>
    /// Picking a colour closes the pop-out, redraws the swatches' state and returns keys to the
    /// canvas.
    /// </summary>
    private void PickColour(int index)
    {
        Controller.SetColor(index);
        colorPopup.IsOpen = false;
        RefreshLook();
        Keyboard.Focus(view);
    }

    private static void Toggle(Popup popup) => popup.IsOpen = !popup.IsOpen;

    private static void PlaceAbove(Popup popup, UIElement target)
    {
        popup.PlacementTarget = target;
        popup.Placement = PlacementMode.Top;
        // With Top placement, the −6 lifts the card 6 px clear of the button.
        popup.VerticalOffset = -6;
        // StaysOpen false closes the pop-out on any click outside it, which Toggle relies on.
        popup.StaysOpen = false;
        popup.AllowsTransparency = true;
        popup.PopupAnimation = PopupAnimation.Fade;
    }

    /// <summary>
    /// The 10 px margin leaves room inside the transparent pop-out for the drop shadow DressBar
    /// adds. Background, border colour and shadow are all set there.
    /// </summary>
    private static Border PopupCard(UIElement content) => new()
    {
        Child = content,
        Padding = new Thickness(12),
        Margin = new Thickness(10),
        CornerRadius = new CornerRadius(16),
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// A hairline of 40-alpha grey that ignores the mouse, so clicks in the gap fall through to the
    /// bar.
    /// </summary>
    private static FrameworkElement Divider() => new Border
    {
        Width = 1, Height = 22, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
        Background = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)), IsHitTestVisible = false,
    };

    /// <summary>The bar, its capsules and its pop-outs in the window's theme.</summary>
    private void DressBar()
    {
        var t = BarTheme;
        // A near-opaque plate, dark or light by theme, shared by the toolbar and both capsules.
        Color plate = t.Dark ? Color.FromArgb(0xF2, 0x2C, 0x2C, 0x2F) : Color.FromArgb(0xF7, 0xFC, 0xFC, 0xFD);
        foreach (var face in new[] { toolbar, spotlightCapsule, lensCapsule })
        {
            face.Background = Theme.B(plate);
            face.BorderBrush = Theme.B(t.Hairline);
            face.BorderThickness = new Thickness(1);
            // The toolbar gets the rounder 26 radius; the capsules get 18.
            face.CornerRadius = new CornerRadius(face == toolbar ? 26 : 18);
            face.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Direction = 270, Opacity = t.Dark ? 0.45 : 0.16 };
        }
        foreach (var popup in new[] { colorPopup, stylePopup })
        {
            // A pop-out whose child is not a Border card is left unstyled.
            if (popup.Child is not Border card) continue;
            card.Background = Theme.B(t.Panel);
            card.BorderBrush = Theme.B(t.Hairline);
            card.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = t.Dark ? 0.45 : 0.18 };
            // Set as an inherited value, so text inside the card takes the theme's label colour
            // unless it sets its own.
            System.Windows.Documents.TextElement.SetForeground(card, Theme.B(t.Label));
        }
        zoomChip.Background = Theme.B(t.Dark ? Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x14, 0, 0, 0));
        zoomWords.Foreground = Theme.B(t.Label);
        styleBadge.Foreground = Theme.B(t.Secondary);
        if (micButton is { } mic) mic.Foreground = Theme.B(t.Label);
        // Each round button and swatch is repainted to pick up the theme now in force.
        foreach (var b in roundButtons.Concat(swatches).Concat(highlightSwatches)) Sidebar.Repaint(b);
        // The flag stays up while Apply restyles the switch, so the switch's Click handler ignores
        // anything Apply sets off and does not change the box fill. The finally lowers it even if
        // Apply throws.
        barSyncing = true;
        try { fillSwitch.Apply(t); }
        finally { barSyncing = false; }
        PaintPills();
    }
}
