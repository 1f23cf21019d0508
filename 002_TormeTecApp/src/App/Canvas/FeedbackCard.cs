using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TormeTec.App.Capture;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Sync;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// The card a suggestion goes out from when nobody is signed in. Its first step asks where a
/// reply may go: the address typed last time is offered, and "Email me when it’s done" sends it
/// with the words; unticked, the words go with nobody to answer. Once sent it offers, at most
/// once a week, to sign in so replies come into the app; declining or closing it keeps that
/// quiet for the week. Signed in, the suggestion goes straight out as the account
/// (<see cref="Account"/>, <see cref="Send"/>) and no card shows.
/// </summary>
internal sealed class FeedbackCard : Window, IOutsideCancel
{
    public const double CardWidth = 400, HillsHeight = 96, Corner = 22;
    const string ReplyKey = "feedback.replyEmail", DeclinedKey = "feedback.pitchDeclined";
    const string Unsent = "Could not reach feedback-service.example. Your words are still here; please try again.";

    /// <summary>Thrown to whoever waits on <see cref="Ask"/> when the card is closed before it
    /// answered: the suggestion neither went nor failed.</summary>
    public sealed class ClosedFirst : Exception
    {
        public ClosedFirst() : base("The feedback card was closed before it answered.") { }
    }

    /// <summary>The card up now, if one is.</summary>
    public static FeedbackCard? Showing { get; private set; }

    /// <summary>Set by the checks: who is signed in, in place of the accounts.</summary>
    public static Func<FeedbackReply?>? AccountOverride { get; set; }

    /// <summary>Set by the checks: takes what would be sent, in place of the network.</summary>
    public static Func<string, FeedbackReply, Task<bool>>? SendOverride { get; set; }

    readonly string message;
    readonly bool dark;
    readonly Color ink, soft, paper, accent;
    readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly StackPanel body = new() { Margin = new Thickness(24, 18, 24, 6) };
    readonly Grid foot = new() { Margin = new Thickness(20, 12, 20, 20) };
    readonly TextBlock badge, note;
    readonly CheckBox tell;
    bool busy;

    /// <summary>Which step is showing: 1 asks where a reply goes, 2 offers to sign in.</summary>
    public int Step { get; private set; } = 1;

    /// <summary>What the card says under the address: what was wrong, or empty.</summary>
    public string Note => note.Text;

    /// <summary>The reply address field.</summary>
    public TextBox EmailForTest { get; }

    /// <summary>What the card answers: true once the words went; it fails with
    /// <see cref="ClosedFirst"/> when the card is closed before that.</summary>
    public Task<bool> Answer => answer.Task;

