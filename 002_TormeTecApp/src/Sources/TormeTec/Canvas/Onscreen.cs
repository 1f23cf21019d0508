/*
 * Holds the drawing constants for the canvas and resolves font names to installed typefaces. Most
 * size helpers take a scale factor k and multiply a fixed base by it, so every stroke, corner and
 * gap grows together. FontMap turns a PostScript-style name into a weight and an ordered list of
 * candidate Windows families. It keeps the first family that matches and caches the result under
 * the name it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SkiaSharp;
using TormeTec.Core;
using Microsoft.Win32;

namespace TormeTec.App.Canvas;

internal static class Style
{
    /// <summary>
    /// Kept index-aligned with PaletteNames, six entries each, so an index picks a colour and its
    /// label together.
    /// </summary>
    public static readonly SKColor[] Palette =
    {
        Rgb(1.00, 0.16, 0.12),
        Rgb(1.00, 0.80, 0.00),
        Rgb(0.20, 0.78, 0.35),
        Rgb(0.04, 0.52, 1.00),
        Rgb(0.07, 0.07, 0.09),
        Rgb(1.00, 1.00, 1.00),
    };

    public static readonly string[] PaletteNames = { "Red", "Yellow", "Green", "Blue", "Black", "White" };

    /// <summary>
    /// Index-aligned with HighlighterNames, three entries each.
    /// </summary>
    public static readonly SKColor[] Highlighters = { Rgb(1.00, 0.94, 0.05), Rgb(1.00, 0.62, 0.10), Rgb(1.00, 0.36, 0.74) };

    public static readonly string[] HighlighterNames = { "Yellow", "Orange", "Pink" };

    public const double HighlightAlpha = 0.8;

    /// <summary>
    /// Out-of-range indexes are clamped rather than thrown: -1 gives the first entry and 7 gives
    /// the last (index 2).
    /// </summary>
    public static SKColor Highlighter(int index) =>
        Highlighters[Math.Clamp(index, 0, Highlighters.Length - 1)];

    /// <summary>
    /// Scales linearly with k: at k = 2 the stroke is 40 wide.
    /// </summary>
    public static double HighlightWidth(double k) => 20.0 * k;

    /// <summary>
    /// Expects fractions from 0 to 1 and rounds each to a byte, so 0.16 becomes 40.8, which rounds
    /// to 41.
    /// </summary>
    public static SKColor Rgb(double r, double g, double b) => new(
        (byte)Math.Round(r * 255.0),
        (byte)Math.Round(g * 255.0),
        (byte)Math.Round(b * 255.0));

    /// <summary>
    /// The three arrow measures all scale by k; at k = 1 they are 6, 26 and 24, in the order
    /// ArrowStyle's constructor takes them.
    /// </summary>
    public static ArrowStyle Arrow(double k) => new(6.0 * k, 26.0 * k, 24.0 * k);

    public const double FontSize = 22;
    public const string DefaultFont = "Menlo-Bold";
    public const double ExportMarginPx = 16;
    public const double PlateAlpha = 0.9;

    public static double EdgeWidth(double k) => 1.5 * k;

    public static double OutlineWidth(double k) => 2.5 * k;

    public static double BoxWidth(double k) => 4.0 * k;

    public static double PencilWidth(double k) => 4.0 * k;

    /// <summary>
    /// Reuses the export margin as its base, so at k = 1 the box corner is 16.
    /// </summary>
    public static double BoxCorner(double k) => ExportMarginPx * k;

    public static double TextGap(double k) => 10.0 * k;

    public static double TailInset(double k) => 18.0 * k;

    public static double PlateCorner(double k) => 6.0 * k;

    // A quarter of the shorter side, kept between 6 and 14.
    public static double MosaicBlock(Rct r) => Math.Min(Math.Max(Math.Min(r.Width, r.Height) / 4.0, 6.0), 14.0);
}

/// <summary>
/// Maps PostScript font names, mostly macOS ones, to installed Windows families, choosing the weight from the name.
/// </summary>
internal static class FontMap
{
    /// <summary>
    /// Looks up the cache first, so matching runs once per distinct name. A null name is stored
    /// under the empty-string key, so null and "" share one entry.
    /// </summary>
    public static SKTypeface Typeface(string postScriptName)
    {
        string key = postScriptName ?? "";
        if (cache.TryGetValue(key, out SKTypeface cached)) return cached;

        // A null or empty name falls back to DefaultFont, but the cache key stays as passed.
        string ps = string.IsNullOrEmpty(postScriptName) ? Style.DefaultFont : postScriptName;

        // Bold is tested before semibold, so "Menlo-Bold" gets bold weight, "Avenir-Medium" gets
        // semibold, and a name with neither gets normal weight.
        bool bold = ps.Contains("Bold", StringComparison.OrdinalIgnoreCase)
            || ps.Contains("Heavy", StringComparison.OrdinalIgnoreCase)
            || ps.Contains("Black", StringComparison.OrdinalIgnoreCase);
        bool semi = ps.Contains("Semibold", StringComparison.OrdinalIgnoreCase)
            || ps.Contains("Medium", StringComparison.OrdinalIgnoreCase);
        var style = bold ? SKFontStyle.Bold : semi ? new SKFontStyle(SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright) : SKFontStyle.Normal;

        // The family is the text before the first hyphen: "Menlo-Bold" gives "Menlo", and a name
        // with no hyphen is used whole.
        string family = ps.Split('-')[0];
        SKTypeface typeface = null;
        // Candidates are tried in order. An unlisted family tries its own name first and then
        // Segoe UI.
        foreach (string candidate in family switch
        {
            "Menlo" or "Monaco" or "Courier" or "CourierNewPSMT" or "JetBrainsMono" =>
                new[] { "Cascadia Mono", "Consolas" },
            "SFMono" => new[] { "Cascadia Code", "Cascadia Mono", "Consolas" },
            "SFPro" or "HelveticaNeue" or "SFProText" or "Helvetica" or "SFProDisplay" or ".AppleSystemUIFont" => new[] { "Segoe UI Variable Text", "Segoe UI" },
            "Avenir" or "AvenirNext" => new[] { "Segoe UI Variable Display", "Bahnschrift", "Segoe UI" },
            "MarkerFelt" => new[] { "Segoe Print", "Ink Free", "Comic Sans MS" },
            "ChalkboardSE" or "Chalkboard" => new[] { "Comic Sans MS", "Segoe Print" },
            "Times" or "Georgia" or "NewYork" or "TimesNewRomanPSMT" => new[] { "Georgia", "Times New Roman" },
            "Rubik" => new[] { "Rubik", "Segoe UI" },
            _ => new[] { family, "Segoe UI" },
        })
        {
            // Only the first candidate that returns a non-null match is kept.
            SKTypeface match = SKFontManager.Default.MatchFamily(candidate, style);
            if (match is not null)
            {
                typeface = match;
                break;
            }
        }

        // Used only when no candidate matched.
        typeface ??= SKTypeface.FromFamilyName("Segoe UI", style);

        // The fallback result is cached too, so a missing family is not searched for again.
        cache[key] = typeface;
        return typeface;
    }

    /// <summary>
    /// Entries are never removed, so the cache holds one typeface per distinct name requested.
    /// </summary>
    private static readonly Dictionary<string, SKTypeface> cache = new();

    /// <summary>
    /// Passes its arguments through unchanged and adds no caching of its own.
    /// </summary>
    public static SKTypeface Fallback(SKTypeface primary, int codepoint, string text) =>
        ScriptFontFiles.Fallback(primary, codepoint, text);
}
