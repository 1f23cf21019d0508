using System.Runtime.InteropServices;
using System.Windows.Forms;
using NAudio.Wave;
using TormeTec.Core;

namespace TormeTec.App.Talk;

/// <summary>
/// Listens to the microphone and hears speech, through whisper.cpp.
/// </summary>
internal sealed class WhisperListener : ISpeechListening
{
    public Action<string> OnHeard { get; set; } = _ => { };
    public Action<float> OnLevel { get; set; } = _ => { };
    public Action<TalkProblem> OnProblem { get; set; } = _ => { };
    /// <summary>
    /// The speaker's language, as a name, once the audio has told which one it is.
    /// </summary>
    public Action<string> OnLanguage { get; set; } = _ => { };

    /// <summary>Recorded speech, read instead of the microphone.</summary>
    public float[]? Recording { get; init; }
    /// <summary>The language whisper is asked for.</summary>
    public string? Language { get; init; } = Prefs.TalkLanguage is { Length: > 0 } chosen ? chosen : null;
    /// <summary>The languages one pass chooses between.</summary>
    public IReadOnlyList<string>? Candidates { get; init; } = AutomaticCandidates();
    /// <summary>The speech model to use.</summary>
    public TalkModel? Model { get; init; } = Prefs.TalkModel;

    /// <summary>
    /// Captured at construction, so Post sends callbacks to the creating thread's context. With
    /// none, they run on whichever thread calls Post.
    /// </summary>
    private readonly SynchronizationContext? ui = SynchronizationContext.Current;
    private readonly object gate = new();
    private readonly List<float> sound = new();
    private readonly CancellationTokenSource stop = new();
    private WaveInEvent? mic;
    private Task? loop;
    /// <summary>
    /// The last text passed to OnHeard. Finish falls back to it when its final read fails.
    /// </summary>
    private string heard = "";
    private string? language;
    private bool finishing, cancelled, started;
    private TalkProblem? pending;

    /// <summary>How much new sound is worth another read.</summary>
    private const int PassEvery = 12_800; // 0.8 s of 16 kHz

    /// <summary>
    /// A held problem means Start did not begin listening.
    /// </summary>
    public bool Ready => pending is null;

    public void Start()
    {
        if (!SpeechModel.IsPresent(Model))
        {
            // The problem is told a quarter second later rather than now, so a Finish or Cancel
            // right after Start can settle it first.
            Later(new TalkProblem(SpeechModel.Downloading == Model
                    ? TalkProblem.Kinds.GettingModel : TalkProblem.Kinds.NeedsModel,
                $"{(int)(SpeechModel.Progress * 100)}%"));
            return;
        }
        if (Recording is null)
        {
            if (MicrophoneBlocked())
            {
                Later(new TalkProblem(TalkProblem.Kinds.MicrophoneOff, ""));
                return;
            }
            if (WaveInEvent.DeviceCount == 0)
            {
                Later(new TalkProblem(TalkProblem.Kinds.NoMicrophone, ""));
                return;
            }
            try
            {
                // 16 kHz mono 16-bit. A 50 ms buffer brings 800 samples, the same piece size the
                // recording path uses. Device -1 is the default input.
                mic = new WaveInEvent
                {
                    DeviceNumber = -1,
                    WaveFormat = new WaveFormat(16000, 16, 1),
                    BufferMilliseconds = 50,
                    NumberOfBuffers = 4,
                };
                mic.DataAvailable += (_, e) =>
                    Feed(TalkAudio.FromPcm16(e.Buffer.AsSpan(0, e.BytesRecorded)));
                mic.StartRecording();
            }
            catch (Exception ex) when (ex is NAudio.MmException or InvalidOperationException)
            {
                // A failed start is told at once rather than held. started stays false, so Finish
                // answers with the empty heard text.
                mic?.Dispose();
                mic = null;
                OnProblem(new TalkProblem(TalkProblem.Kinds.Failed, ex.Message));
                return;
            }
        }
        // Set only once sound can come in. Finish relies on it to know that loop exists.
        started = true;
        WhisperEngine.Warm(Model);
        loop = Task.Run(Passes);
        if (Recording is { } test)
        {
            // A recording plays in 800 samples at a time, not all at once: the
            // pace the microphone brings it in, with a level per piece.
            _ = Task.Run(async () =>
            {
                // 800 samples every 50 ms is 16,000 a second, the microphone's pace. Feeding stops
                // early on finish or cancel.
                for (int i = 0; i < test.Length && !cancelled && !finishing; i += 800)
                {
                    Feed(test[i..Math.Min(test.Length, i + 800)]);
                    await Task.Delay(50);
                }
                RecordingFed = true;
            });
        }
    }

    /// <summary>Set once a recording has been fed in whole.</summary>
    public volatile bool RecordingFed;

    /// <summary>
    /// Holds a problem and tells it a quarter of a second from now, unless it was
    /// told or the talk was cancelled meanwhile.
    /// </summary>
    private void Later(TalkProblem problem)
    {
        pending = problem;
        _ = Task.Delay(TimeSpan.FromSeconds(0.25)).ContinueWith(
            _ => Post(Tell), TaskScheduler.Default);
    }

    /// <summary>Tells the pending problem, if there still is one and the talk was not cancelled.</summary>
    private void Tell()
    {
        var problem = pending;
        if (problem is null || cancelled) return;
        // Clearing pending means whichever of Finish and the delayed call comes second does
        // nothing.
        pending = null;
        OnProblem(problem);
    }

