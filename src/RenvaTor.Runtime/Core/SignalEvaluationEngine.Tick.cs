/*
 * Evaluates every bound signal once per fixed simulation tick and publishes the resulting states
 * together with the tick record. The constructor checks that the layout, scope, occupancy engine
 * and feedback store agree, builds frozen lookups from the layout, and seeds each signal with a
 * stop state. Tick checks that the evidence belongs to this scope, epoch and tick, then works
 * under one lock. A repeat of the last tick returns the stored result, and a new tick calculates
 * fresh rows. CalculateRows runs the same steps for each signal in key order: base evaluation,
 * custom rules, holds, route withdrawals and restrictions, aspect inputs and block-end locks. It
 * then resolves mast conflicts across all rows and copies shared heads onto their mirrors.
 */
using System.Collections.Frozen;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;

namespace RenvaTor.Runtime.Core;

internal sealed partial class SignalEvaluationEngine
{
    /// <summary>
    /// Serialises Tick and Snapshot, so states and lastTick are always read and replaced as one
    /// pair.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<SignalRouteViewKey, NativeCoverage> nativeCoverage = new();
    /// <summary>
    /// A ConditionalWeakTable does not keep its keys alive, so an entry goes away once its native
    /// direction context or preview object is collected.
    /// </summary>
    private readonly ConditionalWeakTable<NativeSignalDirectionContext, object> nativeContexts = new();
    private readonly ConditionalWeakTable<NativeSignalDirectionPreview, object> nativePreviews = new();

    /// <summary>
    /// Walks the graph breadth-first from start, never going back along the departure edge. Each
    /// path stops at the first block it reaches, and the method returns those blocks. If start is
    /// itself a block, only start is returned. Example: from node A, arriving over e0, with edges
    /// e1 from A to node B and e2 from B to block C. B is queued as (B, e1), and C is then recorded
    /// as found without being queued, so the result is {C}.
    /// </summary>
    private FrozenSet<Guid> WalkBack(Guid start, Guid departure)
    {
        HashSet<Guid> blocks = layout.Blocks.Select(block => block.BlockId).ToHashSet();
        if (blocks.Contains(start)) return new[] { start }.ToFrozenSet();
        // Each edge is indexed under both of its endpoints, so the walk ignores edge direction.
        ILookup<Guid, RuntimeGraphEdge> neighbors = edges.Values
            .SelectMany(row => new[] { (row.SourceNodeId, row), (row.TargetNodeId, row) })
            .ToLookup(row => row.Item1, row => row.Item2);
        HashSet<Guid> found = [];
        HashSet<Guid> visited = [start];
        Queue<(Guid NodeId, Guid From)> pending = new();
        pending.Enqueue((start, departure));
        // The limit is checked only before each dequeue, so one node's expansion can push the
        // visited count past ApproachWalkLimit. The walk ends when the queue is empty or the limit
        // is reached.
        while (pending.TryDequeue(out var current) && visited.Count < ApproachWalkLimit)
            foreach (var edge in neighbors[current.NodeId].Where(row => row.Id != current.From).OrderBy(row => row.Id))
            {
                // Takes the far endpoint of the edge. A self-loop yields the current node, which
                // is already visited and so is skipped.
                Guid next = edge.SourceNodeId == current.NodeId ? edge.TargetNodeId : edge.SourceNodeId;
                // Each node is claimed by the first path that reaches it, so a block found along
                // two paths is recorded once.
                if (!visited.Add(next)) continue;
                if (blocks.Contains(next)) found.Add(next);
                else pending.Enqueue((next, edge.Id));
            }
        return found.ToFrozenSet();
    }

    /// <summary>
    /// Rejects null and publishes the registry with a volatile write, so a later read through
    /// BlockEndLocks on another thread sees the new reference.
    /// </summary>
    internal void UseBlockEndLocks(BlockEndLockRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        Volatile.Write(ref blockEndLocks, registry);
    }

    internal BlockEndLockRegistry? BlockEndLocks => Volatile.Read(ref blockEndLocks);

