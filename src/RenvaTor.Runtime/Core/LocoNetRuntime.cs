/*
 * Builds LocoNet packets (checksummed frames, immediate DCC packets, turnout requests) and models
 * a turnout pulse as an ON result plus an optional awaited OFF result. LocoNetSensorReceiver reads
 * raw bytes from a stream, splits them into frames and forwards decodable sensor reports to a
 * SensorFeedbackStore. It does this under an input tenure opened for its connection id, and it
 * closes that tenure and disposes the stream when the run ends.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Ports;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

static class LocoNetPackets
{
    /// <summary>
    /// The payload must start with an opcode byte (MSB set) and be at most 0x7e bytes. The checksum
    /// starts at 0xff and XORs each payload byte, so XOR over the whole packet gives 0xff. Example:
    /// [0xb0, 0x05, 0x30] gives 0xff^0xb0=0x4f, ^0x05=0x4a, ^0x30=0x7a.
    /// </summary>
    internal static byte[] Complete(ReadOnlySpan<byte> payload)
    {
        if (payload.Length == 0 || (payload[0] & 0x80) == 0 ||
            payload.Length > 0x7e)
        {
            throw new InvalidDataException("LocoNet packet payload is invalid.");
        }
        var packet = new byte[payload.Length + 1];
        payload.CopyTo(packet);
        var checksum = (byte)0xff;
        foreach (var value in payload)
        {
            checksum ^= value;
        }
        packet[^1] = checksum;
        return packet;
    }

    internal static byte[] ImmediatePacket(
        ReadOnlySpan<byte> packet,
        int sendCount)
    {
        // The last input byte is excluded, so 1 to 5 bytes are packed.
        var length = packet.Length - 1;
        if (length is < 1 or > 5 || sendCount is < 1 or > 8)
        {
            throw new InvalidDataException("Immediate packet is invalid.");
        }
        // OPC_IMM_PACKET packs up to five packet bytes into the low seven
        // bits of its data bytes; the high byte collects each byte's MSB.
        var high = (byte)0;
        var low = new byte[5];
        for (var index = 0; index < length; ++index)
        {
            if ((packet[index] & 0x80) != 0)
            {
                // Example: packet byte 0 = 0x83 sets bit 0 of high and stores 0x03; unused low
                // slots stay 0.
                high |= (byte)(1 << index);
            }
            low[index] = (byte)(packet[index] & 0x7f);
        }
        // The fourth byte holds (sendCount-1) in bits 0-2 and the length in bits 4-6, so sendCount
        // 3 and length 3 give 0x32. The five fixed bytes plus five low bytes plus the checksum
        // make 11 bytes, matching 0x0b.
        var payload = new List<byte>
        {
            0xed, 0x0b, 0x7f,
            (byte)(sendCount - 1 & 0x07 | (length & 0x07) << 4),
            high,
        };
        payload.AddRange(low);
        return Complete(payload.ToArray());
    }

    internal static byte[] Turnout(
        int address,
        TurnoutPosition position,
        bool on)
    {
        if (address is < 1 or > 2048 ||
            position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse))
        {
            throw new InvalidDataException("Turnout target is invalid.");
        }
        // Addresses 1..2048 become index 0..2047: the low 7 bits go in the second byte, and the
        // upper 4 bits go in the third together with 0x20 for Normal and 0x10 for on. Example:
        // address 200, Normal, on gives index 199, so 0x47 and 0x31.
        var addressIndex = address - 1;
        return Complete([
            0xb0,
            (byte)(addressIndex & 0x7f),
            (byte)(addressIndex >> 7 |
                (position == TurnoutPosition.Normal ? 0x20 : 0) |
                (on ? 0x10 : 0))
        ]);
    }
}

sealed record LocoNetPendingPulseOff(
    byte[] Packet,
    long StartedAt,
    TaskCompletionSource<HardwareWriteResult> Completion,
    LocoNetWriteTenures Tenures = null,
    bool Armed = true,
    TimeSpan Duration = default);

// Refused ON has null OFF.
sealed record LocoNetPulseDispatch(
    HardwareWriteResult PulseOn,
    Task<HardwareWriteResult> PulseOff)
{
    /// <summary>
    /// A refused ON carries a null OFF task, so SettleAsync returns without awaiting anything.
    /// </summary>
    internal static LocoNetPulseDispatch Refuse(string reason) =>
        new(HardwareWriteResult.Refuse(reason), null);

    internal async Task<TurnoutOutputOutcome> SettleAsync() =>
        new(PulseOn, PulseOff is null
            ? null
            : await PulseOff.ConfigureAwait(false));
}

sealed record TurnoutOutputOutcome(
    HardwareWriteResult On,
    HardwareWriteResult Off)
{
    internal bool OnUncertain => On.EffectUncertain;

    /// <summary>
    /// A missing OFF never counts as unconfirmed.
    /// </summary>
    internal bool OffUnconfirmed =>
        Off is not null && (!Off.Accepted || Off.EffectUncertain);

    internal bool Incomplete => OnUncertain || OffUnconfirmed;

    /// <summary>
    /// ON problems take precedence over OFF ones, with a fallback reason when none is given. Null
    /// means ON was accepted and certain and OFF is either absent or confirmed.
    /// </summary>
    internal string Failure =>
        !On.Accepted || On.EffectUncertain
            ? On.Reason ?? "native_physical_turnout_output_uncertain"
            : !OffUnconfirmed
                ? null
                : Off.Reason ?? "native_physical_turnout_off_unconfirmed";
}

sealed class LocoNetSensorReceiver
{
    Stream input;
    SensorFeedbackStore feedback;
    Guid connectionId;
    readonly LocoNetFrameDecoder decoder = new();
    long acceptedReports;
    long otherFrames;
    int started;

    public LocoNetSensorReceiver(
        Stream input,
        SensorFeedbackStore feedback,
        Guid connectionId)
    {
        this.input = input;
        this.feedback = feedback;
        this.connectionId = connectionId;
    }

    /// <summary>
    /// The counters are updated with Interlocked and read the same way, so other threads can poll
    /// them while RunAsync runs.
    /// </summary>
    internal long AcceptedReports => Interlocked.Read(ref acceptedReports);
    internal long OtherFrames => Interlocked.Read(ref otherFrames);

    internal async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // The Exchange makes a second call throw even when it races the first, so each instance
        // runs once.
        if (Interlocked.Exchange(ref started, 1) != 0)
        {
            throw new InvalidOperationException(
                "Sensor receiver cannot be restarted or shared.");
        }
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(feedback);
        // Once past the null checks, the stream is disposed when the run ends, whether by end of
        // stream, cancellation or exception.
        var ownedInput = input;
        try
        {
            if (!input.CanRead)
            {
                throw new InvalidOperationException(
                    "Sensor input stream is not readable.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            var tenure = feedback.OpenInput(connectionId);
            // The registration withdraws the tenure as soon as cancellation fires, even while a
            // read is pending. The finally below closes it on every other exit.
            using var withdrawal = cancellationToken.Register(() =>
                feedback.CloseInput(tenure));
            try
            {
                var buffer = new byte[4096];
                long readSequence = 0;
                while (true)
                {
                    var count = await input.ReadAsync(
                        buffer, cancellationToken).ConfigureAwait(false);
                    if (count == 0)
                    {
                        // A zero-byte read means end of stream and ends the run normally.
                        return;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    // Every read gets one receipt with a sequence starting at 1, and all reports
                    // from that read share it. The checked increment throws instead of wrapping.
                    var receipt = feedback.CreateTransportReceipt(
                        tenure, checked(++readSequence));
                    if (receipt is null)
                    {
                        // This check comes first so that a withdrawal caused by cancellation
                        // surfaces as cancellation rather than as InvalidOperationException.
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new InvalidOperationException(
                            "Sensor input tenure was withdrawn.");
                    }
                    foreach (var rawFrame in decoder.Push(
                        buffer.AsSpan(0, count)))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!LocoNetSensorReport.TryDecode(
                            rawFrame,
                            out var report))
                        {
                            // Frames that do not decode as sensor reports are only counted, not
                            // forwarded.
                            Interlocked.Increment(ref otherFrames);
                            continue;
                        }
                        if (!feedback.Report(
                            tenure,
                            report.Address,
                            report.Active,
                            receipt))
                        {
                            // A refused report is handled the same way as a missing receipt.
                            cancellationToken.ThrowIfCancellationRequested();
                            throw new InvalidOperationException(
                                "Sensor input tenure was withdrawn.");
                        }
                        Interlocked.Increment(ref acceptedReports);
                    }
                }
            }
            finally
            {
                feedback.CloseInput(tenure);
            }
        }
        finally
        {
            if (ownedInput is not null)
            {
                await ownedInput.DisposeAsync();
            }
        }
    }
}
