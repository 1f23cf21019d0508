/*
 * Shows the app's update status as a rounded card. It has a title row with an icon, a line of text
 * and a full-width "Update Now" button. Show switches the card between a dark "update ready" look
 * with the button and a light "up to date" look without it. Clicking the button raises Pressed.
 * Ready gives the version to offer: the command-line override first, otherwise Updates.Available.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace TormeTec.App.Canvas;

// The update card. When a newer version is ready it shows a dark card with an
// "Update Now" button; when there is none it shows a light card saying the running
// version is up to date.
internal sealed class UpdateCard : Border {
    public const string Words = "Get the latest version of TormeTec™!";
    public const string ButtonTitle = "Update Now";

    public static readonly Color Fill = Color.FromRgb(0x29, 0x29, 0x2B);  // rgb(41,41,43)
    public static readonly Color Blue = Color.FromRgb(0x0A, 0x84, 0xFF);  // rgb(10,132,255)
    public static readonly Color BlueHover = Color.FromRgb(0x30, 0x96, 0xFF);

    public readonly Button Update;
    public event System.Action? Pressed;

    // --update-card=<version> on the command line forces the card to show that version;
    // a bare --update-card shows a default one.
    static string? ArgVersion() {
        string[] a = System.Environment.GetCommandLineArgs();
        int i = System.Array.IndexOf(a, "--update-card");
        if (i < 0) return null;
        // A next argument that starts with '-' is taken as another flag, so the default is used.
        // For example "--update-card 2.1.0" gives "2.1.0", while "--update-card --x" gives the
        // default.
        return i + 1 < a.Length && !a[i + 1].StartsWith('-') ? a[i + 1] : "1.0.99";
    }
    /// <summary>
    /// A null result means there is no version to offer, which is what Show takes as "up to date".
    /// </summary>
    public static string? Ready => ReadyOverride ?? Updates.Available;
    /// <summary>
    /// The command line is read once, when the type is first used; setting this later replaces that
    /// value.
    /// </summary>
    internal static string? ReadyOverride { get; set; } = ArgVersion();

    readonly TextBlock words = new() { Text = Words, FontSize = 12,
        Foreground = Theme.B(Color.FromRgb(0xB8, 0xB8, 0xBC)),
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    readonly TextBlock glyph = new() { Text = "\uE896", FontSize = 15,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    readonly TextBlock title = new() { FontSize = 13.5, FontWeight = System.Windows.FontWeights.SemiBold,
        Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center };

    public UpdateCard() {
        CornerRadius = new CornerRadius(14);
        Background = Theme.B(Fill);
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
        BorderThickness = new Thickness(1);
        Padding = new Thickness(12);
        TextElement.SetFontFamily(this, Theme.Ui);

        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(title);
        glyph.FontFamily = Theme.Icons;
        glyph.Foreground = new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF));
        Grid.SetColumn(glyph, 1); top.Children.Add(glyph);

        var face = new Border { CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Blue),
            MinHeight = 32, Padding = new Thickness(12, 0, 12, 0),
            Child = new TextBlock { Text = ButtonTitle, FontSize = 14, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        // The template is a bare ContentPresenter, so the button draws only the blue face with no
        // default chrome. Because of that, hover feedback has to be done by hand in the handlers
        // below.
        Update = new Button { Cursor = Cursors.Hand, Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FocusVisualStyle = KeyboardReach.Ring(8),
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
            Content = face };
        // This changes the color of the face's own brush in place. The cast holds because
        // face.Background is the SolidColorBrush created above.
        Update.MouseEnter += (_, _) => ((SolidColorBrush)face.Background).Color = BlueHover;
        Update.MouseLeave += (_, _) => ((SolidColorBrush)face.Background).Color = Blue;
        Update.Click += (_, _) => Pressed?.Invoke();
        AutomationProperties.SetName(Update, ButtonTitle);
        AutomationProperties.SetHelpText(Update, "Restarts into the new version; your canvas comes back as it is");

        Child = new StackPanel { Children = { top, words, Update } };
        // Gives the title and accessible name a generic value before Show is first called.
        Version = "";
    }

    public void Show(string? ready) {
        // IsCurrent is true only when no version is ready.
        IsCurrent = ready == null;
        // This branch sets back every property that the up-to-date branch changes, so Show can
        // switch the card either way any number of times.
        if (ready != null) {
            Version = ready;
            Background = Theme.B(Fill);
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
            title.Foreground = Brushes.White;
            title.FontSize = 13.5;
            words.Text = Words;
            words.Foreground = Theme.B(Color.FromRgb(0xB8, 0xB8, 0xBC));
            glyph.Text = "\uE896";
            glyph.Foreground = new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF));
            Update.Visibility = Visibility.Visible;
        } else {
            // Here the title is set directly rather than through Version, and the card's
            // accessible name gets ", up to date" added to it.
            title.Text = "TormeTec™ " + App.Version;
            AutomationProperties.SetName(this, title.Text + ", up to date");
            Background = Theme.B(Color.FromArgb(0xA8, 0xFF, 0xFF, 0xFF));
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x12, 0x00, 0x00, 0x00));
            title.Foreground = Theme.B(Color.FromRgb(0x1A, 0x1A, 0x1A));
            title.FontSize = 12.5;
            words.Text = "Up to date";
            words.Foreground = Theme.B(Color.FromRgb(0x6B, 0x6B, 0x6B));
            glyph.Text = "\uE73E";
            glyph.Foreground = Theme.B(Color.FromRgb(0x2E, 0xA0, 0x43));
            Update.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// This is false until Show is called.
    /// </summary>
    public bool IsCurrent { get; private set; }

    internal string Title => title.Text;

    public string Version {
        // For example, "2.0" gives "Update to 2.0", and an empty string gives the generic title.
        // The accessible name follows the title so screen readers announce the same text.
        set { title.Text = value.Length == 0 ? "Update TormeTec™" : "Update to " + value;
            AutomationProperties.SetName(this, title.Text); } }
}
