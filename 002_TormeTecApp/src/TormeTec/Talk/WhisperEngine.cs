using System.Collections.Concurrent;
using System.IO;
using TormeTec.Core;
using Whisper.net;

namespace TormeTec.App.Talk;

/// <summary>
/// Runs Whisper.net in-process, on one dedicated thread, loading the model once and keeping it
/// for the rest of the session.
/// </summary>
internal static class WhisperEngine
{
    /// <summary>
    /// The default backing store is a FIFO queue, so jobs run in the order they were added, one at
    /// a time.
    /// </summary>
    private static readonly BlockingCollection<Job> jobs = new();
    private static readonly object gate = new();
    /// <summary>
    /// Shared with the segment handler built in Load; only the worker thread touches it, so no lock
    /// is taken.
    /// </summary>
    private static readonly List<string> segments = new();
    private static Thread? worker;
    private static WhisperFactory? factory;
    private static WhisperProcessor? processor;
    private static TalkModel? loaded;
    private static string? languageNow;
    private static string? segmentLanguage;

    /// <summary>
    /// The threads a pass may use, leaving one to the UI.
    /// </summary>
    /// <returns>The number of worker threads for Whisper.cpp.</returns>
    private static int Threads => Math.Clamp(Environment.ProcessorCount - 1, 1, 8);

    /// <summary>
    /// Loads the model ahead of the first pass, so it is ready when it is wanted.
    /// </summary>
    /// <param name="model">The model that will be wanted.</param>
    public static void Warm(TalkModel model)
        => Enqueue(Array.Empty<float>(), model, null, Array.Empty<string>(), CancellationToken.None);

    /// <summary>
    /// Recognises <paramref name="samples"/> in one of <paramref name="candidates"/>: the language
    /// fixed in Speech when there is one, else whichever the model finds.
    /// </summary>
    /// <param name="samples">The audio, at 16 kHz mono.</param>
    /// <param name="model">The model to load.</param>
    /// <param name="language">The language asked for, or <see langword="null"/> to detect.</param>
    /// <param name="candidates">The languages to detect between.</param>
    /// <param name="token">Cancels the pass before it starts.</param>
    /// <returns>The transcript and the language it is in.</returns>
    public static Task<(string Text, string? Language)> Transcribe(
        float[] samples, TalkModel model, string? language, IReadOnlyList<string> candidates,
        CancellationToken token)
        => Enqueue(samples.ToArray(), model, language, candidates.ToArray(), token);

