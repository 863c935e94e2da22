/*
 * Carries hardware packets over a connected UDP socket. ConnectAsync opens and connects the socket
 * and wraps it with the default 250 ms send timeout. If connecting or wrapping throws, it disposes
 * the socket and rethrows, so the caller gets either a transport or the exception. Send takes one
 * datagram of 1 to 1400 bytes, and ReceiveAsync hands straight to the socket. The transport owns
 * the socket and disposes it once.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaTor.Runtime.Core
{
    internal sealed class UdpHardwareTransport : IHardwareTransport
    {
        internal const int MaximumDatagram = 1400;
        private readonly Socket socket;
        /// <summary>
        /// Set to 1 by the first Dispose; Interlocked.Exchange lets concurrent or repeated calls
        /// dispose the socket only once.
        /// </summary>
        private int disposed;

        internal UdpHardwareTransport(
            Socket socket,
            int sendTimeoutMilliseconds = 250)
        {
            // The socket must already be connected, since Send and ReceiveAsync name no endpoint;
            // the blocking send timeout is kept within 1..1000 ms.
            if (!socket.Connected || socket.SocketType != SocketType.Dgram
                || sendTimeoutMilliseconds is < 1 or > 1000)
            {
                throw new InvalidDataException(
                    "Datagram transport or write bound is invalid.");
            }

            this.socket = socket;
            socket.SendTimeout = sendTimeoutMilliseconds;
        }

        internal static async Task<IHardwareTransport> ConnectAsync(
            HardwareTransportEndpoint endpoint,
            CancellationToken cancellation)
        {
            var socket = new Socket(SocketType.Dgram, ProtocolType.Udp);
            try
            {
                await socket.ConnectAsync(
                    endpoint.Host,
                    endpoint.Port,
                    cancellation).ConfigureAwait(false);
                return new UdpHardwareTransport(socket);
            }
            catch (Exception)
            {
                socket.Dispose();
                throw;
            }
        }

        public int Send(ReadOnlySpan<byte> packet)
        {
            // Empty and oversized packets throw before anything reaches the socket.
            if (packet.IsEmpty || packet.Length > MaximumDatagram)
            {
                throw new InvalidDataException(
                    "datagram_packet_size_invalid");
            }

            return this.socket.Send(packet, SocketFlags.None);
        }

        public ValueTask<int> ReceiveAsync(
            Memory<byte> buffer,
            CancellationToken cancellationToken) =>
            this.socket.ReceiveAsync(buffer, SocketFlags.None, cancellationToken);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref this.disposed, 1) != 0)
            {
                return;
            }

            this.socket.Dispose();
        }
    }
}
