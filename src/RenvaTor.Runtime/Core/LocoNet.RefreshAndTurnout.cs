using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using NorraTia.Domain.Enums.RenvaTor;
namespace RenvaTor.Runtime.Core;
/// <summary>
/// One accessory switch request for a turnout. It carries its fence (<see cref="LocoNetTurnoutFence"/>), its
/// cancellation and the completion that receives the dispatch outcome or a refusal.
/// </summary>
internal sealed record LocoNetTurnoutIntent(
    int Address,
    TurnoutPosition Position,
    LocoNetTurnoutFence Fence,
    CancellationToken Cancellation,
    TaskCompletionSource<LocoNetPulseDispatch> Completion,
    PoweredTurnoutCommand? Device = null) : LocoNetAccessoryIntent
{
    internal NmraExtendedAccessory? Extended { get; init; }

    internal TurnoutOutputSettings? Settings { get; init; }

    /// <summary>
    /// Defaults to empty, so readers need no null check when no feedback is set.
    /// </summary>
    internal IReadOnlyList<(TurnoutFeedbackAddress Address, TurnoutPosition Position)> Readings { get; init; }
        = Array.Empty<(TurnoutFeedbackAddress Address, TurnoutPosition Position)>();

    /// <summary>
    /// TrySetResult keeps whichever outcome lands first, so refusing an intent that has already
    /// completed changes nothing. The dispatch is left null.
    /// </summary>
    internal override void Refuse(string reason, bool effectUncertain = false) => Completion.TrySetResult(new(
        new(false, reason, effectUncertain), null));
}
/// <summary>
/// The bus's own turnout report: a short-form accessory output notice (OPC_SW_REP) that names the turnout
/// address and which of its outputs is on.
/// </summary>
internal sealed record LocoNetTurnoutReport(int Address, TurnoutPosition Position)
{
    internal static bool TryDecode(ReadOnlySpan<byte> frame, out LocoNetTurnoutReport? report)
    {
        // Every false return leaves report null.
        report = null;
        // B1 sn1 sn2 chk, both payload bytes clear; chk is the XOR of the others.
        if (frame.Length != 4 || frame[0] != 0xB1
            || (frame[1] & 0x80) != 0 || (frame[2] & 0x80) != 0
            || (frame[0] ^ frame[1] ^ frame[2] ^ frame[3]) != 0xFF)
        {
            return false;
        }
        // Bit 0x40 marks an input (sensor) report rather than an output report, so it is not a turnout.
        if ((frame[2] & 0x40) != 0)
        {
            return false;
        }
        // Bit 0x20 is the closed output, bit 0x10 the thrown output; exactly one must be on.
        var active = (frame[2] & 0x20) != 0;
        var inactive = (frame[2] & 0x10) != 0;
        // Both outputs on, or both off, gives no report rather than a guessed position.
        if (active == inactive)
        {
            return false;
        }
        // The bus address is zero-based: sn1 gives the low seven bits and the low nibble of sn2
        // the high four, so results run 1..2048. With sn1 0x05 and sn2 0x21, 1 + (0x05 | 0x01 <<
        // 7) = 134.
        var address = 1 + (frame[1] | ((frame[2] & 0x0F) << 7));
        report = new(address, active ? TurnoutPosition.Closed : TurnoutPosition.Thrown);
        return true;
    }
}
/// <summary>
/// The three tenures one accessory write holds on the shared wire, under one owner. Releasing clears them,
/// so a second release disposes nothing again.
/// </summary>
internal sealed class LocoNetWriteTenures
{
    internal HardwareWriteUse? Source { get; set; }

    internal HardwareWriteUse? Route { get; set; }

    internal HardwareWriteUse? Grant { get; set; }

    internal bool Entered { get; set; }

    /// <summary>
    /// Entered is left as it is.
    /// </summary>
    internal void Release()
    {
        Source?.Dispose();
        Route?.Dispose();
        Grant?.Dispose();
        Source = null;
        Route = null;
        Grant = null;
    }
}
