using System.Windows;
using System.Windows.Controls;
using TormeTec.App.Talk;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// Settings' speech model row: what the chosen model's state is, and the one button that downloads
/// it, stops the download, or removes it from this PC.
/// </summary>
internal static class SpeechModelSettings
{
    static WeakReference<TextBlock>? shownState;
    static WeakReference<Button>? shownButton;
    static string? removeProblem;

    /// <summary>The button's click: download the chosen model, stop its download, or remove it.</summary>
    public static void Get()
    {
        var model = Prefs.TalkModel;
        removeProblem = null;
        if (SpeechModel.Downloading == model)
        {
            SpeechModel.Cancel();
        }
        else if (SpeechModel.IsPresent(model))
        {
            try
            {
                File.Delete(SpeechModel.PathOf(model));
                AppLog.Write($"talk: {model.File} removed");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                removeProblem = "Could not remove it: " + e.Message;
            }
        }
        else
        {
            _ = SpeechModel.Download(model);
        }
        if (shownState?.TryGetTarget(out var state) == true && shownButton?.TryGetTarget(out var get) == true)
            Refresh(state, get);
    }

    /// <summary>
    /// Says where the chosen model stands and names the button for what it will do. Safe from any
    /// thread: <see cref="SpeechModel.Changed"/> calls it from the download's.
    /// </summary>
    public static void Refresh(TextBlock state, Button get)
    {
        if (!get.Dispatcher.CheckAccess())
        {
            get.Dispatcher.BeginInvoke(() => Refresh(state, get));
            return;
        }
        shownState = new(state);
        shownButton = new(get);
        var model = Prefs.TalkModel;
        if (SpeechModel.Downloading == model)
        {
            state.Text = $"Getting it from Hugging Face… {(int)(SpeechModel.Progress * 100)}% of {model.SizeText}";
            get.Content = "Stop";
        }
        else if (SpeechModel.IsPresent(model))
        {
            state.Text = removeProblem ?? $"On this PC ({model.SizeText}), in {SpeechModel.Folder}.";
            get.Content = "Remove from this PC";
        }
        else
        {
            state.Text = SpeechModel.LastProblem is { } problem && problem != "stopped"
                ? "Could not get it: " + problem + "."
                : $"Not on this PC yet: {model.SizeText}, downloaded once from Hugging Face.";
            get.Content = $"Download ({model.SizeText})";
        }
    }
}
