/*
 * Immutable snapshot of a ground job: its assignment, order progress, protection, events and
 * permitted actions.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Record equality compares the ImmutableArray members by their underlying array reference, not by
/// their contents.
/// </summary>
public sealed record SimulationGroundWork(
    Guid GroundJobId,
    string Role,
    string SourceOrdersSha256,
    Guid? AssignedOperatorId,
    long AssignmentGeneration,
    bool AssignmentRequired,
    Guid? ActiveOrderId,
    ImmutableArray<SimulationGroundOrderProgress> Orders,
    SimulationGroundProtection Protection,
    ImmutableArray<SimulationGroundEvent> Events,
    ImmutableArray<string> AllowedActions,
    string Reason);
