using System.Buffers.Binary;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// Length-prefixed framing over a mesh stream. A frame is a four-byte
/// big-endian count covering everything after it, one channel byte, and
/// the envelope. The count is bounded before any buffer is allocated
/// because the bytes are a remote peer's.
/// </summary>
internal static class MeshFrameIo
{
    internal const int HeaderBytes = 5;

    internal static async ValueTask WriteAsync(
        Stream stream, byte channel, ReadOnlyMemory<byte> envelope,
        CancellationToken cancellationToken)
    {
        // Only channels 1 and 2 exist, control and event; the reader rejects any other value, so a
        // bad one is caught here before it is sent.
        if (channel is not (1 or 2))
        {
            throw new ArgumentOutOfRangeException(nameof(channel));
        }
        // 262144 bytes (256 KiB) is the envelope ceiling; with the channel byte the count stays
        // within the 262145 the reader accepts.
        if (envelope.Length is < 1 or > 262144)
        {
            throw new ArgumentOutOfRangeException(nameof(envelope));
        }
        // A rented array may be longer than requested, so only the first HeaderBytes +
        // envelope.Length bytes are written.
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(HeaderBytes + envelope.Length);
        try
        {
            // The count includes the channel byte: a 10-byte envelope is sent with a count of 11,
            // so the frame is 15 bytes in total.
            BinaryPrimitives.WriteInt32BigEndian(buffer, envelope.Length + 1);
            buffer[4] = channel;
            envelope.Span.CopyTo(buffer.AsSpan(HeaderBytes));
            await stream.WriteAsync(
                buffer.AsMemory(0, HeaderBytes + envelope.Length), cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// The next frame, or null on a clean end between frames. A hostile
    /// or desynchronized length is a closed link, never an allocation.
    /// </summary>
    internal static async ValueTask<(byte Channel, byte[] Envelope)?> ReadAsync(
        Stream stream, CancellationToken cancellationToken)
    {
        byte[] header = new byte[HeaderBytes];
        int read = 0;
        while (read < 4)
        {
            int count = await stream.ReadAsync(header.AsMemory(read, 4 - read), cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                // End of stream before any header byte is a clean close; end of stream partway
                // through the count means a truncated frame.
                if (read == 0)
                {
                    return null;
                }
                throw new IOException("mesh_link_closed");
            }
            read += count;
        }
        int length = BinaryPrimitives.ReadInt32BigEndian(header);
        // A count of at least 2 guarantees a non-empty envelope, and the upper bound is checked
        // before allocating; negative counts fail here too.
        if (length is < 2 or > 262145)
        {
            throw new InvalidDataException("mesh_link_protocol_violation");
        }
        await stream.ReadExactlyAsync(header.AsMemory(4, 1), cancellationToken).ConfigureAwait(false);
        byte channel = header[4];
        if (channel is not (1 or 2))
        {
            throw new InvalidDataException("mesh_link_protocol_violation");
        }
        byte[] envelope = new byte[length - 1];
        await stream.ReadExactlyAsync(envelope, cancellationToken).ConfigureAwait(false);
        return (channel, envelope);
    }
}
