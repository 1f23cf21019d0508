using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using SkiaSharp;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.Native;
using SWForms = System.Windows.Forms;

namespace TormeTec.App;

/// <summary>
/// First run gets a page, not a shortcut: a sample screenshot opened on an
/// editable canvas. Once a real canvas loads, the welcome closes and the
/// rail tour begins.
/// </summary>
static class FirstRun
{
    /// <summary>The welcome canvas, on the monitor under the cursor.</summary>
    public static CanvasWindow OpenWelcomeCanvas()
    {
        var (controller, _) = WelcomeController();
        var at = System.Windows.Forms.Cursor.Position;
        var screen = System.Windows.Forms.Screen.FromPoint(at);
        var shown = Freezer.Monitors().FirstOrDefault(m =>
            m.Bounds.Left == screen.Bounds.Left && m.Bounds.Top == screen.Bounds.Top);
        var area = screen.WorkingArea;
        var window = new CanvasWindow(controller, controller.Markup.Shots[0].Rect, shown?.Scale ?? 1.0,
            new Win32.RECT {Left = area.Left, Top = area.Top, Right = area.Right, Bottom = area.Bottom})
        {
            IsWelcome = true
        };
        window.Show();
        MarkWelcomeShown();
        return window;
    }

    /// <summary>
    /// Marks the welcome as shown; the first time, the tour is queued too.
    /// </summary>
    internal static void MarkWelcomeShown()
    {
        if (!Prefs.WelcomeCanvasShown)
            Prefs.TourPending = true;
        Prefs.WelcomeCanvasShown = true;
        AppLog.Write("first run: welcome canvas opened");
    }

