using System.IO;
using System.Net.Http;
using TormeTec.Core;

namespace TormeTec.App.History;

internal static partial class OtherScriptsReader
{
    /// <summary>
    /// The folder that holds this language's model for the helper: the app's own when the model comes
    /// with it, else the user's, where it is downloaded once and checked against its published size and
    /// SHA-256. Null for a language the helper has no model for, or one whose model would not arrive
    /// this run.
    /// </summary>
    public static async Task<string?> ModelFolder(string language)
    {
        if (!OcrModels.Files.TryGetValue(language, out var model)) return null;
        string name = language + ".traineddata";
        if (File.Exists(Path.Combine(BundledFolder, name))) return BundledFolder;
        string kept = Path.Combine(Downloads, name);
        if (Whole(kept, model.Size)) return Downloads;
        lock (gate) if (fetchFailed.Contains(language)) return null;

        // One download at a time: two shots wanting the same model wait for the one download.
        await fetching.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Whole(kept, model.Size)) return Downloads;
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TormeTec");
            byte[] data = await http.GetByteArrayAsync(OtherScripts.ModelUrl(language)).ConfigureAwait(false);
            if (!OtherScripts.Verify(data, model.Sha256, model.Size))
            {
                AppLog.Write($"search: the {language} model that arrived is not the published one ({data.Length} bytes); not used");
                lock (gate) fetchFailed.Add(language);
                return null;
            }
            Directory.CreateDirectory(Downloads);
            string partial = kept + ".part";
            await File.WriteAllBytesAsync(partial, data).ConfigureAwait(false);
            File.Move(partial, kept, true);
            AppLog.Write($"search: the {language} model is here ({data.Length} bytes)");
            return Downloads;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or TaskCanceledException or UnauthorizedAccessException)
        {
            AppLog.Write($"search: the {language} model did not download ({error.GetType().Name}: {error.Message})");
            lock (gate) fetchFailed.Add(language);
            return null;
        }
        finally { fetching.Release(); }
    }

    /// <summary>Whether the file is there at its full size.</summary>
    private static bool Whole(string path, long size)
    {
        try { return new FileInfo(path) is { Exists: true } file && file.Length == size; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }
}
