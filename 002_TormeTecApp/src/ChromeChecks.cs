namespace TormeTec.App.Canvas;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using SkiaSharp;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Native;
using Microsoft.Win32;
using Velopack;
using Velopack.Sources;
using WinWindow = System.Windows.Window;
using Rect = TormeTec.Core.Rct;
using Markup = TormeTec.Core.Markup;
using Shot = TormeTec.Core.Shot;
using Item = TormeTec.Core.Item;
using System.Windows;
using System.Windows.Media.Imaging;
using R = System.Windows.Rect;
using SD = System.Drawing;
using Color = System.Windows.Media.Color;
using TormeTec.Core;

internal static class ChromeChecks
{
  /// <summary>
  /// This does nothing until Run assigns the reporter, so a check before that is dropped.
  /// </summary>
  static Action<string, Func<bool>> check = (_, _) => { };

  static void Check(string name, Func<bool> test) => check($"chrome: {name}", test);

  static string folder = ".";

  /// <summary>Runs each group of chrome checks, writing the pictures they draw into
  /// <paramref name="folder"/>.</summary>
  public static void Run(Action<string, Func<bool>> check, string folder)
  {
    // Both statics are set before any group runs, because Check and every picture writer read
    // them.
    ChromeChecks.check = check;
    ChromeChecks.folder = folder;
    // Each group draws real pixels and opens windows, so one that throws where an earlier one
    // passed is reported instead of stopping the run.
    foreach ((string name, Action run) in new (string, Action)[]
    {
      ("hover", Hover), ("one shot", OneShot), ("toasts", Toasts), ("rail", RailBadges), ("melt", Melting)
    })
      try
      {
        run();
      }
      catch (Exception e) when (e is InvalidOperationException or NullReferenceException
        or ArgumentException or System.IO.IOException or KeyNotFoundException)
      {
        // A group that throws becomes a single failed check named after it. The exception's type
        // and message go into the name.
        Check($"the {name} checks ran ({e.GetType().Name}: {e.Message})", () => false);
      }
  }