    /// <summary>
    /// Returns true when the signal's own slot is locked, or when any mast passed by one of its
    /// relations maps to an entry slot that is locked. Mast ids that do not parse as Guids, or that
    /// are unknown to mastKeys or the slot layout, are skipped.
    /// </summary>
    private bool BlockEndLockHold(
        SignalTopologyBinding binding,
        BlockEndLockSnapshot locks)
    {
        // An empty snapshot can lock nothing, so the lock layout is not built at all.
        if (locks.IsEmpty)
            return false;
        BlockEndLockLayout lockLayout = BlockEndLockLayout.For(layout);
        if (lockLayout.SlotOfSignal.TryGetValue(binding.SignalNodeId, out var own)
            && locks.IsLocked(own))
            return true;
        // Text mast ids are resolved in steps: parsed to a Guid, mapped through mastKeys to a
        // signal key, then mapped to a slot. Only entry slots count, and the first locked one ends
        // the search.
        foreach (SignalRelation relation in binding.Relations)
            foreach (string text in relation.PassedMastIds)
                if (Guid.TryParse(text, out Guid mast)
                    && mastKeys.TryGetValue(mast, out Guid passed)
                    && lockLayout.SlotOfSignal.TryGetValue(passed, out BlockEndSlot slot)
                    && slot.IsEntry
                    && locks.IsLocked(slot))
                    return true;
        return false;
    }

    internal Guid RuntimeEpoch { get; }
    internal SignalHoldRuntime Holds { get; }

    internal SignalEvaluationEngine(
        LayoutRuntimeDefinition layout,
        SimulationExecutionScope scope,
        BlockOccupancyEngine occupancy,
        SensorFeedbackStore feedback,
        long lastCompletedTick = 0,
        Guid? runtimeEpoch = null,
        SignalHoldLimits? holdLimits = null,
        bool nativeDirectionalMasts = false)
    {
        // Any mismatch rejects the whole engine, including a negative lastCompletedTick. A
        // runtimeEpoch of null gets a fresh Guid, but an explicit Guid.Empty throws.
        if (!scope.IsValid || layout.LayoutId != scope.LayoutId || occupancy.LayoutId != layout.LayoutId ||
            !occupancy.UsesFeedback(feedback) || lastCompletedTick < 0 ||
            runtimeEpoch == Guid.Empty)
            throw new InvalidDataException("Signal engine scope is invalid.");
        this.layout=layout; this.scope=scope; this.occupancy=occupancy; this.feedback=feedback; initialTick=lastCompletedTick;
        RuntimeEpoch=runtimeEpoch ?? Guid.NewGuid();
        this.nativeDirectionalMasts=nativeDirectionalMasts;
        signalPolicy=layout.AutomationRules.SignalPolicy;
        Holds=new SignalHoldRuntime(layout,RuntimeEpoch,scope,holdLimits);
        turnoutControls = TurnoutControlProjection.Resolve(layout);
        // Native directional masts are refused when the layout has any hardware bindings.
        if (nativeDirectionalMasts && layout.HardwareBindings.Count != 0)
            throw new InvalidDataException("signal_native_direction_requires_virtual_layout");
        bindings = SignalTopologyBindings.Build(layout).Signals
            .ToFrozenDictionary(b => b.SignalNodeId);
        mirrors = SharedSignalHeads.For(layout).MirrorOf;
        nodes = layout.Nodes.ToFrozenDictionary(n => n.Id);
        edges = layout.Edges.ToFrozenDictionary(e => e.Id);
        cells = layout.PanelDocument.Panels.SelectMany(p => p.Cells).ToFrozenDictionary(c => c.CellId);
        mastNodes = layout.SignalMasts.ToFrozenDictionary(m => m.MastId, m => m.NodeId);
        identities = SignalIdentities.For(layout);
        mastKeys = identities.KeysByMast.ToFrozenDictionary();
        legacySelfAspects=LegacySelfAspectBindings();
        var blockIds = layout.Blocks.Select(b => b.BlockId).ToFrozenSet();
        // A route whose entrance or exit mast has no node is kept, but it carries the refusal
        // reason signal_route_mast_unresolved, so lookups by route id still find it.
        routes = layout.SignalInterlockingRoutes.Select(r => SignalRoutePlan.Read(r, blockIds))
            .Select(r => mastNodes.ContainsKey(r.EntranceMastId) && mastNodes.ContainsKey(r.ExitMastId)
                ? r : r with { RefusalReason = "signal_route_mast_unresolved" })
            .ToFrozenDictionary(r => r.Id);
        routeCoverage = routes.Values.ToFrozenDictionary(
            r => r.Id,
            r => SignalRouteCoverage.Build(r, bindings.Values));
        sensors = layout.ContactAddresses().ToFrozenDictionary();
        cellFingerprints = RuntimeDeviceFingerprints.Cells(layout);
        nodeFingerprints = RuntimeDeviceFingerprints.MovableNodes(layout, cellFingerprints);
        // Every bound signal starts as a stop with reason signal_initial_state and not held.
        // Imported literals are applied over these rows before they become the first published
        // states.
        var next = bindings.Values.ToDictionary(
            b => b.SignalNodeId,
            b => Stop(b, ["signal_initial_state"], false));
        ApplyImportedLiterals(next);
        states = next.ToFrozenDictionary();
    }

