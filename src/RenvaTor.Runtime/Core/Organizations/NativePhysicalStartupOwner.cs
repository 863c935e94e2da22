/*
 * Holds the fields of an owner that runs a physical layout (manual control, dispatch routes, the
 * operating session and its save, calibration runs, phone and cab sources, automation), along with
 * its reason codes and bounds. The methods here turn sensor reports into action-marker firings. A
 * marker whose sensor reported is matched to the single train its block is reserved for and
 * checked against that train's entry direction. It then either fires at once or becomes a pending
 * reach, which later ticks advance by the train's travel. Reservations come from the route
 * runtime's resource-claiming claims and its path holds; the same map credits arrivals into
 * occupied blocks that have no owner and supports the per-train look-ahead holds. Stops made by
 * another device are found by comparing each connection's stop event id with the last one seen,
 * and are then completed as stop commands outside `gate`, which guards the shared dictionaries the
 * Locked methods use.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    // The owner's collaborators, passed to the constructor (NativePhysicalStartupOwner.Construction.cs).
    private readonly OrganizationRuntimeLayoutCapture input;
    private readonly NativeHardwareConnectionOwner hardware;
    private readonly OrganizationFileOwner files;
    private readonly SessionAuthority authority;
    private readonly NativeHardwareOperatingLease lease;
    private readonly NativePhysicalWorld world;
    private readonly NativePhysicalPowerAdmission powerAdmission;
    private readonly NativePhysicalPowerConfirmation? powerConfirmation;
    private long generation;
    private readonly Func<DesktopTrainSyncCapture, CancellationToken, Task>? saveDesktopTrains;
    private readonly DateTimeOffset startedAt;
    private int manualPasses;
    private readonly long activationExpectedGeneration;

    // Rule sets built once in the constructor, and those built on first use.
    private readonly NativePhysicalBlockGeometry controlBlocks;
    private readonly NativeTurnoutMovementRules turnoutMovementRules;
    private readonly NativeRouteOperatingRules routeOperatingRules;
    private readonly NativeSchedulePolicyRules schedulePolicyRules;
    private readonly NativeMarkerPracticeRules markerPracticeRules;
    private readonly NativeTrainReversalRules trainReversalRules;
    private readonly NativeActionMarkers actionMarkers;
    private readonly NativeTrainMovementRules trainMovementRules;
    private readonly NativeTrainSpeedLimitRules trainSpeedLimitRules;
    private readonly NativeSafetyRules safetyRules;
    private readonly SwitchThrowCounter switchThrows;
    private readonly Dictionary<Guid, IReadOnlyList<HashSet<Guid>>> resetLegs;
    private NativeCouplingProofRules? couplingProofRules;
    private NativeGroundWorkRules? physicalGroundRules;
    private NativeCivilSpeedRules? physicalCivilRules;
    private NativeTurnoutSpeedRules? physicalTurnoutSpeedRules;
    private NativeYardmasterBuildRules? physicalYardRules;
    private NativeSpeedWarningRules? speedWarningRules;
    /// <summary>
    /// Built from `input` on the first read of `RestrictedRules`, then reused for every later
    /// evaluation.
    /// </summary>
    private NativeRestrictedSpeedRules? restrictedRules;
    private NativeDirectTurnoutRules? directTurnoutRules;
    private NativeCrewDutyRules? physicalDutyRules;
    private NativePhysicalDispatcherRules? physicalDispatcherRules;
    private NativeRuleNotificationState? ruleNotifications;
    private NativePhysicalTurnoutSpeedPath? turnoutSpeedPath;
    private NativePhysicalRestrictedPath? physicalRestrictedPath;
    private NativePhysicalFreightGeometry? turnoutFoulingGeometry;
    private DispatcherClearanceResolver? clearanceResolver;
    private NativeSignalOutputPublisher? connectDanger;

    // Caches of the definition, built on first read.
    private IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition>? turnoutDefinitions;
    private Dictionary<Guid, string>? dispatchNodeNames;
    private Dictionary<Guid, SignalInterlockingDefinition>? dispatchRouteRows;
    private SignalTopologyBinding[]? dispatchSignalTopology;
    private IReadOnlyDictionary<Guid, SignalRoutePlan>? dispatchPlans;
    private Dictionary<Guid, FrozenDictionary<Guid, double>>? darkBorders;
    private FrozenSet<Guid>? darkTerritory;
    private HashSet<Guid>? detectedBlocks;
    private ImmutableArray<Guid>? signalConnections;
    private SharedMachineCache? sharedMachines;
    private CarFunctionDecoders? functionDecoderCars;

    // The startup phase, its reset and the release.
    private string? reason;
    private bool released;
    private bool automaticPending;
    private Task? resetTask;
    private CancellationTokenSource? resetStop;
    private NativePhysicalDeviceResetProgress? resetProgress;
    private PhysicalSessionEndReport? releaseReport;
    private PhysicalSessionEndReport? endReport;
    private TrainStartingPositionReport? importedPlacements;
    private Task? releaseTask;

    // Manual control and what it composes.
    private bool controlActive;
    /// <summary>
    /// Together with `controlEnding`, this decides whether a stop made by another device raises a
    /// hold: one is raised only while control is active and not ending.
    /// </summary>
    private bool controlEnding;
    private string? controlHold;
    private Guid controlOperator;
    /// <summary>
    /// Part of the authority snapshot that `FreightAdmissionRevision` compares, so a change here
    /// gives freight requests a new revision.
    /// </summary>
    private long controlGeneration;
    private int controlSafetyOperations;
    private Func<string?>? controlAuthorization;
    private PhysicalControlReceipt? controlReceipt;
    private DateTimeOffset? controlStartedAt;
    private SignalEvaluationEngine? controlSignals;
    private PoweredTurnoutRuntime? controlPoints;
    private NativePhysicalPositionEstimator? controlEstimator;
    private NativePhysicalManualSafety? controlSafety;
    private NativePhysicalManualProtection? controlProtection;
    private SimulationExecutionScope? controlScope;
    private NativeDynamicCalibrationLearner? controlCalibration;
    private NativePhysicalSignalSpeedProjection? controlSignalSpeedProjection;
    private NativePhysicalSignalAuthorityTracker? controlSignalAuthorityTracker;
    private SourceTenureProof? controlProfileProof;
    private long controlProfileGeneration;
    private Task? controlOutputWorker;
    private bool calibrationDirty;
    private bool physicalObservationFailed;
    private long recordedAspectRevision;
    private SignalEvaluationEngine? aspectChoiceEngine;

    // Dispatch: the route runtime, its outputs and the command in flight.
    private InterlockingRouteRuntime? dispatchRoutes;
    private NativeSignalOutputPublisher? dispatchOutputs;
    /// <summary>
    /// Compared with null in the freight admission snapshot, so starting or finishing a dispatch
    /// command counts as an authority change.
    /// </summary>
    private Task? dispatchPending;
    private CancellationTokenSource? dispatchStop;
    private PhysicalDispatchReceipt? dispatchReceipt;
    private string? dispatchReason;
    private string? dispatchFingerprint;
    private long dispatchAppliedSequence;
    private long dispatchCaptureSequence;
    private Guid? dispatchTurnoutCommandId;
    private PhysicalTurnoutRuleObservation? dispatchTurnoutRules;
    /// <summary>
    /// Also compared with null in the freight admission snapshot, like the two pending dispatch
    /// tasks.
    /// </summary>
    private TurnoutIdentity? dispatchDirectPoint;
    private string? hostedTurnoutFingerprint;
    private OrganizationDispatcherAssignmentState? physicalDispatcherAssignment;
    private DispatcherAssignmentLease? physicalDispatcherLease;
    private DispatcherAssignmentIssuer? physicalDispatcherIssuer;
    private CancellationTokenSource? physicalDispatcherStop;
    private Task? physicalDispatcherPending;
    private string? physicalDispatcherSourceReason;

    // The operating session and its save.
    private Guid? operatingSessionId;
    private string? operatingProfile;
    private bool operatingDirty;
    private bool operatingLoaded;
    private long savedOperatingRevision;
    private long operatingCompletedTick;
    private NativePhysicalOperatingConductor? physicalConductors;
    private PhysicalDutyCommand? pendingPhysicalDuty;
    private bool freightWorkHold;
    private bool scheduleDirty;
    private bool scheduleHistoryLoaded;
    private PhysicalScheduleReceipt? scheduleReceipt;
    private bool lapsDirty;
    private TrainLapCounter? laps;
    private bool civilEventsLoaded;
    private bool civilEventsUnrecorded;
    private long civilRecordedTick;
    private bool restrictedLoaded;
    private bool restrictedSavePending;
    private bool turnoutTraversalsLoaded;
    private bool physicalSessionOpened;
    /// <summary>
    /// Returned unchanged by `ControlSessionSave`, so the control snapshot reports null while no
    /// live save is set.
    /// </summary>
    private PhysicalSessionSaveSnapshot? liveSessionSave;
    private Guid? livePhysicalSessionId;
    private Guid? liveOperatingSessionId;
    private string? liveOperatingProfile;
    private DateTimeOffset? liveOperatingStartedAt;
    private Guid? liveCreationRequestId;
    private Guid? liveGameplaySessionId;
    private DateTimeOffset? finalCreatedAt;
    private DateTimeOffset? finalCompletedAt;
    private Guid? finalCloudSaveId;
    private Guid? finalCreationRequestId;
    private Guid? finalGameplaySessionId;
    private Guid? finalOpsSessionId;

    // Calibration and braking runs.
    private NativeBrakingCapture? brakingCapture;
    private PhysicalTrainControl? brakingCaptureControl;
    private NativeLocomotiveBrakingObservation? brakingCaptureRetained;
    private bool brakingCaptureOutOfBand;
    private bool brakingCaptureObservedStand;
    private NativeGuidedSensorCalibration? sensorCalibration;
    private PhysicalTrainControl? sensorCalibrationControl;
    private NativeSensorCalibrationEvidence? sensorCalibrationRetained;

    // The phone and cab sources.
    private HostedCabSourceHandle? phoneSource;
    private SourceTenureProof? phoneConnectionProof;
    private SourceTenureProof? phoneInputProof;
    private Guid phoneConnectionId;
    private Guid phoneConnectionEpoch;
    private Guid phoneInputEpoch;
    private PhysicalCabAssignmentReceipt? cabReceipt;
    private int cabInputFailures;
    private long hostedCustodyGeneration;
    private long safetyNoticeSequence;
    private long warningObservation;
    /// <summary>
    /// Display name of the connection whose stop by another device last raised a hold. It is set
    /// under `gate` just before that stop is completed.
    /// </summary>
    private string? anotherDeviceStopConnection;
    private NativeHostedOwnerAttachmentToken? hostedAttachment;

    // Automation.
    private Task? automationWorker;
    private bool automationClosing;
    private Exception? automationFault;
    private NativePhysicalAutomationInvocation? activeAutomationInvocation;

    // Observation passes, counters and test seams.
    private string? observationEnded;
    private long observationPasses;
    private long observationPassesBegun;
    private int requestedPasses;
    private static long slowObservationPassTicks;
    private long cabInputPasses;
    private long throughCompositions;
    /// <summary>
    /// Counts marker reports that found the same train on the same entry already handled, so
    /// nothing fired again.
    /// </summary>
    private long markerRepeats;
    private long directTurnoutOwnerBusyWaits;
    private long turnoutWireBusyWaits;
    private long aheadWireBusyWaits;
    private int scheduleState = 1;
    private Guid? withheldScheduleCreditForTests;
    private Action<string>? firstRun;
    private static WeakReference<NativePhysicalStartupOwner>? lastCreated;
    /// <summary>
    /// Replaced atomically by `ArmAnotherDeviceStopCheckSeam` and awaited by
    /// `AwaitAnotherDeviceStopCheckSeamAsync`. A null value means there is nothing to wait for.
    /// </summary>
    private NativePhysicalAnotherDeviceStopSeam? anotherDeviceStopSeam;
    private NativeBrakingCommandSeam? brakingCommandSeam;
    private NativePhysicalControlObservationSeam? controlObservationSeam;
    private TaskCompletionSource? dispatchHoldForTests;
    private Func<bool>? directTurnoutOwnerBusySeam;
    private Func<Func<Task<LocoNetPulseDispatch>>, Task<LocoNetPulseDispatch>>? directTurnoutDriverSeam;
    private Func<Guid, bool, Func<Task<string?>>, Task<string?>>? scheduleRouteSeam;

    // Reason codes (the causes catalogued in TrainMovementCauseCatalog) and holds.
    private const string PhysicalMemberConditionFalse = "native_physical_schedule_member_condition_false";
    private const string PhysicalMemberConditionUnknown = "native_physical_schedule_member_condition_unknown";
    private const string PhysicalBranchesBlocked = "native_physical_schedule_branches_blocked";
    private const string PhysicalDestinationUnavailable = "native_physical_schedule_destination_unavailable";
    private const string PhysicalCompletePathUnavailable = "native_physical_schedule_complete_path_unavailable";
    private const string PhysicalNoTrainAvailable = "native_physical_schedule_no_train_available";
    private const string PhysicalStartTrainUnavailable = "native_physical_schedule_start_train_unavailable";
    private const string PhysicalStartQueued = "native_physical_schedule_start_queued";
    private const string PhysicalTrainDescriptionMismatch = "native_physical_schedule_train_description_mismatch";
    private const string PhysicalNotInStartBlock = "native_physical_schedule_start_block_mismatch";
    private const string PhysicalSuccessorSpent = "native_physical_schedule_successor_spent";
    private const string PhysicalSuccessorConditionFalse = "native_physical_schedule_successor_condition_false";
    private const string PhysicalSuccessorConditionUnknown = "native_physical_schedule_successor_condition_unknown";
    private const string PhysicalSuccessorStartBlockMismatch = "native_physical_schedule_successor_start_block_mismatch";
    private const string PhysicalSuccessorUnknown = "native_physical_schedule_successor_unknown";
    private const string PhysicalSuccessorCancelled = "native_physical_schedule_successor_cancelled";
    private const string PhysicalSuccessorTrainDescriptionMismatch = "native_physical_schedule_successor_train_description_mismatch";
    private const string PhysicalSuccessorStale = "native_physical_schedule_successor_stale";
    private const string DestinationUncredited = "native_physical_schedule_destination_uncredited";
    private const string DarkRearUnproven = "native_physical_schedule_dark_rear_unproven";
    private const string DarkRearStalled = "native_physical_schedule_dark_rear_stalled";
    private const string StallCause = "native_physical_train_stalled";
    private const string StoodUnseenCause = "native_physical_train_stalled_unseen";
    private const string TurnoutOccupied = "native_physical_turnout_occupied";
    private const string TurnoutUnconfirmedUnderTrain = "native_physical_turnout_unconfirmed_under_train";
    private const string DetectorsSettling = "native_physical_manual_block_settling";
    private const string PointReportMissing = "native_physical_manual_point_report_missing";
    private const string StoppedByAnotherDevicePowerOff = "native_physical_stopped_by_another_device_power_off";
    private const string StoppedByAnotherDeviceIdle = "native_physical_stopped_by_another_device_idle";
    private const string PhoneStopped = "native_physical_phone_stopped";
    private const string OperatorStopped = "native_physical_manual_stopped";
    private const string PowerOffHold = "native_physical_power_off_required";
    private const string CouplingAllowance = "native_composition_coupling_allowance";
    private const string ControlOutputConnectionUnresolved = "control_output_connection_unresolved";
    private const string ControlOutputQueueFull = "control_output_queue_full";
    private const string ControlOutputWaiting = "control_output_waiting_for_control";
    private const string ControlOutputTurnoutUnwired = "control_output_turnout_position_unwired";
    /// <summary>
    /// Aliases the guard's own constant, so both places report the same code.
    /// </summary>
    private const string DirectTurnoutOwnerBusy = NativeDirectTurnoutPolicyGuard.OwnerBusy;
    private const string LocoNetReplyLaneBusy = "loconet_reply_lane_busy";
    private const string WireBusy = "nce_wire_busy";
    private const string AccountOutcomeUncertain = "account_outcome_uncertain";
    private const string PositionUnknown = "native_physical_manual_motion_unknown";
    private const string StopBeforeClaim = "native_physical_stop_confirmation_required";
    private const string CouplingProofOrigin = "CouplingProof";
    private const string ReleaseRuleInterrupted = "automation_rule_interrupted";
    private const string ReleaseOwedOffSent = "automation_owed_off_sent";
    private const string ReleaseMomentaryOffFailed = "automation_momentary_off_failed";
    private const string MacroFunctionUnknown = "function_macro_body_unknown";
    private const string ConnectDangerHold = "native_physical_connect_danger";
    private const string CabInputFailedHold = "native_physical_cab_input_failed";
    private const string PowerOnStopReason = "native_physical_power_on_stop";
    // The reset triggers and the kinds of phone turnout request.
    private const string PhoneManualTurnout = "manual";
    private const string PhonePoweredTurnout = "powered";
    // Bounds.
    private const int MaximumMarkerMisses = 64;
    private const int CabInputFailuresBeforeHold = 3;
    private const int MaximumBusyRetries = 3;
    private const int MaximumHostedDialsPerAddress = 4;
    private const int PhysicalQueueCadence = 10;
    private const double MinimumStallLegMm = 100d;

    /// <summary>
    /// The board snapshot is taken only when `board` is true; otherwise the failed result carries a
    /// null snapshot beside the error.
    /// </summary>
    private PhysicalControlResult Refused(string error, bool board) =>
        new(false, board ? ControlSnapshot() : null, error);

    // The control revision a freight, conductor or industry request must have seen: it moves only when the
    // train's control authority changes (FreightAdmission.SameAuthority), not with every observation pass.
    private long FreightAdmissionRevision(Guid trainId)
    {
        lock (gate)
        {
            // A train missing from `controls` enters the snapshot with generation -1, applied 0,
            // no actor and no pending command, and is counted as stopped.
            var train = controls.GetValueOrDefault(trainId);
            var now = new FreightAdmission(controlRevision, controlGeneration, train?.Generation ?? -1, train?.Actor, controlActive,
                controlEnding, controlHold, controlAuthorization, train?.Applied ?? 0, train?.Pending is not null,
                train?.MotionUncertain == true, train is null || PhysicalTrainStopped(train), dispatchPending is not null,
                physicalDispatcherPending is not null, dispatchDirectPoint is not null);
            // If nothing that decides authority has changed since the last call, the stored
            // revision is returned. For example, two calls with equal snapshot fields return the
            // first call's revision even if `controlRevision` moved in between.
            if (freightAdmissions.TryGetValue(trainId, out var last) && last.SameAuthority(now)) return last.Revision;
            // On any change, the new snapshot replaces the old one, so later calls compare against
            // it and return its revision.
            freightAdmissions[trainId] = now;
            return now.Revision;
        }
    }

    /// <summary>
    /// Unlike freight requests, industry requests use `controlRevision` directly, so any advance of
    /// it makes an older industry request out of date.
    /// </summary>
    private long IndustryAdmissionRevision() => controlRevision;

    /// <summary>
    /// An id not found in the hardware snapshot falls back to the generic text "the command
    /// station".
    /// </summary>
    private string DeviceName(Guid connectionId) =>
        hardware.Snapshot().Connections.FirstOrDefault(row => row.ConnectionId == connectionId)?.DisplayName
            ?? "the command station";

    // A connection counts as live while it is connected and its transport is held.
    private bool NamedCommandedConnectionLive(Guid connectionId) =>
        hardware.Snapshot().Connections.Any(row => row.ConnectionId == connectionId
            && row.Phase == "connected" && !row.TransportReleased);

    // The session save the control snapshot reports: the live one while a session is open.
    private PhysicalSessionSaveSnapshot? ControlSessionSave() => liveSessionSave;

    // Whether a run not yet ended already carries the schedule.
    private bool SuccessorActive(Guid scheduleId) =>
        scheduleRuns.Values.Any(run => !run.Terminal && run.Schedule?.Id == scheduleId);

    // Restricted-speed encounters: the rules, the facts a saved encounter was decided on, and the
    // encounters the world kept from before this owner.
    private NativeRestrictedSpeedRules RestrictedRules => restrictedRules ??= new NativeRestrictedSpeedRules(input);

    /// <summary>
    /// Copies the signal fields that a saved restricted state recorded into the facts form the
    /// rules evaluate.
    /// </summary>
    private static NativeSignalRuleFacts RestrictedFacts(NativePhysicalRestrictedState state) =>
        new(state.SignalId, state.Aspect, state.AspectName, state.SignalMaximumSpeedMph, state.SignalIsStop,
            state.SignalIsAbsolute, state.SignalHeld, state.SignalSystemCode);

    /// <summary>
    /// Converts the signal facts into restricted rule facts at the given time and evaluates them in
    /// the turnout scope of the signal's node.
    /// </summary>
    private NativeRestrictedSpeedDecision EvaluateRestricted(NativeSignalRuleFacts facts, DateTimeOffset at) =>
        RestrictedRules.Evaluate(NativeRestrictedRuleFacts.FromSignal(facts, at), at, RestrictedScope(facts.SignalId, at));

    private void LoadRestricted()
    {
        // Restoring happens only once per owner; after the first full load, later calls return at
        // once.
        if (restrictedLoaded) return;
        // One operating time is taken for the whole restore, so every saved encounter is evaluated
        // at the same instant.
        var at = PhysicalOperatingTime(OwnerNow());
        foreach (var state in world.ReadRestrictedMovement())
        {
            // Capacity is checked before each insert. A saved set larger than the limit throws
            // partway through, and `restrictedLoaded` stays false.
            RequireRestrictedCapacity();
            // Keyed by encounter id, so a repeated id replaces the earlier entry. `Recovery` keeps
            // the saved state beside the fresh decision.
            restrictedEncounters[state.EncounterId] = new PhysicalRestrictedEncounter(state,
                RestrictedRules.Evaluate(RestrictedFactsFor(state, at), at, RestrictedScope(state.SignalId, at)))
            { Recovery = state };
        }
        restrictedLoaded = true;
    }

    // At most 64 encounters are tracked, as in the simulation; one more is refused, none dropped.
    private void RequireRestrictedCapacity()
    {
        // With 63 encounters tracked, the next one is accepted; with 64 tracked, this throws and
        // nothing is removed to make room.
        if (restrictedEncounters.Count >= 64) throw Invalid("restricted_speed_encounter_capacity");
    }

    // Undoes a start reservation that did not complete: the routes reserved ahead that the run
    // still claims, the hold on its route-less destination blocks and its found legs, so the run
    // keeps no partial way. Route outputs are drained outside the gate.
    private async Task ReleaseAheadReservationsAsync(PhysicalAutomaticRun run)
    {
        // Route results are collected under the lock and drained after it, because C# does not
        // allow an await inside a lock body.
        var releases = new List<RouteRuntimeResult>();
        lock (gate)
        {
            // With no route runtime there is nothing to release, and the run's `StartReserved`
            // flag is left as it was.
            if (dispatchRoutes is null) return;
            // The "D" format gives the same hyphenated id string that route claims store as their
            // train id.
            var train = run.Plan.ConsistId.ToString("D");
            var claims = dispatchRoutes.Snapshot().Claims;
            // Iterates over a copy because each id is removed from `AheadRoutes` inside the loop.
            foreach (var id in run.AheadRoutes.ToArray())
            {
                // Every id leaves `AheadRoutes`, including the owned route and routes that are no
                // longer claimed; only the checks below decide whether a release is issued.
                run.AheadRoutes.Remove(id);
                // The route of the current leg stays with the run.
                if (id == run.OwnedRoute) continue;
                // A release is issued only for a claim that still exists, is in a
                // resource-claiming phase and belongs to this train; routes claimed by another
                // train are only forgotten.
                if (!claims.TryGetValue(id, out var claim) || !RouteClaimPolicy.ClaimsResources(claim.Phase)
                    || claim.TrainId != train) continue;
                releases.Add(dispatchRoutes.ReleaseForSchedule(Scope.RuntimeId, id, train, run.Id, []));
            }
            // The destination block hold has an id derived from the run id, and it is released
            // only if the runtime still has it.
            var blockHold = ScheduleReservationHold.BlockHoldId(run.Id);
            if (dispatchRoutes.CapturePathHolds().ContainsKey(blockHold)) dispatchRoutes.ReleasePathHold(blockHold);
            ReleaseFoundLegs(run);
            // Clearing the flag and marking the schedule dirty lets the run try its start
            // reservation again and gets the change saved.
            run.StartReserved = false;
            scheduleDirty = true;
        }
        foreach (var route in releases) await DrainPhysicalRouteAsync(route).ConfigureAwait(false);
    }

    /// <summary>
    /// The volatile read picks up a callback set from another thread; with no callback set, nothing
    /// happens.
    /// </summary>
    private void ReportFirstRun(string milestone) => Volatile.Read(ref firstRun)?.Invoke(milestone);

    // The scope a turnout's rules read, for the node or signal a restricted rule is about.
    private NativeRuleScope RestrictedScope(Guid nodeId, DateTimeOffset operatingTimeUtc) =>
        TurnoutRuleScope(new TurnoutIdentity(nodeId), operatingTimeUtc);

    // A marker fires for the one train its block is reserved for, once that
    // train's entry direction and distance to the marker are known.
    void ObserveActionMarkersLocked(BlockOccupancyTick tick)
    {
        var markers = actionMarkers.OnRailroad;
        // With no markers on the railroad, even pending reaches are left unadvanced.
        if (markers.IsDefaultOrEmpty) return;
        // Pending reaches are advanced before new sensor reports are read, so a reach that
        // completes on this tick fires first.
        AdvanceMarkerReachesLocked();
        NativePhysicalWorldSnapshot? state = null;
        // The world is captured only when there is a finished reach to check or a marker to match,
        // and the capture is reused by later steps.
        if (lastReaches.Count != 0)
        {
            state = world.Capture(tick);
            ForgetFinishedReachesLocked(state, tick);
        }
        var sensors = ActivatedSensors(tick);
        if (sensors.Count == 0) return;
        Dictionary<Guid, HashSet<Guid>>? reserved = null;
        foreach (var marker in markers.Where(row => sensors.Contains(row.SensorId!.Value)))
        {
            // While a marker has a reach in flight, further reports from its sensor are ignored
            // until that reach resolves.
            if (markerReaches.ContainsKey(marker.MarkerId)) continue;
            state ??= world.Capture(tick);
            // Reservations are built at most once per tick and shared by every marker that needs
            // them.
            reserved ??= CaptureReservationsLocked(state);
            if (!reserved.TryGetValue(marker.BlockId, out var holders) || holders.Count == 0)
            {
                NotReached(marker, null, "its block is reserved for no train. TrainController runs a marker's list for the train its block is reserved for (research MARKER-ACTIVATION-BLOCK-FALLBACK-AND-OPERATIONS), so drive the train under RenvaTor's control, by a route, a Run to or a schedule, for the marker to fire");
                continue;
            }
            // Two or more holders make the train ambiguous, so the marker is recorded as a miss
            // instead of being credited to either train.
            if (holders.Count > 1)
            {
                NotReached(marker, null, "its block is reserved for more than one train, so which train reached it is not known");
                continue;
            }
            var trainId = holders.First();
            // A train that is not under control, or whose position carries a reason, cannot be
            // measured to the marker.
            if (!controls.TryGetValue(trainId, out var control) || control.Position.Reason is not null)
            {
                NotReached(marker, trainId, "RenvaTor does not know where the train is");
                continue;
            }
            var entry = LapsLocked(tick).LastEntry(trainId);
            var geometry = input.Definition.BlockStopGeometry;
            // The lap counter's last entry must be into this marker's block, and block stop
            // geometry must map it to a block end; otherwise the running direction is unknown.
            if (entry is not { } lap || lap.Item1 != marker.BlockId || geometry is null
                || OrganizationBlockStopGeometry.EntryEnd(geometry, marker.BlockId, lap.Item2) is not { } end)
            {
                NotReached(marker, trainId, "RenvaTor does not know which way the train entered the marker's block");
                continue;
            }
            // A marker that does not apply to the train's running direction is skipped without
            // recording a miss.
            if (!NativeActionMarkers.AppliesFrom(marker, NativeActionMarkers.RunningInFrom(end, lap.Item3, control.Forward))) continue;
            // The same train still on the same entry has already been handled.
            if (lastReaches.TryGetValue(marker.MarkerId, out var last) && last.Same(trainId, lap, control.Forward))
            {
                markerRepeats++;
                continue;
            }
            // The train's contact spot and measured length let `RunFirstMm` work out how far the
            // train must still run before it reaches the marker, or give the reason it cannot.
            var contact = ContactSpotLocked(control.Definition, control.Forward, tick);
            var length = NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, state, trainId);
            if (NativeActionMarkers.RunFirstMm(marker, contact, length, out var why) is not { } runFirst)
            {
                NotReached(marker, trainId, why);
                continue;
            }
            // The entry is remembered before firing, so a later report for the same train, entry
            // and direction counts as a repeat.
            lastReaches[marker.MarkerId] = new NativeActionMarkers.ReachMemory(trainId, lap, control.Forward);
            // A remaining run of 1e-6 mm or less counts as already at the marker and fires now.
            // For example, 250 mm left stores a reach with that distance and the current anchor.
            if (runFirst <= 1e-06)
            {
                FireMarkerLocked(marker, trainId);
            }
            else
            {
                markerReaches[marker.MarkerId] = new NativeActionMarkers.Reach(marker, trainId, control.Forward, runFirst,
                    control.Position.AnchorId, control.Position.DistanceSinceAnchorMm);
            }
        }
    }

    void ForgetFinishedReachesLocked(NativePhysicalWorldSnapshot state, BlockOccupancyTick tick)
    {
        // A copy is iterated because finished memories are removed inside the loop.
        foreach (var (markerId, reach) in lastReaches.ToArray())
        {
            // Keys of `lastReaches` come only from `OnRailroad` markers, so the marker's block is
            // looked up in that same list.
            var blockId = actionMarkers.OnRailroad.First(row => row.MarkerId == markerId).BlockId;
            var located = controls.TryGetValue(reach.TrainId, out var control) && control.Position.Reason is null;
            var inBlock = state.Trains.TryGetValue(reach.TrainId, out var train) && train.Placement.OccupiedBlockIds.Contains(blockId);
            // The memory's own `Over` rule decides, from location, block presence, latest entry
            // and direction, when this train's pass over the marker is finished.
            if (reach.Over(located, inBlock, LapsLocked(tick).LastEntry(reach.TrainId), control?.Forward ?? reach.Forward))
            {
                lastReaches.Remove(markerId);
            }
        }
    }

    internal long MarkerRepeatsForTests()
    {
        lock (gate)
        {
            return markerRepeats;
        }
    }

    void AdvanceMarkerReachesLocked()
    {
        // A copy is iterated because reaches that end are removed during the loop.
        foreach (var reach in markerReaches.Values.ToArray())
        {
            var located = controls.TryGetValue(reach.TrainId, out var control) && control.Position.Reason is null;
            // A train with no known position passes located as false, with an empty anchor and
            // zero distance, and the reach decides the step from that.
            var step = reach.Advance(located, control?.Forward ?? reach.Forward,
                control?.Position.AnchorId ?? Guid.Empty, control?.Position.DistanceSinceAnchorMm ?? 0d);
            // Only `Waiting` keeps the reach; any other step removes it, then either fires the
            // marker or records why it did not.
            if (step == NativeActionMarkers.ReachStep.Waiting) continue;
            markerReaches.Remove(reach.Marker.MarkerId);
            if (step == NativeActionMarkers.ReachStep.Reached)
            {
                FireMarkerLocked(reach.Marker, reach.TrainId);
            }
            else
            {
                NotReached(reach.Marker, reach.TrainId, step == NativeActionMarkers.ReachStep.Lost
                    ? "RenvaTor lost the train's position before it reached the marker"
                    : "the train reversed before it reached the marker");
            }
        }
    }

    void FireMarkerLocked(NativeActionMarkers.Marker marker, Guid trainId)
    {
        // A null verdict lets the marker fire. A verdict that does not act is recorded as a miss,
        // with "fails" meaning the condition was false and any other result meaning it was
        // unknown.
        var verdict = MarkerConditionLocked(marker.Type, marker.Conditioned, marker.MarkerId, trainId);
        if (verdict is not null && !verdict.Acts)
        {
            NotReached(marker, trainId, verdict.Result == "fails" ? "its own condition is false" : "its own condition could not be told");
            return;
        }
        // The world may refuse the marker, and its refusal text is kept, bounded, in the miss
        // reason.
        var refusal = world.ReachMarker(marker.MarkerId, trainId);
        if (refusal is not null)
        {
            NotReached(marker, trainId, "the rules engine did not take it (" + RuntimeTrace.Bounded(refusal) + ")");
        }
    }

    void NotReached(NativeActionMarkers.Marker marker, Guid? trainId, string why)
    {
        RuntimeTrace.Write($"marker_reached_not_fired railroad=physical marker={marker.MarkerId:D} block=\"{RuntimeTrace.Bounded(marker.BlockName)}\""
            + (trainId is { } train ? $" train={train:D}" : "")
            + ": its sensor reported, but " + why + ", so the rules for this marker did not run");
        // Once the queue is at its bound, the oldest miss is dropped before the new one is added.
        if (markerMisses.Count == MaximumMarkerMisses) markerMisses.Dequeue();
        markerMisses.Enqueue((marker.MarkerId, trainId, why));
    }

    internal IReadOnlyList<(Guid, Guid?, string)> MarkerMissesForTests()
    {
        lock (gate)
        {
            // Copied under the lock, so callers get a snapshot that later misses do not change.
            return [.. markerMisses];
        }
    }

    internal IReadOnlyDictionary<Guid, (Guid, double)> MarkerReachesForTests()
    {
        lock (gate)
        {
            return markerReaches.ToDictionary(row => row.Key, row => (row.Value.TrainId, row.Value.LeftMm));
        }
    }

    static bool StoppedByAnotherDevice(string? hold) => hold == StoppedByAnotherDevicePowerOff || hold == StoppedByAnotherDeviceIdle;

    /// <summary>
    /// The new seam replaces any armed one atomically, and the seam it replaced is disposed.
    /// </summary>
    internal NativePhysicalAnotherDeviceStopSeam ArmAnotherDeviceStopCheckSeam()
    {
        var seam = new NativePhysicalAnotherDeviceStopSeam(this);
        Interlocked.Exchange(ref anotherDeviceStopSeam, seam)?.Dispose();
        return seam;
    }

    /// <summary>
    /// The seam is cleared only while it is still the armed one, so disarming an older seam leaves
    /// a newer one in place.
    /// </summary>
    internal void DisarmAnotherDeviceStopCheckSeam(NativePhysicalAnotherDeviceStopSeam seam) =>
        Interlocked.CompareExchange(ref anotherDeviceStopSeam, null, seam);

    Task AwaitAnotherDeviceStopCheckSeamAsync(CancellationToken cancellation)
    {
        var seam = Volatile.Read(in anotherDeviceStopSeam);
        return seam is null ? Task.CompletedTask : seam.AwaitAsync(cancellation);
    }

    Task ObserveStopByAnotherDeviceAsync()
    {
        ImmutableArray<HardwareRuntimeConnection> connections;
        // A hardware snapshot that fails with one of these two exception types means nothing is
        // observed this time; the next call tries again.
        try
        {
            connections = hardware.Snapshot().Connections;
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
        {
            return Task.CompletedTask;
        }
        (string Hold, string DisplayName)? stopped = null;
        lock (gate)
        {
            foreach (var value in connections)
            {
                // A stop counts as new only when its event id differs from the last one seen for
                // that connection, or when none was seen.
                if (value.TrackPowerStopByAnotherDeviceId is { } stopEventId
                    && (!anotherDeviceStopsSeen.TryGetValue(value.ConnectionId, out var seen) || seen != stopEventId))
                {
                    // Remembered whether or not this scan stops anything, so a
                    // later scan does not raise the same stop again.
                    anotherDeviceStopsSeen[value.ConnectionId] = stopEventId;
                    // Only the first new stop in the scan sets the hold: "idle" maps to the idle
                    // code, and any other value maps to the power-off code.
                    stopped ??= (value.TrackPowerStopByAnotherDevice == "idle"
                        ? StoppedByAnotherDeviceIdle : StoppedByAnotherDevicePowerOff, value.DisplayName);
                }
            }
            // Seen ids are already recorded at this point, so a stop that arrives while no control
            // is active is never raised later.
            if (stopped is null || !controlActive || controlEnding) return Task.CompletedTask;
            anotherDeviceStopConnection = stopped.Value.DisplayName;
        }
        // Tracing and completing the stop happen outside the lock, and the returned task runs the
        // stop.
        RuntimeTrace.Write("physical control held: " + stopped.Value.Hold + " on " + stopped.Value.DisplayName);
        // `GetValueOrDefault` makes a connection whose track power is unknown count the same as
        // one whose power is off.
        var omittedAnyway = connections.Where(row => !row.TrackPowerOn.GetValueOrDefault()).Select(row => row.ConnectionId).ToHashSet();
        return CompleteStopByAnotherDeviceAsync(stopped.Value.Hold, omittedAnyway);
    }

    /// <summary>
    /// Marks every current stop event as seen without raising a hold, so stops that already exist
    /// do not trigger one later.
    /// </summary>
    void RecordStopsByAnotherDeviceLocked()
    {
        foreach (var value in hardware.Snapshot().Connections)
        {
            if (value.TrackPowerStopByAnotherDeviceId is { } stopEventId)
            {
                anotherDeviceStopsSeen[value.ConnectionId] = stopEventId;
            }
        }
    }

    async Task CompleteStopByAnotherDeviceAsync(string hold, IReadOnlySet<Guid> railsOff)
    {
        // Declared before the try: a statement-form using only covers the rest
        // of its enclosing block, and this mark must outlive the trace below.
        using var live = NativePhysicalPassScope.Live("another device's stop is completed as a stop command");
        try
        {
            // A non-null result is the text of a stop that could not be confirmed, and only that
            // text is traced.
            var layout = await ServiceStopLayoutAsync(hold, railsOff).ConfigureAwait(false);
            if (layout is not null)
            {
                RuntimeTrace.Write("physical control held: " + hold + "; a stop was not confirmed: " + layout);
            }
        }
        catch (Exception exception)
        {
            // An unobserved fault in a fire-and-forget completion must not vanish:
            // the hold is already recorded, but the stop's own failure has to be seen.
            Trace.TraceError("Stop by another device fault. Hold {0}; exception {1}.", hold, exception.GetType().Name);
        }
    }

    internal static Guid LookAheadHoldId(Guid trainId)
    {
        // Derived from the train's id, so each train has one stable
        // look-ahead hold owner.
        var bytes = trainId.ToByteArray();
        // Each of these three bytes is XORed with a fixed nonzero value, so the result is the same
        // for a given train and never equals the train's own id.
        bytes[0] ^= 0x45;
        bytes[7] ^= 0xa7;
        bytes[15] ^= 0x3d;
        return new(bytes);
    }

    Dictionary<Guid, HashSet<Guid>> CaptureReservationsLocked(NativePhysicalWorldSnapshot state)
    {
        // Which train is reserved for each block, claims and path holds both.
        var reserved = new Dictionary<Guid, HashSet<Guid>>();
        // With no route runtime, the map is empty, so every marker finds its block reserved for no
        // train.
        if (dispatchRoutes is null) return reserved;
        // Maps each consist's id string to the train placed on the layout; when several entries
        // share a consist, the first one's train is used.
        var trains = state.Trains.Values.GroupBy(row => row.ConsistId.ToString("D"))
            .ToDictionary(group => group.Key, group => group.First().Placement.TrainId);
        void Reserve(IEnumerable<Guid> blocks, string consist)
        {
            // A claim or hold whose consist has no placed train adds nothing to the map.
            if (!trains.TryGetValue(consist, out var train)) return;
            foreach (var block in blocks)
            {
                if (!reserved.TryGetValue(block, out var holders)) reserved[block] = holders = [];
                holders.Add(train);
            }
        }
        var runtime = dispatchRoutes.Snapshot();
        foreach (var (claimId, claim) in runtime.Claims)
        {
            // Only claims in a resource-claiming phase reserve their plan's blocks; the plan is
            // looked up by claim id.
            if (RouteClaimPolicy.ClaimsResources(claim.Phase))
                Reserve(DispatchPlans[claimId].Blocks, claim.TrainId);
        }
        // Path holds reserve their blocks whatever their phase, so a block can list several
        // trains.
        foreach (var hold in runtime.PathHolds.Values) Reserve(hold.Blocks, hold.TrainId);
        return reserved;
    }

    Guid? ArrivalForLocked(Guid block, NativePhysicalWorldSnapshot state, Dictionary<Guid, HashSet<Guid>> reserved) =>
        Arrival(block, reserved, holder => MovingIntoLocked(holder, block, state));

    // An arrival is credited when a block is occupied and nothing physically
    // holds it, its only reservation is one Train's, and that Train is moving
    // toward this block.
    internal static Guid? Arrival(Guid block, IReadOnlyDictionary<Guid, HashSet<Guid>> reserved, Func<Guid, bool> movingInto) =>
        reserved.TryGetValue(block, out var holders) && holders.Count == 1 && movingInto(holders.First())
            ? holders.First() : null;

    bool MovingIntoLocked(Guid holder, Guid block, NativePhysicalWorldSnapshot state)
    {
        // A train that is not controlled, or that found the block occupied by something foreign at
        // start, is never credited with arriving there.
        if (!controls.TryGetValue(holder, out var control)
            || control.ForeignAtStart.Contains(block)) return false;
        if (!ScheduleDetectorCandidate(control.Applied, control.Position)) return false;
        // A block the train's position already holds counts without any path check.
        if (control.Position.HeldBlockId == block) return true;
        // A look-ahead hold on the block, or a Run whose next step is the block,
        // makes it a candidate; the dispatched path then has to plausibly reach it.
        if ((lookAheadHolds.TryGetValue(holder, out var lookAhead) && lookAhead.BlockId == block)
            || scheduleRuns.Values.Any(run => run.Plan.TrainId == holder
                && run.Status is "moving" or "arriving" && !run.Terminal
                && NextScheduleBlock(run, state) == block))
        {
            // The stored path is trusted only if it was planned from the train's current anchor
            // and direction; a stale path gives false.
            if (control.ArrivalPath is { IsDefault: false } path
                && control.ArrivalPathAnchorId == control.Position.AnchorId
                && control.ArrivalPathForward == control.Forward)
                return PlausiblyReached(control, block, path);
        }
        return false;
    }

    void AddArrivalOwnersLocked(Dictionary<Guid, ImmutableArray<Guid>> owners, NativePhysicalWorldSnapshot state)
    {
        if (dispatchRoutes is null) return;
        Dictionary<Guid, HashSet<Guid>>? reserved = null;
        foreach (var (block, occupancy) in state.Blocks)
        {
            // Only occupied blocks that have no physical occupant and no owner yet are considered,
            // so existing owners are never overwritten.
            if (occupancy.Occupied && !state.PhysicalOccupants.ContainsKey(block) && !owners.ContainsKey(block))
            {
                // Reservations are captured only if at least one block needs an owner.
                reserved ??= CaptureReservationsLocked(state);
                if (ArrivalForLocked(block, state, reserved) is { } trainId)
                {
                    owners[block] = [trainId];
                }
            }
        }
    }

    /// <summary>
    /// A block with no reservations at all is not reserved for another train.
    /// </summary>
    static bool ReservedForOther(Dictionary<Guid, HashSet<Guid>> reserved, Guid block, Guid trainId) =>
        reserved.TryGetValue(block, out var holders) && !holders.Contains(trainId);

    // Holds the next detected, unoccupied block of each controlled train's
    // evaluated path ahead of it, under the train's look-ahead hold id, and
    // releases the hold once no such block is ahead.
    void ObserveLookAheadHoldsLocked(BlockOccupancyTick tick,
        Dictionary<PhysicalTrainControl, NativePhysicalControlEvaluation> evaluated)
    {
        if (dispatchRoutes is null) return;
        var state = world.Capture(tick);
        // Only detected blocks can be held ahead of a train; dark-territory blocks are passed to
        // the path hold separately.
        var detected = input.Definition.Blocks.Where(row => !row.IsDarkTerritory).Select(row => row.BlockId).ToHashSet();
        var dark = input.Definition.Blocks.Where(row => row.IsDarkTerritory).Select(row => row.BlockId).ToHashSet();
        // Trains with a run that has not ended get no look-ahead hold.
        var runs = scheduleRuns.Values.Where(run => !run.Terminal).Select(run => run.Plan.TrainId).ToHashSet();
        // A train no longer under RenvaTor control must not keep holding a block
        // ahead of nothing.
        foreach (var trainId in lookAheadHolds.Keys.Where(id => !controls.ContainsKey(id)).ToArray())
            ReleaseLookAheadLocked(trainId);
        foreach (var control in controls.Values)
        {
            var trainId = control.Definition.TrainId;
            // The evaluated path is kept for the arrival check, with the anchor
            // and direction it was planned from.
            control.ArrivalPath = evaluated.TryGetValue(control, out var chain) ? chain.Path : null;
            control.ArrivalPathAnchorId = control.Position.AnchorId;
            control.ArrivalPathForward = control.Forward;
            Guid? block = null;
            // A hold is sought only when the applied value is above 1, the train is not stopping
            // and not on a run, and it is both placed and evaluated.
            if (control.Applied > 1 && !control.Stopping && !runs.Contains(trainId)
                && state.Trains.TryGetValue(trainId, out var placement)
                && evaluated.TryGetValue(control, out var evaluation))
            {
                var occupied = placement.Placement.OccupiedBlockIds;
                // The next still-unoccupied detected block of the evaluated path.
                block = evaluation.Path.FirstOrDefault(row => row.EndNodeId is { } end && detected.Contains(end) && !occupied.Contains(end))?.EndNodeId;
            }
            // No target means any hold the train has is released.
            if (block is not { } target) { ReleaseLookAheadLocked(trainId); continue; }
            // An unchanged target keeps the current hold as it is.
            if (lookAheadHolds.TryGetValue(trainId, out var held) && held.BlockId == target) continue;
            // The old hold is released before the new block is acquired, so a train never holds
            // two look-ahead blocks.
            ReleaseLookAheadLocked(trainId);
            var owner = LookAheadHoldId(trainId);
            // The train's own occupied blocks are passed along so the hold request does not count
            // them against it.
            var own = state.Trains[trainId].Placement.OccupiedBlockIds.ToHashSet();
            // A coupling refusal or a path-hold refusal leaves no entry in `lookAheadHolds`, so
            // the next tick tries again.
            if (world.CouplingRouteRefusal(trainId, [target], out var couplings) is not null
                || dispatchRoutes.AcquirePathHold(Scope.RuntimeId, owner, state.Trains[trainId].ConsistId.ToString("D"),
                    [target], [], dark, own, false, couplings) is not null) continue;
            lookAheadHolds[trainId] = (owner, target);
        }
    }

    internal Guid? LookAheadHoldForTests(Guid trainId)
    {
        lock (gate)
        {
            return lookAheadHolds.TryGetValue(trainId, out var row) ? row.BlockId : null;
        }
    }

    internal bool CanCreditArrivalForTests(Guid trainId, Guid blockId)
    {
        lock (gate)
        {
            // Captures the world without a tick, then uses the same arrival rule as observation
            // passes do.
            var state = world.Capture();
            return ArrivalForLocked(blockId, state, CaptureReservationsLocked(state)) == trainId;
        }
    }
}
