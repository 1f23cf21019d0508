namespace TormeTec.Core;

/// <summary>
/// What the project list asks of whichever window owns it.
/// </summary>
public interface IProjectsHost
{
    /// <summary>The folder the shots are kept in.</summary>
    string HistoryFolder { get; }
    void Trash(string id);
    void Put(string dir, string id);

    /// <summary>The shot's pixels with its markup flattened in at the given pixel scale, or
    /// null when this host can't produce them.</summary>
    byte[]? Burn(byte[] png, Shot shot, Markup markup, double pixelScale);

    /// <summary>
    /// The shots that changed, and separately those that are closing.
    /// </summary>
    void Changed(IReadOnlyList<string> ids, IReadOnlyList<string> closing);
}