    /// <summary>
    /// An unknown id throws instead of returning a missing fingerprint.
    /// </summary>
    internal string CellConfigurationSha256(Guid cellId) =>
        cellFingerprints.TryGetValue(cellId, out var value)
            ? value
            : throw new InvalidDataException("Device cell is not in the mounted configuration.");

    internal string NodeConfigurationSha256(Guid nodeId) =>
        nodeFingerprints.TryGetValue(nodeId, out var value)
            ? value
            : throw new InvalidDataException("Movable node is not in the mounted graph.");

    /// <summary>
    /// states is only ever replaced as a whole frozen dictionary, so the caller keeps a consistent
    /// set of rows even after later ticks.
    /// </summary>
    internal IReadOnlyDictionary<Guid, SignalEvaluationState> Snapshot()
    {
        lock (gate) return states;
    }

    private readonly object aspectGate = new();
    private SignalAspectInputSnapshot aspectInputs = SignalAspectInputSnapshot.Empty;
    private readonly Dictionary<Guid, ImmutableArray<SignalAspectDefinition>> aspectChoices = new();
    private IReadOnlyDictionary<Guid, SignalRoutePhase> lastRoutePhases =
        FrozenDictionary<Guid, SignalRoutePhase>.Empty;
    private readonly ConcurrentDictionary<(Guid Entrance, Guid Assigned), FrozenSet<Guid>> approachBlocks = new();

