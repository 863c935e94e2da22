using System.Net.WebSockets;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A WebSocket client transport (JMRI's JSON server at ws://host:port/json/). Every receive returns
/// one whole text message; a message larger than the caller's buffer is refused.
/// </summary>
internal sealed class WebSocketHardwareTransport : IHardwareMessageTransport
{
    private readonly ClientWebSocket socket;
    private readonly SemaphoreSlim sending = new(1, 1);
    private int disposed;

    private WebSocketHardwareTransport(ClientWebSocket socket) => this.socket = socket;

    internal static async Task<IHardwareTransport> ConnectAsync(HardwareTransportEndpoint endpoint,
        CancellationToken cancellation)
    {
        if (endpoint.Kind != "WebSocket" || string.IsNullOrWhiteSpace(endpoint.Host) || endpoint.Port is < 1 or > 65535)
            throw new InvalidDataException("hardware_transport_kind_invalid");
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(new UriBuilder("ws", endpoint.Host, endpoint.Port, "/json/").Uri, cancellation)
                .ConfigureAwait(false);
            return new WebSocketHardwareTransport(socket);
        }
        catch (Exception)
        {
            socket.Dispose();
            throw;
        }
    }

    public int Send(ReadOnlySpan<byte> packet)
    {
        var copy = packet.ToArray();
        // The send is bounded like the socket transports' write bound, and one message goes out at a
        // time because a WebSocket admits a single outstanding send.
        using var bound = new CancellationTokenSource(TimeSpan.FromMilliseconds(1_000));
        sending.Wait(bound.Token);
        try
        {
            socket.SendAsync(copy, WebSocketMessageType.Text, true, bound.Token).GetAwaiter().GetResult();
        }
        finally { sending.Release(); }
        return copy.Length;
    }

    public ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        => ReceiveMessageAsync(buffer, cancellationToken);

    public async ValueTask<int> ReceiveMessageAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        while (true)
        {
            if (total == buffer.Length)
                throw new InvalidDataException("websocket_message_too_large");
            var result = await socket.ReceiveAsync(buffer[total..], cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
                return 0;
            total += result.Count;
            if (result.EndOfMessage)
                return total;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        socket.Abort();
        socket.Dispose();
        sending.Dispose();
    }
}
