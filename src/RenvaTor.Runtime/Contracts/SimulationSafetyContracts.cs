/*
 * Immutable records carry a train formation exchange: a request holding an expected revision and
 * car ids, a paged snapshot of members and stock with edit permission, and a flagman observation.
 * As records, they compare by value.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationFormationStock(SimulationConductorEquipment Equipment, Guid? AssignedTrainId, double? KnownLengthMm)
{ [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? DetachedCutId { get; init; } }

public sealed record SimulationFormationRequest(long ExpectedRevision, ImmutableArray<Guid> CarIds, double? LengthMm = null, int Page = 0, string Search = "");

public sealed record SimulationFormationSnapshot(Guid SessionId, Guid TrainId, long Revision, long SavedRevision, double LengthMm,
    ImmutableArray<SimulationConductorEquipment> Members, ImmutableArray<SimulationFormationStock> Stock, int Page, int PageSize,
    int TotalStock, string Search, bool CanEdit, string? Reason = null);

public sealed record SimulationFlagmanObservation(Guid Id, bool IsOn, bool Disarmed, long OnElapsedMilliseconds);
