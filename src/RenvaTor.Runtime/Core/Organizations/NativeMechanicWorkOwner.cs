/*
 * Keeps the mechanic work-order state for one layout and re-derives its work, condition and
 * protection views each time a state is applied. Commands take two steps: ProposeChange checks a
 * command against the current revision, the train's equipment, the in-memory assignments and the
 * protections, builds a candidate state with one new event, and validates it; CommitChange then
 * applies that candidate and updates the assignments. Assignments (work order to session and
 * operator) live only in this object, outside the state record, so Apply and Restore leave them
 * unchanged. Capture builds per-train snapshots with allowed actions and refusal reasons, while
 * MovementRefusal and SpeedLimit read the derived views to restrict motion.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed class NativeMechanicWorkOwner
{
    private readonly Guid layoutId;
    /// <summary>
    /// The authoritative record; work, conditions and protections are projections of it and are
    /// only replaced together by Apply.
    /// </summary>
    private NativeSimulationMechanicState state;
    private ImmutableArray<SimulationMechanicWork> work = ImmutableArray<SimulationMechanicWork>.Empty;
    private ImmutableArray<SimulationMechanicCondition> conditions = ImmutableArray<SimulationMechanicCondition>.Empty;
    private ImmutableArray<SimulationMechanicProtection> protections = ImmutableArray<SimulationMechanicProtection>.Empty;
    /// <summary>
    /// Keyed by work order id. Set only when a claim is committed, removed on committed release or
    /// release-to-service, and emptied by ReleaseAssignments.
    /// </summary>
    private readonly Dictionary<Guid, (Guid SessionId, Guid OperatorId)> assignments = new();

    internal NativeMechanicWorkOwner(Guid layoutId)
    {
        this.layoutId = layoutId;
        state = new NativeSimulationMechanicState(
            1,
            layoutId,
            1,
            ImmutableArray<NativeSimulationMechanicWork>.Empty);
        // Runs Project on the empty starting state so the views are derived from state from
        // construction on.
        Apply(state);
    }

    internal NativeSimulationMechanicState State => state;
    internal ImmutableArray<SimulationMechanicWork> Work => work;
    internal ImmutableArray<SimulationMechanicCondition> Conditions => conditions;
    internal ImmutableArray<SimulationMechanicProtection> Protections => protections;

    internal void ReleaseAssignments()
    {
        assignments.Clear();
    }

    internal void Apply(NativeSimulationMechanicState value)
    {
        (ImmutableArray<SimulationMechanicWork> Work,
            ImmutableArray<SimulationMechanicCondition> Conditions,
            ImmutableArray<SimulationMechanicProtection> Protections) projected =
            NativeSimulationMechanicState.Project(value, layoutId);
        // Project runs before any field is assigned, so if it throws, the owner keeps its previous
        // state and views unchanged.
        state = value;
        work = projected.Work;
        conditions = projected.Conditions;
        protections = projected.Protections;
    }

    internal void Restore(
        NativeSimulationMechanicState restored,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        // A null restored state falls back to the same empty state the constructor builds.
        NativeSimulationMechanicState value = restored ?? new NativeSimulationMechanicState(
            1,
            layoutId,
            1,
            ImmutableArray<NativeSimulationMechanicWork>.Empty);
        NativeSimulationMechanicState.Validate(value, layoutId);
        // Every work row must name a rolling stock entry that exists in the inventory and is a
        // locomotive; otherwise this throws before Apply, leaving the current state in place.
        if (value.Work.Any(row => !inventory.TryGetValue(row.LocomotiveId, out var rollingStock) ||
                !rollingStock.IsLocomotive))
        {
            throw new InvalidDataException("simulation_mechanic_locomotive_unknown");
        }
        Apply(value);
    }

    internal SimulationMechanicSnapshot Capture(
        Guid sessionId,
        Guid trainId,
        long savedRevision,
        Guid operatorId,
        NativeMechanicTrainContext selected,
        Func<Guid, bool> unitStopped,
        string movementRefusal,
        double? maximumSpeedMph)
    {
        // A default (uninitialized) ImmutableArray is normalized to Empty so the Any and Where
        // calls below do not throw.
        ImmutableArray<SimulationConductorEquipment> equipment =
            selected.Equipment.IsDefault
                ? ImmutableArray<SimulationConductorEquipment>.Empty
                : selected.Equipment;
        ImmutableArray<SimulationMechanicWork> rows = ImmutableArray.ToImmutableArray(work.Select(row =>
        {
            bool inTrain = equipment.Any(unit =>
                unit.IsLocomotive && unit.RollingStockId == row.LocomotiveId);
            // A binding is shown only when it belongs to the requesting session; a claim held in
            // another session shows as unassigned here.
            Guid? assigned = assignments.TryGetValue(row.WorkOrderId, out var binding) &&
                binding.SessionId == sessionId
                ? binding.OperatorId
                : null;
            // Allowed actions are computed only for rows whose locomotive is in the selected
            // train; other rows get none.
            SimulationMechanicWork projected = row with
            {
                AssignedOperatorId = assigned,
                AllowedActions = inTrain ? Actions(row, sessionId, operatorId, unitStopped) :
                    ImmutableArray<string>.Empty
            };
            // Reasons are tested in order: released gives null; locomotive not in train;
            // protection owned by someone else; not assigned to the caller; still reported;
            // otherwise release to service. Example: an in-train reported row with no protection,
            // assigned to the caller, yields diagnosis_required.
            return projected with
            {
                Reason = row.Status == "released" ? null :
                    inTrain
                        ? protections.Any(flag => flag.WorkOrderId == row.WorkOrderId &&
                            flag.OwnerOperatorId != operatorId)
                            ? "simulation_mechanic_protection_owner_required" :
                            assigned != operatorId ? "simulation_mechanic_assignment_required" :
                            row.Status == "reported" ? "simulation_mechanic_diagnosis_required" :
                            "simulation_mechanic_release_to_service_required"
                        : "simulation_mechanic_locomotive_not_in_train"
            };
        }));
        // Despite the name, this holds every existing condition plus an "unknown" entry for each
        // in-train locomotive that has no condition row yet.
        ImmutableArray<SimulationMechanicCondition> missingConditions = conditions.AddRange(equipment
            .Where(unit => unit.IsLocomotive && !conditions.Any(row =>
                row.LocomotiveId == unit.RollingStockId))
            .Select(unit => new SimulationMechanicCondition(
                unit.RollingStockId,
                "unknown",
                null,
                null,
                null)));
        // An unknown train wins; otherwise the train is ready when at least one of its locomotives
        // has no unreleased work. Example: two locomotives, one with reported work and one free,
        // gives null; a train with no locomotive gives available_locomotive_required.
        string reason = selected.UnresolvedReason == "simulation_train_unknown"
            ? selected.UnresolvedReason
            : equipment.Any(unit => unit.IsLocomotive && !work.Any(row =>
                row.LocomotiveId == unit.RollingStockId && row.Status != "released"))
                ? null
                : "simulation_mechanic_available_locomotive_required";
        // Carries the live revision next to the caller's saved revision; the ready flag is true
        // exactly when no reason was found.
        return new SimulationMechanicSnapshot(
            sessionId,
            trainId,
            state.Revision,
            savedRevision,
            equipment,
            rows,
            missingConditions,
            protections,
            reason is null,
            reason,
            movementRefusal,
            maximumSpeedMph);
    }

    /// <summary>
    /// Changes no field. On success it returns null and fills next and accepted for CommitChange;
    /// on refusal it returns a code and both outputs stay null.
    /// </summary>
    internal string ProposeChange(
        SimulationMechanicCommand command,
        Guid operatorId,
        ImmutableArray<SimulationConductorEquipment> equipment,
        long tick,
        Func<Guid, bool> unitStopped,
        out NativeSimulationMechanicState next,
        out SimulationMechanicEvent accepted)
    {
        next = null;
        accepted = null;
        if (!SimulationMechanicProtocol.ValidCommand(command) ||
            command.Action == "read" ||
            operatorId == Guid.Empty)
        {
            return "simulation_mechanic_command_invalid";
        }
        // Optimistic concurrency: the command must name the current revision, so a command built
        // from an older snapshot is refused.
        if (command.ExpectedRevision != state.Revision)
        {
            return "simulation_mechanic_revision_changed";
        }
        ImmutableArray<SimulationConductorEquipment> trainEquipment = equipment.IsDefault
            ? ImmutableArray<SimulationConductorEquipment>.Empty
            : equipment;
        SimulationMechanicWork current = work.SingleOrDefault(row =>
            row.WorkOrderId == command.WorkOrderId);
        long generation;
        NativeSimulationMechanicState projected;
        // A new order needs an unused work order id, a locomotive in the train, and no unreleased
        // work on that locomotive; its events start at generation 0.
        if (command.Action == "create")
        {
            if (current is not null)
            {
                return "simulation_mechanic_work_exists";
            }
            if (!trainEquipment.Any(unit =>
                unit.IsLocomotive && unit.RollingStockId == command.LocomotiveId))
            {
                return "simulation_mechanic_locomotive_not_in_train";
            }
            if (work.Any(row => row.LocomotiveId == command.LocomotiveId &&
                row.Status != "released"))
            {
                return "simulation_mechanic_work_active";
            }
            generation = 0;
            projected = state with
            {
                Revision = state.Revision + 1,
                Work = state.Work.Add(new NativeSimulationMechanicWork(
                    command.WorkOrderId!.Value,
                    command.LocomotiveId!.Value,
                    command.WorkKind,
                    command.SystemArea,
                    [Event(command, operatorId, generation, tick)]))
            };
        }
        else
        {
            if (current is null)
            {
                return "simulation_mechanic_work_unknown";
            }
            if (!trainEquipment.Any(unit =>
                unit.IsLocomotive && unit.RollingStockId == current.LocomotiveId))
            {
                return "simulation_mechanic_locomotive_not_in_train";
            }
            // The generation check runs before the released check, so a stale command on a
            // released order reports assignment_changed.
            if (command.AssignmentGeneration != current.AssignmentGeneration)
            {
                return "simulation_mechanic_assignment_changed";
            }
            if (current.Status == "released")
            {
                return "simulation_mechanic_work_released";
            }
            generation = current.AssignmentGeneration;
            SimulationMechanicProtection flag = protections.SingleOrDefault(row =>
                row.WorkOrderId == current.WorkOrderId);
            bool assigned = assignments.TryGetValue(current.WorkOrderId, out var binding) &&
                binding.SessionId == command.SessionId &&
                binding.OperatorId == operatorId;
            // Release-protection is handled in this branch, so it skips the assignment check
            // below; only ownership of the flag matters.
            if (command.Action == "release-protection")
            {
                if (flag is null)
                {
                    return "simulation_mechanic_protection_required";
                }
                if (flag.OwnerOperatorId != operatorId)
                {
                    return "simulation_mechanic_protection_owner_required";
                }
            }
            else if (command.Action == "claim")
            {
                // Any binding blocks a claim, including one held in another session; the
                // generation is bumped so the claim event carries the new value.
                if (assignments.ContainsKey(current.WorkOrderId))
                {
                    return "simulation_mechanic_already_assigned";
                }
                generation++;
            }
            else if (!assigned)
            {
                return "simulation_mechanic_assignment_required";
            }
            // Claim, release and release-protection are allowed while the locomotive moves; every
            // other action needs it stopped.
            if (command.Action is not ("claim" or "release" or "release-protection") &&
                !unitStopped(current.LocomotiveId))
            {
                return "train_must_be_stopped";
            }
            if (command.Action == "protect" && flag is not null)
            {
                return "simulation_mechanic_already_protected";
            }
            // Diagnose, record-repair and test need a protection owned by the caller; repair and
            // test also need the order to be past the reported status.
            if (command.Action is "diagnose" or "record-repair" or "test")
            {
                if (flag is null)
                {
                    return "simulation_mechanic_protection_required";
                }
                if (flag.OwnerOperatorId != operatorId)
                {
                    return "simulation_mechanic_protection_owner_required";
                }
                if (command.Action != "diagnose" &&
                    current.Status == "reported")
                {
                    return "simulation_mechanic_diagnosis_required";
                }
            }
            // Release to service needs a passed test and the protection already released.
            if (command.Action == "release-to-service")
            {
                if (current.Status != "test-passed")
                {
                    return "simulation_mechanic_passed_test_required";
                }
                if (flag is not null)
                {
                    return "simulation_mechanic_release_protection_required";
                }
            }
            // The raw state row is located by work order id so only that order's event list is
            // replaced.
            int index = state.Work.IndexOf(state.Work.Single(row =>
                row.WorkOrderId == current.WorkOrderId));
            projected = state with
            {
                Revision = state.Revision + 1,
                Work = state.Work.SetItem(index, state.Work[index] with
                {
                    Events = state.Work[index].Events.Add(Event(
                        command, operatorId, generation, tick))
                })
            };
        }
        // Validate is the final gate; its InvalidDataException message becomes the refusal code,
        // and any other exception propagates.
        try
        {
            NativeSimulationMechanicState.Validate(projected, layoutId);
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }
        next = projected;
        NativeSimulationMechanicWork row = projected.Work.Single(row =>
            row.WorkOrderId == command.WorkOrderId!.Value);
        // The last event of the touched row is the one just appended above.
        accepted = row.Events[^1];
        return null;
    }

    /// <summary>
    /// Expects the next state ProposeChange returned for this same command; the revision is not
    /// checked again here.
    /// </summary>
    internal void CommitChange(
        NativeSimulationMechanicState next,
        SimulationMechanicCommand command,
        Guid operatorId)
    {
        Apply(next);
        // Claim binds the order to the command's session and operator; release and
        // release-to-service unbind it; all other actions leave bindings as they are.
        if (command.Action == "claim")
        {
            assignments[command.WorkOrderId!.Value] = (command.SessionId, operatorId);
        }
        else if (command.Action is "release" or "release-to-service")
        {
            assignments.Remove(command.WorkOrderId!.Value);
        }
    }

    /// <summary>
    /// Protection on any listed locomotive is reported ahead of a held condition.
    /// </summary>
    internal string MovementRefusal(IEnumerable<Guid> locomotiveIds)
    {
        HashSet<Guid> ids = locomotiveIds.ToHashSet();
        if (protections.Any(flag => ids.Contains(flag.LocomotiveId)))
        {
            return "simulation_mechanic_protection";
        }
        return conditions.Any(condition =>
            ids.Contains(condition.LocomotiveId) &&
            condition.Status == "held")
            ? "simulation_mechanic_held"
            : null;
    }

    /// <summary>
    /// Min over nullable doubles skips nulls and returns null when nothing matches. Example:
    /// restricted conditions at 25 and 40 mph give 25.
    /// </summary>
    internal double? SpeedLimit(IEnumerable<Guid> locomotiveIds)
    {
        HashSet<Guid> ids = locomotiveIds.ToHashSet();
        return conditions
            .Where(condition => condition.Status ==
                "restricted" && ids.Contains(condition.LocomotiveId))
            .Select(condition => condition.MaximumSpeedMph)
            .Min();
    }

    /// <summary>
    /// Null when no work row has this id.
    /// </summary>
    internal Guid? LocomotiveId(Guid workOrderId) =>
        work.SingleOrDefault(row => row.WorkOrderId == workOrderId)?.LocomotiveId;

    /// <summary>
    /// Applies the same checks as ProposeChange in the same order, so the listed actions are those
    /// that would pass them, apart from the revision, generation and Validate checks.
    /// </summary>
    private ImmutableArray<string> Actions(
        SimulationMechanicWork current,
        Guid session,
        Guid actor,
        Func<Guid, bool> unitStopped)
    {
        if (current.Status == "released")
        {
            return ImmutableArray<string>.Empty;
        }
        ImmutableArray<string>.Builder values = ImmutableArray.CreateBuilder<string>();
        SimulationMechanicProtection flag = protections.SingleOrDefault(row =>
            row.WorkOrderId == current.WorkOrderId);
        if (flag?.OwnerOperatorId == actor)
        {
            values.Add("release-protection");
        }
        // An unclaimed order offers claim, plus release-protection when the caller owns a flag,
        // and nothing else.
        if (!assignments.TryGetValue(current.WorkOrderId, out var binding))
        {
            values.Add("claim");
            return values.ToImmutable();
        }
        // When someone else holds the order, only the caller's own release-protection remains.
        if (binding.SessionId != session || binding.OperatorId != actor)
        {
            return values.ToImmutable();
        }
        values.Add("release");
        if (!unitStopped(current.LocomotiveId))
        {
            return values.ToImmutable();
        }
        // Protect and release-to-service both need no flag; diagnose, repair and test need the
        // caller's own flag.
        if (flag is null)
        {
            values.Add("protect");
            if (current.Status == "test-passed")
            {
                values.Add("release-to-service");
            }
        }
        else if (flag.OwnerOperatorId == actor)
        {
            values.Add("diagnose");
            if (current.Status != "reported")
            {
                values.Add("record-repair");
                values.Add("test");
            }
        }
        return values.ToImmutable();
    }

    /// <summary>
    /// Each event gets a fresh id and the revision after the current one, which matches the state
    /// ProposeChange builds with Revision plus one.
    /// </summary>
    private SimulationMechanicEvent Event(
        SimulationMechanicCommand command,
        Guid actor,
        long generation,
        long tick) => new(
            Guid.NewGuid(),
            state.Revision + 1,
            command.WorkOrderId!.Value,
            command.SessionId,
            tick,
            actor,
            generation,
            command.Action,
            command.Text,
            command.Outcome,
            command.Serviceability,
            command.MaximumSpeedMph);
}
