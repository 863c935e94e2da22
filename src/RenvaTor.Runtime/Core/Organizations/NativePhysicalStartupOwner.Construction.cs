/*
 * Holds the state of one physical layout session and builds it from a layout capture, hardware and
 * session authority, wiring the rule objects and the per-node turnout leg map in the constructor.
 * Public async entry points (accept state, reset devices, stop reset, automatic reset) each take
 * the single-slot mutation semaphore first and the gate lock only for short state edits, so gate
 * is never held across an await. Snapshot reads everything under gate and is called while mutation
 * is still held, so callers see the state their own change produced. A queued reset builds its
 * plan, swaps in a fresh cancellation source, publishes queued progress and phase "resetting",
 * then starts RunResetAsync without awaiting it.
 */
using Microsoft.Extensions.DependencyInjection;


using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Per-device marker reach, keyed by device id.
    /// </summary>
    private readonly Dictionary<Guid, NativeActionMarkers.Reach> markerReaches = [];

    private readonly Dictionary<Guid, NativeActionMarkers.ReachMemory> lastReaches = [];

    /// <summary>
    /// Pending marker misses in arrival order; a miss may carry no turnout id.
    /// </summary>
    private readonly Queue<(Guid DeviceId, Guid? TurnoutId, string Detail)> markerMisses = [];

    private readonly Dictionary<Guid, Guid> anotherDeviceStopsSeen = [];

    private readonly Dictionary<Guid, (Guid HoldId, Guid BlockId)> lookAheadHolds = [];

    /// <summary>
    /// Automation requests paired with their invocation, kept in the order they were queued.
    /// </summary>
    private readonly Queue<(NativePhysicalAutomationActions.Request Request, NativePhysicalAutomationInvocation
        Invocation)> automationWork = [];

    private readonly Dictionary<Guid, SignalHoldOwnerLease> automationSignalOwners = [];

    /// <summary>
    /// One hold token per signal, label and owner together, so the same signal can carry separate
    /// holds for different labels or owners.
    /// </summary>
    private readonly Dictionary<(Guid SignalId, string Label, Guid OwnerId), SignalHoldToken>
        automationSignalHolds = [];

    private readonly Dictionary<Guid, PhysicalAutomationPointReadback> automationPointReadbacks = [];

    private readonly Dictionary<Guid, PhysicalAutomationRoute> automationRoutes = [];

    private readonly Dictionary<Guid, NativePhysicalAutomationActions.Request> automationManualPoints = [];

    private readonly Dictionary<Guid, bool> turnoutSetStates = [];

    private readonly Dictionary<Guid, PhysicalTurnoutSetReadback> turnoutSetReadbacks = [];

    private readonly Dictionary<Guid, CabObservationRecord> cabObservations = [];

    private readonly Dictionary<Guid, CabLiveAssignment> cabAssignments = [];

    /// <summary>
    /// Keyed by component, epoch and owner, so a new epoch for the same component gets its own
    /// entry.
    /// </summary>
    private readonly Dictionary<(Guid ComponentId, int Epoch, Guid OwnerId), PhysicalCabContestedUnit> cabContested = [];

    private readonly Dictionary<Guid, CabTrainExecutor> cabExecutors = [];

    private readonly Dictionary<Guid, CabInputCursor> cabCursors = [];

    private readonly HashSet<string> cabCompletedKeys = [];

    /// <summary>
    /// Cab revisions start at 1.
    /// </summary>
    private long cabRevision = 1;

    private long cabAssignmentRevision = 1;

    private readonly Dictionary<(Guid ComponentId, int Epoch, Guid OwnerId), CabContestEvidence> cabContestEvidence =
        [];

    private readonly HashSet<(Guid ComponentId, int Epoch, Guid OwnerId)> cabTakeoversInProgress = [];

    private readonly Dictionary<(Guid TrainId, Guid TargetId), PhysicalCivilEvent> civilEvents = [];

    private readonly Dictionary<Guid, SourceTenureProof> civilEventGenerations = [];

    private readonly Dictionary<Guid, DispatcherClearance> clearances = [];

    private readonly Dictionary<Guid, PhysicalTrainControl> controls = [];

    private ImmutableArray<NativePhysicalManualSignal> controlSignalLimits = [];

    private long controlRevision = 1;

    private ImmutableArray<NativeDynamicCalibrationZone> controlCalibrationZones = [];

    private readonly Queue<NativePhysicalAutomationRuntime.ControlOutputRequest> controlOutputWork = [];

    private readonly Dictionary<Guid, Task> couplingProofWorkers = [];

    /// <summary>
    /// Lock for short synchronous reads and writes of phase, revision, reason, reset progress and
    /// the automatic flag; Snapshot, StopResetAsync, QueueReset and TryStartAutomaticResetAsync all
    /// take it.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Single-slot semaphore that serializes the async entry points; each release sits in a finally
    /// so a throwing Require check cannot leave it taken.
    /// </summary>
    private readonly SemaphoreSlim mutation = new(1, 1);

    /// <summary>
    /// A fresh id per owner instance, as is SessionId below.
    /// </summary>
    private readonly Guid activationRequest = Guid.NewGuid();

    private readonly CancellationTokenSource observationStop = new();

    private readonly CancellationTokenSource cabStop = new();

    /// <summary>
    /// Starts with one slot free, so only one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim worldObservation = new(1, 1);

    private Task observation = Task.CompletedTask;

    private Task cabCollector = Task.CompletedTask;

    /// <summary>
    /// Phase starts as "prepared"; QueueReset moves it to "resetting" and StopResetAsync returns
    /// "awaiting_power" to "prepared".
    /// </summary>
    private string phase = "prepared";

    /// <summary>
    /// Bumped whenever phase or reset progress changes, so a snapshot reader can tell newer state
    /// from older.
    /// </summary>
    private long revision = 1;

    private readonly HashSet<int> brakingCaptureSteps = [];

    internal Guid SessionId { get; } = Guid.NewGuid();

    private readonly Dictionary<Guid, DarkPassage> darkPassages = [];

    private readonly Dictionary<Guid, (Guid Operator, SignalHoldOwnerLease Lease, SignalHoldToken Token)>
        dispatchHolds = [];

    private ImmutableArray<PhysicalManualSwitchRequest> dispatchRequests = [];

    private ImmutableArray<PhysicalManualSwitchReport> dispatchReports = [];

    private long dispatchRevision = 1;

    private readonly Dictionary<Guid, ImmutableArray<string>> aspectChoiceNames = [];

    private ImmutableArray<NativePhysicalDispatcherCommandRecord> physicalDispatcherCommands = [];

    private readonly List<PhysicalNpcHoldGroup> physicalNpcHolds = [];

    private ImmutableArray<SimulationDispatcherCandidate> physicalDispatcherCandidates = [];

    private readonly List<OrganizationCrewDutyTenureState> physicalDutyLedger = [];

    private TimeProvider physicalDutyClock = TimeProvider.System;

    private readonly List<PhysicalDutyCommand> pendingPhysicalDutyEnds = [];

    private ImmutableArray<HostedReleaseFailure> hostedReleaseFailures = [];

    private readonly Dictionary<Guid, FreightAdmission> freightAdmissions = [];

    private readonly Dictionary<Guid, FreightCouplingPermission> freightCoupling = [];

    private readonly Dictionary<Guid, PhysicalGroundCoordinator> groundCoordinators = [];

    private readonly Dictionary<Guid, GroundCoordinatorLease> groundCoordinatorLeases = [];

    private bool hostedAdmissionOpen = true;

    private readonly Dictionary<Guid, HostedSourceRow> hostedSources = [];

    private readonly Dictionary<(Guid Registry, Guid Caller, Guid Request), Guid> hostedSourceByIdentity = [];

    private readonly Dictionary<int, HostedAddressRow> hostedAddresses = [];

    private readonly Dictionary<Guid, HostedObligationRow> hostedObligations = [];

    private readonly Dictionary<Guid, HostedRegistrationStopContext> hostedInFlightStops = [];

    private readonly HostedCabFunctionEdgeSource functionEdgeSource = new();

    private long hostedTurnoutRevision = 1;

    private readonly List<HostedTurnoutRetainedDrain> hostedTurnoutDrains = [];

    private readonly Dictionary<Guid, PhysicalHostlerJob> physicalHostlers = [];

    private readonly HashSet<Guid> hostlerLegacyConsumed = [];

    private readonly HashSet<Guid> hostlerLegacyConflicts = [];

    private TimeProvider lapClock = TimeProvider.System;

    private readonly Dictionary<(Guid TurnoutId, int Number), bool> automationFunctions = [];

    private readonly List<NativeMomentaryRelease> momentaryReleases = [];

    private readonly Dictionary<(Guid UserId, string Name), bool> macroFunctions = [];

    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting this source from running inline on the
    /// thread that completes it.
    /// </summary>
    private TaskCompletionSource observationPassed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Starts at zero with an int.MaxValue ceiling, so releases pile up as a count of pass requests
    /// until they are taken.
    /// </summary>
    private readonly SemaphoreSlim passRequests = new(0, int.MaxValue);

    private NativePhysicalObservationOptions observationOptions = NativePhysicalObservationOptions.Production;

    private readonly Dictionary<Guid, string> safetyStopsForTests = [];

    private readonly Dictionary<Guid, string> observationStopsForTests = [];

    private readonly Dictionary<Guid, PhysicalEngineerJob> physicalJobs = [];

    private string operatingStatus = "inactive";

    private long operatingRevision = 1;

    private readonly List<Task> phoneSafetyDrains = [];

    private readonly Dictionary<Guid, NativePhoneDeviceBinding> phoneBindings = [];

    private bool phonePairingAdmissionOpen = true;

    private readonly Dictionary<Guid, PhysicalRestrictedEncounter> restrictedEncounters = [];

    private readonly Dictionary<Guid, PhysicalRouteRuleOrigin> physicalRouteOrigins = [];

    private readonly Dictionary<Guid, ScheduleStartRefusal> physicalStartRefusals = [];

    private ScheduleStartRandom physicalStartRandom = ScheduleStartRandom.Shared;

    private readonly Dictionary<Guid, PhysicalAutomaticRun> scheduleRuns = [];

    private ImmutableArray<PhysicalScheduleRun> scheduleHistory = [];

    private long scheduleRevision = 1;

    private readonly Dictionary<Guid, Guid> connectDangerEpochs = [];

    private readonly List<PhysicalQueuedStart> physicalQueuedStarts = [];

    /// <summary>
    /// Keyed by turnout, device, wheel direction, optional zone and service date, so the same
    /// contact search on another date is stored as a separate entry.
    /// </summary>
    private readonly Dictionary<(Guid TurnoutId, Guid DeviceId, bool FirstIsWheelsFwd, Guid? ZoneId,
        DateOnly ServiceDate), NativeMarkerSearchOutcome> stopContactSearches = [];

    private Random physicalSuccessorRandom = new();

    private readonly HashSet<NativePhysicalTurnoutTraversal> turnoutTraversals = [];

    private readonly Dictionary<Guid, (string Digest, SourceTenureProof Proof)> turnoutSpeedGenerations = [];

    private readonly List<(NativePhysicalAutomationActions.Request Request, NativePhysicalAutomationInvocation
        Invocation)> deferredUncouples = [];

    private readonly Dictionary<Guid, PhysicalYardmasterJob> physicalYardmasters = [];

    private NativePhysicalStartupOwner(OrganizationRuntimeLayoutCapture input, NativeHardwareConnectionOwner hardware,
        OrganizationFileOwner files, SessionAuthority authority, NativeHardwareOperatingLease lease,
        NativePhysicalWorld world, NativePhysicalPowerAdmission powerAdmission,
        NativePhysicalPowerConfirmation powerConfirmation, NativePhysicalObservationOptions observation,
        Func<DesktopTrainSyncCapture, CancellationToken, Task> saveDesktopTrains)
    {
        // One clock from the observation options feeds startedAt, lapClock and physicalDutyClock,
        // so a test clock drives all three alike.
        observationOptions = observation;
        // A null ManualPasses counts as enabled: null or true gives 1, only an explicit false
        // gives 0.
        manualPasses = observation.ManualPasses is not false ? 1 : 0;
        startedAt = Stamp(observation.Clock.GetUtcNow());
        lapClock = observation.Clock;
        physicalDutyClock = observation.Clock;
        this.input = input;
        this.hardware = hardware;
        this.files = files;
        this.authority = authority;
        this.powerAdmission = powerAdmission;
        this.powerConfirmation = powerConfirmation;
        this.saveDesktopTrains = saveDesktopTrains;
        this.lease = lease;
        this.world = world;
        // The lease generation is read once here, at construction, from the authority snapshot.
        activationExpectedGeneration = authority.Snapshot.LeaseGeneration;
        controlBlocks = new NativePhysicalBlockGeometry(input.Definition);
        turnoutMovementRules = new NativeTurnoutMovementRules(input);
        // Runs after turnoutMovementRules is set and before the remaining rule objects are built.
        InitializeTurnoutSets();
        routeOperatingRules = new NativeRouteOperatingRules(input);
        schedulePolicyRules = new NativeSchedulePolicyRules(input);
        markerPracticeRules = new NativeMarkerPracticeRules(input);
        trainReversalRules = new NativeTrainReversalRules(input);
        actionMarkers = NativeActionMarkers.Bind(input.Definition);
        // Binding happens first so LogUnfired works on the markers just bound from the same
        // definition.
        actionMarkers.LogUnfired("physical", input.Definition);
        trainMovementRules = new NativeTrainMovementRules(input);
        trainSpeedLimitRules = new NativeTrainSpeedLimitRules(input);
        safetyRules = new NativeSafetyRules(input);
        // Reads the Notifications property only for its getter to run during construction; the
        // value itself is discarded.
        _ = Notifications;
        switchThrows = new SwitchThrowCounter(input.Definition.LayoutId, TurnoutDefinitions, observation.Clock);
        // Only powered turnouts get reset legs. Distinct is needed because ToDictionary throws on
        // a duplicate key, and several turnout rows can share one node id.
        resetLegs = TurnoutDefinitions.Values
            .Where(static row => row.ControlType == TurnoutControlType.Powered)
            .Select(static row => row.Id.NodeId)
            .Distinct()
            .ToDictionary<Guid, Guid, IReadOnlyList<HashSet<Guid>>>(static id => id, TurnoutLegBlocks);
        // Called last, after every field it might read has been set.
        AttachFirstRunObservation();
    }

    /// <summary>
    /// The blocks on each leg of the turnout at the node: one set per track edge that leaves the
    /// node, holding the first blocks reached along that leg. The walk crosses nodes that are no
    /// block (other turnouts, joints) and never comes back through the turnout itself.
    /// </summary>
    private IReadOnlyList<HashSet<Guid>> TurnoutLegBlocks(Guid nodeId)
    {
        // The set of block ids decides where a leg stops; any node not in it is walked through.
        var blocks = input.Definition.Blocks.Select(row => row.BlockId).ToHashSet();
        var edges = input.Definition.Edges;
        var legs = new List<HashSet<Guid>>();
        // Each edge touching the node starts one leg, so a node with three edges gives three sets.
        // A self-loop edge would start at the node itself, which is already seen, and give an
        // empty set.
        foreach (var leg in edges.Where(edge => edge.SourceNodeId == nodeId || edge.TargetNodeId == nodeId))
        {
            var reached = new HashSet<Guid>();
            // Seeding seen with the turnout node stops the walk from coming back through it. seen
            // is fresh per leg, so tracks that loop from one leg into another can put the same
            // block in both sets.
            var seen = new HashSet<Guid> { nodeId };
            var pending = new Queue<Guid>();
            pending.Enqueue(leg.SourceNodeId == nodeId ? leg.TargetNodeId : leg.SourceNodeId);
            while (pending.Count > 0)
            {
                var node = pending.Dequeue();
                // A node can be enqueued more than once through different edges; the second
                // dequeue is skipped here.
                if (!seen.Add(node)) continue;
                // A block ends the leg in that direction.
                if (blocks.Contains(node))
                {
                    reached.Add(node);
                    continue;
                }
                // Scans every edge for each node reached, in both directions, so the cost grows
                // with nodes reached times edges. Example: turnout T with edges T–A, T–J, J–B and
                // J–C, where A, B and C are blocks and J is a joint, gives [{A}, {B, C}].
                foreach (var next in edges)
                {
                    if (next.SourceNodeId == node) pending.Enqueue(next.TargetNodeId);
                    else if (next.TargetNodeId == node) pending.Enqueue(next.SourceNodeId);
                }
            }
            // A leg whose track ends without reaching any block is still added as an empty set, so
            // the list index keeps matching the leg order.
            legs.Add(reached);
        }
        return legs;
    }

    internal NativePhysicalStartupSnapshot Snapshot()
    {
        lock (gate)
        {
            NativePhysicalWorldSnapshot value = world.Capture();
            // After an observation failure the returned copy shows the clock as not advancing; the
            // world's own state is left as it is.
            if (physicalObservationFailed && value.Clock is { } clock)
            {
                value = value with {Clock = clock with {Advancing = false}};
            }
            // Phase "observation_failed" and its reason override the stored values only while the
            // session is not released; once released, the stored phase and reason show again and
            // EndReport is filled.
            return new NativePhysicalStartupSnapshot(Scope, SessionId, revision,
                physicalObservationFailed && !released ? "observation_failed" : phase, !released, value, resetProgress,
                physicalObservationFailed && !released ? "native_physical_observation_failed" : reason)
            {
                Definition = input.Definition, MovementHeld = hardware.Snapshot().OutputHeld,
                ManualControlActive = controlActive,
                PowerAdmission = powerAdmission, PowerConfirmation = powerConfirmation,
                EndReport = released ? releaseReport : null, ImportedPlacements = importedPlacements
            };
        }
    }

    internal async Task<NativePhysicalStartupSnapshot> AcceptStateAsync(Guid operatorId,
        CancellationToken cancellation = default, bool quickStart = false)
    {
        // An empty operator id is refused before the semaphore is taken, so a bad request never
        // waits on another operation.
        if (operatorId == Guid.Empty)
        {
            throw Invalid("native_physical_startup_request_invalid");
        }
        // Quick start ignores the configured power admission and uses AsFound for both the
        // power-off check and the save.
        NativePhysicalPowerAdmission admission = quickStart
            ? NativePhysicalPowerAdmission.AsFound
            : powerAdmission;
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // All four state checks run before any await, so a refusal touches neither the power
            // nor the saved world.
            RequireAvailable();
            RequireSource();
            RequireResetStopped();
            RequireControlStopped();
            await RequireOffAsync(cancellation, admission).ConfigureAwait(false);
            await SaveWorldAsync(operatorId, cancellation, admission).ConfigureAwait(false);
            // The snapshot is taken while mutation is still held, so it shows this save's result
            // and no later change.
            return Snapshot();
        }
        finally
        {
            _ = mutation.Release();
        }
    }

    internal async Task<NativePhysicalStartupSnapshot> ResetDevicesAsync(string trigger,
        CancellationToken cancellation = default)
    {
        // Only the phone manual trigger and the automatic session-start trigger are accepted; any
        // other string is refused before waiting on the semaphore.
        if (trigger is not (PhoneManualTurnout or "automatic-on-session-start"))
        {
            throw Invalid("device_reset_request_invalid");
        }
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            RequireAvailable();
            RequireSource();
            RequireResetStopped();
            RequireControlStopped();
            QueueReset(trigger);
            return Snapshot();
        }
        finally
        {
            _ = mutation.Release();
        }
    }

    internal async Task<NativePhysicalStartupSnapshot> StopResetAsync()
    {
        // No cancellation token is taken here, so a stop request waits for the semaphore however
        // long that takes.
        await mutation.WaitAsync().ConfigureAwait(false);
        try
        {
            RequireAvailable();
            lock (gate)
            {
                // Clearing automaticPending stops TryStartAutomaticResetAsync from queueing a
                // reset after this stop.
                automaticPending = false;
                if (phase == "awaiting_power")
                {
                    phase = "prepared";
                    revision++;
                }
            }
            // Called outside gate, since C# does not allow await inside a lock body.
            await StopResetCoreAsync().ConfigureAwait(false);
            return Snapshot();
        }
        finally
        {
            _ = mutation.Release();
        }
    }

    private void QueueReset(string trigger)
    {
        // The plan is built outside gate; its TotalCommands becomes the progress total below.
        NativePhysicalDeviceResetPlan plan = NativePhysicalDeviceReset.BuildPlan(input.Definition,
            hardware.TurnoutSettingsForReset);
        // The previous reset's cancellation source is disposed and replaced, so resetTask always
        // gets a token of its own.
        resetStop?.Dispose();
        resetStop = new CancellationTokenSource();
        Guid resetId = Guid.NewGuid();
        lock (gate)
        {
            automaticPending = false;
            // Progress starts as "queued" with zero commands done out of the plan total, under a
            // new reset id.
            resetProgress = new NativePhysicalDeviceResetProgress(resetId, trigger, "queued", plan.TotalCommands, 0,
                null, null, []);
            phase = "resetting";
            reason = null;
            revision++;
        }
        // Started but not awaited; callers hold mutation only until the reset has been queued, not
        // until it ends.
        resetTask = RunResetAsync(plan, resetId, trigger, resetStop.Token);
    }

    private async Task TryStartAutomaticResetAsync()
    {
        lock (gate)
        {
            // A cheap check under gate, so no semaphore wait is attempted when nothing is pending
            // or the session is released.
            if (!automaticPending || released)
            {
                return;
            }
        }
        // A zero timeout makes this a try: if another operation holds mutation the automatic reset
        // is skipped, not waited for. If observationStop is cancelled, WaitAsync throws
        // OperationCanceledException.
        if (!await mutation.WaitAsync(0, observationStop.Token).ConfigureAwait(false))
        {
            return;
        }
        try
        {
            lock (gate)
            {
                // Checked again after taking mutation, because StopResetAsync or a release could
                // have changed the state between the first check and now.
                if (!automaticPending || released)
                {
                    return;
                }
            }
            Task? running = resetTask;
            // Nothing is queued while an earlier reset task is still running or ResetRefusal gives
            // a refusal.
            if (running is { IsCompleted: false } || ResetRefusal() is not null)
            {
                return;
            }
            QueueReset("automatic-on-session-start");
        }
        finally
        {
            _ = mutation.Release();
        }
    }
}
