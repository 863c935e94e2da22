/*
 * Records one slot snapshot with the epochs, sequence, timestamp, opcode and motion that produced
 * it, plus custody and foreign-writer flags.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record LocoNetSlotObservation(
    LocoNetSlotSnapshot Slot,
    Guid ConnectionEpoch,
    Guid InputEpoch,
    long Sequence,
    long ObservedAtTimestamp,
    byte Opcode,
    LocoNetMotionObservation? Motion,
    uint ReportedFunctions,
    string CabId,
    LocoNetCabAttribution Attribution)
{
    internal LocoNetDecoderCustody DecoderCustody { get; init; }
    internal bool ForeignWriter { get; init; }
    internal bool ForeignMotion { get; init; }
    /// <summary>
    /// With a motion, opcode 0xA1 reports no speed and 0xA0 reports no direction.
    /// </summary>
    internal bool ReportsSpeed => Motion is not null && Opcode != 0xA1;
    internal bool ReportsDirection => Motion is not null && Opcode != 0xA0;
}