    /// <summary>
    /// Puts a job on the queue, starting the worker thread the first time.
    /// </summary>
    /// <param name="samples">The audio, at 16 kHz mono.</param>
    /// <param name="model">The model to load.</param>
    /// <param name="language">The language asked for, or <see langword="null"/> to detect.</param>
    /// <param name="candidates">The languages to detect between.</param>
    /// <param name="token">Cancels the pass before it starts.</param>
    /// <returns>The transcript and the language it is in.</returns>
    private static Task<(string Text, string? Language)> Enqueue(
        float[] samples, TalkModel model, string? language, string[] candidates, CancellationToken token)
    {
        // Continuations run off the worker thread, so a caller's await cannot hold up the next
        // job.
        var done = new TaskCompletionSource<(string, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Two first callers racing here still start only one worker.
        lock (gate)
        {
            if (worker is null)
            {
                // Background, because the loop below never ends and must not keep the process open
                // at exit.
                worker = new Thread(Work) { IsBackground = true, Name = "TormeTec Whisper" };
                worker.Start();
            }
        }
        jobs.Add(new Job(samples, model, language, candidates, token, done));
        return done.Task;
    }

    /// <summary>
    /// The worker thread: takes jobs one at a time.
    /// </summary>
    private static void Work()
    {
        foreach (var job in jobs.GetConsumingEnumerable())
        {
            // The token is checked only here; once Read has begun, cancelling changes nothing.
            if (job.Token.IsCancellationRequested)
            {
                job.Done.TrySetCanceled(job.Token);
                continue;
            }

            try
            {
                // A failed job faults only its own task; the worker goes on to the next.
                job.Done.TrySetResult(Read(job));
            }
            catch (Exception e)
            {
                job.Done.TrySetException(e);
            }
        }
    }

    /// <summary>
    /// Loads the model if it is not loaded, then transcribes one job.
    /// </summary>
    /// <param name="job">What to read, and where the answer goes.</param>
    /// <returns>The transcript and the language it is in.</returns>
    private static (string Text, string? Language) Read(Job job)
    {
        Load(job.Model);
        // Warm sends no samples, so it stops once the model is loaded and its answer is ("",
        // null).
        if (job.Samples.Length == 0)
        {
            return ("", null);
        }

        var p = processor!;
        // A single candidate is treated as a fixed language and skips detection. No language and
        // no candidates reads in "auto".
        var language = job.Language ?? (job.Candidates.Length == 1 ? job.Candidates[0] : null);
        var padded = TalkAudio.Padded(job.Samples);
        var stopwatch = DateTime.UtcNow;
        if (language is null && job.Candidates.Length > 1)
        {
            Use(p, "auto");
            // If detection finds nothing, language stays null and the language of the first
            // segment is returned instead.
            var detected = p.DetectLanguageWithProbability(padded, job.Candidates).Item1;
            if (!string.IsNullOrEmpty(detected))
            {
                language = detected;
            }
        }

        Use(p, language ?? "auto");
        // The handler appends to the shared list, so it is emptied before every pass.
        segments.Clear();
        segmentLanguage = null;
        // At 16 kHz, 48000 padded samples log as 3.0 s.
        AppLog.Write($"talk: reading {padded.Length / 16000.0:0.0} s in {language ?? "auto"}");
        p.Process(padded);
        // Keeps the buffer reachable until the native pass has returned.
        GC.KeepAlive(padded);
        var text = WhisperText.Clean(segments);
        AppLog.Write($"talk: read in {(DateTime.UtcNow - stopwatch).TotalMilliseconds:0} ms");
        return (text, language ?? segmentLanguage);
    }

    /// <summary>
    /// Sets the processor's language, unless it is already that.
    /// </summary>
    /// <param name="p">The processor.</param>
    /// <param name="language">The language code, or auto.</param>
    private static void Use(WhisperProcessor p, string language)
    {
        if (languageNow == language)
        {
            return;
        }

        p.ChangeLanguage(language);
        languageNow = language;
    }

    /// <summary>
    /// Makes sure <paramref name="model"/> is the one that is loaded.
    /// </summary>
    /// <param name="model">The model to load.</param>
    private static void Load(TalkModel model)
    {
        if (factory is not null && loaded == model)
        {
            return;
        }

        // The processor is built from the factory, so it goes first. Clearing loaded means a
        // failed load is retried by the next job.
        processor?.Dispose();
        processor = null;
        factory?.Dispose();
        factory = null;
        loaded = null;
        var timed = DateTime.UtcNow;
        AppLog.Write("talk: loading " + model.File);
        try
        {
            factory = WhisperFactory.FromPath(SpeechModel.PathOf(model));
        }
        catch (Exception e) when (e.Message.Contains("native whisper library", StringComparison.OrdinalIgnoreCase))
        {
            // Only native-library failures, matched on message text, are caught here; other
            // errors, such as a missing model file, reach the caller as they are.
            AppLog.Write($"talk: speech engine would not start ({e.Message}); " + string.Join("; ", WhisperNative.Unmet()));
            throw new InvalidOperationException(WhisperNative.Problem(), e);
        }

        AppLog.Write($"talk: model loaded in {(DateTime.UtcNow - timed).TotalMilliseconds:0} ms; making its processor");
        // Threads is the processor count less one, held between 1 and 8: 4 cores give 3, 16 give
        // 8.
        processor = factory.CreateBuilder()
            .WithLanguage("auto")
            .WithThreads(Threads)
            .WithSegmentEventHandler(segment =>
            {
                segments.Add(segment.Text);
                // Only the first segment's language is kept.
                segmentLanguage ??= segment.Language;
            })
            .Build();
        // Matches WithLanguage above; otherwise Use could skip a change it needs.
        languageNow = "auto";
        loaded = model;
        AppLog.Write("talk: processor ready");
    }

    /// <summary>
    /// One pass waiting on the queue.
    /// </summary>
    /// <param name="Samples">The audio, at 16 kHz mono.</param>
    /// <param name="Model">The model to load.</param>
    /// <param name="Language">The language asked for, or <see langword="null"/> to detect.</param>
    /// <param name="Candidates">The languages to detect between.</param>
    /// <param name="Token">Cancels the pass before it starts.</param>
    /// <param name="Done">Where the transcript goes.</param>
    private sealed record Job(
        float[] Samples, TalkModel Model, string? Language, string[] Candidates, CancellationToken Token,
        TaskCompletionSource<(string, string?)> Done);
}
