using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TormeTec.App.Canvas;
using TormeTec.Core;
using WinControls = System.Windows.Controls;
using WinInput = System.Windows.Input;
using WinMedia = System.Windows.Media;
using WinWindow = System.Windows.Window;

namespace TormeTec.App.Projects.Shared;

/// <summary>A mention of the user, shown as a small note that fades after a while unless
/// the pointer is on it, and says who wrote it, what for, and which shot; clicking it opens
/// that shot in Projects. Quiet while the app is quieted and while a capture runs.</summary>
internal static partial class MentionToast
{
    public sealed record Card(string Id, string Entry, string Project, string Title,
        string Text, string Name, string Email, string Acct, string Picture);

    private const double Width = 340;
    private static readonly SeenOnce seen = new();
    private static readonly List<(Card Card, WinWindow Window)> shown = new();

    /// <summary>The last fifty mentions that came, newest last, whether shown or not.</summary>
    public static readonly List<Card> Came = new();

    /// <summary>While set, mentions are noted but not shown.</summary>
    public static bool Quiet { get; set; }

    /// <summary>Shows a mention, once per id. False if it was already shown.</summary>
    public static bool Show(Card card)
    {
        // When First reports the id as not new, nothing is recorded, logged or shown, and the
        // caller gets false.
        if (!seen.First(card.Id))
            return false;
        Came.Add(card);
        // Keeps Came at most fifty long by dropping the oldest, so the 51st mention pushes out the
        // first.
        if (Came.Count > 50)
            Came.RemoveAt(0);
        AppLog.Write("projects: a mention shown in the app");
        // A quiet or windowless app still records the mention and returns true, because it was
        // handled even though nothing shows.
        if (Quiet || Capsule.Quiet || System.Windows.Application.Current is null)
            return true;
        WinWindow panel = Panel(card);
        // Starts invisible and is listed before Layout so it is placed with the others before it
        // fades in.
        panel.Opacity = 0;
        shown.Add((card, panel));
        panel.Show();
        Layout();
        panel.BeginAnimation(WinWindow.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
        System.Media.SystemSounds.Asterisk.Play();
        FadeLater(card.Id);
        return true;
    }

    /// <summary>Opens the shot the mention is about in Projects.</summary>
    public static void Open(Card card)
    {
        Close(card.Id);
        OnOpen(card.Entry);
    }

    /// <summary>
    /// The content is detached before the window closes, so the caller gets a live element with no
    /// window parent.
    /// </summary>
    internal static System.Windows.FrameworkElement CardForTest(Card card)
    {
        WinWindow w = Panel(card);
        var content = (System.Windows.FrameworkElement)w.Content;
        w.Content = null;
        w.Close();
        return content;
    }

    public static void ForgetForTest()
    {
        seen.Clear();
        Came.Clear();
    }

    /// <summary>
    /// How long a note waits before fading; the wait restarts while the pointer is on it.
    /// </summary>
    public static readonly TimeSpan Lasting = TimeSpan.FromSeconds(9);

    /// <summary>What opens a clicked mention. Set by the app; opens the shot in Projects.</summary>
    public static Action<string> OnOpen { get; set; } = Sharing.OpenShared;

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);
}
