using System.Linq;
using System.Windows;

namespace TormeTec.App;

/// <summary>Popups that a click outside cancels (the <see cref="IOutsideCancel"/> cards: the
/// site-route card, the project picker…).</summary>
internal static class OutsideClick
{
    /// <summary>Whether such a card is up now, so another card doesn't pile on top of it.</summary>
    public static bool SheetOpen =>
        Application.Current?.Windows.Cast<Window>().Any(w => w is IOutsideCancel && w.IsVisible) ?? false;
}
