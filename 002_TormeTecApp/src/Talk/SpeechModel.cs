using System.Net.Http;
using System.Runtime.ExceptionServices;

namespace TormeTec.App.Talk;

/// <summary>
/// The Whisper model that turns speech into text, kept once per machine. Fetched from Hugging
/// Face when asked for, never bundled.
/// </summary>
static class SpeechModel
{
    /// <summary>
    /// Guards running, stop and Downloading together, so a Download and a Cancel cannot interleave.
    /// </summary>
    static readonly object gate = new();
    static Task<bool>? running;
    static CancellationTokenSource? stop;

    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TormeTec", "Models");

    public static string PathOf(TormeTec.Core.TalkModel model) => Path.Combine(Folder, model.File);

    public static bool IsPresent(TormeTec.Core.TalkModel model)
    {
        try
        {
            var file = new FileInfo(PathOf(model));
            // A file of the wrong length counts as absent, so an interrupted or truncated copy is
            // fetched again.
            return file.Exists && file.Length == model.Bytes;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    // Set from the download task.
    public static TormeTec.Core.TalkModel? Downloading { get; private set; }
    public static double Progress { get; private set; }

    /// <summary>Raised on whatever thread the download ran on. Marshal before touching WPF.</summary>
    public static event Action? Changed;

    /// <summary>Why the model is not there, in words that fit under the button.</summary>
    public static string? LastProblem { get; private set; }

    /// <summary>
    /// Fetches the model, once, even when two things ask at once. True when the file is there
    /// afterwards.
    /// </summary>
    public static Task<bool> Download(TormeTec.Core.TalkModel model)
    {
        lock (gate)
        {
            // A second request for the model already downloading shares the same task instead of
            // starting another.
            if (running is { IsCompleted: false } working && Downloading == model) return working;
            if (IsPresent(model)) return Task.FromResult(true);

            // Asking for a different model stops the one in flight; its finally block then leaves
            // Downloading alone.
            stop?.Cancel();
            stop = new CancellationTokenSource();
            Downloading = model;
            Progress = 0;
            LastProblem = null;
            var token = stop.Token;
            return running = Task.Run(() => Fetch(model, token));
        }
    }

    /// <summary>Stops a running download.</summary>
    public static void Cancel()
    {
        lock (gate) stop?.Cancel();
    }

    static async Task<bool> Fetch(TormeTec.Core.TalkModel model, CancellationToken token)
    {
        // Bytes land in the .part file, and only a file that matched both size and hash is moved
        // to the real name.
        var partial = PathOf(model) + ".part";
        try
        {
            Directory.CreateDirectory(Folder);
            AppLog.Write($"talk: downloading {model.File} ({model.SizeText})");
            // No timeout on the client: a large model over an ordinary connection outlives any
            // fixed one. Comparing the bytes afterwards is what says whether it is the right one.
            using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TormeTec");
            // Reading headers first lets the body stream to disk instead of being buffered whole
            // in memory.
            using var response = await http.GetAsync(model.Url,
                HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256);
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var destination = new FileStream(partial, FileMode.Create, FileAccess.Write,
                FileShare.None, 1 << 16, useAsync: true))
            {
                var buffer = new byte[1 << 16];
                var reported = 0.0;
                int read;
                while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    // Capped at 1 in case more bytes arrive than the model lists.
                    Progress = Math.Min(1, received / (double)model.Bytes);
                    // The assignment records the last reported value, so Changed fires about once
                    // per percent, roughly a hundred times per download.
                    if (Progress - reported >= 0.01 && (reported = Progress) >= 0)
                        Changed?.Invoke();
                }
            }

            var digest = Convert.ToHexStringLower(hash.GetHashAndReset());
            if (received != model.Bytes || digest != model.Sha256)
            {
                throw new InvalidDataException(
                    $"the file that arrived is not the published one ({received} bytes)");
            }
            File.Move(partial, PathOf(model), overwrite: true);
            AppLog.Write($"talk: {model.File} is here");
            return true;
        }
        // Any transport failure lands here: DNS, a connection reset, an HTTPS handshake, a
        // truncated body. The button retries.
        catch (Exception e) when (
            e is HttpRequestException or IOException or InvalidDataException
            or UnauthorizedAccessException or OperationCanceledException)
        {
            LastProblem = e is OperationCanceledException ? "stopped"
                        : e is HttpRequestException ? "no connection to Hugging Face"
                        : e.Message;
            AppLog.Write($"talk: download failed ({e.GetType().Name}: {e.Message})");
            // Delete failures are ignored because FileMode.Create truncates the .part file on the
            // next try.
            try { File.Delete(partial); } catch (IOException) { /* next attempt starts over */ }
            return false;
        }
        finally
        {
            // Only the fetch that still owns the current token clears Downloading; a newer
            // Download has replaced stop and set its own.
            lock (gate) if (stop is not null && stop.Token == token) Downloading = null;
            Changed?.Invoke();
        }
    }
}
