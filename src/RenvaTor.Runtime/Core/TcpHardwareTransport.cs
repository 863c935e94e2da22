/*
 * Wraps a connected TCP socket as a byte transport for one hardware node. ConnectAsync opens the
 * socket to the endpoint's host and port and passes it to the constructor, which checks it and
 * sets a bounded send timeout with Nagle batching turned off. Send writes synchronously under that
 * timeout, ReceiveAsync reads asynchronously, and Dispose hands the socket to a background close
 * exactly once.
 */
using System.Net.Sockets;

namespace RenvaTor.Runtime.Core;

/// <summary>TCP byte transport for one hardware node; callers serialize and own the connection.</summary>
internal sealed class TcpHardwareTransport : IHardwareTransport
{
    private readonly Socket socket;
    private int disposed;

    internal TcpHardwareTransport(Socket socket, int sendTimeoutMilliseconds = 250)
    {
        // The socket must already be connected, and the send timeout must be between 1 and 1,000
        // ms inclusive.
        if (!socket.Connected || sendTimeoutMilliseconds is < 1 or > 1_000)
            throw new InvalidDataException("Socket transport or write bound is invalid.");
        this.socket = socket;
        socket.SendTimeout = sendTimeoutMilliseconds;
        socket.NoDelay = true;
    }

    internal static async Task<IHardwareTransport> ConnectAsync(HardwareTransportEndpoint endpoint, CancellationToken cancellation)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(endpoint.Host, endpoint.Port, cancellation).ConfigureAwait(false);
            return new TcpHardwareTransport(socket);
        }
        catch (Exception)
        {
            // Until the transport is returned, this method owns the socket, so a failed connect or
            // a rejected constructor disposes it before rethrowing.
            socket.Dispose();
            throw;
        }
    }

    public int Send(ReadOnlySpan<byte> packet)
        => socket.Send(packet, SocketFlags.None);

    public ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        => socket.ReceiveAsync(buffer, SocketFlags.None, cancellationToken);

    public void Dispose()
    {
        // The atomic exchange lets only the first Dispose call close the socket; later or
        // concurrent calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        GracefulSocketClose.CloseInBackground(socket);
    }
}
