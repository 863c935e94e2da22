/*
 * Immutable records for yardmaster planning: a build plan groups car IDs into destination blocks
 * under train limits, and each event carries a sequence, session, tick, operator and plan.
 */
namespace RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;

/// <summary>
/// JsonRequired makes System.Text.Json deserialization throw when Blocks or Limits is missing from
/// the JSON.
/// </summary>
public sealed record SimulationYardmasterBuildPlan([property: System.Text.Json.Serialization.JsonRequired] ImmutableArray<SimulationYardmasterDestinationBlock> Blocks, [property: System.Text.Json.Serialization.JsonRequired] SimulationYardmasterTrainLimits Limits);

public sealed record SimulationYardmasterDestinationBlock([property: System.Text.Json.Serialization.JsonRequired] int LegIndex, [property: System.Text.Json.Serialization.JsonRequired] System.Guid BlockId, [property: System.Text.Json.Serialization.JsonRequired] ImmutableArray<System.Guid> CarIds);

public sealed record SimulationYardmasterEvent(long Sequence, System.Guid SessionId, long Tick, string Kind, System.Guid OperatorId, long AssignmentGeneration, SimulationYardmasterPlan Plan, System.Guid? InspectionId, long? EngineerAssignmentGeneration, string Text);
