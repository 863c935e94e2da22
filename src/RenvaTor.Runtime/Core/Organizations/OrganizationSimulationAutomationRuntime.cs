/*
 * Runs rule automation for one organization's layout simulation session. It owns the authored
 * counters, flagmen, panel controls, accumulators and the compiled rule program. On each tick it
 * captures facts from the bound train, dispatch and schedule runtimes, turns changes into rule
 * events, evaluates the rules and routes each action back to the owning runtime. The constructor
 * validates identity and restores saved state, and Bind must then supply the collaborators,
 * because fact capture requires trains and dispatch. State is guarded by one lock; save paths
 * merge live values into persisted rows, while the retire paths stop execution and release
 * momentary functions and turnout sets.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System.Collections.Immutable;
using System.Collections.Frozen;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;


/// <summary>
/// Public members take `gate` before touching state. The private Mutate*, Start* and Terminate*
/// methods run from Dispatch inside ExecuteRules, which already holds it, so they never lock again.
/// </summary>
internal sealed class OrganizationSimulationAutomationRuntime {
    // Panel switches produce occurrences, never activations. Queue one
    // occurrence per actual committed transition; missing subscriptions
    // remain direct pull reads rather than allocating unbounded work.
    private readonly IReadOnlySet<Guid> controlSubscriptions;
    /// <summary>
    /// Ids of counters that some rule subscribes to. When this set is empty, MutateCounter queues
    /// no occurrences at all.
    /// </summary>
    private readonly IReadOnlySet<Guid> counterSubscriptions;
    private readonly LayoutRuntimeDefinition definition;
    /// <summary>
    /// Flagman operation warnings first, then marker contact doubts. Fixed at construction and
    /// reported unchanged by every CaptureSnapshot.
    /// </summary>
    private readonly ImmutableArray<string> authoringWarnings;
    private readonly NativeAccumulatorExpressionSource accumulators;
    private readonly AutomationDefinitions authored;
    private readonly AutomationStateRuntime owner;
    private readonly NativeAutomationRuleProgram program;
    private readonly NativeAutomationRuleCatalog rules;
    private readonly NativeSoundPlayback sounds;
    private readonly NativeScheduleOperationTracker scheduleOperations;
    private readonly NativeMarkerContacts markerContacts;
    private readonly ImmutableHashSet<Guid> markerIndicatorObjects;
    /// <summary>
    /// Tick sequence at which markerContactReading was last sampled. AdmitMarkerReaches sets it to
    /// 0 after activating a contact, which forces a fresh sample on the next CaptureFacts in the
    /// same tick.
    /// </summary>
    private long markerContactTick;
    private readonly Guid epoch;
    private readonly Guid organizationId;
    private readonly SimulationExecutionScope scope;
    private readonly OrganizationSimulationAutomationState restoredProgram;
    private readonly NativeAccumulatorState accumulatorOwner;
    private readonly NativeAccumulatorEffectBinding effectBinding;
    private readonly NativeAutomationResetPlan resetPlan;
    private readonly NativeEpisodeBoundary episodeBoundary;
    /// <summary>
    /// Snapshot adopted by the last acknowledged accumulator save. CaptureAccumulatorSave compares
    /// live rows against it, and only AcknowledgeAccumulatorSave replaces it.
    /// </summary>
    private NativeAccumulatorSnapshot savedAccumulatorBaseline;
    /// <summary>
    /// Store version per accumulator key as of the last acknowledged save. Each changed row in a
    /// capture is written with this value plus one.
    /// </summary>
    private ImmutableDictionary<NativeAccumulatorKey,long> savedAccumulatorVersions;
    /// <summary>
    /// Makes the per-session accumulator reset take effect at most once. It stays false after a
    /// failed commit, so a later call tries the reset again.
    /// </summary>
    private bool sessionBoundaryResetApplied;
    /// <summary>
    /// Collaborators stay null until Bind. RequireTrains and RequireDispatch throw
    /// "automation_owner_unavailable" while they are missing.
    /// </summary>
    private OrganizationSimulationTrainEngine? trains;
    private OrganizationSimulationDispatchRuntime? dispatch;
    private OrganizationSimulationScheduleRuntime? schedules;
    private OrganizationOperatingSessionRuntime? operations;
    /// <summary>
    /// Facts from the last completed ExecuteRules, used as the Diff baseline. While it is null (the
    /// first tick), no transition events are produced.
    /// </summary>
    private OrganizationSimulationAutomationFacts? previousFacts;
    /// <summary>
    /// Inputs for block exit verdicts, tagged with a version that grows by one per completed rule
    /// tick. RefreshBlockExits computes verdicts only when this version is ahead of the published
    /// sequence.
    /// </summary>
    private (long Version,NativeBlockExitVerdicts.Inputs Inputs)? blockExitInputs;
    /// <summary>
    /// Set only for the duration of ExecuteRules's try block. Dispatch callbacks compare it by
    /// reference with their own context to refuse work from a tick that has already ended.
    /// </summary>
    private SimulationTickContext? activeTick;
    private OrganizationSimulationAutomationFacts? activeFacts;
    /// <summary>
    /// Per authored turnout set, whether automation currently holds it set. Every set starts false,
    /// turns true only on a committed SetTurnoutSet, and returns to false in ReleaseTurnoutSets.
    /// </summary>
    private readonly Dictionary<Guid,bool> turnoutSetStates;
    private bool retired;
    /// <summary>
    /// Last tick sequence passed to ExecuteRules. Function macros started while releasing
    /// momentaries outside a tick use it, with Math.Max(1, lastTick) covering the value 0 before
    /// any tick has run.
    /// </summary>
    private long lastTick;
    internal const string ReleaseRuleInterrupted="automation_rule_interrupted";
    internal const string ReleaseRuleDisabled="automation_rule_disabled";
    internal const string ReleaseSessionEnded="simulation_session_ended";
    internal const string ReleaseOwnerStopped="automation_owner_stopped";
    /// <summary>
    /// Bound on the momentaryReleases history. When it is reached, the oldest entry is removed
    /// before a new one is added.
    /// </summary>
    private const int MaximumReleases=256;
    /// <summary>
    /// Position in each operation event stream up to which events have already been enqueued. Null
    /// means no baseline has been taken yet.
    /// </summary>
    private ImmutableDictionary<string,long>? operationEventHeads;
    /// <summary>
    /// Control edges committed since the last rule tick. AdmitControlChanges drains the list at the
    /// start of the next ExecuteRules, and CommitControl and MutateLamp refuse new work once it
    /// holds 4096 entries.
    /// </summary>
    private readonly List<NativeAutomationControlOccurrence> pendingControlChanges = [];
    /// <summary>
    /// Counter edges waiting for the next rule tick, drained by AdmitCounterChanges. MutateCounter
    /// refuses new work at 4096 entries.
    /// </summary>
    private readonly List<NativeAutomationCounterOccurrence> pendingCounterChanges = [];
    private readonly object gate = new();
    // The sample is consumed by one rule tick. It is never hysteresis.
    private ImmutableDictionary<Guid,bool?> markerContactReading = ImmutableDictionary<Guid, bool?>.Empty;
    /// <summary>
    /// Published through Volatile reads and Publication.Publish, so CaptureBlockExits and
    /// RefreshBlockExits read it without taking `gate`.
    /// </summary>
    private NativeBlockExitVerdicts.Publication blockExits = NativeBlockExitVerdicts.Publication.None;
    /// <summary>
    /// Flagman trigger rules that hit their evaluation budget in the most recent
    /// FlagmanTriggerLevels call. It is replaced on every call.
    /// </summary>
    private ImmutableArray<NativeAutomationRuleWorkLimit> lastFlagmenWorkLimited = [];
    // `OnFor` releases are accounted for exactly once when readable admitted levels prove deassertion or when its counted owner is abandoned.
    private readonly List<NativeMomentaryRelease> momentaryReleases = [];
    // False is "approaching": the tick edge fires when a train has been covered onto the marker.
    private readonly Dictionary<(Guid MarkerId,Guid TrainId),bool> markerPast = [];

    /// <summary>
    /// Clock facade over the same AutomationStateRuntime owner. Episode binding is applied to it at
    /// construction and in ApplyEpisode.
    /// </summary>
    internal OrganizationSimulationClockRuntime Clock { get; }

    /// <summary>
    /// Performs all validation before any field is assigned, so an invalid scope, identity, time or
    /// restored clock throws InvalidDataException without half-building the runtime. It then binds
    /// the catalogs, restores accumulators, overlays saved counters, flagmen and controls, applies
    /// any episode clock, and seeds the rule program with saved latches only when the saved
    /// program's hashes still match.
    /// </summary>
    internal OrganizationSimulationAutomationRuntime(
        LayoutRuntimeDefinition definition,
        SavedOperationalState? restored,
        System.Text.Json.Nodes.JsonObject operationalData,
        SimulationExecutionScope scope,
        Guid epoch,
        DateTimeOffset now,
        Guid organizationId,
        NativeAccumulatorPersistedSet? persistedAccumulators=null,
        EpisodeContextSnapshot? episode=null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(operationalData);
        ArgumentNullException.ThrowIfNull(scope);
        // ValidTime requires UTC offset zero and whole milliseconds. For example, a time ending in
        // .0005 seconds is rejected, because UtcTicks % 10000 is 5000, not 0.
        if(!scope.IsValid || epoch==Guid.Empty || organizationId==Guid.Empty ||
           !ValidTime(now)||definition.LayoutId!=scope.LayoutId)
            throw new InvalidDataException("simulation_clock_identity_invalid");
        // A restored state from another layout, or with a clock ratio outside 0 to 60, is refused
        // rather than partially applied.
        if(restored is not null && (restored.LayoutId!=scope.LayoutId ||
           !ValidTime(restored.FastClockTime)||!ValidRatio(restored.FastClockRatio)))
            throw new InvalidDataException("simulation_clock_state_invalid");
        this.definition=definition;
        // Every authored turnout set starts unheld. The key set never changes afterwards, so
        // ReleaseTurnoutSets visits exactly these ids.
        turnoutSetStates=definition.TurnoutSets.Sets.Keys
            .ToDictionary(id=>id,_=>false);
        rules=NativeFunctionMacroRules.Bind(definition).Rules;
        sounds=new(definition.Sounds);
        scheduleOperations=new(definition);
        this.organizationId=organizationId;
        accumulators=NativeAccumulatorExpressionSource.From(definition.Accumulators);
        resetPlan=NativeAutomationResetBinding.Bind(
            definition.AutomationRules,accumulators,organizationId,scope.LayoutId);
        // A null set, or one whose Rows array is default or empty, restores nothing, and the
        // accumulator owner starts from its authored values.
        var restore=persistedAccumulators?.Rows is {IsDefaultOrEmpty:false}
            ? NativeAccumulatorRestore.From(persistedAccumulators)
            : null;
        accumulatorOwner=new(
            definition.Accumulators,epoch,organizationId,scope.LayoutId,restore);
        // The baseline is taken right after the restore, so the first save writes only rows that
        // have changed since the session began.
        savedAccumulatorBaseline=accumulatorOwner.Capture();
        // A session may legally complete before its first uncoordinated save.
        // Start from the store's real version instead of inventing revision 1.
        savedAccumulatorVersions=AccumulatorVersions(
            persistedAccumulators,savedAccumulatorBaseline);
        // Every effect applied through this binding first passes AuthorizeAccumulatorEffect, which
        // accepts work only during a current rule tick.
        effectBinding=new(
            definition.Accumulators,accumulatorOwner,accumulators,AuthorizeAccumulatorEffect);
        authored=NativePanelControlCatalog.WithControls(definition);
        // Indicator levels use the same identity space as groundwork and
        // blocks. Keep the superset here so restore cannot mistake a device
        // change, or a later schema upgrade, for permission-free execution.
        var auxiliaryIds=new List<Guid>();
        auxiliaryIds.AddRange(definition.Nodes.Select(node=>node.Id));
        auxiliaryIds.AddRange(definition.Edges.Select(edge=>edge.Id));
        auxiliaryIds.AddRange(definition.PanelDocument.Panels.SelectMany(panel=>panel.Cells)
            .Select(cell=>cell.CellId));
        // This set is one of the three sources MarkerIndicatorExists consults. An id found here
        // reads Unknown rather than Missing when no live level exists for it.
        markerIndicatorObjects=ImmutableHashSet.Create(auxiliaryIds.ToArray());
        var contactReferences=NativeVirtualContactReferences.Of(definition);
        // Only markers bound into the simulation are passed on, so contact observation covers
        // exactly those marker ids.
        var simulation=NativeActionMarkers.Bind(
            definition,contactReferences).InSimulation
            .Select(marker=>marker.MarkerId).ToHashSet();
        (markerContacts,var contactDoubts)=NativeMarkerContacts.For(
            definition.BlockStopGeometry,MarkerIndicatorExists,contactReferences,simulation);
        var operationWarnings=NativeFlagmanOperationRules.AuthoringWarnings(definition.Automation);
        authoringWarnings=[..operationWarnings,..contactDoubts];
        foreach(var doubt in contactDoubts)
            RuntimeTrace.Write($"simulation marker contact: {doubt}");
        controlSubscriptions=ControlSubscriptions(definition.AutomationRules);
        counterSubscriptions=NativeCounterState.Subscriptions(definition.AutomationRules);
        this.scope=scope;this.epoch=epoch;
        // The saved program state is read from operationalData even when `restored` is null. It is
        // used further down only if `restored` is present and the hashes match.
        restoredProgram=OrganizationSimulationAutomationState.Read(operationalData);
        var fresh=AutomationStateRuntime.FreshSession(authored,now);
        // Overlay keeps the authored counters and flagmen unless a saved row exists for the same
        // canonical id, so saved rows for ids that are no longer authored are dropped.
        var seed=Overlay(fresh,restored,authored);
        // A pristine session inherits the development clock snapshot. Every
        // proven-later checkpoint replaces it with explicit operating state.
        seed=seed with{Clock=restored is null?seed.Clock:new(
            restored.FastClockTime,restored.FastClockRatio,false)};
        // The lineage records generation 1 with the Fresh policy and the fresh seed's clock time,
        // even when the seed's clock was replaced by restored state.
        var lineage=new AutomationLineage(
            scope.SessionId,1,Guid.NewGuid(),AutomationLineage.Policy.Fresh,
            fresh.Clock.Time,authored.InitialClockRatio,null,null);
        // A restored next-episode cut supplies its own continuous clock and
        // marker. Applying the clock's ordinary save does not retire it.
        episodeBoundary=new(organizationId,scope.LayoutId,resetPlan,accumulatorOwner,
            operationalData,episode,seed.Clock.Time);
        var current=episodeBoundary.Current;
        // With an active episode, the operating time is recomputed from the episode and the seed
        // clock before the owner exists, so the owner starts at the episode's continuous time.
        if(current is not null)
            seed=seed with{Clock=seed.Clock with{Time=NativeEpisodeCatalog.OperatingTime(
                current,seed.Clock.Time)}};
        owner=AutomationStateRuntime.Create(
            authored,epoch,scope,lineage,seed,
            NativePanelControlRules.RulesRelease(definition.AutomationRules));
        Clock=new(owner,scope);
        if(current is not null)
            Clock.BindEpisode(current);
        // History recording starts at the owner's clock time, which already includes any episode
        // adjustment.
        accumulatorOwner.EnableHistoryRecording(owner.Capture().Clock.Time);
        IReadOnlyCollection<SavedRuleLatchState>? savedLatches=null;
        IEnumerable<NativeAutomationRuleMemoryState>? memory=null;
        // Saved latches and memory are reused only when rule source is present, both the rules and
        // tables SHA-256 strings match exactly (ordinal), and a restored state exists. Any
        // mismatch starts the program with the flagman baseline alone.
        if(rules.SourcePresent&&
           string.Equals(restoredProgram.SourceSha256,rules.SourceSha256,StringComparison.Ordinal)&&
           string.Equals(restoredProgram.TablesSourceSha256,definition.AutomationTables.SourceSha256,
                         StringComparison.Ordinal)&&
           restored is not null){
            var owned=restoredProgram.OwnedLatchIds.ToHashSet(StringComparer.Ordinal);
            var rearmed=ImportedSignalRules.Ids(definition,rules.Rules);
            // Seed only rows owned by the saved program. Other authored rules
            // have no meaning inside these implementation-defined values.
            savedLatches=restored.RuleLatches.Where(row=>
                owned.Contains(row.RuleId)&&
                (!Guid.TryParse(row.RuleId,out var id)||!rearmed.Contains(id))).ToArray();
            // An empty saved memory array is passed as null rather than as an empty sequence.
            memory=restoredProgram.Memory.IsDefaultOrEmpty
                ? null:(IEnumerable<NativeAutomationRuleMemoryState>)restoredProgram.Memory;
        }
        // Restored latches come first, followed by the flagman baseline built from the owner's
        // current capture.
        program=new(rules,epoch,scope,(savedLatches??Enumerable.Empty<SavedRuleLatchState>())
            .Concat(NativeFlagmanOperationRules.Baseline(authored,owner.Capture())),memory,
            accumulators);
    }

    /// <summary>
    /// A marker indicator exists if it is a contact address, an authored flagman, or a node, edge
    /// or panel cell id collected in the constructor.
    /// </summary>
    private bool MarkerIndicatorExists(Guid id)=>definition.ContactAddresses().ContainsKey(id)||
        authored.Flagmen.Any(flagman=>flagman.Id==id)||markerIndicatorObjects.Contains(id);

    /// <summary>
    /// Rules without a control-change trigger yield null, which OfType&lt;Guid&gt; removes. The
    /// result therefore holds each subscribed control id once.
    /// </summary>
    internal static IReadOnlySet<Guid> ControlSubscriptions(NativeAutomationRuleCatalog catalog)=>
        catalog.Rules.Select(rule=>rule.Trigger.ControlChangeTrigger?.ControlId)
            .OfType<Guid>().ToHashSet();

    /// <summary>
    /// Must run before any tick, because CaptureFacts needs trains and dispatch. Under the lock it
    /// places markers once and takes baselines of operation event heads and schedule operations, so
    /// state that exists at bind time is not replayed later as new occurrences. `operations` alone
    /// may be null.
    /// </summary>
    internal void Bind(
        OrganizationSimulationTrainEngine trains,
        OrganizationSimulationDispatchRuntime dispatch,
        OrganizationSimulationScheduleRuntime schedules,
        OrganizationOperatingSessionRuntime? operations)
    {
        ArgumentNullException.ThrowIfNull(trains);ArgumentNullException.ThrowIfNull(dispatch);
        ArgumentNullException.ThrowIfNull(schedules);
        lock(gate){
            this.trains=trains;this.dispatch=dispatch;this.schedules=schedules;this.operations=operations;
            PlacedMarkersLocked();
            BaselineOperationEvents();BaselineScheduleOperations();
        }
    }

    internal string? FaultReason { get { lock(gate) return program.FaultReason; } }
    internal long RulesRevision { get { lock(gate) return program.RulesRevision; } }

    internal bool? MarkerContactLevelForTests(Guid markerId){
        lock(gate)return markerContactReading.GetValueOrDefault(markerId);
    }

    /// <summary>
    /// Returns null for a non-positive tick or after retirement. The owner snapshot must still
    /// carry this epoch and scope; otherwise it throws "automation_owner_stale". Counter entries
    /// pair the raw value with IsCounterOn for it.
    /// </summary>
    internal RuleAutomationSnapshot? CaptureForRules(long tick){
        if(tick<=0) return null;
        lock(gate){
            if(retired) return null;
            return owner.UseGuard(()=>{
                var snapshot=owner.Capture();
                if(snapshot.Retired||snapshot.Stamp.RuntimeEpoch!=epoch||
                   snapshot.Stamp.Scope!=scope)
                    throw new InvalidOperationException("automation_owner_stale");
                return new RuleAutomationSnapshot(
                    epoch,scope,tick,ScheduleLevels(),
                    snapshot.Flagmen.Select(pair=>new KeyValuePair<Guid,bool>(
                        pair.Key,pair.Value.IsOn)),
                    snapshot.Counters.Select(pair=>new KeyValuePair<Guid,RuleCounterObservation>(
                        pair.Key,new RuleCounterObservation(
                            IsCounterOn(pair.Key,pair.Value),pair.Value))));
            });
        }
    }

    /// <summary>
    /// Advances flagman memory and the minute observation for one tick. Staleness is checked before
    /// and again after taking the lock, since waiting on `gate` may outlast the tick. activeTick is
    /// null here, so CaptureFacts reuses the previous marker contact reading and adds no turntable
    /// facts.
    /// </summary>
    internal void ExecuteObjects(SimulationTickContext context){
        ArgumentNullException.ThrowIfNull(context);
        context.ThrowIfSchedulingStale();
        lock(gate){
            context.ThrowIfSchedulingStale();
            if(retired) return;
            if(context.ExecutionScope!=scope || context.TickSequence is not > 0)
                throw new InvalidOperationException("simulation_automation_stale");
            var facts=CaptureFacts();
            // Occupancy is keyed by the block Guid in "D" form. An unknown block maps to null
            // rather than to false.
            var occupied=facts.Blocks.ToImmutableDictionary(
                pair=>pair.Key.ToString("D"),
                pair=>pair.Value.Known?(bool?)pair.Value.Occupied:null,StringComparer.Ordinal);
            var triggerLevels=FlagmanTriggerLevels(
                CreateContext(facts),facts,owner.Capture().Clock.Time,context.CancellationToken);
            owner.UseGuard(()=>{
                var snapshot=owner.Capture();
                // Staleness and cancellation are checked again between prepare and commit, so a
                // tick that goes stale while its change is prepared writes nothing.
                var change=owner.PrepareMemory(
                    snapshot.Stamp,context.TickSequence.Value,context.Delta,
                    new(triggerLevels,occupied));
                context.ThrowIfSchedulingStale();
                context.CancellationToken.ThrowIfCancellationRequested();
                owner.ValidatePrepared(change);owner.CommitPrepared(change);
                // Control edges produced by the memory change are queued with source "release" and
                // reach rules at the next ExecuteRules.
                NoteControlChanges(change,"release");
                // Flagmen coordinate and learn their minute from the local
                // operating clock. A discontinuity is coordination, not a minute.
                var clockChange=owner.PrepareMinuteObservation(owner.Capture().Stamp);
                context.ThrowIfSchedulingStale();
                context.CancellationToken.ThrowIfCancellationRequested();
                owner.ValidatePrepared(clockChange);owner.CommitPrepared(clockChange);
                return true;
            });
        }
    }

    /// <summary>
    /// One rule tick. The fixed order is: admit queued operation, control and counter occurrences;
    /// reconcile routes; capture facts; let schedules and dispatch observe them; admit schedule
    /// operations and marker reaches; capture again and diff against the previous tick; evaluate;
    /// let schedules and dispatch observe the result. If anything in the try block throws,
    /// activeTick and activeFacts are cleared, the exception propagates, and the releases and the
    /// facts export below are skipped.
    /// </summary>
    internal void ExecuteRules(SimulationTickContext context){
        ArgumentNullException.ThrowIfNull(context);
        context.ThrowIfSchedulingStale();
        lock(gate){
            context.ThrowIfSchedulingStale();
            if(retired) return;
            if(context.ExecutionScope!=scope || context.TickSequence is not > 0)
                throw new InvalidOperationException("simulation_automation_stale");
            var tick=context.TickSequence.Value;
            lastTick=tick;
            // Occurrences queued since the last tick, including operator commands, are stamped
            // with this tick's sequence before any new facts are read.
            AdmitOperationEvents(tick);AdmitControlChanges(tick);AdmitCounterChanges(tick);
            NativeRuleExpressionContext? expressions=null;
            NativeRuleEvaluationBudget? budget=null;
            string? expressionUnknown=null;
            OrganizationSimulationAutomationFacts? facts=null;
            // This exact owner-loop instance is what makes each dispatch
            // callback current. It is cleared before every return path.
            activeTick=context;
            try{
            // The predicate passed to dispatch stays true only while this exact tick is active and
            // the runtime is not retired.
            dispatch?.ReconcileAutomationRoutes(context,()=>!retired&&
                ReferenceEquals(activeTick,context));
            facts=CaptureFacts();
            activeFacts=facts;
            var before=CreateContext(facts);
            schedules?.ObserveConditionFacts(before);
            dispatch?.ObserveConditionFacts(before);
            AdmitScheduleOperations(tick,facts);
            AdmitMarkerReaches(tick,facts);
            // Facts are captured again because marker reaches may have activated contacts and
            // reset markerContactTick, which makes the new capture resample contact levels.
            facts=CaptureFacts();activeFacts=facts;
            if(previousFacts is not null)
                foreach(var row in Diff(previousFacts,facts,tick)) program.Enqueue(row);
            // Do not populate expression context objects unless a rule uses the
            // expression contract. The existing transition matcher remains the
            // ordinary path for a live V2 program.
            if(rules.HasExpressionRules||rules.SchemaVersion>=3){
                // Expression programs receive a StateCondition "sample" event on every tick, even
                // when Diff produced nothing.
                program.Enqueue(Event(
                    tick,NativeAutomationRuleDependencyKind.StateCondition,"","sample"));
                var contextState=TryExpressionContext(facts,owner.Capture().Clock.Time);
                expressions=contextState.Context;expressionUnknown=contextState.Unknown;
                // The budget gets fresh caches and a work limit derived from the expression
                // context, which may be null when the context could not be built.
                budget=NativeRuleEvaluationBudget.ForRule(
                    new(),NativeRuleEvaluationBudget.RuleWork(expressions));
            }
            var clock=owner.Capture().Clock;
            // Rule actions go back through Dispatch and accumulator effects through
            // DispatchAccumulator, both bound to this tick's context. Clock.TakeEarliestSet is
            // called once per evaluation.
            program.Evaluate(tick,clock.Time,CreateContext(facts),
                rule=>Dispatch(rule,context),context.CancellationToken,expressions,budget,
                expressionUnknown,request=>DispatchAccumulator(request,context),
                clock.Running,Clock.TakeEarliestSet(),context.UtcNow);
            var after=CreateContext(CaptureFacts());
            schedules?.ObserveConditionFacts(after);dispatch?.ObserveConditionFacts(after);
            }finally{activeTick=null;activeFacts=null;}
            // Momentaries and running steps abandoned during evaluation are released only after
            // activeTick is cleared, so work started by these releases cannot pass the per-tick
            // reference checks.
            ReleaseMomentaries(
                program.TakeAbandonedMomentaries(),
                ReleaseRuleInterrupted);
            ForgetRunning(program.TakeAbandonedRunning());
            // Export only a completed snapshot, so an interrupted tick keeps
            // the last proven value.
            if(facts is not null){
                previousFacts=facts;
                // The version counts completed ticks: from no inputs the version is 1, and after
                // three completed ticks it is 3.
                blockExitInputs=((blockExitInputs?.Version??0L)+1L,
                    NativeBlockExitVerdicts.Inputs.From(facts));
            }
        }
    }

    internal ImmutableArray<BlockExitObservation> CaptureBlockExits()=>
        Volatile.Read(ref blockExits).Exits;

    /// <summary>
    /// Reads the pending inputs under the lock but computes verdicts outside it. For example, if
    /// the published sequence is 5 and the inputs carry version 5, it returns at once; with version
    /// 6 it calculates and publishes.
    /// </summary>
    internal void RefreshBlockExits(){
        (long Version,NativeBlockExitVerdicts.Inputs Inputs)? current;
        lock(gate)current=blockExitInputs;
        if(current is not{} job ||
           Volatile.Read(ref blockExits).Sequence>=job.Version)return;
        // Camera and session refresh never wait on representation joins. The
        // later publish call also re-checks sequence and organization identity.
        NativeBlockExitVerdicts.Publication.Publish(ref blockExits,
            new(job.Version,NativeBlockExitVerdicts.Calculate(
                definition,job.Inputs)));
    }

    /// <summary>
    /// Builds the observation view under one lock. Counters and flagmen are ordered by id. A
    /// counter missing from the live state reports its authored value. A flagman that is off or
    /// missing reports 0 ms; an on flagman reports the floor of its elapsed milliseconds, capped at
    /// long.MaxValue.
    /// </summary>
    internal SimulationAutomationSnapshot CaptureSnapshot(){
        lock(gate){
            var current=owner.Capture();
            var counters=authored.Counters.OrderBy(item=>item.Id).Select(item=>{
                var value=current.Counters.GetValueOrDefault(item.Id,item.Value);
                return new SimulationCounterObservation(
                    item.Id,value,IsCounterOn(item.Id,value));
            }).ToImmutableArray();
            var flagmen=authored.Flagmen.OrderBy(item=>item.Id).Select(item=>{
                var state=current.Flagmen.GetValueOrDefault(item.Id);
                return new SimulationFlagmanObservation(
                    item.Id,state?.IsOn??false,state?.Disarmed??false,
                    state is null||!state.IsOn?0:
                        (long)Math.Min((double)long.MaxValue,
                            Math.Floor(state.OnElapsed.TotalMilliseconds)));
            }).ToImmutableArray();
            var controls=CaptureControls(current);
            var set=definition.AutomationRules;
            var disabledIds=program.CaptureDisabledRuleIds();
            var byId=rules.Rules.ToDictionary(row=>row.Id);
            var decisions=program.LastTraces.Select(trace=>{
                // A trace whose rule id is no longer in the catalog still appears, with action
                // type "" and target Guid.Empty.
                byId.TryGetValue(trace.RuleId,out var row);
                var outcome=trace.ActionOutcome;
                var status=outcome?.Status??"";
                // Reason precedence is evaluation reason when the outcome reason is empty and an
                // evaluation reason exists, then the outcome reason, then the failure reason. For
                // example, an outcome reason "x" with evaluation reason "y" yields "x"; no outcome
                // reason with "y" yields "y".
                var reason=(string.IsNullOrEmpty(outcome?.Reason)&&
                           trace.EvaluationReason?.Length>0
                               ?trace.EvaluationReason
                               :!string.IsNullOrEmpty(outcome?.Reason)
                                   ?outcome.Reason:trace.FailureReason);
                var decision=new SimulationRuleDecisionObservation(
                    trace.RuleId,trace.Name,trace.Priority,
                    trace.TickSequence,trace.OperatingTimeUtc,
                    trace.TriggerResult,trace.ConditionResult,
                    trace.ConditionEvaluated,trace.LatchTriggerTrue,
                    trace.LatchEvaluated,trace.LatchTransition,
                    row?.Action?.ActionType??"",row?.TargetId??Guid.Empty,
                    status,reason,outcome?.CorrelationId,
                    trace.TriggeringEventCount,
                    trace.TriggeringEvents.Select(eventRow=>new SimulationRuleEventObservation(
                        eventRow.Kind.ToString(),eventRow.TargetId,
                        eventRow.Detail)).ToImmutableArray()){
                        Facts=ImmutableArray.ToImmutableArray(trace.FactObservations.Select(row=>
                            new SimulationRuleFactObservation(
                                row.Property,row.TargetId,row.Known,row.ObservedValue){
                                SourceSha256=row.SourceSha256,
                                ValueTruncated=row.ValueTruncated})),
                        FactCount=trace.FactObservationCount,
                TreeNodes=trace.TreeNodes.IsDefaultOrEmpty
                    ?ImmutableArray<SimulationRuleTreeNodeObservation>.Empty
                    :ImmutableCollectionsMarshal.AsImmutableArray(
                        trace.TreeNodes.Select(row=>
                            new SimulationRuleTreeNodeObservation(
                                row.Path,row.Kind,row.Status,row.Reason,
                                row.ModuleId,row.ScopeId,row.ActionType,
                                row.TargetId,row.CorrelationId){
                                TargetResourceId=row.TargetResourceId}).ToArray()),
                TreeNodeCount=trace.TreeNodeCount,
                TreeOutcome=trace.TreeOutcome};
                return decision;
            }).ToImmutableArray();
            var tables=definition.AutomationTables;
            return new(
                set.SourcePresent,set.SourceSha256,set.Rules.Length,
                set.SkippedRuleCount,counters,flagmen,decisions,
                program.FaultReason??(retired?"simulation_automation_retired":null)){
                    AuthoringWarnings=authoringWarnings,
                    TablesSourcePresent=tables.SourcePresent,
                    TablesSourceSha256=tables.SourceSha256,
                    OperationEventsAvailable=operations is not null,
                    PendingEventCount=program.PendingEventCount,
                    CancelledEventCount=program.CancelledEventCount,
                    PendingScheduledCount=program.PendingScheduledCount,
                    CancelledScheduledCount=program.CancelledScheduledCount,
                    RulesRevision=program.RulesRevision,
                    DisabledRuleIds=disabledIds.IsDefault
                        ?ImmutableArray<Guid>.Empty:disabledIds,
                    PendingCrossRuleCount=program.PendingCrossRuleCount,
                    CancelledCrossRuleCount=program.CancelledCrossRuleCount,
                    PendingAccumulatorThresholdCount=
                        program.PendingAccumulatorThresholdCount,
                    CancelledAccumulatorThresholdCount=
                        program.CancelledAccumulatorThresholdCount,
                    Controls=controls};
        }
    }

    /// <summary>
    /// Session mismatch is checked before retirement. Abandoned momentaries and running steps are
    /// cleaned up after the program call, whatever reason it returned.
    /// </summary>
    internal string? SetRuleEnabled(SimulationRuleCommand command){
        ArgumentNullException.ThrowIfNull(command);
        lock(gate){
            if(command.SessionId!=scope.SessionId) return "simulation_session_changed";
            if(retired) return "automation_owner_unavailable";
            var reason=program.SetRuleEnabled(
                command.RuleId,command.Enabled,command.ExpectedRevision);
            ReleaseMomentaries(
                program.TakeAbandonedMomentaries(),
                ReleaseRuleDisabled);
            ForgetRunning(program.TakeAbandonedRunning());
            return reason;
        }
    }
    /// <summary>
    /// Returns a copy of `state` with live counters, flagmen, controls and rule latches merged in.
    /// Rows for ids without live values are kept. A state from another layout throws instead of
    /// merging.
    /// </summary>
    internal SavedOperationalState ApplyTo(SavedOperationalState state){
        ArgumentNullException.ThrowIfNull(state);
        lock(gate){
            if(state.LayoutId!=scope.LayoutId)
                throw new InvalidDataException("simulation_clock_state_invalid");
            var current=owner.Capture();
            return state with{
                Counters=MergeCounters(state.Counters,current.Counters),
                Flagmen=MergeFlagmen(state.Flagmen,current.Flagmen),
                Controls=MergeControls(state.Controls,current.Controls,authored),
                RuleLatches=MergeLatches(state.RuleLatches,program.CaptureLatches())};
        }
    }

    /// <summary>
    /// The saved format number is 5. It records the rules and tables hashes and the ids of rules
    /// holding latches, which the constructor later compares before reusing latches and memory.
    /// </summary>
    internal OrganizationSimulationAutomationState CaptureOperational(){
        lock(gate){
            var rows=program.CaptureLatches().Select(row=>row.RuleId).ToImmutableArray();
            return new(5,rules.SourceSha256,rows){
                TablesSourceSha256=definition.AutomationTables.SourceSha256,
                Memory=program.CaptureMemory()};
        }
    }

    /// <summary>
    /// CaptureOperational takes the lock itself. This method writes the result under the key
    /// "nativeAutomationRules", replacing any previous value.
    /// </summary>
    internal void WriteOperational(System.Text.Json.Nodes.JsonObject operationalData){
        ArgumentNullException.ThrowIfNull(operationalData);
        operationalData["nativeAutomationRules"]=
            CaptureOperational().Write();
    }

    /// <summary>
    /// Stops rule execution and releases every held momentary function with cause
    /// ReleaseOwnerStopped. Unlike Retire, it leaves the accumulator owner live.
    /// </summary>
    internal void WithdrawExecution(){
        lock(gate){
            retired=true;program.Retire();
            ReleaseMomentaries(
                program.TakeMomentaries(),
                ReleaseOwnerStopped);
            ReleaseTurnoutSets();sounds.Dispose();
        }
    }

    // A save completion may lose a completion race after its real session has
    // begun. Only the captured session ends; live retirement still wins.
    internal string? ApplySessionBoundaryReset(){
        lock(gate){
            retired=true;program.Retire();
            ReleaseMomentaries(
                program.TakeMomentaries(),
                ReleaseSessionEnded);
            ReleaseTurnoutSets();sounds.Dispose();
            if(sessionBoundaryResetApplied)return null;
            if(resetPlan.PerSessionKeys.IsDefaultOrEmpty){
                sessionBoundaryResetApplied=true;return null;
            }
            try{
                var now=owner.Capture().Clock.Time;
                var mutation=accumulatorOwner.PrepareReset(resetPlan.PerSessionKeys,now);
                var result=accumulatorOwner.Commit(mutation);
                // Any status other than the four listed maps to "accumulator_reset_failed".
                if(!result.Succeeded)
                    return result.Status switch{
                        NativeAccumulatorCommitStatus.Retired=>"accumulator_owner_retired",
                        NativeAccumulatorCommitStatus.Stale=>"accumulator_stale",
                        NativeAccumulatorCommitStatus.ForeignOwner=>"accumulator_foreign_owner",
                        NativeAccumulatorCommitStatus.Consumed=>"accumulator_consumed",
                        _=>"accumulator_reset_failed"
                    };
                sessionBoundaryResetApplied=true;return null;
            }catch(InvalidDataException faultFailure){return faultFailure.Message;}
            catch(OverflowException){return "accumulator_overflow";}
        }
    }

    /// <summary>
    /// The full stop: like WithdrawExecution, and it also retires the accumulator owner, so later
    /// accumulator commits see a retired owner.
    /// </summary>
    internal void Retire(){
        lock(gate){
            retired=true;program.Retire();
            ReleaseMomentaries(
                program.TakeMomentaries(),
                ReleaseOwnerStopped);
            ReleaseTurnoutSets();
            accumulatorOwner.Retire();sounds.Dispose();
        }
    }

    /// <summary>
    /// Without dispatch nothing is cleared and the recorded states are kept. Otherwise each set is
    /// cleared using whether automation held it, then marked unheld whatever the clear returned.
    /// Keys are copied because values are written inside the loop.
    /// </summary>
    private void ReleaseTurnoutSets(){
        if(dispatch is null)return;
        foreach(var id in turnoutSetStates.Keys.ToArray()){
            if(definition.TurnoutSets.Sets.TryGetValue(id,out var set))
                dispatch.ClearAutomationTurnoutSet(set,turnoutSetStates[id]);
            turnoutSetStates[id]=false;
        }
    }

    /// <summary>
    /// Routes a rule's action by type, and the order of the checks matters. A SetSignalAspect whose
    /// target is an authored panel control goes to MutateLamp; any other SetSignalAspect goes to
    /// dispatch. An unrecognised type ends as "automation_action_unsupported".
    /// </summary>
    private NativeAutomationRuleActionOutcome Dispatch(
        NativeAutomationRuleDefinition rule,SimulationTickContext context){
        // A revoked owner must not mutate a shared runtime that has already
        // dispatched a newer epoch. Validation occurred before entry, so the
        // transaction per owner remains all-or-none.
        if(retired)return Refused("automation_owner_unavailable");
        var action=rule.Action;
        // The compact catalog already narrows a bad action before the owner
        // receives work; retain the same deterministic reason if it arrives.
        if(action is null) return Refused("automation_action_unsupported");
        if(action.TargetId!=rule.TargetId)
            return Refused("automation_rule_target_mismatch");
        var type=action.ActionType;
        if(NativeCounterState.IsCounterAction(type))
            return MutateCounter(action,context);
        if(type.Equals("SetFlagmanOn",StringComparison.OrdinalIgnoreCase))
            return MutateFlagman(rule.TargetId,context);
        if(type.Equals("StartSchedule",StringComparison.OrdinalIgnoreCase))
            return StartSchedule(rule,action,context);
        if(type.Equals("TerminateSchedule",StringComparison.OrdinalIgnoreCase))
            return TerminateSchedule(rule,action,context);
        // Hold rules update the supervised signal owner live. They do not
        // publish a separate pending operation that the owner then executes.
        if(NativeAutomationRuleAction.IsSignalHoldAction(type))
            return MutateSignalHold(action,context);
        if(NativeAutomationRuleAction.IsSetTurnoutPosition(type))
            return MutateTurnout(rule,action,context);
        if(NativeAutomationRuleAction.IsRouteAction(type))
            return MutateRoute(rule,action,context);
        if(TurnoutSetActions.IsTurnoutSetAction(type))
            return MutateTurnoutSet(rule,action,context);
        // Only panel switches and a circuit-closer are mutable authored controls.
        // Indicator lamps stay read-only in both runtimes; writing into them
        // here would contradict the representation's stronger locked rule.
        if(NativePanelControlState.IsControlAction(type))
            return MutateControl(rule.TargetId,action,context);
        if(NativeTurntableMovementRules.IsMoveTurntable(type))
            return MoveTurntable(action,context);
        if(NativeAutomationRuleAction.IsSetSignalAspect(type)&&
           authored.Controls.Any(item=>item.Id==action.TargetId))
            // The only non-flagman lamp a rule may drive belongs to a panel
            // switch; an indicator lamp stays owned by live signal occupancy.
            return MutateLamp(action.TargetId,action.SignalAspect,context);
        if(NativeAutomationRuleAction.IsSetSignalAspect(type))
            return MutateSignalAspect(rule,action,context);
        if(NativeAutomationRuleAction.IsSetLocoFunction(type))
            return MutateLocoFunction(action,context);
        if(NativeAutomationRuleAction.IsSetLocoFunctionOnAll(type))
            return MutateLocoFunctionOnAll(action,context);
        if(NativeAutomationRuleAction.IsUncoupleTrain(type)){
            if(dispatch is null)return Refused("automation_owner_unavailable");
            if(!ReferenceEquals(activeTick,context))return Refused("simulation_dispatch_stale");
            return dispatch.UncoupleAutomationTrain(action,context);
        }
        if(ShuntingSteps.IsShuntingStep(type)){
            if(dispatch is null)return Refused("automation_owner_unavailable");
            if(!ReferenceEquals(activeTick,context))return Refused("simulation_dispatch_stale");
            return dispatch.ShuntingAutomationStep(action,context);
        }
        if(NativeAutomationRuleAction.IsBlockEndLockAction(type))
            return MutateBlockEndLock(rule,action,context);
        // Only a recognised sound name sounds: an arbitrary string cannot name
        // an operating function, so this branch has no other consequence.
        if(SoundActions.IsSoundAction(type))return sounds.Apply(type,action.TargetId);
        return Refused("automation_action_unsupported");
    }

    /// <summary>
    /// An unknown set id is "no-change" rather than a refusal. On a committed outcome,
    /// SetTurnoutSet marks the set held and any other turnout set action marks it unheld; other
    /// outcomes leave the recorded state alone.
    /// </summary>
    private NativeAutomationRuleActionOutcome MutateTurnoutSet(
        NativeAutomationRuleDefinition rule,NativeAutomationRuleAction action,
        SimulationTickContext context){
        if(dispatch is null)return Refused("automation_owner_unavailable");
        if(!ReferenceEquals(activeTick,context))return Refused("simulation_dispatch_stale");
        if(!definition.TurnoutSets.Sets.TryGetValue(action.TargetId,out var set))
            return new("no-change","turnout_set_unknown",null);
        var current=turnoutSetStates.GetValueOrDefault(set.Id);
        var outcome=action.ActionType.Equals("SetTurnoutSet",StringComparison.OrdinalIgnoreCase)
            ? dispatch.SetAutomationTurnoutSet(rule.Id,set,current,context,
                ()=>!retired&&ReferenceEquals(activeTick,context))
            : dispatch.ClearAutomationTurnoutSet(set,current);
        if(outcome.Status=="committed")
            turnoutSetStates[set.Id]=action.ActionType.Equals("SetTurnoutSet",
                StringComparison.OrdinalIgnoreCase);
        return outcome;
    }

    /// <summary>
    /// The block end word is validated before dispatch. The side is "Entry" for entry lock actions
    /// and "Exit" otherwise, and LocksBlockEnd decides between locking and unlocking.
    /// </summary>
    private NativeAutomationRuleActionOutcome MutateBlockEndLock(
        NativeAutomationRuleDefinition rule,NativeAutomationRuleAction action,
        SimulationTickContext context){
        if(dispatch is null)return Refused("automation_owner_unavailable");
        if(!ReferenceEquals(activeTick,context))return Refused("simulation_dispatch_stale");
        if(!NativeRuleExpression.IsBlockEndWord(action.BlockEndWord))
            return Refused("rule_expression_block_end_invalid");
        return dispatch.SetAutomationBlockEndLock(rule.Id,rule.Name,action.TargetId,
            action.BlockEndWord,
            NativeAutomationRuleAction.IsBlockEntryLockAction(action.ActionType)?"Entry":"Exit",
            NativeAutomationRuleAction.LocksBlockEnd(action.ActionType),
            context);
    }

    /// <summary>
    /// The hold key is validated first. Only "HoldSignal" (case-insensitive) holds; any other
    /// signal hold action type releases the same key and target.
    /// </summary>
    private NativeAutomationRuleActionOutcome MutateSignalHold(
        NativeAutomationRuleAction action,SimulationTickContext context){
        if(dispatch is null)return Refused("automation_owner_unavailable");
        if(!ReferenceEquals(activeTick,context))return Refused("simulation_dispatch_stale");
        if(!NativeAutomationRuleAction.IsHoldKey(action.HoldKey))
            return Refused("automation_signal_hold_key_invalid");
        if(!action.ActionType.Equals("HoldSignal",StringComparison.OrdinalIgnoreCase))
            return dispatch.ReleaseAutomationSignal(
                action.HoldKey,action.TargetId,context);
        return dispatch.HoldAutomationSignal(action.HoldKey,action.TargetId,context);
    }

    private NativeAutomationRuleActionOutcome MutateSignalAspect(
        NativeAutomationRuleDefinition rule,NativeAutomationRuleAction action,
        SimulationTickContext context){
        if(dispatch is null)return Refused("automation_owner_unavailable");
        if(!ReferenceEquals(activeTick,context))return Refused("simulation_dispatch_stale");
        // Gate this at the action's own admission, before any dispatch attempt.
        if(!NativeAutomationRuleAction.IsAspectWord(action.SignalAspect))
            return Refused("automation_signal_aspect_invalid");
        return dispatch.SetAutomationSignalAspect(
            rule.Id,rule.Name,action.TargetId,action.SignalAspect,context);
    }

    /// <summary>
    /// The operator path runs outside any tick, so CommitControl gets no context and skips the
    /// staleness checks. Unparsable positions and indicator controls are refused before anything is
    /// prepared.
    /// </summary>
    internal string? CommandControl(Guid controlId,string position){
        lock(gate){
            if(retired) return "automation_owner_unavailable";
            if(NativePanelControlState.Change(position) is not {} change)
                return "automation_control_change_invalid";
            if(authored.Controls.FirstOrDefault(item=>item.Id==controlId)?.Kind==
               AutomationDefinitions.ControlKind.Indicator)
                return "automation_control_is_indicator";
            return CommitControl(controlId,change,"operator",null).Reason;
        }
    }

    /// <summary>
    /// Delegates the reset to the owner and returns its reason, or null. Only retirement is checked
    /// here.
    /// </summary>
    internal string? ResetFlagman(Guid flagmanId){
        lock(gate){
            if(retired) return "automation_owner_unavailable";
            return owner.CommitFlagmanReset(flagmanId);
        }
    }

    private NativeAutomationRuleActionOutcome MutateControl(
        Guid id,NativeAutomationRuleAction action,SimulationTickContext context){
        var change=NativePanelControlState.Change(action);
        if(change is null) return Refused("automation_switch_state_invalid");
        return CommitControl(id,change.Value,"rule",context);
    }

    /// <summary>
    /// Shared by operator and rule control changes. The restriction is evaluated after preparing
    /// and before validating, so a refused change is never committed. A change with no edges
    /// reports "no-change". Any InvalidOperationException, including staleness, becomes a refusal
    /// carrying its message.
    /// </summary>
    private NativeAutomationRuleActionOutcome CommitControl(
        Guid id,AutomationStateRuntime.ControlChange change,string source,
        SimulationTickContext? context){
        if(authored.Controls.All(item=>item.Id!=id))
            return Refused("automation_control_unknown");
        if(pendingControlChanges.Count>=4096)
            return Refused("automation_control_queue_full");
        return owner.UseGuard(()=>{
            try{
                context?.ThrowIfSchedulingStale();
                context?.CancellationToken.ThrowIfCancellationRequested();
                var snapshot=owner.Capture();
                var prepared=owner.PrepareCommand(
                    snapshot.Stamp,new AutomationStateRuntime.ChangeControl(id,change));
                RuleConditionContext? conditions=null;
                // Conditions fall back to null when CaptureFacts throws InvalidOperationException,
                // for example before Bind has supplied trains; the restriction check then runs
                // with no conditions.
                try{conditions=CreateContext(CaptureFacts());
                }catch(InvalidOperationException){}
                // The restriction is checked against the value the control is
                // about to take. Refused before anything is written.
                var isOn=prepared.Snapshot.Controls[id].IsOn;
                if(NativeControlRestrictionRules.Refusal(
                   definition.ElementRestrictions.ForControl(id),isOn,conditions)
                   is{} restricted){
                    NativeControlRestrictionRules.LogRefusal(id,isOn,restricted);
                    return Refused("automation_control_restricted");
                }
                context?.ThrowIfSchedulingStale();
                context?.CancellationToken.ThrowIfCancellationRequested();
                this.owner.ValidatePrepared(prepared);
                this.owner.CommitPrepared(prepared);
                NoteControlChanges(prepared,source);
                return prepared.Edges.IsDefaultOrEmpty?
                    new("no-change",null,null):
                    new("committed",null,null);
            }catch(InvalidOperationException e){return Refused(e.Message);}
        });
    }

    /// <summary>
    /// Only reached for targets Dispatch has confirmed are authored controls, so First finds a
    /// control. A release request writes a null lamp. The outcome is "no-change" when both IsOn and
    /// Lamp match their values before the change.
    /// </summary>
    private NativeAutomationRuleActionOutcome MutateLamp(
        Guid id,string? word,SimulationTickContext context){
        var (lamp,release,refusal)=NativePanelControlState.LampChange(
            authored.Controls.First(item=>item.Id==id),word);
        if(refusal is not null)
            return Refused(refusal);
        if(pendingControlChanges.Count>=4096)
            return Refused("automation_control_queue_full");
        return owner.UseGuard(()=>{
            try{
                context.ThrowIfSchedulingStale();
                context.CancellationToken.ThrowIfCancellationRequested();
                var before=owner.Capture();
                var prior=before.Controls[id];
                var change=owner.PrepareCommand(
                    before.Stamp,new AutomationStateRuntime.SetControlLamp(id,release?null:lamp));
                context.ThrowIfSchedulingStale();
                context.CancellationToken.ThrowIfCancellationRequested();
                owner.ValidatePrepared(change);
                owner.CommitPrepared(change);
                NoteControlChanges(change,"rule");
                var after=change.Snapshot.Controls[id];
                return after.IsOn==prior.IsOn&&after.Lamp==prior.Lamp?
                    new("no-change",null,null):new("committed",null,null);
            }catch(InvalidOperationException e){return Refused(e.Message);}
        });
    }

    private void NoteControlChanges(
        AutomationStateRuntime.PreparedChange change,string source){
        // With no control subscriptions no occurrences are kept, and the 4096 queue limit can
        // never be reached.
        if(controlSubscriptions.Count==0) return;
        var operating=change.Snapshot.Clock.Time;
        // Coupled switches may themselves commit while their batch is being
        // prepared. Capture only their actual edges after that fixpoint.
        pendingControlChanges.AddRange(NativePanelControlState.Occurrences(
            change,authored,controlSubscriptions,source,operating));
    }

    private void AdmitControlChanges(long tick){
        if(pendingControlChanges.Count==0) return;
        // The list is copied and cleared before enqueuing, so each occurrence is delivered once
        // and with the current tick.
        var occurrences=pendingControlChanges.ToArray();pendingControlChanges.Clear();
        foreach(var occurrence in occurrences)
            program.Enqueue(new NativeAutomationRuleEvent(
                epoch,scope,tick,NativeAutomationRuleDependencyKind.Control,
                occurrence.TargetId,occurrence.State,null,null,null,null,occurrence));
    }

    private ImmutableArray<PanelControlObservation> CaptureControls(
        AutomationStateRuntime.Snapshot current)=>
        NativePanelControlState.Observations(authored,current);

    private static void AddControlFacts(
        OrganizationSimulationAutomationFacts facts,
        AutomationDefinitions definitions,
        AutomationStateRuntime.Snapshot current)
    {
        NativePanelControlState.AddFacts(facts,definitions,current);
    }

    /// <summary>
    /// Thin static wrapper kept for callers of this type. Overlay and merge rules live in
    /// NativePanelControlState.
    /// </summary>
    internal static ImmutableDictionary<Guid, bool> OverlayControls(
        ImmutableDictionary<Guid, bool> seed,
        ImmutableArray<SavedControlState> saved,
        AutomationDefinitions definitions
    ){
        return NativePanelControlState.Overlay(seed,saved,definitions);
    }

    internal static ImmutableArray<SavedControlState> MergeControls(
        ImmutableArray<SavedControlState> rows,
        ImmutableDictionary<Guid, AutomationStateRuntime.ControlState> live,
        AutomationDefinitions definitions){
        return NativePanelControlState.Merge(rows,live,definitions);
    }

    /// <summary>
    /// The counter must be authored and the action must parse into a command before the queue limit
    /// is checked. Occurrences are queued only when some rule subscribes to counters. "no-change"
    /// means the target counter's value is equal before and after the commit.
    /// </summary>
    private NativeAutomationRuleActionOutcome MutateCounter(
        NativeAutomationRuleAction action,SimulationTickContext context){
        var id=action.TargetId;
        if(authored.Counters.All(item=>item.Id!=id))
            return Refused("automation_counter_unknown");
        var command=NativeCounterState.Command(action);
        if(command is null)
            return Refused("automation_counter_value_invalid");
        if(pendingCounterChanges.Count>=4096)
            return Refused("automation_counter_queue_full");
        return owner.UseGuard(()=>{
            try{
                context.ThrowIfSchedulingStale();
                context.CancellationToken.ThrowIfCancellationRequested();
                var current=owner.Capture();
                var change=owner.PrepareCommand(current.Stamp,command);
                context.ThrowIfSchedulingStale();
                context.CancellationToken.ThrowIfCancellationRequested();
                owner.ValidatePrepared(change);owner.CommitPrepared(change);
                if(counterSubscriptions.Count>0)
                    pendingCounterChanges.AddRange(NativeCounterState.Occurrences(
                        change,counterSubscriptions,change.Snapshot.Clock.Time));
                return change.Snapshot.Counters[id]==current.Counters[id]?
                    new("no-change",null,null):new("committed",null,null);
            }catch(InvalidOperationException e){return Refused(e.Message);}
        });
    }

    /// <summary>
    /// NativeCounterState.Events builds the rule events for the whole drained batch at this tick.
    /// </summary>
    private void AdmitCounterChanges(long tick){
        if(pendingCounterChanges.Count==0) return;
        var occurrences=pendingCounterChanges.ToArray();pendingCounterChanges.Clear();
        foreach(var command in NativeCounterState.Events(epoch,scope,tick,occurrences))
            program.Enqueue(command);
    }

    /// <summary>
    /// Computes, without changing any field, which accumulator rows to write. A row from another
    /// organization is skipped. A row counts as changed if it is absent from the baseline, differs
    /// in id, value, update time or history, or its reset generation differs; a missing generation
    /// reads as 0. A changed row stored at version 3 is written as version 4, with 3 as the
    /// expected prior version.
    /// </summary>
    internal NativeAccumulatorSaveCapture CaptureAccumulatorSave(){
        lock(gate){
            var snapshot=accumulatorOwner.Capture();
            var rows=ImmutableArray.CreateBuilder<NativeAccumulatorPersistedRow>();
            var builder=savedAccumulatorVersions.ToBuilder();
            foreach(var pair in snapshot.Rows){
                var row=pair.Value;
                if(row.OrganizationId!=organizationId) continue;
                snapshot.TryGetResetGeneration(pair.Key,out var currentReset);
                var changed=!savedAccumulatorBaseline.TryGet(pair.Key,out var prior)||
                    prior.Id!=row.Id||prior.Value!=row.Value||
                    prior.LastUpdatedSimTime!=row.LastUpdatedSimTime||
                    prior.HistoryJson!=row.HistoryJson;
                var priorReset=savedAccumulatorBaseline.TryGetResetGeneration(
                    pair.Key,out var baselineReset)?baselineReset:0L;
                changed|= priorReset!=currentReset;
                if(!changed)continue;
                var storeVersion=builder.GetValueOrDefault(pair.Key);
                // The explicit check turns exhaustion into "accumulator_revision_exhausted" before
                // `checked` would raise OverflowException.
                if(storeVersion==long.MaxValue)
                    throw new InvalidDataException("accumulator_revision_exhausted");
                var next=checked(storeVersion+1);
                builder[pair.Key]=next;
                rows.Add(new(row.Id,row.OrganizationId,row.Key,
                    row.Scope,row.EntityId,row.EntityType,row.LayoutId,
                    row.CarrierId,row.Value,row.LastUpdatedSimTime,row.HistoryJson,
                    currentReset,next,
                    snapshot.SeedSourceSha256,storeVersion));
            }
            var nextVersions=builder.ToImmutable();
            // Until AcknowledgeAccumulatorSave adopts this capture, a new capture starts again
            // from the old baseline and versions and produces the same version numbers.
            return new(snapshot,new(rows.ToImmutable()),
                NativeAccumulatorCheckpointState.From(snapshot,nextVersions),nextVersions);
        }
    }

    /// <summary>
    /// Adopts the captured snapshot and versions as the new baseline, so later captures write only
    /// changes made after this save.
    /// </summary>
    internal void AcknowledgeAccumulatorSave(NativeAccumulatorSaveCapture capture){
        ArgumentNullException.ThrowIfNull(capture);
        lock(gate){
            savedAccumulatorBaseline=capture.Snapshot;
            savedAccumulatorVersions=capture.NextStoreVersions;
        }
    }

    /// <summary>
    /// Retirement is checked again inside the guard, because the owner guard runs after the first
    /// check. The preflight callback lets the program inspect threshold admissions before the
    /// commit; the notify callback reports the committed before and after states.
    /// </summary>
    private NativeAutomationRuleActionOutcome DispatchAccumulator(
        NativeAutomationEffectRequest request,SimulationTickContext context){
        if(retired)return Refused("automation_owner_unavailable");
        return owner.UseGuard(()=>{
            try{
                context.ThrowIfSchedulingStale();
                context.CancellationToken.ThrowIfCancellationRequested();
                if(retired) return Refused("automation_owner_unavailable");
                var tick=context.TickSequence.GetValueOrDefault();
                return effectBinding.Apply(
                    request,
                    (before,after)=>program.PreflightAccumulatorThresholdAdmissions(
                        before,after,request,accumulators,tick),
                    (before,after)=>program.NotifyCommittedAccumulatorEffect(
                        before,after,request,accumulators,tick));
            }catch(InvalidOperationException e){return Refused(e.Message);}
        });
    }

    /// <summary>
    /// Starting store version per live key: the persisted StoreVersion when a persisted row exists
    /// for the same organization, and 0 otherwise. For example, a key never saved starts at 0 and
    /// is first written as version 1.
    /// </summary>
    private static ImmutableDictionary<NativeAccumulatorKey,long> AccumulatorVersions(
        NativeAccumulatorPersistedSet? persisted,
        NativeAccumulatorSnapshot live){
        var result=ImmutableDictionary.CreateBuilder<NativeAccumulatorKey,long>();
        foreach(var pair in live.Rows){
            NativeAccumulatorPersistedRow stored;
            result[pair.Key]=persisted is not null&&persisted.TryGet(
                pair.Key,out stored)&&stored.OrganizationId==live.OrganizationId?
                    stored.StoreVersion:0L;
        }
        return result.ToImmutable();
    }

    /// <summary>
    /// Grants an accumulator effect only while a rule tick is active and neither stale nor
    /// cancelled. The owner must be this runtime's accumulator owner, the current row must carry
    /// this epoch, organization and layout, and every operand must resolve to a row with an address
    /// present in the current row for this organization. Any failed test returns false.
    /// </summary>
    private bool AuthorizeAccumulatorEffect(NativeAccumulatorEffectAuthorization authorization){
        if(retired)return false;
        var context=activeTick;
        if(context is null)return false;
        try{
            context.ThrowIfSchedulingStale();
            context.CancellationToken.ThrowIfCancellationRequested();
        }catch(InvalidOperationException){return false;}
        catch(OperationCanceledException){return false;}
        if(!ReferenceEquals(authorization.Owner,accumulatorOwner))return false;
        var row=authorization.Current;
        if(row.OwnerEpoch!=epoch||row.OrganizationId!=organizationId||
           row.LayoutId!=scope.LayoutId)
            return false;
        foreach(var operand in authorization.Request.Operands){
            var lookup=accumulators.Lookup(operand.Target);
            if(lookup.Kind!=NativeAccumulatorExpressionLookupKind.Found||lookup.Row is null)
                return false;
            if(!row.TryGet(lookup.Row.Address,out var cell)||
               cell.OrganizationId!=organizationId)
                return false;
        }
        return true;
    }

    /// <summary>
    /// "no-change" requires all five flagman fields compared by SameFlagman to match their values
    /// before the trigger.
    /// </summary>
    private NativeAutomationRuleActionOutcome MutateFlagman(Guid id,SimulationTickContext context){
        if(authored.Flagmen.All(item=>item.Id!=id))return Refused("automation_flagman_unknown");
        return owner.UseGuard(()=>{
            try{
                context.ThrowIfSchedulingStale();context.CancellationToken.ThrowIfCancellationRequested();
                var current=owner.Capture();var before=current.Flagmen[id];
                var change=owner.PrepareCommand(current.Stamp,
                    new AutomationStateRuntime.TriggerFlagman(id));
                context.ThrowIfSchedulingStale();context.CancellationToken.ThrowIfCancellationRequested();
                owner.ValidatePrepared(change);
                owner.CommitPrepared(change);
                return SameFlagman(before,change.Snapshot.Flagmen[id])?
                    new("no-change",null,null):new("committed",null,null);
            }catch(InvalidOperationException e){return Refused(e.Message);}
        });
    }

    /// <summary>
    /// Starts a run of the rule's target schedule. Run ids captured before the command identify
    /// newly created runs. Outcomes: a new queued start with no run is "committed" with
    /// "simulation_schedule_start_queued"; a refusal that still left a "starting" run is "pending";
    /// a new "starting" run is "pending"; another new run is "committed". No new run and no queued
    /// start gives "simulation_schedule_run_unknown".
    /// </summary>
    private NativeAutomationRuleActionOutcome StartSchedule(
        NativeAutomationRuleDefinition rule,
        NativeAutomationRuleAction action,
        SimulationTickContext context){
        // The same speed resolver the shunt panel uses, so a rule never stands
        // a train still over a word the panel cannot drive, and a track the
        // panel may not command at all is refused before anything else runs.
        var resolution=NativeStartBlockTrain.Resolve(definition,activeFacts,action);
        if(resolution.Refusal is {} unresolved)return Refused(unresolved);
        var train=resolution.TrainId;
        // A resolved train needs either an explicit speed step or start-block binding. A train
        // owned by operating sessions is refused before the schedule owner is touched.
        if(train is not null&&action.SpeedStep is null&&!action.TrainFromStartBlock)
            return Refused("automation_schedule_binding_required");
        if(train is {} owned&&operations?.OwnsTrain(owned)==true)
            return Refused("simulation_operations_train_owned");
        if(schedules is null)return Refused("automation_schedule_owner_unavailable");
        context.ThrowIfSchedulingStale();
        context.CancellationToken.ThrowIfCancellationRequested();
        var before=schedules.Capture();
        var preexisting=before.Runs.Select(row=>row.RunId).ToHashSet();
        var queuedStarts=before.Schedules.FirstOrDefault(row=>row.ScheduleId==rule.TargetId)
            ?.QueuedStarts??0;
        // For a start-block train the speed goes through ScheduleStartSpeed.Resolve; otherwise the
        // action's own speed step, possibly null, is passed.
        var queuedSpeed=action.TrainFromStartBlock?ScheduleStartSpeed.Resolve(action.SpeedStep):
            action.SpeedStep;
        var refusal=schedules.Command(new(
            scope.SessionId,before.Revision,"start",rule.TargetId,train,queuedSpeed));
        var after=schedules.Capture();
        var created=after.Runs.Where(row=>!preexisting.Contains(row.RunId)).ToArray();
        if(refusal is null&&created.Length==0){
            // For example, QueuedStarts going from 0 before to 1 after means the request was
            // queued instead of creating a run.
            if((after.Schedules.FirstOrDefault(row=>row.ScheduleId==rule.TargetId)?.QueuedStarts??0)>
               queuedStarts)
                // No run exists yet, so any failure to start one is retried on
                // each later pass for as long as it still holds a request.
                return new("committed","simulation_schedule_start_queued",null);
        }
        if(refusal is not null){
            var pending=created.FirstOrDefault(row=>row.Status=="starting");
            // A pending run may complete an atomic handover later. It is not a
            // permanent committed result merely because the command returned
            // before dispatch could prove placement.
            return pending is null?Refused(refusal):new("pending",refusal,pending.RunId);
        }
        var firstCreated=created.FirstOrDefault();
        if(firstCreated is null)return Refused("simulation_schedule_run_unknown");
        // Keep the action pending until the schedule owner has released the run.
        return firstCreated.Status=="starting"?
            new("pending",null,firstCreated.RunId):
            new("committed",null,firstCreated.RunId);
    }

    /// <summary>
    /// Cancels active runs of the target schedule, either every one or the single run of the named
    /// train. No match is "no-change" and two matches for one train are ambiguous. Each run is
    /// re-read before its cancel, using the current revision. The first refusal, missing run or
    /// still-active result returns at once, leaving any later runs untouched in this call.
    /// </summary>
    private NativeAutomationRuleActionOutcome TerminateSchedule(
        NativeAutomationRuleDefinition rule,
        NativeAutomationRuleAction action,
        SimulationTickContext context){
        if(schedules is null)return Refused("automation_schedule_owner_unavailable");
        if(definition.AuthoredSchedules.Schedules.All(
            row=>row.Id!=rule.TargetId))
            return Refused("automation_schedule_unknown");
        context.ThrowIfSchedulingStale();
        context.CancellationToken.ThrowIfCancellationRequested();
        var snapshot=schedules.Capture();
        SimulationScheduleRunObservation[] selected;
        if(action.EveryScheduleRun){
            selected=snapshot.Runs.Where(run=>run.ScheduleId==
                rule.TargetId&&OrganizationSimulationAutomationFacts.ScheduleActive(run.Status)).
                ToArray();
        }else{
            if(action.TrainId is not {} train)
                return Refused("automation_schedule_binding_required");
            if(!KnownTrain(train))
                return Refused("automation_schedule_train_unknown");
            selected=snapshot.Runs.Where(run=>run.ScheduleId==rule.TargetId&&
                run.TrainId==train&&OrganizationSimulationAutomationFacts.ScheduleActive(run.Status)).
                ToArray();
        }
        if(selected.Length==0)return new("no-change",null,null);
        if(!action.EveryScheduleRun&&selected.Length>1)
            return Refused("automation_schedule_run_ambiguous");
        foreach(var run in selected){
            // No ordinary cancellation points are allowed between dependency
            // aborts, material releases and the run's final state commit.
            context.ThrowIfSchedulingStale();
            context.CancellationToken.ThrowIfCancellationRequested();
            var current=schedules.Capture();
            var observed=current.Runs.FirstOrDefault(row=>row.RunId==run.RunId);
            if(observed is not null&&
               OrganizationSimulationAutomationFacts.ScheduleActive(observed.Status)){
                var reason=schedules.Command(new(
                    scope.SessionId,current.Revision,"cancel",null,null,null,
                    RunId:run.RunId));
                if(reason is not null)return new("refused",reason,run.RunId);
                var result=schedules.Capture().Runs.FirstOrDefault(
                    row=>row.RunId==run.RunId);
                if(result is null)
                    return new("refused","simulation_schedule_run_unknown",run.RunId);
                if(OrganizationSimulationAutomationFacts.ScheduleActive(
                    result.Status))
                    return new("pending",result.Reason,result.RunId);
            }
        }
        // A run id is reported only for a single-train cancel.
        return new("committed",null,action.EveryScheduleRun?null:selected[0].RunId);
    }

    /// <summary>
    /// A train is known if the roster lists it or the live train engine reports it.
    /// </summary>
    private bool KnownTrain(Guid train)=>
        definition.Roster.Consists.Any(row=>row.TrainId==train)||
        trains is not null&&trains.Capture(false).Trains.Any(row=>row.TrainId==train);

    /// <summary>
    /// Builds one fact set. Occupancy comes from dispatch's judgement of the simulated detectors,
    /// and missing detectors throw. Turntable facts are added only during a rule tick. Every
    /// authored counter, flagman and schedule gets an entry, while dispatch-derived maps stay empty
    /// when dispatch reports no snapshot.
    /// </summary>
    private OrganizationSimulationAutomationFacts CaptureFacts(){
        var traffic=RequireDispatch().Judge(
            RequireTrains().Capture(true).SimulatedDetectors??
            throw new InvalidOperationException("simulation_automation_occupancy_unavailable"));
        var dispatchSnapshot=dispatch?.Capture();
        var scheduleSnapshot=schedules?.Capture();
        var current=owner.Capture();
        var facts=new OrganizationSimulationAutomationFacts{
            ClockMinute=OrganizationSimulationAutomationFacts.ClockMinuteText(current.Clock.Time),
            ClockRunning=current.Clock.Running,
            SignalMeta=SignalRuleIdentities.For(definition),
            BlockEndLocks=dispatch?.BlockEndLocks.Snapshot()??BlockEndLockSnapshot.Empty};
        foreach(var block in traffic.Blocks){
            facts.Blocks[block.BlockId]=(block.OccupancyKnown,block.Occupied);
            if(!block.TrainIds.IsDefaultOrEmpty)
                facts.BlockOccupants[block.BlockId]=block.TrainIds;
        }
        foreach(var sensor in traffic.Sensors)
            facts.Sensors[sensor.ElementId]=sensor.Known?sensor.Active:null;
        // Learned turntable facts are captured on the tick that just
        // judged occupancy, so a rule reads the same injected instant.
        if(dispatch is not null&&activeTick is {} dial)
            foreach(var (turntableId,loaded,sensorActive,index) in dispatch.CaptureTurntableFacts(dial.UtcNow))
            facts.Turntables[turntableId]=(loaded,sensorActive,index);
        if(dispatchSnapshot is not null){
            foreach(var turnout in dispatchSnapshot.Turnouts)
                facts.Turnouts[turnout.TurnoutId]=(turnout.Confirmed,
                    turnout.Position=="Reverse");
            foreach(var signal in dispatchSnapshot.Signals){
                facts.Signals[signal.SignalNodeId]=signal.AspectCode;
                facts.SignalAspectNames[signal.SignalNodeId]=signal.AspectName;
                // The same fetch's indication, so a held, restricting indication
                // permits nothing it does not itself name.
                facts.SignalIndications[signal.SignalNodeId]=(signal.Aspect,signal.IsHeld);
            }
            foreach(var route in dispatchSnapshot.Routes)
                facts.Routes[route.RouteId]=new(
                    OrganizationSimulationAutomationFacts.RouteLocked(route.Phase),
                    route.Phase,route.TrainId,route.AutomationRuleId,
                    route.AutomationClaimKey,route.AutomationReleasePending,
                    route.AutomationSuspended);
        }
        foreach(var item in turnoutSetStates) facts.TurnoutSets[item.Key]=item.Value;
        if(scheduleSnapshot is not null){
            foreach(var row in definition.AuthoredSchedules.Schedules)
                // Description ids retain their configured scope. Another active
                // trip by the same train in another description therefore cannot
                // make this description read as running.
                facts.Schedules[row.Id]=scheduleSnapshot.Runs.Any(run=>
                    run.ScheduleId==row.Id&&OrganizationSimulationAutomationFacts.ScheduleActive(run.Status));
        }
        foreach(var item in authored.Counters)
            facts.Counters[item.Id]=(current.Counters.GetValueOrDefault(item.Id,item.Value),
                IsCounterOn(item.Id,current.Counters.GetValueOrDefault(item.Id,item.Value)));
        foreach(var item in authored.Flagmen)
            facts.Flagmen[item.Id]=current.Flagmen.GetValueOrDefault(item.Id)?.IsOn??false;
        AddMarkerContactFacts(facts);
        AddControlFacts(facts,authored,current);
        AddBlockFacts(facts,scheduleSnapshot);
        return facts;
    }

    /// <summary>
    /// Contact levels are sampled at most once per tick sequence; outside a rule tick, the last
    /// reading is copied unchanged. Lookup order is sensors, then flagmen, then a known indicator
    /// as Unknown, otherwise Missing.
    /// </summary>
    private void AddMarkerContactFacts(OrganizationSimulationAutomationFacts facts){
        if(activeTick is {TickSequence:long sequence} tick && sequence!=markerContactTick){
            var reading=new Dictionary<Guid,bool?>();
            // Inside the simulation a contact reads the resource bound to the
            // name: a virtual marker reads its own flag, a sensors line reads the
            // simulated detector, whose activity `CaptureFacts` put in
            // `Sensors` a few lines up. A name nothing here can read still
            // returns unknown rather than inventing a device under a rule's feet.
            markerContacts.Observe(tick.UtcNow,id=>
                facts.Sensors.TryGetValue(id,out var active)?IndicatorLevel(active):
                facts.Flagmen.TryGetValue(id,out var on)?IndicatorLevel(on):
                MarkerIndicatorExists(id)?NativeMarkerIndicatorLevel.Unknown:
                NativeMarkerIndicatorLevel.Missing,reading);
            markerContactReading=ImmutableDictionary.ToImmutableDictionary(reading);
            markerContactTick=sequence;
        }
        foreach(var pair in markerContactReading) facts.VirtualContacts[pair.Key]=pair.Value;
    }

    /// <summary>
    /// Adds reservations for sessions with at least one claimed block, train travel, per-train
    /// schedule ids, schedule run views, speeds and block facts. Runs are walked in run id order
    /// and TryAdd keeps the first, so a train with two active runs maps to the one with the lower
    /// id.
    /// </summary>
    private void AddBlockFacts(
        OrganizationSimulationAutomationFacts facts,
        SimulationScheduleSnapshot? scheduleSnapshot)
    {
        var trainEngine=RequireTrains();
        var movement=trainEngine.CaptureDispatchMovement();
        if(movement!=null)
            foreach(var (session,blocks) in movement.ClaimedBlocks.Where(pair=>pair.Value.Count>0))
                facts.BlockReservations[session]=[..blocks];
        foreach(var pair in trainEngine.CaptureBlockTravel())
            facts.TrainTravel[pair.Key]=pair.Value;
        if(scheduleSnapshot is not null){
            foreach(var run in scheduleSnapshot.Runs.Where(
                run=>OrganizationSimulationAutomationFacts.ScheduleActive(run.Status))
                .OrderBy(run=>run.RunId))
                facts.TrainSchedules.TryAdd(run.TrainId,run.ScheduleId);
            var autoTrain=NativeAutoTrainTemplate.For(definition.AuthoredSchedules);
            foreach(var run in scheduleSnapshot.Runs)
                // Schedule rules must enter through the same description as
                // editor schedules, while their runtime run remains distinct
                // for start/wait/cancel observations.
                if(run.ScheduleId!=RenvaTor.Runtime.Contracts.ScheduleRunToProtocol
                    .DirectPathScheduleId)
                    facts.ScheduleRuns.Add(ScheduleOperationView(run));
                else if(autoTrain is not null)
                    facts.ScheduleRuns.Add(ScheduleOperationView(run)
                        with{ScheduleId=autoTrain.Id});
        }
        // Each positioned train gets its description speed in km/h before block facts are built
        // from the same positions.
        var positions=trainEngine.CaptureBlockPositions();
        foreach(var position in positions)
            facts.TrainSpeedsKmh[position.TrainId]=
                trainEngine.DescriptionSpeedKmh(position.TrainId);
        NativeAutomationBlockFacts.Build(
            facts,definition,positions,
            trainEngine.CaptureTrackWorkProtection().ProtectedBlockIds);
    }

    /// <summary>
    /// Lazily yields one event for each key that is new in `current` or whose value changed. Keys
    /// present only in `prior` yield nothing. Each changed turnout yields a second event under its
    /// canonical portable id when the key parses as a turnout identity.
    /// </summary>
    private IEnumerable<NativeAutomationRuleEvent> Diff(
        OrganizationSimulationAutomationFacts prior,OrganizationSimulationAutomationFacts current,
        long tick){
        foreach(var pair in current.Sensors)
            if(!prior.Sensors.TryGetValue(pair.Key,out var old)||old!=pair.Value)
                yield return Event(tick,NativeAutomationRuleDependencyKind.Sensor,pair.Key.ToString("D"),pair.Value?.ToString()??"unknown");
        foreach(var pair in current.Blocks)
            if(!prior.Blocks.TryGetValue(pair.Key,out var old)||old!=pair.Value)
                yield return Event(tick,NativeAutomationRuleDependencyKind.Block,pair.Key.ToString("D"),
                    OrganizationSimulationAutomationFacts.OccupancyDetail(pair.Value.Known,pair.Value.Occupied));
        // A device's own readable arrival is authoritative macroscopic
        // occupancy, unlike a traversal chain's gap inference. Sensorless
        // tracks therefore never publish an invented block event.
        foreach(var pair in current.BlockFacts)
            if(!prior.BlockFacts.TryGetValue(pair.Key,out var old)||old.Detail!=pair.Value.Detail)
                yield return Event(tick,NativeAutomationRuleDependencyKind.Block,pair.Key.ToString("D"),
                    pair.Value.Detail);
        foreach(var pair in current.Turnouts)
            if(!prior.Turnouts.TryGetValue(pair.Key,out var old)||old!=pair.Value){
                // Unknown takes precedence, so an unconfirmed turnout reads "unknown" whatever its
                // recorded position.
                var detail=!pair.Value.Known?"unknown":pair.Value.Reverse?"reverse":"normal";
                yield return Event(tick,NativeAutomationRuleDependencyKind.Turnout,pair.Key,detail);
                // A rule may persist the portable identity. Publish the exact
                // equivalent text as well without widening the exact-match
                // occurrence subscription relation.
                if(TurnoutIdentity.TryParse(pair.Key,out var identity))
                    yield return Event(tick,NativeAutomationRuleDependencyKind.Turnout,
                        AutomationPortableIdentity.Canonical(identity.NodeId),detail);
            }
        foreach(var pair in current.Signals)
            if(!prior.Signals.TryGetValue(pair.Key,out var old)||old!=pair.Value)
                yield return Event(tick,NativeAutomationRuleDependencyKind.Signal,pair.Key.ToString("D"),pair.Value??"unknown");
        foreach(var pair in current.Routes)
            if(!prior.Routes.TryGetValue(pair.Key,out var old)||old!=pair.Value)
                yield return Event(tick,NativeAutomationRuleDependencyKind.Route,pair.Key.ToString("D"),pair.Value.Phase);
        foreach(var pair in current.TurnoutSets)
            if(!prior.TurnoutSets.TryGetValue(pair.Key,out var old)||old!=pair.Value)
                yield return Event(tick,NativeAutomationRuleDependencyKind.TurnoutSet,pair.Key.ToString("D"),pair.Value?"set":"idle");
        foreach(var pair in current.Schedules)
            if(!prior.Schedules.TryGetValue(pair.Key,out var old)||old!=pair.Value)
                yield return Event(
                    tick,NativeAutomationRuleDependencyKind.Schedule,
                    pair.Key.ToString("D"),pair.Value?"running":"idle");
        foreach(var pair in current.Counters)
            if(!prior.Counters.TryGetValue(pair.Key,out var old)||old!=pair.Value)
                yield return Event(tick,NativeAutomationRuleDependencyKind.Counter,
                    AutomationPortableIdentity.Canonical(pair.Key),
                    pair.Value.Value.ToString(CultureInfo.InvariantCulture));
        foreach(var pair in current.Flagmen)
            if(!prior.Flagmen.TryGetValue(pair.Key,out var old)||old!=pair.Value)
                yield return Event(tick,NativeAutomationRuleDependencyKind.Flagman,
                    AutomationPortableIdentity.Canonical(pair.Key),pair.Value?"on":"off");
        // Clock edge levels are minute facts. Running without a minute change
        // is not a condition transition and it does not create an event.
        if(prior.ClockMinute!=current.ClockMinute||
           prior.ClockRunning!=current.ClockRunning)
            yield return Event(tick,NativeAutomationRuleDependencyKind.Clock,"",current.ClockMinute);
    }

    // If a fact is unknown, its predicate reads unknown.
    internal static RuleConditionContext CreateContext(OrganizationSimulationAutomationFacts facts)=>new(){
            IsSensorActive=target=>Guid.TryParse(target,out var id)&&facts.Sensors.TryGetValue(id,out var v)?v:null,
            IsBlockOccupied=target=>Guid.TryParse(target,out var id)&&facts.Blocks.TryGetValue(id,out var v)&&v.Known?v.Occupied:(bool?)null,
            IsTurnoutReverse=target=>{
                if(facts.Turnouts.TryGetValue(target,out var direct))
                    return direct.Known?direct.Reverse:(bool?)null;
                // Accept the exact equivalent portable spelling without relying
                // on string case/form. Runtime keys remain canonical text.
                return TurnoutIdentity.TryParse(target,out var id)&&
                    facts.Turnouts.TryGetValue(id.ToString(),out var v)&&v.Known?(bool?)v.Reverse:null;
            },
            SignalAspectCode=target=>Guid.TryParse(target,out var id)&&facts.Signals.TryGetValue(id,out var code)?code:null,
            IsRouteLocked=target=>Guid.TryParse(target,out var id)&&facts.Routes.TryGetValue(id,out var route)?route.Locked:(bool?)null,
            IsTurnoutSetSet=target=>Guid.TryParse(target,out var id)&&facts.TurnoutSets.TryGetValue(id,out var value)?value:null,
            IsScheduleRunning=target=>Guid.TryParse(target,out var id)&&facts.Schedules.TryGetValue(id,out var value)?value:null,
            IsScheduleActiveOutward=target=>Guid.TryParse(target,out var id)&&
                (facts.Schedules.ContainsKey(id)||facts.SchedulesActiveOutward.Contains(id))?
                    facts.SchedulesActiveOutward.Contains(id):null,
            IsFlagmanOn=target=>Guid.TryParse(target,out var id)&&facts.Flagmen.TryGetValue(id,out var v)?v:null,
            IsVirtualContactOn=target=>Guid.TryParse(target,out var id)&&facts.VirtualContacts.TryGetValue(id,out var v)?v:null,
            IsCounterOn=target=>Guid.TryParse(target,out var id)&&facts.Counters.TryGetValue(id,out var v)?v.On:null,
            IsSwitchOn=target=>Guid.TryParse(target,out var id)&&facts.Controls.TryGetValue(id,out var control)&&
                control.Kind!=AutomationDefinitions.ControlKind.PushButton?
                    control.IsOn:null,
            IsPushButtonPressed=target=>Guid.TryParse(target,out var id)&&facts.Controls.TryGetValue(id,out var control)&&
                control.Kind==AutomationDefinitions.ControlKind.PushButton?control.IsOn:null,
            CounterValue=target=>Guid.TryParse(target,out var id)&&facts.Counters.TryGetValue(id,out var value)?value.Value:null
        };

    /// <summary>
    /// Stamps every event with this runtime's epoch and scope.
    /// </summary>
    private NativeAutomationRuleEvent Event(
        long tick,NativeAutomationRuleDependencyKind kind,string target,string detail,
        NativeAutomationOperationEvent? operation=null)=>new(
            epoch,scope,tick,kind,target,detail,operation);

    // Exactly one snapshot per evaluated domain. Absent schedule ownership
    // leaves the tests otherwise independent of unrelated runtimes.
    private IEnumerable<KeyValuePair<Guid,bool>> ScheduleLevels(){
        if(schedules is null) yield break;
        var snapshot=schedules.Capture();
        foreach(var row in definition.AuthoredSchedules.Schedules)
            yield return new(row.Id,snapshot.Runs.Any(run=>
                run.ScheduleId==row.Id&&OrganizationSimulationAutomationFacts.ScheduleActive(run.Status)));
    }

    // One expression context now owns the one schedule snapshot. Retain
    // per-rule caches across the flagmen of one tick.
    private ImmutableDictionary<Guid,bool?> FlagmanTriggerLevels(
        RuleConditionContext facts,
        OrganizationSimulationAutomationFacts snapshot,
        DateTimeOffset operating,CancellationToken cancellation){
        var result=ImmutableDictionary.CreateBuilder<Guid,bool?>();
        NativeRuleExpressionContext? expressions=null;
        var caches=new NativeRuleEvaluationCaches();
        var limits=ImmutableArray.CreateBuilder<NativeAutomationRuleWorkLimit>();
        // A disable withdraws the rule's trigger source for subsequent ticks.
        // Deliberately do not re-evaluate it for an already-owned memory release.
        var disabledIds=program.CaptureDisabledRuleIds();
        foreach(var flagman in authored.Flagmen){
            // An exact disabled source must not starve an enabled
            // lower-priority source.
            var rule=FlagmanTrigger.Select(
                definition.AutomationRules,flagman.Id,disabledIds).Rule;
            if(rule is null){result[flagman.Id]=null;continue;}
            if(rule.Trigger.IsExpression && expressions is null){
                var state=TryExpressionContext(snapshot,operating);
                expressions=state.Context;
                if(state.Unknown!=null){result[flagman.Id]=null;continue;}
            }
            var budget=NativeRuleEvaluationBudget.ForRule(
                caches,NativeRuleEvaluationBudget.RuleWork(expressions));
            result[flagman.Id]=FlagmanTrigger.Decide(
                rule,rule.Trigger,facts,expressions,budget,
                out var limited,cancellation);
            // A refused source has no fail-open trigger level but remains
            // accountable and may transfer to a lower-priority enabled source.
            if(limited)limits.Add(new(
                rule.Id,rule.Name,rule.TargetId,budget.Limit,expressions?.Roots.NodeCount));
        }
        // Records the rules limited in this call, replacing the previous list, before the levels
        // are returned.
        lastFlagmenWorkLimited=limits.ToImmutable();return result.ToImmutable();
    }
    /// <summary>
    /// Combines the flagman limits with the program's own limited rules from its last evaluation.
    /// </summary>
    internal ImmutableArray<NativeAutomationRuleWorkLimit> LastWorkLimited=>
        NativeAutomationRuleWorkLimit.Merge(lastFlagmenWorkLimited,program.LastWorkLimited);

    /// <summary>
    /// Each live train is paired with its current block. A null context returns the block reason so
    /// callers can report why the expression is unknown; a built context also carries the
    /// accumulator catalog and the live accumulator owner.
    /// </summary>
    private (NativeRuleExpressionContext? Context,string? Unknown)
        TryExpressionContext(OrganizationSimulationAutomationFacts facts,DateTimeOffset operating){
        var snapshot=RequireTrains().Capture(true);
        var trainBlocks=snapshot.Trains.ToDictionary(
            train=>train.TrainId,train=>RequireTrains().CaptureCurrentBlock(train.TrainId));
        var result=NativeAutomationExpressionContext.TryCreate(
            facts,snapshot,trainBlocks,operating,definition.AutomationTables);
        if(result.Context is null) return (null,result.BlockReason);
        return (result.Context.WithAccumulators(accumulators)
            .WithLiveAccumulators(accumulatorOwner),result.BlockReason);
    }

    private static bool SameFlagman(AutomationStateRuntime.FlagmanState left,
        AutomationStateRuntime.FlagmanState right)=>left.IsOn==right.IsOn&&
            left.OnElapsed==right.OnElapsed&&left.TriggerHeld==right.TriggerHeld&&
            left.ManualResetRequested==right.ManualResetRequested&&left.Disarmed==right.Disarmed;

    private OrganizationSimulationTrainEngine RequireTrains()=>trains??
        throw new InvalidOperationException("automation_owner_unavailable");
    private OrganizationSimulationDispatchRuntime RequireDispatch()=>dispatch??
        throw new InvalidOperationException("automation_owner_unavailable");

    // A turntable step drags its body through the bridge's planned path. Like
    // the other drive actions it runs holding the simulation runtime's gate, so
    // nothing here may wait on anything.
    private NativeAutomationRuleActionOutcome MoveTurntable(
        NativeAutomationRuleAction action,SimulationTickContext context){
        // Needs only a bound dispatch and forwards the tick's UtcNow; the step outcome comes from
        // dispatch unchanged.
        var runtime=dispatch;
        return runtime is null?Refused("automation_owner_unavailable"):
            runtime.MoveTurntableStep(action,context.UtcNow);
    }

    /// <summary>
    /// Only turntable moves and shunting steps hand their correlation back to dispatch; other
    /// abandoned step kinds need nothing here.
    /// </summary>
    private void ForgetRunning(ImmutableArray<NativeRunningStep> abandoned){
        foreach(var step in abandoned.Where(
            row=>NativeTurntableMovementRules.IsMoveTurntable(row.Action.ActionType)))
            dispatch?.ForgetTurntableMove(step.Correlation);
        // A drive owns its plan for as long as it runs, and nothing else will
        // ever ask for it back once the step is abandoned.
        foreach(var step in abandoned.Where(row=>ShuntingSteps.IsShuntingStep(row.Action.ActionType)))
            dispatch?.ForgetShuntingStep(step.Correlation);
    }

    /// <summary>
    /// An id with no authored counter reads as off.
    /// </summary>
    private bool IsCounterOn(Guid id,int value){
        var item=authored.Counters.FirstOrDefault(row=>row.Id==id);
        return item is not null&&AutomationStateRuntime.IsCounterOn(item,value);
    }

    private static NativeAutomationRuleActionOutcome Refused(string reason)=>new("refused",reason,null);
    /// <summary>
    /// Returns the authored seed when nothing was restored. Saved rows are matched by canonical
    /// portable id, and a flagman's elapsed time is kept only while it is on. Every restored
    /// flagman starts with Disarmed set to false.
    /// </summary>
    internal static AutomationStateRuntime.Seed Overlay(
        AutomationStateRuntime.Seed authored,SavedOperationalState? restored,
        AutomationDefinitions definitions){
        if(restored is null) return authored;var counters=restored.Counters.ToDictionary(
            row=>row.CounterId,StringComparer.Ordinal);var flagmen=restored.Flagmen.ToDictionary(
            row=>row.FlagmanId,StringComparer.Ordinal);var values=authored.Counters.ToBuilder();
        foreach(var item in definitions.Counters)
            if(counters.TryGetValue(AutomationPortableIdentity.Canonical(item.Id),out var row))
                values[item.Id]=row.Value;
        var states=authored.Flagmen.ToBuilder();
        foreach(var item in definitions.Flagmen)
            if(flagmen.TryGetValue(AutomationPortableIdentity.Canonical(item.Id),out var row))
                states[item.Id]=new(row.IsOn,row.IsOn?TimeSpan.FromMilliseconds(row.OnElapsedMs):
                    TimeSpan.Zero,row.TriggerHeld,row.ManualResetRequested,false);
        return new(authored.Clock,values.ToImmutable(),states.ToImmutable()){
            Controls=OverlayControls(authored.Controls,restored.Controls,definitions),
            Lamps=NativePanelControlState.OverlayLamps(restored.Controls,definitions)};
    }

    /// <summary>
    /// Keeps the saved row order, replaces values where a live counter exists and keeps unmatched
    /// saved rows. Live counters with no row are appended sorted by canonical id. For example, rows
    /// [b=1] with live {a:5, b:2} give [b=2, a=5].
    /// </summary>
    internal static ImmutableArray<SavedCounterState> MergeCounters(
        ImmutableArray<SavedCounterState> rows,ImmutableDictionary<Guid,int> live){
        var remaining=live.ToDictionary(
            pair=>AutomationPortableIdentity.Canonical(pair.Key),pair=>pair.Value,StringComparer.Ordinal);
        var result=ImmutableArray.CreateBuilder<SavedCounterState>();
        foreach(var row in rows)
            result.Add(remaining.Remove(row.CounterId,out var value)?
                row with{Value=value}:row);
        // Deterministic final members so defaults/self-test values are durable.
        foreach(var row in remaining.OrderBy(pair=>pair.Key,StringComparer.Ordinal))
            result.Add(new(row.Key,row.Value));
        return result.ToImmutable();
    }
    /// <summary>
    /// Same merge as MergeCounters, with each live flagman converted through SavedFlagman.
    /// </summary>
    internal static ImmutableArray<SavedFlagmanState> MergeFlagmen(
        ImmutableArray<SavedFlagmanState> rows,
        ImmutableDictionary<Guid,AutomationStateRuntime.FlagmanState> live){
        var remaining=live.ToDictionary(
            pair=>AutomationPortableIdentity.Canonical(pair.Key),pair=>pair.Value,StringComparer.Ordinal);
        var result=ImmutableArray.CreateBuilder<SavedFlagmanState>();
        foreach(var row in rows)
            result.Add(remaining.Remove(row.FlagmanId,out var value)?
                SavedFlagman(row.FlagmanId,value):row);
        foreach(var row in remaining.OrderBy(pair=>pair.Key,StringComparer.Ordinal))
            result.Add(SavedFlagman(row.Key,row.Value));
        return result.ToImmutable();
    }

    /// <summary>
    /// Elapsed time is floored and capped at int.MaxValue: 30 days is 2,592,000,000 ms, so it is
    /// stored as 2,147,483,647. An off flagman stores 0.
    /// </summary>
    private static SavedFlagmanState SavedFlagman(
        string id,AutomationStateRuntime.FlagmanState value)=>new(
            id,value.IsOn,value.IsOn?(int)Math.Min(int.MaxValue,Math.Floor(
                value.OnElapsed.TotalMilliseconds)):0,value.TriggerHeld,value.ManualResetRequested);

    // Merge by rule identity only.
    internal static ImmutableArray<SavedRuleLatchState> MergeLatches(
        ImmutableArray<SavedRuleLatchState> rows,ImmutableArray<SavedRuleLatchState> live){
        // Saved latch rows keep their order, replaced wholesale by the live row with the same id.
        // New live latches are appended in ordinal id order.
        var remaining=live.ToDictionary(row=>row.RuleId,StringComparer.Ordinal);
        var result=ImmutableArray.CreateBuilder<SavedRuleLatchState>();
        foreach(var row in rows)result.Add(remaining.Remove(row.RuleId,out var state)?state:row);
        foreach(var row in remaining.OrderBy(pair=>pair.Key,StringComparer.Ordinal))
            result.Add(row.Value);
        return result.ToImmutable();
    }
    private static bool ValidTime(DateTimeOffset value)=>value!=DateTimeOffset.MinValue&&
        value.Offset==TimeSpan.Zero&&value.UtcTicks%TimeSpan.TicksPerMillisecond==0;
    /// <summary>
    /// The accepted ratio range is 0 to 60 inclusive; NaN and infinities are rejected by the
    /// IsFinite test.
    /// </summary>
    private static bool ValidRatio(float value)=>float.IsFinite(value)&&value is >=0f and<=60f;

    internal EpisodeContextSnapshot? CaptureEpisode(){
        lock(gate)return episodeBoundary.Current;
    }

    internal System.Text.Json.Nodes.JsonNode CaptureEpisodeHistory(){
        lock(gate)return episodeBoundary.CaptureHistory();
    }

    // Ordinary autosave coordinates hold their credit while this is true.
    internal bool EpisodeSavePending{get{lock(gate)return episodeBoundary.PendingSave;}}

    internal void AcknowledgeEpisodeSave(EpisodeContextSnapshot saved){
        lock(gate)episodeBoundary.Acknowledge(saved);
    }

    // Once the cut is owned by the real session, a missing or replaced save
    // cannot make the intended fresh database reuse the prior continuous clock.
    internal void ApplyEpisode(EpisodeContextSnapshot next){
        // A retired runtime refuses a new episode. The boundary and the clock are both updated
        // under the same lock, using the owner's current time.
        lock(gate){
            if(retired)throw new InvalidDataException("episode_runtime_retired");
            episodeBoundary.Apply(next,owner.Capture().Clock.Time);
            Clock.BindEpisode(next);
        }
    }
    /// <summary>
    /// Refused outcomes and outcomes without macros pass through unchanged. Otherwise each macro is
    /// started and its advisory collected, and the combined outcome keeps whether the original was
    /// committed.
    /// </summary>
    private NativeAutomationRuleActionOutcome WithFunctionMacros(
        NativeAutomationRuleActionOutcome outcome,long tick){
        if(outcome.FunctionMacros.IsDefaultOrEmpty||outcome.Status=="refused")return outcome;
        var advisories=outcome.FunctionMacros.Select(request=>
            StartFunctionMacro(request,tick)).ToArray();
        return NativeFunctionMacroAdmission.Outcome(
            outcome.Status=="committed",advisories,outcome.Reason);
    }

    internal ImmutableDictionary<Guid,int> SoundsForTests()=>sounds.PlayingForTests();
    internal ImmutableArray<Guid> CaptureRunningRuleIdsForTests(){
        lock(gate)return program.RunningRuleIds;
    }
    private string? StartFunctionMacro(NativeFunctionMacroRequest request,long tick)=>
        NativeFunctionMacroAdmission.Start(
            definition,program,epoch,scope,tick,request);
    internal void SeedRandomDelays(int seed){
        // Replaces the program's random source with one built from a fixed seed, so tests can
        // reproduce delays.
        lock(gate)program.UseRandomSource(new(seed));
    }
    internal ImmutableArray<NativeMomentaryRelease> CaptureMomentaryReleases() {
        lock(gate)return ImmutableCollectionsMarshal.AsImmutableArray(momentaryReleases.ToArray());
    }

    private NativeAutomationRuleActionOutcome MutateLocoFunction(
        NativeAutomationRuleAction action,SimulationTickContext context){
        if(dispatch is null)
            return Refused("automation_owner_unavailable");
        if(!ReferenceEquals(activeTick,context))
            return Refused("simulation_dispatch_stale");
        // Without a tick sequence the macros start at tick 1.
        return WithFunctionMacros(
            dispatch.SetAutomationLocoFunction(action,context),
            context.TickSequence??1L);
    }

    private NativeAutomationRuleActionOutcome MutateLocoFunctionOnAll(
        NativeAutomationRuleAction action,SimulationTickContext context){
        if(dispatch is null)
            return Refused("automation_owner_unavailable");
        if(!ReferenceEquals(activeTick,context))
            return Refused("simulation_dispatch_stale");
        return WithFunctionMacros(
            dispatch.SetAutomationLocoFunctionOnAll(action,context),
            context.TickSequence??1L);
    }

    /// <summary>
    /// Switches each function off through the train engine. A missing engine is recorded as
    /// "automation_owner_unavailable", and InvalidDataException or InvalidOperationException is
    /// recorded as its message; other exceptions propagate. Each release goes into the capped
    /// history and the trace, with a null result traced as "sent". Dispatch is notified once when
    /// the batch is not empty.
    /// </summary>
    private void ReleaseMomentaries(ImmutableArray<NativeMomentaryFunction> released,string cause){
        foreach(var function in released){
            NativeLocoFunctionChange? changed;
            string? result;
            try{
                changed=trains?.SetLocoFunction(function.Off);
                result=changed is null?"automation_owner_unavailable":changed.Refusal;
                if(changed is not null) foreach(var request in changed.FunctionMacros)
                    StartFunctionMacro(request,Math.Max(1L,lastTick));
            }catch(Exception e) when(e is InvalidDataException or InvalidOperationException){
                result=e.Message;
            }
            var item=new NativeMomentaryRelease(function.RuleId,
                function.Off.TargetId,function.Off.LocoFunctionLabel,cause,result);
            if(momentaryReleases.Count==MaximumReleases)momentaryReleases.RemoveAt(0);
            momentaryReleases.Add(item);
            Trace.TraceInformation(
                "{0} rule={1} target={2} function={3} cause={4} result={5}",
                "automation_loco_function_momentary_released",
                function.RuleId,function.Off.TargetId,function.Off.LocoFunctionLabel,
                cause,result??"sent");
        }
        if(!released.IsDefaultOrEmpty) dispatch?.MarkLocoFunctionsChanged();
    }
    // --- markers ---------------------------------------------------------
    // The marker set is the authored one, placed once.
    private ImmutableArray<PlacedMarker>? placedMarkers;
    /// <summary>
    /// Computed once and cached; Bind makes the first call. Markers used by reached triggers or
    /// virtual contacts that cannot fire in the simulation are traced. Each simulation marker is
    /// then placed on an edge from its block end, and markers that cannot be placed are traced and
    /// left out.
    /// </summary>
    private ImmutableArray<PlacedMarker> PlacedMarkersLocked(){
        if(placedMarkers is {} already)return already;
        var reached=definition.AutomationRules.Rules.Select(
            rule=>rule.Trigger.MarkerReachedTrigger?.MarkerId).OfType<Guid>().ToHashSet();
        var contact=NativeVirtualContactReferences.Of(definition).ToHashSet();
        var bound=NativeActionMarkers.Bind(
            definition,reached.Concat(contact));
        foreach(var lost in bound.Unfired.Where(row=>row.Railroad=="simulation")){
            // The work list reports the same row from the structured marker
            // reference; this only makes it audible where someone is looking.
            if(reached.Contains(lost.MarkerId))
                RuntimeTrace.Write(
                    $"marker_reached_not_fired railroad=simulation marker={lost.MarkerId:D} "+
                    $"{NativeActionMarkers.Where(definition,lost.MarkerId)}: a rule runs "+
                    $"when a train reaches this marker, but {lost.Why}, so in the "+
                    "simulation that rule never runs");
            if(contact.Contains(lost.MarkerId))
                RuntimeTrace.Write(
                    $"simulation_marker_contact_not_fired marker={lost.MarkerId:D} "+
                    $"{NativeActionMarkers.Where(definition,lost.MarkerId)}: the contact is "+
                    $"tested, but {lost.Why}, so in the simulation that test reads unknown");
        }
        var builder=ImmutableArray.CreateBuilder<PlacedMarker>();
        foreach(var marker in bound.InSimulation){
            // This reason remains only when there is no stop geometry; otherwise PlaceFromBlockEnd
            // supplies its own reason.
            var reason="organization_stop_geometry_block_unknown";
            var geometry=definition.BlockStopGeometry;
            var placement=geometry is null?null:OrganizationBlockStopGeometry.PlaceFromBlockEnd(
                geometry,marker.BlockId,marker.AnchorEnd!.Value,
                marker.DistanceMm,out reason);
            if(placement is {} point) builder.Add(new(
                marker,point.EdgeId,point.AlongEdge,point.DistanceMm,
                reached.Contains(marker.MarkerId),contact.Contains(marker.MarkerId)));
            else RuntimeTrace.Write($"marker_reached_not_fired railroad=simulation "+
                $"marker={marker.MarkerId:D} block=\"{RuntimeTrace.Bounded(marker.BlockName)}\": "+
                $"a rule runs when a train reaches this marker, but its point could not be "+
                $"placed on the track ({reason}), so in the "+
                "simulation that rule never runs");
        }
        placedMarkers=builder.ToImmutable();return placedMarkers.Value;
    }

    /// <summary>
    /// For every placed marker and running train, works out whether the train is at or past the
    /// marker and fires on the transition NativeActionMarkers.Reached reports. A firing is skipped
    /// when the block is not reserved for that train, or when the marker's condition does not let
    /// it act. It can then activate a contact, enqueue a reached event, or both. State for trains
    /// that are no longer running is dropped.
    /// </summary>
    private void AdmitMarkerReaches(long tick,OrganizationSimulationAutomationFacts facts){
        var markers=PlacedMarkersLocked();
        if(markers.IsEmpty||trains is null)return;
        var running=trains.CaptureRunningBodies();
        var seen=new HashSet<(Guid,Guid)>();
        foreach(var marker in markers)foreach(var (train,occupied,lengthMm) in running){
            var key=(marker.Marker.MarkerId,train);
            // A body whose footprint is missing honours the same dispatch-time
            // contract as a train whose model is unavailable: it cannot have
            // reached a marker until the simulation supplies its geometry.
            var behind=NativeActionMarkers.AlignedBehindLeadMm(
                marker.Marker,null,lengthMm,out _);
            // With no length-aligned offset the train reads as not past the marker.
            var past=behind is {} metres &&
                NativeActionMarkers.AtOrPast(
                    marker.EdgeId,marker.AlongEdge,marker.OffsetMm,occupied,metres);
            seen.Add(key);
            // Null marks the first observation of this marker and train pair, which Reached
            // receives as no prior state.
            var was=markerPast.TryGetValue(key,out var p)?p:(bool?)null;
            markerPast[key]=past;
            if(!NativeActionMarkers.Reached(was,past))continue;
            if(!NativeActionMarkers.ReservedFor(
                facts.BlockReservations.GetValueOrDefault(marker.Marker.BlockId),
                train,out var refusal)){
                RuntimeTrace.Write(
                    $"marker_reached_not_fired railroad=simulation marker={marker.Marker.MarkerId:D} "+
                    $"block=\"{RuntimeTrace.Bounded(marker.Marker.BlockName)}\" "+
                    $"train={train:D}: the train reached it, but {refusal}, "+
                    "so the rules for this marker did not run");
                continue;
            }
            // A conditioned marker acts only when its own condition allows it,
            // and says why when its condition is false or cannot be told.
            var admission=NativeMarkerConditionRules.Decide(
                marker.Marker.Type,marker.Marker.Conditioned,
                definition.ElementRestrictions.ForMarker(marker.Marker.MarkerId),
                CreateContext(facts));
            if(admission?.Reason is {} why){
                RuntimeTrace.Write(
                    $"{why} railroad=simulation marker={marker.Marker.MarkerId:D} "+
                    $"type={marker.Marker.Type} train={train:D}: "+
                    (admission.Acts?"its condition could not be told, so it acts as a "+
                        marker.Marker.Type+" marker must":
                        "its own condition "+(admission.Result=="fails"?"is false":
                            "could not be told")+
                        ", so the rules for this marker did not run"));
                // When the condition cannot be told but Acts is true, the marker still acts after
                // the trace line.
                if(!admission.Acts)continue;
            }
            if(marker.ActivatesContact){
                markerContacts.Activate(marker.Marker.MarkerId,activeTick!.UtcNow);
                // A testing rule in this same pass reads the contact back, and
                // the sample is taken once per tick rather than once per rule.
                markerContactTick=0;
            }
            if(marker.EmitsReachedRule){
                // Each reach gets a new occurrence id, so two reaches in one tick are separate
                // events.
                var occurrence=new NativeAutomationMarkerReachedOccurrence(
                    System.Guid.NewGuid(),marker.Marker.MarkerId,train);
                program.Enqueue(new(
                    epoch,scope,tick,NativeAutomationRuleDependencyKind.MarkerReached,
                    occurrence.TargetId,"reached",markerReached:occurrence));
            }
        }
        foreach(var key in markerPast.Keys.Where(key=>!seen.Contains(key)).ToArray())
            markerPast.Remove(key);
    }
    /// <summary>
    /// Binds the train through the same start-block resolver as StartSchedule. The train, the
    /// target and the claim key must all be valid before dispatch sees the request. "ActivateRoute"
    /// activates and any other route action deactivates, both with a currency predicate tied to
    /// this tick.
    /// </summary>
    private NativeAutomationRuleActionOutcome MutateRoute(
        NativeAutomationRuleDefinition rule,NativeAutomationRuleAction action,
        SimulationTickContext context){
        if(dispatch is null)return Refused("automation_owner_unavailable");
        if(retired||!ReferenceEquals(activeTick,context))return Refused("simulation_dispatch_stale");
        var resolution=NativeStartBlockTrain.Resolve(definition,activeFacts,action);
        if(resolution.Refusal is {} refusal)return Refused(refusal);
        if(resolution.NothingToDo)return new("no-change",null,null);
        action=action with{TrainId=resolution.TrainId};
        if(action.TrainId is not {} train||train==Guid.Empty||action.TargetId==Guid.Empty||
           !NativeAutomationRuleAction.IsHoldKey(action.RouteClaimKey))
            return Refused("automation_tree_action_binding_invalid");
        return action.ActionType.Equals("ActivateRoute",StringComparison.OrdinalIgnoreCase)?
            dispatch.ActivateAutomationRoute(
                rule.Id,action.TargetId,train,action.RouteClaimKey,context,
                ()=>!retired&&ReferenceEquals(activeTick,context)):
            dispatch.DeactivateAutomationRoute(
                rule.Id,action.TargetId,train,action.RouteClaimKey,context,
                ()=>!retired&&ReferenceEquals(activeTick,context));
    }
    // --- operating events ------------------------------------------------

    private void BaselineOperationEvents()=>
        operationEventHeads=operations is not null&&definition.AutomationRules.HasEventRules?
            operations.CaptureRuleEventHeads():null;

    /// <summary>
    /// Takes a head baseline lazily if Bind had none, enqueues every event after the heads, and
    /// then captures the heads again for the next tick.
    /// </summary>
    private void AdmitOperationEvents(long tick){
        if(!definition.AutomationRules.HasEventRules||operations is null)return;
        operationEventHeads??=operations.CaptureRuleEventHeads();
        var batch=operations.CaptureRuleEventsAfter(operationEventHeads);
        foreach(var item in batch)
            program.Enqueue(Event(
                tick,NativeAutomationRuleDependencyKind.OperationEvent,
                item.StreamId,item.EventType,item));
        operationEventHeads=operations.CaptureRuleEventHeads();
    }

    // --- schedule operations --------------------------------------------

    private void BaselineScheduleOperations(){
        // Uses the same facts path as rule ticks to set the tracker's starting point.
        if(!scheduleOperations.Listening)return;
        var facts=CaptureFacts();
        scheduleOperations.Baseline(facts.ScheduleRuns,facts.TrainPositions);
    }

    /// <summary>
    /// Each schedule operation occurrence becomes a Schedule event whose detail is its slot.
    /// </summary>
    private void AdmitScheduleOperations(long tick,OrganizationSimulationAutomationFacts facts){
        if(!scheduleOperations.Listening)return;
        foreach(var occurrence in scheduleOperations.Observe(
            facts.ScheduleRuns,facts.TrainPositions))
            program.Enqueue(new(
                epoch,scope,tick,NativeAutomationRuleDependencyKind.Schedule,
                occurrence.TargetId,occurrence.Slot,scheduleOperation:occurrence));
    }

    // Translate this runtime's published DTO into the rule parser's value. Its
    // wire spellings are a projection; rule meaning is the semantic switch below.
    internal static NativeScheduleOperationTracker.RunView ScheduleOperationView(
        SimulationScheduleRunObservation run)=>new(
            run.RunId,
            run.ScheduleId,
            run.TrainId,
            run.Status switch{
                // Waiting or takeover handover is not a present stop. A
                // queued run may yet be released; it is not yet a command.
                "starting"=>NativeScheduleOperationTracker.Phase.Pending,
                "completed"=>NativeScheduleOperationTracker.Phase.Completed,
                "cancelled" or "taken-over" or "cancelling" or "failed" or
                    "expired" or "taking-over"=>NativeScheduleOperationTracker.Phase.Ended,
                _=>NativeScheduleOperationTracker.Phase.Active
            },
            // Distinguishes an implemented terminal state from a future
            // projection. This does not imply any completion process exists.
            run.Status switch{
                "waiting-route" or "dwell" or "departure-delay" or "completed"=>true,
                "moving" or "arriving" or "completing"=>false,
                _=>null
            },
            run.BrakeReached);

    // --- turnouts ---------------------------------------------------------
    // Dispatch owns the live interlock and coupling cascade for a turnout
    // beside a train. `set_turnout_position` is the panel authority exposed
    // to rules: same semantic identity and same runtime owner, never a direct
    // memory write and never a compile-time correctness judgement.

    private NativeAutomationRuleActionOutcome MutateTurnout(
        NativeAutomationRuleDefinition rule,NativeAutomationRuleAction action,
        SimulationTickContext context){
        // The binding must name a valid turnout whose node matches the target, with a position of
        // Normal, Reverse, Left or Right. Anything else is refused before dispatch.
        if(dispatch is null)return Refused("automation_owner_unavailable");
        if(retired||!ReferenceEquals(activeTick,context))return Refused("simulation_dispatch_stale");
        if(action.TurnoutId is not {} id ||
           action.TurnoutPosition is not {} position ||
           action.TargetId!=id.NodeId ||!id.IsValid ||
           position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse or
           TurnoutPosition.Left or TurnoutPosition.Right))
            return Refused("automation_tree_action_binding_invalid");
        return dispatch.SetAutomationTurnout(
            rule.Id,id,position,context,
            ()=>!retired&&ReferenceEquals(activeTick,context));
    }

    /// <summary>
    /// Maps a nullable level: true to On, false to Off and null to Unknown, never to Missing.
    /// </summary>
    internal static NativeMarkerIndicatorLevel IndicatorLevel(bool? value)=>value switch{
        true=>NativeMarkerIndicatorLevel.On,
        false=>NativeMarkerIndicatorLevel.Off,
        null=>NativeMarkerIndicatorLevel.Unknown
    };

    /// <summary>
    /// A simulation marker placed on an edge. The two flags say whether a reach emits a reached
    /// rule event and whether it activates a virtual contact.
    /// </summary>
    private sealed record PlacedMarker(
        NativeActionMarkers.Marker Marker,
        Guid EdgeId,
        bool AlongEdge,
        double OffsetMm,
        bool EmitsReachedRule,
        bool ActivatesContact);
}
