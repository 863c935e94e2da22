/*
 * Declares immutable records for simulation mechanic work: a command carrying session, expected
 * revision, action and train, a locomotive's condition, and an event stamped with revision, tick
 * and operator.
 */
namespace RenvaTor.Runtime.Contracts;
/// <summary>
/// Every parameter after TrainId defaults to null, and Confirmed defaults to false, so callers may
/// leave them out.
/// </summary>
public sealed record SimulationMechanicCommand(
 Guid SessionId,long ExpectedRevision,string Action,Guid TrainId,
 Guid? WorkOrderId=null,long? AssignmentGeneration=null,Guid? LocomotiveId=null,
 string? WorkKind=null,string? SystemArea=null,string? Text=null,
 string? Outcome=null,string? Serviceability=null,double? MaximumSpeedMph=null,
 bool Confirmed=false);

public sealed record SimulationMechanicCondition(
 Guid LocomotiveId,string Status,double? MaximumSpeedMph,
 Guid? WorkOrderId,string Summary);

public sealed record SimulationMechanicEvent(
 Guid EventId,long Revision,Guid WorkOrderId,Guid SessionId,long Tick,
 Guid OperatorId,long AssignmentGeneration,string Kind,string? Text,
 string? Outcome,string? Serviceability,double? MaximumSpeedMph);
