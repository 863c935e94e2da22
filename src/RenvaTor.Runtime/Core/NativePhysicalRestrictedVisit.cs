namespace RenvaTor.Runtime.Core;

/// <summary>Runtime-owned evidence for a node and optional outgoing edge.</summary>
internal sealed record NativePhysicalRestrictedVisit(Guid NodeId, Guid IncomingEdgeId, Guid? OutgoingEdgeId, double DistanceMm, bool DistanceKnown);
