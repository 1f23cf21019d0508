using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TormeTec.App.Canvas;

/// <summary>The sidebar's face, kept in one place (PLAN "sidebar" "polish"): the 16px corners
/// the design paints it with, its title, the one size the glyphs over its buttons and the keys
/// over their shortcuts share, and the one surface every card in it sits on, so one retones
/// it all.</summary>
internal static class SidebarLook
{
    public const double PanelCorner = 16;
    public const double TitleSize = 13;
    public const double IconGlyph = 16; // the buttons' symbols, and the keys over the shortcuts
    public const double KeySize = 11;   // the letters inside a key
    public const double TextSize = 11.5;
    public const double CardCorner = 14; // every card

    public static readonly Color PanelLight = Color.FromRgb(240, 240, 240);
    public static readonly Color PanelDark = Color.FromRgb(42, 42, 45);
    /// <summary>
    /// Only t.Dark chooses between the two panel colours.
    /// </summary>
    public static Color Panel(Theme t) => t.Dark ? PanelDark : PanelLight;

    /// <summary>A card on the sidebar's surface: the row colour, lit when hot, over its one
    /// hairline, with the card corners.</summary>
    public static void Card(Border b, Theme t, bool hot = false)
    {
        b.CornerRadius = new CornerRadius(CardCorner);
        // The hairline stays 1 wide whether lit or not, so lighting a card never shifts what is
        // inside it.
        b.BorderThickness = new Thickness(1);
        b.Background = Theme.B(hot ? t.RowHot : t.Row);
        b.BorderBrush = Theme.B(hot ? t.RowStrokeHot : t.RowStroke);
    }
}
