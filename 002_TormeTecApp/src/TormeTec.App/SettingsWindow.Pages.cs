using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TormeTec.App.Canvas;
using TormeTec.App.Sync;
using TormeTec.App.Talk;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// The pages' parts that are not settings of their own: the Contact tab and its send, the Shortcuts
/// list, the Account page, the About page's link lines, and the talk model's download button.
/// </summary>
internal sealed partial class SettingsWindow : Window
{
    // ---------- Contact ----------

    /// <summary>The Contact tab: the form, on its page.</summary>
    private static void ContactTab(TabControl tabs) => tabs.Items.Add(Tab("Contact", new ContactPane()));

    /// <summary>Set by the checks: takes the request's body instead of the network, and answers its status (null: no answer).</summary>
    internal static Func<string, Task<int?>>? ContactPostOverride { get; set; }

    /// <summary>The version as a message gives it: the version first.</summary>
    internal static string MailVersion => App.Version;

    /// <summary>The version with its build number, or its commit on a development build; never "(0)".</summary>
    internal static string VersionAndBuild => ContactForm.VersionLine(MailVersion, Telemetry.AppBuild, DevBuild.Info?.Commit);

    /// <summary>Windows as the message names it: "Windows 11 (10.0.22631)".</summary>
    private static string WindowsLine()
    {
        var v = Environment.OSVersion.Version;
        return $"Windows {UsageStats.WindowsVersion(v.Major, v.Minor, v.Build)[..^2]} ({v.Major}.{v.Minor}.{v.Build})";
    }

    /// <summary>Sends a message from the Contact form, with the app's and Windows' versions. True when it was taken.</summary>
    private static async Task<bool> SendContact(string email, string message)
    {
        var body = ContactForm.Body(email, message, VersionAndBuild, WindowsLine());
        int? status;
        if (ContactPostOverride is { } post) status = await post(body);
        else
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Telemetry.EnvUrl("TORMETEC_CONTACT_URL") ?? new Uri(ContactForm.Endpoint))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            status = await Telemetry.SendAsync(request);
        }
        AppLog.Write($"contact: message {(status is >= 200 and < 300 ? "sent" : $"not sent ({status?.ToString() ?? "no answer"})")}");
        return status is >= 200 and < 300;
    }

    // ---------- Shortcuts ----------

    /// <summary>Every recordable shortcut's row, and Restore Defaults under them.</summary>
    private static UIElement ShortcutRows()
    {
        var list = new ShortcutList { holder = new StackPanel() };
        list.Rebuild();
        return list.holder;
    }

    // ---------- Account ----------

    /// <summary>
    /// The Account page: signed out, a button for each way to sign in; signed in, the account, and
    /// Disconnect and Delete Synced Data. The page is made again after each of them.
    /// </summary>
    private static void WireAccountPage(StackPanel page)
    {
        void Refill()
        {
            page.Children.Clear();
            var owner = Window.GetWindow(page);
            if (Accounts.ActiveProfile is { } profile)
            {
                page.Children.Add(new TextBlock { Text = "Signed in as", Foreground = Dim, FontSize = 12 });
                page.Children.Add(new TextBlock
                {
                    Text = profile.Email, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 4),
                });
                page.Children.Add(Note("Your screenshots back up and sync with your other computers signed in to this account."));
                var actions = new WrapPanel { Margin = new Thickness(-5, 4, 0, 10) };
                AddButton(actions, "Disconnect…", async () => { if (await Accounts.AskDisconnect(owner)) Refill(); });
                AddButton(actions, "Delete Synced Data…", async () => { if (await Accounts.AskWipe(owner)) Refill(); });
                page.Children.Add(actions);
            }
            else
            {
                page.Children.Add(Note(SignInWords.NudgeBody(Accounts.MicrosoftAvailable)));
                var actions = new WrapPanel { Margin = new Thickness(-5, 4, 0, 10) };
                foreach (var provider in SignInWords.Choices(Accounts.MicrosoftAvailable))
                    AddButton(actions, SignInWords.Button(provider), async () => { if (await Accounts.Connect(owner, provider)) Refill(); },
                        provider == SignInProvider.Google);
                page.Children.Add(actions);
            }
        }
        Refill();
        // Signed in or out elsewhere while the window was closed or behind: read again when it is shown.
        page.Loaded += (_, _) => Refill();
    }

    // ---------- About ----------

    /// <summary>
    /// A centred line of links, a dot between each. "#legal" opens the Legal tab; every other address
    /// opens outside the app.
    /// </summary>
    private static TextBlock LinkLine(IReadOnlyList<(string Text, string Url)> links, double top)
    {
        var line = new TextBlock
        {
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5, Margin = new Thickness(0, top, 0, 0),
        };
        for (var i = 0; i < links.Count; i++)
        {
            if (i > 0) line.Inlines.Add(new Run(" · ") { Foreground = Faint });
            var (text, url) = links[i];
            var link = new Hyperlink(new Run(text)) { Foreground = Theme.B(Look.Accent), TextDecorations = null };
            link.Click += (_, _) =>
            {
                if (url == "#legal") ShowSection("Legal");
                else App.OpenLink(url);
            };
            line.Inlines.Add(link);
        }
        return line;
    }

    /// <summary>The text of a run of inlines as it reads: links' words included, a line break as a new line.</summary>
    private static string InlineText(InlineCollection inlines)
    {
        var text = new StringBuilder();
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run: text.Append(run.Text); break;
                case LineBreak: text.Append('\n'); break;
                case Span span: text.Append(InlineText(span.Inlines)); break;
            }
        }
        return text.ToString();
    }

    // ---------- Talk ----------

    /// <summary>The talk model's state line, its picker and the button that downloads, cancels or removes it.</summary>
    private sealed partial class TalkModelPicker
    {
        private readonly TextBlock state;
        private readonly ComboBox models;
        private readonly Button get;

        /// <summary>Wires the three together and to the model's downloads, until the button leaves.</summary>
        internal TalkModelPicker(TextBlock state, ComboBox models, Button get)
        {
            this.state = state;
            this.models = models;
            this.get = get;
            get.Click += OnButtonClick;
            models.SelectionChanged += OnModelSelected;
            SpeechModel.Changed += OnModelsChanged;
            get.Unloaded += OnClosed;
            Refresh();
        }

        /// <summary>Says where the chosen model is, and what the button will do about it.</summary>
        private void Refresh()
        {
            var model = Prefs.TalkModel;
            if (SpeechModel.Downloading == model)
            {
                state.Text = $"Downloading {model.Title}… {SpeechModel.Progress:0%}";
                get.Content = "Cancel";
            }
            else if (SpeechModel.IsPresent(model))
            {
                state.Text = $"{model.Title} is on this PC.";
                get.Content = "Remove";
            }
            else
            {
                state.Text = SpeechModel.LastProblem ?? $"{model.Title} is not downloaded yet ({model.SizeText}).";
                get.Content = "Download";
            }
        }
    }
}
