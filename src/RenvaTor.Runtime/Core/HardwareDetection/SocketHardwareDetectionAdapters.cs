/*
 * Adapters behind the probe interfaces. One wraps a SerialPort as a channel with a byte-at-a-time
 * line reader. The other does TCP connect and exchange, a UDP broadcast that collects replying
 * addresses, and a DNS-SD multicast browse. For the exception types each catch lists, failures,
 * timeouts and cancellation come back as false, null or an empty list. Every network wait runs
 * under a linked token source from Bound, which the caller disposes.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RenvaTor.Runtime.Core.HardwareDetection;

/// <summary>Serial probe adapter using base-safe write, timeout-aware read, flush, and dispose rules.</summary>
public sealed class SerialPortHardwareDetectionSerial : IHardwareDetectionSerial
{
    /// <summary>
    /// The channel owns the SerialPort and disposes it in DisposeAsync; the opener hands over
    /// ownership once Open succeeds.
    /// </summary>
    private sealed class Channel(SerialPort port) : IHardwareDetectionSerialPort
    {
        public void FlushRead() { try { port.DiscardInBuffer(); } catch (Exception error) when (Transient(error)) { } }
        /// <summary>
        /// The write goes through BaseStream and is flushed; a transient failure returns false,
        /// while a cancellation exception is not in Transient and propagates.
        /// </summary>
        public async Task<bool> WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken) { try { await port.BaseStream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false); await port.BaseStream.FlushAsync(cancellationToken).ConfigureAwait(false); return true; } catch (Exception error) when (Transient(error)) { return false; } }
        /// <summary>
        /// Zero means no data before the read timeout, and the line reader retries on it; -1 means
        /// the port failed and stops the read. The read is the stream's timed one: its asynchronous read
        /// ignores the read timeout and would wait on a silent port for good.
        /// </summary>
        public async Task<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) { try { return await Task.Run(() => port.BaseStream.Read(buffer.Span), cancellationToken).ConfigureAwait(false); } catch (TimeoutException) { return 0; } catch (Exception error) when (Transient(error)) { return -1; } }
        /// <summary>
        /// Bytes are cast straight to char, one per byte. A CR or LF ends a non-empty line, and a
        /// terminator with nothing before it is skipped, so after "OK\r\n" returns "OK" the next
        /// call skips the stray '\n'. Characters past 512 are dropped while reading goes on until a
        /// terminator.
        /// </summary>
        public async Task<string?> ReadLineAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var line = new StringBuilder();
            var deadline = DateTimeOffset.UtcNow + timeout;
            var one = new byte[1];
            do
            {
                int count = await ReadAsync(one, cancellationToken).ConfigureAwait(false);
                if (count < 0) return null;
                // In a do-while, continue jumps to the condition, so an empty 100 ms read still
                // checks the deadline; a whole call can overrun the timeout by about one read
                // timeout.
                if (count == 0) continue;
                char value = (char)one[0];
                if (value is '\n' or '\r') { if (line.Length > 0) return line.ToString(); }
                else if (line.Length < 512) line.Append(value);
            } while (DateTimeOffset.UtcNow < deadline && !cancellationToken.IsCancellationRequested);
            // When the deadline passes, a partial line without a terminator is still returned if
            // it holds any characters.
            return line.Length > 0 ? line.ToString() : null;
        }
        /// <summary>
        /// The stream and then the port are disposed in separate try blocks, so a failure in the
        /// first does not skip the second.
        /// </summary>
        public ValueTask DisposeAsync() { try { port.BaseStream.Dispose(); } catch { } try { port.Dispose(); } catch { } return ValueTask.CompletedTask; }
        private static bool Transient(Exception error) => error is IOException or ObjectDisposedException or InvalidOperationException or UnauthorizedAccessException or TimeoutException;
    }

    /// <summary>
    /// Opens the port 8N1 without handshake; a short read timeout makes a silent port read as zero
    /// bytes rather than blocking the probe.
    /// </summary>
    public Task<IHardwareDetectionSerialPort> OpenAsync(string port, int baud, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var serial = new SerialPort(port, baud, Parity.None, 8, StopBits.One) { Handshake = Handshake.None, ReadTimeout = 100, WriteTimeout = 1000 };
        // A failed Open disposes the port and rethrows, so unlike the channel methods, open errors
        // reach the caller.
        try { serial.Open(); }
        catch { serial.Dispose(); throw; }
        return Task.FromResult<IHardwareDetectionSerialPort>(new Channel(serial));
    }
}

/// <summary>UDP/TCP/multicast detection boundary. Timeout and cancellation return inconclusive results.</summary>
public sealed class SocketHardwareDetectionNetwork : IHardwareDetectionNetwork
{
    public async Task<bool> TryConnectAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The socket is only a connectivity check and is disposed at once; true means the connect
        // finished within the timeout.
        using var socket = await ConnectAsync(host, port, timeout, cancellationToken).ConfigureAwait(false);
        return socket is not null;
    }

    public async Task<string?> ExchangeTextAsync(string host, int port, string probe, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A one-byte minimum means any non-empty reply counts, and it is decoded as UTF-8.
        var reply = await ExchangeBinaryAsync(host, port, Encoding.UTF8.GetBytes(probe), 1, timeout, cancellationToken).ConfigureAwait(false);
        return reply is null ? null : Encoding.UTF8.GetString(reply);
    }

    public async Task<byte[]?> ExchangeBinaryAsync(string host, int port, ReadOnlyMemory<byte> probe, int minimumReplyBytes, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var socket = await ConnectAsync(host, port, timeout, cancellationToken).ConfigureAwait(false);
        if (socket is null) return null;
        // This bound is separate from the one used for connecting, so connect plus exchange can
        // take up to about twice the timeout.
        using var bounded = Bound(timeout, cancellationToken);
        try
        {
            await socket.SendAsync(probe, SocketFlags.None, bounded.Token).ConfigureAwait(false);
            var buffer = new byte[512];
            // Only one receive is done, so a reply split across TCP segments yields just its first
            // chunk, at most 512 bytes.
            int count = await socket.ReceiveAsync(buffer, SocketFlags.None, bounded.Token).ConfigureAwait(false);
            // The count > 0 test makes a closed connection (zero bytes) return null even when
            // minimumReplyBytes is 0; with a minimum of 4, a 3-byte reply also gives null.
            return count >= minimumReplyBytes && count > 0 ? buffer[..count] : null;
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException) { return null; }
    }

    public async Task<IReadOnlyList<string>> BroadcastAsync(int port, ReadOnlyMemory<byte> payload, int minimumReplyBytes, TimeSpan window, CancellationToken cancellationToken)
    {
        var senders = new List<string>();
        // IPv4 only; the socket is bound to an ephemeral port, so replies to the broadcast come
        // back to this same socket.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.EnableBroadcast = true;
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            // Only the caller's token bounds the send; the window starts counting after it.
            await socket.SendToAsync(payload, SocketFlags.None, new IPEndPoint(IPAddress.Broadcast, port), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException) { return senders; }
        var deadline = DateTimeOffset.UtcNow + window;
        while (!cancellationToken.IsCancellationRequested)
        {
            // Each receive gets only the time left, e.g. a 2 s window with a reply at 0.5 s leaves
            // about 1.5 s for the next receive.
            var remaining = deadline - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) break;
            using var bounded = Bound(remaining, cancellationToken);
            try
            {
                var buffer = new byte[256];
                var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), bounded.Token).ConfigureAwait(false);
                // Replies shorter than minimumReplyBytes are ignored. A sender is listed once, by
                // its address text, in the order of first reply.
                if (result.ReceivedBytes >= minimumReplyBytes && result.RemoteEndPoint is IPEndPoint endpoint && !senders.Contains(endpoint.Address.ToString())) senders.Add(endpoint.Address.ToString());
            }
            catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException) { break; }
        }
        return senders;
    }

    public async Task<IReadOnlyList<DnsSdService>> BrowseAsync(string serviceType, TimeSpan window, CancellationToken cancellationToken)
    {
        var answers = new List<byte[]>();
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            // Random.Next excludes its upper bound, so the query id falls in 1 to 65534.
            byte[] query = DnsSdBrowse.Query(serviceType, (ushort)Random.Shared.Next(1, ushort.MaxValue));
            await socket.SendToAsync(query, SocketFlags.None, new IPEndPoint(DnsSdBrowse.MulticastAddress, 5353), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException) { return Array.Empty<DnsSdService>(); }
        var deadline = DateTimeOffset.UtcNow + window;
        // Collection stops at 64 datagrams, at the window's end, or on cancellation; the datagrams
        // are parsed only afterwards.
        while (!cancellationToken.IsCancellationRequested && answers.Count < 64)
        {
            var remaining = deadline - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero) break;
            using var bounded = Bound(remaining, cancellationToken);
            try
            {
                var buffer = new byte[9000];
                var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), bounded.Token).ConfigureAwait(false);
                // Each datagram is copied to its exact length so the parser never sees the unused
                // tail of the 9000-byte buffer.
                if (result.ReceivedBytes > 0) answers.Add(buffer[..result.ReceivedBytes]);
            }
            catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException) { break; }
        }
        return DnsSdBrowse.Read(serviceType, answers);
    }

    private static async Task<Socket?> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The host must be a literal IP address; names are not resolved and give null without any
        // network traffic.
        if (!IPAddress.TryParse(host, out var address)) return null;
        // The socket's address family follows the parsed address, so IPv4 and IPv6 literals both
        // work.
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        using var bounded = Bound(timeout, cancellationToken);
        // On success the open socket is returned and the caller owns it; on failure it is disposed
        // here.
        try { await socket.ConnectAsync(new IPEndPoint(address, port), bounded.Token).ConfigureAwait(false); return socket; }
        catch (Exception error) when (error is SocketException or OperationCanceledException or ObjectDisposedException) { socket.Dispose(); return null; }
    }

    private static CancellationTokenSource Bound(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A zero or negative timeout, such as an expired remaining value, is raised to 1 ms. It
        // therefore cancels almost at once, because CancelAfter treats -1 ms as never and throws
        // below that.
        source.CancelAfter(timeout <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : timeout);
        return source;
    }
}
