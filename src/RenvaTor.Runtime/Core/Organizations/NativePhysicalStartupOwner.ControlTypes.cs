/*
 * Holds the shutdown path of the cab-train executor and the private state holders the owner keeps
 * for physical cab control. StopAsync works in a fixed order: it records a terminal reason, waits
 * for any priority stop, cancels the lifetime, waits for the running loop, then abandons queued
 * and current work and disposes the lifetime. The records describe clearance segments and
 * contest-stop identity, ownership and stand. The classes carry mutable fields for civil events,
 * dispatcher clearances and, in PhysicalTrainControl, the command, motion, stall, contest-stop and
 * arrival state of one train.
 */
using RenvaTor.Runtime.Contracts;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Sockets;
using System.Text.Json;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private sealed partial class CabTrainExecutor
    {
        internal async Task StopAsync()
        {
            // The null-coalescing assignment keeps any reason set earlier, so the default reason
            // applies only when none exists. The priority stop task is read under the same lock
            // that guards the reason.
            Task stop; lock (workGate) { terminalReason ??= "physical_cab_intent_revoked"; stop = priorityStop; }
            // Faults from the priority stop are swallowed so shutdown always goes on. Awaiting it
            // before cancelling the lifetime lets it settle first.
            if (stop is not null) { try { await stop.ConfigureAwait(false); } catch (Exception) { } }
            lifetime.Cancel();
            // Waiting for the loop, with its cancellation or fault ignored, means the drain below
            // runs only after the loop has ended.
            try { await Running.ConfigureAwait(false); } catch (Exception) { }
            // Each queued item is abandoned with the stored reason. Current work has its proof
            // retired and motion released. It is abandoned only while its completion task is still
            // incomplete, so work that already finished keeps its result.
            lock (workGate) { while (pending.Count > 0) pending.Dequeue().Abandon(terminalReason ?? "physical_cab_intent_revoked"); currentWork?.WorkProof.Retire(); currentWork?.ReleaseMotion(); if (currentWork is not null && currentWork.Completion?.Task is { IsCompleted: false }) currentWork.Abandon(terminalReason ?? "physical_cab_intent_revoked"); }
            // Disposed last, after the loop that observed the token has completed.
            lifetime.Dispose();
        }
    }
    /// <summary>
    /// Refusal starts null. Each event gets its own fresh proof from the constructor.
    /// </summary>
    private sealed class PhysicalCivilEvent
    {
        internal NativePhysicalCivilEventState State;
        internal SourceTenureProof Proof;
        internal string Refusal;
        public PhysicalCivilEvent(NativePhysicalCivilEventState state) { State = state; Proof = new(); }
    }
    /// <summary>
    /// A segment may name a route, a hold, both or neither, alongside the blocks it covers.
    /// </summary>
    private sealed record ClearanceSegment(Guid? RouteId, Guid? HoldId, ImmutableArray<Guid> Blocks);
    private sealed class DispatcherClearance
    {
        public DispatcherClearance(Guid id, Guid origin) { Id = id; Origin = origin; Segments = new(); }
        internal Guid Id { get; }
        internal Guid Origin { get; }
        internal Guid Destination { get; set; }
        internal List<ClearanceSegment> Segments { get; }
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the holder key is "dispatcher:"
        /// followed by that plain string.
        /// </summary>
        internal string Holder => "dispatcher:" + Id.ToString("N");
    }
    /// <summary>
    /// Binds a contest stop to a generation, consist definition, source admission and source proof.
    /// </summary>
    private sealed record ContestStopIdentity(
        long Generation,
        SoftwareConsistDefinition Definition,
        RuntimeSourceAdmission Source,
        SourceTenureProof SourceProof);
    private sealed record ContestStopOwnership(
        ContestStopIdentity Identity,
        Task<NativeCabContestStopObservation> Completion);
    private sealed record ContestUnitStand(
        ContestStopIdentity Identity,
        ImmutableHashSet<(Guid Consist, int Generation, Guid Fixture)> Units);
    private sealed class PhysicalTrainControl
    {
        internal readonly SoftwareConsistDefinition Definition;
        internal readonly Guid Actor; internal NativePhysicalPositionEstimate Position; internal string AnchorSource; internal int Requested, Applied;
        internal bool Forward; internal string Status; internal string Reason; internal long Generation; internal CancellationTokenSource Stop; internal Task Pending;
        internal NativePhysicalStartupOwner.PendingStopCommand PendingStopCommand; internal bool ManualProofRetry, Stopping;
        /// <summary>
        /// Speed and direction start unknown until something confirms them.
        /// </summary>
        internal int HostedStops; internal bool MotionUncertain; internal bool SpeedKnown = false; internal bool DirectionKnown = false;
        internal uint ConfirmedFunctions; internal uint ConfirmedKnown; internal HostedCabFunctionEdgeLog FunctionEdges; internal Guid IntentId; internal SourceTenureProof IntentProof = new(); internal SourceTenureProof CommandProof = new();
        internal SourceTenureProof AnchorProof = new(); internal Task SpeedLimitReductionTask;
        internal PhysicalControlRequest RetainedDriveRequest;
        internal Guid? RetainedScheduleRun;
        internal Func<string> RetainedCommandProtection;
        internal NativeDelegatedCommandContext RetainedOrigin;
        internal NativeManualSpeedPlan RetainedRequestPlan;
        internal NativeManualSpeedPlan RetainedCandidatePlan;
        internal NativeTrainMovementDecision LatestRequestMovement;
        internal NativeTrainMovementDecision LatestCandidateMovement;
        internal NativePhysicalSignalAuthority GoverningSignalAuthority;
        internal string ActorOrigin = null; internal double? CouplingProofCloseInMm;
        internal string SourceTenure;
        internal System.Collections.Generic.List<NativePhysicalSignalAuthority> TurnoutSignalAuthorities { get; } = new();
        internal Guid? RetainedCurrentBlockId;
        internal HashSet<TurnoutIdentity> TurnoutSpeedPoints = [];
        internal ImmutableArray<Guid>? RetainedOccupiedBlockIds;
        internal long RetainedFormationGeneration;
        internal decimal? RetainedLengthMm;
        internal NativeTrainMovementLengthSource? RetainedLengthSource;
        internal NativePhysicalMovementAdmission LiveAdmission;
        internal NativeDynamicCalibrationCommand CompletedCommand;
        internal NativeSensorCalibrationCommand SensorCommand;
        internal NativeBrakingUnitReceipt BrakingRunningReceipt;
        internal NativeSafetyStopNotice SafetyNotice;
        internal bool CouplingClosing;
        internal ImmutableArray<Guid> FouledTurnoutNodeIds = ImmutableArray<Guid>.Empty;
        internal NativePhysicalPositionEstimate FouledFor;
        internal Task<NativeCabContestStopObservation> ContestStop;
        internal ContestStopOwnership ContestStopOwner;
        internal NativeCabContestStopObservation ContestStopReceipt;
        internal ContestUnitStand ContestStand;
        internal NativePhysicalTrackPoint CouplingAllowanceEnd;
        internal Guid? SafetyStopBlockId;
        /// <summary>
        /// Defaults to an emergency stop kind until another kind is assigned.
        /// </summary>
        internal NativeSafetyStopKind SafetyStopKind = NativeSafetyStopKind.Emergency;
        internal NativePhysicalStartupOwner.PhysicalAutomaticRun ArrivalStop;
        internal long CommandContinuity;
        /// <summary>
        /// A new control starts facing forward, with status "none" and an anchor sourced from
        /// "operator-report". Requested and Applied start at zero.
        /// </summary>
        public PhysicalTrainControl(SoftwareConsistDefinition definition, Guid actor, NativePhysicalPositionEstimate position) { Definition = definition; Actor = actor; Position = position; AnchorSource = "operator-report"; Forward = true; Status = "none"; }
internal NativeTrainMotionContext MotionContext;
internal NativeTrainMotionModel MotionModel;
internal SourceTenureProof MotionProof = new(); internal string MotionIdentity; internal long MotionContextGeneration;
internal long RetainedMotionGeneration;
internal double ReachMm; internal Guid ReachAnchorId;
internal ImmutableArray<NativePhysicalManualPathSegment>? ArrivalPath;
internal Guid ArrivalPathAnchorId;
internal bool ArrivalPathForward;
/// <summary>
/// Starts empty for each train.
/// </summary>
internal HashSet<Guid> ForeignAtStart = new();
internal DateTimeOffset? StartedFromStandAt;
internal Guid? StallWindowBlockId;
internal Guid StallWindowAnchorId;
internal double StallWindowStartMm;
internal Guid? StallHeldBlockId;
internal Guid StallHeldAnchorId;
internal double StallEntryMmPerSecond;
internal double StallMovingSeconds;
internal double StallWindowStartSeconds;
internal bool StoodByCeiling;
internal NativePhysicalTrainObservation ObservedByPass;
    }
    /// <summary>
    /// Pairs a block with its optional input epoch, the observed latency and whether the reading is
    /// fresh.
    /// </summary>
    private readonly record struct DetectorEntry(Guid BlockId, Guid? InputEpoch, TimeSpan Latency, bool Fresh);
}
