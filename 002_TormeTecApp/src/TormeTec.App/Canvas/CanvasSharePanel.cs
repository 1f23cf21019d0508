using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SkiaSharp;
using TormeTec.App.Capture;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Talk;
using Point = System.Windows.Point;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// The markup window.
/// </summary>
internal sealed partial class CanvasWindow : Window, ITalkView
{
    private void PaintOpenAfter()
    {
        if (openAfterCard is null || openAfterTitle is null || openAfterText is null || openAfterIcon is null || openAfterSwitch is null)
        {
            return;
        }
        SidebarLook.Card(openAfterCard, theme, false);
        openAfterTitle.Foreground = Theme.B(theme.Label);
        openAfterText.Foreground = Theme.B(theme.Secondary);
        openAfterSwitch.Apply(theme);
        // While OpenAfter is on, the card shows the window outline; otherwise it shows the font
        // glyph.
        openAfterIcon.Content = CaptureSession.OpenAfter ? WindowIcon(theme.Label) : Sidebar.Glyph("\uED1A", theme.Label, 16);
    }

    /// <summary>
    /// Stretch.None keeps the geometry's own coordinates unscaled inside the 18 × 18 box, so the
    /// outline keeps the same size as the glyph it alternates with.
    /// </summary>
    private static UIElement WindowIcon(Color ink) => new System.Windows.Shapes.Path
    {
        Data = System.Windows.Media.Geometry.Parse("M3.5,3.5 H14.5 A2,2 0 0 1 16.5,5.5 V13.5 A2,2 0 0 1 14.5,15.5 H3.5 A2,2 0 0 1 1.5,13.5 V5.5 A2,2 0 0 1 3.5,3.5 Z M1.5,7 H16.5"),
        Stroke = Theme.B(ink),
        StrokeThickness = 1.5,
        Width = 18,
        Height = 18,
        Stretch = Stretch.None,
        StrokeLineJoin = PenLineJoin.Round,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center
    };

    private void HoverMoved(Pt? p, bool moved = true)
    {
        // A false result from Hover means nothing changed, so there is neither a redraw nor a
        // restart of the growth.
        if (!Controller.Hover(p, Slack, spacePan, moved))
            return;

        // Growth restarts from 1 only when a different handle becomes hot, because grownAt is
        // reset just here.
        if (Controller.HotHandle != grownHandle)
        {
            grownHandle = Controller.HotHandle;
            grownAt = DateTime.UtcNow;
            // One timer is made and reused. It redraws every 15 ms at render priority until
            // GrowSeconds have passed, then stops itself. Start on an already running timer just
            // keeps it going.
            growTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(15),
                DispatcherPriority.Render,
                delegate
                {
                    view.InvalidateVisual();
                    if ((DateTime.UtcNow - grownAt).TotalSeconds > GrowSeconds)
                        growTimer.Stop();
                },
                Dispatcher);
            growTimer.Start();
        }

