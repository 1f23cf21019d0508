namespace TormeTec.Core;

/// <summary>
/// Where plan values are kept between uses, by key.
/// </summary>
public interface IPlanNoteStore
{
    /// <summary>
    /// Get returns a non-nullable string, so implementations must return something for any key.
    /// </summary>
    string Get(string key);
    void Set(string key, string value);
}
