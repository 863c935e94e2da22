/*
 * Answers lap-position queries, switches locomotive functions and macros, reports dispatch
 * turnouts and drives mechanic state for the simulated trains, with each internal entry point
 * taking the shared gate lock before it reads or writes trains, edges, turnouts or the function
 * tables. Function requests go through FunctionTarget, which maps an id to a train and its ordered
 * power units; an id that no train owns falls back to LooseFunction and the looseFunctions table.
 * Function state is held as bools in three tables: each train's Functions, macroFunctions and
 * looseFunctions. Mechanic commands are proposed, credited and only then committed, after which
 * ApplyMechanicHolds stops trains or releases them.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Returns the train's current block and, when that block is the one asked about or none is
    /// named, the edge by which the train entered it. An unknown train, an empty footprint or an
    /// empty current block gives (Guid.Empty, null).
    /// </summary>
    internal NativeSimulationLapPosition LapPosition(
        Guid trainId,
        Guid? lapBlockId = null)
    {
        lock (gate)
        {
            if (
                !trains.TryGetValue(trainId, out var train) ||
                train.Footprint.Count == 0 ||
                train.CurrentBlockId == Guid.Empty)
            {
                return new NativeSimulationLapPosition(
                    Guid.Empty,
                    null);
            }
            var block = train.CurrentBlockId;
            // If the caller names a different block, the entry edge is left null and no footprint
            // search is done.
            var entry = lapBlockId is null || lapBlockId == block
                ? EntryEdgeLocked(train, block)
                : null;
            return new NativeSimulationLapPosition(block, entry);
        }
    }

    /// <summary>
    /// Caller must hold gate and pass a train with a non-empty footprint, because the fallback
    /// below indexes Footprint[^1]. The method searches the footprint from its last allocation back
    /// to its first for an edge whose travel direction leads into the block.
    /// </summary>
    private Guid? EntryEdgeLocked(
        Train train,
        Guid block)
    {
        for (var index = train.Footprint.Count - 1;
            index >= 0;
            index -= 1)
        {
            var allocation = train.Footprint[index];
            // If any allocation's edge is missing from the edge map, the search stops with null
            // and does not go on to the remaining allocations.
            if (!edges.TryGetValue(allocation.EdgeId, out var retainedEdge))
            {
                return null;
            }
            // Allocations whose span is within Epsilon give no direction of travel, so they are
            // skipped.
            if (
                Math.Abs(allocation.ToMm - allocation.FromMm) <= Epsilon)
            {
                continue;
            }
            // Travel from FromMm toward a larger ToMm runs source to target, so the target node is
            // the one entered. For example, FromMm 100 and ToMm 400 on edge S→T means T was
            // entered.
            var entered = allocation.ToMm > allocation.FromMm
                ? retainedEdge.TargetNodeId
                : retainedEdge.SourceNodeId;
            if (entered == block)
            {
                return retainedEdge.Id;
            }
        }

        // No allocation led into the block, so the method checks whether the last allocation's
        // edge left that block. It applies the opposite direction rule and takes the source node
        // when ToMm is greater than FromMm.
        var head = train.Footprint[^1];
        if (!edges.TryGetValue(head.EdgeId, out var headEdge))
        {
            return null;
        }
        var exited = head.ToMm > head.FromMm
            ? headEdge.SourceNodeId
            : headEdge.TargetNodeId;
        if (
            exited != block ||
            !adjacency.TryGetValue(block, out var turns))
        {
            return null;
        }
        // The entry edge is inferred only when the block has exactly one adjacent edge other than
        // the one being left. With zero or two or more such edges, the result is null.
        var candidates = turns
            .Where(edge => edge.Id != headEdge.Id)
            .ToArray();
        return candidates.Length == 1 ? candidates[0].Id : null;
    }

    /// <summary>
    /// Sets one function or macro on a train's power units, or on a loose decoder when no train
    /// owns the target. A single desired value is worked out from the first toggled target and then
    /// written to every resolved target.
    /// </summary>
    internal NativeLocoFunctionChange SetLocoFunction(
        NativeAutomationRuleAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (gate)
        {
            var (train, targets) = FunctionTarget(action.TargetId);
            if (train is null || targets.IsDefaultOrEmpty)
            {
                return LooseFunction(action);
            }
            // This is non-empty only when the action named the consist itself rather than one of
            // its locomotives.
            var matchesLocomotive = train.Id == action.TargetId
                ? train.Id
                : Guid.Empty;
            var resolved = NativeLocoFunctionResolution.Targets(
                definition.Roster,
                matchesLocomotive,
                targets,
                action,
                SimulatedFunctionRoutes,
                // Simulated power units carry no distributed-power flag.
                ImmutableArray<int>.Empty);
            if (resolved.Refusal is { } failure)
            {
                return new NativeLocoFunctionChange(false, failure);
            }
            if (resolved.NoChange is { } noChange)
            {
                NativeLocoFunctionResolution.TraceNoChange(
                    resolved,
                    action);
                return new NativeLocoFunctionChange(false, null)
                {
                    NoChange = noChange
                };
            }
            var first = resolved.Toggled;
            // Toggle and similar modes read the current state of the first toggled target only. If
            // the lead is on and a trailing unit is off, a toggle sets both to off. A state that
            // has never been set reads as false here.
            var command = NativeLocoFunctionResolution.Requested(
                action.LocoFunctionMode,
                first.Macro is null
                    ? train.Functions.GetValueOrDefault(
                        (first.Locomotive, first.Number))
                    : macroFunctions.GetValueOrDefault(
                        new NativeFunctionMacroRequest(
                            first.Locomotive,
                            first.Macro,
                            true)
                        .StateKey));
            if (command.Refusal is { } refusal)
            {
                return new NativeLocoFunctionChange(false, refusal);
            }
            var desired = command.Value;
            var changed = false;
            var macros = ImmutableArray.CreateBuilder<
                NativeFunctionMacroRequest>();
            foreach (var target in resolved.Targets)
            {
                if (target.Macro is { } macro)
                {
                    var request = new NativeFunctionMacroRequest(
                        target.Locomotive,
                        macro,
                        desired);
                    // The table is written even when the value is unchanged. changed becomes true
                    // if at least one target actually flips.
                    changed |= macroFunctions.GetValueOrDefault(
                        request.StateKey) != desired;
                    macroFunctions[request.StateKey] = desired;
                    macros.Add(request);
                    continue;
                }
                var state = (target.Locomotive, target.Number);
                changed |= train.Functions.GetValueOrDefault(state) != desired;
                train.Functions[state] = desired;
            }
            // FunctionView is rebuilt only when a per-train function actually changed. Macro-only
            // changes do not rebuild it.
            if (changed)
            {
                train.FunctionView = CaptureFunctions(train);
            }
            return new NativeLocoFunctionChange(changed, null)
            {
                FunctionMacros = macros.ToImmutable()
            };
        }
    }

    /// <summary>
    /// Handles a target that is not the consist id or locomotive of any train. The target must be a
    /// decoder in the roster's catalog, and its state is kept in macroFunctions or looseFunctions
    /// keyed by that decoder id.
    /// </summary>
    private NativeLocoFunctionChange LooseFunction(
        NativeAutomationRuleAction action)
    {
        if (
            action.TargetId == Guid.Empty ||
            !definition.Roster.DecoderCatalog.TryGet(
                action.TargetId,
                out var decoder))
        {
            return new NativeLocoFunctionChange(
                false,
                "automation_loco_function_target_unknown");
        }
        var resolved = NativeLocoFunctionResolution.ResolveFunction(
            definition.Roster.DecoderCatalog,
            action.TargetId,
            action);
        // An ambiguous function name is reported as a traced no-change, not as a refusal, so the
        // caller gets no failure reason.
        if (resolved.Refusal == "automation_loco_function_name_ambiguous")
        {
            NativeLocoFunctionResolution.TraceNoChange(
                NativeLocoFunctionTargets.Nothing(resolved.Refusal),
                action);
            return new NativeLocoFunctionChange(false, null)
            {
                NoChange = resolved.Refusal
            };
        }
        if (resolved.Refusal is { } failure)
        {
            return new NativeLocoFunctionChange(false, failure);
        }
        if (resolved.Macro is { } macro)
        {
            var macroState = new NativeFunctionMacroRequest(
                action.TargetId,
                macro,
                true).StateKey;
            var macroCommand = NativeLocoFunctionResolution.Requested(
                action.LocoFunctionMode,
                macroFunctions.TryGetValue(macroState, out var currentMacroState)
                    ? currentMacroState
                    : null);
            if (macroCommand.Refusal is { } macroRefusal)
            {
                return new NativeLocoFunctionChange(false, macroRefusal);
            }
            var desiredMacroState = macroCommand.Value;
            var macroRequest = new NativeFunctionMacroRequest(
                action.TargetId,
                macro,
                desiredMacroState);
            var macroChanged = macroFunctions.GetValueOrDefault(macroState)
                != desiredMacroState;
            macroFunctions[macroState] = desiredMacroState;
            return new NativeLocoFunctionChange(macroChanged, null)
            {
                FunctionMacros = ImmutableArray.Create(macroRequest)
            };
        }
        var function = (action.TargetId, resolved.Number);
        var command = NativeLocoFunctionResolution.Requested(
            action.LocoFunctionMode,
            looseFunctions.TryGetValue(
                function,
                out var current)
                ? current
                : null);
        if (command.Refusal is { } refusal)
        {
            return new NativeLocoFunctionChange(false, refusal);
        }
        var desired = command.Value;
        var changedFunction =
            looseFunctions.GetValueOrDefault(function) != desired;
        looseFunctions[function] = desired;
        return new NativeLocoFunctionChange(changedFunction, null);
    }

    /// <summary>
    /// Returns a sorted copy taken under the lock, so later changes to the table do not show in the
    /// result.
    /// </summary>
    internal ImmutableSortedDictionary<
        (Guid Locomotive, string Macro),
        bool> CaptureMacroFunctions()
    {
        lock (gate)
        {
            return macroFunctions.ToImmutableSortedDictionary();
        }
    }

    /// <summary>
    /// Forces every listed function or macro to one explicit value without any mode resolution.
    /// Each train's view is refreshed once at the end, however many of its functions were changed.
    /// </summary>
    internal NativeLocoFunctionChange SetLocoFunctionOnAll(
        ImmutableArray<NativeLocoFunctionVehicle> targets,
        bool on)
    {
        lock (gate)
        {
            var changed = false;
            var changedTrains = new HashSet<Train>();
            var macros = ImmutableArray.CreateBuilder<
                NativeFunctionMacroRequest>();
            foreach (var target in targets)
            {
                if (target.Macro is { } macro)
                {
                    var request = new NativeFunctionMacroRequest(
                        target.VehicleId,
                        macro,
                        on);
                    changed |= macroFunctions.GetValueOrDefault(
                        request.StateKey) != on;
                    macroFunctions[request.StateKey] = on;
                    macros.Add(request);
                    continue;
                }
                var function = (Locomotive: target.VehicleId, target.Number);
                // A vehicle can match as lead locomotive, power unit or any equipment item. If
                // several trains carry it, the train with the lowest Id is taken so the result is
                // the same on every run.
                var owner = trains.Values
                    .OrderBy(row => row.Id)
                    .FirstOrDefault(row =>
                        row.LocomotiveId == target.VehicleId ||
                        row.PowerUnits.Any(unit =>
                            unit.Id == target.VehicleId) ||
                        row.Equipment.Any(item =>
                            item.RollingStockId == target.VehicleId));
                // Vehicles no train carries are stored as loose functions, the same table
                // LooseFunction uses.
                if (owner is null)
                {
                    changed |= looseFunctions.GetValueOrDefault(function) != on;
                    looseFunctions[function] = on;
                    continue;
                }
                if (owner.Functions.GetValueOrDefault(function) != on)
                {
                    changed = true;
                    changedTrains.Add(owner);
                }
                owner.Functions[function] = on;
            }
            // Only trains with at least one real change get their view rebuilt, and each one is
            // rebuilt only once because the set removes duplicates.
            foreach (var owner in changedTrains)
            {
                owner.FunctionView = CaptureFunctions(owner);
            }
            return new NativeLocoFunctionChange(changed, null)
            {
                FunctionMacros = macros.ToImmutable()
            };
        }
    }

    internal ImmutableSortedDictionary<(Guid Locomotive, int Number), bool>
        CaptureLooseFunctions()
    {
        lock (gate)
        {
            return looseFunctions.ToImmutableSortedDictionary();
        }
    }

    /// <summary>
    /// Caller must hold gate. A train id yields the lead locomotive first, then the other power
    /// units that appear as locomotives in its equipment, in equipment order. A locomotive id
    /// yields its train and just that id.
    /// </summary>
    private (Train? Train, ImmutableArray<Guid> Targets) FunctionTarget(
        Guid target)
    {
        // A consist id wins over a locomotive id.
        if (trains.TryGetValue(target, out var selected))
        {
            // The lead is the train's LocomotiveId, or else its first power unit. With neither,
            // the empty target list sends the caller to LooseFunction.
            var lead = selected.LocomotiveId != Guid.Empty
                ? selected.LocomotiveId
                : selected.PowerUnits.IsDefaultOrEmpty
                    ? Guid.Empty
                    : selected.PowerUnits[0].Id;
            if (lead == Guid.Empty)
            {
                return (selected, ImmutableArray<Guid>.Empty);
            }
            // Maps each locomotive's rolling stock id to its first position in Equipment. GroupBy
            // keeps a repeated id from breaking ToDictionary.
            var places = selected.Equipment
                .Select((unit, index) => (unit, index))
                .Where(row => row.unit.IsLocomotive)
                .GroupBy(row => row.unit.RollingStockId)
                .ToDictionary(
                    group => group.Key,
                    group => group.First().index);
            // With Equipment [A, car, B, C], PowerUnits [C, A, B] and lead A, the result is [A, B,
            // C]. Power units that are missing from the equipment list are left out.
            return (
                selected,
                [
                    lead,
                    .. selected.PowerUnits
                        .Select(unit => unit.Id)
                        .Where(id => id != lead && places.ContainsKey(id))
                        .OrderBy(id => places[id])
                ]);
        }
        // Trains are scanned in Id order so a locomotive listed in several trains always resolves
        // to the same one.
        foreach (var train in trains.Values.OrderBy(row => row.Id))
        {
            if (
                train.LocomotiveId != target &&
                !train.PowerUnits.Any(unit => unit.Id == target))
            {
                continue;
            }
            return (train, [target]);
        }
        return (null, ImmutableArray<Guid>.Empty);
    }

    /// <summary>
    /// Groups a train's (locomotive, address) function states per locomotive, sorted by address, so
    /// the result can be published as FunctionView.
    /// </summary>
    private static ImmutableDictionary<Guid, ImmutableSortedDictionary<int, bool>>
        CaptureFunctions(Train train) =>
        train.Functions.Count == 0
            ? ImmutableDictionary<
                Guid,
                ImmutableSortedDictionary<int, bool>>.Empty
            : train.Functions
                .GroupBy(pair => pair.Key.LocomotiveId)
                .ToImmutableDictionary(
                    group => group.Key,
                    group => group.ToImmutableSortedDictionary(
                        pair => pair.Key.Address,
                        pair => pair.Value));

    /// <summary>
    /// Attests a dispatcher's turnout report through the manual turnout runtime while gate is held.
    /// It refuses while another report is being committed, while dispatch movement is held, or when
    /// the turnout cannot be set.
    /// </summary>
    internal ManualTurnoutResult ReportDispatchTurnout(
        TurnoutIdentity id,
        TurnoutPosition position,
        ManualTurnoutRuntime points,
        Guid epoch,
        ManualSwitchActor actor,
        Guid? requestId,
        ManualSwitchRequest historicalDirection,
        Action committed)
    {
        // Refusals of a dispatch report carry the report's actor, turnout and position.
        ManualTurnoutResult Refused(string reason) => new(false, reason, actor, id, position);
        lock (gate)
        {
            // Because gate is held, only a nested report made during the attestation below can
            // find this flag set.
            if (committingDispatchPoint)
            {
                return Refused("simulation_dispatch_changing");
            }
            if (dispatchMovement?.HoldReason is { } reason)
            {
                return Refused(reason);
            }
            if (
                CanSetDispatchTurnout(id) is { } refusal)
            {
                return Refused(refusal);
            }
            // The position read before attestation is what the second callback writes back to the
            // turnout table.
            var previous = turnouts[id];
            committingDispatchPoint = true;
            try
            {
                return points.AttestNativePoint(
                    epoch,
                    id,
                    position,
                    actor,
                    requestId,
                    historicalDirection,
                    () =>
                    {
                        committed();
                        return null;
                    },
                    () => turnouts[id] = previous);
            }
            finally
            {
                // The flag is cleared even if attestation throws, so later reports are not refused
                // for good.
                committingDispatchPoint = false;
            }
        }
    }


    internal NativeSimulationMechanicState CaptureMechanicState()
    {
        lock (gate)
        {
            return mechanicOwner.State;
        }
    }

    internal void ReleaseMechanicAssignments()
    {
        lock (gate)
        {
            mechanicOwner.ReleaseAssignments();
        }
    }

    /// <summary>
    /// Returns null for an unknown train. Otherwise the snapshot gets the first movement refusal,
    /// checking the train's own refusals before the hostler one, along with the locomotives'
    /// mechanic speed limit.
    /// </summary>
    internal SimulationMechanicSnapshot? CaptureMechanic(
        Guid sessionId,
        Guid trainId,
        long savedRevision,
        Guid operatorId)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train))
            {
                return null;
            }
            return mechanicOwner.Capture(
                sessionId,
                trainId,
                savedRevision,
                operatorId,
                MechanicContext(train),
                MechanicUnitStopped,
                TrainMovementRefusal(train) ??
                    HostlerMovementRefusal(train),
                MechanicSpeedLimit(train));
        }
    }

    /// <summary>
    /// Returns null on success or a refusal code. Nothing is committed unless the proposal, the
    /// event and the usage credit all succeed, so a credit refusal leaves mechanic state unchanged.
    /// </summary>
    internal string? ChangeMechanic(
        SimulationMechanicCommand command,
        Guid operatorId)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(command.TrainId, out var train))
            {
                return "simulation_train_unknown";
            }
            var refusal = mechanicOwner.ProposeChange(
                command,
                operatorId,
                train.Equipment,
                tickSequence,
                MechanicUnitStopped,
                out var prepared,
                out var trainEvent);
            // A proposal without a refusal that still lacks a prepared change or event is reported
            // with the generic invalid code.
            if (
                refusal is not null ||
                prepared is null ||
                trainEvent is null)
            {
                return refusal ??
                    "simulation_mechanic_command_invalid";
            }
            var credit = PrepareUsageMaintenanceCredit(
                prepared,
                trainEvent,
                out var creditedUsage);
            if (credit is not null)
            {
                return credit;
            }
            mechanicOwner.CommitChange(prepared, command, operatorId);
            if (creditedUsage is not null)
            {
                SetUsageState(creditedUsage);
            }
            // The new mechanic state can start or lift holds on any train, not only the one
            // commanded.
            ApplyMechanicHolds();
            return null;
        }
    }

    private NativeMechanicTrainContext MechanicContext(Train train) =>
        new(train.Id, train.Equipment);

    /// <summary>
    /// Restores mechanic state against the roster inventory keyed by unit id; duplicate inventory
    /// ids make ToDictionary throw. Holds are then reapplied to match the restored state.
    /// </summary>
    private NativeSimulationMechanicState RestoreMechanic(
        NativeSimulationMechanicState restored)
    {
        mechanicOwner.Restore(
            restored,
            definition.Roster.Inventory.ToDictionary(
                unit => unit.Id));
        ApplyMechanicHolds();
        return mechanicOwner.State;
    }

    /// <summary>
    /// True when every train carrying the unit has both requested and effective step at most 1. It
    /// is also true when no train carries the unit.
    /// </summary>
    private bool MechanicUnitStopped(Guid unitId) =>
        trains.Values
            .Where(train => train.Equipment.Any(unit =>
                unit.RollingStockId == unitId))
            .All(train =>
                train.RequestedStep <= 1 &&
                train.EffectiveStep <= 1);

    /// <summary>
    /// A mechanic refusal stops the train and overwrites any hold reason it had. Otherwise only
    /// holds whose reason starts with the mechanic prefix are cleared, so holds from other causes
    /// stay in place.
    /// </summary>
    private void ApplyMechanicHolds()
    {
        foreach (var train in trains.Values)
        {
            if (MechanicMovementRefusal(train) is { } refusal)
            {
                train.RequestedStep = train.EffectiveStep = 0;
                train.HoldReason = refusal;
                continue;
            }
            if (train.HoldReason?.StartsWith(
                    "simulation_mechanic_",
                    StringComparison.Ordinal) == true)
            {
                train.HoldReason = null;
            }
        }
    }

    /// <summary>
    /// Returns the first refusal found, checked in this order: ground, inspection, mechanic,
    /// passenger.
    /// </summary>
    private string? TrainMovementRefusal(Train train) =>
        GroundMovementRefusal(train) ??
        InspectionMovementRefusal(train) ??
        MechanicMovementRefusal(train) ??
        PassengerMovementRefusal(train);

    /// <summary>
    /// Only locomotive units in the equipment are checked against mechanic assignments.
    /// </summary>
    private string? MechanicMovementRefusal(Train train) =>
        mechanicOwner.MovementRefusal(
            train.Equipment
                .Where(unit => unit.IsLocomotive)
                .Select(unit => unit.RollingStockId));

    private double? MechanicSpeedLimit(Train train) =>
        mechanicOwner.SpeedLimit(
            train.Equipment
                .Where(unit => unit.IsLocomotive)
                .Select(unit => unit.RollingStockId));
}
