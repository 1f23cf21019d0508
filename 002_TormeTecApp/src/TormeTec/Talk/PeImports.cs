using System.Buffers.Binary;

namespace TormeTec.App.Talk;

/// <summary>
/// Reads a Windows DLL's header: which processor its code is for, and the DLLs it imports, so a
/// speech engine that will not load can say which file it is waiting for.
/// </summary>
internal static class PeImports
{
    /// <summary>
    /// The processor a DLL's code is for.
    /// </summary>
    /// <param name="path">The DLL.</param>
    /// <returns>x64, x86 or arm64; null when the file is missing, unreadable or for another processor.</returns>
    public static string? Machine(string path)
    {
        var file = Read(path);
        if (file is null || Header(file) is not { } pe)
        {
            return null;
        }

        return BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(pe + 4)) switch
        {
            0x8664 => "x64",
            0x014C => "x86",
            0xAA64 => "arm64",
            _ => null,
        };
    }

    /// <summary>
    /// The DLLs a DLL imports when it loads, by the names in its import table (delay-loaded ones
    /// are left out: the DLL loads without them).
    /// </summary>
    /// <param name="path">The DLL.</param>
    /// <returns>The names, each once; empty when the file cannot be read as a DLL.</returns>
    public static List<string> Imports(string path)
    {
        var names = new List<string>();
        var file = Read(path);
        if (file is null || Header(file) is not { } pe)
        {
            return names;
        }

        try
        {
            var span = file.AsSpan();
            int sections = BinaryPrimitives.ReadUInt16LittleEndian(span[(pe + 6)..]);
            int optionalSize = BinaryPrimitives.ReadUInt16LittleEndian(span[(pe + 20)..]);
            int optional = pe + 24;
            // PE32 keeps its data directories 96 bytes in, PE32+ 112.
            int directories = optional + (BinaryPrimitives.ReadUInt16LittleEndian(span[optional..]) == 0x20B ? 112 : 96);
            int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[(directories - 4)..]);
            if (count < 2)
            {
                return names;
            }

            uint table = BinaryPrimitives.ReadUInt32LittleEndian(span[(directories + 8)..]);
            int sectionTable = optional + optionalSize;
            int? Offset(uint rva)
            {
                for (int i = 0; i < sections; i++)
                {
                    var section = file.AsSpan(sectionTable + i * 40, 40);
                    uint size = Math.Max(BinaryPrimitives.ReadUInt32LittleEndian(section[8..]),
                        BinaryPrimitives.ReadUInt32LittleEndian(section[16..]));
                    uint start = BinaryPrimitives.ReadUInt32LittleEndian(section[12..]);
                    if (rva >= start && rva < start + size)
                    {
                        return (int)(rva - start + BinaryPrimitives.ReadUInt32LittleEndian(section[20..]));
                    }
                }

                return null;
            }

            if (table == 0 || Offset(table) is not { } entry)
            {
                return names;
            }

            // One 20-byte descriptor per DLL, ended by one of zeros; its name's address is 12 in.
            for (; entry + 20 <= span.Length; entry += 20)
            {
                uint name = BinaryPrimitives.ReadUInt32LittleEndian(span[(entry + 12)..]);
                if (name == 0)
                {
                    break;
                }

                if (Offset(name) is not { } at)
                {
                    continue;
                }

                int end = span[at..].IndexOf((byte)0);
                var dll = System.Text.Encoding.ASCII.GetString(span.Slice(at, end < 0 ? span.Length - at : end));
                if (!names.Contains(dll, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(dll);
                }
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // A header that points past the end of the file: what was read so far is all there is.
        }

        return names;
    }

    /// <summary>The file's bytes, or null when it is not there or cannot be read.</summary>
    private static byte[]? Read(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Where the "PE" signature stands, or null when the bytes are no Windows executable.</summary>
    private static int? Header(byte[] file)
    {
        if (file.Length < 64 || file[0] != 'M' || file[1] != 'Z')
        {
            return null;
        }

        int pe = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(0x3C));
        if (pe < 0 || pe + 24 > file.Length || file[pe] != 'P' || file[pe + 1] != 'E' || file[pe + 2] != 0 || file[pe + 3] != 0)
        {
            return null;
        }

        return pe;
    }
}