    FeedbackCard(bool dark, string words, bool kind)
    {
        this.dark = dark;
        message = kind ? "Feature or bug: " + words : words;
        ink = dark ? Colors.White : Color.FromRgb(18, 18, 23);
        soft = dark ? Color.FromRgb(184, 184, 184) : Color.FromRgb(97, 97, 97);
        paper = dark ? Color.FromRgb(33, 31, 36) : Colors.White;
        accent = dark ? Color.FromRgb(184, 168, 245) : ImmediateSubmitCardView.ButtonFill;
        Title = "TormeTec™";
        Width = CardWidth + 28;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        TextElement.SetFontFamily(this, Theme.Ui);

        var hills = new Grid { Height = HillsHeight };
        hills.Children.Add(ProjectWizardView.Sky(dark, CardWidth, HillsHeight));
        badge = new TextBlock { Text = kind ? "Feature or bug" : "Feedback", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
        var pill = ProjectWizardView.Capsule(badge);
        pill.HorizontalAlignment = HorizontalAlignment.Left;
        pill.VerticalAlignment = VerticalAlignment.Top;
        pill.Margin = new Thickness(16);
        hills.Children.Add(pill);

        var look = dark ? SettingsWindow.Palette.DarkLook : SettingsWindow.Palette.LightLook;
        Resources.MergedDictionaries.Add(SettingsWindow.InputLooksFor(look));
        EmailForTest = new TextBox { Style = SettingsWindow.InputStyleFor(look, typeof(TextBox)), FontSize = 14, Padding = new Thickness(10, 7, 10, 7),
            BorderThickness = new Thickness(1), VerticalContentAlignment = VerticalAlignment.Center, Text = Prefs.String(ReplyKey) ?? "" };
        AutomationProperties.SetName(EmailForTest, "Your email, for the reply");
        EmailForTest.TextChanged += (_, _) => { if (note.Text.Length > 0 && !busy) Say(""); };
        tell = new CheckBox
        {
            IsChecked = true, Margin = new Thickness(0, 10, 0, 0), VerticalContentAlignment = VerticalAlignment.Center,
            FocusVisualStyle = KeyboardReach.Ring(4),
            Content = new TextBlock { Text = "Email me when it’s done", FontSize = 12.5, Foreground = Theme.B(soft), TextWrapping = TextWrapping.Wrap },
        };
        AutomationProperties.SetName(tell, "Email me when it’s done");
        tell.Checked += (_, _) => EmailForTest.IsEnabled = true;
        tell.Unchecked += (_, _) => EmailForTest.IsEnabled = false;
        note = new TextBlock { FontSize = 12.5, Foreground = Theme.B(Color.FromRgb(0xD7, 0x2C, 0x20)), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };

        var inside = new StackPanel { Children = { hills, body, foot } };
        inside.SizeChanged += (_, e) => inside.Clip = new RectangleGeometry(new Rect(e.NewSize), Corner, Corner);
        var card = new Border { Width = CardWidth, CornerRadius = new CornerRadius(Corner), Background = Theme.B(paper), Child = inside };
        KeyboardNavigation.SetTabNavigation(card, KeyboardNavigationMode.Cycle);
        Content = new Border
        {
            Margin = new Thickness(14), Child = card,
            Effect = new DropShadowEffect { Color = ImmediateSubmitCardView.Night, BlurRadius = 24, ShadowDepth = 4, Opacity = 0.30, Direction = 270 },
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
        Closed += (_, _) =>
        {
            if (Step == 2) Decline();
            if (ReferenceEquals(Showing, this)) Showing = null;
            answer.TrySetException(new ClosedFirst());
        };
        Loaded += (_, _) => KeyboardReach.FocusOnOpen(EmailForTest);
        ShowReply();
    }

    // ---- The steps ----

    /// <summary>Step one: where a reply may go, the words themselves, Cancel and Send.</summary>
    void ShowReply()
    {
        Step = 1;
        body.Children.Clear();
        foot.Children.Clear();
        body.Children.Add(Heading("Want to hear back?"));
        body.Children.Add(Words("Leave your email and we’ll tell you when it’s done. It’s used for nothing else.", 13, soft, 6));
        body.Children.Add(new Border
        {
            Margin = new Thickness(0, 12, 0, 12), Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(10),
            Background = Theme.B(dark ? Color.FromArgb(18, 255, 255, 255) : Color.FromRgb(243, 240, 253)),
            Child = new TextBlock { Text = "“" + message + "”", FontSize = 13, FontStyle = FontStyles.Italic, Foreground = Theme.B(ink),
                TextWrapping = TextWrapping.Wrap, MaxHeight = 120 },
        });
        body.Children.Add(EmailForTest);
        body.Children.Add(tell);
        body.Children.Add(note);
        foot.Children.Add(Plain("Cancel", "Closes without sending", Close));
        var send = ProjectWizardView.PurpleButton("", FeedbackWords.Send, true, dark, 14);
        send.HorizontalAlignment = HorizontalAlignment.Right;
        send.IsDefault = true;
        AutomationProperties.SetHelpText(send, "Sends your words to the TormeTec™ team");
        send.Click += (_, _) => _ = SendNow();
        foot.Children.Add(send);
    }

    /// <summary>Step two: it went; sign in and replies come into the app.</summary>
    void ShowPitch()
    {
        Step = 2;
        badge.Text = "Sent";
        body.Children.Clear();
        foot.Children.Clear();
        body.Children.Add(Heading("Sent. Thank you!"));
        body.Children.Add(Words("Sign in and replies come to you right here in TormeTec™, beside your shots, and your shots are kept safe on your other computers too.",
            13, soft, 6));
        var ways = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        foreach (var provider in SignInWords.Choices(Accounts.MicrosoftAvailable))
        {
            var way = ProjectWizardView.PurpleButton("", SignInWords.Button(provider), provider == SignInProvider.Google, dark, 13.5);
            way.Margin = new Thickness(0, 0, 8, 8);
            var chosen = provider;
            way.Click += async (_, _) =>
            {
                AppLog.Write("feedback: sign-in chosen after a suggestion");
                var owner = Owner;
                Step = 0;
                Close();
                await Accounts.Connect(owner, chosen);
            };
            ways.Children.Add(way);
        }
        body.Children.Add(ways);
        foot.Children.Add(Plain("Not now", "Closes; this isn’t offered again this week", Close));
    }

    TextBlock Heading(string text)
    {
        var heading = new TextBlock { Text = text, FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Theme.B(ink), TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        AutomationProperties.SetName(this, text);
        return heading;
    }

    static TextBlock Words(string text, double size, Color color, double top) => new()
    {
        Text = text, FontSize = size, Foreground = Theme.B(color), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0),
    };

    Button Plain(string text, string help, Action act)
    {
        var look = dark ? SettingsWindow.Palette.DarkLook : SettingsWindow.Palette.LightLook;
        var button = new Button
        {
            Style = (System.Windows.Style)SettingsWindow.ControlLooksFor(look)[typeof(Button)], Content = text, MinWidth = 80, Height = 36,
            Padding = new Thickness(16, 0, 16, 0), FontSize = 14, HorizontalAlignment = HorizontalAlignment.Left,
            FocusVisualStyle = KeyboardReach.CapsuleRing(),
        };
        AutomationProperties.SetName(button, text);
        AutomationProperties.SetHelpText(button, help);
        button.Click += (_, _) => act();
        return button;
    }

    void Say(string text)
    {
        note.Text = text;
        note.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Sending ----

    /// <summary>Send, with the address when a reply is wanted: a malformed one is named and nothing
    /// goes; a good one is kept for next time. Sent, the card offers to sign in or closes.</summary>
    async Task SendNow()
    {
        if (busy || Step != 1) return;
        Say("");
        var reply = FeedbackReply.None;
        if (tell.IsChecked == true)
        {
            var email = EmailForTest.Text.Trim();
            if (!ContactForm.LooksLikeEmail(email))
            {
                Say("That doesn’t look like an email address. Check it, or untick the box to send without one.");
                return;
            }
            Prefs.SetString(ReplyKey, email);
            reply = new FeedbackReply(email);
        }
        busy = true;
        bool sent;
        try { sent = await Send(message, reply); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            AppLog.Write($"feedback: the suggestion did not go ({e.GetType().Name})");
            sent = false;
        }
        busy = false;
        if (!sent)
        {
            Say(Unsent);
            return;
        }
        answer.TrySetResult(true);
        if (Account() is null && FeedbackReply.PitchDue(Declined, DateTime.UtcNow)) ShowPitch();
        else Close();
    }

    /// <summary>Press Send as the person would, with "Email me when it’s done" ticked or not.</summary>
    public Task SendForTest(bool closes)
    {
        tell.IsChecked = closes;
        return SendNow();
    }

    /// <summary>When the offer to sign in was last declined, if it was.</summary>
    static DateTime? Declined =>
        DateTime.TryParse(Prefs.String(DeclinedKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : null;

    static void Decline() => Prefs.SetString(DeclinedKey, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

    public void CancelFromOutside() => Close();

    /// <summary>The person signed in, as a feedback post says who it is from; null when nobody is.</summary>
    public static FeedbackReply? Account()
    {
        if (AccountOverride is { } stand) return stand();
        return Accounts.ActiveProfile is { } profile
            ? new FeedbackReply(profile.Email, profile.Name.Length > 0 ? profile.Name : null, profile.Id, SignedIn: true)
            : null;
    }

    /// <summary>Posts the words to the feedback route with who they are from, the app's version and
    /// Windows'. True when the service took them.</summary>
    public static async Task<bool> Send(string message, FeedbackReply reply)
    {
        if (SendOverride is { } stand) return await stand(message, reply);
        var body = ContactForm.FeedbackBody(message, reply, SettingsWindow.VersionAndBuild, WindowsLine());
        int? status;
        if (SettingsWindow.ContactPostOverride is { } post) status = await post(body);
        else
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Telemetry.EnvUrl("TORMETEC_CONTACT_URL") ?? new Uri(ContactForm.Endpoint))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            status = await Telemetry.SendAsync(request);
        }
        var taken = status is >= 200 and < 300;
        AppLog.Write($"feedback: a suggestion {(taken ? "sent" : $"not sent ({status?.ToString(CultureInfo.InvariantCulture) ?? "no answer"})")}"
            + (reply.SignedIn ? " as the account" : reply.Email is null ? " with nobody to answer" : " with a reply address"));
        return taken;
    }

    /// <summary>Windows as the message names it: "Windows 11 (10.0.22631)".</summary>
    static string WindowsLine()
    {
        var v = Environment.OSVersion.Version;
        return $"Windows {UsageStats.WindowsVersion(v.Major, v.Minor, v.Build)[..^2]} ({v.Major}.{v.Minor}.{v.Build})";
    }

    /// <summary>Asks where a reply may go and sends the suggestion, over the window it came from.
    /// Answers true once it went; fails with <see cref="ClosedFirst"/> when closed before that.</summary>
    public static Task<bool> Ask(Window over, bool dark, string words)
    {
        Showing?.Close();
        var card = new FeedbackCard(dark, words, kind: true);
        Showing = card;
        AppLog.Write("feedback: the card asks where a reply may go");
        var backdrop = OwnerWindow.Usable(over is { IsVisible: true } ? over : null);
        if (backdrop is not null)
        {
            var shade = SignInShade.ForCard(backdrop, "feedback");
            shade.Clicked += card.CancelFromOutside;
            card.Closed += (_, _) => shade.Close();
            backdrop.Closed += (_, _) => card.Close();
            shade.Show();
            card.Owner = shade;
        }
        else card.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        card.Opacity = 0;
        card.Show();
        card.Activate();
        card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.2))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        return card.Answer;
    }

    /// <summary>A card made and not shown, with what it will answer, for the checks.</summary>
    public static (FeedbackCard Card, Task<bool> Done) MakeForTest(bool dark, string text, bool kind)
    {
        var card = new FeedbackCard(dark, text, kind);
        return (card, card.Answer);
    }
}
