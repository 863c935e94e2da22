/*
 * Declares the record shapes the train engine passes between its steps, for dispatch bodies,
 * signal encounters, pickups, hostler jobs and admitted route segments; equality is by value, but
 * the List and HashSet members compare by reference.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;

/// <summary>
/// Advances simultaneous operation train- and hostler-doubles of a scene-owned plan snapshot.
/// </summary>
internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// The only nested record with internal access, so other types in the assembly can use it.
    /// </summary>
    internal sealed record DispatchBody(
        Guid Id,
        IReadOnlySet<Guid> Blocks,
        IReadOnlyList<NativeSimulationTrackSpan> Footprint);

    private sealed record SignalEncounter(
        NativeSimulationGoverningSignalSpeed Observation,
        double DistanceMm);

    private sealed record PickupResidual(
        ImmutableArray<Guid> CarIds,
        double LengthMm,
        Guid CurrentBlockId,
        ImmutableArray<NativeSimulationTrackSpan> Footprint);

    /// <summary>
    /// A copy made with a with expression shares the same Body list instance.
    /// </summary>
    private sealed record PickupMutation(
        List<NativeSimulationTrackSpan> Body,
        ImmutableArray<Guid> CarIds,
        double TrainLengthMm,
        double PickedLengthMm,
        NativeSimulationTrackSpan ContactFace,
        PickupResidual Residual);

    private sealed record HostlerEnvelope(
        OrganizationHostlerJobState State,
        bool Assigned,
        HashSet<Guid> EdgeIds,
        double MaximumSpeedMmPerSecond);

    /// <summary>
    /// A readonly record struct, so each copy holds its own pair of values.
    /// </summary>
    private readonly record struct AdmittedRouteSegment(
        NativeSimulationTrackSpan Span,
        NativeSimulationGoverningSignalSpeed Passage);
}