    /// <summary>
    /// Returns the evaluation for the context's tick. Calling it again with the same tick gives
    /// back the stored result, provided the evidence has not changed.
    /// </summary>
    internal SignalEvaluationTick Tick(
        SimulationTickContext context,
        SignalPhaseEvidence evidence)
    {
        context.ThrowIfSchedulingStale();
        // The context must be for this scope, carry a tick sequence and advance by exactly
        // FixedStepClock.Period. The evidence must match the scope, the runtime epoch and that
        // same tick.
        if (context.ExecutionScope != scope ||
            context.TickSequence is not { } tick || context.Delta != FixedStepClock.Period ||
            evidence.Scope != scope || evidence.RuntimeEpoch != RuntimeEpoch ||
            evidence.TickSequence != tick)
            throw new InvalidDataException("Signal evidence does not belong to this runtime phase.");
        lock (gate)
        {
            RequireNativeContext(evidence.NativeDirections, evidence.Interlocking);
            SignalEvaluationTick? historical = lastTick;
            // A repeated tick may not change the native direction context or the interlocking
            // snapshot's identity. Source, issuer and approaches are compared by reference and the
            // other fields by value, and any difference throws instead of recalculating.
            if (historical is not null && historical.TickSequence == tick)
            {
                if (!SameNativeContext(historical.NativeDirections, evidence.NativeDirections))
                    throw new InvalidDataException("Repeated signal tick changed native direction.");
                InterlockingRouteSnapshot? was = historical.Interlocking;
                InterlockingRouteSnapshot? now = evidence.Interlocking;
                if ((was is null) != (now is null) ||
                    was is not null && now is not null &&
                    (!ReferenceEquals(was.Source, now.Source) || was.Version != now.Version ||
                     was.RuntimeEpoch != now.RuntimeEpoch || was.LayoutId != now.LayoutId ||
                     was.DispatcherRevision != now.DispatcherRevision ||
                     !ReferenceEquals(was.DispatcherIssuer, now.DispatcherIssuer) ||
                     !ReferenceEquals(was.Approaches, now.Approaches)))
                    throw new InvalidDataException("Repeated signal tick changed interlocking ownership or state.");
                // The repeat still passes through the interlocking source's UseCurrentSnapshot,
                // but the callback only hands back the stored tick.
                return now is not null
                    ? now.Source.UseCurrentSnapshot(now, () => historical)
                    : historical;
            }

            SignalEvaluationTick Calculate()
            {
                // Holds, sensor inputs and occupancy are captured once, so every row of this tick
                // reads the same hold state, readings and blocks.
                SignalHoldSnapshot ownedHolds = Holds.Snapshot();
                SignalFeedbackSnapshot inputSnapshot = CaptureNativeInputs(evidence);
                BlockOccupancySnapshot occupancyProof = occupancy.CaptureForSignals(tick, inputSnapshot);
                SignalAspectInputSnapshot consumedAspects = CaptureAspectInputs();
                List<Guid> droppedManualAspects = [];
                // The stored tick is always older than the requested one here, because a same-tick
                // repeat has already returned. Before the first tick, the constructor's seeded
                // states serve as the previous rows.
                IReadOnlyDictionary<Guid, SignalEvaluationState> previous = historical?.Signals ?? states;
                Dictionary<Guid, SignalEvaluationState> snapshot = CalculateRows(
                    context, evidence, ownedHolds, inputSnapshot, occupancyProof.Contacts,
                    occupancyProof.Blocks, occupancyProof.FreightProtection,
                    occupancyProof.TrackWorkProtection, previous, consumedAspects,
                    droppedManualAspects);
                // Manual aspects a held route took over are removed with this tick's publication.
                DropManualAspects(droppedManualAspects, consumedAspects);
                FrozenDictionary<Guid, SignalEvaluationState> signals = snapshot.ToFrozenDictionary();
                // Changes are listed in key order, each with the state it replaced.
                SignalEvaluationChange[] changes = signals
                    .Where(row => !previous.TryGetValue(row.Key, out var before) || !Same(before, row.Value))
                    .OrderBy(row => row.Key)
                    .Select(row => new SignalEvaluationChange(previous.GetValueOrDefault(row.Key)!, row.Value))
                    .ToArray();
                SignalEvaluationTick value = new(
                    layout.LayoutId, RuntimeEpoch, tick, scope, inputSnapshot.InputEpochs, signals, changes)
                {
                    ManualTurnouts = evidence.ManualTurnouts,
                    Interlocking = evidence.Interlocking,
                    PoweredTurnouts = evidence.PoweredTurnouts,
                    OwnedHolds = ownedHolds,
                    NativeDirections = evidence.NativeDirections,
                    Feedback = inputSnapshot,
                    Occupancy = occupancyProof,
                };
                // The states and the tick are published together, so a repeated tick returns this
                // result and the next tick starts from these rows.
                states = signals;
                lastTick = value;
                // Records each route's phase from this tick's evidence beside the published
                // states.
                lastRoutePhases = evidence.Routes.ToFrozenDictionary(row => row.Key, row => row.Value.Phase);
                return value;
            }

            // With an interlocking snapshot present, the whole calculation runs inside the
            // source's UseCurrentSnapshot callback. Without one, it runs directly.
            return evidence.Interlocking is { } interlocking
                ? interlocking.Source.UseCurrentSnapshot(interlocking, Calculate)
                : Calculate();
        }
    }

