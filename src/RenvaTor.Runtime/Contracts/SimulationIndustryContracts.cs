/*
 * Immutable records carry a session's industry state: a snapshot groups sites, work, car states
 * and cycles under a revision and a saved revision.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationIndustrySite(
    Guid NodeId,
    string Name,
    ImmutableArray<SimulationPlacementEdge> Edges)
{
    /// <summary>
    /// Defaults to Empty rather than a default ImmutableArray, so a site built without spots can
    /// still be enumerated.
    /// </summary>
    public ImmutableArray<IndustrySpotDefinition> Spots { get; init; } = ImmutableArray<IndustrySpotDefinition>.Empty;
}

public sealed record SimulationIndustrySnapshot(
    Guid SessionId,
    long Revision,
    long SavedRevision,
    ImmutableArray<SimulationIndustrySite> Sites,
    ImmutableArray<SimulationIndustryWork> Work,
    ImmutableArray<SimulationIndustryCarState> Cars,
    ImmutableArray<SimulationIndustryCycle> Cycles);

/// <summary>
/// The finished fields default to null, so work can be created without any finish data.
/// </summary>
public sealed record SimulationIndustryWork(
    SimulationIndustryServiceRequest Service,
    Guid StartedSessionId,
    Guid StartedBy,
    long StartedTick,
    int DwellCycles,
    int RemainingCycles,
    string Status,
    Guid? FinishedSessionId = null,
    Guid? FinishedBy = null,
    long? FinishedTick = null);
