using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.App.Canvas;
using TormeTec.App.Capture;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using SkiaSharp;
using static TormeTec.App.Native.Win32;

namespace TormeTec.App.Sync;

/// <summary>
/// Autopilot checks for Microsoft sign-in: with no client id in the self-check or the build, the Microsoft way to sign in is not
/// offered anywhere and Google's is the only one; with a client id, the menu, the sign-in card, the account card, a failed sign-in
/// and the loopback sign-in itself all speak for Microsoft.
/// </summary>
internal static class MicrosoftChecks
{
    /// <summary>
    /// Setting this as the override is all it takes to turn Microsoft on. The URL built with it is
    /// only parsed, and the one request made goes to the loopback receiver.
    /// </summary>
    private const string StandInId = "00000000-0000-4000-8000-00000000c0de";

    /// <summary>
    /// The seed gives each window its own demo picture. The caller owns the window and has to close
    /// it; Run does so in its finally.
    /// </summary>
    private static CanvasWindow Window(int seed)
    {
        var (markup, images) = CaptureSession.Document(
            new FrozenScreen(new RECT { Left = 0, Top = 0, Right = 1200, Bottom = 800 }, 1, DemoImage.Make(1200, 800, seed), "microsoft"),
            new SKRectI(200, 150, 1000, 650));
        var controller = new CanvasController(markup, images) { Visible = new Rct(0, 0, 1400, 900) };
        return new CanvasWindow(controller, markup.Shots[0].Rect, 1, null);
    }

