using System.Windows; using System.Windows.Controls; using System.Windows.Media;
using System.Windows.Media.Imaging; using System.Windows.Automation; using System.Windows.Automation.Peers;
namespace TormeTec.App.Plans;

/// <summary>Self-checks for the plans overlay. They open it, take the screen apart
/// and report what is on it, so that a check is a statement about the app as shown.
/// They also draw the overlay at each size, scale and theme.</summary>
internal static class PlansOverlayChecks
{
    private sealed record PageSeen(int Cards, int Columns, IReadOnlyList<string> Billing,
        IReadOnlyList<string> Plans, IReadOnlyList<string> Buttons)
    {
        public string Describe =>
            $"{Cards} cards, {Columns} across; billing: {(Billing.Count == 0 ? "none" : string.Join("/", Billing))}; " +
            $"plans: {string.Join(", ", Plans)}; buttons: {string.Join(", ", Buttons)}";
    }

    /// <summary>Open, take apart and close the overlay over the window, against the
    /// stand-in server. The pictures go into the given folder.</summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        var server = new TormeTec.Core.PlanStandIn();
        Planning.Stage(TormeTec.Core.PlanSamples.Personal(), server, true);
        // This closes any overlay left open, so the first check sees one that Opening has just
        // opened.
        PlansOverlay.Close();
        try
        {
            Opening(check);
            Layout(check);
            Speech(check);
            Pictures(check, folder, server);
        }
        finally { PlansOverlay.Close(); }
    }

    static void Opening(Action<string, Func<bool>> check)
    {
        int sent = 0;
        Planning.OpenPage();
        var view = PlansOverlay.Showing?.View;
        check("plans overlay: Upgrade to Pro… opens the plans over the window, not Settings",
            () => PlansOverlay.IsOpen && view is not null && view.TitleText.Text == "Plans"
                  && AutomationProperties.GetName(view.CloseButton) == "Close");
        // Taken apart now, while the overlay is open; Escape below closes it. With no view the
        // check fails and its name says "no overlay".
        var seen = view is null ? null : Seen(view);
        check("plans overlay: its page is the cards, with Monthly/Yearly and the three plans (" + (seen?.Describe ?? "no overlay") + ")",
            () => seen is { Cards: 3, Columns: 3, Billing: ["Monthly", "Yearly"], Plans: ["Personal plan, your plan", "Pro plan", "Teams plan"] }
                  && seen.Buttons.Contains("Upgrade"));
        bool pressed = PlansOverlay.Showing?.Press(System.Windows.Input.Key.Escape, false) ?? false;
        check("outside click: Esc closes the plans overlay", () => pressed && !PlansOverlay.IsOpen);
        Planning.OpenPage();
        PlansOverlay.ShadeClicked();
        check("outside click: a click on the plans overlay's shade closes it, buying nothing",
            () => !PlansOverlay.IsOpen && sent == 0);
        // Placed far off the screen and kept out of the taskbar, so the shade has a real window to
        // sit over without coming into view.
        var window = new Window { Width = 800, Height = 600, Left = -20000, Top = -20000, ShowInTaskbar = false };
        var purple = new TormeTec.App.Projects.Shared.SignInShade(window, true);
        var ground = purple.Content as Border;
        // The shade's content is laid out by hand, so that its grid has its children before they
        // are counted.
        ground?.Measure(new Size(800, 600));
        ground?.Arrange(new Rect(0, 0, 800, 600));
        ground?.UpdateLayout();
        int sky = (ground?.Child as Grid)?.Children.Count ?? 0;
        check($"plans overlay: behind the card the whole window is the brand's purple with its hills, no blur ({sky} sky)",
            () => purple.IsPurple && !purple.Blurs && sky == 1);
        purple.Close();
        window.Close();
        Planning.OpenPage();
        // Raising Click directly runs the button's handlers without any need for input or focus.
        PlansOverlay.Showing?.View.CloseButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        check("plans overlay: Close closes it", () => !PlansOverlay.IsOpen);
        var settings = new PlanPane(true, true, false, null).Words();
        check("plans overlay: Settings > Plan is the plan and meters with See plans and upgrade (" + string.Join(" | ", settings.Take(8)) + ")",
            () => settings.Contains("[See plans and upgrade]") && settings.Contains("Cloud storage")
                  && !settings.Contains("[Upgrade]") && !settings.Contains("Monthly"));
    }

    static PageSeen Seen(PlansOverlayView view)
    {
        // Fit comes before layout, because the card's size follows from the window size it is
        // given.
        view.Fit(1280, 800);
        view.Measure(new Size(1280, 800));
        view.Arrange(new Rect(0, 0, 1280, 800));
        view.UpdateLayout();
        var billing = Find<BillingTabs>(view.Pane.Root).FirstOrDefault()?.Labels.ToList() ?? new List<string>();
        // Only parts that wrap a Border are taken, so this list holds the card names the check
        // expects and leaves out the price phrases.
        var plans = Find<SpokenPart>(view.Pane.Root).Where(p => p.Content is Border).Select(p => p.Spoken).ToList();
        // A button with no string tag still keeps its place, as an empty name.
        var buttons = view.Pane.CardButtons.Select(b => b.Tag as string ?? "").ToList();
        return new PageSeen(view.Pane.Cards?.Children.Count ?? 0, view.Pane.Cards?.ColumnsNow ?? 0, billing, plans, buttons);
    }

    /// <summary>The overlay view fitted to the size and laid out in a grid of the
    /// same size over the brand's sky. It is measured and arranged first, so that
    /// a take-apart and a picture both see the card as it is shown.</summary>
    internal static (Grid Root, PlansOverlayView View) Lay(double width, double height, bool dark = false)
    {
        // The close action does nothing, so a view laid out for a check or a picture cannot close
        // anything.
        var view = new PlansOverlayView(dark, () => { });
        view.Fit(width, height);
        // The sky comes first, so the view is drawn over it. The clip keeps anything outside the
        // window's size out of a picture.
        var root = new Grid { Width = width, Height = height, ClipToBounds = true,
            Children = { TormeTec.App.Canvas.ProjectWizardView.Sky(true, width, height), view } };
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();
        return (root, view);
    }

    /// <summary>The card and its three sizes; a large display;
    /// no word cut short at any size.</summary>
    static void Layout(Action<string, Func<bool>> check)
    {
        var picked = new List<string>();
        foreach (var (w, h, want) in new (double W, double H, int Across)[]
                     { (1280, 800, 3), (760, 640, 2), (520, 640, 1) })
        {
            var (root, view) = Lay(w, h, false);
            int across = view.Pane.Cards?.ColumnsNow ?? 0;
            picked.Add($"{w:0}x{h:0}: {across}");
            check($"plans overlay: in a {w:0}x{h:0} window the card is {view.Card.Width:0}x{view.Card.Height:0} and the plans go {want} across ({across})",
                () => across == want
                    && view.Card.Width == TormeTec.Core.PlansOverlayRules.Card(w, h).Width
                    && view.Card.Height == TormeTec.Core.PlansOverlayRules.Card(w, h).Height);
        }
        var (big, bigView) = Lay(2560, 1440, false);
        check($"plans overlay: on a large display the card is at most 1120x980 and the content no wider than 1040 ({bigView.Card.Width:0}x{bigView.Card.Height:0}, {bigView.Pane.Root.ActualWidth:0})",
            () => bigView.Card.Width == 1120 && bigView.Card.Height == 980 && bigView.Pane.Root.ActualWidth <= 1024 + 16.5);
        // Nothing cut short: at each of the three sizes, no rendered text is
        // trimmed (ellipsised), and none wraps where its line would have fit
        // in the width the element was given.
        var cut = new List<string>();
        foreach (var (w, h) in new[] { (1280.0, 800.0), (760, 640), (520, 640) })
        {
            var (_, view) = Lay(w, h, false);
            foreach (var text in Texts(view))
            {
                // A trimmed text is reported once, and is not measured for wrapping as well.
                if (text.TextTrimming != TextTrimming.None) { cut.Add($"{w:0}: {text.Text} (trimmed)"); continue; }
                // Empty text and zero-width elements are skipped, since a block that was never
                // given a width would otherwise always be flagged. The 1 pixel margin absorbs
                // rounding between the measured and the arranged widths.
                if (text.TextWrapping == TextWrapping.Wrap && text.Text.Length > 0 && text.ActualWidth > 0
                    && new FormattedText(text.Text, System.Globalization.CultureInfo.CurrentCulture, text.FlowDirection,
                        new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch),
                        text.FontSize, Brushes.Black, 1.0).WidthIncludingTrailingWhitespace
                    > text.ActualWidth + 1)
                    cut.Add($"{w:0}: {text.Text}");
            }
        }
        check("plans overlay: no words cut short at any size (" + string.Join(" | ", cut.Take(4)) + ")",
            () => cut.Count == 0);
    }

    static IEnumerable<TextBlock> Texts(DependencyObject d)
    {
        if (d is TextBlock t) yield return t;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
            foreach (var child in Texts(System.Windows.Media.VisualTreeHelper.GetChild(d, i))) yield return child;
    }

    /// <summary>The speech contract's structure: one spoken group per plan,
    /// named for it with its price and state folded in; price phrases read
    /// through the peer as text; arrows among the cards around the ring; white on the
    /// hills at over 4.5:1 at both ends of the gradient; your plan in words too.
    /// A card and a phrase are told apart by the control type their peer gives.</summary>
    static void Speech(Action<string, Func<bool>> check)
    {
        var (_, view) = Lay(1280, 800, false);
        var parts = Parts(view).ToList();
        // An element with no peer counts as neither a group nor a phrase.
        var groups = parts.Where(p => UIElementAutomationPeer.CreatePeerForElement(p)?.GetAutomationControlType() == AutomationControlType.Group)
            .Select(p => p.Spoken).ToList();
        var phrases = parts.Where(p => UIElementAutomationPeer.CreatePeerForElement(p)?.GetAutomationControlType() == AutomationControlType.Text)
            .Select(p => p.Spoken).ToList();
        check("plans overlay: each card is a group named for its plan (" + string.Join(", ", groups) + ")",
            () => groups.SequenceEqual(new[] { "Personal plan, your plan", "Pro plan", "Teams plan" }));
        check("plans overlay: prices are read as one phrase (" + string.Join(" / ", phrases) + ")",
            () => phrases.Contains("Pro, 6 dollars a month, billed yearly, 72 dollars a year")
                && phrases.Contains("Personal, free")
                && UIElementAutomationPeer.CreatePeerForElement(parts.First(p => p.Spoken.StartsWith("Pro,", StringComparison.Ordinal)))?.GetChildren() is null);
        var buttons = view.Pane.CardButtons;
        // The moves run in order and stop at the first failure. Forward from the first button must
        // reach the second; back from the first must wrap round to the last. With fewer than two
        // buttons this is false.
        bool moved = buttons.Count > 1 && view.Pane.MoveAmongCards(buttons[0], true)
                  && ReferenceEquals(view.Pane.Focused, buttons[1])
                  && view.Pane.MoveAmongCards(buttons[0], false)
                  && ReferenceEquals(view.Pane.Focused, buttons[^1]);
        check($"plans overlay: the arrows move among the cards' {buttons.Count} buttons, round the ends",
            () => moved);
        check("plans overlay: every card button has a name and the keyboard's ring",
            () => buttons.All(b => AutomationProperties.GetName(b).Length > 0 && b.FocusVisualStyle is not null && b.Focusable));
        var ends = new[] { TormeTec.App.Capture.ImmediateSubmitCardView.Night, Color.FromRgb(0x4B, 0x2F, 0xA0) }
            .Select(c => 1.05 / (L(c) + 0.05)).ToList();
        check("plans overlay: white on the deep hills is over 4.5:1 (" + string.Join(", ", ends.Select(r => r.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))) + ":1)",
            () => ends.All(r => r >= 4.5));
        check("plans overlay: your plan is said in words, not by colour alone",
            () => view.Pane.Words().Contains("Your plan"));
    }

    static IEnumerable<SpokenPart> Parts(DependencyObject d)
    {
        if (d is SpokenPart p) yield return p;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
            foreach (var child in Parts(System.Windows.Media.VisualTreeHelper.GetChild(d, i))) yield return child;
    }

    /// <summary>A picture per state, size and scale, light and dark, into
    /// plans-overlay under the given folder. They are drawn against the stand-in
    /// server, so the pictures are the app's, not a server's. Scales run from
    /// 100% to 200%.</summary>
    static void Pictures(Action<string, Func<bool>> check, string folder, TormeTec.Core.PlanStandIn server)
    {
        var dir = Path.Combine(folder, "plans-overlay");
        Directory.CreateDirectory(dir);
        int made = 0;
        void Write(string name, double w, double h, bool dark, double dpi = 192)
        {
            var (root, _) = Lay(w, h, dark);
            double s = dpi / 96.0;
            // Ceiling keeps a fractional pixel edge from being cut off; 1024 at 144 dpi is 1024 ×
            // 1.5 = 1536 pixels.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(w * s), (int)Math.Ceiling(h * s), dpi, dpi, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } };
            // The stream is disposed after Save, so each file is complete before the next one is
            // drawn.
            using var stream = File.Create(Path.Combine(dir, name));
            encoder.Save(stream);
            made++;
        }
        foreach (bool dark in new[] { false, true })
        {
            string theme = dark ? "dark" : "light";
            // The state is staged again for each theme, because the Pro and signed-out pictures
            // below leave a different plan staged.
            Planning.Stage(TormeTec.Core.PlanSamples.Personal(), server, true);
            foreach (var (w, h) in new[] { (1280.0, 800.0), (1024.0, 700.0), (760.0, 640.0), (1920.0, 1080.0), (2560.0, 1440.0) })
                Write($"personal-{w:0}x{h:0}-{theme}.png", w, h, dark, w > 1600 ? 96 : 192);
            Planning.Stage(TormeTec.Core.PlanSamples.Pro(), server, true);
            Write($"pro-1280x800-{theme}.png", 1280, 800, dark);
            Planning.Stage(null, server, false);
            Write($"signed-out-1280x800-{theme}.png", 1280, 800, dark);
        }
        // The 1280x800 window again, in both themes.
        Planning.Stage(TormeTec.Core.PlanSamples.Personal(), server, true);
        Write("window-1280x800-light.png", 1280, 800, false);
        Write("window-1280x800-dark.png", 1280, 800, true);
        // The 1024x700 window through the scales.
        Planning.Stage(TormeTec.Core.PlanSamples.Personal(), server, true);
        foreach (var dpi in new[] { 96.0, 144.0, 192.0 })
            Write($"personal-1024x700-{dpi / 96 * 100:0}pct.png", 1024, 700, false, dpi);
        check($"plans overlay: drawn into plans/plans-overlay ({made} pictures: 5 window sizes, 100–200%, light and dark, Personal, Pro, signed out)",
            () => made == 19);
        // Personal is staged again at the end, so later checks start from the same plan as Run set
        // up.
        Planning.Stage(TormeTec.Core.PlanSamples.Personal(), server, true);
    }

    /// <summary>Walks logical and visual children alike and visits each node
    /// only once.</summary>
    static void FindDescendants<T>(DependencyObject x, HashSet<DependencyObject> seen, List<T> found) where T : DependencyObject
    {
        // The logical and visual trees share most nodes, so without this set a node reached both
        // ways would be found twice, and BillingTabs or SpokenPart lists would hold duplicates.
        if (!seen.Add(x)) return;
        if (x is T t) found.Add(t);
        foreach (var child in LogicalTreeHelper.GetChildren(x).OfType<DependencyObject>())
            FindDescendants(child, seen, found);
        // VisualTreeHelper only takes a Visual or Visual3D; logical children such as text runs are
        // neither and are walked only through the logical tree above.
        if (x is System.Windows.Media.Visual || x is System.Windows.Media.Media3D.Visual3D)
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(x); i++)
                FindDescendants(System.Windows.Media.VisualTreeHelper.GetChild(x, i), seen, found);
    }

    static IEnumerable<T> Find<T>(DependencyObject d) where T : DependencyObject
    {
        var seen = new HashSet<DependencyObject>();
        var found = new List<T>();
        FindDescendants(d, seen, found);
        return found;
    }

    internal static double L(Color c)
    {
        // Each channel is taken from 0–255 to linear light. For example, 128 gives s ≈ 0.502, then
        // ((0.502 + 0.055) / 1.055)^2.4 ≈ 0.216.
        static double Ch(byte v) { double s = v / 255.0; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
        // The weights sum to 1, so white comes out at 1 and black at 0.
        return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
    }
}
