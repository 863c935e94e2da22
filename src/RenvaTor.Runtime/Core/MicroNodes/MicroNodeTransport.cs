/*
 * Carries micro-node frames over a binary serial link. Each frame on the wire is the sync pair
 * 0xAA 0x55, a two-byte little-endian length, the canonical body and CR LF. MicroNodeSerialFraming
 * builds that layout for outgoing frames. MicroNodeSerialFrameReader parses incoming bytes one at
 * a time with a state machine that survives chunk boundaries, yielding decoded frames or refusal
 * reasons. MicroNodeSerialListener runs a background loop that feeds transport reads into the
 * reader and hands frames to a callback, and it reports the end of the stream unless it is being
 * disposed. Outgoing command writes are serialized under their own lock.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>Pure serial-frame wire format. Transport I/O lives with the live adopter, not in core parsing.</summary>
internal static class MicroNodeSerialFraming
{
    internal const byte SyncFirst = 0xAA;
    internal const byte SyncSecond = 0x55;
    internal const byte EndCr = 0x0D;
    internal const byte EndLf = 0x0A;

    /// <summary>
    /// Returns null when encoding fails or the body is empty or longer than 256 bytes. A 40-byte
    /// body yields a 46-byte array with wire[2] = 40, wire[3] = 0, the body at offsets 4–43, and CR
    /// LF last.
    /// </summary>
    internal static byte[]? BuildWireFrame(MicroNodeFrame frame)
    {
        byte[]? canonical = MicroNodeFrameCodec.EncodeCanonical(frame);
        if (canonical is null || canonical.Length is 0 or > 256)
        {
            return null;
        }

        byte[] wire = new byte[canonical.Length + 6];
        wire[0] = SyncFirst;
        wire[1] = SyncSecond;
        wire[2] = (byte)(canonical.Length & 0xFF);
        wire[3] = (byte)((canonical.Length >> 8) & 0xFF);
        canonical.CopyTo(wire, 4);
        wire[^2] = EndCr;
        wire[^1] = EndLf;
        return wire;
    }
}

/// <summary>
/// On success Frame is set and Refusal is null. Otherwise Frame is null and Refusal carries the
/// codec's reason or NodeIdMismatch.
/// </summary>
internal sealed record MicroNodeSerialRead(MicroNodeFrame? Frame, string? Refusal);

/// <summary>Incremental binary serial decoder. Leading text is skipped until 0xAA55; oversize/ malformed candidates reset.</summary>
internal sealed class MicroNodeSerialFrameReader
{
    internal const string NodeIdMismatch = "node_id_mismatch";
    /// <summary>
    /// The states follow the wire layout in order, and each byte advances, stays in or resets the
    /// state.
    /// </summary>
    private enum ParseState : byte
    {
        SearchingSync,
        SyncSecondByte,
        ReadingLengthLo,
        ReadingLengthHi,
        ReadingFrame,
        ReadingEndMarkerCr,
        ReadingEndMarkerLf
    }

    private readonly Guid sessionId;
    private readonly string expectedNodeId;
    private readonly Func<DateTimeOffset> clock;
    private readonly System.Threading.Lock gate = new();
    /// <summary>
    /// Holds only body bytes, without the sync, length or end markers.
    /// </summary>
    private readonly List<byte> frameBuffer = new(256);

    private ParseState state;
    private ushort expectedFrameLength;

    /// <summary>
    /// Throws on an empty session or an invalid node ID, so every constructed reader can decode.
    /// The clock is invoked once per completed frame and its value is passed to the codec.
    /// </summary>
    internal MicroNodeSerialFrameReader(Guid sessionId, string expectedNodeId, Func<DateTimeOffset> clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException("The serial micro-node reader needs an operating session.", nameof(sessionId));
        }

        if (!MicroNodeIdentity.IsValidSegment(expectedNodeId))
        {
            throw new ArgumentException("The serial micro-node reader needs a valid node ID.", nameof(expectedNodeId));
        }

        this.sessionId = sessionId;
        this.expectedNodeId = expectedNodeId;
        this.clock = clock;
    }

    /// <summary>
    /// Parser state persists between calls, so a frame split across several chunks is still
    /// assembled. Returns an empty list when no frame completes in this chunk.
    /// </summary>
    internal IReadOnlyList<MicroNodeSerialRead> Push(ReadOnlySpan<byte> bytes)
    {
        List<MicroNodeSerialRead>? reads = null;
        using (this.gate.EnterScope())
        {
            foreach (byte value in bytes)
            {
                MicroNodeSerialRead? read = this.ProcessByte(value);
                if (read is not null)
                {
                    (reads ??= []).Add(read);
                }
            }
        }

        return reads ?? (IReadOnlyList<MicroNodeSerialRead>)[];
    }

    /// <summary>
    /// Discards any partial frame and returns to searching for sync.
    /// </summary>
    internal void Reset()
    {
        using (this.gate.EnterScope())
        {
            this.ResetParser(0);
        }
    }

    private MicroNodeSerialRead? ProcessByte(byte value)
    {
        switch (this.state)
        {
            case ParseState.SearchingSync:
                if (value == MicroNodeSerialFraming.SyncFirst)
                {
                    this.state = ParseState.SyncSecondByte;
                }
                break;
            // A repeated 0xAA keeps waiting for 0x55, so the sequence AA AA 55 still synchronizes.
            case ParseState.SyncSecondByte:
                if (value == MicroNodeSerialFraming.SyncSecond)
                {
                    this.state = ParseState.ReadingLengthLo;
                }
                else
                {
                    this.state = value == MicroNodeSerialFraming.SyncFirst
                        ? ParseState.SyncSecondByte
                        : ParseState.SearchingSync;
                }
                break;
            case ParseState.ReadingLengthLo:
                this.expectedFrameLength = value;
                this.state = ParseState.ReadingLengthHi;
                break;
            case ParseState.ReadingLengthHi:
                // The length is little-endian: low byte 0x28 and high byte 0x00 give 40. Values
                // outside 20–256 drop the candidate, and a high byte of 0xAA is then treated as a
                // new sync start.
                this.expectedFrameLength |= (ushort)(value << 8);
                if (this.expectedFrameLength < 20 ||
                    this.expectedFrameLength > 256)
                {
                    this.ResetParser(value);
                }
                else
                {
                    this.frameBuffer.Clear();
                    this.state = ParseState.ReadingFrame;
                }
                break;
            // Body bytes are collected without inspection, so a body may itself contain AA 55 or
            // CR LF.
            case ParseState.ReadingFrame:
                this.frameBuffer.Add(value);
                if (this.frameBuffer.Count == this.expectedFrameLength)
                {
                    this.state = ParseState.ReadingEndMarkerCr;
                }
                break;
            // A wrong end byte discards the whole candidate. Body bytes already consumed are not
            // rescanned for sync.
            case ParseState.ReadingEndMarkerCr:
                if (value == MicroNodeSerialFraming.EndCr)
                {
                    this.state = ParseState.ReadingEndMarkerLf;
                }
                else
                {
                    this.ResetParser(value);
                }
                break;
            case ParseState.ReadingEndMarkerLf:
                if (value == MicroNodeSerialFraming.EndLf)
                {
                    // Decoding happens only after the full CR LF trailer. The parser resets
                    // afterwards whether or not decoding succeeded.
                    MicroNodeSerialRead read = this.DecodeBufferedFrame();
                    this.ResetParser(0);
                    return read;
                }
                this.ResetParser(value);
                break;
        }

        return null;
    }

    private MicroNodeSerialRead DecodeBufferedFrame()
    {
        // AsSpan exposes the list's backing storage without copying, so frameBuffer must not
        // change until the codec returns, and nothing here modifies it.
        if (!MicroNodeFrameCodec.DecodeCanonical(
            CollectionsMarshal.AsSpan(this.frameBuffer),
            this.sessionId,
            MicroNodeProtocol.BinarySerial,
            this.clock(),
            out MicroNodeFrame? frame,
            out string? why))
        {
            return new MicroNodeSerialRead(null, why);
        }

        // A frame that decodes but names another node is refused; the node ID comparison ignores
        // case.
        if (!MicroNodeText.EqualsIgnoreCase(frame!.Source.NodeId, this.expectedNodeId))
        {
            return new MicroNodeSerialRead(null, NodeIdMismatch);
        }

        return new MicroNodeSerialRead(frame, null);
    }

    /// <summary>
    /// The byte that broke the candidate may begin the next frame, so only a 0xAA candidate moves
    /// straight to waiting for the second sync byte.
    /// </summary>
    private void ResetParser(byte candidate)
    {
        this.expectedFrameLength = 0;
        this.frameBuffer.Clear();
        this.state = candidate == MicroNodeSerialFraming.SyncFirst
            ? ParseState.SyncSecondByte
            : ParseState.SearchingSync;
    }
}

/// <summary>Owns one direct serial micro-node reader/writer. The supervision host owns adoption and reconnect.</summary>
internal sealed class MicroNodeSerialListener : IAsyncDisposable
{
    private readonly Guid sessionId;
    private readonly IHardwareTransport transport;
    private readonly MicroNodeSerialFrameReader reader;
    private readonly Action<MicroNodeFrame> frameDecoded;
    private readonly Action<MicroNodeSerialListener, string> ended;
    private readonly CancellationTokenSource lifetime = new();
    private readonly object sendGate = new();
    private Task? loop;
    /// <summary>
    /// Set to 1 once by DisposeAsync via Interlocked; SendCommandFrame reads it to refuse writes
    /// after disposal.
    /// </summary>
    private int disposed;

    internal MicroNodeSerialListener(
        string nodeId,
        Guid sessionId,
        IHardwareTransport transport,
        System.TimeProvider clock,
        Action<MicroNodeFrame> frameDecoded,
        Action<MicroNodeSerialListener, string> ended)
    {
        this.NodeId = nodeId;
        this.sessionId = sessionId;
        this.transport = transport;
        this.frameDecoded = frameDecoded;
        this.ended = ended;
        // The reader's constructor validates the session and node ID, so invalid arguments make
        // this constructor throw.
        this.reader = new MicroNodeSerialFrameReader(sessionId, nodeId, clock.GetUtcNow);
    }

    internal string NodeId { get; }

    internal void Start()
    {
        // Once a loop is stored, later calls leave it in place.
        this.loop ??= Task.Run(this.ReadAsync);
    }

    /// <summary>
    /// Callbacks run synchronously on the loop in decode order, and one 512-byte buffer is reused
    /// for every receive. A zero-byte read ends with the EOF reason, and the listed I/O failures
    /// end with the read-failed reason.
    /// </summary>
    private async Task ReadAsync()
    {
        byte[] buffer = new byte[512];
        string why = "micro_node_serial_eof";
        try
        {
            while (!this.lifetime.IsCancellationRequested)
            {
                int count = await this.transport.ReceiveAsync(buffer, this.lifetime.Token).ConfigureAwait(false);
                if (count == 0)
                {
                    break;
                }

                foreach (MicroNodeSerialRead read in this.reader.Push(buffer.AsSpan(0, count)))
                {
                    if (read.Frame is { } frame)
                    {
                        this.frameDecoded(frame);
                    }
                    else if (read.Refusal is { Length: > 0 } refusal)
                    {
                        RuntimeTrace.Write("binary serial micro-node frame refused for " + this.NodeId + ": " + refusal);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (this.lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException or SocketException)
        {
            why = "micro_node_serial_read_failed";
        }

        // ended fires only when the loop stopped on its own, not when disposal stopped it.
        if (!this.lifetime.IsCancellationRequested)
        {
            this.ended(this, why);
        }
    }

    /// <summary>
    /// Returns false after disposal, for non-command frames, for frames from another session and
    /// when the wire frame cannot be built. It returns true only when Send reports the whole array
    /// written.
    /// </summary>
    internal bool SendCommandFrame(MicroNodeFrame frame)
    {
        if (Volatile.Read(ref this.disposed) != 0 ||
            frame.Kind != MicroNodeFrameKind.Command ||
            frame.Source.SessionId != this.sessionId)
        {
            return false;
        }

        byte[]? wire = MicroNodeSerialFraming.BuildWireFrame(frame);
        if (wire is null)
        {
            return false;
        }

        // Request order must equal wire order: hold the command gate across write.
        lock (this.sendGate)
        {
            try
            {
                return this.transport.Send(wire) == wire.Length;
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException or TimeoutException)
            {
                RuntimeTrace.Write("binary serial micro-node write failed for " + this.NodeId + ": " + exception.GetType().Name);
                return false;
            }
        }
    }

    /// <summary>
    /// Later calls return immediately. Cancelling first and then disposing the transport unblocks a
    /// pending receive. The loop is awaited before the token source is disposed, because the loop
    /// still reads its token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref this.disposed, 1) != 0)
        {
            return;
        }

        this.lifetime.Cancel();
        try
        {
            this.transport.Dispose();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            RuntimeTrace.Write("binary serial micro-node release failed for " + this.NodeId + ": " + exception.GetType().Name);
        }

        if (this.loop is not null)
        {
            try
            {
                await this.loop.ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException)
            {
            }
        }

        this.lifetime.Dispose();
    }
}
