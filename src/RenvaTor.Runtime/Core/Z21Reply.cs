/*
 * Holds one parsed reply as an immutable record: Kind and Header are positional, and every other
 * value is init-only and keeps its default unless set.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record Z21Reply(Z21ReplyKind Kind, int Header)
{
    internal int Address { get; init; }
    internal bool Flag { get; init; }
    internal int Speed { get; init; }
    internal bool Forward { get; init; }
    internal bool Busy { get; init; }
    internal uint Functions { get; init; }
    internal uint FunctionsKnown { get; init; }
    internal int Group { get; init; }
    /// <summary>
    /// Unset, this is a zero-length array rather than null; record equality compares the array by
    /// reference.
    /// </summary>
    internal byte[] Feedback { get; init; } = System.Array.Empty<byte>();
    internal byte CentralState { get; init; }
    internal byte CentralStateEx { get; init; }
    internal int MainCurrent { get; init; }
    internal int TrackVoltage { get; init; }
    internal int HardwareType { get; init; }
    internal int Firmware { get; init; }
    internal uint Serial { get; init; }
}
