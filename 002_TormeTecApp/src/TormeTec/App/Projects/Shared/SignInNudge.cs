using System.Windows;
using System.Windows.Threading;
using TormeTec.App.Sync;
using TormeTec.Core;
namespace TormeTec.App.Projects.Shared;

// At most one card at a time. The rules live in SignInNudgeRules where they can be tested;
// this is the window around them.
internal static class SignInNudge
{
    static DispatcherTimer? waiting;
    public static SignInCard? Showing { get; private set; }

    public static Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    internal static void ResetForTest()
    {
        waiting?.Stop();
        waiting = null;
        Showing?.Close();
        Showing = null;
    }

    // The last time the card was shown, as kept in Prefs.
    public static DateTime? LastShown
    {
        get
        {
            if (Prefs.Number("nudge.signIn.lastShown") is { } s) { return DateTime.UnixEpoch.AddSeconds(s); }
            // Older settings only kept a flag: that counts as shown now.
            if (!Prefs.Flag("nudge.signIn.shown", false)) { return null; }
            var stamp = Now();
            Prefs.SetNumber("nudge.signIn.lastShown", (stamp - DateTime.UnixEpoch).TotalSeconds);
            return stamp;
        }
    }

    // Called after every saved capture.
    public static void Captured(Window? over, bool now = false)
    {
        var captures = (int)(Prefs.Number("nudge.signIn.captures") ?? 0) + 1;
        Prefs.SetNumber("nudge.signIn.captures", captures);
        if (Showing is not null || waiting is not null) { return; }
        var client = TormeTec.App.Sync.Syncing.Client;
        if (!SignInNudgeRules.Shows(captures, SignInNudgeRules.IsDue(LastShown, Now()),
            client?.IsSignedIn ?? false, Accounts.Available)) { return; }
        // At once when asked for or under autopilot, where it is made but not put up; otherwise after a short wait.
        var autopilot = Updates.IsAutopilot;
        if (now || autopilot) { Show(over, !autopilot); }
        else { ShowSoon(over, TimeSpan.FromSeconds(1.2)); }
    }

    // Not visible: the card is made but not put up. Visible: it is put up shortly.
    public static void ShowWhenUp(Window? over, bool visible = true)
    {
        if (!visible) { Show(over, false); return; }
        ShowSoon(over, TimeSpan.FromSeconds(0.6));
    }

    // Waits for the window to be visible, for at most thirty seconds.
    static void ShowSoon(Window? over, TimeSpan after)
    {
        var began = DateTime.UtcNow;
        waiting?.Stop();
        waiting = new DispatcherTimer { Interval = after };
        waiting.Tick += (_, _) =>
        {
            if (over?.IsVisible != true && DateTime.UtcNow - began < TimeSpan.FromSeconds(30)) { return; }
            waiting?.Stop();
            waiting = null;
            if (over?.IsVisible == true) { Show(over, true); }
        };
        waiting.Start();
    }

    static void Show(Window? over, bool visible)
    {
        if (Showing is not null) { return; }
        Prefs.SetFlag("nudge.signIn.shown", true);
        Prefs.SetNumber("nudge.signIn.lastShown", (Now() - DateTime.UnixEpoch).TotalSeconds);
        AppLog.Write("nudge: sign-in card shown");
        var card = new SignInCard();
        Showing = card;
        card.Closed += (_, _) => Showing = null;
        if (!visible) { return; }
        if (OwnerWindow.Usable(over) is { } owner)
        {
            var shade = new SignInShade(owner) { Owner = owner };
            // Clicking the shade away from the card is a way out - the same as Escape.
            shade.Clicked += () => card.Close();
            card.Closed += (_, _) => shade.Close();
            shade.Show();
            card.Owner = shade;
        }
        else { card.WindowStartupLocation = WindowStartupLocation.CenterScreen; }
        card.Show();
        card.Activate();
    }
}

// A dim over the window a card belongs to, following it as it moves and resizes. A click on
// the shade, or Escape, is a way out.
internal sealed class SignInShade : Window
{
    readonly Window over;
    bool activating;

    public event Action? Clicked;

    // The dim itself, falling back to a plain scrim where the glass isn't there.
    public bool Blurs { get; }
    public bool IsPurple { get; }
    public static readonly System.Collections.Generic.Dictionary<string, bool> CardsShaded = [];

    // A shade for another card: always the purple one. Which card got which is noted.
    public static SignInShade ForCard(Window owner, string card)
    {
        var w = new SignInShade(owner, true) { Owner = owner };
        CardsShaded[card] = w.IsPurple;
        return w;
    }

