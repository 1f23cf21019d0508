using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>The window and every way of bringing it up and taking it down: its menu and
/// buttons, its keys, reopening the capture on the screen, the rail, search, saving, and
/// closing.</summary>
internal sealed partial class CanvasWindow
{
    /// <summary>While a text is being written, Escape or a Ctrl shortcut finishes the word and
    /// hands the keys back to the canvas; select all, paste, cut, Enter and the bare modifiers
    /// stay the text box's.</summary>
    private void OfferGivesWay(System.Windows.Input.KeyEventArgs e)
    {
        if (!Controller.WaitingToType || !editor.IsKeyboardFocusWithin) return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // LeftShift to RightAlt covers both Shift, Ctrl and Alt keys. A, V and X stay the box's
        // with or without Ctrl.
        bool typing = key is Key.A or Key.V or Key.X ||
            key is >= Key.LeftShift and <= Key.RightAlt;
        if (typing) return;                                   // select all, paste, cut and the bare modifiers stay the box's
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
                    !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);    // AltGr layouts report as Ctrl+Alt
        // Only Escape, or a key with Ctrl but not Alt, ends the text. Anything else is typing.
        if (key != Key.Escape && !ctrl) return;
        if (key == Key.Enter) return;                         // Ctrl+Enter stays the box's
        Controller.FinishText();                              // the word is done here
        Keyboard.Focus(view);             // and the canvas has the keys
    }

    /// <summary>Backspace or Delete with no modifier held, while the canvas waits to type,
    /// takes the open shot off the screen. True when the key meant that and did it.</summary>
    private bool OfferKey(System.Windows.Input.KeyEventArgs e)
    {
        bool takeoff = e.Key is System.Windows.Input.Key.Back or System.Windows.Input.Key.Delete;
        // A held modifier or a canvas not waiting to type returns false, so the key goes on to the
        // other handlers.
        if (!takeoff || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None || !Controller.WaitingToType) return false;
        e.Handled = true;
        // Repeats are still marked handled, so holding the key doesn't reach anything else either.
        if (e.IsRepeat) return true;                    // one press, one take off
        TakeOffOpenShot();
        return true;
    }

    /// <summary>Puts the shot on the screen in the trash through the rail's own trashing, after
    /// its edit is saved. Nothing on screen to take off is said by the beep. True when an
    /// entry went.</summary>
    public bool TakeOffOpenShot()
    {
        Controller.FinishText();                        // the box a word was being written in goes with the word
        // The edit is saved before the entry leaves, so what goes to the trash holds it.
        SaveToHistory(false);
        if (EntryId is not { } id) { System.Media.SystemSounds.Beep.Play(); return false; }
        int before = History.Recents.Entries().Count;
        rail.TrashPicked([id]);                         // the rail's own trashing
        if (IsVisible) rail.Focus();
        // Success is judged by the entry count going down. TrashPicked's own result isn't used.
        return History.Recents.Entries().Count < before;
    }

    private void SetUpPolish()
    {
        SetUpOpenAfter();
        SetUpAccountCard();
        SetUpButter();
        SetUpSidebarFoot();
        SetUpMenuBar();
        // The shots of the source the strip's pointer is over, drawn on the page.
        sourceStrip.Hovered += ids => { litShots = ids; view.InvalidateVisual(); };
        // And the shot under the page's pointer, lit in the strip.
        view.MouseMove += (_, e) => PointedAtShot(ToDoc(e.GetPosition(view)));
        view.MouseLeave += (_, _) => PointedAtShot(null);
    }

    /// <summary>Lights the shot under the pointer in the source strip, when the strip shows
    /// more than one source; none when the pointer is off the page.</summary>
    internal void PointedAtShot(Pt? p)
    {
        // With only one source in the strip, nothing is lit.
        Shot? hit = p is { } pt && sourceStrip.IsMulti ? Controller.Markup.ShotAt(pt) : null;
        // A new set every time, even when it is empty.
        sourceStrip.Lit = hit == null ? new HashSet<Guid>() : new HashSet<Guid> { hit.Id };
    }

    /// <summary>The shots the page's own line lights up, for the page read test; nothing
    /// further, since what it does with them is the strip's own.</summary>
    internal IReadOnlyList<Guid> LitShotsForTest => litShots;

    /// <summary>The shots of the source the pointer is on, in the hover blue a marking gets
    /// when it is picked: told apart by the heavier line, since rounded frames in exactly that
    /// color would say nothing about which one (and which sheet) you were on.</summary>
    private void DrawSourceHover(SkiaSharp.SKCanvas c)
    {
        if (litShots.Count == 0 || !sourceStrip.IsMulti) return;
        using var ring = new SkiaSharp.SKPaint {
            Color = new SkiaSharp.SKColor(0x0A, 0x84, 0xFF),
            IsStroke = true, StrokeWidth = (float)(2.5 / zoom), IsAntialias = true };
        foreach (var shot in Controller.Markup.Shots.Where(s => litShots.Contains(s.Id))) {
            // A negative inset grows the rectangle by 3 screen pixels on every side.
            var r = Renderer.R(shot.Rect.Inset(-3 / zoom, -3 / zoom));   // set off the crop's own edge
            c.DrawRoundRect(r, (float)(4 / zoom), (float)(4 / zoom), ring);
        }
    }

    // The rail's picking, and the things done to what is picked, in the order the rail
    // hands them in.

    private void SetUpRail2()
    {
        rail.AllPicked += n => { if (RailReveal.AllPicked(n) is { } belt) Toast(belt); };
        rail.Combine += ids => { if (CombineRows(ids) == 0) System.Media.SystemSounds.Beep.Play(); };   // the rail's picks, the order it hands them in
        rail.Duplicate += ids => { if (DuplicateRows(ids) == 0) System.Media.SystemSounds.Beep.Play(); };   // the CHIPS' picks, the order the rail hands them in
    }

    /// <summary>There is a rail on screen and it is being heard from: it has the keyboard, or
    /// more than one shot is picked in it.</summary>
    private bool RailInCharge => rail.Visibility == Visibility.Visible
        && (rail.IsKeyboardFocusWithin || rail.Picked.Count > 1);

    /// <summary>Ctrl+A, which belongs to whoever is in charge of it: in a rail of shots it
    /// picks them all, and anywhere else it picks up every marking.</summary>
    public void SelectAllKey()
    {
        if (RailInCharge) PickAllShots();
        else Controller.SelectAll();
    }

    /// <summary>Every shot in the rail picked, with the keyboard handed to the rail. Returns
    /// how many.</summary>
    public int PickAllShots() { int n = rail.PickAll(); rail.Focus(); return n; }

    /// <summary>Ctrl+D, which belongs to whoever is in charge of it: the markings picked on
    /// the page (with nothing being nudged into place in the corner box), else the shot on
    /// screen, and with no shot on screen the rail goes and takes its own: the pick in it.</summary>
    public bool DuplicateAnything()
    {
        if (Controller.Editing == null && Controller.PickedShots.Count > 0) {
            int n = Controller.DuplicatePickedShots(ShotArea());
            // No copies means false and no toast.
            if (n == 0) return false;   // onto the page's own ground with room on it, and there is none
            FitAll();                   // the copies, as a move puts what it moves back in view
            Toast(CanvasController.ShotsDuplicated(n));
            return true;
        }
        // With text being edited or markings selected, those are duplicated and the rail isn't
        // asked.
        if (Controller.Editing != null || Controller.Selected.Count > 0) return Controller.DuplicateSelection();
        // Not in the trash view, where a duplicate would copy trashed shots.
        if (RailInCharge && History.ShelfStore.Showing != History.ShelfStore.View.Trash)
            return DuplicateRows(rail.Picked.Count > 0 ? rail.Picked
                : EntryId is { } id ? new List<string> { id } : new List<string>()) > 0;   // no pick: the shot that is open, if there is one
        return false;
    }

    /// <summary>A copy of each shot, after it in the rail, the copies picked in its place (in
    /// the order the shots came), and the last one put up on screen: what a drag out of a
    /// thumbnail that did not move (Alt over it) does, and what D does to a picked rail. Held
    /// for later once made, so the snap-back covers it like any other arrival. Returns how
    /// many; 0 when no shot could be copied, said by the beep.</summary>
    public int DuplicateRows(IReadOnlyList<string> ids)
    {
        Controller.FinishText();
        SaveToHistory(false);  // before anything lands, so undo's screenshot is of this instant, not of the previous one
        var order = rail.Ids;
        // Each pick is copied once even if handed in twice, and the copies are made from the last
        // in rail order to the first. For rail [a, b, c] with picks [a, c], c is copied first,
        // then a. A pick missing from the rail has an index of -1, so it comes last.
        var origs = ids.Distinct().OrderByDescending(id => order.IndexOf(id)).ToList();
        DateTime newest = RailReveal.After(History.Recents.Entries().Select(e => e.Id), DateTime.Now);
        var made = new List<string>();
        foreach (var orig in origs) {
            var opened = History.Recents.Open(orig);
            // An entry that won't open or has no shots is skipped and left out of the count.
            if (opened is not ({ Shots.Count: > 0 } markup, var images)) continue;
            var map = new Dictionary<Guid, Guid>();
            // Absorbing into an empty markup at Pt.Zero gives the shots new ids at the same place.
            // The map from old ids to copy ids is what carries each image and source over to the
            // copy.
            markup = new Markup([], markup.Unit, []).Absorb(markup, Pt.Zero, out map);   // one shot, copied exactly: the same ends up written
            var imgs = new Dictionary<Guid, ShotImage>();
            foreach (var (oldId, copyId) in map) {
                if (images.TryGetValue(oldId, out var picture)) imgs[copyId] = picture;
                if (History.ShotSources.Source(oldId) is { } source) History.ShotSources.Set(copyId, source);
            }
            // The export is disposed at the end of each pass through the loop, including the
            // passes that leave by continue.
            using var bm = new CanvasController(markup, imgs).Export();
            // Each copy's id time is one second after the one before: newest, newest+1s,
            // newest+2s. This keeps the ids distinct within one call, and the copy made last is
            // the newest.
            string newId = History.Recents.NewId(newest.AddSeconds(made.Count));    // moments apart: newer first, and distinct ids
            try {
                // A null from Save means the copy wasn't written, so it isn't counted or filed.
                if (History.Recents.Save(markup, imgs, bm, newId) == null) continue;   // the disk filled: nothing of it kept
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {   // never silently: the log holds it
                AppLog.Write($"rail: duplicate of {orig} not kept ({ex.Message})");
                continue;
            }
            // Filing, project carrying and archiving happen only when both the original and the
            // copy resolve to a shelf name.
            if (History.Recents.ShelfName(orig) is { } sourceName && History.Recents.ShelfName(newId) is { } madeName) {
                if (History.ShelfStore.Filed.TryGetValue(sourceName, out var project))
                    History.ShelfStore.File([madeName], project);          // kept with the project it was cut from
                // the project it was taken from, when that is known
                if (Sharing.ProjectForCopy([orig]) is { } at) Sharing.Carry(newId, at);
                if (History.ShelfStore.Showing == History.ShelfStore.View.Archive && History.ShelfStore.Archived.Contains(sourceName))
                    History.ShelfStore.Archive([madeName], true);          // and with it in the archive, when that is where the view is
            }
            made.Add(newId);
        }
        // With nothing made, the rail isn't reloaded and no toast shows. Callers beep on the 0.
        if (made.Count == 0) return 0;
        AppLog.Write($"rail: {made.Count} shot(s) duplicated");
        OpenEntry(made[^1]);     // the one that lands next to its rows is the one shown, and the rail turns to it
        rail.Reload(EntryId);
        RefreshTiles();
        rail.Focus();            // the rail is in charge of them: a Ctrl+D would dole the same out again, an Enter would open their captures
        Toast(CanvasController.ShotsDuplicated(made.Count));
        return made.Count;
    }

    /// <summary>The rail's picked shots put next to each other into one new shot, when the
    /// rail is shown, nothing is being edited and between 2 and 30 are picked outside the
    /// trash. Returns how many were combined; 0 when nothing was.</summary>
    public int CombinePicked()
    {
        var ids = rail.Picked;
        // Any one of these conditions returns 0 before the rail's picks are read.
        if (Controller.Editing != null || rail.Visibility != Visibility.Visible || ids.Count < 2 || ids.Count > 30   // 30: about what one window can show, lanes counted
            || History.ShelfStore.Showing == History.ShelfStore.View.Trash) return 0;
        return CombineRows(ids);
    }

    /// <summary>Combines the given shots (rail order) into one new shot beside the first, picked:
    /// markings pushed apart if one is in the way, images as one stack, source recorded as the
    /// set. Holds a change for later; the combined ones go into the trash. Returns how many.</summary>
    public int CombineRows(IReadOnlyList<string> ids)
    {
        Controller.FinishText();
        SaveToHistory(false);
        var order = rail.Ids;
        // Picks not in the rail sort after every one that is. Only the first 30 in rail order are
        // read, whatever the caller hands in.
        var cp = ids.Distinct().OrderBy(id => { int i = order.IndexOf(id); return i < 0 ? int.MaxValue : i; }).Take(30).ToList();
        var used = new List<string>();
        Markup merged = new([], 1, []);
        var imgs = new Dictionary<Guid, ShotImage>();
        var placed = new List<Rct>();
        var area = ShotArea();
        foreach (var id in cp) {
            if (History.Recents.Open(id) is not ({ Shots.Count: > 0 } markup, var images)) continue;
            // The merged markup starts at unit 1 and takes the unit of the first shot that opens,
            // so the gap and placement are in that shot's scale.
            if (used.Count == 0) merged = merged with { Unit = markup.Unit };
            double gap = System.Math.Round(CanvasController.JoinGap * merged.Unit);           // about the same breathing room whatever the photos' size
            var bounds = new CanvasController(markup, images).AnnotationBounds().Where(r => !r.IsNull).ToList();
            var picture = bounds.Aggregate(Rct.UnionAll(markup.Shots.Select(x => x.Rect)), (a, b) => a.Union(b)).Integral();  // one body: the drawn junk never shows on its own
            var free = used.Count == 0 ? new Pt(picture.MinX, picture.MinY)     // the first one stays put
                : merged.PlaceBeside(picture.Size, gap, area, placed);          // nothing being dragged around: it finds the most ink-free side that fits in the visible area
            // The shift is rounded to whole units, so the first shot's shift is always (0, 0) when
            // its picture is integral.
            var shift = new Pt(System.Math.Round(free.X - picture.MinX), System.Math.Round(free.Y - picture.MinY));  // whole pixels, corners on exact edges
            var map = new Dictionary<Guid, Guid>();
            merged = merged.Absorb(markup, shift, out map);   // keeps each one's stack, attachments and arrow ends; lanes part when one is in the way
            foreach (var (oldId, copyId) in map) {
                if (images.TryGetValue(oldId, out var picture2)) imgs[copyId] = picture2;
                if (History.ShotSources.Source(oldId) is { } source) History.ShotSources.Set(copyId, source);
            }
            // Only the shifted marking bounds are added here. The next PlaceBeside call steers
            // around these.
            placed.AddRange(bounds.Select(r => r.Offset(shift.X, shift.Y)));
            used.Add(id);
        }
        // Fewer than two usable shots: nothing is saved, trashed or put on the undo stack.
        if (used.Count < 2) return 0;
        string newId = History.Recents.NewId(RailReveal.After(History.Recents.Entries().Select(e => e.Id), System.DateTime.Now));
        string? made;
        try {
            using var bm = new CanvasController(merged, imgs).Export();
            made = History.Recents.Save(merged, imgs, bm, newId);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {   // never silently: the log holds it
            AppLog.Write($"canvas: combine not kept ({ex.Message})");
            return 0;
        }
        if (made == null) return 0;   // the disk filled: nothing of it kept
        CarryMarks(used, made);      // what is known about each one's own marking is this one's now, or the combined shot would ask for all of them again
        AppLog.Write($"canvas: {used.Count} shots combined into one");
        string? project = Sharing.ProjectForCopy(used);
        if (project != null) Sharing.Carry(made, project);   // all from one, or the combined one is not part of it
        // The key is taken from the first shot of the merged markup, so it depends on the first
        // used entry's first shot.
        string madeName = Markup.Uuid(merged.Shots[0].Id);   // the record key the new shot files under: Save's own
        // Filing by the shelf's own projects is tried only when Sharing named no project.
        string? combinedInto = project == null ? History.ShelfStore.ProjectForCombined(used.Select(id => History.Recents.ShelfName(id)).OfType<string>()) : null;
        if (combinedInto != null) History.ShelfStore.File([madeName], combinedInto);   // all from one project: the new one joins it
        // Entries that CombineMayRemove turns down stay where they are. The undo below untrashes
        // only the ones that went.
        var going = used.Where(Sharing.CombineMayRemove).ToList();   // the ones a project is shared through stay, for everyone else's contact sheet
        OpenEntry(made);
        // Sharing is told before the entries go to the trash.
        ShareDeleting(going);
        foreach (var id in going) History.Recents.Trash(id);
        rail.PushUndo("combine", () => {
            foreach (var id in going) {
                History.Recents.Untrash(id);
                ShareRestoring(id);
            }
            // The original is opened again before the combined shot is trashed, so the screen
            // never stays on a trashed entry.
            if (EntryId == made) OpenEntry(used[0]);
            // Unfiling happens only if this combine filed it and the record still holds it.
            if (combinedInto != null && History.ShelfStore.Filed.ContainsKey(madeName))
                History.ShelfStore.File([madeName], null);   // the shot is back in the trash, so this takes nothing off the project
            History.Recents.Trash(made);
            // The entry is trashed first and then discarded.
            History.Recents.Discard(made);
        });
        rail.Reload(EntryId);
        RefreshTiles();
        rail.Focus();             // the rail is in charge of them again (this is where it was when D was pressed)
        Toast($"{used.Count} shots combined into one");
        return used.Count;
    }

    /// <summary>The text a paste reads while the clipboard is overridden for tests, which a
    /// test machine is not reliably holding.</summary>
    public static string? PasteTextOverride { get; set; }

    private static string? ClipboardText()
    {
        // While the override is set, the real clipboard is never touched. The result is
        // PasteTextOverride, null included.
        if (Capture.Importer.ClipboardOverride != null) return PasteTextOverride;
        // The clipboard can be held open by another process, and WPF reports that as an
        // ExternalException. That is read as no text.
        try { return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null; }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException) { return null; }
    }

    private FrameworkElement SearchPill()
    {
        railSearch.FontSize = 15; railSearch.FontWeight = FontWeights.Medium; railSearch.FontFamily = Theme.Ui;
        railSearch.BorderThickness = new Thickness(0); railSearch.Background = System.Windows.Media.Brushes.Transparent; railSearch.Padding = new Thickness(0);
        railSearch.VerticalAlignment = VerticalAlignment.Center; railSearch.VerticalContentAlignment = VerticalAlignment.Center;
        railSearch.FocusVisualStyle = null;                               // borderless, the focus ring would sit at the very edge of the chip, so the pill draws the focus itself
        railSearch.Margin = new Thickness(36, 0, 12, 0);                  // past the search lens on the chip's left
        railSearch.ToolTip = "Type to show only the shots whose comments or text have it (Ctrl+K)";
        System.Windows.Automation.AutomationProperties.SetName(railSearch, "Search shots by their comments and the text in them");
        searchHint.FontSize = 15; searchHint.FontFamily = Theme.Ui; searchHint.IsHitTestVisible = false;
        searchHint.VerticalAlignment = VerticalAlignment.Center; searchHint.TextWrapping = TextWrapping.NoWrap;
        searchHint.Margin = new Thickness(38, 0, 12, 0);                  // clears the lens and the field's inset
        // The lens, as the icon font's own glyph
        searchGlass.Text = "\uE721"; searchGlass.FontFamily = Theme.Icons; searchGlass.FontSize = 15;
        searchGlass.IsHitTestVisible = false; searchGlass.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; searchGlass.VerticalAlignment = VerticalAlignment.Center;
        searchGlass.Margin = new Thickness(13, 0, 0, 0);                  // aligned with the chip's own side margin
        searchClear.Width = searchClear.Height = 16; searchClear.CornerRadius = new CornerRadius(8);
        searchClear.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; searchClear.VerticalAlignment = VerticalAlignment.Center;
        searchClear.Margin = new Thickness(0, 0, 13, 0); searchClear.Cursor = System.Windows.Input.Cursors.Arrow; searchClear.Visibility = Visibility.Collapsed;
        searchClear.ToolTip = "Clear the search";   // the pill's frame has one cursor for its whole area: told apart with the name every button has
        // The x of the system's own clear button, not a drawn circle over a magnifier
        searchClear.Child = new System.Windows.Controls.TextBlock {
            Text = "\uE711", FontFamily = Theme.Icons, FontSize = 7.5, FontWeight = FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        searchClear.MouseLeftButtonUp += (_, e) => { railSearch.Text = ""; railSearch.Focus(); e.Handled = true; };
        // The keyboard path does what the click does.
        KeyboardReach.Press(searchClear, () => { railSearch.Text = ""; railSearch.Focus(); }, "Clear the search", 8);
        searchPill.Height = 38; searchPill.CornerRadius = new CornerRadius(19);
        searchPill.Cursor = System.Windows.Input.Cursors.IBeam;           // the whole pill is the field
        searchPill.Margin = new Thickness(20, 8, 14, 0);                  // the chips' own column
        searchPill.Child = new Grid { Children = { searchGlass, searchHint, railSearch, searchClear } };
        // Only when the box doesn't have the keys, so clicks inside it still place the caret.
        searchPill.MouseLeftButtonDown += (_, e) => { if (!railSearch.IsKeyboardFocusWithin) { railSearch.Focus(); e.Handled = true; } };
        railSearch.TextChanged += (_, _) => ShowSearchState();
        railSearch.GotKeyboardFocus += (_, _) => ShowSearchState();
        railSearch.LostKeyboardFocus += (_, _) => ShowSearchState();
        searchPill.SizeChanged += (_, e) => FitSearchHint(e.NewSize.Width);   // narrower however the sidebar is dragged or the window changes: the words give before they run out of room
        return searchPill;
    }

    /// <summary>
    /// 38 + 12 + 6 = 56 comes off the pill's width. A 240-wide pill leaves 184 for the hint.
    /// </summary>
    private void FitSearchHint(double pillWidth) => searchHint.Text =
        SearchHint(pillWidth - 38 - 12 - 6, searchHint);   // lens zone, right inset, and the caret's width

    private void ShowSearchState()
    {
        var theme = this.theme;
        bool draw = railSearch.IsKeyboardFocusWithin, has = railSearch.Text.Length > 0;
        searchHint.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        searchClear.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        // The right margin widens to 36 only while the clear button shows.
        railSearch.Margin = new Thickness(36, 0, has ? 36 : 12, 0);   // the clear button's place keeps the end clear of the words
        searchPill.Background = Theme.B(RailLook.Pill(theme));
        // The edge thickens from 1 to 2.5 while focused.
        searchPill.BorderThickness = new Thickness(draw ? 2.5 : 1);   // the edge in the accent blue while focused
        searchPill.BorderBrush = Theme.B(draw ? RailLook.Accent : RailLook.PillEdge(theme));
        searchPill.Effect = draw
            ? new System.Windows.Media.Effects.DropShadowEffect { Color = RailLook.Accent, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.55 }
            : new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 6, ShadowDepth = 1, Direction = 270, Opacity = theme.Dark ? 0.25 : 0.08 };
        searchGlass.Foreground = Theme.B(draw ? RailLook.Accent : RailLook.Secondary(theme));
        searchHint.Foreground = Theme.B(RailLook.Secondary(theme));
        railSearch.Foreground = Theme.B(RailLook.Label(theme)); railSearch.CaretBrush = Theme.B(RailLook.Label(theme));
        searchClear.Background = Theme.B(RailLook.Tertiary(theme));
    }
}