  static SKBitmap Picture(int w, int h, SKColor color)
  {
    SKBitmap bmp = new(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
    using SKCanvas c = new(bmp);
    c.Clear(color);
    using SKPaint paint = new() { Color = new SKColor(48, 48, 56) };
    // Bars start 40 down, every 44, and stop 40 from the bottom. Their width is w − 120 − y % 90,
    // so the first three are w − 160, w − 204 and w − 158.
    for (int y = 40; y < h - 40; y += 44)
      c.DrawRect(40, y, w - 120 - y % 90, 14, paint);
    return bmp;
  }

  static CanvasController Canvas(bool two)
  {
    // The screen picture is 1600 × 1000 at scale 2, and the shot is the 800 × 500 pixel region
    // from (200, 200).
    SKBitmap bmp = Picture(1600, 1000, new SKColor(244, 245, 247));
    (Markup doc, Dictionary<Guid, ShotImage> images) =
      CaptureSession.Document(new FrozenScreen(new Native.Win32.RECT { Right = 1600, Bottom = 1000 }, 2, bmp, "fake"),
        new SKRectI(200, 200, 1000, 700));
    CanvasController c = new(doc, images) { ChromeUnit = 1 };
    if (two)
      c.AddShot(new ShotImage(Picture(700, 500, new SKColor(232, 238, 246)), 2), new Rect(0, 0, 350, 250),
        new Sz(2000, 1200));
    return c;
  }

  static Pt Mid(Rect r) => new(r.MidX, r.MidY);

  static void Hover()
  {
    CanvasController c = Canvas(true);
    Shot first = c.Markup.Shots[0], second = c.Markup.Shots[1];

    // A comment's own chrome.
    c.BeginText(new Pt(first.Rect.MinX + 60, first.Rect.MinY + 60), TextSide.Below, null, "");
    c.SetEditText("Make this bigger");
    c.FinishText();
    // The comment just finished is the last text item.
    Guid comment = c.Markup.Items.Last(i => i.Kind == ItemKind.Text).Id;
    Rect box = c.ControlsBox(comment).Value;
    c.Hover(Mid(box), 6, false, true);
    var layout = c.ControlsLayout(comment).Value;
    Check($"a comment under the pointer shows its bin and grip ({c.ControlsFor == comment}, lit {c.HoveredText == comment})",
      () => c.ControlsFor == comment && c.ControlHot == null && c.HoveredText == comment);
    // The comment's grip sits at MaxX + 1 − 22 across and MaxY + 2 down. The bin's right edge
    // meets the grip's left edge on the same row.
    Check($"the grip sits at the box's corner, 22 across, the bin left of it ({layout.Grip}, {layout.Trash})", () =>
      Math.Abs(layout.Grip.X - (box.MaxX + 1 - 22)) < 0.01 && Math.Abs(layout.Grip.Y - (box.MaxY + 2)) < 0.01 &&
      layout.Grip.Width == 22 && Math.Abs(layout.Trash.MaxX - layout.Grip.MinX) < 0.01 &&
      layout.Trash.Y == layout.Grip.Y);

    // It stays while the pointer is within 4 points of the box, and 40 of its row.
    c.Hover(new Pt(box.MaxX + 3, box.MidY), 6, false, true);
    Check("they come within 4 points of the box", () => c.ControlsFor == comment);
    c.Hover(new Pt(layout.Grip.MidX, layout.Grip.MaxY + 30), 6, false, true);
    Check("and stay while the pointer is within 40 points of them (on its way down)", () => c.ControlsFor == comment);

    // Over the grip the pointer grabs; over the bin it is a hand.
    c.Hover(Mid(layout.Grip), 6, false, true);
    Check($"on the grip: it is hot and the pointer is a grab ({c.Affordance(Mid(layout.Grip), 6)})",
      () => c.ControlHot == CanvasController.ControlPart.Grip && c.Affordance(Mid(layout.Grip), 6) == "grab");
    c.Hover(Mid(layout.Trash), 6, false, true);
    Check($"on the bin: it is hot and the pointer is a hand ({c.Affordance(Mid(layout.Trash), 6)})",
      () => c.ControlHot == CanvasController.ControlPart.Trash && c.Affordance(Mid(layout.Trash), 6) == "trash");

    // Typing hides them (ControlsQuiet) until the pointer moves again.
    c.ControlsQuiet = true;
    // With false as the last argument, ControlsQuiet stays set and nothing is hot. Passing true
    // below is what clears it.
    c.Hover(Mid(layout.Trash), 6, false, false);
    Check("typing hides them until the pointer moves", () => c.ControlHot == null);
    c.Hover(Mid(layout.Trash), 6, false, true);
    Check("and the pointer moving brings them back", () => !c.ControlsQuiet && c.ControlHot == CanvasController.ControlPart.Trash);

    // Dragging by the grip carries the comment and does not open it.
    Pt anchor = c.Find(comment) !.Anchor;
    // The press follows a hover so the grip is already hot when pressed, as it would be under a
    // real pointer.
    c.Hover(Mid(layout.Grip), 6, false, true);
    c.PointerDown(Mid(layout.Grip), CanvasController.Mods.None, 6, 1);
    c.PointerMove(Mid(layout.Grip) + new Pt(30, 20), CanvasController.Mods.None);
    Check("while carried, only the grip goes along", () => c.Carried == comment);
    c.PointerUp(Mid(layout.Grip) + new Pt(30, 20), CanvasController.Mods.None);
    Pt moved = c.Find(comment) !.Anchor - anchor;
    Check($"the grip carries the comment ({moved.X:0.#}, {moved.Y:0.#}) and does not open it",
      () => Math.Abs(moved.X - 30) < 0.01 && Math.Abs(moved.Y - 20) < 0.01 && c.Editing == null);

    // The bin deletes it, and Ctrl+Z puts it back.
    box = c.ControlsBox(comment).Value;
    c.Hover(Mid(box), 6, false, true);
    layout = c.ControlsLayout(comment).Value;
    c.Hover(Mid(layout.Trash), 6, false, true);
    c.PointerDown(Mid(layout.Trash), CanvasController.Mods.None, 6, 1);
    c.PointerUp(Mid(layout.Trash), CanvasController.Mods.None);
    Check("the bin deletes the comment", () => c.Find(comment) == null && c.ControlsFor == null);
    c.Undo();
    Check("and Ctrl+Z puts it back", () => c.Find(comment) != null);

    // A shot's chrome is 30 in from its corner, the grip outside and the trash left of it.
    Pt tip = new(second.Rect.MidX, second.Rect.MidY);
    c.Hover(tip, 6, false, true);
    var sl = c.ControlsLayout(second.Id).Value;
    // A shot's grip is expected at MaxX − 30 + 1 − 22 = MaxX − 51 across and MaxY + 6 down. For a
    // rect ending at 350, that is X 299.
    Check($"a shot under the pointer shows its bin and grip, 30 left of its corner ({sl.Grip})", () =>
      c.ControlsFor == second.Id && Math.Abs(sl.Grip.X - (second.Rect.MaxX - 30 + 1 - 22)) < 0.01 &&
      Math.Abs(sl.Grip.Y - (second.Rect.MaxY + 4 + 2)) < 0.01);

    // With several shots the one under the pointer lights as a group, with a tab that carries it.
    Check("with several shots the shot under the pointer lights as a group", () => c.HoveredGroup == second.Id && !c.OnGroupTab);
    Rect gbox = c.GroupBox(second.Id).Value, tab = c.GroupTab(second.Id).Value;
    Check($"its box is 10 points out, its tab 46 × 18 on the middle of its top ({tab})", () =>
      Math.Abs(gbox.MinX - (second.Rect.MinX - 10)) < 0.01 && tab.Width == 46 && tab.Height == 18 &&
      Math.Abs(tab.MidX - gbox.MidX) < 0.01 && Math.Abs(tab.MidY - gbox.MinY) < 0.01);
    c.Hover(Mid(tab), 6, false, true);
    Check($"on the tab: it is hot, the pointer a grab ({c.Affordance(Mid(tab), 6)})",
      () => c.OnGroupTab && c.Affordance(Mid(tab), 6) == "grab");
    Rect was = second.Rect;
    c.PointerDown(Mid(tab), CanvasController.Mods.None, 6, 1);
    c.PointerMove(Mid(tab) + new Pt(40, 25), CanvasController.Mods.Ctrl);
    c.PointerUp(Mid(tab) + new Pt(40, 25), CanvasController.Mods.Ctrl);
    Rect now = c.Markup.FindShot(second.Id) !.Rect;
    Check($"the tab carries the shot ({now.X - was.X:0.#}, {now.Y - was.Y:0.#})",
      () => Math.Abs(now.X - was.X - 40) < 0.01 && Math.Abs(now.Y - was.Y - 25) < 0.01);
    // This puts the second shot back, so the picture drawn below shows the layout the earlier
    // checks measured.
    c.Undo();

    // Across sizes: 8 round handles on a shot big enough, only the 4 corners on a small one, none on one
    // too small to resize.
    Check("handles: a corner each; the middles once a side is 120 long", () =>
      CanvasController.HandleIndices(100, 100).SequenceEqual(new[] { 0, 2, 4, 6 }) &&
      CanvasController.HandleIndices(200, 130).OrderBy(i => i).SequenceEqual(new[] { 0, 1, 2, 3, 4, 5, 6, 7 }) &&
      CanvasController.HandleIndices(27, 200).Length == 0);

    // Near a shot's corner its handles light and that one grows.
    Pt near = new(first.Rect.MinX - 8, first.Rect.MinY - 8);
    c.Hover(near, 6, false, true);
    Check($"near a shot's corner: its handles show and that one grows ({c.HotHandle})",
      () => c.HandlesShot == first.Id && c.HotHandle is (var id, var idx) && id == first.Id && idx == 0);
    c.Hover(new Pt(first.Rect.MaxX + 200, first.Rect.MaxY + 300), 6, false, true);
    Check("far from every shot: no handles", () => c.HandlesShot == null && c.HotHandle == null);

    DrawHover(c, comment, first, second);
  }

  static void OneShot()
  {
    // With one shot the group box is redundant.
    CanvasController c = Canvas(false);
    Shot shot = c.Markup.Shots[0];
    c.Hover(Mid(shot.Rect), 6, false, true);
    Check("one shot: no group box", () => c.HoveredGroup == null && c.ControlsFor == shot.Id);
    // The middle of the right edge grows its handle, and a drag from it crops the shot.
    Pt edge = new(shot.Rect.MaxX + 10, shot.Rect.MidY);
    c.Hover(edge, 6, false, true);
    Check($"one shot: the handle in the middle of its right edge reaches 16 points ({c.HotHandle})", () =>
      c.HotHandle is (_, var idx) && idx == 3);
    Check($"and the pointer there resizes ({c.Affordance(edge, 6)})", () => c.Affordance(edge, 6) == "we");
    double width = shot.Rect.Width;
    c.PointerDown(edge, CanvasController.Mods.None, 6, 1);
    // The drag runs 90 points inward from outside the edge. The check asks only that the width
    // shrink by more than 40.
    c.PointerMove(new Pt(shot.Rect.MaxX - 80, shot.Rect.MidY), CanvasController.Mods.None);
    c.PointerUp(new Pt(shot.Rect.MaxX - 80, shot.Rect.MidY), CanvasController.Mods.None);
    double after = c.Markup.Shots[0].Rect.Width;
    Check($"a drag from it crops the shot ({width:0} → {after:0})", () => after < width - 40);

    // Its chrome lands on the only shot, and the only shot's bin archives it (in the window, which
    // is where Delete and the menu do too).
    c.Hover(Mid(c.Markup.Shots[0].Rect), 6, false, true);
    var t = c.ControlsLayout(shot.Id).Value;
    c.Hover(Mid(t.Trash), 6, false, true);
    int binned = 0;
    // The handler is attached before the press. The controller only raises the event; the shot
    // stays in the document, which is why the count is still 1.
    c.OnlyShotBinned += () => binned++;
    c.PointerDown(Mid(t.Trash), CanvasController.Mods.None, 6, 1);
    c.PointerUp(Mid(t.Trash), CanvasController.Mods.None);
    Check("the only shot's bin archives it, as Delete does (the window's part)", () => binned == 1 && c.Markup.Shots.Count == 1);
  }

  /// <summary>Draws the page with the comment's and the second shot's chrome, the group box and the
  /// first shot's handles, and writes chrome-hover.png to the report's folder.</summary>
  static void DrawHover(CanvasController c, Guid comment, Shot first, Shot second)
  {
    try
    {
      Rect all = Rect.UnionAll(c.Markup.Shots.Select(s => s.Rect)).Inset(-60, -60);
      using SKSurface surface = SKSurface.Create(new SKImageInfo(
        (int)(all.Width * 2), (int)(all.Height * 2)));
      SKCanvas k = surface.Canvas;
      k.Scale(2);
      k.Translate((float)-all.X, (float)-all.Y);
      Scene scene = c.Scene(true, false);
      // Layers go bottom to top: the page, the overlay, the group box, the handles, then the
      // controls. Changing the order hides some of them.
      CanvasWindow.Page(k, scene, c.Markup.Shots, 1, true);
      Renderer.DrawOver(k, scene, c.Layouts(), true);
      CanvasWindow.DrawGroupBox(k, c.GroupBox(second.Id).Value, c.GroupTab(second.Id).Value, false, 1);
      foreach (CanvasController.CropHandle h in c.CropHandles().Where(h => h.Shot == first.Id))
        CanvasWindow.DrawHandle(k, h.At, h.Radius, h.Index == 0, h.Index == 0 ? 1.5 : 1, 1);
      Rect box = c.ControlsBox(comment).Value;
      using (SKPaint fill = new() { Color = new SKColor(10, 132, 255, 18), IsAntialias = true })
        k.DrawRoundRect(Renderer.R(box), 7, 7, fill);
      var layout = c.ControlsLayout(comment).Value;
      CanvasWindow.DrawControl(k, CanvasController.ControlPart.Trash, layout.Trash, false, 1);
      CanvasWindow.DrawControl(k, CanvasController.ControlPart.Grip, layout.Grip, true, 1);
      var shotLayout = c.ControlsLayout(second.Id).Value;
      CanvasWindow.DrawControl(k, CanvasController.ControlPart.Trash, shotLayout.Trash, true, 1);
      CanvasWindow.DrawControl(k, CanvasController.ControlPart.Grip, shotLayout.Grip, false, 1);
      using SKImage img = surface.Snapshot();
      using SKData data = img.Encode(SKEncodedImageFormat.Png, 100);
      File.WriteAllBytes(Path.Combine(folder, "chrome-hover.png"), data.ToArray());
      Check("chrome-hover.png drawn", () => File.Exists(Path.Combine(folder, "chrome-hover.png")));
    }
    catch (Exception e) when (e is InvalidOperationException or System.IO.IOException or ArgumentException)
    {
      AppLog.Write($"chrome check: hover picture not written ({e.Message})");
    }
  }

  /// <summary>Messages go to the capsule, which is placed inside the screen and never under the
  /// pointer; the light and dark capsules are drawn beside the report.</summary>
  static void Toasts()
  {
    // The capsule records Last while showing nothing, so the checks below read what it was told.
    Check("in a self-check the capsule never shows", () => Capsule.Quiet);
    App.Say("Copied  640 × 400");
    Check($"App.Say goes to the capsule, the Mac's 0.9 s ({Capsule.Last})",
      () => Capsule.Last == ("Copied  640 × 400", 0.9) && App.LastSaid == "Copied  640 × 400");
    App.Toast("Couldn’t change the picture", 2);
    Check($"App.Toast too, with the Mac's longer time when asked ({Capsule.Last})",
      () => Capsule.Last == ("Couldn’t change the picture", 2.0));

    // Clamped to the screen it appears on (the Mac's rule), and never under the pointer.
    Native.Win32.RECT work = new() { Bottom = 1040, Right = 1920 };
    // The capsule is 200 × 56 in a 1920 × 1040 work area and is kept 16 from the edges. At the
    // right, 1920 − 200 − 16 = 1704; at the top, Y 16. Over the middle, its top is 408 and its
    // bottom 464, which is clear of the pointer at Y 500.
    var mid = Capsule.Place(new Native.Win32.POINT { X = 1000, Y = 500 }, 200, 56, work, 2);
    var top = Capsule.Place(new Native.Win32.POINT { X = 1000, Y = 20 }, 200, 56, work, 2);
    var right = Capsule.Place(new Native.Win32.POINT { X = 1915, Y = 500 }, 200, 56, work, 2);
    Check($"placed over the pointer {mid}, kept inside at the top {top} and the right {right}",
      () => mid == (900, 408) && top == (900, 16) && right == (1704, 408));

    CanvasWindow window = new(Canvas(false), new Rect(0, 0, 400, 250), 2);
    double was = window.WindowScale;
    // The new scale always differs from the current one, so ScaleWindow has a change to report as
    // a "Size " toast.
    window.ScaleWindow(was >= 1.5 ? 1 : 1.25);
    Check($"a canvas toast is the capsule ({Capsule.Last?.Text})",
      () => Capsule.Last?.Text.StartsWith("Size ", StringComparison.Ordinal) == true && window.ToastForTest == Capsule.Last?.Text);
    // The window's scale goes back to what it was before.
    window.ScaleWindow(was);
    // The capsule drawn on the surfaces it shows over, light and dark.
    Render(Capsule.Make("Copied  1280 × 800", Theme.Light), "chrome-toast-light.png", Color.FromRgb(0xE9, 0xEC, 0xF1));
    Render(Capsule.Make("Archived — Ctrl+Z to undo", Theme.DarkTheme), "chrome-toast-dark.png",
      Color.FromRgb(0x2A, 0x2D, 0x33));
    Check("chrome-toast-light.png and -dark.png drawn", () => File.Exists(Path.Combine(folder, "chrome-toast-light.png"))
      && File.Exists(Path.Combine(folder, "chrome-toast-dark.png")));
  }

  /// <summary>Saves a small one-shot picture to the recents, taken about seven minutes ago, and returns
  /// its id.</summary>
  static string Keep(int n)
  {
    // The colour varies with n so the thumbnails differ. For n = 1 it is (37, 91, 200).
    SKBitmap bmp = Picture(240, 160, new SKColor((byte)(n * 37 % 256), (byte)(n * 91 % 256), 200));
    Shot shot = new(Guid.NewGuid(), Pt.Zero, new Sz(240, 160), new Rect(0, 0, 240, 160));
    Markup doc = new(new[] { shot }, 1, Array.Empty<Item>());
    return Recents.Save(doc, new Dictionary<Guid, ShotImage> { [shot.Id] = new(bmp, 2) }, bmp,
      Recents.NewId(DateTime.Now.AddMinutes(-7).AddSeconds(n - 30)));
  }

  /// <summary>The rail's own checks: the number, the tips, the tick on what was handed out, the
  /// thumbnail menu's icons, and the badges drawn on the rail's surface.</summary>
  static void RailBadges()
  {
    string? was = Recents.FolderOverride, wasProfile = Recents.ProfileOverride, wasClip = Exporter.ClipboardOverride;
    Recents.FolderOverride = Path.Combine(folder, "chrome-rail");
    Recents.ProfileOverride = null;                                // the owner's own shelf is never touched
    // The rail's folder is emptied first so that shots left over from an earlier run cannot shift
    // the numbers 1, 2 and 3 checked below.
    if (Directory.Exists(Recents.Root)) Directory.Delete(Recents.Root, true);
    ShelfStore.Showing = ShelfStore.View.Shots;
    ShelfStore.Current = null;
    Exporter.ClipboardOverride = Path.Combine(folder, "chrome-clipboard.png");      // the tick check copies, never the owner's clipboard
    try
    {
      // Keep(n) dates each shot 7 min 30 s − n seconds ago: 7:30, 7:29 and 7:28. All three read "7
      // min ago", and ids[2] is the newest.
      List<string> ids = Enumerable.Range(0, 3).Select(Keep).ToList();
      Rail rail = new();
      rail.Reload(ids[1]);
      var newest = rail.BadgeForTest(ids[2]);                         // Save put this one at the front
      var open = rail.BadgeForTest(ids[1]);
      Check($"thumbnails are numbered by place in the rail ({newest?.Label}, {open?.Label})",
        () => newest?.Label == "1" && open?.Label == "2");
      Check($"another's tip says when it was taken: \"{newest?.Tip}\"",
        () => newest?.Tip == "Shot 1, taken 7 min ago. Open it here to keep working on it (Shift-click picks several)");
      Check($"the open one's tip: \"{open?.Tip}\"",
        () => open?.Tip == "Shot 2  (Up and Down move between shots; Shift-click picks several)");
      Check("the number shows on the picture", () => rail.MarksOn(ids[1]).Contains("number"));

      // Handed out: the thumbnail says so.
      rail.MarkOut(new[] { ids[1] });
      open = rail.BadgeForTest(ids[1]);
      Check($"once out it reads \"{open?.Label}\", its tip \"done\"",
        () => open?.Label == "✓ 2" && open?.Tip.StartsWith("Shot 2, done", StringComparison.Ordinal) == true);
      rail.Reload(ids[1]);                                           // a refresh keeps the state
      Check("and keeps its tick when the rail lists again",
        () => rail.BadgeForTest(ids[1])?.Label == "✓ 2");

      // Copy ticks the thumbnail of the shot open on the canvas.
      var (open2Doc, open2Imgs) = Recents.Open(ids[0]) !.Value;
      CanvasWindow window = new(new CanvasController(open2Doc, open2Imgs),
        new Rect(0, 0, 240, 160), 2);
      window.Adopt(ids[0]);
      window.RailView.Reload(ids[0]);
      window.Copy();
      // ids[0] is the oldest of the three, so it is third in the rail and its tick reads "✓ 3".
      Check($"Copy ticks the open shot's thumbnail ({window.RailView.BadgeForTest(ids[0])?.Label})",
        () => window.RailView.IsOut(ids[0]) && window.RailView.BadgeForTest(ids[0])?.Label == "✓ 3");

      // Every line of the thumbnail menu bears an icon, New Project… included.
      var menu = rail.MenuFor(new[] { ids[0] });
      var lines = menu.Items.OfType<MenuItem>().ToList();
      var bare = lines.Where(i => i.Icon == null).Select(i => (string)i.Header).ToList();
      Check($"every line of the thumbnail menu has an icon ({lines.Count} lines{(bare.Count > 0 ? ", none on " + string.Join(", ", bare) : "")})",
        () => lines.Count >= 8 && bare.Count == 0);
      var move = lines.First(i => ((string)i.Header).StartsWith("Move", StringComparison.Ordinal));
      // New Project… is the last entry under Move to Project.
      Check("New Project… in Move to Project has one too",
        () => move.Items.OfType<MenuItem>().Last().Icon != null);
      var two = rail.MenuFor(new[] { ids[0], ids[1] }).Items.OfType<MenuItem>().ToList();
      Check("with several picked, Combine has one", () =>
        two.Any(i => ((string)i.Header).StartsWith("Combine", StringComparison.Ordinal) && i.Icon != null));

      // The badges side by side at their rail size, on the rail's own panel.
      StackPanel glyphs = new()
      {
        Orientation = System.Windows.Controls.Orientation.Horizontal,
        Margin = new Thickness(8)
      };
      foreach ((string t, bool o) in new[] { ("1", false), ("✓ 2", false), ("3", true), ("✓ 12", true) })
      {
        System.Windows.Controls.Border b = Rail.Badge(t, o).Item1;
        b.Margin = new Thickness(0, 0, 10, 0);
        glyphs.Children.Add(b);
      }
      Render(glyphs, "chrome-badges.png", Color.FromRgb(0x8A, 0x9B, 0xB5)); // the rail's own panel
    }
    finally
    {
      Recents.FolderOverride = was;
      Recents.ProfileOverride = wasProfile;
      ShelfStore.Showing = ShelfStore.View.Shots;
      ShelfStore.Current = null;
      Exporter.ClipboardOverride = wasClip;
    }
  }

  /// <summary>The melting icon's checks: the stages at the count, all ten pictures in the app, the
  /// stage a canvas window shows, and the pictures themselves.</summary>
  static void Melting()
  {
    long wasCaptures = MeltIcon.Captures;
    try
    {
      MeltIcon.Captures = 9;
      MeltIcon.CountCapture();
      // The count goes 9 → 10 and the stage becomes 1; 99 → 100 gives stage 0, and 45 gives
      // WindowIcon(4). These agree with a stage of count / 10 that wraps at ten.
      Check($"the tenth capture melts the icon a stage (count {MeltIcon.Captures}, stage {MeltIcon.Stage}, shown {MeltIcon.Shown})",
        () => MeltIcon.Captures == 10 && MeltIcon.Stage == 1 && MeltIcon.Shown == 1);
      MeltIcon.Captures = 99;
      MeltIcon.CountCapture();
      Check("after a hundred it is a solid block again", () => MeltIcon.Stage == 0 && MeltIcon.Shown == 0);
      var all = Enumerable.Range(0, 10).Select(i => (win: MeltIcon.WindowIcon(i), tray: MeltIcon.TrayIcon(i))).ToList();
      Check($"all ten pictures are in the app, for the taskbar (largest {all[0].win?.PixelWidth} px) and the tray",
        () => all.All(a => a.win is { PixelWidth: 256 } && a.tray != null));
      // The tray icons are disposed here; the window icons are kept.
      foreach (var (_, tray) in all) tray?.Dispose();
      MeltIcon.Captures = 45;
      MeltIcon.Apply(false);
      CanvasWindow window = new(Canvas(false), new Rect(0, 0, 400, 250), 2);
      Check("a canvas window shows the stage now on the taskbar", () => window.Icon == MeltIcon.WindowIcon(4));
      // The ten stages side by side.
      StackPanel panel = new()
      {
        Orientation = System.Windows.Controls.Orientation.Horizontal,
        Margin = new Thickness(8)
      };
      for (int stage = 0; stage < 10; stage++)
      {
        System.Windows.Media.Imaging.BitmapSource? picture = MeltIcon.PictureForTest(stage, 64);
        if (picture != null)
          panel.Children.Add(new System.Windows.Controls.Image
          {
            Source = picture,
            Width = 48,
            Height = 48,
            Margin = new Thickness(4)
          });
      }
      Render(panel, "chrome-melt.png", Colors.White);
    }
    finally
    {
      // The real count is put back, and Apply(true) shows its stage again.
      MeltIcon.Captures = wasCaptures;
      MeltIcon.Apply(true);
    }
  }

  /// <summary>Measures a WPF control and draws it at its own size with <paramref name="plate"/> under
  /// it, writing the picture as <paramref name="name"/> in the report's folder.</summary>
  static void Render(System.Windows.FrameworkElement e, string name, Color plate)
  {
    try
    {
      // On a padded surface, so a shadow does not run to the edge.
      Border shown = new() { Padding = new Thickness(16), Child = e };
      // Measuring with infinite room lets the element take its own desired size, which Arrange
      // then fixes.
      shown.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
      System.Windows.Size size = shown.DesiredSize;
      shown.Arrange(new R(size));
      shown.UpdateLayout();
      // The bitmap is twice the element's size at 192 DPI, so units drawn at 96 DPI fill it.
      // Ceiling keeps a fractional edge from being cut.
      RenderTargetBitmap bmp = new((int)Math.Ceiling(size.Width * 2), (int)Math.Ceiling(size.Height * 2),
        192, 192, PixelFormats.Pbgra32);
      DrawingVisual v = new();
      using (DrawingContext dc = v.RenderOpen())
        dc.DrawRectangle(new SolidColorBrush(plate), null, new R(size));
      // The plate's visual is rendered first so the element lands on top of it.
      bmp.Render(v);
      bmp.Render(shown);
      PngBitmapEncoder enc = new();
      enc.Frames.Add(BitmapFrame.Create(bmp));
      using FileStream f = File.Create(Path.Combine(folder, name));
      enc.Save(f);
    }
    catch (Exception x) when (x is InvalidOperationException or System.IO.IOException
      or ArgumentException or NullReferenceException or COMException)
    {
      AppLog.Write($"chrome check: {name} not written ({x.Message})");
    }
  }
}
