/*
 * Immutable records carry freight state between callers: a snapshot of a train with revision
 * counters, members, cuts, moves and a switch flag; a request with expected revisions and an
 * optional cut id, tail car count or cut length; and a remainder of cars placed on an edge at an
 * offset.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationFreightSnapshot(
    Guid SessionId,
    Guid TrainId,
    long Revision,
    long SavedRevision,
    long FormationRevision,
    double LengthMm,
    ImmutableArray<SimulationConductorEquipment> Members,
    ImmutableArray<SimulationFreightCut> Cuts,
    ImmutableArray<SimulationFreightMove> Moves,
    bool CanSwitch,
    string? Reason = null);

public sealed record SimulationFreightRequest(
    long ExpectedRevision = 0,
    long ExpectedFormationRevision = 0,
    Guid? CutId = null,
    int? TailCarCount = null,
    double? CutLengthMm = null,
    bool Confirmed = false)
{
    /// <summary>
    /// When this is null, the property is left out of serialized JSON. Requests without pickup cars
    /// therefore omit the field instead of writing null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<Guid>? PickupCarIds { get; init; }
}

public sealed record SimulationFreightRemainder(
    ImmutableArray<Guid> CarIds,
    double LengthMm,
    Guid EdgeId,
    double OffsetMm,
    bool AlongEdge);
