/*
 * Holds a simulated train's schedule: authored legs between blocks, each resolved into a directed
 * run over track spans, collected into a plan that may repeat as laps or as back-and-forth trips.
 * The plan turns a running occurrence counter into the leg path to drive and the authored leg it
 * came from.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeSimulationScheduleLeg(
    Guid? RouteId,
    Guid OriginBlockId,
    Guid DestinationBlockId,
    bool StopAtDestination = true,
    bool StopAtOrigin = false)
{
    internal RunToPath? DirectPath { get; init; }
    internal RunToStopPoint? StopPoint { get; init; }
}

internal sealed class NativeSimulationScheduleLegPath(
    object owner,
    Guid trainId,
    object controlGeneration,
    NativeSimulationScheduleLeg leg,
    Guid startBlockId,
    ImmutableArray<NativeSimulationTrackSpan> spans,
    bool forward)
{
    internal object Owner { get; } = owner;
    internal Guid TrainId { get; } = trainId;
    internal object ControlGeneration { get; } = controlGeneration;
    internal NativeSimulationScheduleLeg Leg { get; } = leg;
    internal Guid StartBlockId { get; } = startBlockId;
    internal ImmutableArray<NativeSimulationTrackSpan> Spans { get; } = spans;
    internal bool Forward { get; } = forward;
    /// <summary>
    /// Uses absolute span lengths so reverse spans add positively; spans 0→500 and 800→300 give
    /// 1000.
    /// </summary>
    internal double DistanceMm { get; } = spans.Sum(span => Math.Abs(span.ToMm - span.FromMm));
    /// <summary>
    /// Defaults to protecting only the leg's own route, or nothing when the leg has none.
    /// </summary>
    internal ImmutableHashSet<Guid> ProtectionRouteIds { get; init; } =
        leg.RouteId is { } routeId
            ? ImmutableHashSet.Create(routeId)
            : ImmutableHashSet<Guid>.Empty;
    internal double PredecessorProtectionDistanceMm { get; init; } = 0.0;
    internal OrganizationBlockStopGeometryTarget? StopTarget { get; init; }
}

internal sealed record NativeSimulationScheduleMarkerState(
    string GeometrySha256,
    int ObjectiveLegIndex,
    Guid? TargetBindingId);

internal sealed record NativeSimulationSchedulePathPlan(
    ImmutableArray<NativeSimulationScheduleLegPath> Legs)
{
    internal NativeSimulationScheduleTraversalState TraversalState { get; init; }
    internal ImmutableArray<NativeSimulationTrackSpan> InitialFootprint { get; init; }
    internal bool IsRecovery { get; init; }
    internal int FirstRetainedLegIndex { get; init; }
    internal string GeometrySha256 { get; init; }
    internal NativeSimulationScheduleCyclePlan? Cycle { get; init; }
    internal NativeSimulationScheduleShuttlePlan? Shuttle { get; init; }
    internal long FirstRetainedOccurrence { get; init; }

    /// <summary>
    /// Shuttle trips take precedence over cycle laps, and a plan with neither runs once; 3 trips of
    /// 2 legs give 6. Overflow throws instead of wrapping.
    /// </summary>
    internal long OccurrenceCount =>
        checked((Shuttle?.PlannedTrips ?? Cycle?.PlannedLaps ?? 1L) * Legs.Length);

    /// <summary>
    /// Shuttle trips are numbered from 1. For cycles, every lap after the first starts with the
    /// cycle's first leg; with 3 legs, occurrence 3 gives that leg and occurrence 4 gives Legs[1].
    /// </summary>
    internal NativeSimulationScheduleLegPath At(long occurrence) =>
        Shuttle is { } shuttle
            ? shuttle.Trip(occurrence / Legs.Length + 1L).Legs[(int)(occurrence % Legs.Length)]
            : Cycle is { } cycle && occurrence >= Legs.Length && occurrence % Legs.Length == 0
                ? cycle.FirstLeg
            : Legs[(int)(occurrence % Legs.Length)];

    /// <summary>
    /// Even-numbered shuttle trips run the legs in reverse order. With 3 legs, occurrence 3 (trip
    /// 2, position 0) maps to authored leg 2.
    /// </summary>
    internal int AuthoredLegIndex(long occurrence) =>
        Shuttle is null || (occurrence / Legs.Length + 1L) % 2L != 0
            ? (int)(occurrence % Legs.Length)
            : Legs.Length - 1 - (int)(occurrence % Legs.Length);
}

internal sealed record NativeSimulationSchedulePathResult(
    bool Success,
    string Reason,
    NativeSimulationSchedulePathPlan? Plan);
