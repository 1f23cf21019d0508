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
            window.StartRailTour(announce: false, settings: true);
        });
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
