/*
 * Describes one locomotive work order: kind, area, status, assignee with its generation, event
 * history, and the currently allowed actions with a reason.
 */
using System.Collections.Immutable;
namespace RenvaTor.Runtime.Contracts;
public sealed record SimulationMechanicWork(
    Guid WorkOrderId,
    Guid LocomotiveId,
    string WorkKind,
    string SystemArea,
    string Status,
    Guid? AssignedOperatorId,
    long AssignmentGeneration,
    ImmutableArray<SimulationMechanicEvent> Events,
    ImmutableArray<string> AllowedActions,
    string Reason);
