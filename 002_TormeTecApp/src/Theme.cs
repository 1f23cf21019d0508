/*
 * Holds two fixed palettes, light and dark, plus layout constants and fonts shared by both, and
 * applies the chosen palette's dark flag to a WPF window's native frame through DWM. The palette
 * is chosen by Current, which takes the explicit Override first and otherwise reads the Windows
 * app theme setting from the registry. Dress needs the window's native handle, so it only works
 * once that handle exists. It returns true only when the Mica backdrop was fully set up.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using M = System.Windows.Media;

namespace TormeTec.App.Canvas;

/// <summary>
/// Sizes, colours and fonts for the toolbar windows, light and dark. The
/// accent and the done green are the same in both.
/// </summary>
internal sealed class Theme
{
    /// <summary>
    /// The constructor is private, so these two instances are the only themes, and Current always
    /// returns one of them.
    /// </summary>
    public static readonly Theme Light = new(dark: false);
    public static readonly Theme DarkTheme = new(dark: true);

    /// <summary>
    /// Dress reads this flag to switch the native title bar between dark and light.
    /// </summary>
    public bool Dark { get; }

    /// <summary>
    /// These layout values are constants shared by both themes and are in WPF device-independent
    /// units.
    /// </summary>
    public const double SidebarWidth = 228d;
    public const double PanelCorner = 22d;
    public const double Padding = 12d;
    public const double Between = 10d;
    public const double RowCorner = 14d;
    public const double RowInset = 12d;
    public const double IconSize = 22d;
    public const double IconGap = 8d;
    public const double KeyHeight = 19d;
    public const double KeyGap = 4d;
    public const double LineGap = 6d;
    public const double KeyCorner = 5d;
    public const double TitleSize = 13.5;
    public const double KeySize = 13d;
    public const double TipMaxWidth = 320d;
    public M.Color Panel { get; }
    public M.Color Row { get; }
    public M.Color RowHot { get; }
    public M.Color RowStroke { get; }
    public M.Color RowStrokeHot { get; }
    public M.Color Label { get; }
    public M.Color Secondary { get; }
    public M.Color Tertiary { get; }
    public M.Color Rail { get; }
    public M.Color Strip { get; }
    public M.Color Tip { get; }
    public M.Color TipStroke { get; }
    public M.Color KeyBase { get; }
    public M.Color KeyLight { get; }
    public M.Color KeyShade { get; }
    public M.Color KeyStroke { get; }
    public M.Color KeyInk { get; }
    public M.Color Hairline { get; }
    // Identical in both themes.
    public M.Color Accent { get; } = M.Color.FromRgb(10, 132, 255);
    public M.Color Done { get; } = M.Color.FromRgb(52, 199, 89);

    /// <summary>
    /// Thickness takes left, top, right, bottom, so the sides get 12, the top 9 and the bottom 10.
    /// </summary>
    public static readonly System.Windows.Thickness CommandInset = new(12, 9, 12, 10);
    /// <summary>
    /// WPF reads the comma-separated names as a fallback list and uses the first family it can
    /// find.
    /// </summary>
    public static readonly M.FontFamily Ui = new("Segoe UI Variable Text, Segoe UI");
    public static readonly M.FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Each call makes a new brush, and freezing it makes it read-only and usable from any thread.
    /// </summary>
    public static M.SolidColorBrush B(M.Color c)
    {
        var brush = new M.SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    private Theme(bool dark)
    {
        Dark = dark;
        if (dark)
        {
            Panel = M.Color.FromRgb(0x24, 0x24, 0x27);
            // An alpha of 26 out of 255 is about 10% white, so rows lighten whatever lies under
            // them instead of painting a fixed grey.
            Row = M.Color.FromArgb(26, 255, 255, 255);
            RowHot = M.Color.FromArgb(43, 255, 255, 255);
            RowStroke = M.Color.FromArgb(26, 255, 255, 255);
            RowStrokeHot = M.Color.FromArgb(46, 255, 255, 255);
            Label = M.Color.FromRgb(0xF5, 0xF5, 0xF7);
            Secondary = M.Color.FromArgb(153, 235, 235, 245);
            Tertiary = M.Color.FromArgb(102, 235, 235, 245);
            Rail = M.Color.FromRgb(0x1C, 0x1C, 0x1E);
            Strip = M.Color.FromRgb(0x18, 0x18, 0x1A);
            Tip = M.Color.FromRgb(0x2C, 0x2C, 0x2E);
            TipStroke = M.Color.FromArgb(51, 255, 255, 255);
            KeyBase = M.Color.FromRgb(0x1F, 0x1F, 0x1F);
            KeyLight = M.Color.FromRgb(0x5C, 0x5C, 0x5C);
            KeyShade = M.Color.FromRgb(0x45, 0x45, 0x45);
            KeyStroke = M.Color.FromArgb(128, 0x80, 0x80, 0x80);
            KeyInk = M.Color.FromRgb(0xF2, 0xF2, 0xF2);
            Hairline = M.Color.FromArgb(36, 255, 255, 255);
        }
        else
        {
            Panel = M.Color.FromRgb(0xF6, 0xF6, 0xF8);
            // Light rows use an alpha of 168, about 66% white, so they show as soft white over the
            // panel.
            Row = M.Color.FromArgb(168, 255, 255, 255);
            RowHot = M.Color.FromArgb(235, 255, 255, 255);
            RowStroke = M.Color.FromArgb(18, 0, 0, 0);
            RowStrokeHot = M.Color.FromArgb(31, 0, 0, 0);
            Label = M.Color.FromRgb(0x1D, 0x1D, 0x1F);
            Secondary = M.Color.FromArgb(140, 0x3C, 0x3C, 0x43);
            Tertiary = M.Color.FromArgb(77, 0x3C, 0x3C, 0x43);
            Rail = M.Color.FromRgb(0xF6, 0xF6, 0xF8);
            Strip = M.Color.FromRgb(0xEE, 0xEE, 0xF1);
            Tip = M.Color.FromRgb(0xFB, 0xFB, 0xFD);
            TipStroke = M.Color.FromArgb(31, 0, 0, 0);
            KeyBase = M.Color.FromRgb(0xBD, 0xBD, 0xBD);
            KeyLight = M.Colors.White;
            KeyShade = M.Color.FromRgb(0xED, 0xED, 0xED);
            KeyStroke = M.Color.FromRgb(0x9E, 0x9E, 0x9E);
            KeyInk = M.Color.FromRgb(0x29, 0x29, 0x29);
            Hairline = M.Color.FromArgb(26, 0, 0, 0);
        }
    }

    /// Dress a window to this theme, or to the current one when none is given. `mica` asks for the system
    /// backdrop too.
    public static bool Dress(Window window, Theme? theme = null, bool mica = true)
    {
        // Reading Current here checks Override and, when that is unset, the registry on every call
        // that omits a theme.
        theme ??= Current;
        var hwnd = new WindowInteropHelper(window).Handle;
        // The handle stays zero until the window's native source is created, and in that case
        // nothing is applied.
        if (hwnd == System.IntPtr.Zero)
            return false;
        try
        {
            // This attribute takes a four-byte BOOL, so the flag is passed as an int by reference
            // with sizeof(int).
            int dark = theme.Dark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            int rounded = DWMWCP_ROUND;
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref rounded, sizeof(int));
            // A false return here, whether mica was not asked for or the build is below 22621,
            // still leaves dark mode and rounded corners applied. False therefore means only that
            // no backdrop was set.
            if (!mica || System.Environment.OSVersion.Version.Build < 22621)
                return false;
            int backdrop = DWMSBT_MAINWINDOW;
            // A nonzero HRESULT means DWM refused the backdrop, and the window keeps the frame
            // settings already made.
            if (DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int)) != 0)
                return false;
            // The frame must be extended or the backdrop paints behind an
            // opaque client; negative margins extend over all of it.
            var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            if (DwmExtendFrameIntoClientArea(hwnd, ref margins) != 0)
                return false;
            // Transparent target, so the corners mask to nothing over Mica.
            if (HwndSource.FromHwnd(hwnd)?.CompositionTarget is { } target)
                target.BackgroundColor = M.Colors.Transparent;
            // Reached only when the backdrop type and the frame extension both succeeded.
            return true;
        }
        catch (System.DllNotFoundException) { return false; }
        catch (System.EntryPointNotFoundException) { return false; }
    }

    // An explicit choice wins; unset follows Windows (AppsUseLightTheme).
    public static bool? Override { get; set; }
    /// <summary>
    /// Override true forces dark and false forces light. With null, for example, a registry value
    /// of 0 gives DarkTheme and 1 gives Light.
    /// </summary>
    public static Theme Current => (Override ?? SystemIsDark()) ? DarkTheme : Light;

    public static bool SystemIsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a missing value or a non-integer value all give false, so only an
            // explicit 0 counts as dark.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (System.Exception e) when (
            e is System.Security.SecurityException or System.UnauthorizedAccessException or System.IO.IOException)
        {
            // These access and I/O failures fall back to light, while any other exception still
            // propagates.
            return false;
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(System.IntPtr hwnd, int attribute, ref int value, int cb);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(System.IntPtr hwnd, ref Margins margins);

    /// <summary>
    /// The fields follow the native MARGINS order of left, right, top, bottom, which
    /// DwmExtendFrameIntoClientArea expects.
    /// </summary>
    private struct Margins
    {
        public int Left, Right, Top, Bottom;
    }

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMWCP_ROUND = 2;
    private const int DWMSBT_MAINWINDOW = 2; // Mica
}
