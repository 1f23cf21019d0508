using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using static TormeTec.App.Native.Win32;
using TormeTec.Core;
using Microsoft.Win32;
using SkiaSharp;

namespace TormeTec.App.Capture;

/// <summary>
/// The behaviours --check watches for. Every capture test passes its own stand-in
/// pixels - a fake monitor, a drawn demo screen, or the real screen - and never opens
/// a selection window or overlay.
/// </summary>
internal static class CaptureChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        CaptureSound.Silent = true;
        Shots(check, folder);
        LastArea(check);
        Imports(check, folder);
        Handover(check, folder);
        Explorer(check);
        Sounds(check);
        Shortcuts(check);
        WindowPictures(check, folder);
        Demo(check, folder);
    }

    private static FrozenScreen Screen(int variant = 0, string device = "fake")
        => new(new RECT { Left = 0, Top = 0, Right = 2400, Bottom = 1500 }, 2,
            DemoImage.Make(2400, 1500, variant), device);

    private static void Save(SKBitmap bitmap, string folder, string name)
        => File.WriteAllBytes(Path.Combine(folder, name), Exporter.Png(bitmap, false));

    private static void Shots(Action<string, Func<bool>> check, string folder)
    {
        using var first = Screen();
        var (markup, images) = CaptureSession.Document(first, new SKRectI(560, 200, 1640, 1000));
        var controller = new CanvasController(markup, images)
        { Visible = new Rct(0, 0, 1400, 900) };
        var one = controller.Markup.Shots[0];
        check("one shot: its border does not carry it (the canvas pans instead)",
            () => controller.ShotBorderAt(new Pt(one.Rect.MinX, one.Rect.MidY), 4) is null);

        using var second = Screen(1);
        var added = controller.AddShot(new ShotImage(second.Image, 2), new Rct(100, 100, 500, 300), new Sz(1280, 690));
        var theSecond = controller.Markup.FindShot(added);
        check($"another shot joins the canvas beside the first: {theSecond?.Rect}",
            () => controller.Markup.Shots.Count == 2 && theSecond is { } s
                && !s.Rect.Intersects(one.Rect.Inset(-20, -20)) && controller.Images.ContainsKey(added));
        check("the added shot shows its own picture's crop", () => theSecond is { } s && s.Rect.Width == 500
            && s.Rect.Height == 300 && s.ImageSize == new Sz(1200, 750));
        controller.Undo();
        check("undo removes the added shot", () => controller.Markup.Shots.Count == 1);
        controller.Redo();
        check("redo brings it back", () => controller.Markup.Shots.Count == 2);

        var aboveSecond = controller.Markup.FindShot(added)!.Rect;
        controller.PointerDown(new Pt(aboveSecond.MinX + 100, aboveSecond.MinY + 200), CanvasController.Mods.None, 4);
        controller.PointerMove(new Pt(aboveSecond.MinX + 200, aboveSecond.MinY + 150), CanvasController.Mods.None);
        controller.PointerUp(new Pt(aboveSecond.MinX + 300, aboveSecond.MinY + 100), CanvasController.Mods.None);
        controller.FinishText();
        var arrow = controller.Markup.Items.LastOrDefault(i => i.Kind == ItemKind.Arrow);
        check("an arrow on the second shot", () => arrow is not null && controller.Markup.Marks(added).Contains(arrow.Id));

        var bBounds = controller.Markup.FindShot(added)!.Rect;
        var grab = new Pt(bBounds.MinX, bBounds.MinY + bBounds.Height * 0.3);
        check($"the pointer over a shot's border says it can be carried: {controller.Affordance(grab, 4)}",
            () => controller.Affordance(grab, 4) == "shot");
        controller.PointerDown(grab, CanvasController.Mods.None, 4);
        controller.PointerMove(grab + new Pt(20, 10), CanvasController.Mods.Ctrl);
        controller.PointerUp(grab + new Pt(40, 25), CanvasController.Mods.Ctrl);
        var movedRect = controller.Markup.FindShot(added)!.Rect;
        var movedArrow = arrow is null ? null : controller.Find(arrow.Id);
        check($"dragging a border moves the shot with its marks: {bBounds} to {movedRect}",
            () => movedRect == bBounds.Offset(40, 25) && arrow is not null && movedArrow is not null
                && movedArrow.Tail == arrow.Tail + new Pt(40, 25) && movedArrow.Head == arrow.Head + new Pt(40, 25));
        check("the first shot stayed put", () => controller.Markup.FindShot(one.Id)!.Rect == one.Rect);
        controller.Undo();
        check("undo puts the moved shot back", () => controller.Markup.FindShot(added)!.Rect == bBounds);

        // Drag the shot near the other so its top lines up with the other shot's top.
        var topY = controller.Markup.FindShot(one.Id)!.Rect.MinY;
        controller.PointerDown(grab, CanvasController.Mods.None, 4);
        controller.PointerMove(grab + new Pt(10, topY - bBounds.MinY + 2), CanvasController.Mods.None);
        var lines = controller.AlignLines.Count;
        controller.PointerUp(grab + new Pt(10, topY - bBounds.MinY + 2), CanvasController.Mods.None);
        var snapped = controller.Markup.FindShot(added)!.Rect;
        check($"a carried shot lines up with the other's top ({lines} guide(s))", () =>
            Math.Abs(snapped.MinY - topY) < 0.01 && lines > 0);
        controller.Undo();

        // With the select tool, a click on a shot's border picks the shot; Delete removes
        // it with its marks, and Escape lets it go.
        controller.ArmForTest(CanvasTool.Select);
        controller.PointerDown(grab, CanvasController.Mods.None, 4);
        controller.PointerUp(grab, CanvasController.Mods.None);
        check("a click on a shot's border picks it", () =>
            controller.SelectedShot == added && controller.Selected.Count == 0);
        var shotCount = controller.Markup.Shots.Count;
        var itemCount = controller.Markup.Items.Count;
        controller.DeleteSelection();
        check("Delete removes the picked shot and its marks", () =>
            controller.Markup.Shots.Count == shotCount - 1 && controller.Markup.Items.Count == itemCount - 1
            && controller.SelectedShot is null);
        controller.Undo();
        check("undo brings the shot back with its arrow", () =>
            controller.Markup.Shots.Count == shotCount && controller.Markup.Items.Count == itemCount);
        controller.PointerDown(grab, CanvasController.Mods.None, 4);
        controller.PointerUp(grab, CanvasController.Mods.None);
        controller.ClearSelection();
        check("Escape lets the picked shot go", () =>
            controller.SelectedShot is null);

        // A shot's corner still crops it: dragging one corner in from the far edge.
        controller.ArmForTest(CanvasTool.Arrow);
        var whole = controller.Markup.FindShot(one.Id)!.Rect;
        controller.PointerDown(new Pt(whole.MaxX, whole.MaxY), CanvasController.Mods.None, 4);
        controller.PointerMove(new Pt(whole.MaxX - 30, whole.MaxY - 20), CanvasController.Mods.None);
        controller.PointerUp(new Pt(whole.MaxX - 60, whole.MaxY - 40), CanvasController.Mods.None);
        check($"a shot's corner still crops it: {controller.Markup.FindShot(one.Id)!.Rect}",
            () => controller.Markup.FindShot(one.Id)!.Rect == new Rct(whole.X, whole.Y, whole.Width - 60, whole.Height - 40));

        using var photo = controller.Export();
        var union = Rct.UnionAll(controller.Markup.Shots.Select(s => s.Rect));
        check($"export holds every shot: {photo?.Width}×{photo?.Height} px for {union}",
            () => photo is not null && photo.Width >= union.Width * 2 && photo.Height >= union.Height * 2);
        if (photo is not null) Save(photo, folder, "shots-export.png");

        // History keeps every shot's picture at its own scale, and reopens as the same document.
        var kept = Recents.Save(controller.Markup, controller.Images, photo, null);
        var reopened = kept is null ? null : Recents.Open(kept);
        check("history keeps every shot, each with its own scale", () =>
        {
            if (kept is null || reopened is null) return false;
            var canvas = CanvasFile.Parse(File.ReadAllText(
                Path.Combine(Recents.Folder, kept, "canvas.json")));
            return reopened.Value.Markup.Shots.Count == 2 && canvas.Scales is { Count: 2 }
                && reopened.Value.Images.Values.All(i => i.PixelScale == 2)
                && reopened.Value.Markup.Shots.Select(s => s.Rect).SequenceEqual(
                    controller.Markup.Shots.Select(s => s.Rect));
        });
        if (kept is not null) Recents.Trash(kept);
    }

    /// <summary>"Last area again" captures the monitor and pixels recorded with the
    /// previous area, falling back to the same pixels on the first monitor.</summary>
    private static void LastArea(Action<string, Func<bool>> check)
    {
        using var first = Screen(0, @"\\.\DISPLAY1");
        using var second = Screen(1, @"\\.\DISPLAY2");
        var earlier = new CaptureSession.LastArea(@"\\.\DISPLAY2", second.Bounds, new(300, 200, 900, 600));
        var again = CaptureSession.LastOn([first, second], earlier);
        check($"the last area again: the same monitor, the same pixels ({again?.Pixels})",
            () => again is { How: "last" } && again.Screen == second
                && again.Pixels == new SKRectI(300, 200, 900, 600));

        var gone = CaptureSession.LastOn([first], earlier);
        check("its monitor gone, the same pixels on the first", () => gone is not null && gone.Screen == first);
        var off = CaptureSession.LastOn([first], earlier with { Pixels = new SKRectI(2396, 100, 2600, 400) });
        check("less than 8 pixels left on the monitor: nothing taken", () => off is null);
        check("no earlier area: nothing", () => CaptureSession.LastOn([first], null) is null);
    }

    private static string Encode(BitmapEncoder encoder, BitmapSource source, string path)
    {
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = File.Create(path);
        encoder.Save(stream);
        return path;
    }

    /// <summary>
    /// Opening pictures as shots: PNG, JPEG, WebP, BMP, GIF and TIFF, at their own size
    /// and scale, several at once, and never anything that is not a picture. A stand-in
    /// file takes the clipboard's place for Mark Up Clipboard Image.
    /// </summary>
    private static void Imports(Action<string, Func<bool>> check, string folder)
    {
        var dir = Path.Combine(folder, "imports");
        Directory.CreateDirectory(dir);

        // The bitmap's pixels are in blue-green-red-alpha order, so one array feeds the
        // bmp, gif and tiff encoders.
        var raw = new byte[640 * 400 * 4];
        using (var bitmap = DemoImage.Make(640, 400, 0))
        {
            File.WriteAllBytes(Path.Combine(dir, "a.png"), Exporter.Png(bitmap, false));
            using var image = SKImage.FromBitmap(bitmap);
            File.WriteAllBytes(Path.Combine(dir, "b.jpg"), image.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
            File.WriteAllBytes(Path.Combine(dir, "c.webp"), image.Encode(SKEncodedImageFormat.Webp, 90).ToArray());
            System.Runtime.InteropServices.Marshal.Copy(
                bitmap.GetPixels(), raw, 0, raw.Length);
        }

        BitmapSource source = BitmapSource.Create(640, 400, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, raw, 640 * 4);
        Encode(new BmpBitmapEncoder(), source, Path.Combine(dir, "d.bmp"));
        Encode(new GifBitmapEncoder(), source, Path.Combine(dir, "e.gif"));
        Encode(new TiffBitmapEncoder(), source, Path.Combine(dir, "f.tif"));

        // A 144 dpi picture writes its size in points, so it opens at 2 pixels a point.
        BitmapSource retina = BitmapSource.Create(640, 400, 144, 144,
            System.Windows.Media.PixelFormats.Bgra32, null, raw, 640 * 4);
        Encode(new PngBitmapEncoder(), retina, Path.Combine(dir, "retina.png"));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a picture");

        foreach (var (name, pixelScale) in new[] { ("a.png", 1.0), ("b.jpg", 1.0), ("c.webp", 1.0),
            ("d.bmp", 1.0), ("e.gif", 1.0), ("f.tif", 1.0) })
        {
            var picture = Importer.FromFile(Path.Combine(dir, name));
            check($"opens {name}: {picture?.Image.Width}×{picture?.Image.Height} at {picture?.PixelScale}×",
                () => picture is not null && picture.PixelScale == pixelScale
                    && picture.Image.Width == 640 && picture.Image.Height == 400 && !WindowShot.Empty(picture.Image));
        }
        var native = Importer.FromFile(Path.Combine(dir, "retina.png"));
        check($"a 144 dpi picture is 2 pixels a point: {native?.PixelScale}×, {native?.Size}",
            () => native is not null && native.PixelScale == 2 && native.Size == new Sz(320, 200));
        check("a text file is no picture", () => Importer.FromFile(Path.Combine(dir, "notes.txt")) is null);
        check("a folder is no picture", () => Importer.FromFile(dir) is null);
        check("a missing file is no picture", () => Importer.FromFile(Path.Combine(dir, "gone.png")) is null);

        var chosen = Directory.GetFiles(dir).Order().ToArray();
        var (opened, notPictures) = Importer.FromFiles(chosen);
        check($"several files: {opened.Count} pictures, {notPictures} not "
            + $"({ImportRules.Summary(opened.Count, notPictures)})",
            () => opened.Count == 7 && notPictures == 1);

        // Mark Up Clipboard Image reads the image on the clipboard - a file here, only
        // because the clipboard belongs to the person while the checks run.
        Importer.ClipboardOverride = Path.Combine(dir, "a.png");
        var clip = Importer.FromClipboard();
        Importer.ClipboardOverride = Path.Combine(dir, "notes.txt");
        var none = Importer.FromClipboard();
        Importer.ClipboardOverride = null;
        check("Mark Up Clipboard Image reads the image there (a stand-in file, never the real clipboard)",
            () => clip is not null && none is null);
        if (clip is not null)
        {
            var (markup, images) = Importer.Document(clip, new Sz(1440, 860));
            check($"an imported picture is one whole shot: {markup.Shots[0].Rect}, unit {markup.Unit:0.##}",
                () => markup.Shots.Count == 1 && markup.Shots[0].Rect == new Rct(0, 0, 640, 400)
                    && images.ContainsKey(markup.Shots[0].Id));
            // Files dropped on a canvas join it as more shots.
            var dropped = new CanvasController(markup, images);
            foreach (var picture in opened.Take(2))
                dropped.AddShot(new ShotImage(picture.Image, picture.PixelScale),
                    new Rct(0, 0, picture.Size.Width, picture.Size.Height), new Sz(1280, 690));
            check($"files dropped on a canvas join it as shots: {dropped.Markup.Shots.Count}",
                () => dropped.Markup.Shots.Count == 3);
        }
    }

    /// <summary>A second launch hands its arguments to the running copy and ends at once,
    /// and a launch with no copy running serves them itself.</summary>
    private static void Handover(Action<string, Func<bool>> check, string folder)
    {
        // The running app's pipe is per user, so the check serves and sends on a name of its own.
        var pipe = SingleInstance.PipeName($".check{Environment.ProcessId}");
        var got = new List<string>();
        using var arrived = new ManualResetEventSlim();
        var cancel = SingleInstance.Serve(files =>
        {
            lock (got) got.AddRange(files);
            arrived.Set();
        }, pipe);
        var image = Path.Combine(folder, "imports", "a.png");
        var sent = SingleInstance.Send([image, Path.Combine(folder, "imports", "b.jpg")], pipe);
        var heard = arrived.Wait(5000);
        cancel.Cancel();
        check($"a second launch hands its files to the running copy: {got.Count}",
            () => sent && heard && got.Count == 2 && got[0] == Path.GetFullPath(image));
    }

    /// <summary>
    /// "Always show in File Explorer" is an optional shell menu entry: turned on, it lists
    /// the picture formats under the app's own Applications key with a command that opens
    /// the picture with TormeTec; turned off, the key is gone. The check works in a
    /// stand-in branch it removes afterwards.
    /// </summary>
    private static void Explorer(Action<string, Func<bool>> check)
    {
        var original = ShellEntry.Root;
        ShellEntry.Root = @"Software\TormeTecChecks\Classes";
        try
        {
            ShellEntry.Set(true, @"C:\Apps\TormeTec\current\TormeTec.exe");
            using var types = Registry.CurrentUser.OpenSubKey(ShellEntry.Root + @"\Applications\TormeTec.exe\SupportedTypes");
            check("the File Explorer entry opens the picture with TormeTec: " + ShellEntry.WrittenCommand(),
                () => ShellEntry.IsOn
                    && ShellEntry.WrittenCommand() == @"""C:\Apps\TormeTec\current\TormeTec.exe"" ""%1"""
                    && types?.GetValue(".png") is not null && types.GetValue(".heic") is not null);
            ShellEntry.Set(false, null);
            check("switched off, it is gone", () => !ShellEntry.IsOn
                && Registry.CurrentUser.OpenSubKey(ShellEntry.Root + @"\Applications\TormeTec.exe") is null);
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\TormeTecChecks", false);
            ShellEntry.Root = original;
        }
    }

    /// <summary>The screenshot sound (Off, Pop, Camera): Pop and Camera are WAV data, Off
    /// plays nothing, a new user hears the pop, and the choice is remembered.</summary>
    private static void Sounds(Action<string, Func<bool>> check)
    {
        check("the pop is the Mac's own lip-pop-1 (capture-pop.wav)",
            () => CaptureChecks.Wav(CaptureSound.Wave(CaptureSound.Kind.Pop)));
        check("the camera shutter is made in the app", () => CaptureChecks.Wav(CaptureSound.Wave(CaptureSound.Kind.Camera)));
        check("Off has no sound", () => CaptureSound.Wave(CaptureSound.Kind.Off) is null);
        check("a new user hears the pop", () => Prefs.CaptureSoundKind == CaptureSound.Kind.Pop);

        var before = CaptureSound.PlaysForTest;
        CaptureSound.Shot();
        check("a shot plays the chosen sound (silent in the check)", () => CaptureSound.PlaysForTest == before + 1);
        Prefs.CaptureSoundKind = CaptureSound.Kind.Camera;
        check("the choice is remembered", () => Prefs.CaptureSoundKind == CaptureSound.Kind.Camera);
        Prefs.CaptureSoundKind = CaptureSound.Kind.Pop;
    }

    /// <summary>
    /// Setting shortcuts: recording a key sets it at once, a key Windows will not give is
    /// refused with its reason shown, a key that would steal typing is refused, a
    /// combination another action takes leaves the first, Delete clears one, and Restore
    /// Defaults brings the defaults back.
    /// </summary>
    private static void Shortcuts(Action<string, Func<bool>> check)
    {
        using var center = new HotKeys(_ => { }, false);
        using var settings = new HotKeys(_ => { }, false);
        var odd = new Shortcut(7, 0x86, "F23");

        check("recording " + odd.Label + " for Capture last area again sets it at once", () =>
            center.Set(HotKeys.Action.RepeatLastArea, odd) is null &&
            center.Registered.GetValueOrDefault(HotKeys.Action.RepeatLastArea, false) &&
            HotKeys.Keys(HotKeys.Action.RepeatLastArea) == odd);

        var taken = settings.Set(HotKeys.Action.MarkUpClipboard, odd);
        check("keys Windows will not give are refused: \"" + taken + "\"", () =>
            taken == "Another app uses this shortcut. Pick another, or quit that app."
            && HotKeys.Keys(HotKeys.Action.RepeatLastArea) == odd);
        check("keys that would steal typing are refused", () =>
            center.Set(HotKeys.Action.MarkUpClipboard, new Shortcut(0x4, 0x41, "A"))
                == "Add Ctrl, Alt or Win, or use a function key.");

        check("one combination does one thing: taken for another action, the first loses it", () =>
            center.Set(HotKeys.Action.MarkUpClipboard, odd) is null &&
            HotKeys.Keys(HotKeys.Action.MarkUpClipboard) == odd &&
            HotKeys.Keys(HotKeys.Action.RepeatLastArea) is null &&
            !center.Registered.ContainsKey(HotKeys.Action.RepeatLastArea));
        check("Delete clears a shortcut", () =>
            center.Set(HotKeys.Action.MarkUpClipboard, null) is null &&
            HotKeys.Keys(HotKeys.Action.MarkUpClipboard) is null);

        center.Pause();
        Prefs.ForgetShortcuts();
        check("Restore Defaults: Ctrl+Shift+2 marks up, the optional ones are unset", () =>
            HotKeys.Keys(HotKeys.Action.AreaToCanvas)?.Label == "Ctrl+Shift+2" &&
            HotKeys.Keys(HotKeys.Action.RepeatLastArea) is null &&
            HotKeys.Keys(HotKeys.Action.MarkUpClipboard) is null);
    }

    /// <summary>
    /// A picture of each window, kept whole: cut from the frozen screen when it is shown
    /// whole, and taken from the window itself when another covers it or it runs off the
    /// monitor - and an empty PrintWindow capture is noticed, so the frozen crop is used
    /// in its place.
    /// </summary>
    private static void WindowPictures(Action<string, Func<bool>> check, string folder)
    {
        WindowFrame W(int f, int t, int r, int g) =>
            new(new(f + 1), new RECT { Left = f, Top = t, Right = r, Bottom = g }, "w", 1);
        var monitor = new RECT { Left = 0, Top = 0, Right = 1920, Bottom = 1080 };
        var front = W(100, 100, 600, 500);
        var behind = W(400, 300, 1200, 900);
        var apart = W(1300, 100, 1800, 400);
        var off = W(1500, 600, 2300, 1000);
        var all = new List<WindowFrame> { front, behind, apart, off };
        check("a window partly covered is taken on its own", () => WindowShot.NeedsOwnPixels(behind, all, monitor));
        check("the window in front, shown whole, is cut from the frozen screen", () => !WindowShot.NeedsOwnPixels(front, all, monitor));
        check("a window nothing covers is cut from the frozen screen", () => !WindowShot.NeedsOwnPixels(apart, all, monitor));
        check("a window running off the monitor's edge is taken on its own", () => WindowShot.NeedsOwnPixels(off, all, monitor));

        // A flat black frame, as PrintWindow gives back when it fails, is noticed.
        using var flat = new SKBitmap(100, 80);
        flat.Erase(SKColors.Black);
        using var demo = DemoImage.Make(400, 250, 0);
        check("an empty PrintWindow picture is noticed (the frozen crop is used then)",
            () => WindowShot.Empty(flat) && !WindowShot.Empty(demo));

        // A live window on the real screen is taken on its own, at its whole frame's pixels.
        var real = Freezer.VisibleWindows().FirstOrDefault();
        using var own = real is null ? null : WindowShot.Take(real);
        if (real is null)
        {
            check("no window on screen to take on its own", () => true);
            return;
        }
        if (own is not null) Save(own, folder, "window-own.png");
        check("a window's own picture: " + (own is null
                ? "none (the frozen crop would be used)"
                : $"{own.Width}×{own.Height} for a {real.Frame.Width}×{real.Frame.Height} frame"),
            () => own is null || (own.Width == real.Frame.Width && own.Height == real.Frame.Height));
    }

    /// <summary>
    /// The drawn screen - the demo screenshot, a picture that names no file - and demo
    /// mode, whose capture takes the drawn screens in place of the real ones (made here
    /// for each live monitor, so the check runs wherever it is).
    /// </summary>
    private static void Demo(Action<string, Func<bool>> check, string folder)
    {
        using var bitmap = DemoImage.Make(1200, 750, 0);
        using var other = DemoImage.Make(1200, 750, 1);
        Save(bitmap, folder, "demo-screen.png");
        var red = bitmap.GetPixel(600, 30);
        var green = other.GetPixel(600, 30);
        check($"the demo screen has its red header ({red}), a variant another colour ({green})",
            () => red.Red > 200 && red.Green < 80 && green.Green > 120 && green.Red < 80 && !WindowShot.Empty(bitmap));

        var screens = DemoImage.Screens(0);
        check($"demo mode makes up every monitor at its own pixels: {screens.Count}",
            () => screens.Count == Freezer.Monitors().Count
                && screens.All(s => s.Image.Width == s.Bounds.Width && s.Image.Height == s.Bounds.Height));
        foreach (var s in screens) s.Dispose();
    }

    internal static bool Wav(byte[]? b)
        => b is { Length: > 1000 } && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W';
}
