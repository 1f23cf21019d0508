/*
 * Paints a synthetic, resolution-independent desktop mockup with SkiaSharp and pairs it with each
 * real monitor's bounds, DPI scale and device name, so capture screens can be exercised without
 * grabbing real pixels. Make draws every shape through a local helper that takes fractions of the
 * bitmap size, and Screens feeds it each monitor's pixel width and height from Freezer.Monitors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TormeTec.App.Native;
using SkiaSharp;

namespace TormeTec.App.Capture;

/// <summary>디자인 QA 전용 — 합성 스크린숏으로 드래그·타이머·창선택·토스트를 검증한다.</summary>
internal static class DemoImage
{
    /// <summary>
    /// Maps 0–1 channel fractions to bytes with rounding, e.g. 0.93 becomes 237 (0.93 × 255 =
    /// 237.15).
    /// </summary>
    private static SKColor Rgb(double r, double g, double b)
        => new((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));

    /// <summary>해상도와 무관한 가짜 스크린 — 사이드바 + 헤더 + 카드.</summary>
    public static SKBitmap Make(int w, int h, int variant = 0)
    {
        var b = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(b);
        var bg = Rgb(0.93, 0.93, 0.95);
        var card = SKColors.White;
        var line = Rgb(0.82, 0.83, 0.86);
        var title = Rgb(0.16, 0.17, 0.20);

        R(0, 0, 1, 1, bg);
        R(0, 0, 0.167, 1, title);                                  // 사이드바
        for (int i = 0; i < 7; i++) R(0.02, 0.14 + i * 0.06, 0.11, 0.018, Rgb(0.34, 0.36, 0.42), 0.004);
        var headers = new SKColor[] {
            Rgb(1.00, 0.16, 0.12), Rgb(0.20, 0.62, 0.35), Rgb(0.45, 0.30, 0.85), Rgb(0.10, 0.45, 0.90) };
        // The double modulo keeps negative variants in range: variant -1 gives ((-1 % 4) + 4) % 4
        // = 3, the last header colour.
        R(0.167, 0, 0.833, 0.1, headers[((variant % headers.Length) + headers.Length) % headers.Length]);
        R(0.20, 0.035, 0.16, 0.03, card, 0.004);
        R(0.20, 0.155, 0.35, 0.31, card, 0.008);                  // 왼쪽 카드
        R(0.225, 0.19, 0.2, 0.03, title, 0.004);
        for (int i = 0; i < 3; i++) R(0.225, 0.25 + i * 0.035, 0.28 - i * 0.05, 0.016, line, 0.003);
        R(0.229, 0.389, 0.097, 0.049, Rgb(0.04, 0.52, 1.0), 0.006);

        R(0.577, 0.155, 0.375, 0.31, card, 0.008);                // 오른쪽 카드
        R(0.60, 0.19, 0.17, 0.03, title, 0.004);
        R(0.60, 0.25, 0.33, 0.17, Rgb(1.00, 0.80, 0.0), 0.006);

        R(0.20, 0.51, 0.752, 0.40, card, 0.008);
        for (int i = 0; i < 6; i++) R(0.225, 0.56 + i * 0.05, 0.7, 0.016, line, 0.003);
        return b;

        void R(double x, double y, double rw, double rh, SKColor color, double radius = 0)
        {
            using var p = new SKPaint { Color = color, IsAntialias = true };
            // Coordinates are fractions of w and h, so the layout stretches with the monitor; the
            // corner radius on the next line scales with width only, for both axes.
            var r = new SKRect((float)(x * w), (float)(y * h), (float)((x + rw) * w), (float)((y + rh) * h));
            if (radius > 0) canvas.DrawRoundRect(r, (float)(radius * w), (float)(radius * w), p);
            else canvas.DrawRect(r, p);
        }
    }

    /// <summary>
    /// Each returned FrozenScreen owns its own freshly made bitmap and disposes it.
    /// </summary>
    public static List<FrozenScreen> Screens(int variant = 0)
        => Freezer.Monitors().Select(m => new FrozenScreen(m.Bounds, m.Scale, Make(m.Bounds.Width, m.Bounds.Height, variant), m.Device)).ToList();
}
