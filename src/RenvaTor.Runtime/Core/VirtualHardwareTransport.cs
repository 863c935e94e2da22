using System.Threading.Channels;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The in-process wire of a virtual endpoint (the simulator): every byte sent is received back in
/// order, as a line would carry both the host's commands and the layout's reports. The wire holds
/// at most <see cref="MaximumQueuedWrites"/> unread writes; a write beyond that is refused (Send
/// returns 0) rather than growing without bound. Disposing ends the wire, and a read then returns 0.
/// </summary>
internal sealed class VirtualHardwareTransport : IHardwareTransport
{
    internal const int MaximumQueuedWrites = 4096;
    private readonly Channel<byte[]> wire = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(MaximumQueuedWrites)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.Wait,
    });
    private readonly object gate = new();
    private byte[]? remainder;
    private int remainderOffset;
    private int disposed;

    public int Send(ReadOnlySpan<byte> packet)
    {
        if (Volatile.Read(ref disposed) != 0) throw new ObjectDisposedException(nameof(VirtualHardwareTransport));
        if (packet.IsEmpty) return 0;
        return wire.Writer.TryWrite(packet.ToArray()) ? packet.Length : 0;
    }

    public async ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        if (buffer.IsEmpty) return 0;
        byte[] chunk;
        int offset;
        lock (gate)
        {
            chunk = remainder!;
            offset = remainderOffset;
            remainder = null;
        }

        if (chunk is null)
        {
            if (!await wire.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false)
                || !wire.Reader.TryRead(out chunk!))
                return 0;
            offset = 0;
        }

        // A write larger than the reader's buffer is handed out over several reads, in order.
        var count = Math.Min(buffer.Length, chunk.Length - offset);
        chunk.AsSpan(offset, count).CopyTo(buffer.Span);
        if (offset + count < chunk.Length)
        {
            lock (gate)
            {
                remainder = chunk;
                remainderOffset = offset + count;
            }
        }

        return count;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        wire.Writer.TryComplete();
    }
}
