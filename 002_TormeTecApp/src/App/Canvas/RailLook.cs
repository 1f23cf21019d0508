/*
 * Gives each rail color as a choice between a dark and a light value from the Theme, plus fixed
 * rail sizes. RailHost paints its panel with Panel, PanelEdge and PanelCorner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TormeTec.App.Canvas;

/// Colors in code, to match Theme, which draws in code.
internal static class RailLook
{
    /// Apple RGB 10,132,255.
    public static readonly Color Accent = Color.FromRgb(10, 132, 255);

    public static Color Window(Theme t) => t.Dark ? Color.FromRgb(0x1C, 0x1C, 0x1E) : Colors.White;

    public static Color Panel(Theme t) => t.Dark ? Color.FromRgb(0x2A, 0x2A, 0x2D) : Color.FromRgb(0xF0, 0xF0, 0xF0);

    /// <summary>
    /// The edge is a low-alpha white in dark and a low-alpha black in light, so it blends with
    /// whatever panel color lies beneath.
    /// </summary>
    public static Color PanelEdge(Theme t) => t.Dark ? Color.FromArgb(31, 255, 255, 255) : Color.FromArgb(18, 0, 0, 0);

    public static Color Label(Theme t) => t.Dark ? Color.FromRgb(0xF5, 0xF5, 0xF7) : Color.FromRgb(0x1D, 0x1D, 0x1F);

    /// Apple systemGray, 60% alpha. For search placeholder and trigger.
    public static Color Secondary(Theme t) => t.Dark ? Color.FromArgb(153, 235, 235, 245) : Color.FromArgb(153, 60, 60, 67);

    /// Apple systemGray2, 30% alpha. Soft command text.
    public static Color Tertiary(Theme t) => t.Dark ? Color.FromArgb(77, 235, 235, 245) : Color.FromArgb(77, 60, 60, 67);

    public static Color Pill(Theme t) => t.Dark ? Color.FromRgb(0x3A, 0x3A, 0x3D) : Colors.White;

    /// <summary>
    /// Pill edges use the same alpha in both themes; only the base swaps between white and black.
    /// </summary>
    public static Color PillEdge(Theme t) => t.Dark ? Color.FromArgb(41, 255, 255, 255) : Color.FromArgb(41, 0, 0, 0);

    /// <summary>
    /// RailHost uses this one value for both corner radii of the panel.
    /// </summary>
    public const double PanelCorner = 22;
    public const double SearchInset = 10;
    public const double SearchHeight = 38;
    public const double SearchText = 38;
    public const double SearchRight = 12;
    public const double TitleHeight = 22;
    public const double TitleInset = 14;
}
