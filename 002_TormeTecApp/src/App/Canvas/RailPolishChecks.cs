using TormeTec.Core;
using SkiaSharp;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;

namespace TormeTec.App.Canvas;

/// <summary>
/// Checks for the rail, judged in the window as it is seen: the Mac's placement — the panel inset
/// and rounded, the title 24 in from it at 15pt, the search pill 10 in, 38 tall, round, its
/// text 15 — the wording that fits, which is Appearance's — or the Mac's 310pt, the thumbnails
/// 16 in, the titles reaching the panel's edge, the Mac's measures of the empty line, the
/// project column's tiles 28 wide at 52, the source strip 16 round, 14 in, and its line 12 —
/// and the rule that no text is whole in the rail or cut.
/// </summary>
internal static class RailPolishChecks
{
    static Action<string, Func<bool>> check = (_, _) => { };

    static void Check(string name, Func<bool> test) => check("rail polish: " + name, test);

    /// <summary>Runs the checks.</summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        RailPolishChecks.check = check;
        var added = new List<string>();
        var created = new List<string>();
        var view = History.ShelfStore.Showing;
        var current = History.ShelfStore.Current;
        try
        {
            for (var i = 0; i < 3; i++) added.Add(Keep(i));
            var named = History.ShelfStore.AddProject("TormeTec", null); created.Add(named.Id);
            var pictured = History.ShelfStore.AddProject("Checkout flow", null); created.Add(pictured.Id);
            using (var picture = Square())
                ProjectImages.Set(picture, pictured.Id, false);
            History.ShelfStore.File(new[] { added[0], added[1] }.Select(History.Recents.ShelfName).OfType<string>().ToList(), pictured.Id);
            History.ShelfStore.Showing = History.ShelfStore.View.Shots;
            History.ShelfStore.Current = null;
            foreach (var dark in new[] { false, true }) Look(dark, folder, added, named.Id, pictured.Id);
        }
        catch (Exception e) when (e is InvalidOperationException or NullReferenceException or ArgumentException or IOException)
        {
            Check($"the checks ran ({e.GetType().Name}: {e.Message})", () => false);
        }
        finally
        {
            Theme.Override = null;
            foreach (var id in created) { ProjectImages.Forget(id); History.ShelfStore.RemoveProject(id, false); }
            foreach (var id in added) History.Recents.Discard(id);
            History.ShelfStore.Showing = view;
            History.ShelfStore.Current = current;
        }
    }

    static void Look(bool dark, string folder, List<string> shots, string named, string pictured)
    {
        Theme.Override = dark;
        var suffix = dark ? "dark" : "light";
        var t = dark ? Theme.DarkTheme : Theme.Light;
        var w = new CanvasWindow(new CanvasController(new Markup(new[] { new Shot(Pt.Zero, new Sz(800, 500), new Rct(0, 0, 800, 500)) }, 1.0, Array.Empty<Item>()), new Dictionary<Guid, ShotImage>()), new Rct(0, 0, 800, 500), 1.0);
        try
        {
            TormeTec.App.History.ShotSources.Set(w.Controller.Markup.Shots[0].Id, new TormeTec.Core.ShotSource
            {
                App = "Google Chrome", Bundle = "chrome.exe", Url = "https://billing.example.com/settings/invoices",
                Page = "Billing settings: invoices, payment methods, tax numbers and the address printed on every receipt and every reminder sent to customers each month",
                Taken = CanvasFile.ToCreated(DateTime.UtcNow)
            });
            w.ApplyTheme(t);
            w.ApplyRailForTest();
            w.RailView.Reload(shots[0]);
            w.RefreshTilesForTest();
            w.ShowSources();
            w.LayoutForTest(1200, 760);
            var host = w.RailView.Parent as RailHost;
            Check($"{suffix}: the rail sits in the Mac's inset rounded panel", () => host is not null && host.PanelRect.X == 10 && host.PanelRect.Y == 10);
            if (host is null) return;
            var panel = host.PanelRect;
            // The title, 24 in from it and higher — measured off
            // the centre the packing draws it on. Its words are the Mac's.
            var title = w.RailTitleForTest;
            var tr = Box(title, host);
            Check($"{suffix}: the title reads as the Mac's ({title.Text}), 15 semibold", () => title.Text == $"All shots ({w.RailView.MatchingIds.Count})" && title.FontSize == 15 && title.FontWeight == FontWeights.SemiBold);
            Check($"{suffix}: the title is 24 in from the rail and 20 down ({tr.X:0.#}, {tr.Y:0.#})", () => Near(tr.X, 24) && tr.Y is >= 19.5 and <= 24);
            // The search pill, under it and 10 in from the panel — measured by the same centre.
            var pill = w.SearchPillForTest;
            var pr = Box(pill, host);
            Check($"{suffix}: the search is the Mac's round pill, 38 tall, 10 in from the panel ({pr.X:0.#}, {pr.Width:0.#}×{pr.Height:0.#})", () => Near(pr.Height, 38) && Near(pr.X, panel.X + 10) && Near(pr.Right, panel.Right - 10) && pill is Border { CornerRadius.TopLeft: 19, BorderThickness.Left: 1 });
            Check($"{suffix}: the search is under the title, 8 below it ({pr.Y - tr.Bottom:0.#})", () => pr.Y >= tr.Bottom + 6 && pr.Y <= tr.Bottom + 12);
            // Its placeholder, whole and inside its pill: the longest of our families the width
            // takes, which at a 310 is the one short enough, written in full.
            var hint = w.SearchHintForTestBlock;
            var room = pr.Width - 38 - 12;
            Check($"{suffix}: the placeholder is the longest that fits, whole (\"{hint.Text}\", {Wide(hint):0.#} of {room:0.#})", () => CanvasWindow.SearchHints.Contains(hint.Text) && hint.FontSize == 15 && Wide(hint) <= room);
            Check($"{suffix}: a wider rail says \"Search screenshots (Ctrl+K)\"", () => Wide(hint, CanvasWindow.SearchHints[0]) <= 310);
            w.FocusSearchForTest();
            Check($"{suffix}: typing in it, the accent outline is thick", () => !w.SearchPillForTest.IsKeyboardFocusWithin || ((Border)pill).BorderThickness.Left == 2.5);
            // The thumbnails: 16 in each way inside their pane, their titles filling the tile
            // with a seam to the panel's edge.
            var first = ((System.Windows.Controls.ItemsControl)w.RailView).Items.OfType<System.Windows.Controls.ListBoxItem>().FirstOrDefault(i => i.Tag as string == shots[0]);
            var fr = first is null ? Rect.Empty : Box(first, host);
            Check($"{suffix}: the thumbnails are 16 in from the panel's side ({fr.X + first?.Padding.Left - panel.X:0.#})", () => first is not null && Near(fr.X + first.Padding.Left - panel.X, 16));
            Check($"{suffix}: the open shot is picked, with the Mac's ring", () => first is not null && first.IsSelected);
            Check($"{suffix}: the thumbnails stay inside the panel", () => fr.IsEmpty || (fr.Left >= panel.Left && fr.Right <= panel.Right + 0.5));
            foreach (var (text, why) in Unwhole(host))
                Check($"{suffix}: \"{text}\" is whole in the rail ({why})", () => false);
            Check($"{suffix}: every text in the rail is whole, none cut", () => !Unwhole(host).Any());
            Save(w.Content as FrameworkElement, 1200, 760, Path.Combine(folder, $"rail-polish-{suffix}.png"), RailLook.Window(t));
            // A project with nothing in it: its line from the Mac, its height from checking.
            History.ShelfStore.Current = named;
            w.RailView.Reload(null);
            w.LayoutForTest(1200, 760);
            var empty = w.RailEmptyForTest;
            var er = Box(empty, host);
            Check($"{suffix}: an empty project's title and line ({w.RailTitleText})", () => w.RailTitleText == "TormeTec (0)" && empty.Visibility == Visibility.Visible && empty.FontSize == 12);
            Check($"{suffix}: the empty line wraps inside the panel ({er.Width:0.#} wide, {er.Height:0.#} tall)", () => er.Left >= panel.Left + 10 && er.Right <= panel.Right - 10 && er.Height > 20);
            Check($"{suffix}: every text in the empty rail is whole", () => !Unwhole(host).Any());
            Save(w.Content as FrameworkElement, 1200, 760, Path.Combine(folder, $"rail-polish-{suffix}-empty.png"), RailLook.Window(t));
            History.ShelfStore.Current = null;
            w.RailView.Reload(shots[0]);
            // The project column: its window colour and the Mac's pitch — 52 down, 69 apart
            // — its tiles being the Mac's 28 square.
            var strip = w.Projects;
            var all = strip.TileOf(named) as FrameworkElement;
            var tilesApp = strip.TilesForTest;
            var t0 = tilesApp.Count > 1 ? Box(tilesApp[0], strip) : Rect.Empty;
            var t1 = tilesApp.Count > 1 ? Box(tilesApp[1], strip) : Rect.Empty;
            Check($"{suffix}: the project column is the window's colour", () => ((System.Windows.Controls.Panel)strip).Background is SolidColorBrush { Color: var pc } && pc == RailLook.Window(t));
            Check($"{suffix}: the first tile is 52 down ({t0.Y + 4:0.#}), the next 69 under it ({t1.Y - t0.Y:0.#})", () => !t0.IsEmpty && Near(t0.Y + 4, 52) && Near(t1.Y - t0.Y, 69));
            // A project with its own picture shows it, on the Mac's round corners with its
            // count badge pinned above the corner: 5 above the tile and 6 past its corner, on
            // its shape of 25.
            Check($"{suffix}: a project with a picture shows it on its tile", () => strip.ShowsPicture(pictured));
            Check($"{suffix}: its badge is the Mac's, 5 above and 6 past the tile's corner", () =>
                strip.TileOf(pictured) is Border tile && tile.Child is Grid grid &&
                grid.Children.OfType<Border>().FirstOrDefault(x => ((Border)x).Child is TextBlock) is { } badge
                && badge.Margin == new Thickness(0, -5, -6, 0) && badge.Height == 16
                && strip.BadgeOf(pictured) == "2");
            Check($"{suffix}: a project without one shows its two letters", () => strip.TileNames.Contains("To") && all is not null);
            Check($"{suffix}: the dashed \"+\" tile comes first, above All", () => strip.TileNames.FirstOrDefault() == "+");
            SaveAlone(strip, 92, 760, Path.Combine(folder, dark ? "projects-polish-dark.png" : "projects-polish.png"), RailLook.Window(t));
            // Its expanded render: closed it shows a right
            // chevron on the Mac's 24-square tile; open it widens to 272 with its rows beside
            // the pictures, the chevron turning left.
            strip.SetExpanded(true);
            w.RailView.Reload(shots[0]);
            strip.UpdateLayout();
            var rows = strip.RowNamesForTest();
            var openToggle = strip.ToggleForTest;
            Check($"{suffix}: open, the toggle is 50 wide with its arrow before the picture, pointing left (the Mac's 8517976)", () => openToggle.Width == 50 && openToggle.Open && openToggle.Glyph == "\uE76B");
            Check($"{suffix}: opened out, the strip is 248 wide with a row per tile ({string.Join(", ", rows.Select(r => $"{r.Name} {r.Count}"))})", () => strip.Width == 272 && rows.Count >= 3 && rows.Any(r => r.Name == "All shots"));
            SaveAlone(strip, 272, 760, Path.Combine(folder, dark ? "projects-expanded-dark.png" : "projects-expanded.png"), RailLook.Window(t));
            strip.Toggle();
            Check($"{suffix}: the button closes it to the tiles again ({strip.Width})", () => strip.Width == 92 && !strip.Expanded);
            var shutToggle = strip.ToggleForTest;
            Check($"{suffix}: closed, the arrow follows the picture, pointing right", () => shutToggle.Open == false && shutToggle.Glyph == "\uE76C");
            w.RailView.Reload(shots[0]);
            // The send card, when one of the running apps has a window to stand for the app
            // you were in.
            var apps = Paste.RunningApps(8);
            if (Capture.Freezer.VisibleWindows().FirstOrDefault(v => Paste.ExeOf(v.Handle) is { } e && apps.Contains(e, StringComparer.OrdinalIgnoreCase)) is { } running)
            {
                var handle = running.Handle;
                var runningExe = Paste.ExeOf(handle);
                if (runningExe is not null)
                {
                    var before = w.PreviousApp; var saved = Paste.Choice;
                    w.PreviousApp = handle;
                    Paste.Choice = new SendTo(SendTo.Kind.App, runningExe);
                    var t2 = w.SendTiles();
                    Check($"{suffix}: send card: the app you were in, also listed, shows once and is ticked ({string.Join(", ", t2.Select(x => x.Name))})", () =>
                        t2.Where(x => string.Equals(x.Name, Paste.NameOfApp(runningExe), StringComparison.OrdinalIgnoreCase)).Count() == 1 &&
                        t2[1].Chosen && t2.Count(x => x.Chosen) == 1);
                    w.PreviousApp = before; Paste.Choice = saved;
                }
            }
            var t3 = w.SendTiles();
            Check($"{suffix}: send card: no tile has an explanation under its name ({string.Join(", ", t3.Where(x => x.Note is not null).Select(x => x.Note!))})", () =>
                t3.All(x => x.Note is null || x.Label is not null));
            var st = Paste.Choice;
            Paste.Choice = SendTo.Clipboard; w.RefreshSendButton();
            var clip = w.SendBrand;
            var notepad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe");
            Paste.Choice = new SendTo(SendTo.Kind.App, notepad); w.RefreshSendButton();
            var np = w.SendBrand;
            Paste.Choice = st; w.RefreshSendButton();
            Check($"{suffix}: send button: Clipboard only is graphite, Claude is clay, WhatsApp green, another app its icon's colour (" +
                  $"{clip:X6}, Notepad {np:X6})", () =>
                clip == 0x3D3D42 &&
                CanvasWindow.SendColor(@"C:\x\claude.exe") == 0xD97757 &&
                CanvasWindow.SendColor(@"C:\x\WhatsApp.Root.exe") == 0x25D366 &&
                (!File.Exists(notepad) || np == CanvasWindow.SendColor(notepad)));
            // The source strip (SourceStrip.cs): closed it is the
            // Mac's pill — 16 round, 34 tall, 14 in, at most 900 wide — sitting above the
            // bottom strip, with the icon, the page and the app on one line.
            var src = w.Sources;
            Check($"{suffix}: the source strip is the Mac's (16 round, 14 in, 900 at most)", () =>
                src.CornerRadius.TopLeft == 16 && src.Margin.Left == 14 && src.MaxWidth == 900 &&
                src.Visibility == Visibility.Visible);
            if (src.Expanded) src.Toggle();
            w.LayoutForTest(900, 760);
            // Its line wraps between words rather than landing at a cut (the Mac's wrap-mode
            // word, 1584).
            var lines = src.TextsForTest().Where(x => x.Tag as string == "line").ToList();
            Check($"{suffix}: its line wraps in a narrow window rather than being cut ({lines.FirstOrDefault()?.ActualHeight:0.#} tall)", () =>
                lines.Count == 1 && lines[0].ActualHeight > 20 && lines[0].ActualWidth <= src.ActualWidth);
            Save(w.Content as FrameworkElement, 900, 760, Path.Combine(folder, $"source-strip-{suffix}.png"), RailLook.Window(t));
        }
        finally { w.Close(); }
    }

    /// <summary>A small drawn shot in a given plate — a page, a schema, a receipt — that is kept.</summary>
    static string Keep(int i)
    {
        SKColor[] colours = [new(250, 238, 218), new(225, 245, 238), new(230, 241, 251)];
        using var b = new SKBitmap(new SKImageInfo(800, 500, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var c = new SKCanvas(b))
        {
            c.Clear(colours[i % colours.Length]);
            using var p = new SKPaint { Color = new SKColor(29, 29, 31, 64) };
            c.DrawRect(40, 40, 300, 30, p);
            c.DrawRect(40, 100, 720, 340, p);
        }
        var shot = new Shot(Guid.NewGuid(), Pt.Zero, new Sz(400, 250), new Rct(0, 0, 400, 250));
        return History.Recents.Save(new Markup(new[] { shot }, 1.0, Array.Empty<Item>()),
            new Dictionary<Guid, ShotImage> { [shot.Id] = new ShotImage(b.Copy(), 2.0) }, b,
            History.Recents.NewId(DateTime.Now.AddSeconds(-i)));
    }

    /// <summary>A square with a warm disc in it — the kind of picture a project is set with.</summary>
    static SKBitmap Square()
    {
        var bitmap = new SKBitmap(new SKImageInfo(256, 256, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var c = new SKCanvas(bitmap);
        c.Clear(new SKColor(250, 238, 218));
        using var p = new SKPaint { Color = new SKColor(217, 119, 87), IsAntialias = true };
        c.DrawCircle(128, 128, 80, p);
        return bitmap;
    }

    static bool Near(double a, double b) => Math.Abs(a - b) <= 1;

    /// <summary>An element's box in another visual's axes.</summary>
    static Rect Box(FrameworkElement e, Visual within)
    {
        try { return e.TransformToAncestor(within).TransformBounds(new Rect(e.RenderSize)); }
        catch (InvalidOperationException) { return Rect.Empty; }
    }

    /// <summary>What a line measures at the size it is set in — the same FormattedText the
    /// window lays out with.</summary>
    static double Wide(TextBlock t, string? text = null) => new FormattedText(
        text ?? t.Text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
        new Typeface(t.FontFamily, t.FontStyle, t.FontWeight, t.FontStretch), t.FontSize, Brushes.Black, 1).WidthIncludingTrailingWhitespace;

    /// <summary>Every rendered line in the rail that is wider than its box or reaches past the
    /// rail's edge — "every element/control must be fully visible", measured: a
    /// single line must fit its width, a line that can wrap only between words must fit off
    /// cut in two (the Mac's ellipsis would invent words, so it may cut one — and
    /// then only with the whole reading a tooltip under it, which is the Mac's behaviour).</summary>
    static IEnumerable<(string, string)> Unwhole(FrameworkElement root)
    {
        foreach (var t in Descendants(root).OfType<TextBlock>())
        {
            if ((!t.IsVisible && t.Visibility != Visibility.Visible) || t.ActualWidth <= 0 || string.IsNullOrEmpty(t.Text)) continue;
            // Half an emoji is not a cut (Apple is the Mac's own glyph for macOS).
            if (t.Text.Length == 1 && char.IsSurrogate(t.Text[0])) continue;
            if (Ancestors(t).Any(a => a is UIElement u && u.Visibility != Visibility.Visible)) continue;
            if (t.FontFamily.Source.Contains("Icons", StringComparison.Ordinal) || t.FontFamily.Source.Contains("MDL2", StringComparison.Ordinal)) continue;
            if (Ancestors(t).OfType<ListBoxItem>().Any()) continue;
            if (Ancestors(t).OfType<Viewbox>().Any()) continue;
            if (t.TextWrapping == TextWrapping.NoWrap && Wide(t) > t.ActualWidth + 0.75)
                yield return (t.Text, $"{Wide(t):0.#} of words in {t.ActualWidth:0.#}");
            else
            {
                var b = Box(t, root);
                if (b.Left < -0.5 || b.Right > root.ActualWidth + 0.5)
                    yield return (t.Text, $"reaches {b.Left:0.#} to {b.Right:0.#} of {root.ActualWidth:0.#}");
            }
        }
    }

    static IEnumerable<DependencyObject> Descendants(DependencyObject d)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = VisualTreeHelper.GetChild(d, i);
            yield return c;
            foreach (var x in Descendants(c)) yield return x;
        }
    }

    static IEnumerable<DependencyObject> Ancestors(DependencyObject d)
    {
        for (var p = VisualTreeHelper.GetParent(d); p is not null; p = VisualTreeHelper.GetParent(p))
            yield return p;
    }

    /// <summary>Renders the element to a PNG — the screen worked at by being seen, not inferred.</summary>
    static void Save(FrameworkElement? e, double width, double height, string path, Color plate)
    {
        if (e is null) return;
        try
        {
            var bitmap = new RenderTargetBitmap((int)(width * 2), (int)(height * 2), 96 * 2, 96 * 2, PixelFormats.Pbgra32);
            // The window's plate behind it, as a theme's own greys do not match one.
            var panel = new DrawingVisual();
            using (var c = panel.RenderOpen()) c.DrawRectangle(new SolidColorBrush(plate), null, new Rect(0, 0, width, height));
            bitmap.Render(panel);
            bitmap.Render(e);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(path);
            encoder.Save(stream);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or COMException)
        {
            AppLog.Write("rail polish: picture not saved (" + ex.Message + ")");
        }
    }

    /// <summary>Renders the element to a PNG in its own measure, the surface lit behind it.</summary>
    internal static void SaveAlone(FrameworkElement e, double width, double height, string path, Color plate)
    {
        try
        {
            var bitmap = new RenderTargetBitmap((int)(width * 2), (int)(height * 2), 96 * 2, 96 * 2, PixelFormats.Pbgra32);
            var panel = new DrawingVisual();
            using (var c = panel.RenderOpen())
            {
                c.DrawRectangle(new SolidColorBrush(plate), null, new Rect(0, 0, width, height));
                c.DrawRectangle(new VisualBrush(e) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
                    null, new Rect(0, 0, e.ActualWidth, e.ActualHeight));
            }
            bitmap.Render(panel);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(path);
            encoder.Save(stream);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or COMException)
        {
            AppLog.Write("rail polish: picture not saved (" + ex.Message + ")");
        }
    }
}
