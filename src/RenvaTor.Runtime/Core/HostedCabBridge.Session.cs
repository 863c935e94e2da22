using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>Operation-tenure client generation for a canonical hosted cab.</summary>
internal sealed record HostedCabClientHandle(
    Guid Identity,
    Guid RuntimeId,
    Guid SessionId,
    Guid SourceIdentity,
    Guid ClientTenureId,
    string Hu,
    SourceTenureProof ClientProof)
{
    /// <summary>
    /// A with-copy shares this slot instance, and record equality compares it too.
    /// </summary>
    internal HostedTurnoutGrantSlot PanelGrants { get; } = new();
}

/// <summary>Claim result for a standalone hosted cab client tenure path.</summary>
internal sealed record HostedCabClientOpenResult(bool Accepted, HostedCabClientHandle? Client, string Reason)
{
    /// <summary>
    /// A refusal always has a null Client.
    /// </summary>
    internal static HostedCabClientOpenResult Refuse(string reason)
    {
        return new HostedCabClientOpenResult(false, null, reason);
    }
}

/// <summary>Confirmed decoder function bits and known mask captured at a publication boundary.</summary>
internal sealed record HostedCabConfirmedFunctions(uint Bits, uint Known)
{
    /// <summary>
    /// Defaults to no edges, so Edges is never null here.
    /// </summary>
    internal HostedCabFunctionEdges Edges { get; init; } = HostedCabFunctionEdges.None;
}

/// <summary>One observed decoder-function edge with its sequence number in the stream.</summary>
internal sealed record HostedCabFunctionEdge(long Sequence, int Number, bool On);

/// <summary>Bounded per-stream function-edge evidence distinct from confirmed bits.</summary>
internal sealed record HostedCabFunctionEdges(Guid Stream, long Latest, ImmutableArray<HostedCabFunctionEdge> Recent)
{
    /// <summary>
    /// Latest 0 matches a source that has issued no edge.
    /// </summary>
    internal static HostedCabFunctionEdges None { get; } = new HostedCabFunctionEdges(Guid.Empty, 0L, ImmutableArray<HostedCabFunctionEdge>.Empty);
}