    /// <summary>
    /// Off runs before On because On sets the Microsoft override that Off needs to be null. The
    /// finally puts back every override and test hook whatever failed, so later checks see the app
    /// as it was. Only the listed exception types become a failing check; any other still leaves
    /// Run, after the finally.
    /// </summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        var windows = new List<CanvasWindow>();
        try
        {
            HistoryIdsPart(check, folder);
            Off(check, windows);
            On(check, folder, windows);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or HttpRequestException or NullReferenceException or ArgumentException)
        {
            // Checks after the throw never report, so this one stands for all of them.
            check($"microsoft: the checks ran to the end ({e.GetType().Name}: {e.Message})", () => false);
        }
        finally
        {
            foreach (var w in windows) w.Close();
            SignInChooser.Open?.SetValue(ContextMenu.IsOpenProperty, false);
            MicrosoftSignIn.ClientOverride = null;
            GoogleSignIn.ClientOverride = null;
            Accounts.AddForTest = null;
            Alert.Answer = null;
        }
    }

    /// <summary>
    /// Back to back, every id that says when a screenshot was taken has to be a different one - the same-second ids are the ones that
    /// would have stood side by side in History.
    /// </summary>
    private static void HistoryIdsPart(Action<string, Func<bool>> check, string folder)
    {
        var second = new DateTime(2026, 11, 26, 23, 12, 9);
        // Each id is the 16-character date-and-second prefix plus 4 more characters, 20 in all.
        var many = Enumerable.Range(0, 400).Select(_ => Recents.NewId(second)).ToList();
        check($"history ids: 400 in the same second never repeat ({many.Distinct().Count()} different)",
            () => many.Distinct().Count() == 400 && many.All(i => i.StartsWith("20261126-231209-", StringComparison.Ordinal) && i.Length == 20));

        // AAAA twice makes the second draw repeat an id already given, and BBBB is refused by the
        // test below, so the second Next draws three times and lands on CCCC. A fifth draw would
        // empty the queue and throw, which Run reports as a failure.
        var letters = new Queue<string>(["AAAA", "AAAA", "BBBB", "CCCC"]);
        var ids = new HistoryIds(letters.Dequeue);
        var first = ids.Next(second, _ => false);
        var next = ids.Next(second, id => id.EndsWith("-BBBB", StringComparison.Ordinal));
        check($"history ids: one given before, or with a folder, is skipped ({first}, then {next})",
            () => first == "20261126-231209-AAAA" && next == "20261126-231209-CCCC");
    }

    private static void Off(Action<string, Func<bool>> check, List<CanvasWindow> windows)
    {
        // A Google client in the self-check and no Microsoft one, so Microsoft cannot be on.
        GoogleSignIn.ClientOverride = new GoogleClient(
            "000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com", "check");
        // Set to null here too, so Off does not depend on what ran before it.
        MicrosoftSignIn.ClientOverride = null;
        check("microsoft: no client id in the self-check or the build, so it is hidden", () =>
            !Accounts.MicrosoftAvailable && MicrosoftSignIn.ClientId is null);

        SignInProvider? picked = null;
        // The Border is only an anchor for a menu. With Microsoft off, the callback runs at once
        // with Google and no menu is left open.
        SignInChooser.Choose(new Border(), p => picked = p);
        check("microsoft off: pressing sign-in goes straight to Google, no menu",
            () => picked is SignInProvider.Google && SignInChooser.Open is null);

        // The sign-in card says Sign in with Google alone.
        var card = new SignInCard();
        var lines = card.Lines();
        card.Close();
        check($"microsoft off: the sign-in card is Google's alone ({string.Join(" | ", lines)})", () =>
            lines.Contains("Sign in with Google to back up every screenshot, open them from any computer, and work on them with others.") &&
            lines.Contains("Sign in with Google") && !lines.Contains("Sign in with Microsoft"));

        // And the account card says Sign in with Google (not Sign in to sync).
        if (Syncing.Client?.IsSignedIn == true) return;
        // Reached only when signed out. A signed-in client shows its account on the card, so this
        // check is skipped, not failed.
        var win = Window(31);
        windows.Add(win);
        win.Projects.SetExpanded(true);
        var text = win.AccountCardLinesForTest();
        check($"microsoft off: the account card still says Sign in with Google ({string.Join(" | ", text)})", () =>
            text.Contains("Sign in with Google") && !text.Contains("Sign in to sync"));
    }

    private static void On(Action<string, Func<bool>> check, string folder, List<CanvasWindow> windows)
    {
        MicrosoftSignIn.ClientOverride = StandInId;
        check("microsoft on: with a client id it is offered", () => Accounts.MicrosoftAvailable);

        // The menu, with Google then Microsoft each with its mark.
        var menu = SignInChooser.Menu(_ => { });
        var titles = SignInChooser.Titles(menu);
        // A mark counts only if the item's icon is an Image with a source, so a missing picture
        // brings the count below 2.
        var marks = ((ItemsControl)menu).Items.OfType<MenuItem>().Count(i => i.Icon is Image im && im.Source is not null);
        check($"microsoft on: the menu offers Google then Microsoft, each with its mark ({string.Join(", ", titles)}; {marks} marks)",
            () => titles.SequenceEqual(["Sign in with Google", "Sign in with Microsoft"]) && marks == 2);

        // Choosing Microsoft in it is what the chooser hands back.
        SignInProvider? chose = null;
        // A second menu, so that clicking its last item goes through the callback. That item is
        // Microsoft, by the order checked above.
        var onMenu = SignInChooser.Menu(p => chose = p);
        ((ItemsControl)onMenu).Items.OfType<MenuItem>().Last().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        check("microsoft on: choosing Microsoft in the menu signs in with Microsoft", () => chose is SignInProvider.Microsoft);

        // The picture is of the first menu. A failed save is only logged and fails no check.
        SaveMenu(menu, Path.Combine(folder, "15b-signin-menu.png"));

        // The sign-in card, by itself so it is legible: Google's button first, Microsoft's under it.
        var signIn = new SignInCard();
        var lines = signIn.Lines();
        check($"microsoft on: the sign-in card's words and two sign-in buttons ({string.Join(" | ", lines)})", () =>
            lines.SequenceEqual(["Back up, sync and collaborate",
                "Sign in to back up every screenshot, open them from any computer, and work on them with others.",
                "Only you see your screenshots until you share them. You can sign in any time from Settings.",
                "Sign in with Google", "Sign in with Microsoft", "Not now"]));
        SaveCard(signIn, Path.Combine(folder, "15a-signin-card-microsoft.png"));
        signIn.Close();

        // And once signed out, the account card says Sign in to sync.
        if (Syncing.Client?.IsSignedIn is not true)
        {
            var win = Window(32);
            windows.Add(win);
            win.Projects.SetExpanded(true);
            var text = win.AccountCardLinesForTest();
            // No ellipsis means no line of the card was cut short.
            check($"microsoft on: the account card says Sign in to sync ({string.Join(" | ", text)})", () =>
                text.Contains("Sign in to sync") && !text.Contains("Sign in with Google") &&
                !text.Any(t => t.Contains('…')));
        }

        // A failed sign-in says so in Microsoft's name:
        // a cancelled one says nothing.
        Alert.Answer = (_, _) => (0, "");
        // Cleared so only the alerts from the two connects below are compared. The Alert.Answer
        // above answers them without anyone pressing a button.
        Alert.Asked.Clear();
        SignInProvider? asked = null;
        // The failure type is Google's even for Microsoft. The alert still has to name Microsoft,
        // and that is what is checked.
        Accounts.AddForTest = p => { asked = p; throw new GoogleSignIn.Failure("AADSTS50011: the redirect URI does not match"); };
        var failed = Accounts.Connect(null, SignInProvider.Microsoft).GetAwaiter().GetResult();
        // A cancelled failure must raise no alert, so Asked ends with only the one entry from the
        // failed connect.
        Accounts.AddForTest = _ => throw new GoogleSignIn.Failure("Sign-in was cancelled.", cancelled: true);
        var cancelled = Accounts.Connect(null, SignInProvider.Microsoft).GetAwaiter().GetResult();
        check($"microsoft on: a failed sign-in says so in Microsoft's name; cancelling says nothing ({string.Join(" / ", Alert.Asked)})", () =>
            !failed && !cancelled && asked is SignInProvider.Microsoft &&
            Alert.Asked.SequenceEqual(["Couldn’t connect with Microsoft [OK]"]));

        // The sign-in itself, against a stand-in that hands the loopback address back the way Microsoft does - the page comes from the
        // loopback address, the state is what was sent, and the common endpoint with PKCE is what goes to the browser.
        Task.Run(async () =>
        {
            // The body runs on the thread pool, so blocking on it from the calling thread cannot
            // deadlock against a UI synchronization context.
            using var receiver = new LoopbackReceiver();
            var state = GoogleAuth.NewState();
            // The verifier is not kept: no code is exchanged here, and only the URL and the
            // callback are checked.
            var url = MicrosoftAuth.AuthUrl(MicrosoftSignIn.ClientId!, receiver.Redirect,
                GoogleAuth.Challenge(GoogleAuth.NewVerifier()), state, GoogleAuth.NewState());
            // One token bounds both the wait and the request, so a lost callback ends the check
            // after 10 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The wait starts before the request is sent and is awaited after it.
            var waiting = receiver.Wait(state, cts.Token);
            using var http = new HttpClient();
            // The state goes back exactly as issued; the receiver matches it against the one given
            // to Wait.
            var page = await http.GetStringAsync($"{receiver.Redirect}?code=M.C5_check&state={Uri.EscapeDataString(state)}", cts.Token);
            var got = await waiting;
            check($"microsoft: the common endpoint with PKCE and the loopback address ({new Uri(url).Host}{new Uri(url).AbsolutePath})", () =>
                url.StartsWith("https://login.microsoftonline.com/common/oauth2/v2.0/authorize?", StringComparison.Ordinal) &&
                url.Contains("code_challenge_method=S256") && url.Contains(Uri.EscapeDataString(receiver.Redirect)) && url.Contains("response_mode=query"));
            check("microsoft: its answer is caught on the loopback port and the browser told to go back",
                () => got is GoogleAuth.Callback.Code c && c.Value == "M.C5_check" && page.Contains("go back to TormeTec™"));
        }).GetAwaiter().GetResult();

        // What is handed back says the provider is Microsoft.
        var body = GoogleAuth.LoginBody("id.token.check", Syncing.MacId, Syncing.MachineName, Syncing.MachineModel, SignInProvider.Microsoft);
        check("microsoft: tormetec.app is told the token is Microsoft's (bssync.mjs provider)",
            () => (string?)body["provider"] == "microsoft");
    }

    private static void SaveCard(SignInCard card, string path)
    {
        if (card.Content is not FrameworkElement panel) return;
        // The width is fixed at 400 so the text wraps as it would in the card; the height is open
        // so the card takes all it needs.
        panel.Measure(new Size(400, double.PositiveInfinity));
        panel.Arrange(new Rect(panel.DesiredSize));
        Save(panel, panel.DesiredSize, path, Color.FromRgb(0x80, 0x80, 0x80));
    }

    private static void SaveMenu(ContextMenu menu, string path)
    {
        if (StripMenu.Card(menu) is not { } panel) return;
        // Unbounded both ways, so the menu takes its natural size.
        panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        panel.Arrange(new Rect(panel.DesiredSize));
        Save(panel, panel.DesiredSize, path, Colors.White);
    }

    private static void Save(FrameworkElement e, Size size, string path, Color plate)
    {
        try
        {
            // At least 1, so an element that measured to nothing still gives a bitmap;
            // RenderTargetBitmap refuses a zero size.
            var w = Math.Max(1, size.Width);
            var h = Math.Max(1, size.Height);
            // 192 dpi is twice 96, so the picture has two pixels per unit: a 400-wide card comes
            // out 800 pixels wide.
            var bitmap = new RenderTargetBitmap((int)(w * 2), (int)(h * 2), 192, 192, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            // The bitmap starts transparent, so the plate is drawn first and the element over it.
            using (var dc = visual.RenderOpen()) dc.DrawRectangle(new SolidColorBrush(plate), null, new Rect(0, 0, w, h));
            bitmap.Render(visual);
            bitmap.Render(e);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using var stream = File.Create(path);
            encoder.Save(stream);
        }
        // The picture is only for looking at after the run.
        catch (Exception e2) when (e2 is InvalidOperationException or IOException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            AppLog.Write($"microsoft checks: picture not saved ({e2.Message})");
        }
    }
}
