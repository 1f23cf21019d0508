using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.Core;
using static TormeTec.Core.SharedMerge;

namespace TormeTec.App.Projects.Shared;

/// <summary>
/// The sheet that asks before you join a shared project: the invitation page's cover with its
/// Invitation chip, who invited you to what, how much is in it and what you may do there, and
/// Not now beside the purple Join. A project you are already in says so, with one OK that opens
/// it. Join accepts an invitation made to this account, or a link's code; the sheet closes once
/// it is answered, here or on another computer.
/// </summary>
internal sealed class JoinSheet : Window, IOutsideCancel
{
    public const double CardWidth = 400, CoverHeight = 132, Corner = 22, Avatar = 64;
    const string CoverResource = "invite-cover.jpg";

    readonly string code;
    readonly SharedProjects.Peek? peek;
    readonly string? project;
    readonly Action<string> joined, open;
    readonly bool dark;
    readonly Color ink, soft, paper;
    readonly StackPanel words = new() { Margin = new Thickness(24, 12, 24, 4) };
    readonly TextBlock problem;
    readonly Grid foot = new() { Margin = new Thickness(20, 14, 20, 20) };
    Button? joinButton;
    TextBlock? joinWords;
    bool busy, answered;

    /// <summary>The card itself, inside the room its shadow takes.</summary>
    public Border Card { get; }

    /// <summary>Whether the cover is the invitation page's photo with its chip, rather than the
    /// sky the purple cards wear when the photo is not in the app.</summary>
    public bool CoverIsPhotoWithChip { get; }

    /// <summary>Whether Esc closed it.</summary>
    public bool Escaped { get; private set; }

    /// <summary>The project the sheet is about: the invitation's, or the one the link's peek named.</summary>
    string? ProjectId => project ?? peek?.Id;

    /// <summary>Whether this account is in the project already.</summary>
    bool AlreadyIn => ProjectId is { } id && Sharing.Store?.IsMember(id) == true;

    JoinSheet(string code, SharedProjects.Peek? peek, string? project, Action<string> joined, Action<string> open, bool dark)
    {
        this.code = code;
        this.peek = peek;
        this.project = project;
        this.joined = joined;
        this.open = open;
        this.dark = dark;
        ink = dark ? Colors.White : Color.FromRgb(18, 18, 23);
        soft = dark ? Color.FromRgb(184, 184, 184) : Color.FromRgb(97, 97, 97);
        paper = dark ? Color.FromRgb(33, 31, 36) : Colors.White;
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

        // The cover: the invitation page's photo when the app carries it, with its chip.
        var cover = new Grid { Height = CoverHeight, ClipToBounds = true };
        if (CoverPhoto() is { } photo)
        {
            cover.Children.Add(new Image { Source = photo, Stretch = Stretch.UniformToFill, VerticalAlignment = VerticalAlignment.Center });
            CoverIsPhotoWithChip = true;
        }
        else cover.Children.Add(ProjectWizardView.Sky(dark, CardWidth, CoverHeight));
        var chip = ProjectWizardView.Capsule(new TextBlock { Text = "Invitation", FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White }, "Invitation");
        chip.HorizontalAlignment = HorizontalAlignment.Left;
        chip.VerticalAlignment = VerticalAlignment.Top;
        chip.Margin = new Thickness(16);
        chip.Background = Theme.B(Color.FromArgb(90, 20, 10, 50));
        cover.Children.Add(chip);

        problem = new TextBlock { FontSize = 12.5, Foreground = Theme.B(Color.FromRgb(0xD7, 0x2C, 0x20)), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(24, 6, 24, 0), Visibility = Visibility.Collapsed };
        var inside = new StackPanel { Children = { cover, Face(), words, problem, foot } };
        inside.SizeChanged += (_, e) => inside.Clip = new RectangleGeometry(new Rect(e.NewSize), Corner, Corner);
        Card = new Border { Width = CardWidth, CornerRadius = new CornerRadius(Corner), Background = Theme.B(paper), Child = inside };
        KeyboardNavigation.SetTabNavigation(Card, KeyboardNavigationMode.Cycle);
        Content = new Border
        {
            Margin = new Thickness(14), Child = Card,
            Effect = new DropShadowEffect { Color = ImmediateSubmitCardView.Night, BlurRadius = 24, ShadowDepth = 4, Opacity = 0.30, Direction = 270 },
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Escaped = true;
            Close();
        };
        Closed += (_, _) => answered = true;
        Fill();
    }

