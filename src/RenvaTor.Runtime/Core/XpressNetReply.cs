/*
 * Holds one decoded reply: Kind and Header come from the constructor, and every other value is an
 * init-only property that stays at its default, zero, false or null, unless the creator sets it.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record XpressNetReply(XpressNetReplyKind Kind, int Header)
{
    internal int Address { get; init; }
    internal bool Flag { get; init; }
    internal int PairedAddress { get; init; }
    internal bool? PairedFlag { get; init; }
    internal int Nibble { get; init; }
    internal byte Inputs { get; init; }
    internal int Speed { get; init; }
    internal bool Forward { get; init; }
    internal bool Busy { get; init; }
    internal bool WithFeedback { get; init; }
    internal uint Functions { get; init; }
    internal uint FunctionsKnown { get; init; }
    internal bool EmergencyStop { get; init; }
    internal int Version { get; init; }
    internal int StationType { get; init; }
    internal string? Refusal { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    internal IReadOnlyList<XpressNetReply> Pairs { get; init; } = [];
}
