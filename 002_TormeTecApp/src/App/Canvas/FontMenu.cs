using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SkiaSharp;

namespace TormeTec.App.Canvas;

/// <summary>
/// The Text tool's font list. Each entry is labelled by family and weight and drawn
/// in its own face, with the exact face name as its tooltip; Recent then Suggested
/// run above so nobody scrolls for the usual choice.
/// </summary>
internal static class FontMenu
{
    /// <summary>
    /// The suggested faces, offered after the recent ones.
    /// </summary>
    public static readonly string[] Suggested =
        ["Menlo-Bold", "SFMono-Bold", "HelveticaNeue-Bold", "AvenirNext-Bold",
            "Georgia-Bold", "MarkerFelt-Wide", "ChalkboardSE-Bold"];

    /// <summary>The label for a FontName: family, then the weight if it isn't regular.</summary>
    public static string Display(string name)
    {
        var t = FontMap.Typeface(name);
        // A weight of 700 or more reads " Bold" and 600–699 reads " Semibold". Anything lighter
        // shows the family alone.
        var weight = t.FontStyle.Weight >= 700 ? " Bold"
            : t.FontStyle.Weight >= 600 ? " Semibold" : "";
        return t.FamilyName + weight;
    }

    /// <summary>Recent and Suggested, de-duplicated by what each would show.</summary>
    public static (IReadOnlyList<string> Recent, IReadOnlyList<string> Common) Lists()
    {
        // Labels are compared ignoring case, so two faces that would show the same label appear
        // once. Recent is filtered first, so a recent face wins over a suggested one.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var recent = Prefs.RecentFonts.Where(n => seen.Add(Display(n))).ToList();
        var common = Suggested.Where(n => !recent.Contains(n) && seen.Add(Display(n))).ToList();
        return (recent, common);
    }

    public static ContextMenu Build(Action<string> pick)
    {
        MenuItem Heading(string text) => new() { Header = text, IsEnabled = false,
            FontWeight = FontWeights.SemiBold };
        MenuItem Entry(string name)
        {
            var t = FontMap.Typeface(name);
            var item = new MenuItem
            {
                Header = Display(name),
                FontFamily = new FontFamily(t.FamilyName),
                FontWeight = t.FontStyle.Weight >= 600 ? FontWeights.Bold : FontWeights.Normal,
                ToolTip = name   // the face's own name, for anyone who wants the exact file
            };
            item.Click += (_, _) => pick(name);
            return item;
        }

        var menu = new ContextMenu();
        var (recent, common) = Lists();
        if (recent.Count > 0)
        {
            menu.Items.Add(Heading("Recent"));
            foreach (var name in recent) menu.Items.Add(Entry(name));
        }
        if (common.Count > 0)
        {
            menu.Items.Add(Heading("More"));
            foreach (var name in common) menu.Items.Add(Entry(name));
        }
        menu.Items.Add(new Separator());

        // Every other family the machine has, opened only if asked.
        var all = new MenuItem { Header = "Other Fonts" };
        // The disabled placeholder gives the item its submenu arrow. The first open replaces it
        // with the real list, and a count above one means the list is already filled.
        all.Items.Add(new MenuItem { Header = "…", IsEnabled = false });
        all.SubmenuOpened += (_, _) =>
        {
            if (all.Items.Count > 1) return;
            all.Items.Clear();
            foreach (var family in Fonts.SystemFontFamilies.Select(f => f.Source)
                         .Where(f => !f.Contains('#')).Distinct().Order())
            {
                var child = new MenuItem { Header = family, FontFamily = new FontFamily(family) };
                child.Click += (_, _) => pick(family);
                all.Items.Add(child);
            }
        };
        menu.Items.Add(all);
        return StripMenu.Dress(menu);
    }
}
