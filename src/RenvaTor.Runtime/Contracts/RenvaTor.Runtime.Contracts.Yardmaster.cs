/*
 * Declares immutable records for a snapshot of a yardmaster job, pairing its plan with target and
 * actual equipment, inspection, handoff and assignment state, events and allowed actions.
 */
using System;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Record equality compares the ImmutableArray members by their underlying array reference, so two
/// observations with identical contents in separate arrays are not equal.
/// </summary>
public sealed record SimulationYardmasterJobObservation(
    Guid YardmasterJobId,
    Guid EngineerJobId,
    Guid TrainId,
    string Stage,
    SimulationYardmasterPlan Plan,
    System.Collections.Immutable.ImmutableArray<SimulationConductorEquipment> TargetEquipment,
    System.Collections.Immutable.ImmutableArray<SimulationConductorEquipment> ActualEquipment,
    double ActualLengthMm,
    long FormationRevision,
    bool TargetMatches,
    bool AtOrigin,
    Guid? LatestInspectionId,
    Guid? ReadyInspectionId,
    bool ReadyForHandoff,
    bool HandoffAccepted,
    Guid? AssignedOperatorId,
    long AssignmentGeneration,
    bool AssignmentRequired,
    Guid? EngineerAssignedOperatorId,
    long EngineerAssignmentGeneration,
    System.Collections.Immutable.ImmutableArray<SimulationYardmasterEvent> Events,
    System.Collections.Immutable.ImmutableArray<string> AllowedActions,
    string Reason);

public sealed record SimulationYardmasterPlan(
    System.Collections.Immutable.ImmutableArray<Guid> CarIds,
    double LengthMm)
{
    /// <summary>
    /// When Build is null it is left out of the written JSON. It is init-only rather than
    /// positional, so deconstruction skips it, though equality still compares it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationYardmasterBuildPlan? Build { get; init; }
}