    private Dictionary<Guid, SignalEvaluationState> CalculateRows(
        SimulationTickContext context,
        SignalPhaseEvidence evidence,
        SignalHoldSnapshot ownedHolds,
        SignalFeedbackSnapshot inputSnapshot,
        IReadOnlyDictionary<SensorAddress, SensorReading> contacts,
        IReadOnlyDictionary<Guid, BlockOccupancyState> blocks,
        FreightTrackProtection freight,
        TrackWorkTrackProtection trackWork,
        IReadOnlyDictionary<Guid, SignalEvaluationState> historical,
        SignalAspectInputSnapshot aspects,
        ICollection<Guid> droppedManual)
    {
        var previous = FencePrevious(historical, evidence.NativeDirections);
        // A signal counts as held if either the evidence or this engine's own hold snapshot names
        // it.
        FrozenSet<Guid> heldAtStart = evidence.HeldSignals
            .Concat(ownedHolds.HeldSignals)
            .ToFrozenSet();
        ILookup<Guid, SignalHoldClaim> claimsBySignal = ownedHolds.Claims.ToLookup(c => c.SignalNodeId);
        RuleConditionContext ruleContext = CreateRuleContext(
            evidence,
            blocks,
            inputSnapshot,
            contacts,
            previous);
        // With no registry installed, an empty snapshot is used, so BlockEndLockHold never stops a
        // signal.
        BlockEndLockSnapshot locks =
            blockEndLocks?.Snapshot() ?? BlockEndLockSnapshot.Empty;
        Dictionary<Guid, SignalEvaluationState> snapshot = new();
        // Rows are calculated in signal-key order, and each configured binding is looked up again
        // for the current native directions.
        foreach (SignalTopologyBinding configured in bindings.Values.OrderBy(b => b.SignalNodeId))
        {
            SignalTopologyBinding binding =
                BindingFor(configured.SignalNodeId, evidence.NativeDirections);
            // Staleness is checked before every row, so a rescheduled tick aborts partway and
            // publishes nothing.
            context.ThrowIfSchedulingStale();
            SignalEvaluationState calculated = Evaluate(
                binding, evidence, blocks, inputSnapshot, contacts, previous, heldAtStart,
                freight, trackWork);
            SignalEvaluationState ruled = CustomSignalRuleEvaluator.Apply(
                calculated,
                layout.CustomSignalRules.ForSignal(binding.SignalNodeId),
                layout.SignalingSystems.Find(calculated.Indication.SystemCode),
                ruleContext,
                context.CancellationToken);
            // A null result means no stop is needed. Otherwise the row becomes a stop carrying
            // those reasons, combined with the ruled row through Retain.
            var holdReasons = SignalHoldPolicy.StopReasonsAfterRules(
                ruled.HoldReasons,
                evidence.StartupHoldReason,
                heldAtStart.Contains(binding.SignalNodeId));
            if (holdReasons is not null)
                ruled = Retain(Stop(binding, holdReasons, heldAtStart.Contains(binding.SignalNodeId)), ruled);
            // Stops the signal when a withdrawn dispatcher route enters at its mast. It also stops
            // when the route's blocks include a block named by a Block criterion in any of the
            // signal's relations.
            if (evidence.Interlocking is { WithdrawnDispatcherRoutes.Count: > 0 } interlocking &&
                interlocking.WithdrawnDispatcherRoutes.Any(id =>
                    routes[id].EntranceMastId == binding.MastId ||
                    binding.Relations.Any(relation => relation.Criteria.Any(criterion =>
                        criterion.Kind == "Block" && Guid.TryParse(criterion.TargetId, out var blockId)
                        && routes[id].Blocks.Contains(blockId)))))
                ruled = Retain(Stop(binding, ["dispatcher_assignment_changed"], heldAtStart.Contains(binding.SignalNodeId)), ruled);
            // Applies the same mast-or-block test to routes that operating rules restrict, using
            // the reason route_operating_rule_restricted.
            if (evidence.Interlocking is { OperatingRuleRestrictedRoutes.Count: > 0 } operatingRules &&
                operatingRules.OperatingRuleRestrictedRoutes.Any(id =>
                    routes[id].EntranceMastId == binding.MastId ||
                    binding.Relations.Any(relation => relation.Criteria.Any(criterion =>
                        criterion.Kind == "Block" && Guid.TryParse(criterion.TargetId, out var blockId)
                        && routes[id].Blocks.Contains(blockId)))))
                ruled = Retain(Stop(binding, ["route_operating_rule_restricted"], heldAtStart.Contains(binding.SignalNodeId)), ruled);
            ruled = ApplyAspectInputs(
                binding, ruled, aspects, evidence, heldAtStart, blocks, inputSnapshot,
                freight, trackWork, droppedManual);
            // A block-end lock always marks the stop as held. Its reason is put first and
            // duplicate reasons are removed by ordinal comparison.
            if (BlockEndLockHold(binding, locks))
                ruled = Retain(Stop(
                    binding,
                    [.. ruled.HoldReasons.Prepend("signal_block_end_locked").Distinct(StringComparer.Ordinal)],
                    true), ruled);
            snapshot.Add(binding.SignalNodeId, FenceDirection(binding, ruled, evidence.NativeDirections));
        }
        // Runs after every row exists, because a conflict is judged across rows. Each id that
        // FindConflicts returns is stopped with signal_mutual_mast_conflict.
        foreach (Guid winner in SignalMutualExclusion.FindConflicts(snapshot, mastKeys))
            snapshot[winner] = Retain(Stop(
                    bindings[winner],
                    ["signal_mutual_mast_conflict"],
                    heldAtStart.Contains(winner)), snapshot[winner]);
        // Attaches each signal's own hold claims in token order. A signal with no claims gets an
        // empty list, because the lookup returns an empty group.
        foreach (Guid id in bindings.Keys)
            snapshot[id] = snapshot[id] with
            {
                OwnedHolds = claimsBySignal[id].OrderBy(c => c.TokenId).ToArray().AsReadOnly()
            };
        ApplyImportedLiterals(snapshot);
        // Runs last, so each departing signal shows the claiming head's final state. It keeps its
        // own signal id and owned holds, and its selected relation is cleared.
        foreach ((Guid departing, Guid claiming) in mirrors)
            if (snapshot.TryGetValue(departing, out var owner) &&
                snapshot.TryGetValue(claiming, out var head))
                snapshot[departing] = head with
                {
                    Indication = head.Indication with { SignalId = owner.Indication.SignalId },
                    SelectedRelation = null,
                    OwnedHolds = owner.OwnedHolds
                };
        return snapshot;
    }