        // The pointer still moved, so the view is redrawn even when the hot handle stayed the
        // same.
        view.InvalidateVisual();
    }

    /// <summary>How far the hot handle has grown, from 1 toward 1.5 over GrowSeconds.</summary>
    private double GrowthNow()
    {
        // The clamp holds growth at 1.5 once GrowSeconds have passed. It also holds growth at 1 if
        // the clock steps back.
        double t = Math.Clamp((DateTime.UtcNow - grownAt).TotalSeconds / GrowSeconds, 0, 1);
        // This is an ease-out curve. At t = 0.5, eased is 0.75 and growth is 1.375, so most of the
        // growth comes early.
        double eased = 1 - (1 - t) * (1 - t);
        return 1 + 0.5 * eased;
    }

    /// <summary>Everything that hangs off the hover rather than off the marks:
    /// the group bracket, the text hover, the crop handles, and the box controls.</summary>
    private void DrawHoverChrome(SKCanvas c)
    {
        // u turns screen-sized chrome into canvas units. For example, uiScale 2 at zoom 4 gives
        // 0.5. Later calls paint over earlier ones, so the controls end up on top.
        double u = uiScale / zoom;
        DrawGroup(c, u);
        DrawTextHover(c, u);
        DrawCropHandles(c, u);
        DrawControls(c, u);
    }

    /// <summary>The bracket that means a shot will move with another if dragged. While a
    /// shot is being carried it brackets wherever its group will go; otherwise the
    /// bracket shows the whole group of whatever the pointer is over.</summary>
    private void DrawGroup(SKCanvas c, double u)
    {
        // A group bracket only means something when there are at least two shots.
        if (Controller.Markup.Shots.Count < 2)
            return;

        // A carried shot wins over the hovered group when both are there.
        Guid? carried = Controller.Carried is { } co && Controller.Markup.FindShot(co) != null ? co : null;
        // A carried id counts only while that shot still exists in the markup.
        Guid? brackets = carried;
        // During any drag that is not a carry, no hover bracket is shown.
        brackets ??= Controller.Dragging ? null : Controller.HoveredGroup;
        if (brackets is not { } g || Controller.GroupBox(g) is not { } box
            || Controller.GroupTab(g) is not { } tab) return;
        // The bracket is drawn hot throughout a carry, or while the pointer is on the group tab.
        DrawGroupBox(c, box, tab, carried != null || Controller.OnGroupTab, u);
    }

    /// <summary>
    /// The handles come only while a crop is being adjusted or when the pointer is on one of its frames, using the
    /// same hit test as a click, so what grows under the mouse is what a click will take.
    /// </summary>
    private void DrawCropHandles(SKCanvas c, double u)
    {
        // A crop in progress takes the handles. Otherwise the shot under the pointer takes them,
        // but not while a shot is being carried.
        Guid? shot = Controller.Cropping ?? (Controller.Carried is not null ? null : Controller.HandlesShot);
        (Guid Item, int Index)? hot = Controller.HotHandle;
        foreach (CanvasController.CropHandle h in Controller.CropHandles())
        {
            bool grown = hot is { } p && p.Item == h.Shot && p.Index == h.Index;
            // The hot handle is drawn even when it belongs to another shot, so what a click would
            // take always shows grown.
            if (h.Shot != shot && !grown) continue;
            DrawHandle(c, h.At, h.Radius, grown, grown ? GrowthNow() : 1, u);
        }
    }

    /// <summary>
    /// A blurred dark shadow, then a white fill under a ring that takes the accent ink when hot.
    /// The disc and the ring grow with <paramref name="growth"/>.
    /// </summary>
    internal static void DrawHandle(SKCanvas c, Pt at, double radius, bool hot, double growth, double u)
    {
        // For example, radius 5 at growth 1.5 gives 7.5.
        float radiusPx = (float)(radius * growth);
        SKPoint at2D = Renderer.P(at);
        using (var shadow = new SKPaint
        {
            Color = SKColors.Black.WithAlpha(82),
            IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)(1.25 * u))
        })
            c.DrawCircle(at2D, radiusPx, shadow);
        using (var fill = new SKPaint { Color = SKColors.White, IsAntialias = true })
            c.DrawCircle(at2D, radiusPx, fill);
        using var ring = new SKPaint
        {
            Color = hot ? AccentInk : SKColors.Black.WithAlpha(102),
            IsStroke = true,
            IsAntialias = true,
            StrokeWidth = (float)((hot ? GripGrowth : 0.75) * u * growth)
        };
        // The ring is inset by half its stroke, so its outer edge stays on the disc edge instead
        // of widening the handle.
        c.DrawCircle(at2D, radiusPx - ring.StrokeWidth / 2, ring);
    }

    private void DrawControls(SKCanvas c, double u)
    {
        // Nothing is drawn while the controls are quiet, when no shot owns them, or when the
        // layout lacks either position.
        if (Controller.ControlsQuiet || Controller.ControlsFor is not { } shot ||
            Controller.ControlsLayout(shot)
            is not ({ } trash, { } grip)) return;

        // While one shot is carried, other shots never show controls.
        if (Controller.Carried is { } co && co != shot)
            return;

        // During a carry only the grip shows, and it stays hot until the carry ends.
        if (Controller.Carried is null)
        {
            DrawControl(c, CanvasController.ControlPart.Trash, trash, Controller.ControlHot == CanvasController.ControlPart.Trash, u);
        }

        DrawControl(c, CanvasController.ControlPart.Grip, grip, Controller.Carried != null ||
                                Controller.ControlHot == CanvasController.ControlPart.Grip, u);
    }

    /// <summary>
    /// A white disc, more opaque when hot, and a glyph drawn on a 22 px box: six dots for
    /// the grip, darker when hot, or a trash can, red when hot and grey otherwise.
    /// </summary>
    internal static void DrawControl(SKCanvas c, CanvasController.ControlPart part,
        Rct box, bool hot, double u)
    {
        // The glyph coordinates below are in this 22-unit box. They are scaled by u from the box's
        // top-left corner.
        const double content = 22;

        using (var disc = new SKPaint { Color = SKColors.White.WithAlpha(hot ? (byte)242 : (byte)204), IsAntialias = true })
            c.DrawOval(Renderer.R(box), disc);

        // This is paired with Restore, so the translate and scale do not leak into later drawing.
        c.Save();
        c.Translate((float)box.MinX, (float)box.MinY);
        c.Scale((float)u);
        if (part == CanvasController.ControlPart.Grip)
        {
            byte grey = (byte)(hot ? 77 : 153);
            using var dots = new SKPaint { Color = new SKColor(grey, grey, grey), IsAntialias = true };
            const float d = 3.2f;
            // This centres a 2 × 3 grid of 3.2 dots set 5 apart. Its span is 8.2 × 13.2, so x =
            // (22 − 8.2) / 2 = 6.9 and y = (22 − 13.2) / 2 = 4.4.
            float x = (float)(content - d - 5) / 2, y = (float)(content - d - 10) / 2;
            for (int col = 0; col < 2; col++)
            for (int row = 0; row < 3; row++)
                c.DrawOval(new SKRect(x + col * 5, y + row * 5, x + col * 5 + d, y + row * 5 + d), dots);
        }
        else
        {
            SKColor ink = hot ? new SKColor(255, 59, 48) : new SKColor(153, 153, 153);
            using var stroke = new SKPaint
            {
                Color = ink,
                IsStroke = true,
                StrokeWidth = 1.3f,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
                IsAntialias = true
            };
            using var path = new SKPath();
            path.MoveTo(6.2f, 7.4f);
            path.LineTo(15.8f, 7.4f);
            path.MoveTo(9.3f, 7.4f);
            path.LineTo(9.6f, 5.9f);
            path.LineTo(12.4f, 5.9f);
            path.LineTo(12.7f, 7.4f);
            path.MoveTo(7.3f, 7.6f);
            path.LineTo(8.0f, 15.6f);
            path.QuadTo(8.1f, 16.4f, 8.9f, 16.4f);
            path.LineTo(13.1f, 16.4f);
            path.QuadTo(13.9f, 16.4f, 14.0f, 15.6f);
            path.LineTo(14.7f, 7.6f);
            path.MoveTo(9.9f, 9.6f);
            path.LineTo(10.1f, 14.4f);
            path.MoveTo(12.1f, 9.6f);
            path.LineTo(11.9f, 14.4f);
            c.DrawPath(path, stroke);
        }
        c.Restore();
    }

    /// <summary>Hands an invitation code from a link to the join wizard.</summary>
    public void JoinFromLink(string code)
    {
        // JoinInWizard is given a full link built from the code, not the bare code.
        JoinInWizard("https://links.example/join/" + code);
    }

    /// <summary>A project link lands here, possibly before the project or its screenshot
    /// exists on this computer. Sharing is nudged once and the link is tried again every
    /// quarter second for up to eight seconds; a project whose screenshot has not turned up
    /// yet still opens, just without that screenshot.</summary>
    public void OpenProjectFromLink(string project, string? entry, int tries = 0)
    {
        // Sharing is nudged on the first try only, not on every retry.
        if (tries == 0)
            Sharing.Nudge(0);

        SharedProjects? store = Sharing.Store;
        bool open = store?.ProjectById(project) != null;
        // With no entry only the project matters. With an entry, the entry must also belong to
        // this project. If the store is missing, nothing counts as open.
        bool inOpenEntry = entry == null || store?.Entries.GetValueOrDefault(entry)?.Project == project;
        if (open && inOpenEntry)
        {
            if (entry == null) OpenSharedProject(project);
            else OpenSharedEntry(entry);
            Activate();
            return;
        }

        // 32 retries at 250 ms come to eight seconds.
        if (tries < 32)
        {
            var wait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // Each wait is a one-shot timer that stops itself before trying again with tries + 1.
            wait.Tick += (_, _) => { wait.Stop(); OpenProjectFromLink(project, entry, tries + 1); };
            wait.Start();
            return;
        }

        if (open)
        {
            // The entry the link pointed at never turned up, but the project itself is on
            // this computer, so the link still gets somewhere rather than doing nothing at all.
            OpenSharedProject(project);
            App.Toast("That screenshot isn’t on this computer yet. It shows here once it arrives.", 3);
        }
        else if (store?.IsSignedIn != true)
            App.Toast("Sign in to TormeTec™ to see that project", 3);
        else
            App.Toast("That project isn’t on this account. Sign in with the account the email went to.", 3);

        AppLog.Write("links: project " + (open ? "shown without its shot" : "not on this account"));
    }

    public string? LiveRoomOverride { get; set; }

    private void SetUpLive()
    {
        Sharing.Live.Received += LiveEvent;
        // Unsubscribing on close keeps the live client from calling a closed window. Following
        // stops only if this canvas was in a room and is the newest one.
        Closed += (_, _) =>
        {
            Sharing.Live.Received -= LiveEvent;
            if (liveRoom != null && IsNewestCanvas)
                Sharing.Live.Follow(null);
        };
        Activated += (_, _) =>
        {
            // Forgetting the room makes the next pass treat it as new. It follows again and resets
            // the sent baseline instead of diffing against another window's state.
            liveRoom = null;
            LiveAfterChange();
        };
        IsVisibleChanged += (_, _) => Sharing.CanvasOpenedOrClosed();
        Closed += (_, _) => Sharing.CanvasOpenedOrClosed();
    }

    private void LiveControllerHooked()
    {
    }

    private string? LiveRoomNow()
    {
        // An override wins even when sharing is off.
        if (LiveRoomOverride is { } room)
            return room;
        if (!Sharing.On || EntryId is not { } entry || IsWelcome)
            return null;
        return LiveClient.RoomOf(entry, Sharing.ProjectOfShot(OpenName), true);
    }

    private static IEnumerable<string> LiveLobbies()
    {
        if (!Sharing.On)
            yield break;
        // The lobbies are the user's own, plus each project with more than one member, excluding
        // feedback projects.
        yield return "me:*";
        foreach (SharedProjects.Project project in Sharing.Store.Projects.Where(p => p.Members.Count > 1 && !p.IsFeedback))
            yield return "p:" + project.Id + ":*";
    }

    /// <summary>Follows the room of what is open now and sends the marks that changed
    /// since the last time. A canvas that is not active leaves this to the others.</summary>
    private void LiveAfterChange()
    {
        // With several canvases open, only the active one drives the live room unless an override
        // is set. A lone canvas drives it even when inactive.
        if (LiveRoomOverride == null && !IsActive && Application.Current?.Windows.OfType<CanvasWindow>().Count() > 1)
            return;

        string? room = LiveRoomNow();
        if (room == null && liveRoom == null)
            return;

        Sharing.Live.SetLobbies(LiveLobbies());
        Sharing.Live.At(room);
        Sharing.Live.Retry();

        var marks = new Dictionary<Guid, Item>();
        // If an id appears twice, the first item is kept.
        foreach (Item item in Controller.Markup.Items)
            marks.TryAdd(item.Id, item);

        // On entering a room, the current marks become the baseline without being sent. Pointers
        // are cleared because they belonged to the old room.
        if (room != liveRoom)
        {
            liveRoom = room;
            liveSent = marks;
            livePointers.Clear();
            Sharing.Live.Follow(room);
            return;
        }
        if (room == null)
            return;

        foreach (var (id, item) in marks)
        {
            if (!liveSent.TryGetValue(id, out Item? sent) || !sent.Equals(item))
                Sharing.Live.SendMark(item, null);
        }
        // A removal is sent as just its id.
        foreach (Guid id in liveSent.Keys)
        {
            if (!marks.ContainsKey(id))
                Sharing.Live.SendMark(null, id);
        }
        liveSent = marks;
    }

    private void LiveEvent(LiveClient.Event e)
    {
        // Events for any other room are ignored.
        if (e.Room != liveRoom)
            return;

        switch (e)
        {
            case LiveClient.Op { Item: { } item }:
                // An incoming item is recorded as already sent, so the next diff does not echo it
                // back.
                liveSent[item.Id] = item;
                Controller.ApplyLive(item, null);
                break;
            // This case is reached only when Item is null, because the first case takes any Op
            // that has an item.
            case LiveClient.Op { Gone: { } gone }:
                liveSent.Remove(gone);
                Controller.ApplyLive(null, gone);
                break;
            case LiveClient.Pointer pointer:
                // Each person's newest pointer replaces the older one, stamped with local time.
                livePointers[pointer.From.Key] = (pointer.From, pointer.At, DateTime.UtcNow);
                view.InvalidateVisual();
                break;
            case LiveClient.Left left:
                livePointers.Remove(left.From.Key);
                view.InvalidateVisual();
                break;
        }
    }

    // How long, in seconds, a collaborator's pointer stays shown after it last moved.
    private const double PointerFreshSeconds = 10;

    /// <summary>An arrow in each collaborator's colour with their name on a tag beside it,
    /// for every pointer that has moved recently.</summary>
    private void DrawLivePointers(SKCanvas c)
    {
        if (livePointers.Count == 0)
            return;

        // k keeps the arrow and tag a constant size on screen. At zoom 2, the 15-unit arrow height
        // becomes 7.5 canvas units.
        double k = 1 / zoom;
        foreach (var (_, (person, at, seen)) in livePointers)
        {
            // Stale pointers are skipped here but stay in the dictionary.
            if ((DateTime.UtcNow - seen).TotalSeconds > PointerFreshSeconds)
                continue;

            SKPoint P(double x, double y) => new((float)(at.X + x * k), (float)(at.Y + y * k));

            // If the person's colour does not parse, a fixed blue is used.
            SKColor color = SKColor.TryParse(person.Color, out SKColor parsed) ? parsed : new SKColor(47, 128, 237);
            using var arrow = new SKPath();
            arrow.MoveTo(P(0, 0));
            arrow.LineTo(P(0, 15));
            arrow.LineTo(P(4.5, 11));
            arrow.LineTo(P(8, 18));
            arrow.LineTo(P(10.5, 17));
            arrow.LineTo(P(7, 10));
            arrow.LineTo(P(12.5, 10));
            arrow.Close();
            using var fill = new SKPaint { Color = color, IsAntialias = true };
            using var outline = new SKPaint { Color = SKColors.White, IsStroke = true, StrokeWidth = (float)(1.2 * k), IsAntialias = true };
            c.DrawPath(arrow, fill);
            c.DrawPath(arrow, outline);

            using var font = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), (float)(12 * k), 1, 0);
            using var text = new SKPaint { Color = SKColors.White, IsAntialias = true };
            float width = font.MeasureText(person.Name);
            // The tag sits 14 units right of and below the tip. It is 16 units tall and as wide as
            // the name plus 4 units of padding on each side.
            var tag = new SKRect((float)(at.X + 14 * k), (float)(at.Y + 14 * k),
                (float)(at.X + 14 * k + width + 8 * k), (float)(at.Y + 30 * k));
            c.DrawRoundRect(tag, (float)(4 * k), (float)(4 * k), fill);
            c.DrawText(person.Name, tag.Left + (float)(4 * k), tag.Bottom - (float)(4.5 * k), font, text);
        }
    }

    /// <summary>
    /// This uses the same freshness rule as drawing, with names sorted so the result is stable.
    /// </summary>
    public List<string> LivePointersForTest => livePointers.Values
        .Where(v => (DateTime.UtcNow - v.Item3).TotalSeconds <= PointerFreshSeconds)
        .Select(v => v.Item1.Name)
        .Order()
        .ToList();

    public string? LiveRoomForTest => liveRoom;

    public void LiveNow() => LiveAfterChange();

    public string? CaptureTiming
    {
        // An empty text reads back as null.
        get => timing.Text.Length != 0 ? timing.Text : null;
        set
        {
            timing.Text = value ?? "";
            timing.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// For example, 12.4 and 30.6 give "frozen in 12 ms, overlay up in 31 ms".
    /// </summary>
    public static string TimingText(double freezeMs, double? overlayMs) =>
        overlayMs is { } overlay
            ? $"frozen in {freezeMs:0} ms, overlay up in {overlay:0} ms"
            : $"frozen in {freezeMs:0} ms";

    private UIElement BuildSidebar()
    {
        tips = new HoverTips(() => theme);
        DockPanel.SetDock(sidebar, Dock.Right);
        sidebar.Padding = new Thickness(CardInset);
        // Padding never exceeds half the sidebar width. For example, width 10 with CardInset 12
        // gives 5. An auto width (NaN) uses CardInset.
        DependencyPropertyDescriptor.FromProperty(FrameworkElement.WidthProperty, typeof(Border)).AddValueChanged(sidebar, (_, _) =>
            sidebar.Padding = new Thickness(double.IsNaN(sidebar.Width) ? CardInset : Math.Min(CardInset, sidebar.Width / 2)));
        sidebar.Child = SidebarWithEdge();
        sidebarPanel.Child = sidebarScroll;
        sidebarScroll.Content = sidebarRows;

        copyRow.Title = "Copy to clipboard";
        copyRow.Icon = "\uE8C8";
        copyRow.Keys = ["Enter"];
        copyRow.Click += (_, _) => Copy();

        // Dragging the copy row far enough drags the shot out instead of copying it.
        Point? dragFrom = null;
        copyRow.PreviewMouseLeftButtonDown += (_, e) => dragFrom = e.GetPosition(copyRow);
        copyRow.PreviewMouseMove += (_, e) =>
        {
            if (dragFrom is not { } from || e.LeftButton != MouseButtonState.Pressed)
                return;
            Point now = e.GetPosition(copyRow);
            // A move under 4 px, measured as |dx| + |dy|, still counts as a click.
            if (Math.Abs(now.X - from.X) + Math.Abs(now.Y - from.Y) < 4)
                return;
            // Clearing the start point first means one press starts at most one drag-out.
            dragFrom = null;
            DragOut();
        };
        copyRow.PreviewMouseLeftButtonUp += (_, _) => dragFrom = null;
        AddRow(copyRow);

        SendButton(sidebarRows);

        addRow.Title = "Add another screenshot to this canvas";
        addRow.Icon = "\uE710";
        addRow.Keys = ["Ctrl", "N"];
        addRow.Click += (_, _) => TakeAnotherShot();
        AddRow(addRow);

        shareSlot.Margin = new Thickness(0, 0, 0, CardInset);
        sidebarRows.Children.Add(shareSlot);

        BuildToolbar();
        SetUpPlan();
        return sidebar;
    }

    private void AddRow(CommandRow row)
    {
        row.Margin = new Thickness(0, 0, 0, CardInset);
        sidebarRows.Children.Add(row);
    }
}
