using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using SendColors = TormeTec.Core.SendColors;

namespace TormeTec.App.Canvas;

/// <summary>The card a send opens to pick which app receives it, with Send Now on top.</summary>
internal static class SendPicker
{
    /// <summary>
    /// A plate is TileWidth - 6 wide plus a margin of 3 on each side, so each tile takes exactly
    /// TileWidth. With 4 columns that is 384, and the wrap panel fits exactly four per row.
    /// </summary>
    private const double TileWidth = 96;
    private const double IconSize = 48;

    private static readonly Color Accent = Color.FromRgb(10, 132, 255);
    /// <summary>
    /// Entries are weak so registered elements can still be collected. Nothing removes an entry, so
    /// the list only grows.
    /// </summary>
    private static readonly List<WeakReference<UIElement>> toggles = [];
    /// <summary>
    /// This is keyed by executable and pixel size, ignoring case. A null result is cached as well,
    /// so an executable with no icon is not asked again, and nothing is ever evicted.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> large = new(StringComparer.OrdinalIgnoreCase);
    private static WeakReference<UIElement>? anchorOfOpen;
    /// <summary>The last card built and the tiles it carries, so a test can see the grid the handlers read from.</summary>
    internal static (Border Card, IReadOnlyList<Tile> Tiles)? LastForTest { get; private set; }
    /// <summary>The last built card's submit-after-paste row, its inline switch and its wording, so a test can follow them.</summary>
    internal static (Button Row, MacSwitch Toggle, TextBlock Line)? LastSubmitForTest { get; private set; }
    /// <summary>The popup behind the open card, or null.</summary>
    internal static Popup? Current { get; private set; }
    /// <summary>Whether the send card is showing.</summary>
    internal static bool IsOpen => Current?.IsOpen ?? false;

