using System.Net.WebSockets;
using System.Text;

namespace TormeTec.Core;

/// <summary>
/// The client's <see cref="ILiveSocket"/> over a real WebSocket: each message out is one text
/// frame, each message in is read whole. Binary messages are not the relay's and are passed over.
/// </summary>
public sealed class ClientLiveSocket : ILiveSocket
{
    /// <summary>The most one message in may hold; a longer one ends the connection.</summary>
    public const int MostBytes = 1 << 20;

    private readonly ClientWebSocket socket = new();

    public ClientLiveSocket() => socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

    public Task Connect(Uri uri, CancellationToken ct) => socket.ConnectAsync(uri, ct);

    public async Task Send(string text, CancellationToken ct) =>
        await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);

    public async Task<string?> Receive(CancellationToken ct)
    {
        var piece = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var got = await socket.ReceiveAsync(piece.AsMemory(), ct).ConfigureAwait(false);
            if (got.MessageType == WebSocketMessageType.Close)
            {
                // The relay left: say goodbye back, and there is nothing more to read.
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct).ConfigureAwait(false); }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
                return null;
            }
            message.Write(piece, 0, got.Count);
            if (message.Length > MostBytes)
                throw new WebSocketException(WebSocketError.InvalidMessageType, "a live message longer than " + MostBytes + " bytes");
            if (!got.EndOfMessage) continue;
            if (got.MessageType == WebSocketMessageType.Text)
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
        }
    }

    public void Dispose() => socket.Dispose();
}
