using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using TormeTec.Core;

namespace TormeTec.App.Share;

/// <summary>
/// The Share section of the sidebar: a switch that turns the public link on or off, the link
/// itself, a copy button and a status line, with a spinner in the header while the shot uploads.
/// </summary>
internal sealed class ShareCard : Border
{
    public const string Title = "Share link";
    public const string CopyTitle = "Copy link";
    public const string CopiedTitle = "Copied";

    private const double Gap = 8;
    private const double PillHeight = 26;

    /// <summary>Raised when the reader flips the switch, with the new state.</summary>
    public event Action<bool>? Toggled;

    public event Action? CopyClicked;

    /// <summary>Raised when the link text is clicked while the link is live.</summary>
    public event Action? OpenClicked;

    private readonly MacSwitch toggle = new()
    {
        ToolTip = "Share link on or off"
    };
    private readonly TextBlock icon = new()
    {
        Text = "\uE71B", FontFamily = Theme.Icons, FontSize = 16,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock title = new()
    {
        Text = Title, FontFamily = Theme.Ui, FontSize = 13,
        FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock linkText = new()
    {
        TextWrapping = TextWrapping.Wrap, FontFamily = Theme.Ui, FontSize = 12.5,
        FontWeight = FontWeights.Medium, Cursor = Cursors.Hand,
        Margin = new Thickness(0, 8, 0, 0),
    };
    private readonly Button copy = new()
    {
        Height = PillHeight, HorizontalAlignment = HorizontalAlignment.Left,
        FocusVisualStyle = KeyboardReach.Ring(13),
        Margin = new Thickness(0, 8, 0, 0), Cursor = Cursors.Hand,
        BorderThickness = new Thickness(0.75), Padding = new Thickness(10, 0, 12, 0)
    };
    private readonly TextBlock copyIcon = new() { FontFamily = Theme.Icons, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBlock copyLabel = new() { FontFamily = Theme.Ui, FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };

    // The loading ring that takes the header icon's place while an upload is under way.
    private readonly System.Windows.Shapes.Path spinner = new()
    {
        Width = 12, Height = 12, Stretch = Stretch.None, StrokeThickness = 1.6,
        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        Data = Geometry.Parse("M 6,1 A 5,5 0 1 1 1,6"),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(),
        Visibility = Visibility.Collapsed,
    };
    private readonly System.Windows.Shapes.Ellipse dot = new() { Width = 7, Height = 7, Margin = new Thickness(0, 5, 5, 0), VerticalAlignment = VerticalAlignment.Top };
    private readonly TextBlock statusText = new() { TextWrapping = TextWrapping.Wrap, FontFamily = Theme.Ui, FontSize = 11.5 };
    private readonly Grid line;
    private readonly DispatcherTimer copiedTimer = new() { Interval = TimeSpan.FromSeconds(1.6) };
    private Theme theme = Theme.Current;
    private bool quiet, copied;
    private ShareLink? link;
    private ShareUploader.State? state;
    /// <summary>The card's switch, for tests.</summary>
    internal MacSwitch SwitchForTest => toggle;
    /// <summary>The loading spinner and its icon, for a test to know which of the two holds the header slot.</summary>
    internal bool SpinnerShownForTest => spinner.Visibility == Visibility.Visible && icon.Visibility != Visibility.Visible;
    /// <summary>Whether the status line under the pill is shown, for tests.</summary>
    internal bool StatusLineShownForTest => line.Visibility == Visibility.Visible;

    public ShareCard()
    {
        Padding = new Thickness(12);

        // Icon, title and switch in three columns.
        var head = new Grid();
        // A 30pt column around the 22pt icon slot leaves room before the title.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon and the spinner share one 22pt slot, so swapping them never moves the row.
        var iconSlot = new Grid
        {
            Width = 22, Height = 22, HorizontalAlignment = HorizontalAlignment.Left,
            Children = { icon, spinner }
        };
        head.Children.Add(iconSlot);
        Grid.SetColumn(title, 1);
        head.Children.Add(title);
        toggle.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(toggle, 2);
        head.Children.Add(toggle);
        SwitchHead.Fit(head, title, toggle);

        toggle.Checked += (_, _) => { if (!quiet) Toggled?.Invoke(true); };
        toggle.Unchecked += (_, _) => { if (!quiet) Toggled?.Invoke(false); };
        AutomationProperties.SetName(toggle, "Share link on or off");

        copy.Template = Sidebar.PillTemplate(13);
        copy.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Children = { copyIcon, copyLabel }
        };
        // The pill's background is set here rather than by template triggers, so hover changes
        // need a refresh.
        copy.MouseEnter += (_, _) => Refresh();
        copy.MouseLeave += (_, _) => Refresh();
        copy.Click += (_, _) => ClickCopy();
        AutomationProperties.SetName(copy, CopyTitle);

        line = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.Children.Add(dot);
        Grid.SetColumn(statusText, 1);
        line.Children.Add(statusText);

        Child = new StackPanel { Children = { head, linkText, copy, line } };

        // Clicking the link text, or pressing it from the keyboard, opens the link.
        linkText.MouseLeftButtonUp += (_, _) => ClickLink();
        KeyboardReach.Press(linkText, ClickLink, "Open the link", 4);

        // Stopping inside Tick makes the timer fire once, so "Copied" reverts after 1.6 seconds.
        copiedTimer.Tick += (_, _) => { copiedTimer.Stop(); copied = false; Refresh(); };
        // Unsubscribed while off screen so the uploader doesn't hold on to the card; Loaded
        // subscribes again without doubling up.
        Shares.Uploader.StateChanged += UploadStateChanged;
        Unloaded += (_, _) => Shares.Uploader.StateChanged -= UploadStateChanged;
        // The constructor has already subscribed, so removing first is what keeps the first Loaded
        // from adding a second handler.
        Loaded += (_, _) => { Shares.Uploader.StateChanged -= UploadStateChanged; Shares.Uploader.StateChanged += UploadStateChanged; };

        Refresh();
    }

    /// <summary>
    /// Hands the theme to the switch, then rebuilds every brush from it.
    /// </summary>
    public void Apply(Theme t) { theme = t; toggle.Apply(t); Refresh(); }

    /// <summary>Shows the spinning ring in place of the icon, or stops it and brings the icon back.</summary>
    private void Spin(bool on)
    {
        var t = (RotateTransform)spinner.RenderTransform;
        // Returns early when nothing changes, so repeated refreshes don't restart the spin from 0
        // degrees. Passing null below removes the running animation.
        if (on == (spinner.Visibility == Visibility.Visible)) return;
        spinner.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the icon in the slot while the spinner covers it.
        icon.Visibility = on ? Visibility.Hidden : Visibility.Visible;
        t.BeginAnimation(RotateTransform.AngleProperty, on
            ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }

    private void UploadStateChanged(string id, ShareUploader.State s)
    {
        // Updates for other screenshots are ignored.
        if (id != link?.Id) return;
        state = s;
        Refresh();
    }

    /// <summary>The link of the screenshot shown, or null when there is none.</summary>
    public ShareLink? Link
    {
        get => link;
        set
        {
            // An equal link keeps its current upload state instead of re-reading it from the
            // uploader.
            if (value == link) return;
            link = value;
            // An off link reads as off; an on one takes the uploader's current state.
            state = link is null ? null : link.On ? Shares.Uploader.StateOf(link.Id) : ShareUploader.State.Off;
            Refresh();
        }
    }
    /// <summary>
    /// An indeterminate switch counts as off.
    /// </summary>
    public bool IsOn => toggle.IsChecked ?? false;
    /// <summary>
    /// False when there is no link, and when the link is turned off. Both copying and opening the
    /// link depend on it.
    /// </summary>
    public bool CopyEnabled => link?.On ?? false;
    /// <summary>"Copied" for a moment after copying, otherwise "Copy link".</summary>
    public string ShownCopyTitle => copied ? CopiedTitle : CopyTitle;
    /// <summary>The link text as shown.</summary>
    public string LinkShown => linkText.Text;
    /// <summary>The line under the pill; empty when there is no link.</summary>
    public string Status => link is null ? ""
        : !link.On ? "Off. Anyone who opens the link is told it is turned off."
        : state switch
        {
            ShareUploader.State.Live => "Live. Anyone with the link can see this screenshot.",
            ShareUploader.State.Failed => "Not uploaded yet. Trying again.",
            ShareUploader.State.Off => "Off. Anyone who opens the link is told it is turned off.",
            ShareUploader.State.Later => "The link will be ready shortly",
            _ => "Uploading. The link already works.",
        };

    /// <summary>Flips the switch; the view's chord routes here so both paths agree.</summary>
    public void ClickToggle() { toggle.IsChecked = !IsOn; }
    /// <summary>Copy only fires when there's a live link; the view's chord routes here so both paths agree.</summary>
    public void ClickCopy() { if (CopyEnabled) CopyClicked?.Invoke(); }
    /// <summary>Same gate as copy: only live links open.</summary>
    public void ClickLink() { if (CopyEnabled) OpenClicked?.Invoke(); }
    /// <summary>Shows "Copied" on the pill for a moment.</summary>
    public void FlashCopied() { copied = true; copiedTimer.Stop(); copiedTimer.Start(); Refresh(); }

    private void Refresh()
    {
        // Setting IsChecked below raises Checked or Unchecked, which would echo back through
        // Toggled as if the reader had flipped the switch. The flag keeps this sync silent.
        quiet = true;
        // With no link the switch shows on but is disabled on the next line. It only reflects a
        // link once there is one.
        toggle.IsChecked = link?.On ?? true;
        quiet = false;
        toggle.IsEnabled = !(link is null);
        bool on = link?.On ?? true;
        SidebarLook.Card(this, theme, false);
        icon.Foreground = title.Foreground = Theme.B(theme.Label);
        // A zero-width space after "/s/" gives wrapping a break point inside the long link. With
        // no link the text is empty, and the next line collapses it.
        linkText.Text = (link?.Shown ?? "").Replace("/s/", "/s/\u200B");
        linkText.Visibility = linkText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // An off link is drawn struck through in the tertiary colour with an arrow cursor. With no
        // link, "on" is true, but the text is empty and collapsed.
        linkText.Foreground = Theme.B(on ? theme.Accent : theme.Tertiary);
        linkText.TextDecorations = on ? null : TextDecorations.Strikethrough;
        linkText.Cursor = on ? Cursors.Hand : Cursors.Arrow;

        // Hover only counts while copy is enabled, so a disabled pill never lights up.
        bool can = CopyEnabled, hover = can && copy.IsMouseOver;
        copy.IsEnabled = can;
        // Alpha runs copied 46 over the Done colour. In dark mode it is white at 51 hovered, 36
        // enabled and 18 disabled. In light mode it is white at 255, 230 and 128.
        copy.Background = Theme.B(copied ? Color.FromArgb(46, theme.Done.R, theme.Done.G, theme.Done.B)
            : theme.Dark ? Color.FromArgb(can ? hover ? (byte)51 : (byte)36 : (byte)18, 255, 255, 255)
            : Color.FromArgb(can ? hover ? (byte)255 : (byte)230 : (byte)128, 255, 255, 255));
        copy.BorderBrush = Theme.B(theme.Dark
            ? Color.FromArgb(can ? (byte)51 : (byte)26, 255, 255, 255)
            : Color.FromArgb(can ? (byte)36 : (byte)18, 0, 0, 0));
        var fg = Theme.B(copied ? theme.Done : can ? theme.Label : theme.Tertiary);
        copyIcon.Text = copied ? "\uE73E" : "\uE8C8";
        copyIcon.Foreground = copyLabel.Foreground = fg;
        copyLabel.Text = ShownCopyTitle;

        // An off link always reads as Off, whatever state was last stored, so a stale uploader
        // state never colours the dot.
        var s = link?.On == false ? ShareUploader.State.Off : state;
        dot.Fill = Theme.B(s switch
        {
            ShareUploader.State.Live => theme.Done,
            ShareUploader.State.Failed => Color.FromRgb(255, 59, 48),
            ShareUploader.State.Off => theme.Tertiary,
            _ => Color.FromRgb(255, 149, 0),
        });
        statusText.Text = Status;

        spinner.Stroke = Theme.B(theme.Label);
        Spin(Uploading);
        // While uploading, the spinner in the header stands in for the status line. The line is
        // hidden then, and also when there is no link.
        line.Visibility = Status.Length == 0 || Uploading ? Visibility.Collapsed : Visibility.Visible;
        statusText.Foreground = Theme.B(theme.Secondary);
    }

    /// <summary>True while the link is on and the upload hasn't settled into a known state; the spinner shows then.</summary>
    public bool Uploading => link?.On == true && state is not (ShareUploader.State.Live or ShareUploader.State.Failed or ShareUploader.State.Off or ShareUploader.State.Later);
}