    /// <summary>
    /// With PreserveSig off, a failed HRESULT is thrown as an exception, which the catch below
    /// takes as no icon.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        out IShellItemImageFactory ppv);

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// GetImage returns its HRESULT as is, and the caller checks it for zero.
        /// </summary>
        [PreserveSig]
        int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    /// <summary>
    /// The field order must match the native layout, which a C# struct keeps by default.
    /// </summary>
    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    /// <summary>
    /// This mirrors the native BITMAP field for field. GetObject fills it by size, so no field may
    /// be added or reordered.
    /// </summary>
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public IntPtr bmBits;
    }

    [DllImport("gdi32.dll")]
    private static extern int GetObject(IntPtr h, int size, ref BITMAP bm);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr h);

    /// <summary>Marks an element whose presses the window leaves alone, so that element can toggle the card itself.</summary>
    public static void TogglesFrom(UIElement element) => toggles.Add(new WeakReference<UIElement>(element));

    /// <summary>Opens or closes the card from its own button, so either the control or the key may carry it.</summary>
    public static void Toggle(Action open)
    {
        if (IsOpen)
        {
            // IsOpen has just confirmed that Current is set.
            Current!.IsOpen = false;
            return;
        }
        open();
    }

    /// <summary>Closes the card, if it is open.</summary>
    public static void Close()
    {
        // This is a no-op when no card is current.
        var p = Current;
        if (p is null) return;
        p.IsOpen = false;
    }

    private static bool OnToggle(object source) => Within(source, e => toggles.Any(t => t.TryGetTarget(out var u) && ReferenceEquals(u, e)));

    private static bool OnAnchor(object source)
    {
        // An anchor that has already been collected counts as no match.
        if (anchorOfOpen is not { } a || !a.TryGetTarget(out var anchor)) return false;
        return Within(source, e => ReferenceEquals(e, anchor));
    }

    /// <summary>Whether a source sits inside anything the predicate names, walking logical parents across the popup's rooting.</summary>
    private static bool Within(object source, Func<DependencyObject, bool> match)
    {
        // Visual parents are followed where they exist. A null visual parent, as at the popup's
        // root, or a non-visual element falls back to the logical parent, which crosses from the
        // card back to the popup and its owner.
        for (var e = source as DependencyObject; e is not null; e = (e is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(e) : null) ?? LogicalTreeHelper.GetParent(e))
            if (match(e)) return true;
        return false;
    }

    /// <summary>What the window's press does to an open card, apart from the controls that toggle it. Closes the card; true when the press is to be swallowed, which is any press off the anchor.</summary>
    internal static bool WindowPress(object? source)
    {
        // A press on a registered toggle is left alone so the toggle's own handler decides.
        // Closing the card here too would let that handler reopen it at once.
        if (OnToggle(source) || !IsOpen) return false;
        Close();
        return !OnAnchor(source);
    }

    /// <summary>Escape closes an open card from anywhere in the window; true when it did.</summary>
    internal static bool WindowKey(Key key)
    {
        if (key != Key.Escape || !IsOpen) return false;
        Close();
        return true;
    }

    /// <summary>
    /// Opens the card above anchor and keeps it open until a choice is made. Only one is open at a time. A press off the card, Escape, and the window losing focus, moving or resizing all close it. Returns the popup.
    /// </summary>
    public static Popup Open(UIElement anchor, Action sendNow, IReadOnlyList<Tile> tiles, bool dark, uint? nowColor = null, Submit? submit = null)
    {
        anchorOfOpen = new WeakReference<UIElement>(anchor);
        var popup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Top,
            StaysOpen = true,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            VerticalOffset = -6
        };
        var card = Card(() =>
        {
            // The card is closed before the send runs, so the send never sees it still showing.
            popup.IsOpen = false;
            // Each tile's Pick is wrapped in a copy of the tile that closes this popup first. The
            // caller's tiles are left untouched, and the card and LastForTest hold only the
            // wrapped copies.
            sendNow();
        }, tiles.Select(t => t with { Pick = () => { popup.IsOpen = false; t.Pick(); } }).ToList(), dark, nowColor, submit);
        popup.Child = card;
        card.KeyDown += (_, e) => { if (e.Key == Key.Escape) { popup.IsOpen = false; e.Handled = true; } };
        KeyboardReach.PopupKeys(popup, card, () => card);
        // An anchor outside any window gets no window-wide closing. Only Escape on the card
        // itself, or a choice, closes it then.
        if (Window.GetWindow(anchor) is { } w)
        {
            // A press off the card closes it without choosing; off the anchor it is swallowed, on the anchor it goes on.
            MouseButtonEventHandler press = (_, e) => { if (WindowPress(e.OriginalSource)) e.Handled = true; };

            // Escape anywhere in the window closes the card the same way.
            KeyEventHandler key = new((_, e) => { if (WindowKey(e.Key)) e.Handled = true; });
            EventHandler away = (_, _) => popup.IsOpen = false;
            SizeChangedEventHandler resized = (_, _) => popup.IsOpen = false;
            w.PreviewMouseDown += press;
            w.PreviewKeyDown += key;
            w.Deactivated += away;
            w.LocationChanged += away;
            w.SizeChanged += resized;
            // The window holds these handlers, and they capture the popup. Removing them on close
            // keeps every closed card from staying reachable and from reacting to later presses
            // and keys.
            popup.Closed += (_, _) =>
            {
                w.PreviewMouseDown -= press;
                w.PreviewKeyDown -= key;
                w.Deactivated -= away;
                w.LocationChanged -= away;
                w.SizeChanged -= resized;
            };
        }
        // Only the popup that is still current clears it on closing, so a newer card stays current.
        popup.Closed += (_, _) => { if (ReferenceEquals(Current, popup)) Current = null; };
        // The older card is closed before this one becomes current. Its Closed handler clears
        // Current only while Current still names that older popup, so the new card is never
        // cleared by it.
        Current?.IsOpen = false;
        Current = popup;
        popup.IsOpen = true;
        return popup;
    }

    /// <summary>
    /// The card itself: Send Now, a grid of app tiles three or four columns wide, an optional submit-after-paste row, and the card's shadow and corner.
    /// </summary>
    public static Border Card(Action sendNow, IReadOnlyList<Tile> tiles, bool dark, uint? nowColor = null, Submit? submit = null)
    {
        var ink = dark ? Colors.White : Color.FromRgb(29, 29, 31);
        var soft = dark ? Color.FromArgb(153, 255, 255, 255) : Color.FromArgb(140, 60, 60, 67);
        // One or two tiles still get a three-column width, and five or more wrap at four. For
        // example, 7 tiles give 4 columns, laid out in rows of 4 and 3.
        var columns = Math.Clamp(tiles.Count, 3, 4);
        var stack = new StackPanel { Width = columns * TileWidth };
        var now = new Button
        {
            Template = Sidebar.PlainTemplate(),
            FocusVisualStyle = KeyboardReach.Ring(10),
            Cursor = Cursors.Hand,
            Margin = new Thickness(4, 0, 4, 10)
        };
        // nowColor is packed as 0xRRGGBB. Each byte cast keeps the low 8 bits, so 0x336699 gives R
        // 0x33, G 0x66, B 0x99, and any high byte is dropped.
        var tint = nowColor is { } c ? Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c) : Accent;
        // Dark text is used only on a light custom tint. The default accent always gets white.
        var readable = nowColor is { } n && SendColors.IsLight(n) ? Color.FromRgb(31, 31, 31) : Colors.White;
        var nowInner = new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = Theme.B(tint),
            Padding = new Thickness(12, 8, 10, 8)
        };
        var nowRow = new DockPanel();
        // The hint reads the same colour as the label at alpha 204, about 80%.
        var hint = new TextBlock { Text = "Ctrl+Enter", Foreground = Theme.B(Color.FromArgb(204, readable.R, readable.G, readable.B)), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        // The hint is docked and added before the title, since a DockPanel's last child fills what
        // remains.
        DockPanel.SetDock(hint, Dock.Right);
        nowRow.Children.Add(hint);
        nowRow.Children.Add(new TextBlock { Text = "Send Now", Foreground = Theme.B(readable), FontSize = 13.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        nowInner.Child = nowRow;
        now.Content = nowInner;
        now.Click += (_, _) => sendNow();
        AutomationName(now, "Send Now");

        stack.Children.Add(now);
        stack.Children.Add(new TextBlock
        {
            Text = "Ctrl+Enter sends to",
            Foreground = Theme.B(soft),
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(8, 0, 0, 6)
        });
        var grid = new System.Windows.Controls.WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var t in tiles)
            grid.Children.Add(TileButton(t, ink, soft, dark));
        stack.Children.Add(grid);
        // This is reset on every build, so a card without a submit row does not leave the previous
        // card's row visible to tests.
        LastSubmitForTest = null;
        var row = submit is null ? null : SubmitRow(submit, stack, ink, soft, dark);
        // This runs after SubmitRow so the row exists to be linked.
        Arrows(now, grid, columns, row);

        var card = new Border
        {
            Child = stack,
            Padding = new Thickness(8, 10, 8, 8),
            Margin = new Thickness(14, 10, 14, 18),
            CornerRadius = new CornerRadius(12),
            Background = Theme.B(dark ? Color.FromArgb(0xF7, 0x2B, 0x2B, 0x2F) : Color.FromArgb(0xFA, 0xFF, 0xFF, 0xFF)),
            BorderBrush = Theme.B(dark ? Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x26, 0, 0, 0)),
            BorderThickness = new Thickness(0.5),
            Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 4, Opacity = 0.25, Direction = 270 },
            Focusable = true,
            // The card takes focus for its keys but draws no ring of its own.
            FocusVisualStyle = null
        };
        // When the card itself holds focus, as after opening, Down moves into Send Now. Once a
        // control has focus, this handler does nothing.
        card.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Down || !ReferenceEquals(Keyboard.FocusedElement, card)) return;
            now.Focus();
            e.Handled = true;
        };
        TextOptions.SetTextFormattingMode(card, TextFormattingMode.Display);
        card.SetValue(TextElement.FontFamilyProperty, Theme.Ui);
        LastForTest = (card, tiles);
        return card;
    }

    /// <summary>
    /// Lets the arrow keys move between the card's own controls: down from Send Now to the first tile, up from the top row back to it, left and right along the tiles, up and down between rows, and down from the last row to the submit row.
    /// </summary>
    private static void Arrows(Button now, System.Windows.Controls.WrapPanel grid, int columns, Button? submitRow)
    {
        var tiles = grid.Children.OfType<Button>().ToList();
        // With no tiles there are no arrow links at all, not even to the submit row.
        if (tiles.Count is 0) return;
        CrossKeys(now, Key.Down, () => tiles[0]);
        // The first `columns` tiles form the top row. Take copes with fewer tiles than columns.
        foreach (var b in tiles.Take(columns))
            CrossKeys(b, Key.Up, () => now);
        for (var i = 0; i < tiles.Count; i++)
        {
            var at = i;
            // Links follow index order, so Right at the end of a row moves to the start of the
            // next row, and Left does the reverse.
            CrossKeys(tiles[i], Key.Left, () => at > 0 ? tiles[at - 1] : null);
            CrossKeys(tiles[i], Key.Right, () => at < tiles.Count - 1 ? tiles[at + 1] : null);
            if (at >= columns) CrossKeys(tiles[i], Key.Up, () => tiles[at - columns]);
            // A tile in the last row never gets a grid Down, so only the submit row link below
            // applies to it.
            if (at + columns < tiles.Count) CrossKeys(tiles[i], Key.Down, () => tiles[at + columns]);
        }
        if (submitRow is null) return;
        // Down off the last row of tiles reaches the submit row, and up from it returns to that row's first tile.
        var lastRow = (tiles.Count - 1) / columns * columns;
        foreach (var b in tiles.Skip(lastRow))
            CrossKeys(b, Key.Down, () => submitRow);
        CrossKeys(submitRow, Key.Up, () => tiles[lastRow]);
    }

    /// <summary>The submit-after-paste row below the tiles: a divider, its wording and a switch the whole row toggles.</summary>
    private static Button SubmitRow(Submit submit, StackPanel stack, Color ink, Color soft, bool dark)
    {
        stack.Children.Add(new Border
        {
            Height = 0.5,
            Margin = new Thickness(10, 6, 10, 3),
            Background = Theme.B(dark ? Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1A, 0, 0, 0))
        });
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        text.Inlines.Add(new Run("Submit after paste") { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.B(ink) });
        text.Inlines.Add(new LineBreak());
        text.Inlines.Add(new Run(TormeTec.Core.SubmitAfterPaste.Line(submit.Name)) { FontSize = 10.5, Foreground = Theme.B(soft) });

        var toggle = new MacSwitch
        {
            IsChecked = submit.On,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false
        };
        toggle.Apply(dark ? Theme.DarkTheme : Theme.Light);
        AutomationName(toggle, "Submit after paste");
        AutomationProperties.SetHelpText(toggle, TormeTec.Core.SubmitAfterPaste.Help(submit.Name));

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(text);
        Grid.SetColumn(toggle, 1);
        content.Children.Add(toggle);
        var plate = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 8, 8, 8),
            Margin = new Thickness(3, 0, 3, 0),
            Background = Brushes.Transparent,
            Child = content
        };
        var row = new Button
        {
            Template = Sidebar.PlainTemplate(),
            FocusVisualStyle = KeyboardReach.Ring(8),
            Content = plate,
            Cursor = Cursors.Hand
        };
        AutomationName(row, "Submit after paste");
        AutomationProperties.SetHelpText(row, TormeTec.Core.SubmitAfterPaste.Help(submit.Name));
        var hover = dark ? Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x10, 0x00, 0x00, 0x00);
        row.MouseEnter += (_, _) => plate.Background = Theme.B(hover);
        row.MouseLeave += (_, _) => plate.Background = Brushes.Transparent;
        // The whole row toggles, not only the switch, since most of what reads as this control is the wording beside it.
        row.Click += (_, _) => toggle.IsChecked = !toggle.IsChecked.GetValueOrDefault();
        // IsChecked is set before these handlers are attached, so building the card never calls
        // Set. Checked and Unchecked fire only on a change.
        toggle.Checked += (_, _) => submit.Set(true);
        toggle.Unchecked += (_, _) => submit.Set(false);
        stack.Children.Add(row);
        LastSubmitForTest = (row, toggle, text);
        return row;
    }

    /// <summary>Every control in a card's tree in order, for a test to find a tile by name once its press is one command among several.</summary>
    internal static List<string?> LabelsForTest(Border card)
        => Descendants(card).OfType<Button>().Select(b => AutomationProperties.GetName(b)).ToList();

    private static IEnumerable<DependencyObject> Descendants(DependencyObject d)
    {
        // A snapshot is taken before yielding, since a consumer may change the tree mid-walk.
        var children = LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>().ToList();
        foreach (var c in children)
        {
            yield return c;
            foreach (var g in Descendants(c)) yield return g;
        }
    }

    private static Button TileButton(Tile t, Color ink, Color soft, bool dark)
    {
        var hover = dark ? Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x10, 0x00, 0x00, 0x00);
        // The chosen fill is the accent at low alpha, stronger in dark mode (0x38) than in light
        // (0x1A).
        var chosenFill = Color.FromArgb((byte)(dark ? 0x38 : 0x1A), Accent.R, Accent.G, Accent.B);
        var plate = new Border
        {
            Width = TileWidth - 6,
            MinHeight = 104,
            Margin = new Thickness(3),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(4, 10, 4, 8),
            Background = t.Chosen ? Theme.B(chosenFill) : Brushes.Transparent,
            BorderBrush = t.Chosen ? Theme.B(Accent) : Brushes.Transparent,
            BorderThickness = new Thickness(t.Chosen ? 2 : 0)
        };
        var inner = new StackPanel();
        var icon = new Grid { Width = IconSize, Height = IconSize, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 7) };
        if (t.Icon is not null)
            icon.Children.Add(new System.Windows.Controls.Image { Source = t.Icon, Width = IconSize, Height = IconSize, Stretch = Stretch.Uniform });
        else
            icon.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(11),
                Background = Theme.B(dark ? Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF) : Color.FromRgb(238, 238, 241)),
                Child = new TextBlock
                {
                    Text = t.Glyph,
                    FontFamily = Theme.Icons,
                    FontSize = 22,
                    Foreground = Theme.B(ink),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
        if (t.Chosen)
        {
            // The app's own icon is primary; the chosen tile only gains a small checkmark, rather than its glyph being swapped for a check.
            var badge = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = Theme.B(Accent),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(1.5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -5, -4),
                Child = new TextBlock
                {
                    Text = "\uE73E",
                    FontFamily = Theme.Icons,
                    FontSize = 9,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            icon.Children.Add(badge);
        }
        inner.Children.Add(icon);
        var label = new TextBlock
        {
            Text = t.Name,
            FontSize = 12,
            Foreground = Theme.B(ink),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontWeight = t.Chosen ? FontWeights.SemiBold : FontWeights.Normal
        };
        inner.Children.Add(label);
        if (t.Note is not null)
            inner.Children.Add(new TextBlock
            {
                Text = t.Note,
                FontSize = 10.5,
                Foreground = Theme.B(soft),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 1, 0, 0)
            });
        plate.Child = inner;

        var b = new Button
        {
            Template = Sidebar.PlainTemplate(),
            FocusVisualStyle = KeyboardReach.Ring(10),
            Content = plate,
            Cursor = Cursors.Hand
        };
        // Left without a tip, since the label under the icon already shows what one would repeat.
        b.ToolTip = null;
        AutomationName(b, t.Label ?? t.Name);
        // A chosen tile keeps its accent fill, so hover never repaints it.
        b.MouseEnter += (_, _) => { if (!t.Chosen) plate.Background = Theme.B(hover); };
        b.MouseLeave += (_, _) => { if (!t.Chosen) plate.Background = Brushes.Transparent; };
        b.Click += (_, _) => t.Pick();
        return b;
    }

    /// <summary>
    /// A plain element's name, where its content is a glyph or an image rather than text a reader could fall back on.
    /// </summary>
    private static void AutomationName(DependencyObject d, string name) => AutomationProperties.SetName(d, name);

    /// <summary>The shell's own large icon for a known executable, null when it offers none.</summary>
    public static ImageSource? LargeIcon(string exe, int pixels = 96)
    {
        if (exe is null) return null;
        // The size is part of the key, so the same executable at another pixel size is a separate
        // entry.
        var key = $"{exe}|{pixels}";
        if (large.TryGetValue(key, out var hit)) return hit;
        ImageSource? result = null;
        var handle = IntPtr.Zero;
        try
        {
            SHCreateItemFromParsingName(exe, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out var factory);
            // Only a zero HRESULT with a non-zero handle gives an image. Any other outcome leaves
            // result null.
            if (factory.GetImage(new SIZE { cx = pixels, cy = pixels }, 5, out handle) == 0 && handle != IntPtr.Zero)
                result = FromHBitmap(handle);
        }
        catch (Exception e) when (e is COMException or ArgumentException or InvalidCastException or IOException)
        {
            // No usable icon for this executable.
        }
        finally
        {
            // The bitmap handle is deleted on every path. FromHBitmap has copied the pixels out by
            // then, so the image does not depend on it.
            if (handle != IntPtr.Zero) DeleteObject(handle);
        }
        large[key] = result;
        return result;
    }

    /// <summary>A 32-bit bitmap's pixels copied out and frozen so the payload from here on is owned, not borrowed.</summary>
    private static BitmapSource? FromHBitmap(IntPtr hbm)
    {
        var bmp = new BITMAP();
        // This needs a successful GetObject, pixel bits the process can read and 32 bits per
        // pixel. Anything else gives no image.
        if (GetObject(hbm, Marshal.SizeOf<BITMAP>(), ref bmp) == 0 ||
            bmp.bmBits == IntPtr.Zero || bmp.bmBitsPixel != 32) return null;
        var w = bmp.bmWidth;
        // Abs keeps the row count positive even when the height is reported as negative.
        var h = Math.Abs(bmp.bmHeight);
        var stride = bmp.bmWidthBytes;
        // For 96 pixels at 4 bytes each, the stride is 384 and the buffer is 36,864 bytes.
        var raw = new byte[stride * h];
        Marshal.Copy(bmp.bmBits, raw, 0, raw.Length);
        // The raw bits arrive bottom-up, so the rows are copied in mirrored order to read top to bottom.
        var rows = new byte[raw.Length];
        for (var y = 0; y < h; y++)
            Buffer.BlockCopy(raw, y * stride, rows, (h - 1 - y) * stride, stride);
        // At 96 DPI, pixels equal device-independent units, so a 48-unit icon box shows a 96-pixel
        // image at half scale.
        var source = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, rows, stride);
        // Frozen, the image can sit in the shared cache and be reused by every card.
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Moves focus from b to the control that to names when key is pressed on it, if it names one.
    /// </summary>
    internal static void CrossKeys(System.Windows.Controls.Button b, System.Windows.Input.Key key, System.Func<System.Windows.Controls.Button?> to) =>
        b.PreviewKeyDown += (_, e) =>
        {
            // The target is looked up on each press. A null target lets the key pass on unhandled.
            if (e.Key != key || to() is not { } other) return;
            other.Focus();
            e.Handled = true;
        };


    /// <summary>
    /// Label, when given, replaces Name as the automation name. Glyph is drawn only when Icon is
    /// null.
    /// </summary>
    public sealed record Tile(string Name, string? Note, ImageSource? Icon, string Glyph, bool Chosen, Action Pick, string? Label = null);

    /// <summary>
    /// The submit-after-paste row a send card may show: the target's name, whether it is on, and how to set it.
    /// </summary>
    public sealed record Submit(string Name, bool On, Action<bool> Set);
}
