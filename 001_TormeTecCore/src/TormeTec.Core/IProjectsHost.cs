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

    /// <summary>What the projects service takes from this host; a host that says nothing
    /// gets the service's own.</summary>
    ProjectsCapabilities Capabilities => ProjectsCapabilities.Default;
}

/// <summary>
/// What the projects service takes: the largest single file a shot may send up. A shot with a
/// bigger one waits here rather than being refused.
/// </summary>
public sealed record ProjectsCapabilities(long MaxShotBytes)
{
    /// <summary>The service's own: 50 MB a file.</summary>
    public static readonly ProjectsCapabilities Default = new(50_000_000);
}
