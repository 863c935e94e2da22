/*
 * Immutable records that carry station cargo data: a plan of capacities and consignments, one
 * consignment's progress, and a cargo event.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Record equality compares the two ImmutableArray fields by backing array, not by their elements.
/// </summary>
public sealed record SimulationStationCargoPlan(
    ImmutableArray<SimulationStationCargoCapacity> Capacity,
    ImmutableArray<SimulationStationCargoConsignment> Consignments);

/// <summary>
/// Stage is a free-form string that nothing here checks.
/// </summary>
public sealed record SimulationStationCargoProgress(
    SimulationStationCargoConsignment Consignment,
    string Stage,
    Guid? RollingStockId);

/// <summary>
/// The nullable fields can be left unset on any event.
/// </summary>
public sealed record SimulationStationCargoEvent(
    long Sequence,
    Guid SessionId,
    long Tick,
    string Kind,
    Guid OperatorId,
    long AssignmentGeneration,
    Guid? ConsignmentId,
    Guid? RollingStockId,
    int? LegIndex,
    int? HandledPieces,
    string Evidence,
    string PresentedReference,
    string Recipient);
