using System.Text.Json;

namespace TormeTec.Core;

public abstract record DocInline;

public sealed record DocRun(string Text, bool Bold = false, bool Italic = false,
    bool Underline = false, double? Size = null,
    string? Color = null, string? Font = null) : DocInline;

/// <summary>A picture for the clipboard's .docx flavour: Data is the PNG, with its width and height.</summary>
public sealed record DocPicture(byte[] Data, double Width, double Height) : DocInline;

/// <summary>
/// It carries no data, so as a record every DocLineBreak equals every other.
/// </summary>
public sealed record DocLineBreak : DocInline;
