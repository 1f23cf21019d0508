/*
 * A clickable row built entirely in code: a rounded card holding a docked icon, a wrapping title
 * and an optional chevron, with a panel of key caps beneath. Each property setter, the theme and
 * the flash timer all route through Refresh, which rebuilds title text, icon, key caps and the
 * accessible name from current fields and then calls Paint for the card colours. Flash temporarily
 * replaces the title with a given word and the icon with a check glyph; unless held, a timer
 * clears it. The chevron raises its own event and marks its click handled so the bubbling Click
 * does not also reach the row's handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TormeTec.App.Canvas
{
    /// <summary>
    /// The bottom sheet's one verb: icon, title, modifier key caps, hover wash, press stamp
    /// and an optional chevron beside the title.
    /// </summary>
    internal sealed class CommandRow : Button
    {
        private readonly Border card = new()
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
        };
        private readonly TextBlock title = new()
        {
            TextWrapping = TextWrapping.Wrap,
            FontFamily = Theme.Ui, FontSize = 13, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        private readonly ContentControl icon = new()
        {
            Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Top,
            Focusable = false, IsTabStop = false,
        };
        private readonly WrapPanel keys = new() { Margin = new Thickness(30, 6, 0, 0) };
        private readonly Button chevron = new()
        {
            FocusVisualStyle = KeyboardReach.Ring(6), Visibility = Visibility.Collapsed,
            Width = 26, Height = 22, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4, -1, -4, 0),
        };
        /// <summary>
        /// One-shot timer for clearing a flash: Flash starts it only when not held, and its Tick
        /// stops it before clearing.
        /// </summary>
        private readonly DispatcherTimer unflash = new() { Interval = TimeSpan.FromSeconds(1.6) };

        private Theme theme = Theme.Light;
        private string text = "";
        /// <summary>
        /// Null means the normal state; any non-null word overrides the title, the icon and the
        /// card colours until cleared.
        /// </summary>
        private string? flashed;
        private object? iconContent;
        private IReadOnlyList<string> keyList = Array.Empty<string>();

        public event Action? ChevronClicked;

        public CommandRow()
        {
            FocusVisualStyle = KeyboardReach.Ring(14);   // follows card.CornerRadius
            Cursor = System.Windows.Input.Cursors.Hand;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Template = Sidebar.PlainTemplate();

            var head = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(chevron, Dock.Right);
            icon.Margin = new Thickness(0, 0, 8, 0);
            head.Children.Add(icon);
            head.Children.Add(chevron);
            // Added last so the DockPanel's last-child fill gives the title whatever width the
            // icon and chevron leave.
            head.Children.Add(title);
            var stack = new StackPanel();
            stack.Children.Add(head);
            stack.Children.Add(keys);

            card.Child = stack;
            card.Padding = Theme.CommandInset;
            Content = card;

            chevron.Template = Sidebar.PlainTemplate();
            chevron.Content = new TextBlock { Text = "\uE70D", FontFamily = Theme.Icons, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(chevron, "Where Ctrl+Enter sends");
            chevron.Click += (_, e) => { ChevronClicked?.Invoke(); e.Handled = true; };

            MouseEnter += (_, _) => Paint();
            MouseLeave += (_, _) => Paint();
            PreviewMouseLeftButtonDown += (_, _) => Paint(pressed: true);
            // The repaint is queued on the dispatcher instead of run at once, so the press tint is
            // swapped back to hover or rest colours after the current input handling.
            PreviewMouseLeftButtonUp += (_, _) => Dispatcher.BeginInvoke(() => Paint());
            unflash.Tick += (_, _) => { unflash.Stop(); flashed = null; Refresh(); };
            Refresh();
        }

        public string Title { get => text; set { text = value; Refresh(); } }
        public IReadOnlyList<string> Keys { get => keyList; set { keyList = value; Refresh(); } }
        public object? Icon { get => iconContent; set { iconContent = value; Refresh(); } }
        /// <summary>
        /// Only toggles visibility; unlike the other setters it does not go through Refresh.
        /// </summary>
        public bool HasChevron { get => chevron.Visibility == Visibility.Visible; set => chevron.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

        /// <summary>The text currently shown — the flash swaps the title to "Copied".</summary>
        public string ShownTitle => flashed ?? text;

        /// <summary>
        /// How many wrapped lines the title actually occupies, counted against the
        /// line-height of the same font.
        /// </summary>
        public int TitleLines
        {
            get
            {
                // Before layout has run the height is zero, so the count is zero rather than a
                // guess.
                if (title.ActualHeight <= 0) return 0;
                var probe = new TextBlock { Text = "Xg", FontFamily = title.FontFamily, FontSize = title.FontSize, FontWeight = title.FontWeight };
                probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // For example a title 36 px tall against a one-line probe of 17.6 px gives 2.05,
                // rounded to 2; the Max keeps a zero-height probe from dividing by zero.
                return (int)Math.Round(title.ActualHeight / Math.Max(probe.DesiredSize.Height, 1));
            }
        }

        public bool IsFlashed => flashed != null;

        /// <summary>
        /// "Copied" / "Saved" word. `hold` keeps the word up until <see cref="Unflash"/>.
        /// </summary>
        public void Flash(string words, bool hold = false)
        {
            unflash.Stop();
            // Repeating the current word skips the repaint; without hold the countdown restarts,
            // with hold the timer stays stopped so the word waits for Unflash.
            if (flashed == words) { if (!hold) unflash.Start(); return; }
            flashed = words;
            if (!hold) unflash.Start();
            Refresh();
        }

        public void Unflash()
        {
            unflash.Stop();
            if (flashed == null) return;
            flashed = null;
            Refresh();
        }

        /// <summary>Repaint from a new theme.</summary>
        public void Apply(Theme t) { theme = t; Refresh(); }

        private void Refresh()
        {
            title.Text = ShownTitle;
            title.Foreground = Theme.B(theme.Label);
            ((TextBlock)chevron.Content).Foreground = Theme.B(theme.Secondary);

            // A string icon becomes a glyph, an image is sized to the 22 px box, any other element
            // is used as is and anything else leaves the slot empty.
            icon.Content = flashed != null ? (object)Sidebar.Glyph("\uEC61", theme.Done, 18) : iconContent switch
            {
                string g => Sidebar.Glyph(g, theme.Label, 16),
                ImageSource img => new System.Windows.Controls.Image
                {
                    Source = img,
                    Width = 22, Height = 22,
                },
                UIElement el => el,
                _ => null,
            };

            // Key caps are rebuilt on every refresh so they pick up the current theme.
            keys.Children.Clear();
            foreach (var k in keyList) keys.Children.Add(Sidebar.SmallKey(k, theme));
            keys.Visibility = keyList.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            AutomationNames();
            Paint();
        }

        private void AutomationNames()
            => AutomationProperties.SetName(this, ShownTitle);

        /// <summary>
        /// Hover wash; <c>pressed</c> tints the card for exactly the press.
        /// </summary>
        private void Paint(bool pressed = false)
        {
            bool hot = IsMouseOver;
            if (flashed != null)
            {
                // While flashed, the card uses the theme's Done colour at two fixed alphas and
                // ignores hover and press.
                card.Background = Theme.B(Color.FromArgb(0x29, theme.Done.R, theme.Done.G, theme.Done.B));
                card.BorderBrush = Theme.B(Color.FromArgb(0x73, theme.Done.R, theme.Done.G, theme.Done.B));
                return;
            }
            // Pressed is true only for the mouse-down call, so the next Paint from any source
            // drops the tint.
            card.Background = Theme.B(pressed
                ? Color.FromArgb(0x2E, theme.Accent.R, theme.Accent.G, theme.Accent.B)
                : hot ? theme.RowHot : theme.Row);
            card.BorderBrush = Theme.B(hot ? theme.RowStrokeHot : theme.RowStroke);
        }
    }
}
