/*
 * Declares immutable data records: one for a parked cut of cars on a leg, with its setout sequence
 * and track footprint, and one for a command sent to a simulation session, named by an action
 * string with optional train, position, direction, speed and length values.
 */
using System;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationServiceParkedCut(Guid CutId, int LegIndex, System.Collections.Immutable.ImmutableArray<Guid> CarIds, long SetoutMoveSequence, bool SecuredForPickup, System.Collections.Immutable.ImmutableArray<SimulationPassengerTrackSpan> Footprint);

public sealed record SimulationSessionCommand(Guid SessionId, string Action, Guid? TrainId = null, Guid? EdgeId = null, double? OffsetMm = null, bool? Forward = null, int? SpeedStep = null, double? LengthMm = null)
{
    /// <summary>
    /// Each payload below can only be set by initializer and is left out of serialized JSON when
    /// null, so a command carries only the parts its action sets.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? EngineerJobId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? EngineerAssignmentGeneration { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationRestrictedReport? RestrictedReport { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationFormationRequest? Formation { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SimulationFreightRequest? Freight { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Symbol { get; init; }
}
