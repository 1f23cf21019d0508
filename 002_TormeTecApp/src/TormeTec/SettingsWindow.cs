/*
 * Part of the settings window: it holds the ordered page names, each page's glyph and description,
 * the legal documents' titles and site paths, and static caches keyed by palette and shortcut. It
 * also defines reusable building blocks. AddButton fills rows of actions, and SwitchRow pairs a
 * label with a switch. ContactPane is a form whose Send button is gated by ContactForm.CanSend,
 * and it swaps to a thank-you panel once SendContact reports success. Palette's helpers build
 * opaque and translucent colours.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using TormeTec.App.Capture;
using TormeTec.App.Canvas;
using TormeTec.Core;
using SkiaSharp;
using Velopack;
using Velopack.Sources;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Key = System.Windows.Input.Key;
using MediaBrush = System.Windows.Media.Brush;
using Path = System.Windows.Shapes.Path;

namespace TormeTec.App;

/// <summary>The one place where every user-facing setting lives.</summary>
internal sealed partial class SettingsWindow : Window
{
    /// <summary>The pages of the contents, in order.</summary>
    internal static readonly string[] Order =
    {
        "Shortcuts", "Canvas", "General", "Plan", "Account", "Privacy", "Updates", "Contact", "Legal", "About",
    };

    private static readonly List<Action> rows = new();

    /// <summary>The legal documents: their title, a line about each, and their path on the website.</summary>
    private static readonly (string Title, string About, string Path)[] documents =
    {
        ("Terms of Service", "The agreement and the software license.", "/terms/"),
        ("Privacy Policy", "What we receive, and what never leaves your computer.", "/privacy/"),
        ("Accessibility Statement", "Where we stand, and how to get help.", "/accessibility/"),
        ("Acceptable Use Policy", "What TormeTec™ may not be used for.", "/legal/acceptable-use/"),
        ("Copyright Policy", "How to send a copyright notice.", "/legal/copyright/"),
        ("Cookie Policy", "The website sets none.", "/legal/cookies/"),
        ("Trademark Guidelines", "How to refer to TormeTec™.", "/legal/trademarks/"),
        ("Security Policy", "How to report a vulnerability.", "/legal/security/"),
        ("Third-Party Notices", "Open-source software inside the app.", "/legal/licenses/"),
    };

    /// <summary>Each capture shortcut's action that starts recording new keys.</summary>
    private static readonly Dictionary<HotKeys.Action, Action> startRecording = new();

    /// <summary>The key cap of each capture shortcut from the last build, for tests.</summary>
    private static readonly Dictionary<HotKeys.Action, Button> recordersForTest = new();

    /// <summary>Recorded during the last build, for tests.</summary>
    internal static List<string> CutRingsForTest { get; } = new();

    /// <summary>The symbol beside each page's name, and the description under it.</summary>
    internal static readonly Dictionary<string, (string Glyph, string About)> Sections = new()
    {
        ["Shortcuts"] = ("\uE765", "Click a shortcut to change it. Delete clears it, Esc cancels."),
        ["Canvas"] = ("\uE70F", "How marking up and exporting behave."),
        ["General"] = ("\uE9E9", "Startup, history and where TormeTec™ lives."),
        ["Plan"] = ("\uE734", "Your plan, your cloud room and what more room costs."),
        ["Account"] = ("\uE77B", "Back up, sync and share your screenshots."),
        ["Privacy"] = ("\uE72E", "What TormeTec™ sends, and what Windows lets it use."),
        ["Updates"] = ("\uE895", "How TormeTec™ keeps itself up to date."),
        ["Contact"] = ("\uE715", "A question, an idea, something broken? Write to us."),
        ["Legal"] = ("\uE8A5", "The terms you use TormeTec™ under, and how your information is handled."),
        ["About"] = ("\uE946", ""),
    };

    /// <summary>The input look built for each palette.</summary>
    private static readonly Dictionary<Palette, ResourceDictionary> inputLooks = new();

    /// <summary>The choice look built for each palette.</summary>
    private static readonly Dictionary<Palette, ResourceDictionary> choiceLooks = new();

    /// <summary>Adds a button to a row of actions; a prominent one is the default button.</summary>
    internal static void AddButton(WrapPanel line, string title, Action act, bool prominent = false)
    {
        // A prominent button becomes IsDefault, so Enter pressed anywhere in the window clicks it.
        // Each button has 5-pixel side margins, so neighbours end up 10 pixels apart.
        var b = new Button { Content = title, FontSize = 13.5, Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(5, 0, 5, 0), IsDefault = prominent };
        // The handler ignores the sender and the event arguments and just runs act, on the UI
        // thread, once per click.
        b.Click += (_, _) => act();
        line.Children.Add(b);
    }

    /// <summary>A row whose label sits on the left and whose switch sits on the right edge of the card.
    /// Clicking the label flips it.</summary>
    internal sealed class SwitchRow : DockPanel
    {
        public TextBlock Words { get; }
        /// <summary>
        /// Reads and writes the switch's own state, so the row never keeps a second copy that could
        /// drift from Toggle.
        /// </summary>
        public bool? IsChecked
        {
            get => Toggle.IsChecked;
            set => Toggle.IsChecked = value;
        }

        /// <summary>
        /// This initializer runs before the constructor body, so the constructor can already set
        /// Toggle's state and theme.
        /// </summary>
        public MacSwitch Toggle { get; } = new()
        {
            Margin = new Thickness(16, 0, 0, 0),
        };

        public SwitchRow(string label, bool value)
        {
            Margin = new Thickness(0, 8, 0, 4);
            // With LastChildFill, the label added last takes all the width the right-docked switch
            // leaves over.
            LastChildFill = true;
            Toggle.IsChecked = value;
            // The switch is styled once, with whatever theme is current when the row is built.
            Toggle.Apply(Theme.Current);
            // The label is a separate TextBlock, so the switch gets the same text as its
            // automation name for screen readers to announce.
            AutomationProperties.SetName(Toggle, label);
            // DockPanel lays out children in the order they are added, so the switch must be
            // docked and added before the filling label.
            DockPanel.SetDock(Toggle, Dock.Right);
            Children.Add(Toggle);
            Words = new TextBlock
            {
                Text = label,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Theme.B(Look.Ink),
            };
            Children.Add(Words);
            Words.MouseLeftButtonUp += (_, e) =>
            {
                // A disabled switch also ignores clicks on its label.
                if (Toggle.IsEnabled)
                {
                    // Flips true and false. An unset (null) state gives null from the negation,
                    // and the ?? turns it into checked.
                    Toggle.IsChecked = !Toggle.IsChecked ?? true;
                    // Marking the event handled stops it from bubbling to the card and the panels
                    // around the row.
                    e.Handled = true;
                }
            };
            // The hand cursor signals that the label text is clickable too.
            Words.Cursor = Cursors.Hand;
        }
    }

    /// <summary>The contact form: an email and a message, and a thank-you once the message has gone.</summary>
    internal sealed class ContactPane : StackPanel
    {
        internal readonly TextBox Email;
        internal readonly TextBox Message;
        internal readonly Button Send;
        /// <summary>Shown when a report did not leave.</summary>
        internal readonly TextBlock Failed;
        private readonly StackPanel form, sent;
        private readonly TextBlock replyTo;
        /// <summary>
        /// Set only while a message is in flight, and passed to ContactForm.CanSend so Send stays
        /// disabled until the send finishes.
        /// </summary>
        private bool sending;

        /// <summary>
        /// True while the thank-you panel shows instead of the form.
        /// </summary>
        internal bool IsSent => sent.Visibility == Visibility.Visible;

        public ContactPane()
        {
            Email = new TextBox { Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 4, 0, SidebarInset) };
            Message = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 190,
                Padding = new Thickness(6, 4, 6, 4),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 4, 0, SidebarInset),
            };
            Send = new Button { Content = "Send", Padding = new Thickness(18, 5, 18, 5), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            Failed = new TextBlock
            {
                Text = "That did not send. Try again, or write to hello@contact.example.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(217, 48, 37)),
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 0, 8),
            };
            form = new StackPanel();
            // Starts collapsed, so only the form shows at first.
            sent = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 30, 0, 0) };
            replyTo = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Dim, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };

            form.Children.Add(new TextBlock { Text = "Your email", FontWeight = FontWeights.SemiBold });
            // Prefilled from Prefs.ReportContact, which SendNow overwrites with each trimmed
            // address, so the last address used comes back next time.
            Email.Text = Prefs.ReportContact;
            form.Children.Add(Email);
            form.Children.Add(new TextBlock { Text = "Message", FontWeight = FontWeights.SemiBold });
            form.Children.Add(Message);
            form.Children.Add(Failed);
            var actions = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(Send, Dock.Right);
            actions.Children.Add(Send);
            actions.Children.Add(new TextBlock
            {
                Text = "Goes to hello@contact.example, with your version of TormeTec™ and of Windows.",
                TextWrapping = TextWrapping.Wrap, Foreground = Dim, FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
            });
            form.Children.Add(actions);
            Children.Add(form);

            sent.Children.Add(new TextBlock { Text = "✓", FontSize = 34, Foreground = new SolidColorBrush(Color.FromRgb(52, 199, 89)), HorizontalAlignment = HorizontalAlignment.Center });
            sent.Children.Add(new TextBlock { Text = ContactThanks, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 6) });
            sent.Children.Add(replyTo);
            var again = new Button { Content = "Write Another", Padding = new Thickness(14, 4, 14, 4), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
            // Swaps back to the form without touching Email. Message was already cleared when the
            // send succeeded.
            again.Click += (_, _) => { sent.Visibility = Visibility.Collapsed; form.Visibility = Visibility.Visible; };
            sent.Children.Add(again);
            Children.Add(sent);

            // Every edit to either field re-evaluates whether Send may be clicked.
            Email.TextChanged += (_, _) => Refresh();
            Message.TextChanged += (_, _) => Refresh();
            // The async lambda awaits SendNow, so the UI thread stays free while the message goes
            // out.
            Send.Click += async (_, _) => await SendNow();
            // Sets the initial state, for example a prefilled email with an empty message.
            Refresh();
        }

        private void Refresh() => Send.IsEnabled = ContactForm.CanSend(Email.Text, Message.Text, sending);

        internal async Task SendNow()
        {
            // Checked again because SendNow is internal and can be called directly, bypassing the
            // button's enabled state.
            if (!ContactForm.CanSend(Email.Text, Message.Text, sending)) return;
            string email = Email.Text.Trim();
            // The address is saved before sending, so it is remembered even if the send fails.
            Prefs.ReportContact = email;
            sending = true;
            Send.Content = "Sending…";
            // The fields are locked so the text cannot change while the request is out.
            Email.IsEnabled = Message.IsEnabled = false;
            // Clears any earlier failure notice before the new attempt.
            Failed.Visibility = Visibility.Collapsed;
            Refresh();
            // The email is sent trimmed, but the message text is sent exactly as typed.
            bool OK = await SendContact(email, Message.Text);
            // The button and fields are restored whatever the outcome.
            sending = false;
            Send.Content = "Send";
            Email.IsEnabled = Message.IsEnabled = true;
            if (OK)
            {
                // Cleared only on success, so after a failure the text stays for another try.
                Message.Text = "";
                replyTo.Text = "The reply comes to " + email + ".";
                form.Visibility = Visibility.Collapsed;
                sent.Visibility = Visibility.Visible;
            }
            else Failed.Visibility = Visibility.Visible;
            // Now that sending is false, Send becomes enabled only if CanSend accepts the current
            // fields. After a success, Message is empty.
            Refresh();
        }
    }

    /// <summary>Every colour of this window, for the light or the dark look.</summary>
    internal sealed partial record Palette
    {
        /// <summary>
        /// Color.FromRgb gives full alpha, so these colours are opaque.
        /// </summary>
        private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
        /// <summary>
        /// Alpha comes first, so translucent colours read as (alpha, red, green, blue).
        /// </summary>
        private static Color Argb(byte a, byte r, byte g, byte b) => Color.FromArgb(a, r, g, b);
    }
}