    /// <summary>The invitation page's photo, from the app's own resources; null when it is not there.</summary>
    static BitmapSource? CoverPhoto()
    {
        using var stream = typeof(JoinSheet).Assembly.GetManifestResourceStream(CoverResource);
        if (stream is null) return null;
        try
        {
            var photo = new BitmapImage();
            photo.BeginInit();
            photo.CacheOption = BitmapCacheOption.OnLoad;
            photo.StreamSource = stream;
            photo.EndInit();
            photo.Freeze();
            return photo;
        }
        catch (Exception e) when (e is NotSupportedException or IOException or InvalidOperationException)
        {
            AppLog.Write("projects: the invitation's cover could not be read (" + e.GetType().Name + ")");
            return null;
        }
    }

    /// <summary>The project's face over the cover's edge: its letters on its colour.</summary>
    FrameworkElement Face()
    {
        static Color C(uint v) => Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        var name = peek?.Name ?? "";
        var (back, fore) = Shelves.Colors(peek?.Color is { Length: > 0 } color ? color : ProjectId ?? name);
        var face = new Border
        {
            Width = Avatar, Height = Avatar, CornerRadius = new CornerRadius(Avatar / 4), Background = Theme.B(C(back)),
            BorderBrush = Theme.B(paper), BorderThickness = new Thickness(4),
            Effect = new DropShadowEffect { Color = ImmediateSubmitCardView.Night, Opacity = 0.3, BlurRadius = 16, ShadowDepth = 3, Direction = 270 },
            Child = new TextBlock { Text = name.Length > 0 ? Shelves.Initials(name) : "?", FontSize = 24, FontWeight = FontWeights.SemiBold,
                Foreground = Theme.B(C(fore)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        AutomationProperties.SetName(face, name.Length > 0 ? "Project picture: " + name : "Project");
        return new Border { Margin = new Thickness(24, -Avatar / 2, 24, 0), HorizontalAlignment = HorizontalAlignment.Left, Child = face };
    }

    /// <summary>The words and the buttons, for joining or, once in, for opening it.</summary>
    void Fill()
    {
        words.Children.Clear();
        foot.Children.Clear();
        var name = peek?.Name ?? "this project";
        var mine = AlreadyIn;
        var heading = new TextBlock
        {
            Text = mine ? "You’re already in " + name : peek is { Inviter.Length: > 0 } p ? $"{p.Inviter} invited you to {p.Name}" : "Join " + name,
            FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Theme.B(ink), TextWrapping = TextWrapping.Wrap,
        };
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        words.Children.Add(heading);
        if (peek is { } known)
            words.Children.Add(Line($"{ProjectImageRules.ShotCount(known.Shots)}  ·  {(known.People == 1 ? "1 person" : $"{known.People} people")}", 13, 6));
        words.Children.Add(Line(mine
            ? "It’s on the left with your projects. Open it to see its shots."
            : peek?.Role == Role.Viewer
                ? "You’ll see its shots and what everyone notes on them."
                : "You’ll see its shots, add your own and mark them up with everyone in it.", 13, 6));
        if (!mine && peek?.Email is { Length: > 0 } email)
            words.Children.Add(Line("Invited as " + email, 12, 8));
        AutomationProperties.SetName(this, heading.Text);

        var look = dark ? SettingsWindow.Palette.DarkLook : SettingsWindow.Palette.LightLook;
        var style = (System.Windows.Style)SettingsWindow.ControlLooksFor(look)[typeof(Button)];
        if (mine)
        {
            var ok = ProjectWizardView.PurpleButton("", "OK", true, dark, 14);
            ok.HorizontalAlignment = HorizontalAlignment.Right;
            ok.IsDefault = true;
            ok.Click += (_, _) => Open();
            foot.Children.Add(ok);
            joinButton = null;
            joinWords = null;
            return;
        }
        var later = new Button { Style = style, Content = new TextBlock { Text = "Not now" }, MinWidth = 80, Height = 36,
            Padding = new Thickness(16, 0, 16, 0), FontSize = 14, HorizontalAlignment = HorizontalAlignment.Left, IsCancel = true,
            FocusVisualStyle = KeyboardReach.CapsuleRing() };
        AutomationProperties.SetName(later, "Not now");
        later.Click += (_, _) => Close();
        foot.Children.Add(later);
        joinButton = ProjectWizardView.PurpleButton("", "Join", true, dark, 14);
        joinButton.HorizontalAlignment = HorizontalAlignment.Right;
        joinButton.IsDefault = true;
        joinButton.Click += (_, _) => _ = JoinNow();
        joinWords = Words(joinButton);
        foot.Children.Add(joinButton);
    }

    TextBlock Line(string text, double size, double top) => new()
    {
        Text = text, FontSize = size, Foreground = Theme.B(soft), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0),
    };

    static TextBlock? Words(Button button) =>
        (button.Content as Border)?.Child is Panel row ? row.Children.OfType<TextBlock>().LastOrDefault() : null;

    /// <summary>Every piece of text on the sheet, top to bottom, the buttons' words among them.</summary>
    public List<string> Lines()
    {
        var lines = new List<string>();
        void Walk(DependencyObject d)
        {
            if (d is UIElement { Visibility: not Visibility.Visible }) return;
            if (d is TextBlock { Text.Length: > 0 } t) lines.Add(t.Text);
            foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>()) Walk(child);
        }
        Walk(Card);
        return lines;
    }

    /// <summary>Join: the invitation made to this account is accepted, or the link's code used.
    /// The sheet closes on it and the project is handed on; a refusal is said on the sheet.</summary>
    public async Task JoinNow()
    {
        if (busy || answered || AlreadyIn) return;
        if (Sharing.Store is not { } store || !Sharing.On)
        {
            Say("Connect with Google at the top of the sidebar first, then join.");
            return;
        }
        busy = true;
        if (joinWords is not null) joinWords.Text = ProjectWizardText.Joining;
        if (joinButton is not null) joinButton.IsEnabled = false;
        try
        {
            var made = code.Length > 0 ? await store.Join(code) : project is { } id ? await store.Accept(id) : null;
            if (made is null)
            {
                Say("That invitation isn’t open any more. Ask for a new one.");
                return;
            }
            AppLog.Write("projects: joined a shared project from the join sheet");
            answered = true;
            joined(made.Id);
            Close();
        }
        catch (Exception e) when (e is ProjectsFailure or HttpRequestException or TaskCanceledException or IOException)
        {
            AppLog.Write($"projects: the join sheet could not join ({e.GetType().Name})");
            Say(ProjectWizardModel.JoinProblem(e));
        }
        finally
        {
            busy = false;
            if (joinWords is not null && !answered) joinWords.Text = "Join";
            if (joinButton is not null) joinButton.IsEnabled = true;
        }
    }

    void Say(string text)
    {
        problem.Text = text;
        problem.Visibility = Visibility.Visible;
    }

    /// <summary>OK on a project you are in: it opens.</summary>
    void Open()
    {
        answered = true;
        if (ProjectId is { } id) open(id);
        Close();
    }

    public void CancelFromOutside() => Close();

    // ---- Making one ----

    /// <summary>A sheet made and not shown, for the checks.</summary>
    public static JoinSheet ForTest(string code, SharedProjects.Peek? peek, string? project, Action<string> joined) =>
        new(code, peek, project, joined, _ => { }, false);

    /// <summary>Asks about an invitation made to this account, over the window it arrived on.</summary>
    public static JoinSheet ForInvitation(Window over, SharedProjects.Invitation invitation, Action<string> joined, Action<string> open)
    {
        var sheet = new JoinSheet("", invitation.Peek, invitation.Project, joined, open, Theme.Current.Dark);
        AppLog.Write("projects: an invitation offered");
        if (Updates.IsAutopilot) return sheet;
        var backdrop = OwnerWindow.Usable(over is { IsVisible: true } ? over : null);
        if (backdrop is not null)
        {
            var shade = SignInShade.ForCard(backdrop, "join");
            shade.Clicked += sheet.CancelFromOutside;
            sheet.Closed += (_, _) => shade.Close();
            backdrop.Closed += (_, _) => sheet.Close();
            shade.Show();
            sheet.Owner = shade;
        }
        else sheet.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        sheet.Opacity = 0;
        sheet.Show();
        sheet.Activate();
        sheet.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.2))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        return sheet;
    }

    /// <summary>The invitations were listed again: a sheet whose invitation was answered meanwhile,
    /// on another computer say, goes away.</summary>
    public static void DropAnswered()
    {
        if (Application.Current is null || Sharing.Store is not { } store) return;
        foreach (var sheet in Application.Current.Windows.OfType<JoinSheet>().ToList())
        {
            if (sheet.busy || sheet.answered || sheet.project is not { } id || !store.Answered(id)) continue;
            AppLog.Write("projects: an invitation answered elsewhere, its sheet closed");
            sheet.answered = true;
            sheet.Close();
        }
    }
}
