/*
 * Queues encoded MQTT PUBLISH packets for one local reader and hands them out one per ReceiveAsync
 * call, while Send accepts nothing and always returns 0. Deliver may be called from several
 * threads, but only one reader may drain the queue. A full queue, BrokerStopped or Dispose all go
 * through End, which keeps only the first reason and completes the writer. After that, reads
 * return the packets still queued and then 0. Dispose runs once and then hands this instance to
 * the detach callback given at construction. NamesThisComputer separately decides whether a host
 * string refers to this machine.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core.MicroNodes;

internal sealed class MicroNodeBrokerFeedbackTransport : IHardwareMessageTransport, IHardwareTransportEnding
{
    internal const int MaximumQueuedPackets = 256;

    /// <summary>
    /// Holds at most 256 packets. TryWrite does not wait under FullMode.Wait, so a full queue makes
    /// TryWrite return false instead of blocking the broker.
    /// </summary>
    private readonly Channel<byte[]> packets = System.Threading.Channels.Channel.CreateBounded<byte[]>(new System.Threading.Channels.BoundedChannelOptions(MaximumQueuedPackets)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
    });
    private readonly Action<MicroNodeBrokerFeedbackTransport> detach;
    private string? endedReason;
    private int disposed;

    internal MicroNodeBrokerFeedbackTransport(Action<MicroNodeBrokerFeedbackTransport> detach) { this.detach = detach; }

    public string? EndedReason => System.Threading.Volatile.Read(ref endedReason);

    internal void Deliver(string topic, byte[] payload)
    {
        byte[] packet = MqttPacketCodec.EncodePublish(topic, payload);
        // An empty encoding is dropped without ending the transport.
        if (packet.Length == 0) return;
        // TryWrite also fails once the writer is completed, and End then keeps the earlier reason.
        if (!packets.Writer.TryWrite(packet)) End("micro_node_feedback_queue_full");
    }

    internal void BrokerStopped() => End("micro_node_broker_stopped");

    private void End(string reason)
    {
        // The first caller wins, so a later "connection_closed" from Dispose does not overwrite
        // "micro_node_feedback_queue_full".
        System.Threading.Interlocked.CompareExchange(ref endedReason, reason, null);
        packets.Writer.TryComplete();
    }

    public int Send(ReadOnlySpan<byte> packet) => 0;

    public async ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        // WaitToReadAsync returns false only when the writer is completed and the queue is empty,
        // which ends the stream with 0.
        if (!await packets.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false)) return 0;
        if (!packets.Reader.TryRead(out byte[]? packet)) return 0;
        // The buffer must hold a whole packet, because packets are never split across reads.
        if (packet.Length > buffer.Length) throw new InvalidDataException("micro_node_feedback_packet_too_large");
        packet.CopyTo(buffer);
        return packet.Length;
    }

    public void Dispose()
    {
        if (System.Threading.Interlocked.Exchange(ref disposed, 1) != 0) return;
        End("connection_closed");
        detach(this);
    }

    internal static bool NamesThisComputer(string host)
    {
        if (string.IsNullOrWhiteSpace(host) || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(host, System.Net.Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) return true;
        // Wildcard addresses count as this computer, as do loopback addresses and an empty or
        // whitespace host.
        return IPAddress.TryParse(host, out IPAddress? ip) && (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any));
    }
}
