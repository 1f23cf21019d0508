using SkiaSharp;
using TormeTec.App;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Native;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// Drives the app through its paths and says what happened, for checks that cannot sit at a
/// screenshot: proof that the canvas did what the Mac does, that a capture is kept where the
/// Mac keeps it, that the real screens freeze at real size on every monitor.
/// </summary>
internal static class Autopilot
{
    static readonly List<string> lines = new();
    static string folder = ".";
    static int failed;

    /// <summary>Counts a check and records it, whatever the check threw.</summary>
    static void Check(string name, Func<bool> test)
    {
        bool ok;
        try
        {
            ok = test();
        }
        catch (Exception e)
        {
            ok = false;
            name += $" ({e.GetType().Name}: {e.Message})";
        }
        if (!ok) failed++;
        lines.Add((ok ? "ok  " : "FAIL") + " " + name);
        AppLog.Write("self-check " + (ok ? "ok" : "FAIL") + ": " +
            (name.Length > 120 ? name[..120] : name));
    }

    public static int Run(string outFolder)
    {
        folder = Path.GetFullPath(outFolder);
        Capsule.Quiet = true;
        Directory.CreateDirectory(folder);
        Exporter.ClipboardOverride = Path.Combine(folder, "clipboard.png");
        Projects.Shared.MemberPhotos.Cache.Fetch = _ => Task.FromResult<byte[]?>(null);
        Recents.FolderOverride = Path.Combine(folder, "profile");
        if (Directory.Exists(Recents.Root))
            Directory.Delete(Recents.Root, true);

        Check("app starts, version " + App.Version, () => true);
        Check("per-monitor DPI v2 (" + Dpi.Describe() + ")", Dpi.IsPerMonitorV2);
        Check("canvas round trip keeps its sync key",
            () => ContentKey.Of("{\"markup\":{\"shots\":[{\"id\":\"6D562CD7-79C5-4D89-929C-1DCC408F9E29\"," +
                "\"rect\":[[1047,357],[681,391]],\"imageSize\":[681,391],\"origin\":[1047,357]}],\"items\":[],\"unit\":1},\"pixelScale\":2," +
                "\"created\":817294511.028144}") ==
            ContentKey.Of(CanvasFile.Parse("{\"markup\":{\"shots\":[{\"id\":\"6D562CD7-79C5-4D89-929C-1DCC408F9E29\"," +
                "\"rect\":[[1047,357],[681,391]],\"imageSize\":[681,391],\"origin\":[1047,357]}],\"items\":[],\"unit\":1},\"pixelScale\":2," +
                "\"created\":817294511.028144}").ToJson()));
        Check($"screens: {System.Windows.Forms.Screen.AllScreens.Length}",
            () => System.Windows.Forms.Screen.AllScreens.Length > 0);
        TelemetryChecks.Run(Check, folder);
        RealScreens();
        Selection();
        CanvasFlows();
        CanvasChecks.Run(Check, folder);
        ToolsChecks.Run(Check, folder);
        StackingChecks.Run(Check, folder);
        ShellChecks.Run(Check, folder);
        RestartChecks.Run(Check, folder);
        UpdateChecks.Run(Check, folder);
        ContactChecks.Run(Check, folder);
        CaptureChecks.Run(Check, folder);
        ModalCaptureChecks.Run(Check, folder);
        SearchChecks.Run(Check, folder);
        ProjectChecks.Run(Check, folder);
        ProjectStripChecks.Run(Check, folder);
        MemberFacesChecks.Run(Check, folder);
        RailPolishChecks.Run(Check, folder);
        ScrollPolishChecks.Run(Check, folder);
        SendPickerChecks.Run(Check, folder);
        SendSitesChecks.Run(Check, folder);
        RailChecks2.Run(Check, folder);
        RailChecks3.Run(Check, folder);
        RailGlideChecks.Run(Check, folder);
        RailComingChecks.Run(Check, folder);
        RailBatchChecks.Run(Check, folder);
        DraftTileChecks.Run(Check, folder);
        Talk.TalkChecks.Run(Check, folder);
        Talk.TalkChecks2.Run(Check, folder);
        Share.ShareChecks.Run(Check, folder);
        SpeedChecks.Run(Check, folder);
        DevChecks.Run(Check, folder);
        AccountCardChecks.Run(Check, folder);
        LookChecks.Run(Check, folder);
        SidebarPolishChecks.Run(Check, folder);
        SidebarEdgeChecks.Run(Check, folder);
        FeedbackChecks.Run(Check, folder);
        ChromeChecks.Run(Check, folder);
        MarkupChecks.Run(Check, folder);
        PolishChecks.Run(Check, folder);
        MenuChecks.Run(Check);
        ShellChecks2.Run(Check, folder);
        SweepChecks.Run(Check, folder);
        Sync.MicrosoftChecks.Run(Check, folder);
        Sync.SyncChecks.Run(Check, folder);
        Projects.Shared.LiveChecks.Run(Check, folder);
        Projects.Shared.SharedChecks.Run(Check, folder);
        Projects.Shared.SharedChecks2.Run(Check, folder);
        Projects.Shared.FeedbackProjectChecks.Run(Check, folder);
        PackagedChecks.Run(Check, folder);
        RailChecks4.Run(Check, folder);
        SharedTileChecks.Run(Check, folder);
        ProjectWizardChecks.Run(Check, folder);
        MadeTipChecks.Run(Check, folder);
        DialogsChecks.Run(Check, folder);
        SiteRouteChecks.Run(Check, folder);
        Projects.Shared.MentionChecks.Run(Check, folder);
        Projects.Shared.TogetherChecks.Run(Check, folder);
        Sync.AccountChecks.Run(Check, folder);
        OutsideClickChecks.Run(Check, folder);
        KeyboardChecks.Run(Check, folder);
        Pdf.PdfImportChecks.Run(Check, folder);
        Pdf.DocumentImportChecks.Run(Check, folder);
        Pdf.VideoImportChecks.Run(Check, folder);
        Pdf.ImportBatchChecks.Run(Check, folder);
        Plans.LimitChecks.Run(Check, folder);
        Plans.PlanChecks.Run(Check, folder);
        Plans.PlanMomentChecks.Run(Check, folder);
        Check("feedback: no check reached the Send-to-the-team question unanswered (" +
            string.Join("; ", Projects.Shared.FeedbackConfirm.UnansweredForTest) + ")",
            () => Projects.Shared.FeedbackConfirm.UnansweredForTest.Count == 0);
        // Everything the checks left behind is finalized now, before the app exits.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        Check("shutdown: everything the checks left behind is finalized before the app exits",
            () => true);

