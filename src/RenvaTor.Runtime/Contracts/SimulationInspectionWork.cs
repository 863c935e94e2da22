/*
 * Immutable snapshot of one train inspection: its status, conductor equipment, current and
 * previous operator with an assignment generation, focus car, departure readiness, allowed actions
 * and event history.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationInspectionWork(
    Guid InspectionId,
    Guid TrainId,
    string Status,
    ImmutableArray<SimulationConductorEquipment> Equipment,
    Guid? AssignedOperatorId,
    Guid? LastAssignedOperatorId,
    long AssignmentGeneration,
    Guid? FocusCarId,
    string Focus,
    bool SourceMatches,
    bool ReadyForDeparture,
    string Reason,
    ImmutableArray<string> AllowedActions,
    ImmutableArray<SimulationInspectionEvent> Events);
