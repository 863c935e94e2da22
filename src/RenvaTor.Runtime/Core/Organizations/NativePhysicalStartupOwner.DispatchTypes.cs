using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Sockets;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Groups the route result, the point write drain and the signal output publisher with the task
    /// still pending for one dispatch hold.
    /// </summary>
    private readonly record struct DispatchHoldWork(
        RouteRuntimeResult Routes,
        HardwareWriteDrain Points,
        NativeSignalOutputPublisher Output,
        Task Pending) : IEquatable<DispatchHoldWork>;

    /// <summary>
    /// Records when an accepted detector report was observed and its latency; InputEpoch is null
    /// when the report carries no input epoch.
    /// </summary>
    private sealed record AcceptedDetectorEntry(
        Guid? InputEpoch,
        DateTimeOffset ObservedAtUtc,
        TimeSpan Latency);

    /// <summary>
    /// Adds up a train's distance across anchor changes, starting from the anchor offset of the
    /// first estimate so that earlier mileage is left out.
    /// </summary>
    private sealed class ProofTravel(NativePhysicalPositionEstimate start)
    {
        private Guid anchor = start.AnchorId;
        private double fromAnchor = start.DistanceSinceAnchorMm;
        private double done;

        internal double Travelled { get; private set; }

        /// <summary>
        /// Returns the total distance since the starting estimate, the same value as Travelled.
        /// </summary>
        internal double Observe(NativePhysicalPositionEstimate now)
        {
            // On a new anchor, the distance travelled so far is banked and measuring restarts from
            // zero. This assumes the new anchor's distance counts from that anchor itself.
            if (now.AnchorId != anchor)
            {
                done = Travelled;
                anchor = now.AnchorId;
                fromAnchor = 0;
            }
            // Only forward progress past the anchor counts: a reading behind the anchor offset
            // adds 0, so the total never falls below what was banked. Example: 120 banked, anchor
            // offset 30, reading 75 gives 120 + 45 = 165 mm.
            Travelled = done + Math.Max(0, now.DistanceSinceAnchorMm - fromAnchor);
            return Travelled;
        }
    }

    /// <summary>One train's dark dead-end passage: the far face of the block it froze in to the
    /// authored exit flank. All mileage is this train's own — never the enclosing safety base or
    /// the fleet anchor. Held in the owner lock; the persisted truth is only the train's
    /// <see cref="NativePhysicalPassageHold"/>.</summary>
    private sealed class DarkPassage(string trainId, Guid entryBlockId)
    {
        internal string TrainId { get; } = trainId;
        internal Guid EntryBlockId { get; } = entryBlockId;
        /// <summary>Set from the proven line at capture: a dark block with no watched neighbor
        /// offers no flank to admit into.</summary>
        internal bool DeadEnd { get; init; }
        /// <summary>The unambiguous watched neighbor at the exit flank.</summary>
        internal Guid? Watch { get; set; }
        /// <summary>The watched block carrying this train's measured flank intent, awaiting its
        /// edge.</summary>
        internal Guid WatchFrom { get; set; }
        /// <summary>
        /// Set once the watched neighbor has reported clear for this passage.
        /// </summary>
        internal bool WatchCleared { get; set; }
        internal Guid? ExitBlockId { get; set; }
        internal bool ExitForward { get; set; }
        internal double TravelMm { get; set; }
        /// <summary>
        /// The anchor and distance from the last estimate seen, used to measure this train's travel
        /// through the dark block.
        /// </summary>
        internal Guid LastAnchorId { get; set; }
        internal double LastDistanceMm { get; set; }
    }
    private sealed record SharedMachineCache(
        IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> Definitions,
        SharedTurnoutMachines Machines);
    /// <summary>
    /// Per-layout-epoch owner-lease handles and per-signal token handles behind
    /// one NPC <see cref="OrganizationSimulationDispatchState.NpcSignalHold"/>.
    /// All accesses happen inside the owner lock.
    /// </summary>
    private sealed class PhysicalNpcHoldGroup(
        OrganizationSimulationDispatchState.NpcSignalHold state,
        SignalHoldOwnerLease owner,
        Dictionary<Guid, SignalHoldToken> tokens)
    {
        /// <summary>
        /// These fields are mutable so the group can be updated in place while the owner lock is
        /// held.
        /// </summary>
        internal OrganizationSimulationDispatchState.NpcSignalHold State = state;
        internal SignalHoldOwnerLease Owner = owner;
        /// <summary>
        /// Keyed by signal id, one token per held signal.
        /// </summary>
        internal Dictionary<Guid, SignalHoldToken> Tokens = tokens;
    }
    /// <summary>
    /// A snapshot of one dispatch capture. Sequence and Revision order the captures, and
    /// SavedRevision is the revision that was persisted.
    /// </summary>
    private sealed partial record DispatchCapture(
        long Sequence,
        long Revision,
        PhysicalControlSnapshot Control,
        long SavedRevision,
        ImmutableArray<PhysicalDispatchRoute> Routes,
        ImmutableArray<PhysicalDispatchTurnout> Turnouts,
        ImmutableArray<PhysicalDispatchSignal> Signals,
        ImmutableArray<PhysicalManualSwitchRequest> Requests,
        ImmutableArray<PhysicalManualSwitchReport> SavedReports,
        PhysicalDispatchReceipt Receipt,
        string Reason,
        ImmutableArray<PanelControlObservation> Controls,
        ImmutableArray<PhysicalFlagmanObservation> Flagmen,
        SimulationClockSnapshot Clock,
        ImmutableArray<PhysicalBlockObservation> Blocks,
        ImmutableArray<FeedbackSensorObservation> Sensors,
        ImmutableArray<BlockExitObservation> BlockExits)
    {
        /// <summary>
        /// These arrays default to empty instead of an uninitialized ImmutableArray, so readers can
        /// enumerate them without a default check.
        /// </summary>
        internal ImmutableArray<BlockEndLockObservation> BlockEndLocks { get; init; } =
            ImmutableArray<BlockEndLockObservation>.Empty;
        internal ImmutableArray<DarkBlockHoldObservation> DarkHolds { get; init; } =
            ImmutableArray<DarkBlockHoldObservation>.Empty;
        internal ImmutableArray<DispatcherClearanceObservation> Clearances { get; init; } =
            ImmutableArray<DispatcherClearanceObservation>.Empty;
        internal ImmutableArray<YardRouteObservation> YardRoutes { get; init; } =
            ImmutableArray<YardRouteObservation>.Empty;
    }
}
