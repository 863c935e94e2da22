/*
 * Bridges the physical world's occupancy, sensor feedback and block-end locks to an automation
 * runtime that is created once and then driven each tick. ObserveAutomation builds a fresh facts
 * object from owner-published facts, sensor readings, block occupancy, claims and manual turnouts,
 * hands it to the runtime to evaluate rules, and feeds the resulting conditions back into the
 * occupancy engine. Command, drain and record entry points let callers act on the runtime under
 * the shared gate. Any state change that must persist increments revision and sets requiresSave.
 * Block-end lock changes follow the same rule and are copied into the saved operational state.
 */
namespace RenvaTor.Runtime.Core;

using NorraTia.Domain.Enums.RenvaTor;
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Stays null until InitializeAutomation runs. Every entry point below then returns
    /// "physical_automation_unavailable", an empty array, null or does nothing.
    /// </summary>
    private NativePhysicalAutomationRuntime? automation;
    /// <summary>
    /// When set, ObserveAutomation copies its turnouts, signals, routes, schedules and train data
    /// into each tick's facts and skips the manual turnout snapshot.
    /// </summary>
    private OrganizationSimulationAutomationFacts? automationOwnerFacts;
    private RuleConditionContext automationConditions = new();
    /// <summary>
    /// The counter in Tick starts at 1 on the first observation and rises by one per observation.
    /// It is separate from the occupancy tick sequence.
    /// </summary>
    private (long Tick, NativeBlockExitVerdicts.Inputs Verdict)? blockExitInputs;
    private NativeBlockExitVerdicts.Publication blockExits = NativeBlockExitVerdicts.Publication.None;
    private readonly BlockEndLockRegistry blockEndLocks = new();

    internal RuleConditionContext CaptureAutomationConditions()
    {
        lock (gate) return automationConditions;
    }

    /// <summary>
    /// Reads without taking the gate. The volatile read returns a whole publication, so readers
    /// never see a half-written one.
    /// </summary>
    internal ImmutableArray<BlockExitObservation> CaptureBlockExits()
    {
        return Volatile.Read(in blockExits).Exits;
    }

    /// <summary>
    /// Stores the reference only. ObserveAutomation copies its entries into a new facts object on
    /// every tick.
    /// </summary>
    internal void PublishAutomationOwnerFacts(OrganizationSimulationAutomationFacts facts)
    {
        lock (gate)
        {
            RequireLive();
            automationOwnerFacts = facts;
        }
    }

    internal ImmutableArray<FeedbackSensorObservation> CaptureFeedbackSensors()
    {
        lock (gate) return FeedbackSensorProjection.Physical(occupancy, CaptureAutomationInputs());
    }

    /// <summary>
    /// Watches the detector address of each hardware binding that targets a sensor or a block, plus
    /// the runtime's control input addresses when it exists. Distinct ensures that an address
    /// shared by both is captured once.
    /// </summary>
    private IReadOnlyDictionary<SensorAddress, SensorReading> CaptureAutomationInputs()
    {
        return feedback.Capture(input.Definition.HardwareBindings
            .Where(static row => row.Target is RuntimeHardwareTarget.Sensor or RuntimeHardwareTarget.Block)
            .Select(static row => row.DetectorAddress())
            .Concat(automation?.ControlInputAddresses.Values ?? [])
            .Distinct());
    }

    /// <summary>
    /// Runs at most once because later calls return early. The history JSON must parse to an
    /// object; otherwise it throws. The lock and shunting callbacks are wired straight after
    /// construction so the runtime can reach back into this world.
    /// </summary>
    private void InitializeAutomation(SimulationExecutionScope execution)
    {
        if (automation is not null) return;
        automation = new(input.Definition, scope.RuntimeId, execution,
                         input.OrganizationId, history,
                         JsonNode.Parse(operationalData) as JsonObject ??
                         throw Invalid("native_physical_history_invalid"), initialOperationsTime,
                         input.Accumulators, input.Episode);
        automation.UseBlockEndLocks(ChangeRuleBlockEndLock);
        automation.UseShuntingSteps(ShuntingStep, ForgetShuntingStep);
    }

    /// <summary>
    /// The order matters here. Owner facts are copied first, then sensors and occupancy facts are
    /// added on top. Claims are unioned into the copied reservations, and manual turnouts fill in
    /// only when the owner has published nothing. The returned tick comes from occupancy applying
    /// the evaluated rule conditions.
    /// </summary>
    private BlockOccupancyTick ObserveAutomation(BlockOccupancyTick tick, DateTimeOffset now)
    {
        if (automation is null) return tick;
        var inputs = CaptureAutomationInputs();
        var logical = new OrganizationSimulationAutomationFacts
        {
            SignalMeta = SignalRuleIdentities.For(input.Definition),
            BlockEndLocks = blockEndLocks.Snapshot()
        };
        if (automationOwnerFacts is { } owner)
        {
            foreach (var pair in owner.Turnouts) logical.Turnouts[pair.Key] = pair.Value;
            foreach (var pair in owner.Signals) logical.Signals[pair.Key] = pair.Value;
            foreach (var pair in owner.SignalAspectNames) logical.SignalAspectNames[pair.Key] = pair.Value;
            foreach (var pair in owner.SignalIndications) logical.SignalIndications[pair.Key] = pair.Value;
            foreach (var pair in owner.Routes) logical.Routes[pair.Key] = pair.Value;
            foreach (var pair in owner.Schedules) logical.Schedules[pair.Key] = pair.Value;
            // Each reservation set is copied because AddOccupantFacts later calls UnionWith on
            // these entries. Without the copy it would change the owner's sets.
            foreach (var pair in owner.BlockReservations)
                logical.BlockReservations[pair.Key] = [.. pair.Value];
            foreach (var pair in owner.TrainTravel) logical.TrainTravel[pair.Key] = pair.Value;
            foreach (var pair in owner.TrainSchedules) logical.TrainSchedules[pair.Key] = pair.Value;
            foreach (var pair in owner.TrainSpeedsKmh) logical.TrainSpeedsKmh[pair.Key] = pair.Value;
            logical.ScheduleRuns.AddRange(owner.ScheduleRuns);
        }
        foreach (var sensor in FeedbackSensorProjection.Physical(occupancy, inputs))
            logical.Sensors[sensor.ElementId] = sensor.Known ? sensor.Active : null;
        AddOccupancyFacts(logical);
        if (automationOwnerFacts is null)
        {
            foreach (var position in ManualTurnouts.Snapshot().Positions.Values)
                logical.Turnouts[position.TurnoutId.ToString()] = (position.Confirmed,
                    position.Position == TurnoutPosition.Reverse);
        }
        // Placements are sorted by train id so the runtime sees the same order every tick,
        // whatever the dictionary order is.
        var placements = trains.Values.OrderBy(static row => row.Placement.TrainId).Select(static row =>
            NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
            {
                ["id"] = NativeRuleExpressionValue.String(row.Placement.TrainId.ToString("D")),
                ["elementId"] = NativeRuleExpressionValue.String(row.Placement.TrainId.ToString("D")),
                ["placed"] = NativeRuleExpressionValue.Boolean(true),
                ["current_block_id"] = NativeRuleExpressionValue.String(row.Placement.CurrentBlockId.ToString("D")),
                ["currentBlock"] = NativeRuleExpressionValue.String(row.Placement.CurrentBlockId.ToString("D"))
            }));
        // Ids with a sensor fact map true/false/null to On/Off/Unknown. Ids without one fall back
        // to the runtime's flagman level. If there is none, the result is Unknown when a marker
        // indicator exists and Missing otherwise.
        markerContacts.Observe(now, id => !logical.Sensors.TryGetValue(id, out var on)
            ? automation.FlagmanLevel(id) is { } known
                ? Reading(known)
                : MarkerIndicatorExists(id)
                    ? NativeMarkerIndicatorLevel.Unknown
                    : NativeMarkerIndicatorLevel.Missing
            : Reading(on),
            logical.VirtualContacts);
        var rule = automation.Evaluate(tick.TickSequence, now, logical, inputs, placements);
        automationConditions = rule;
        blockExitInputs = (
            (blockExitInputs is { } old ? old.Tick : 0) + 1,
            NativeBlockExitVerdicts.Inputs.From(logical));
        // Only changes that the runtime reports mark the world for saving. An evaluation with no
        // change leaves revision untouched.
        if (automation.Changed)
        {
            revision++;
            requiresSave = true;
        }
        return occupancy.ApplyLogical(tick.TickSequence, now, rule, inputs);
    }

    private void AddOccupancyFacts(OrganizationSimulationAutomationFacts facts)
    {
        var (states, claims, _) = occupancy.CaptureStationarySnapshot();
        foreach (var state in states.Values)
            facts.Blocks[state.BlockId] = (state.Known, state.Occupied);
        AddBlockFacts(facts, claims);
    }

    internal OrganizationSimulationAutomationFacts CaptureOccupancyFactsForTests()
    {
        lock (gate)
        {
            RequireLive();
            OrganizationSimulationAutomationFacts result = new();
            AddOccupancyFacts(result);
            return result;
        }
    }

    /// <summary>
    /// The consist map sends each placed train's ConsistId to itself. GroupBy avoids a
    /// duplicate-key failure when two trains share a consist. Protected blocks combine live track
    /// work with the saved set.
    /// </summary>
    private void AddBlockFacts(OrganizationSimulationAutomationFacts facts,
                               IReadOnlyDictionary<Guid, ImmutableArray<string>> claims)
    {
        AddOccupantFacts(facts, claims, trains.Values.GroupBy(static row =>
            row.ConsistId).ToDictionary(static row => row.Key,
            static row => row.Key));
        var positions = trains.Values.OrderBy(static row => row.Placement.TrainId)
            .Select(AutomationTrainPosition).ToArray();
        NativeAutomationBlockFacts.Build(facts, input.Definition, positions,
            trackWork.ProtectedBlockIds.Union(savedProtectedBlockIds));
    }

    /// <summary>
    /// Claim strings that do not parse as Guids, or that are not keys in trainByConsist, are
    /// dropped. For example, claims ["x", g1, g2] with only g1 mapped give occupants [g1]. A block
    /// with no mapped claim is skipped and gets no occupant or reservation entry. Otherwise its
    /// occupants are replaced and its reservations are extended.
    /// </summary>
    internal static void AddOccupantFacts(OrganizationSimulationAutomationFacts facts,
        IReadOnlyDictionary<Guid, ImmutableArray<string>> claims, IReadOnlyDictionary<Guid, Guid> trainByConsist)
    {
        foreach (var pair in claims)
        {
            var trains = pair.Value
                .Select(static consist => Guid.TryParse(consist, out var id) ? id : (Guid?)null)
                .ToImmutableArray();
            var resolved = trains.OfType<Guid>().Select(consist => trainByConsist.TryGetValue(consist, out var train)
                ? train
                : (Guid?)null).OfType<Guid>().ToImmutableArray();
            if (resolved.IsEmpty) continue;
            if (!facts.BlockReservations.TryGetValue(pair.Key, out var reserved))
                facts.BlockReservations[pair.Key] = reserved = [];
            reserved.UnionWith(resolved);
            facts.BlockOccupants[pair.Key] = resolved;
        }
    }

    /// <summary>
    /// Returns null on success or the runtime's failure code. Only success increments the revision.
    /// </summary>
    internal string? CommandControl(Guid controlId, string position)
    {
        lock (gate)
        {
            RequireLive();
            if (automation is null) return "physical_automation_unavailable";
            if (automation.CommandControl(controlId, position) is { } failure) return failure;
            revision++;
            requiresSave = true;
            return null;
        }
    }

    internal string? ResetFlagman(Guid flagmanId)
    {
        lock (gate)
        {
            RequireLive();
            if (automation is null) return "physical_automation_unavailable";
            if (automation.ResetFlagman(flagmanId) is { } failure) return failure;
            revision++;
            requiresSave = true;
            return null;
        }
    }

    /// <summary>
    /// A null request throws before the gate is taken. Unlike the commands above, it does not check
    /// liveness and does not mark the world for saving.
    /// </summary>
    internal string? RequestFunctionMacro(NativeFunctionMacroRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (gate)
            return automation?.StartFunctionMacro(request)
                ?? "physical_automation_unavailable";
    }

    internal string? ReachMarker(Guid markerId, Guid trainId)
    {
        lock (gate) return automation?.StartMarkerReached(markerId, trainId) ?? "physical_automation_unavailable";
    }

    internal ImmutableArray<NativePhysicalAutomationRuntime.ControlOutputRequest> DrainControlOutputs()
    {
        lock (gate)
        {
            RequireLive();
            return automation?.DrainControlOutputs() ?? [];
        }
    }

    internal void RecordControlOutput(Guid controlId, string? refusal)
    {
        lock (gate)
        {
            RequireLive();
            automation?.RecordControlOutput(controlId, refusal);
        }
    }

    /// <summary>
    /// Saving is triggered only when the runtime reports that following the snapshot changed
    /// something.
    /// </summary>
    internal void FollowSignalOutputs(NativeSignalOutputSnapshot snapshot)
    {
        lock (gate)
        {
            RequireLive();
            if (automation?.FollowSignalOutputs(snapshot) == true)
            {
                revision++;
                requiresSave = true;
            }
        }
    }

    internal void RecordLampOutput(Guid controlId, string? refusal)
    {
        lock (gate)
        {
            RequireLive();
            automation?.RecordLampOutput(controlId, refusal);
        }
    }

    internal ImmutableArray<NativePhysicalAutomationActions.Request> DrainAutomationActions()
    {
        lock (gate)
        {
            RequireLive();
            return automation?.Actions.Drain() ?? [];
        }
    }

    /// <summary>
    /// There is no liveness check. Once the world is retired, the result is always empty, even if
    /// the runtime still holds abandoned momentaries.
    /// </summary>
    internal ImmutableArray<NativeMomentaryFunction> DrainAbandonedMomentaries()
    {
        lock (gate) return retired ? [] : automation?.DrainAbandonedMomentaries() ?? [];
    }

    internal ImmutableArray<NativeMomentaryFunction> TakeAutomationMomentaries()
    {
        lock (gate) return automation?.TakeMomentaries() ?? [];
    }

    internal SourceTenureProof? CaptureAutomationRuleLifetime(Guid ruleId)
    {
        lock (gate) { RequireLive(); return automation?.CaptureRuleLifetime(ruleId); }
    }

    internal void MarkAutomationActionIssued(NativePhysicalAutomationActions.Request request)
    {
        lock (gate)
        {
            RequireLive();
            automation?.Actions.MarkIssued(request);
        }
    }

    internal void CompleteAutomationAction(
        NativePhysicalAutomationActions.Request request,
        NativeAutomationRuleActionOutcome outcome)
    {
        lock (gate)
        {
            RequireLive();
            // The world is marked for saving only when Complete returns true.
            if (automation?.Actions.Complete(request, outcome) == true)
            {
                revision++;
                requiresSave = true;
            }
        }
    }

    internal RuleAutomationSnapshot? CapturePhysicalAutomation(long tick)
    {
        lock (gate) { RequireLive(); return automation?.CaptureForRules(tick, CaptureAutomationInputs()); }
    }

    private static NativeMarkerIndicatorLevel Reading(bool? level)
        => level is null ? NativeMarkerIndicatorLevel.Unknown
           : level.Value ? NativeMarkerIndicatorLevel.On
           : NativeMarkerIndicatorLevel.Off;

    internal BlockEndLockRegistry BlockEndLocks => blockEndLocks;

    private void RestoreBlockEndLocks(SavedOperationalState? saved)
    {
        blockEndLocks.Restore(SavedBlockEndLockState.Restore(saved?.BlockEndLocks ?? []));
    }

    /// <summary>
    /// changed stays false unless the registry reports a change. Unlocking skips the layout slot
    /// check and always returns null. Locking first asks the layout whether the slot is allowed,
    /// turns empty name and reason into null, and cuts the time to whole milliseconds, so .1234567
    /// s becomes .123 s. It then returns any refusal from the registry.
    /// </summary>
    internal string? ChangeBlockEndLock(
        BlockEndSlot slot, bool locking, string source,
        Guid? whoId, string? whoName, string? reason,
        DateTimeOffset now, out bool changed)
    {
        changed = false;
        lock (gate)
        {
            RequireLive();
            if (!locking)
            {
                changed = blockEndLocks.Unlock(slot);
                if (changed) { revision++; requiresSave = true; }
                return null;
            }
            if (BlockEndLockLayout.For(input.Definition).SlotRefusal(slot) is { } refusal)
                return refusal;
            BlockEndLock identity = new(
                slot, source, whoId,
                string.IsNullOrEmpty(whoName) ? null : whoName,
                string.IsNullOrEmpty(reason) ? null : reason,
                DateTimeOffset.FromUnixTimeMilliseconds(now.ToUnixTimeMilliseconds()));
            if (blockEndLocks.Lock(identity, out changed) is { } queueRefusal)
                return queueRefusal;
            if (changed) { revision++; requiresSave = true; }
            return null;
        }
    }

    /// <summary>
    /// Checks the current lock snapshot without taking the gate.
    /// </summary>
    internal string? BlockEndLockRefusal(IEnumerable<BlockEndSlot> slots)
        => BlockEndLockLayout.Refusal(blockEndLocks.Snapshot(), slots);

    /// <summary>
    /// Turns a leg into slots from its origin block and, for each span, its edge and direction.
    /// </summary>
    internal ImmutableArray<BlockEndSlot> LegSlots(NativePhysicalScheduleLeg leg)
        => BlockEndLockLayout.For(input.Definition).TravelSlots(
            leg.OriginBlockId,
            leg.Spans.Select(static span => (span.EdgeId, span.AlongEdge)));

    internal ImmutableArray<BlockEndLockObservation> CaptureBlockEndLockRows()
        => BlockEndLockLayout.For(input.Definition).Rows(blockEndLocks.Snapshot());

    /// <summary>
    /// Writes the current lock snapshot into the saved state. It returns the snapshot's revision
    /// through lockRevision, so the caller knows which lock revision the saved state holds.
    /// </summary>
    private SavedOperationalState WithBlockEndLocks(SavedOperationalState state,
        out long lockRevision)
    {
        BlockEndLockSnapshot snapshot = blockEndLocks.Snapshot();
        lockRevision = snapshot.Revision;
        return state with
        {
            BlockEndLocks = SavedBlockEndLockState.Capture(snapshot)
        };
    }
}
