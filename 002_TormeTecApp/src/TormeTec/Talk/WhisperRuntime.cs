namespace TormeTec.App.Talk;

/// <summary>
/// The native files talk needs: whisper.cpp's libraries, which Whisper.net.Runtime puts in the
/// runtime folder, and the Visual C++ runtime they import, which the app carries beside them so
/// speech works on a PC that never installed it.
/// </summary>
internal static class WhisperRuntime
{
    /// <summary>
    /// whisper.cpp's libraries, each after the ones it imports, so loading them in this order
    /// finds every one of them already there.
    /// </summary>
    public static IReadOnlyList<string> Libraries { get; } =
        ["ggml-base-whisper.dll", "ggml-cpu-whisper.dll", "ggml-whisper.dll", "whisper.dll"];

    /// <summary>
    /// The Visual C++ runtime files the app carries for a processor: the ones whisper.cpp's
    /// libraries for it import. The C++ library and the C runtime everywhere; on x64 and x86
    /// OpenMP for ggml's threads, and on x64 the exception-handling part too.
    /// </summary>
    /// <param name="arch">x64, x86 or arm64.</param>
    /// <returns>The file names, as they stand in the runtime folder.</returns>
    public static List<string> Carried(string arch)
    {
        List<string> files = ["msvcp140.dll", "vcruntime140.dll"];
        if (arch == "x64")
        {
            files.Add("vcruntime140_1.dll");
        }

        if (arch is "x64" or "x86")
        {
            files.Add("vcomp140.dll");
        }

        return files;
    }
}