    public SignInShade(Window over, bool purple = false)
    {
        this.over = over;
        Title = "TormeTec™";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // Transparent, not none: click-through is per pixel over a transparent window, and a
        // gap in the scrim has to fall through to the window under it.
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        // The purple shade paints its own sky, so only the plain one is blurred.
        Blurs = !purple && ShadeLook.Blurs();
        var scrim = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(Blurs ? (byte)97 : (byte)128, 0, 0, 0)),
            CornerRadius = new CornerRadius(8),   // rounded like the region the glass gets
            Opacity = 0
        };
        if (purple)
        {
            // The project wizard's sky, rebuilt for the shade's own size.
            var sky = new System.Windows.Controls.Grid { ClipToBounds = true };
            scrim.Background = System.Windows.Media.Brushes.Transparent;   // the sky is the colour; don't paint over it
            scrim.Child = sky;
            scrim.SizeChanged += (_, e) =>
            {
                sky.Children.Clear();
                if (e.NewSize.Width < 1 || e.NewSize.Height < 1) { return; }
                sky.Children.Add(Canvas.ProjectWizardView.Sky(true, e.NewSize.Width, e.NewSize.Height));
                // Cut back to the same rounded outline as the scrim.
                sky.Clip = new System.Windows.Media.RectangleGeometry(new Rect(e.NewSize), 8, 8);
            };
            IsPurple = true;
        }
        Content = scrim;
        Loaded += (_, _) => scrim.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));
        SourceInitialized += (_, _) =>
        {
            var me = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            System.Windows.Interop.HwndSource.FromHwnd(me)?.AddHook(Hook);
            if (Blurs) { ShadeLook.BlurBehind(me); }
            Follow();
        };
        over.LocationChanged += Moved;
        over.SizeChanged += Moved;
        over.StateChanged += Moved;
        Closed += (_, _) =>
        {
            over.LocationChanged -= Moved;
            over.SizeChanged -= Moved;
            over.StateChanged -= Moved;
        };
        MouseLeftButtonUp += (_, _) => Release(activating);
        MouseRightButtonUp += (_, _) => Release(activating);
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Clicked?.Invoke(); } };
    }

    void Moved(object? sender, EventArgs e) => Follow();

    void Follow()
    {
        var me = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var win = new System.Windows.Interop.WindowInteropHelper(over).Handle;
        if (me == IntPtr.Zero || win == IntPtr.Zero) { return; }
        // The window's visible frame, or its plain rect where that can't be had.
        if (Native.Win32.DwmGetWindowAttribute(win, Native.Win32.DWMWA_EXTENDED_FRAME_BOUNDS, out var frame,
            System.Runtime.InteropServices.Marshal.SizeOf<Native.Win32.RECT>()) != 0
            && !Native.Win32.GetWindowRect(win, out frame)) { return; }
        Native.Win32.SetWindowPos(me, IntPtr.Zero, frame.Left, frame.Top,
            frame.Width, frame.Height, Native.Win32.SWP_NOACTIVATE | Native.Win32.SWP_NOZORDER);
        // The glass is cut to rounded corners.
        if (Blurs)
        {
            ShadeLook.Round(me, frame.Width, frame.Height,
                System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
        }
    }

    nint Hook(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        // Taken as the click begins: whether it brings the app forward from another one.
        if (msg == Native.Win32.WM_MOUSEACTIVATE) { activating = !OursInFront(); }
        return IntPtr.Zero;
    }

    // Whether the window in front belongs to this process.
    static bool OursInFront()
    {
        var fore = Native.Win32.GetForegroundWindow();
        if (fore == IntPtr.Zero) { return false; }
        Native.Win32.GetWindowThreadProcessId(fore, out var pid);
        return pid == (uint)Environment.ProcessId;
    }

    // A click on the shade is the way out, unless that click only brought the app forward.
    public bool Release(bool broughtForward)
    {
        activating = false;
        if (broughtForward) { return false; }
        Clicked?.Invoke();
        return true;
    }
}

// The blur and the rounded region behind the shade.
internal static class ShadeLook
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern int SetWindowCompositionAttribute(nint hwnd, ref CompositionData data);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    static extern bool DeleteObject(nint obj);

    public static bool Blurs()
    {
        if (SystemParameters.HighContrast) { return false; }
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("EnableTransparency") is not int v || v != 0;
        }
        catch (Exception) { return true; }
    }

    public static void BlurBehind(nint hwnd)
    {
        var accent = new AccentPolicy { State = Accent.BlurBehind };
        var size = System.Runtime.InteropServices.Marshal.SizeOf<AccentPolicy>();
        var ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
        try
        {
            System.Runtime.InteropServices.Marshal.StructureToPtr(accent, ptr, false);
            var data = new CompositionData { Attribute = 19, Data = ptr, Size = size };
            SetWindowCompositionAttribute(hwnd, ref data);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { /* no blur: the plain scrim stays */ }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr); }
    }

    public static void Round(nint hwnd, int width, int height, double scale)
    {
        var r = (int)Math.Round(8d * 2 * scale);
        int cx = width + 1, cy = height + 1;
        var region = CreateRoundRectRgn(0, 0, cx, cy, r, r);
        if (region == IntPtr.Zero) { return; }
        if (SetWindowRgn(hwnd, region, true) == 0) { DeleteObject(region); }
    }

    struct AccentPolicy { public Accent State; public int Flags, Gradient, Animation; }
    struct CompositionData { public int Attribute; public nint Data; public int Size; }
    enum Accent { BlurBehind = 3 }
}