    /// <summary>
    /// Builds the leaves that custom signal rules query. A turnout reads true for Reverse and false
    /// for Normal, ignoring case, and null for any other position. A signal aspect is read from the
    /// previous rows, not from this tick's. A route counts as locked when RouteClaimPolicy says its
    /// phase locks blocks.
    /// </summary>
    private RuleConditionContext CreateRuleContext(
        SignalPhaseEvidence evidence,
        IReadOnlyDictionary<Guid, BlockOccupancyState> blocks,
        SignalFeedbackSnapshot inputs,
        IReadOnlyDictionary<SensorAddress, SensorReading> contacts,
        IReadOnlyDictionary<Guid, SignalEvaluationState> previous)
    {
        // Each leaf returns null when its device or block state is unknown, so a rule can tell
        // unknown from false. Ids that are not Guids name nothing and read as unknown too.
        return new RuleConditionContext
        {
            IsSensorActive = id =>
            {
                // A sensor id with no contact addresses reads as unknown.
                if (!Guid.TryParse(id, out var guid) || !sensors.TryGetValue(guid, out var addresses)
                    || addresses.IsDefaultOrEmpty)
                    return null;
                // A contact with no reading in the snapshot yields null, which counts as not
                // known.
                var readings = addresses.Select(address => contacts.GetValueOrDefault(address)).ToArray();
                // Any known active contact is active; otherwise every contact must be known.
                if (readings.Any(reading => reading is { Known: true, Active: true })) return true;
                // Example: with two contacts, one known and inactive and the other missing, the
                // result is null. If either contact is known and active, the result is true
                // whatever the other says.
                return readings.All(reading => reading is { Known: true }) ? false : null;
            },
            IsBlockOccupied = id => Guid.TryParse(id, out var guid)
                && blocks.TryGetValue(guid, out var block) && block.Known ? block.Occupied : null,
            IsTurnoutReverse = id => Guid.TryParse(id, out var guid)
                && evidence.Devices.TryGetValue(guid, out var device) && device.Position is { } position
                    ? string.Equals(position, "Reverse", StringComparison.OrdinalIgnoreCase)
                        ? true
                        : string.Equals(position, "Normal", StringComparison.OrdinalIgnoreCase) ? false : null
                    : null,
            SignalAspectCode = id => Guid.TryParse(id, out var guid)
                && previous.TryGetValue(guid, out var state) ? state.Indication.Result.AspectCode : null,
            IsRouteLocked = id => Guid.TryParse(id, out var guid)
                && evidence.Routes.TryGetValue(guid, out var route)
                    ? RouteClaimPolicy.LocksBlocks(route.Phase)
                    : null,
        };
    }
}
