using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;
using TormeTec.App.Talk;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// Talk's settings as Settings changes them: each kept in the preferences, and the Talk rows under
/// the switch told what talk can do on this PC.
/// </summary>
public partial class App
{
    static (WeakReference<TextBlock> Explain, WeakReference<Panel> Details)? talkRows;
    static string? talkEngineProblem;
    static bool talkEngineTried;

    /// <summary>Talk to annotate is on: the canvas's microphone and the key held in it listen.</summary>
    public static bool TalkEnabled
    {
        get => Prefs.TalkEnabled;
        set
        {
            Prefs.TalkEnabled = value;
            AppLog.Write("talk: " + (value ? "on" : "off"));
            ShowTalkAvailability();
        }
    }

    /// <summary>The key held to talk; a hold under way keeps its own until it is let go.</summary>
    public static TalkKey TalkKey
    {
        get => Prefs.TalkKey;
        set
        {
            Prefs.TalkKey = value;
            AppLog.Write("talk: key " + TalkKeys.Name(value));
            ShowTalkAvailability();
        }
    }

    /// <summary>The language spoken, as Whisper's code; empty for the automatic choice.</summary>
    public static string TalkLanguage
    {
        get => Prefs.TalkLanguage;
        set
        {
            Prefs.TalkLanguage = value;
            AppLog.Write("talk: language " + (value.Length == 0 ? "automatic" : TalkLanguages.NameOf(value)));
        }
    }

    /// <summary>The speech model talk loads; the next press listens with it.</summary>
    public static TalkModel TalkModel
    {
        get => Prefs.TalkModel;
        set
        {
            Prefs.TalkModel = value;
            AppLog.Write("talk: model " + value.Id + (SpeechModel.IsPresent(value) ? "" : " (not downloaded)"));
        }
    }

    /// <summary>
    /// Puts under Settings' Talk switch what talk can do on this PC, and keeps <paramref name="details"/>
    /// shown while talk is on; both follow the switch and the key from then on.
    /// </summary>
    public static void TalkAvailability(TextBlock explain, Panel details)
    {
        talkRows = (new(explain), new(details));
        ShowTalkAvailability();
    }

    /// <summary>Brings the Talk rows Settings shows up to date, if they are still shown.</summary>
    static void ShowTalkAvailability()
    {
        if (talkRows is not var (e, d) || !e.TryGetTarget(out var explain) || !d.TryGetTarget(out var details))
            return;
        bool on = Prefs.TalkEnabled;
        details.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        explain.Text = !on
            ? "Off: the canvas's microphone and " + TalkKeys.Name(Prefs.TalkKey) + " do nothing."
            : TalkUnavailable() ?? "Hold " + TalkKeys.Name(Prefs.TalkKey) + " on the canvas and speak: " +
              "the words become a comment where you point.";
    }

    /// <summary>Why talk cannot listen on this PC, or null when it can.</summary>
    static string? TalkUnavailable()
    {
        try
        {
            if (WaveInEvent.DeviceCount == 0)
                return new TalkProblem(TalkProblem.Kinds.NoMicrophone).Message(Prefs.TalkKey);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return "Could not ask Windows for a microphone: " + ex.Message;
        }
        // The engine loads once a run; whether it did is the answer from then on.
        if (!talkEngineTried)
        {
            talkEngineTried = true;
            if (WhisperNative.TryLoad() is { } why)
            {
                AppLog.Write("talk: " + why);
                talkEngineProblem = WhisperNative.Problem();
            }
        }
        return talkEngineProblem;
    }
}