    /// <summary>One microphone piece, or one test piece: the level the badge swells by.</summary>
    public void Feed(float[] piece)
    {
        // Once Finish begins, pieces are dropped, so the final read sees a fixed sound.
        if (cancelled || finishing) return;
        lock (gate) sound.AddRange(piece);
        float level = TalkAudio.Loudness(piece);
        Post(() => OnLevel(level));
    }

    /// <summary>The background loop: once enough new sound has come in, all the
    /// sound so far is read again, until the talk finishes or is cancelled.</summary>
    private async Task Passes()
    {
        int passedAt = 0;
        while (!stop.IsCancellationRequested && !finishing)
        {
            try { await Task.Delay(150, stop.Token); }
            catch (OperationCanceledException) { break; }
            float[] speech;
            lock (gate)
            {
                // Fewer than 12,800 new samples since the last read means waiting another 150 ms.
                if (sound.Count - passedAt < PassEvery) continue;
                speech = sound.ToArray();
            }
            // The mark moves even when the sound holds no voice, so silence waits another 0.8 s
            // before the next look.
            passedAt = speech.Length;
            // Silence is never read into a word.
            if (!TalkAudio.HasVoice(speech)) continue;
            // Passes run one after another, so at most one loop read is in flight. Finish waits
            // for it before its own read.
            if (await Read(speech) is { } text && !finishing && !cancelled && text != heard)
            {
                heard = text;
                Post(() => { if (!cancelled) OnHeard(text); });
            }
        }
    }

    /// <summary>
    /// Transcribes the samples, naming their language once it is known; null on
    /// cancellation or failure.
    /// </summary>
    private async Task<string?> Read(float[] samples)
    {
        try
        {
            var (text, detected) = await WhisperEngine.Transcribe(
                samples, Model, language ?? Language, Candidates, stop.Token);
            // As soon as the audio names its language, so the badge can say which one
            // it is while the words are still being drawn.
            if (language is null && detected is not null && samples.Length >= 24_000)
            {
                // 24,000 samples is 1.5 s at 16 kHz. A shorter sample's detection is not kept.
                // Once the language is set, later reads ask for it.
                language = detected;
                string name = TalkLanguages.NameOf(detected);
                Post(() => OnLanguage(name));
            }
            return text;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            AppLog.Write($"talk: whisper failed ({ex.GetType().Name}: {ex.Message})");
            if (!cancelled) Post(() => OnProblem(new(TalkProblem.Kinds.Failed, ex.Message)));
            return null;
        }
    }

    public void Finish(Action<string> done)
    {
        StopMicrophone();
        // A held problem is told now in place of words, and done is never called.
        if (pending is not null) { Tell(); return; }
        // A talk that never started, or was cancelled, ends at once.
        if (!started || cancelled) { done(cancelled ? "" : heard); return; }
        // Wait out the loop's read, and read once more over all the sound heard.
        finishing = true;
        _ = Task.Run(async () =>
        {
            // Faults from the loop are ignored; only the final read decides the text.
            try { await loop!; } catch { }
            float[] left;
            lock (gate) left = sound.ToArray();
            // A failed or cancelled read falls back to the last words heard. Sound with no voice
            // gives empty text.
            string text = TalkAudio.HasVoice(left)
                ? await Read(left) ?? heard
                : "";
            lock (gate) sound.Clear();
            Post(() => { if (!cancelled) done(text); });
        });
    }

    public void Cancel()
    {
        // Set before stopping, so reads and posts under way see it and drop their callbacks.
        cancelled = true;
        // Ends the loop's wait and any transcription given this token.
        stop.Cancel();
        StopMicrophone();
        lock (gate) sound.Clear();
    }

    private void StopMicrophone()
    {
        if (mic is null) return;
        // Stopping a device already gone may throw. The device is disposed either way.
        try { mic.StopRecording(); } catch (NAudio.MmException) { }
        mic.Dispose();
        mic = null;
    }

    private void Post(Action act)
    {
        if (ui is null) { act(); return; }
        ui.Post(_ => act(), null);
    }

    /// <summary>
    /// The languages talk chooses between, built from the user interface's language
    /// and this computer's input languages.
    /// </summary>
    public static List<string> AutomaticCandidates()
    {
        // The UI language comes first. If input languages cannot be listed, it is the only one
        // passed on.
        List<string> languages = [System.Globalization.CultureInfo.CurrentUICulture.Name];
        try
        {
            foreach (InputLanguage installed in InputLanguage.InstalledInputLanguages)
                languages.Add(installed.Culture.Name);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        return TalkLanguages.Candidates(languages);
    }

    /// <summary>
    /// True when Windows' privacy settings deny the microphone: for the machine,
    /// for this user, or for this packaged app.
    /// </summary>
    public static bool MicrophoneBlocked()
    {
        static bool Denied(Microsoft.Win32.RegistryKey root, string path)
        {
            try
            {
                using var key = root.OpenSubKey(path);
                // A missing key or value counts as not denied, as does a read that fails.
                return (key?.GetValue("Value") as string)
                    ?.Equals("Deny", StringComparison.OrdinalIgnoreCase) == true;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException or System.IO.IOException)
            { return false; }
        }
        const string prerecorded = "Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\"
            + "ConsentStore\\microphone";
        // A deny at any one of the three levels blocks the microphone.
        return Denied(Microsoft.Win32.Registry.LocalMachine, prerecorded)
            || Denied(Microsoft.Win32.Registry.CurrentUser, prerecorded)
            || Denied(Microsoft.Win32.Registry.CurrentUser, prerecorded + "\\" + Packaged.ConsentKey);
    }
}
