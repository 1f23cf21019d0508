namespace TormeTec.Core;

/// <summary>
/// One real-time connection, implemented by each platform over its own stack.
/// </summary>
public interface ILiveSocket : IDisposable
{
    /// <summary>Open the connection.</summary>
    Task Connect(Uri uri, CancellationToken ct);

    /// <summary>One text message out.</summary>
    Task Send(string text, CancellationToken ct);

    /// <summary>The next text message, null once the peer has left without one.</summary>
    Task<string?> Receive(CancellationToken ct);
}