    /// <summary>A real canvas arrived: close any welcome and start the tour,
    /// or, once the tour is done, point out feedback.</summary>
    public static void CanvasLoaded(CanvasWindow window)
    {
        if (window.IsWelcome)
            return;
        var f = System.Windows.Application.Current?.Windows.OfType<CanvasWindow>()
            .Where(w => w.IsWelcome && !ReferenceEquals(w, window)).ToList()
            ?? new List<CanvasWindow>();
        foreach (var extra in f)
            extra.Close();
        if (!Prefs.TourPending)
        {
            if (!Prefs.Flag("feedback.tourShown", false) && ProjectStrip.FeedbackShown &&
                !Updates.IsAutopilot &&
                Environment.GetEnvironmentVariable("TORMETEC_TEST") == null)
                _ = window.Dispatcher.BeginInvoke(async () =>
                {
                    await Task.Delay(900);
                    window.TellAboutFeedback();
                });
            return;
        }
        _ = window.Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(700);
            window.StartRailTour();
        });
    }

    /// <summary>
    /// The welcome page and a controller with it as its one shot: a transparent page of
    /// <see cref="PageSize"/> at 2x, the hint alone in its middle (the capture keys as keycaps, or the tray
    /// without any), nothing drawn on it. The page comes back as well, the controller keeping a copy.
    /// </summary>
    public static (CanvasController Controller, SKBitmap Page) WelcomeController()
    {
        var page = HintPage(HotKeys.HintKeys, Theme.Current);
        var (markup, images) = CaptureSession.Document(new ShotImage(page.Copy(), 2),
            new TormeTec.Core.Rct(0, 0, PageSize.Width, PageSize.Height));
        return (new CanvasController(markup, images), page);
    }

    /// <summary>The hint drawn on a clear page at 2x: the words in <see cref="Ink"/>, each key a cap in the
    /// theme's key colours, wrapped to the page and set in its middle.</summary>
    static SKBitmap HintPage(string? keys, Theme theme)
    {
        const float scale = 2;
        var page = new SKBitmap(new SKImageInfo(PageSize.Width * (int)scale, PageSize.Height * (int)scale,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(page);
        canvas.Clear(SKColors.Transparent);
        using var face = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal) ?? SKTypeface.Default;
        using var bold = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold) ?? SKTypeface.Default;
        var m = new PieceMetrics
        {
            font = new SKFont(face, 20 * scale), capFont = new SKFont(bold, 15 * scale),
            capH = 30 * scale, pad = 9 * scale, gap = 3 * scale,
        };
        try
        {
            var room = page.Width - 2 * 120 * scale;
            var (lead, caps, trail) = TormeTec.Core.EmptyHint.Parts(keys);
            var keycaps = caps.Count > 0 && TormeTec.Core.EmptyHint.Hotkeys;
            // The pieces of the line, words apart so it can wrap between them; the keys stay together.
            var pieces = new List<(string Text, bool Cap)>();
            if (!keycaps)
                pieces.AddRange(Wrap(TormeTec.Core.EmptyHint.Line(keys), m.font, room).Select(l => (l, false)));
            else
            {
                pieces.AddRange(lead.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => (w + " ", false)));
                pieces.AddRange(caps.Select(c => (c, true)));
                pieces.AddRange(trail.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => (" " + w, false)));
            }
            var lines = new List<List<(string Text, bool Cap)>> { new() };
            float width = 0;
            foreach (var piece in pieces)
            {
                var w = PieceWidth(piece, ref m);
                if (lines[^1].Count > 0 && (width + w > room || !keycaps))
                {
                    lines.Add(new());
                    width = 0;
                }
                lines[^1].Add(piece);
                width += w;
            }

            var lineHeight = Math.Max(m.capH, m.font.Spacing) + (float)Theme.LineGap * scale;
            var top = (page.Height - lineHeight * lines.Count) / 2;
            using var ink = new SKPaint { Color = Ink, IsAntialias = true };
            using var capFill = new SKPaint { Color = ToSkColor(theme.KeyShade), IsAntialias = true };
            using var capBase = new SKPaint { Color = ToSkColor(theme.KeyBase), IsAntialias = true };
            using var capEdge = new SKPaint { Color = ToSkColor(theme.KeyStroke), IsAntialias = true, IsStroke = true, StrokeWidth = scale };
            using var capInk = new SKPaint { Color = ToSkColor(theme.KeyInk), IsAntialias = true };
            foreach (var line in lines)
            {
                var x = (page.Width - line.Sum(p => PieceWidth(p, ref m))) / 2;
                var middle = top + lineHeight / 2;
                foreach (var piece in line)
                {
                    var w = PieceWidth(piece, ref m);
                    if (piece.Cap)
                    {
                        var cap = new SKRect(x + m.gap, middle - m.capH / 2, x + w - m.gap, middle + m.capH / 2);
                        var corner = (float)Theme.KeyCorner * scale;
                        // The cap's base shows a little under its face, as a key stands on the board.
                        canvas.DrawRoundRect(new SKRect(cap.Left, cap.Top + scale, cap.Right, cap.Bottom + 2 * scale), corner, corner, capBase);
                        canvas.DrawRoundRect(cap, corner, corner, capFill);
                        canvas.DrawRoundRect(cap, corner, corner, capEdge);
                        var capWidth = m.capFont.MeasureText(piece.Text, capInk);
                        m.capFont.GetFontMetrics(out var capMetrics);
                        canvas.DrawText(piece.Text, cap.MidX - capWidth / 2, middle - (capMetrics.Ascent + capMetrics.Descent) / 2,
                            SKTextAlign.Left, m.capFont, capInk);
                    }
                    else
                    {
                        m.font.GetFontMetrics(out var metrics);
                        canvas.DrawText(piece.Text, x, middle - (metrics.Ascent + metrics.Descent) / 2, SKTextAlign.Left, m.font, ink);
                    }
                    x += w;
                }
                top += lineHeight;
            }
        }
        finally
        {
            m.font.Dispose();
            m.capFont.Dispose();
        }
        return page;
    }

    /// <summary>The size of the welcome page.</summary>
    public static readonly SKSizeI PageSize = new SKSizeI(1200, 880);
    public static readonly SKColor Ink = new SKColor(0x8C, 0x8C, 0x8C);

    static List<string> Wrap(string text, SKFont font, float room)
    {
        var lines = new List<string>();
        var current = "";
        foreach (var word in text.Split(' '))
        {
            var joined = current.Length == 0 ? word : current + " " + word;
            if (current.Length > 0 && font.MeasureText(joined) > room)
            {
                lines.Add(current);
                current = word;
            }
            else
                current = joined;
        }
        if (current.Length > 0)
            lines.Add(current);
        return lines;
    }

    /// <summary>Measures for one line's pieces: keycaps take padding and a
    /// gap on each side, plain text takes its own width.</summary>
    [StructLayout(LayoutKind.Auto)]
    struct PieceMetrics
    {
        public float capH;
        public SKFont capFont;
        public float pad, gap;
        public SKFont font;
    }

    static float PieceWidth((string Text, bool Cap) t, ref PieceMetrics a) =>
        t.Cap
            ? Math.Max(a.capH, a.capFont.MeasureText(t.Text) + a.pad * 2) + a.gap * 2
            : a.font.MeasureText(t.Text);

    internal static SKColor ToSkColor(System.Windows.Media.Color x) =>
        new SKColor(x.R, x.G, x.B, x.A);
}
