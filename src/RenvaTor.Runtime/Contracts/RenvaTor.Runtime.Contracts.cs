/*
 * Defines immutable records that carry dispatcher messages, requests, staffing results, dispatch
 * snapshots and edge occupancy between runtime components. Collections are held as ImmutableArray,
 * so content cannot change once built. Records get value equality, but ImmutableArray compares by
 * underlying array reference, not by element contents.
 */
namespace RenvaTor.Runtime.Contracts
{
    using System;
    using System.Collections.Immutable;
    using System.Numerics;
    public sealed record SimulationDispatcherMessage(Guid MessageId, Guid SessionId, long Tick, Guid OperatorId, string Kind, string Text);
    public sealed record SimulationDispatcherRequest(
        Guid RequestId,
        Guid JobId,
        Guid TrainId,
        string Status,
        ImmutableArray<SimulationDispatcherMessage> Messages);
    public sealed record SimulationDispatcherStaffing(ImmutableArray<SimulationDispatcherCandidate> Candidates, SimulationDispatcherAssignment Assignment, string Reason);
    /// <summary>
    /// Reason is optional and defaults to null. The extra collections are init-only, settable
    /// through object-initializer or with-expression syntax.
    /// </summary>
    public sealed record SimulationDispatchSnapshot(
        long Revision,
        ImmutableArray<SimulationRouteObservation> Routes,
        ImmutableArray<SimulationTurnoutObservation> Turnouts,
        ImmutableArray<SimulationSignalObservation> Signals,
        string? Reason = null)
    {
        /// <summary>
        /// Local-manual turnout state. Null when unknown; omitted from JSON when null.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public SimulationManualSwitchState? ManualSwitches { get; init; }
        /// <summary>
        /// Defaulting to Empty makes unset collections enumerate as empty instead of throwing as a
        /// default ImmutableArray would.
        /// </summary>
        public ImmutableArray<BlockEndLockObservation> BlockEndLocks { get; init; } = ImmutableArray<BlockEndLockObservation>.Empty;
        public ImmutableArray<DispatcherClearanceObservation> Clearances { get; init; } = ImmutableArray<DispatcherClearanceObservation>.Empty;
        public ImmutableArray<YardRouteObservation> YardRoutes { get; init; } = ImmutableArray<YardRouteObservation>.Empty;
    }
    /// <summary>
    /// The record enforces no relation among OccupancyKnown, Occupied and TrainIds.
    /// </summary>
    public sealed record SimulationEdgeObservation(Guid EdgeId, bool OccupancyKnown, bool Occupied, ImmutableArray<Guid> TrainIds);
}
