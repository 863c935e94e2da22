using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// A composition command for one train in a simulation session.
/// </summary>
public sealed record SimulationCompositionCommand(
    Guid SessionId,
    string Action,
    Guid TrainId,
    TrainCompositionRequest Request);

/// <summary>
/// Rolling-stock choice for the Conductor.
/// DeclaredPosition is an optional position hint for the unit.
/// </summary>
public sealed record SimulationConductorEquipment(
    Guid RollingStockId,
    string Name,
    string RoadName,
    string RoadNumber,
    string RollingStockType,
    bool IsLocomotive,
    int? DeclaredPosition);

/// <summary>Conductor execution of a freight order against the expected freight and formation revisions.</summary>
public sealed record SimulationConductorFreightExecution(
    Guid OrderId,
    long ExpectedFreightRevision,
    long ExpectedFormationRevision,
    double? CutLengthMm,
    bool Confirmed);

/// <summary>Durable display/replay event.</summary>
public sealed record SimulationConductorEvent(
    long Sequence,
    Guid SessionId,
    long Tick,
    string Kind,
    Guid OperatorId,
    long AssignmentGeneration,
    string Text)
{
    /// <summary>
    /// Per-passenger allocation for this event; null when the event carries none.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public System.Collections.Immutable.ImmutableArray<SimulationPassengerAllocation>? Allocations { get; init; }
}
