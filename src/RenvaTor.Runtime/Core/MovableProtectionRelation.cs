/*
 * Two immutable records: a relation from a source mast and signal node, with an optional
 * destination mast, to its ports, nodes, edges and turnout constraints; and an issue with an
 * optional location.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;
/// <summary>
/// Record equality compares these arrays and sets by reference, not by contents.
/// </summary>
internal sealed record MovableProtectionRelation(Guid SourceMastId,Guid SourceSignalNodeId,Guid? DestinationMastId,MovableTraversalKind Kind,ImmutableArray<string> DevicePorts,
    ImmutableArray<Guid> NodeIds,ImmutableArray<Guid> EdgeIds,ImmutableArray<RuntimeTurnoutConstraint> TurnoutRequirements,
    ImmutableHashSet<int> SatisfyingWirePositions,ImmutableHashSet<Guid> CoveredRouteIds,bool Complete);
/// <summary>
/// Every location field defaults to null, so an issue can be made from a reason alone.
/// </summary>
internal sealed record MovableProtectionIssue(string Reason, Guid? NodeId=null, Guid? EdgeId=null, string? Port=null, Guid? MastId=null);
