/*
 * Runs one organization layout's simulation. Start claims the session authority lease and builds
 * the clock, automation, dispatch and schedule runtimes, plus operations for the
 * "OperatingSession" profile, all over one execution scope; it then starts the fixed-step
 * scheduler and a once-a-second maintenance loop. The scheduler drives Execute phase by phase, and
 * each phase is routed to the matching runtime under the shared gate lock. SaveCoreAsync captures
 * a checkpoint under that lock and writes it to the store outside it. Hold faults the session.
 * CloseAsync ends it through EndCoreAsync, which finishes with a final save.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationSession : ISimulationTickProgram, IAsyncDisposable
{
    internal const string ScheduleDwelling = "simulation_schedule_dwelling";
    internal const string ScheduleWaitingRoute = "simulation_schedule_waiting_route";
    internal const string PlacementRemoveUnsupported = "simulation_placement_remove_unsupported";
    /// <summary>
    /// Trace sink and owner handed to every RuntimeBoundaryTrace.Measure call, so lock waits and
    /// refusals are reported per entry point code.
    /// </summary>
    private readonly RuntimeBoundaryTrace diagnostic;
    private readonly long diagnosticOwner;
    /// <summary>
    /// Guards status, revision, the runtimes and the engine. Every entry point takes it before
    /// touching them, and SaveCoreAsync drops it while the store writes so ticks can continue.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Serializes close, maintenance saves, diagram requests, dispatcher commands and the initial
    /// episode save. Interactive calls try it with a zero wait and answer "simulation_busy";
    /// CloseAsync and SaveInitialEpisodeAsync wait for it.
    /// </summary>
    private readonly SemaphoreSlim lifecycle;
    private readonly OrganizationFileOwner files;
    private readonly OrganizationRuntimeLayoutCapture input;
    private readonly OrganizationSimulationTrainEngine engine;
    private readonly Guid operatorId;
    /// <summary>
    /// Saved dispatch state from an earlier run, passed to the dispatch runtime when Start builds
    /// it.
    /// </summary>
    private readonly OrganizationSimulationDispatchState? historicalDispatch;
    private OrganizationSimulationDispatchRuntime dispatch;
    private readonly SavedOperationalState? historicalState;
    /// <summary>
    /// Block-end locks restored into dispatch during Start, before schedules are built on top of
    /// it.
    /// </summary>
    private readonly System.Collections.Immutable.ImmutableArray<SavedBlockEndLockState> carriedBlockEndLocks;
    /// <summary>
    /// The clock, automation, dispatch and schedule runtimes are assigned only in Start; while
    /// status is "starting" they are unset, which is why teardown paths reach them with null
    /// checks.
    /// </summary>
    private OrganizationSimulationClockRuntime clock;
    private OrganizationSimulationAutomationRuntime automation;
    private OrganizationSimulationScheduleRuntime schedules;
    private readonly OrganizationSimulationScheduleState? historicalSchedules;
    private readonly SessionAuthority authority;
    /// <summary>
    /// Checked on Start, on every tick phase and on every lifecycle entry; when it returns false
    /// the session holds with "simulation_scope_changed".
    /// </summary>
    private readonly Func<bool> scopeCurrent;
    /// <summary>
    /// Called after each accepted save with the trains captured at that save.
    /// </summary>
    private readonly Func<DesktopTrainSyncCapture, CancellationToken, Task> saveDesktopTrains;
    private readonly TimeProvider time;
    private readonly FixedStepSimulationScheduler scheduler;
    private readonly CancellationTokenSource stopMaintenance = new();
    /// <summary>
    /// Base operational JSON, given to automation at Start and deep-cloned as the starting document
    /// of every checkpoint.
    /// </summary>
    private readonly JsonObject operationalData;
    private readonly Guid sessionId;
    private readonly Guid requestId;
    private readonly Guid gameplayId;
    private readonly DateTimeOffset createdAt;
    private readonly ImmutableArray<SimulationPlacementEdge> placementEdges;
    private Task? maintenance;
    private Task? running;
    private Task? disposal;
    /// <summary>
    /// Lease generation granted by the authority on activation; it is used to renew the lease each
    /// time a scope is handed out and to deactivate it at the end.
    /// </summary>
    private long leaseGeneration;
    /// <summary>
    /// Bumped on every status change, dispatcher command and accepted save, so snapshot observers
    /// can detect change. savedRevision is instead the store's checkpoint revision.
    /// </summary>
    private long revision;
    private long savedRevision;
    /// <summary>
    /// Moves through "starting", "running" or "paused", "faulted", "ending" and "ended".
    /// </summary>
    private string status = "starting";
    private string? reason;
    private bool disposed;
    private SimulationDiagramSnapshot? diagram;
    private SimulationFirstTrainReport? firstTrain;
    /// <summary>
    /// Component revisions recorded from the last checkpoint the store accepted; they are updated
    /// only after the write succeeds.
    /// </summary>
    private long savedFormationRevision;
    private long savedFreightRevision;
    private long savedIndustryRevision;
    private long savedInspectionRevision;
    private TrainLapCounter laps = null!;
    private Dictionary<Guid, string> lapBlockNames = [];
    private long savedMechanicRevision;
    private Action? firstAdvance;
    private readonly string profile;
    private readonly OrganizationOperatingSessionState? historicalOperations;
    private OrganizationOperatingSessionRuntime? operations;
    private long savedOperationsRevision;
    private NativeRuleNotificationState ruleNotifications;
    private NativeSpeedWarningRules speedWarnings;
    private long warningObservation;
    private readonly HashSet<Guid> operatorPlaced = [];
    private TrainStartingPositionReport? startingPositions;
    private long savedTrackWorkRevision;
    private long savedUsageRevision;
    private long savedUsageSequence;
    /// <summary>The session revision the last accepted save covered.</summary>
    private long savedSessionRevision = -1;
    /// <summary>
    /// AutomationObjects runs object execution, and every other phase routed here runs rules. An
    /// InvalidOperationException is absorbed only when automation reports a fault reason or the
    /// message is one of the two overflow codes; the session then holds with that reason. Any other
    /// exception propagates to the scheduler.
    /// </summary>
    private void ExecuteAutomation(SimulationPhase phase,SimulationTickContext context)
    { try{if(phase==SimulationPhase.AutomationObjects) automation.ExecuteObjects(context);else automation.ExecuteRules(context);}catch(InvalidOperationException faulted) when(automation.FaultReason is not null||faulted.Message is "automation_rule_queue_overflow"or"automation_rule_effect_overflow"){Hold(automation.FaultReason??faulted.Message);}}

    /// <summary>
    /// Truncates display names to 240 characters for snapshots and the saved record; a
    /// 300-character name keeps its first 240.
    /// </summary>
    private static string Label(string value)=>value.Length>240?value[..240]:value;
    private static string EdgeLabel(string value)=>value.Length>48?value[..48]:value;
    /// <summary>
    /// Round-trips through Unix milliseconds, so the sub-millisecond part is dropped and the result
    /// has a zero offset.
    /// </summary>
    private DateTimeOffset Now()=>DateTimeOffset.FromUnixTimeMilliseconds(time.GetUtcNow().ToUnixTimeMilliseconds());
    /// <summary>
    /// Every status except "ended" blocks file changes, including "starting", "faulted" and
    /// "ending".
    /// </summary>
    internal bool BlocksFileChange{get{lock(gate) return status!="ended";}}
    /// <summary>
    /// With pauseForEpisodeSave the session starts "paused", so tick phases do nothing until
    /// SaveInitialEpisodeAsync saves and resumes it.
    /// </summary>
    internal void Start(bool pauseForEpisodeSave=false)
    {
        lock(gate)
        {
            // Start is valid only once, from "starting", and only while the scope is current.
            if(status!="starting"||!scopeCurrent()) throw new InvalidOperationException("simulation_scope_changed");
            var before=authority.Snapshot;
            // A session already active on the authority refuses this start. Activation presents
            // the previous lease generation and keeps the new one.
            if(before.Active) throw new InvalidOperationException("organization_session_active");
            var activation=authority.Activate(sessionId,input.Definition.LayoutId,input.Definition.LayoutId,before.LeaseGeneration,requestId,false);
            if(!activation.Accepted) throw new InvalidOperationException(activation.Reason);
            leaseGeneration=activation.Snapshot.LeaseGeneration;
            try
            {
                // The scope carries the new lease generation; CaptureExecutionScope later hands
                // out the same shape after renewing the lease.
                var scope=new SimulationExecutionScope(input.Definition.LayoutId,sessionId,leaseGeneration,1);
                var clockId=Guid.NewGuid();
                automation=new(input.Definition,historicalState,operationalData,scope,clockId,createdAt,input.OrganizationId,input.Accumulators,input.Episode);
                clock=automation.Clock;
                // Dispatch shares clockId with automation, and its manual clock reads the
                // automation clock's time of day in seconds.
                dispatch=new(input.Definition,engine,scope,clockId,operatorId,createdAt,historicalDispatch,time);
                // Order matters: dispatch restores signals, locks and turntables before schedules
                // are built on it, and operations exist only for the "OperatingSession" profile.
                // The layout's starting positions are placed once every runtime is bound (a train the saved state
                // already put on track is skipped); the scheduler and maintenance loop start last.
                dispatch.ConfigureManualClock(()=>clock.Capture(false).Time.TimeOfDay.TotalSeconds);dispatch.RestoreSignalAspects(historicalState?.SignalAspects??[]);dispatch.RestoreBlockEndLocks(carriedBlockEndLocks);dispatch.RestoreTurntables(historicalState?.MovableDevices??[]);schedules=new(input.Definition,engine,dispatch,scope,historicalSchedules);schedules.ConfigureSchedulePolicyRules(input,()=>clock.Capture(false).Time);schedules.ConfigureTrainReversalRules(input);dispatch.ConfigureRouteOperatingRules(input,()=>clock.Capture(false).Time);dispatch.ConfigureSignalSpeedRules(input,()=>clock.Capture(false).Time);if(profile=="OperatingSession"){dispatch.ConfigureDispatcherRules(input.Rulebooks,()=>clock.Capture(false).Time);operations=new(input.Definition,engine,dispatch,schedules,scope,operatorId,historicalOperations,input.NpcCrew,input,time,()=>clock.Capture(false).Time);operations.ConfigureDispatcherControl(dispatch.CreateDispatcherAssignments(input.OrganizationId,input.MountId,input.DefinitionRevision),input.Rulebooks,clockId);schedules.ConfigureTrainOwnership(operations.OwnsTrain);}automation.Bind(engine,dispatch,schedules,operations);PlaceStartingPositionsLocked(sessionStart:true);status=pauseForEpisodeSave?"paused":"running";revision++;running=scheduler.RunAsync();maintenance=MaintainAsync();
            }
            catch
            {
                // Any failure releases the lease and retires each runtime built so far, newest
                // first, then rethrows. Status stays "starting", so the session can still be ended
                // cheaply.
                authority.Deactivate(sessionId,leaseGeneration);operations?.Retire();schedules?.Retire();dispatch?.Retire();automation?.Retire();clock?.Retire();throw;
            }
        }
    }
    /// <summary>
    /// Builds a read-only snapshot under the gate. Names pass through Label, the operations view
    /// carries the saved operations revision, and the clock is reported as running only while
    /// status is "running".
    /// </summary>
    internal SimulationSessionSnapshot Capture()
    {
        // Code 1 identifies this gate wait in the boundary trace.
        using var boundary=RuntimeBoundaryTrace.Measure(diagnostic,diagnosticOwner,RuntimeBoundaryKind.SessionGate,1);
        lock(gate)
        {
            boundary.Acquired();
            var native=engine.Capture(true);
            var snapshot=new SimulationSessionSnapshot(
            sessionId,input.OrganizationId,input.MountId,input.Definition.LayoutId,input.DefinitionRevision,
            Label(input.Definition.Name),status,revision,native.TickSequence,
            native.Trains.Select(row=>new SimulationTrainObservation(row.TrainId,Label(row.Name),row.RequestedStep,row.EffectiveStep,row.Forward,row.EdgeId,row.OffsetMm,row.SpeedMmPerSecond,row.HoldReason,row.LengthMm){RestrictedMovements=row.RestrictedMovements,SimulatedVisibleDistanceMm=row.SimulatedVisibleDistanceMm,CivilSpeed=row.CivilSpeed,TurnoutSpeed=row.TurnoutSpeed,Symbol=row.Symbol,Tag=row.Tag,Lap=LapObservationLocked(row.TrainId),Coupling=row.Coupling,DriveRefusal=row.DriveRefusal}).ToImmutableArray(),
            placementEdges,savedRevision,reason)
            {Profile=profile,Operations=operations is null?null:operations.Capture()with{SavedRevision=savedOperationsRevision},
            Dispatch=dispatch?.Capture(),
            Clock=clock?.Capture(status=="running"),Schedules=schedules?.Capture(),Episode=automation?.CaptureEpisode(),Automation=automation?.CaptureSnapshot(),Occupancy=CaptureOccupancyWithSensors(native.SimulatedDetectors is not null&&dispatch is not null?dispatch.Judge(native.SimulatedDetectors):null),
            RuleNotifications=Notifications.Capture(input.MountId,input.OrganizationId),
            StartingPositions=CaptureStartingPositionsLocked(),FirstTrain=CaptureFirstTrainLocked(),
            ExcludedTrains=[.. engine.ExcludedTrains.Select(row=>row with{Name=Label(row.Name)})],
            StepConfirmations=[.. engine.CaptureStepConfirmations().Select(row=>row with{TrainName=Label(row.TrainName),PartnerTrainName=row.PartnerTrainName is null?null:Label(row.PartnerTrainName),AheadVehicleName=row.AheadVehicleName is null?null:Label(row.AheadVehicleName),BehindVehicleName=row.BehindVehicleName is null?null:Label(row.BehindVehicleName)})]};
            return snapshot;
        }
    }
    /// <summary>
    /// Lists longer than 4096 entries are replaced by empty lists rather than cut short; 5000
    /// sensors report as none. A null occupancy, produced when there are no simulated detectors or
    /// no dispatch, stays null.
    /// </summary>
    private SimulationOccupancySnapshot? CaptureOccupancyWithSensors(SimulationOccupancySnapshot? occupancy)
    {
        if(occupancy is null)return null;
        var sensors=occupancy.Sensors;var exits=automation?.CaptureBlockExits()??ImmutableArray<BlockExitObservation>.Empty;
        return occupancy with{Sensors=sensors.Length<=4096?sensors:[],
            BlockExits=exits.Length<=4096?exits:[]};
    }
    /// <summary>
    /// The gate is measured under code 2.
    /// </summary>
    public SimulationExecutionScope? CaptureExecutionScope()
    {
        using var boundary=RuntimeBoundaryTrace.Measure(diagnostic,diagnosticOwner,RuntimeBoundaryKind.SessionGate,2);
        lock(gate)
        {
            boundary.Acquired();
            // Only "running" and "paused" sessions get a scope. Each grant renews the lease, and a
            // lost scope or refused renewal holds the session.
            if(status is "starting"or"ended"or"ending"or"faulted") return null;
            if(!scopeCurrent()||!authority.Renew(sessionId,leaseGeneration).Accepted)
            {Hold("simulation_scope_changed");return null;}
            return new SimulationExecutionScope(input.Definition.LayoutId,sessionId,leaseGeneration,1);
        }
    }
    /// <summary>
    /// For the RuleEvaluator phase the block-exit refresh runs after the gate is released; every
    /// other phase leaves exits null.
    /// </summary>
    public void Execute(SimulationPhase phase,SimulationTickContext context)
    {OrganizationSimulationAutomationRuntime? exits=null;ExecuteLocked(phase,context,ref exits);exits?.RefreshBlockExits();}
    private void ExecuteLocked(SimulationPhase phase,SimulationTickContext context,
        ref OrganizationSimulationAutomationRuntime exits)
    {
        // Phases are traced as 100 plus the phase value, with -1 when the context has no tick
        // sequence.
        using var boundary=RuntimeBoundaryTrace.Measure(diagnostic,diagnosticOwner,RuntimeBoundaryKind.TickPhase,100+(int)phase,context.TickSequence??-1);
        lock(gate)
        {
            boundary.Acquired();
            // Paused, faulted, ending and ended sessions skip all phase work.
            if(status!="running")return;
            if(!scopeCurrent()){Hold("simulation_scope_changed");return;}
            // The staleness check comes before any runtime work, so a throw leaves this phase's
            // state untouched.
            context.ThrowIfSchedulingStale();
            if(phase==SimulationPhase.TrainControl)operations?.PrepareProtection();
            // Signal calculation first gives dispatch the automation view for this tick.
            if(phase==SimulationPhase.SignalCalculation&&context.TickSequence is{} rulesTick)dispatch.SetRuleAutomation(automation.CaptureForRules(rulesTick));
            // Dispatch runs first in every phase; the session's own observers and the other
            // runtimes follow it.
            dispatch.Execute(phase,context);
            if(phase==SimulationPhase.TrainControl){ObserveSpeedWarnings(context.UtcNow);ObserveFirstAdvanceLocked();ObserveLapsLocked(Now());}
            if(phase==SimulationPhase.BlockOccupancy)schedules.PrepareProtection(context);
            if(phase is SimulationPhase.AutomationObjects or SimulationPhase.RuleEvaluator)
            {ExecuteAutomation(phase,context);if(status!="running")return;if(phase==SimulationPhase.RuleEvaluator)exits=automation;}
            if(phase==SimulationPhase.AutoTrainSequencer){schedules.Execute(context);operations?.Execute(context);}
            if(phase==SimulationPhase.FastClock)clock.Execute(context);
        }
    }
    public void SchedulerFaulted(SimulationSchedulerFault fault)
    {
        // Scheduler faults become holds with a "simulation_scheduler_" prefix on the fault code.
        lock(gate)Hold("simulation_scheduler_"+fault.Code);
    }
    /// <summary>
    /// Callers hold the gate. Engine assignments are released, automation execution is withdrawn,
    /// the runtimes are retired and the engine stops; the lease is not deactivated, so file changes
    /// stay blocked. The checked increment throws rather than wrapping.
    /// </summary>
    private void Hold(string fault)
    {
        engine.ReleaseInspectionAssignments();engine.ReleaseMechanicAssignments();engine.ReleaseTrackWorkAssignments();automation?.WithdrawExecution();operations?.Retire();schedules?.Retire();dispatch?.Retire();clock?.Retire();engine.Stop();status="faulted";reason=fault;revision=checked(revision+1);
    }
    internal void RequestStop()=>scheduler.RequestStop();
    /// <summary>
    /// Returns null only when ending succeeded and the mount has no pending saves; any other
    /// outcome reports "simulation_scope_changed". Cancellation while maintenance is stopping
    /// reports "simulation_busy".
    /// </summary>
    internal async Task<string?> CloseAsync()
    {
        {
            try
            {
                await lifecycle.WaitAsync().ConfigureAwait(false);
                try
                {
                    using(RuntimeBoundaryTrace.Measure(diagnostic,diagnosticOwner,RuntimeBoundaryKind.SessionGate,6))
                    {
                        var fault=await EndCoreAsync();
                        return fault is null&&(await files.ReadPendingSavesAsync(input.MountId).ConfigureAwait(false)).IsEmpty?null:"simulation_scope_changed";
                    }
                }
                finally{lifecycle.Release();}
            }
            catch(OperationCanceledException)when(stopMaintenance.IsCancellationRequested){return"simulation_busy";}
        }
    }

    /// <summary>
    /// Ends in two stages. Under the gate it requests a scheduler stop, retires operations and
    /// schedules, stops the engine, takes a last speed-warning observation and resets automation
    /// for the session boundary. Outside the gate it awaits the scheduler, then writes a final
    /// save. Dispatch is retired, the lease released and status set to "ended" only after that save
    /// succeeds.
    /// </summary>
    private async Task<string?> EndCoreAsync()
    {
        string? resetFailure, stopFault=null;
        lock(gate)
        {
            if(status=="ended")return null;
            // A session that never started ends without touching runtimes or the lease.
            if(status=="starting"){status="ended";return null;}
            scheduler.RequestStop();
            operations?.Retire();
            schedules?.Retire();
            engine.Stop();engine.ReleaseInspectionAssignments();engine.ReleaseMechanicAssignments();engine.ReleaseTrackWorkAssignments();ObserveSpeedWarnings(Now());
            resetFailure=automation?.ApplySessionBoundaryReset();
            // Automation stays alive when the boundary reset fails, and that failure ends the
            // close before any save.
            if(resetFailure is null)automation?.Retire();
            clock?.Retire();
            // The guard lets a retried close, after a failed save left status "ending", pass
            // through again without bumping revision twice.
            if(status!="ending"){status="ending";revision++;}
        }
        // The stop is awaited outside the gate so tick phases still in flight can take it and
        // finish.
        try{await scheduler.StopAsync().ConfigureAwait(false);}
        catch{stopFault="simulation_scheduler_stopped_with_fault";lock(gate)reason=stopFault;}
        if(resetFailure is not null)
        {
            lock(gate)reason=resetFailure;
            return resetFailure;
        }
        // The final save bypasses the unchanged-revision skip. On failure status stays "ending"
        // and the lease stays held.
        var save=await SaveCoreAsync(true).ConfigureAwait(false);
        if(save!=null) return save;
        // Dispatch is retired only here, because the final save still reads its signal aspects,
        // locks and turntables.
        lock(gate){dispatch?.Retire();authority.Deactivate(sessionId,leaseGeneration);status="ended";reason=stopFault;revision++;}
        return null;
    }
    /// <summary>
    /// Saves the session as one checkpoint over the last saved state: the engine's operational
    /// state with the clock, automation, signal aspects, block-end locks and turntables applied,
    /// and every runtime's operational data. The runtimes' saved marks move only after the store
    /// accepted the checkpoint. A notification-only save still writes the whole checkpoint, so the
    /// notifications land with the state they were raised in. Returns the failure reason, or null.
    /// </summary>
    private async Task<string?> SaveCoreAsync(bool final, bool notificationOnly = false)
    {
        OrganizationStateCheckpoint checkpoint;
        long expected, lockRevision = -1, sessionRevision;
        NativeAccumulatorSaveCapture? accumulatorSave;
        NativeRuleNotificationCheckpoint notificationCheckpoint;
        NativeSimulationFormationState formation;
        NativeSimulationFreightState freight;
        NativeSimulationIndustryState industry;
        NativeSimulationInspectionState inspection;
        NativeSimulationMechanicState mechanic;
        NativeSimulationTrackWorkState trackWork;
        NativeSimulationUsageState usage;
        OrganizationOperatingSessionState? operatingState;
        lock (gate)
        {
            // A session that never started has nothing to save and reports success.
            if (status == "starting") return null;
            // Nothing changed since the last save: only a final save writes again.
            if (!final && !notificationOnly && revision == savedSessionRevision && !Notifications.Dirty) return null;
            // Remembers the revision this checkpoint covers, for the bookkeeping after the write.
            sessionRevision = revision;
            try
            {
                var now = Now();
                var capture = engine.CaptureState(now);
                var state = capture.OperationalState;
                // Overlays apply in order on the engine's captured state: clock, automation, then
                // dispatch's signal aspects, block-end locks and turntables.
                if (clock is not null) state = clock.ApplyTo(state);
                if (automation is not null) state = automation.ApplyTo(state);
                if (dispatch is not null)
                {
                    state = dispatch.ApplySignalAspects(state, final);
                    state = dispatch.ApplyBlockEndLocks(state, out lockRevision);
                    state = dispatch.ApplyTurntables(state, now);
                }
                // The deep clone keeps the per-save keys out of the shared base document.
                var data = (JsonObject)operationalData.DeepClone();
                data["nativeSimulationMovement"] = JsonSerializer.SerializeToNode(capture.Movement, AccountProtocol.Json);
                if (dispatch is not null)
                    data["nativeSimulationDispatch"] = JsonSerializer.SerializeToNode(dispatch.CaptureState(), AccountProtocol.Json);
                if (schedules is not null)
                    data["nativeSimulationSchedules"] = JsonSerializer.SerializeToNode(schedules.CaptureState(), AccountProtocol.Json);
                operatingState = operations?.CaptureState();
                if (operatingState is not null)
                {
                    // Checked before serializing, so an oversized operations state that throws a
                    // caught type abandons the save with "simulation_state_save_failed".
                    OrganizationOperatingSessionRuntime.RequireCapacity(operatingState);
                    data["nativeOperatingSession"] = JsonSerializer.SerializeToNode(operatingState, AccountProtocol.Json);
                }
                formation = engine.CaptureFormationState();
                freight = engine.CaptureFreightState();
                industry = engine.CaptureIndustryState();
                inspection = engine.CaptureInspectionState();
                mechanic = engine.CaptureMechanicState();
                trackWork = engine.CaptureTrackWorkState();
                usage = engine.CaptureUsageState();
                data["nativeFormation"] = JsonSerializer.SerializeToNode(formation, AccountProtocol.Json);
                data["nativeFreight"] = JsonSerializer.SerializeToNode(freight, AccountProtocol.Json);
                data["nativeIndustry"] = JsonSerializer.SerializeToNode(industry, AccountProtocol.Json);
                data["nativeInspection"] = JsonSerializer.SerializeToNode(inspection, AccountProtocol.Json);
                data["nativeMechanic"] = JsonSerializer.SerializeToNode(mechanic, AccountProtocol.Json);
                data["nativeTrackWork"] = JsonSerializer.SerializeToNode(trackWork, AccountProtocol.Json);
                data["nativeUsage"] = JsonSerializer.SerializeToNode(usage, AccountProtocol.Json);
                data[NativeCompositionState.SimulationKey] = JsonSerializer.SerializeToNode(engine.CaptureCompositionState(), AccountProtocol.Json);
                WriteLaps(data, laps.Capture());
                automation?.WriteOperational(data);
                notificationCheckpoint = Notifications.Checkpoint();
                data[NativeRuleNotificationState.Key] = JsonNode.Parse(NativeRuleNotificationState.Encode(notificationCheckpoint));
                accumulatorSave = automation?.CaptureAccumulatorSave();
                // The fast-clock time is stored in the invariant round-trip "O" format.
                var record = new SavedLayoutStateRecord(Guid.NewGuid(), input.Definition.LayoutId, Label(input.Definition.Name),
                    SavedOperationalStateCodec.Serialize(state),
                    state.FastClockTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    true, SavedLayoutStateRecord.CurrentSchemaVersion, now);
                // The checkpoint claims the next store revision and expects the current one; with
                // savedRevision at 7 it writes 8 expecting 7.
                checkpoint = new OrganizationStateCheckpoint(input.OrganizationId, input.Definition.LayoutId,
                    input.DefinitionRevision, savedRevision + 1, record, data.ToJsonString(AccountProtocol.Json));
                expected = savedRevision;
            }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException
                or JsonException or ArgumentException or OverflowException)
            {
                // Capture failures mark notifications as unsaved and write nothing.
                Notifications.SaveFailed();
                return "simulation_state_save_failed";
            }
        }
        long saved;
        DesktopTrainSyncCapture trains;
        try
        {
            // The write runs outside the gate, so ticks continue while the store works; the
            // accumulator commit is handed to the store with the checkpoint.
            saved = await files.SaveStateAsync(input.MountId, checkpoint, expected, null, CancellationToken.None,
                accumulatorSave?.Commit).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IOException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            lock (gate) Notifications.SaveFailed();
            // Store messages beginning "organization_" are passed through unchanged; every other
            // failure is reported generically.
            return exception is InvalidDataException or InvalidOperationException
                && exception.Message.StartsWith("organization_", StringComparison.Ordinal)
                ? exception.Message : "simulation_state_save_failed";
        }
        lock (gate)
        {
            // Saved marks move only now, from the values captured with this checkpoint.
            savedRevision = saved;
            savedFormationRevision = formation.Revision;
            savedFreightRevision = freight.Revision;
            savedIndustryRevision = industry.Revision;
            savedInspectionRevision = inspection.Revision;
            savedMechanicRevision = mechanic.Revision;
            savedTrackWorkRevision = trackWork.Revision;
            savedUsageRevision = usage.Revision;
            savedUsageSequence = usage.UsageSequence;
            if (operatingState is not null) savedOperationsRevision = operatingState.Revision;
            // Block-end locks and accumulators are acknowledged with the revision and capture that
            // were actually written.
            if (lockRevision >= 0) dispatch?.AcknowledgeBlockEndLockSave(lockRevision);
            if (accumulatorSave is not null) automation?.AcknowledgeAccumulatorSave(accumulatorSave);
            Notifications.Saved(notificationCheckpoint);
            // The saved revision is part of every snapshot, so observers see the save. Changes made
            // while the store wrote stay unsaved until the next save.
            var unchangedSinceCapture = revision == sessionRevision;
            revision = checked(revision + 1);
            // If the checkpoint was captured at revision 10 and nothing changed during the write,
            // revision becomes 11 and so does the saved mark, so the next routine save is skipped.
            // If a tick moved revision to 11 during the write, revision becomes 12 while the mark
            // stays at 10, so the next save writes again.
            savedSessionRevision = unchangedSinceCapture ? revision : Math.Max(savedSessionRevision, sessionRevision);
            // Trains are captured under the gate, and the sync call runs after the gate is
            // released.
            trains = engine.CaptureDesktopTrainSync();
        }
        // Once the save has landed its trains are handed on to the train sync, as the physical owner does.
        await saveDesktopTrains(trains, CancellationToken.None).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Each one-second tick tries the lifecycle semaphore without waiting and skips the tick if it
    /// is busy. A routine save follows every tenth acquired tick, or every acquired tick while a
    /// paused session's operations report crew on duty.
    /// </summary>
    private async Task MaintainAsync()
    {
        using var timer=new PeriodicTimer(TimeSpan.FromSeconds(1),time);
        try
        {
            int elapsed=0;
            while(await timer.WaitForNextTickAsync(stopMaintenance.Token).ConfigureAwait(false))
            {
                using var boundary=RuntimeBoundaryTrace.Measure(diagnostic,diagnosticOwner,RuntimeBoundaryKind.SessionLifecycle,6);
                if(!lifecycle.Wait(0))
                {boundary.Refused();continue;}
                boundary.Acquired();
                try
                {
                    bool crew=false;
                    lock(gate)
                    {
                        // An ended session stops the loop; the finally block still releases the
                        // semaphore.
                        if(status=="ended")return;
                        // A lost scope holds the session unless it has already faulted, and saving
                        // still continues.
                        if(!scopeCurrent()&&status!="faulted")
                            Hold("simulation_scope_changed");
                        if(status=="paused")
                            crew=operations?.ObserveDuty()==true;
                    }
                    // The counter runs from 1 to 9 without saving, saves on the tenth tick and
                    // restarts at 0; a crew observation saves at once and also restarts the count.
                    if(!crew&&++elapsed<10)continue;
                    elapsed=0;
                    // The save result is ignored here; failures surface through the notification
                    // save state.
                    await SaveCoreAsync(false).ConfigureAwait(false);
                }
                finally{lifecycle.Release();}
            }
        }
        catch(OperationCanceledException)when(stopMaintenance.IsCancellationRequested){}
        catch{lock(gate)Hold("simulation_maintenance_failed");}
    }
    /// <summary>
    /// The first call starts the disposal task, and later calls return that same task.
    /// </summary>
    public ValueTask DisposeAsync(){lock(gate) return new(disposal??=DisposeCoreAsync());}

    internal async Task<(string? Reason,SimulationDiagramSnapshot? Diagram)> DiagramAsync(SimulationDiagramRequest request)
    {
        // Refuses rather than waits when another lifecycle operation is running.
        if(!await lifecycle.WaitAsync(0).ConfigureAwait(false))return("simulation_busy",null);
        try
        {
            lock(gate)
            {
                if(disposed||request.SessionId!=sessionId)return("simulation_session_changed",null);
                // A lost scope holds first, so the status check below returns the hold reason.
                if(!scopeCurrent())Hold("simulation_scope_changed");
                if(status is not "running"and not "paused")return(reason??"simulation_session_ended",null);
                // The diagram is built once per session and cached; an invalid definition is
                // reported and not cached, so a later request tries again.
                try{return(null,diagram??=OrganizationSimulationDiagramProjection.Capture(sessionId,input));}
                catch(InvalidDataException){return("simulation_diagram_definition_invalid",null);}
            }
        }
        finally{lifecycle.Release();}
    }

    /// <summary>
    /// Dispatcher commands require the operations profile.
    /// </summary>
    internal async Task<string?> DispatcherAsync(Guid assignmentId,long generation,SimulationDispatchCommand command)
    {
        if(!await lifecycle.WaitAsync(0).ConfigureAwait(false))return"simulation_busy";
        try
        {
            string? commandReason;
            lock(gate)
            {
                if(disposed||command.SessionId!=sessionId)return"simulation_session_changed";
                if(!scopeCurrent())Hold("simulation_scope_changed");
                if(status is not "running"and not "paused")return reason??"simulation_session_ended";
                if(operations is null)return"simulation_operations_profile_required";
                var result=operations.DispatcherCommand(assignmentId,generation,command);
                commandReason=result.Accepted?null:result.Reason;
                // Revision moves even for a refused command, so the save below writes. A save
                // failure reason takes precedence over the command's own refusal.
                revision++;
            }
            return await SaveCoreAsync(false).ConfigureAwait(false)??commandReason;
        }
        finally{lifecycle.Release();}
    }

    /// <summary>
    /// Waits for the semaphore, saves, and on success resumes a session that Start left paused,
    /// after checking scope and renewing the lease. If the save fails the session stays paused and
    /// the failure reason is returned.
    /// </summary>
    internal async Task<string?> SaveInitialEpisodeAsync()
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // The saved session mark starts at -1, so the first call always writes even with
            // nothing changed.
            var reason=await SaveCoreAsync(false).ConfigureAwait(false);
            lock(gate)
            {
                if(reason is null && status=="paused")
                {
                    if(!scopeCurrent()||!authority.Renew(sessionId,leaseGeneration).Accepted)return "episode_runtime_unavailable";
                    status="running";revision++;
                }
            }
            return reason;
        }
        finally{lifecycle.Release();}
    }
}
