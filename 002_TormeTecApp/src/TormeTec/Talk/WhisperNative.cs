using System.IO;
using System.Runtime.InteropServices;
using TormeTec.Core;
using Whisper.net;

namespace TormeTec.App.Talk;

/// <summary>
/// Checks that the speech engine's native library can start, and explains why when it cannot.
/// </summary>
internal static class WhisperNative
{
    /// <summary>
    /// The folder of the PC's processor, which the runtime folders are named for.
    /// </summary>
    /// <returns>x64, x86 or arm64.</returns>
    public static string Arch
    {
        get
        {
            // Any other architecture, 32-bit Arm included, maps to x64.
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X86 => "x86",
                Architecture.Arm64 => "arm64",
                _ => "x64",
            };
        }
    }

    /// <summary>
    /// The folder the native libraries are packed into, for this PC's processor.
    /// </summary>
    public static string Folder
        => Path.Combine(AppContext.BaseDirectory, "runtimes", "win-" + Arch);

    /// <summary>
    /// The files in the runtime folder that have the wrong kind of processor code.
    /// </summary>
    /// <returns>The files to reinstall, empty when the folder is right.</returns>
    public static List<string> MissingRuntime()
        => WhisperRuntime.Carried(Arch)
            .Where(file => PeImports.Machine(Path.Combine(Folder, file)) != Arch)
            .ToList();

    /// <summary>
    /// Loads the whisper.cpp library that <see cref="Whisper.net"/> uses, reporting why it would
    /// not.
    /// </summary>
    /// <returns>Why it will not start, or <see langword="null"/> when it will.</returns>
    public static string? TryLoad()
    {
        // Checked first, since Folder names only win- runtime folders.
        if (!OperatingSystem.IsWindows())
        {
            return "not Windows";
        }

        // Stops at the first file that fails, so the order of Libraries decides which one is
        // reported.
        foreach (var file in WhisperRuntime.Libraries)
        {
            var dll = Path.Combine(Folder, file);
            if (!File.Exists(dll))
            {
                return $"{file} is not in {Folder}";
            }

            try
            {
                NativeLibrary.Load(dll);
            }
            catch (Exception e) when (e is DllNotFoundException or BadImageFormatException)
            {
                // Unmet rescans every library, so the reason may name imports of files other than
                // the one that failed.
                var unmet = Unmet();
                return $"{file} would not load ({e.Message.Trim()})" + (unmet.Count > 0 ? $": {string.Join("; ", unmet)}" : "");
            }
        }

        try
        {
            // Raw loading is not enough; this also proves Whisper.net reaches the native library.
            // Any failure here becomes a reason, never an exception.
            var info = WhisperFactory.GetRuntimeInfo();
            AppLog.Write($"talk: whisper.cpp loads ({Arch}): {info?.Trim()}");
            return null;
        }
        catch (Exception e)
        {
            return $"Whisper.net would not start whisper.cpp ({e.Message})";
        }
    }

    /// <summary>
    /// A readable list of the libraries whisper.cpp cannot load, and what each is waiting for.
    /// </summary>
    /// <returns>One line per library.</returns>
    /// <remarks>
    /// It names the imports the machine does not have, not every import a library happens to use.
    /// </remarks>
    public static List<string> Unmet()
    {
        var problems = new List<string>();
        foreach (var file in WhisperRuntime.Libraries)
        {
            var dll = Path.Combine(Folder, file);
            if (!File.Exists(dll))
            {
                problems.Add($"{file} is not in {Folder}");
                continue;
            }

            foreach (var name in PeImports.Imports(dll))
            {
                // API set names are resolved by the loader and exist as no file, so looking for
                // them would list them all as missing.
                if (name.StartsWith("api-ms-", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("ext-ms-", StringComparison.OrdinalIgnoreCase))
                {
                    continue; // apiset stubs
                }

                // Only the runtime folder and the system directory are searched; an import found
                // only elsewhere is still listed.
                if (File.Exists(Path.Combine(Folder, name))
                    || File.Exists(Path.Combine(Environment.SystemDirectory, name)))
                {
                    continue;
                }

                problems.Add($"{file} needs {name.ToLowerInvariant()}");
            }
        }

        return problems;
    }

    /// <summary>
    /// Why the speech engine could not start, in language a person can act on.
    /// </summary>
    /// <returns>A message to show instead of a swallowed native error.</returns>
    public static string Problem()
    {
        // Wrong or absent packed files come first, since no runtime install would help them.
        var missing = MissingRuntime();
        if (missing.Count > 0)
        {
            return $"Talk to annotate could not start: this copy of TormeTec™ is missing "
                + $"{string.Join(", ", missing)}. Reinstall TormeTec™ to get it back.";
        }

        var arch = Arch;
        return "Talk to annotate could not start its speech engine on this PC. Reinstall TormeTec™, "
            + $"or install Microsoft's Visual C++ Runtime: https://aka.ms/vs/17/release/vc_redist.{arch}.exe";
    }
}
