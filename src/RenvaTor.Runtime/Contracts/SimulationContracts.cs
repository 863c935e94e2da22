/*
 * Immutable records for simulation industry data: session commands checked against an expected
 * revision, cycle ticks, per-car load state, hostler observations, and service requests for cars
 * on an edge span.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationHostlerServiceObservation(
    Guid RollingStockId, string Kind, string Evidence);

public sealed record SimulationIndustryCarState(
    Guid RollingStockId,
    string LoadState,
    string Commodity);

/// <summary>
/// Service, WorkId and Confirmed have defaults, so a command needs only session, revision and
/// action.
/// </summary>
public sealed record SimulationIndustryCommand(
    Guid SessionId, long ExpectedRevision, string Action,
    SimulationIndustryServiceRequest? Service = null,
    Guid? WorkId = null, bool Confirmed = false);

public sealed record SimulationIndustryCycle(
    long Sequence, Guid SessionId, Guid OperatorId,
    long TickSequence, DateTimeOffset OperationsTime);

public sealed record SimulationIndustryServiceRequest(
    Guid WorkId, Guid IndustryNodeId, Guid CutId,
    ImmutableArray<Guid> CarIds, Guid EdgeId,
    double FromMm, double ToMm,
    string Operation, string Commodity,
    int MinimumCycles, int MaximumCycles)
{
    /// <summary>
    /// A null SpotId is left out of serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SpotId { get; init; }
}
