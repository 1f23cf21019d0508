using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace TormeTec.App;

/// <summary>
/// What shared projects ask of the app itself: how long the person has been away from the
/// keyboard and the pointer, and a notice in Windows' own notifications for what happened in a
/// project while nobody was looking.
/// </summary>
public partial class App
{
    /// <summary>The name Windows files this app's notifications under when it runs without a package.</summary>
    const string NotifierId = "TormeTec.Notices";

    [StructLayout(LayoutKind.Sequential)]
    struct LastInput
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInput info);

    /// <summary>How long since the last key press or pointer move anywhere in this session; zero when Windows won't say.</summary>
    public static TimeSpan IdleTime()
    {
        var info = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
    }

    static bool notifierNamed;

    /// <summary>
    /// A notice in Windows' notifications: the title over the text, and a click on it runs
    /// <paramref name="open"/> on the app's own thread. The self-checks only write it down.
    /// </summary>
    public static void Notify(string title, string text, Action open)
    {
        if (Updates.IsAutopilot)
        {
            AppLog.Write("notices: one told (not shown under autopilot)");
            return;
        }
        try
        {
            var xml = new XmlDocument();
            var toast = xml.CreateElement("toast");
            var visual = xml.CreateElement("visual");
            var binding = xml.CreateElement("binding");
            binding.SetAttribute("template", "ToastGeneric");
            foreach (var line in new[] { title, text })
            {
                var words = xml.CreateElement("text");
                words.InnerText = line;
                binding.AppendChild(words);
            }
            visual.AppendChild(binding);
            toast.AppendChild(visual);
            xml.AppendChild(toast);
            var notice = new ToastNotification(xml);
            notice.Activated += (_, _) => Current?.Dispatcher.BeginInvoke(open);
            Notifier().Show(notice);
            AppLog.Write("notices: one shown in Windows");
        }
        catch (Exception e) when (e is COMException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            // Notifications switched off or missing on this Windows: the notice is still in the rail.
            AppLog.Write($"notices: Windows did not take one ({e.GetType().Name})");
        }
    }

    /// <summary>Windows' notifier for this app: its package's, or the name this app gave itself.</summary>
    static ToastNotifier Notifier()
    {
        if (Packaged.IsPackaged) return ToastNotificationManager.CreateToastNotifier();
        if (!notifierNamed)
        {
            // An app without a package is known to the notifications by a name written under the user's classes.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + NotifierId);
            key.SetValue("DisplayName", "TormeTec™");
            notifierNamed = true;
        }
        return ToastNotificationManager.CreateToastNotifier(NotifierId);
    }
}
