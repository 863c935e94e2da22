namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// A copy of what the registry knows about one micro-node: whether it is online, when it was
/// last heard, its frame counters and the health figures from its last heartbeat.
/// </summary>
internal sealed record MicroNodeStatus
{
    internal MicroNodeIdentity Identity { get; init; }
    internal bool Online { get; init; }
    internal DateTimeOffset? LastSeenUtc { get; init; }
    internal bool HasSequence { get; init; }
    internal uint LastSequenceNumber { get; init; }
    internal ulong FramesReceived { get; init; }
    internal ulong FramesDropped { get; init; }
    internal ulong FramesDeduped { get; init; }
    internal ulong FramesRejected { get; init; }
    internal uint UptimeMs { get; init; }
    internal ushort BatteryMv { get; init; }
    internal sbyte RssiDbm { get; init; }
}