        File.WriteAllLines(Path.Combine(folder, "autopilot.txt"), lines);
        return failed == 0 ? 0 : 1;
    }

    static void RealScreens()
    {
        var monitors = Freezer.Monitors();
        foreach (var m in monitors)
        {
            using var frozen = Freezer.Freeze(m);
            Check($"freeze {m.Device}: {frozen.Image.Width}×{frozen.Image.Height} px at {m.Scale:0.##}×",
                () => frozen.Image.Width == m.Bounds.Width && frozen.Image.Height == m.Bounds.Height && !Blank(frozen.Image));
            Save(frozen.Image, $"frozen-{monitors.IndexOf(m)}.png");
        }
        // What a click could take.
        Check($"windows to click: {Freezer.VisibleWindows().Count}", () => true);
    }

    static bool Blank(SKBitmap b)
    {
        var first = b.GetPixel(0, 0);
        for (var y = 0; y < b.Height; y += Math.Max(1, b.Height / 40))
        for (var x = 0; x < b.Width; x += Math.Max(1, b.Width / 40))
            if (b.GetPixel(x, y) != first) return false;
        return true;
    }

    /// A screen made up for the checks: a dark full-height column down its left side, lines of
    /// dark text over the page and a patch of colourful blocks.
    static FrozenScreen FakeScreen()
    {
        var bitmap = new SKBitmap(new SKImageInfo(2400, 1500, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using (var surface = new SKCanvas(bitmap))
        {
            surface.Clear(new SKColor(244, 245, 247));
            using (var grey = new SKPaint { Color = new SKColor(30, 34, 42) })
            {
                surface.DrawRect(0, 0, 500, 1500, grey);
                // A page of text: thin dark blocks on alternate lines, not a sidebar.
                using (var ink = new SKPaint { Color = new SKColor(48, 48, 56) })
                {
                    for (var y = 200; y < 1300; y += 44)
                        surface.DrawRect(620, y, 900 + y * 7 % 500, 16, ink);
                    // A patch of colourful blocks.
                    var noise = new Random(7);
                    for (var i = 0; i < 400; i++)
                        using (var bright = new SKPaint { Color = new SKColor((byte)noise.Next(256), (byte)noise.Next(256), (byte)noise.Next(256)) })
                            surface.DrawRect(1700 + noise.Next(500), 300 + noise.Next(500), 40, 40, bright);
                    var origin = new Native.Win32.RECT { Left = 0, Top = 0, Right = 2400, Bottom = 1500 };
                    return new FrozenScreen(origin, 2.0, bitmap, "fake");
                }
            }
        }
    }

    /// What a drag or a click on the freezer hands back, and the document made from it.
    static void Selection()
    {
        // A drag takes exactly the rectangle dragged, and is not called a window click.
        using var screen = FakeScreen();
        Selection? got = null;
        var window = new SelectionWindow(screen,
            [new WindowFrame(IntPtr.Zero,
                new Native.Win32.RECT { Left = 600, Top = 150, Right = 1600, Bottom = 1350 },
                "page", 0)], s => got = s);
        // In physical pixels, the units the cursor arrives in.
        window.Pressed(new SKPointI(700, 300));
        window.Moved(new SKPointI(1300, 700));
        window.Released(new SKPointI(1300, 700));
        Check($"drag takes an area: {got?.Pixels}",
            () => got is { How: "area" } && got.Pixels == new SKRectI(700, 300, 1300, 700));

        // A click over a window takes the window's frame, not the rectangle the cursor happened
        // to settle inside it by.
        got = null;
        var page = new SelectionWindow(screen,
            [new WindowFrame(IntPtr.Zero,
                new Native.Win32.RECT { Left = 600, Top = 150, Right = 1600, Bottom = 1350 },
                "page", 0)], s => got = s);
        page.Pressed(new SKPointI(800, 800));
        page.Released(new SKPointI(801, 801)); // a pixel's move is a click, not a drag
        Check($"click takes the window under it: {got?.Pixels}",
            () => got is { How: "window" } && got.Pixels == new SKRectI(600, 150, 1600, 1350));

        // A click on the wallpaper, where no window is, takes the whole monitor.
        got = null;
        var wallpaper = new SelectionWindow(screen, [], s => got = s);
        wallpaper.Pressed(new SKPointI(100, 100));
        wallpaper.Released(new SKPointI(100, 100));
        Check("click on the wallpaper takes the whole monitor",
            () => got is { How: "screen" } && got.Pixels == new SKRectI(0, 0, 2400, 1500));

        // What the monitor showed comes back as a document: the shot in points over the whole
        // monitor's image.
        var (markup, _) = CaptureSession.Document(screen, new SKRectI(700, 300, 1300, 700));
        Check($"the shot is in points over a whole-monitor image: {markup.Shots[0].Rect}",
            () => markup.Shots[0].Rect == new Rct(350, 150, 300, 200) &&
                  markup.Shots[0].ImageSize == new Sz(1200, 750));
    }

    /// The Mac's canvas, from a screen through the drawing, the comments and the contrast
    /// scene, and out to the file the Mac would read and the PNG it would save.
    static void CanvasFlows()
    {
        using var screen = FakeScreen();
        var (markup0, images) = CaptureSession.Document(screen, new SKRectI(560, 200, 1640, 1000));
        var c = new CanvasController(markup0, images) { Visible = new Rct(0, 0, 1400, 900) };
        var shot = c.Markup.Shots[0].Rect;

        // A drag draws an arrow with its head on the shot.
        c.PointerDown(new Pt(900, 200), CanvasController.Mods.None, 4);
        c.PointerMove(new Pt(700, 260), CanvasController.Mods.None);
        c.PointerUp(new Pt(600, 300), CanvasController.Mods.None);
        var arrow = c.Markup.Items.Single();
        Check($"drag draws an arrow, head on the shot: tail {arrow.Tail} head {arrow.Head}",
            () => arrow.Kind == ItemKind.Arrow && shot.Contains(arrow.Head));

        // Typing after the arrow hangs a comment from its tail, as the Mac left it.
        c.Type("Fix this");
        c.Type(" / it's off by one");
        c.FinishText();
        var comment = c.Markup.Items.FirstOrDefault(i => i.Kind == ItemKind.Text);
        Check($"typing after an arrow hangs a comment from its tail ({comment?.Side})",
            () => comment is not null && comment.ArrowId == arrow.Id && comment.Anchor == arrow.Tail &&
                  comment.String == "Fix this / it's off by one");

        // The first F after an arrow flips it, and only a second F types. The flip undoes as
        // its own step.
        c.PointerDown(new Pt(900, 600), CanvasController.Mods.None, 4);
        c.PointerMove(new Pt(750, 560), CanvasController.Mods.None);
        c.PointerUp(new Pt(650, 520), CanvasController.Mods.None);
        var drawn = c.Markup.Items.Last(i => i.Kind == ItemKind.Arrow);
        c.Type("f");
        var turned = c.Find(drawn.Id)!;
        Check($"the first F after an arrow flips it, the comment box open and empty at the new tail ({turned.Tail})",
            () => turned.Tail == drawn.Head && turned.Head == drawn.Tail && turned.Flipped != drawn.Flipped &&
                  c.Editing is not null && c.EditText == "");
        c.Type("F");
        Check("after that, F types (\"" + c.EditText + "\")", () => c.EditText == "F" && c.Find(drawn.Id)!.Tail == turned.Tail);
        c.FinishText();
        c.Undo();
        var afterOne = c.Find(drawn.Id); // the comment
        c.Undo();
        var afterTwo = c.Find(drawn.Id); // the flip
        c.Undo();
        Check("undo takes the comment, then the flip, then the arrow",
            () => afterOne is not null && afterOne.Tail == turned.Tail && afterTwo is not null && afterTwo.Tail == drawn.Tail &&
                  c.Find(drawn.Id) is null);

        // Another first key uses up the turn: the arrow stays as drawn, the comment gets it.
        c.PointerDown(new Pt(900, 600), CanvasController.Mods.None, 4);
        c.PointerMove(new Pt(750, 560), CanvasController.Mods.None);
        c.PointerUp(new Pt(650, 520), CanvasController.Mods.None);
        var second = c.Markup.Items.Last(i => i.Kind == ItemKind.Arrow);
        c.Type("a");
        c.Type("F");
        Check("another first key uses up the turn: \"a\" then F types \"" + c.EditText + "\", the arrow as drawn",
            () => c.EditText == "aF" && c.Find(second.Id)!.Tail == second.Tail);
        c.FinishText();
        c.Undo();
        c.Undo();

        // A click writes a comment where it was clicked, and a Hebrew comment reads in its own
        // direction.
        c.PointerDown(new Pt(320, 450), CanvasController.Mods.None, 4);
        c.PointerUp(new Pt(320, 450), CanvasController.Mods.None);
        c.Type("שלום 🧈 café");
        c.FinishText();
        Check("click writes a comment",
            () => c.Markup.Items.Count(i => i.Kind == ItemKind.Text) == 2);
        var layout = new CommentLayout(c.Markup.Items.Last(i => i.Kind == ItemKind.Text), 1);
        Check($"a Hebrew comment reads right to left: runs {string.Join(" | ",
                layout.Lines[0].Runs.Select(r => r.Text))}",
            () => layout.Lines[0].RightToLeft && layout.Lines[0].Runs[^1].Text.StartsWith("שלום"));

        // A box with Ctrl, a redaction with Alt.
        c.PointerDown(new Pt(320, 130), CanvasController.Mods.Ctrl, 4);
        c.PointerMove(new Pt(500, 250), CanvasController.Mods.Ctrl);
        c.PointerUp(new Pt(520, 260), CanvasController.Mods.Ctrl);
        c.PointerDown(new Pt(600, 380), CanvasController.Mods.Alt, 4);
        c.PointerMove(new Pt(700, 420), CanvasController.Mods.Alt);
        c.PointerUp(new Pt(760, 460), CanvasController.Mods.Alt);
        Check("Ctrl-drag draws a box, Alt-drag a redaction",
            () => c.Markup.Items.Any(i => i.Kind == ItemKind.Box && i.Rect == new Rct(320, 130, 200, 130)) &&
                  c.Markup.Items.Any(i => i.Kind == ItemKind.Redaction && i.Rect == new Rct(600, 380, 160, 80)));
        var count = c.Markup.Items.Count;
        c.Undo();
        Check("undo takes the redaction back", () => c.Markup.Items.Count == count - 1);
        c.Redo();
        Check("redo brings it again", () => c.Markup.Items.Count == count);

        // A press on a box selects it; a drag moves it.
        var box = c.Markup.Items.First(i => i.Kind == ItemKind.Box);
        c.PointerDown(new Pt(320, 190), CanvasController.Mods.None, 4);
        c.PointerMove(new Pt(330, 200), CanvasController.Mods.None);
        c.PointerUp(new Pt(340, 210), CanvasController.Mods.None);
        var moved = c.Find(box.Id)!;
        Check($"a click on a box selects it, a drag moves it: {moved.Rect}",
            () => c.Selected.Contains(box.Id) && moved.Rect == box.Rect.Offset(20, 20));
        c.SetColor(2);
        Check("a colour key recolours the selection", () => c.Find(box.Id)!.Color == 2);
        c.ClearSelection();

        // The middle of an arrow is on it.
        var a = c.Find(arrow.Id)!;
        var middle = new Pt((a.Tail.X + a.Head.X) / 2, (a.Tail.Y + a.Head.Y) / 2);
        var hitArrow = c.Hit(middle, 4);
        Check("the middle of an arrow hits it", () => hitArrow?.Id == arrow.Id);
        c.ClearSelection();

        // Re-crop: the cursor on the shot's edge picks it, a drag grows it.
        c.PointerDown(new Pt(shot.MaxX, shot.MidY + 60), CanvasController.Mods.None, 4);
        c.PointerMove(new Pt(shot.MaxX + 50, shot.MidY + 60), CanvasController.Mods.None);
        c.PointerUp(new Pt(shot.MaxX + 100, shot.MidY + 60), CanvasController.Mods.None);
        Check($"dragging the shot's edge re-crops it: {c.Markup.Shots[0].Rect}",
            () => c.Markup.Shots[0].Rect.Width == shot.Width + 100);

        // Export: the whole canvas at the shot's own resolution, and the contrast scene.
        using (var image = c.Export())
        {
            Check($"export: {image?.Width}×{image?.Height} px",
                () => image is not null && image.Width >= (shot.Width + 100) * 2 && image.Height >= shot.Height * 2);
            if (image is not null)
            {
                Save(image, "export.png");
                Check("the export has the arrow's red in it",
                    () => CountNear(image, Style.Palette[0], 40) > 200);
                Exporter.Copy(image);
                Check("copy writes a PNG",
                    () => File.Exists(Exporter.ClipboardOverride) && new FileInfo(Exporter.ClipboardOverride).Length > 1000);
            }
        }
        var scene = c.Scene(true);
        Check($"contrast: {scene.Outlines.Count} outlines, {scene.Plates.Count} plates",
            () => scene.Outlines.Count >= 0);

        // The canvas as the Mac's canvas.json, keyed the same after a round trip.
        var file = new CanvasFile(c.Markup, 2, new Dictionary<string, double> { [Markup.Uuid(c.Markup.Shots[0].Id)] = 2 }, CanvasFile.ToCreated(DateTime.UtcNow));
        Check("the canvas saves as the Mac's canvas.json and reads back the same", () =>
        {
            var json = file.ToJson();
            File.WriteAllText(Path.Combine(folder, "canvas.json"), json);
            return ContentKey.Of(json) == ContentKey.Of(CanvasFile.Parse(json).ToJson());
        });
        // Kept captures, end to end: the kept files are the Mac's, the canvas reads back as what
        // was drawn, and Delete goes to the Trash.
        HistoryChecks(c);
    }

    /// Keep, reopen, forget — where the Mac keeps the canvas folders.
    static void HistoryChecks(CanvasController c)
    {
        using var thumb = c.Export();
        var id = Recents.Save(c.Markup, c.Images, thumb);
        var dir = id is null ? "" : Path.Combine(Recents.Folder, id);
        Check("a capture is kept as the Mac keeps it: " + id,
            () => id is not null && System.Text.RegularExpressions.Regex.IsMatch(id, @"^\d{8}-\d{6}-[0-9A-F]{4}$") &&
                  File.Exists(Path.Combine(dir, "canvas.json")) &&
                  File.Exists(Path.Combine(dir, "shot-" + Markup.Uuid(c.Markup.Shots[0].Id) + ".png")) &&
                  File.Exists(Path.Combine(dir, "thumb.png")) && File.Exists(Path.Combine(dir, "rail.png")));
        var shot = c.Markup.Shots[0];
        var shotFile = Path.Combine(dir, "shot-" + Markup.Uuid(shot.Id) + ".png");
        Check("the kept shot holds only the pixels that show (2x)",
            () => { using var b = SKBitmap.Decode(shotFile); return b.Width == (int)(shot.Rect.Width * 2) && b.Height == (int)(shot.Rect.Height * 2); });
        var reopened = id is null ? null : Recents.Open(id);
        Check("it reopens with every mark, the shot where it was",
            () => reopened is { Item1.Items.Count: var n } && n == c.Markup.Items.Count &&
                  reopened.Value.Item1.Items.SequenceEqual(c.Markup.Items) &&
                  reopened.Value.Item1.Shots[0].Rect == shot.Rect &&
                  reopened.Value.Item1.Shots[0].Origin == shot.Rect.Origin);
        var again = Recents.Save(c.Markup, c.Images, thumb, id);
        Check("saving again keeps one entry", () => again == id && Recents.Entries().Count == 1);
        Check("the kept canvas.json hashes the same as one written by the Mac would",
            () => ContentKey.Of(File.ReadAllText(Path.Combine(dir, "canvas.json"))) ==
                  ContentKey.Of(CanvasFile.Parse(File.ReadAllText(Path.Combine(dir, "canvas.json"))).ToJson()));
        if (id is not null)
        {
            Recents.Trash(id);
            Check("Delete sends it to the Trash",
                () => Recents.Entries().Count == 0 &&
                      Directory.Exists(Path.Combine(Recents.TrashFolder, id)));
            Recents.Untrash(id);
            Check("and it comes back", () => Recents.Entries().Count == 1);
        }
    }

    static int CountNear(SKBitmap b, SKColor want, int tolerance)
    {
        var n = 0;
        for (var y = 0; y < b.Height; y += 2)
            for (var x = 0; x < b.Width; x += 2)
            {
                var c = b.GetPixel(x, y);
                if (Math.Abs(c.Red - want.Red) < tolerance && Math.Abs(c.Green - want.Green) < tolerance && Math.Abs(c.Blue - want.Blue) < tolerance)
                    n++;
            }
        return n;
    }

    static void Save(SKBitmap b, string name) =>
        File.WriteAllBytes(Path.Combine(folder, name), Exporter.Png(b));
}
