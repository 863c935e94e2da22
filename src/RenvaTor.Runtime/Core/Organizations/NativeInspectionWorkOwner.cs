/*
 * Keeps the inspection state of one layout and answers whether inspection commands, train
 * movement, departure and formation changes may go ahead. The state is applied as a whole, and the
 * work, findings and protections are projected from it on each apply. Commands pass through
 * ProposeChange, which checks them against the current revision and the train context and builds a
 * validated candidate state; CommitChange then applies it and updates the in-memory claims.
 * Capture reads the same data for a session and adds each row's readiness, refusal reason and
 * allowed actions.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed class NativeInspectionWorkOwner
{
    /// <summary>
    /// Passed to every Project and Validate call, so all state this owner holds is checked against
    /// this one layout.
    /// </summary>
    private readonly Guid layoutId;
    private NativeSimulationInspectionState state;
    private ImmutableArray<SimulationInspectionWork> work = [];
    private ImmutableArray<SimulationInspectionFinding> findings = [];
    private ImmutableArray<SimulationInspectionProtection> protections = [];
    /// <summary>
    /// Claims by inspection id, each naming the claiming session and operator. They live only in
    /// this object, not in the state, so they carry no revision and are not validated or restored
    /// with it.
    /// </summary>
    private readonly Dictionary<Guid, (Guid SessionId, Guid OperatorId)> assignments = [];
    internal NativeInspectionWorkOwner(Guid layoutId)
    {
        this.layoutId = layoutId;
        // Starts from an empty state with no work, applied at once so the projected arrays match
        // it.
        state = new(1, layoutId, 1, []);
        Apply(state);
    }
    internal NativeSimulationInspectionState State => state;
    internal ImmutableArray<SimulationInspectionWork> Work => work;
    internal ImmutableArray<SimulationInspectionFinding> Findings => findings;
    internal ImmutableArray<SimulationInspectionProtection> Protections => protections;
    internal void ReleaseAssignments() => assignments.Clear();
    internal void Apply(NativeSimulationInspectionState value)
    {
        // Projection runs before any field is assigned, so if it throws, the previous state and
        // projections stay in place together.
        var projection = NativeSimulationInspectionState.Project(value, layoutId);
        state = value;
        work = projection.Work;
        findings = projection.Findings;
        protections = projection.Protections;
    }
    internal void Restore(
        NativeSimulationInspectionState restored,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory,
        IReadOnlyCollection<Guid> trainIds)
    {
        // A null restore falls back to the same empty state the constructor builds. Restore does
        // not touch the assignment map; ReleaseAssignments clears it.
        var next = restored ?? new(1, layoutId, 1, []);
        NativeSimulationInspectionState.Validate(next, layoutId);
        // Each work row must name a known train, and each of its cars must exist in the inventory
        // with the same locomotive flag. One mismatch rejects the whole restore before anything is
        // applied.
        if (next.Work.Any(row => !trainIds.Contains(row.TrainId) || row.Equipment.Any(car =>
            !inventory.TryGetValue(car.RollingStockId, out var runtime) ||
            runtime.IsLocomotive != car.IsLocomotive)))
        {
            throw new InvalidDataException("simulation_inspection_equipment_unknown");
        }
        Apply(next);
    }
    internal SimulationInspectionSnapshot Capture(
        Guid sessionId,
        Guid trainId,
        long savedRevision,
        Guid operatorId,
        NativeInspectionTrainContext selected,
        Func<Guid, NativeInspectionTrainContext?> resolve)
    {
        var rows = work.Select(row =>
        {
            // resolve may return null for a train that no longer exists; that row is then reported
            // as equipment changed.
            NativeInspectionTrainContext? current = resolve(row.TrainId);
            bool matches = current is { UnresolvedReason: null } train
                && SourceMatches(row, train);
            // The reason is the train's own unresolved reason if it has one. Otherwise it is the
            // movement refusal when the equipment still matches, and equipment changed when it
            // does not. A matching, movable train with a checking row still gets report required.
            string? reason = current?.UnresolvedReason ?? (current is { } value && matches
                ? MovementRefusal(value)
                : "simulation_inspection_equipment_changed");
            if (reason is null
                && current is { } movement
                && row.Status == "checking")
            {
                reason = "simulation_inspection_report_required";
            }
            // A claim is shown only to the session that made it; other sessions see the row as
            // unassigned here even though claim will be refused.
            Guid? assigned = assignments.TryGetValue(row.InspectionId, out var assignment)
                && assignment.SessionId == sessionId
                ? assignment.OperatorId
                : null;
            return row with
            {
                AssignedOperatorId = assigned,
                SourceMatches = matches,
                ReadyForDeparture = matches && row.Status == "completed" && reason is null,
                Reason = reason,
                AllowedActions = Actions(row, current, sessionId, operatorId)
            };
        });
        string? create = CreateRefusal(selected);
        // A default equipment array is sent as empty so the snapshot never carries a default
        // ImmutableArray.
        return new(sessionId, trainId, state.Revision, savedRevision,
            selected.Equipment.IsDefault ? [] : selected.Equipment, rows.ToImmutableArray(), findings,
            protections, create is null, create, MovementRefusal(selected), DepartureRefusal(selected));
    }
    internal string? Change(SimulationInspectionCommand command, Guid operatorId,
        NativeInspectionTrainContext train, long tick)
    {
        string? refusal = ProposeChange(command, operatorId, train, tick,
            out NativeSimulationInspectionState? next);
        // A proposal with no refusal but no state is still reported as invalid, so a null return
        // always means the change was applied.
        if (refusal is not null || next is null)
        {
            return refusal ?? "simulation_inspection_command_invalid";
        }
        CommitChange(next, command, operatorId);
        return null;
    }
    internal string? ProposeChange(SimulationInspectionCommand command, Guid operatorId,
        NativeInspectionTrainContext train, long tick, out NativeSimulationInspectionState? next)
    {
        next = null;
        // Read commands never change state, so they are refused here.
        if (!SimulationInspectionProtocol.ValidCommand(command) || command.Action == "read"
            || operatorId == Guid.Empty)
        {
            return "simulation_inspection_command_invalid";
        }
        if (command.TrainId != train.TrainId)
        {
            return "simulation_train_unknown";
        }
        // Optimistic concurrency: a command built against revision 4 is refused once the state has
        // moved to 5.
        if (command.ExpectedRevision != state.Revision)
        {
            return "simulation_inspection_revision_changed";
        }
        var current = work.SingleOrDefault(row => row.InspectionId == command.InspectionId);
        long generation;
        NativeSimulationInspectionState candidate;
        if (command.Action == "create")
        {
            if (current is not null)
            {
                return "simulation_inspection_work_exists";
            }
            string? refusal = CreateRefusal(train);
            if (refusal is not null)
            {
                return refusal;
            }
            // New work starts at assignment generation 0 and holds only its create event, which
            // records the train's equipment at this moment for later SourceMatches checks.
            generation = 0;
            var entry = Event(command, operatorId, generation, tick);
            candidate = state with
            {
                Revision = state.Revision + 1,
                Work = state.Work.Add(new(command.InspectionId!.Value, train.TrainId,
                    train.Equipment, [entry]))
            };
        }
        else
        {
            if (current is null
                || current.TrainId != train.TrainId)
            {
                return "simulation_inspection_work_unknown";
            }
            // The caller must echo the current generation. Each claim raises it, so a command
            // prepared before a release and re-claim is refused.
            if (command.AssignmentGeneration != current.AssignmentGeneration)
            {
                return "simulation_inspection_assignment_changed";
            }
            if (current.Status == "completed")
            {
                return "simulation_inspection_work_completed";
            }
            generation = current.AssignmentGeneration;
            // Counts only as assigned when both the session and the operator match the stored
            // claim.
            bool assigned = assignments.TryGetValue(current.InspectionId, out var assignment)
                && assignment.SessionId == command.SessionId
                && assignment.OperatorId == operatorId;
            var protection = protections.SingleOrDefault(row =>
                row.InspectionId == current.InspectionId);
            // Releasing protection needs only ownership of the protection, not the claim, so an
            // owner can still lower it after losing the assignment. A claim needs the work to be
            // unclaimed. Every other action needs the caller's own claim.
            if (command.Action == "release-protection")
            {
                if (protection is null)
                {
                    return "simulation_inspection_protection_required";
                }
                if (protection.OwnerOperatorId != operatorId)
                {
                    return "simulation_inspection_protection_owner_required";
                }
            }
            else if (command.Action == "claim")
            {
                if (assignments.ContainsKey(current.InspectionId))
                {
                    return "simulation_inspection_already_assigned";
                }
                // Example: a current generation of 2 makes the claim event carry 3.
                generation++;
            }
            else if (!assigned)
            {
                return "simulation_inspection_assignment_required";
            }
            // Actions that change or inspect the equipment need the same consist, in the same
            // order, and a stopped train. Claims and releases do not.
            if (command.Action is not ("release" or "claim" or "release-protection"))
            {
                if (!SourceMatches(current, train))
                {
                    return "simulation_inspection_equipment_changed";
                }
                if (!train.Stopped)
                {
                    return "train_must_be_stopped";
                }
            }
            if (command.Action == "protect")
            {
                if (protection is not null)
                {
                    return "simulation_inspection_already_protected";
                }
                if (!train.Placed)
                {
                    return "simulation_placement_required";
                }
            }
            // Focusing, observing and working on findings all require that the caller holds the
            // protection on this inspection.
            if (command.Action is "focus" or "observe" or "record-resolution" or "reinspect")
            {
                if (protection is null)
                {
                    return "simulation_inspection_protection_required";
                }
                if (protection.OwnerOperatorId != operatorId)
                {
                    return "simulation_inspection_protection_owner_required";
                }
            }
            if (command.Action is "focus" or "observe")
            {
                if (!current.Equipment.Any(car =>
                    car.RollingStockId == command.CarId && !car.IsLocomotive))
                {
                    return "simulation_inspection_car_unknown";
                }
                if (command.Action == "observe"
                    && (current.FocusCarId != command.CarId || current.Focus != command.Focus))
                {
                    return "simulation_inspection_focus_required";
                }
                if (command.FindingId is { } newFindingId
                    && findings.Any(row => row.FindingId == newFindingId))
                {
                    return "simulation_inspection_finding_exists";
                }
            }
            // The finding must be on a non-locomotive car of this work and not yet cleared.
            // Reinspection also needs a recorded resolution first.
            if (command.Action is "record-resolution" or "reinspect")
            {
                var finding = findings.SingleOrDefault(row => row.FindingId == command.FindingId);
                if (finding is null
                    || !current.Equipment.Any(car =>
                        car.RollingStockId == finding.RollingStockId && !car.IsLocomotive))
                {
                    return "simulation_inspection_finding_unknown";
                }
                if (finding.Status == "cleared")
                {
                    return "simulation_inspection_finding_cleared";
                }
                if (command.Action == "reinspect"
                    && finding.Status != "resolution-recorded")
                {
                    return "simulation_inspection_resolution_required";
                }
            }
            // Completion needs protection released and at least one observation for every
            // non-locomotive car.
            if (command.Action == "complete")
            {
                if (protection is not null)
                {
                    return "simulation_inspection_release_protection_required";
                }
                if (!CarsObserved(current))
                {
                    return "simulation_inspection_observations_required";
                }
            }
            // The row is found again in the stored state rather than the projection, because the
            // event is appended to the persisted row.
            var index = state.Work.IndexOf(state.Work.Single(row =>
                row.InspectionId == current.InspectionId));
            candidate = state with
            {
                Revision = state.Revision + 1,
                Work = state.Work.SetItem(index, state.Work[index] with
                {
                    Events = state.Work[index].Events.Add(Event(command, operatorId, generation, tick))
                })
            };
        }
        try
        {
            NativeSimulationInspectionState.Validate(candidate, layoutId);
        }
        catch (InvalidDataException error)
        {
            // A validation failure becomes a refusal code instead of an exception, and next stays
            // null.
            return error.Message;
        }
        next = candidate;
        return null;
    }
    internal void CommitChange(NativeSimulationInspectionState next,
        SimulationInspectionCommand command, Guid operatorId)
    {
        // next was built from the state at proposal time, so it must be committed before any other
        // Apply. Apply replaces the whole state.
        Apply(next);
        if (command.Action == "claim")
        {
            // Claims are recorded only after the state change is applied, so a refused proposal
            // never leaves a claim behind.
            assignments[command.InspectionId!.Value] = (command.SessionId, operatorId);
        }
        else if (command.Action is "release" or "complete")
        {
            assignments.Remove(command.InspectionId!.Value);
        }
    }
    internal string? ProtectionRefusal(IEnumerable<Guid> equipment)
    {
        var ids = equipment.ToHashSet();
        // Any protection covering even one of the given cars blocks the request.
        return protections.Any(flag => flag.EquipmentIds.Any(ids.Contains))
            ? "simulation_inspection_blue_flag" : null;
    }
    /// <summary>
    /// A car is bad order while it has an uncleared Critical or Emergency finding. Lower severities
    /// never block.
    /// </summary>
    internal bool BadOrder(Guid carId) => findings.Any(finding =>
        finding.RollingStockId == carId &&
        finding.Severity is "Critical" or "Emergency" &&
        finding.Status != "cleared");
    /// <summary>
    /// Checks run in order: unresolved train, then protection, then bad order. Default equipment
    /// counts as no cars.
    /// </summary>
    internal string? MovementRefusal(NativeInspectionTrainContext train) =>
        train.UnresolvedReason
        ?? ProtectionRefusal(train.Equipment.IsDefault ? [] : train.Equipment.Select(car => car.RollingStockId))
        ?? (!train.Equipment.IsDefault && train.Equipment.Any(car => BadOrder(car.RollingStockId))
            ? "simulation_inspection_bad_order" : null);
    internal string? DepartureRefusal(NativeInspectionTrainContext train)
    {
        if (MovementRefusal(train) is { } refusal)
        {
            return refusal;
        }
        // Only the train's last work row counts. A train with no inspection work has nothing to
        // block departure beyond movement.
        if (work.LastOrDefault(row => row.TrainId == train.TrainId) is not { } latest)
        {
            return null;
        }
        return !SourceMatches(latest, train) ? "simulation_inspection_equipment_changed"
            : latest.Status == "completed" ? null : "simulation_inspection_report_required";
    }
    /// <summary>
    /// Protected cars block the change whether they are in the current or the requested formation.
    /// A bad-order car in the current formation may not also appear in the requested one. With cars
    /// A and bad-order B, a request holding B is refused; one with only A is allowed.
    /// </summary>
    internal string? FormationRefusal(ImmutableArray<SimulationConductorEquipment> current,
        IEnumerable<Guid> nextCars)
    {
        var requested = nextCars.ToHashSet();
        if (ProtectionRefusal(current.Select(car => car.RollingStockId).Concat(requested)) is { } refusal)
        {
            return refusal;
        }
        return current.Any(car => requested.Contains(car.RollingStockId) && BadOrder(car.RollingStockId))
            ? "simulation_inspection_bad_order_setout_required" : null;
    }
    private string? CreateRefusal(NativeInspectionTrainContext train)
    {
        if (train.UnresolvedReason is { } unresolved)
        {
            return unresolved;
        }
        if (!train.Stopped)
        {
            return "train_must_be_stopped";
        }
        if (!train.Placed)
        {
            return "simulation_placement_required";
        }
        if (train.Equipment.IsDefaultOrEmpty || !train.Equipment.Any(car => !car.IsLocomotive))
        {
            return "simulation_inspection_cars_required";
        }
        // Only an unfinished row with the same consist blocks creation, so after the consist
        // changes a new inspection can start.
        return work.Any(row => row.TrainId == train.TrainId && row.Status == "checking"
            && SourceMatches(row, train))
            ? "simulation_inspection_work_active" : null;
    }
    /// <summary>
    /// Builds the actions offered to one operator for one row, using mostly the same conditions
    /// that ProposeChange checks.
    /// </summary>
    private ImmutableArray<string> Actions(SimulationInspectionWork current,
        NativeInspectionTrainContext? train, Guid sessionId, Guid operatorId)
    {
        if (current.Status == "completed")
        {
            return [];
        }
        var actions = ImmutableArray.CreateBuilder<string>();
        var protection = protections.SingleOrDefault(row => row.InspectionId == current.InspectionId);
        // Offered to the protection owner even without a claim, matching ProposeChange.
        if (protection?.OwnerOperatorId == operatorId)
        {
            actions.Add("release-protection");
        }
        if (!assignments.TryGetValue(current.InspectionId, out var assignment))
        {
            actions.Add("claim");
            return actions.ToImmutable();
        }
        // Work claimed by another operator or session offers at most the protection release.
        if (assignment.SessionId != sessionId || assignment.OperatorId != operatorId)
        {
            return actions.ToImmutable();
        }
        actions.Add("release");
        if (train is not { UnresolvedReason: null } value
            || !SourceMatches(current, value) || !value.Stopped)
        {
            return actions.ToImmutable();
        }
        // Without protection the operator may protect a placed train or complete once all cars are
        // observed. With their own protection they may work on the cars. Protection owned by
        // someone else adds nothing here.
        if (protection is null)
        {
            if (value.Placed)
            {
                actions.Add("protect");
            }
            if (CarsObserved(current))
            {
                actions.Add("complete");
            }
        }
        else if (protection.OwnerOperatorId == operatorId)
        {
            actions.Add("focus");
            if (current.FocusCarId is not null)
            {
                actions.Add("observe");
            }
            if (findings.Any(row => row.Status != "cleared" && current.Equipment.Any(car =>
                car.RollingStockId == row.RollingStockId)))
            {
                actions.Add("record-resolution");
            }
            if (findings.Any(row => row.Status == "resolution-recorded" && current.Equipment.Any(car =>
                car.RollingStockId == row.RollingStockId)))
            {
                actions.Add("reinspect");
            }
        }
        return actions.ToImmutable();
    }
    private SimulationInspectionEvent Event(SimulationInspectionCommand command, Guid operatorId,
        long generation, long tick) => new(Guid.NewGuid(), state.Revision + 1,
            command.InspectionId!.Value, command.SessionId, tick, operatorId, generation,
            command.Action, command.CarId, command.Focus, command.Outcome, command.Severity,
            command.Text, command.FindingId);
    /// <summary>
    /// Order matters: a reordered consist counts as changed. A default train equipment array never
    /// matches.
    /// </summary>
    internal bool SourceMatches(SimulationInspectionWork current, NativeInspectionTrainContext train) =>
        !train.Equipment.IsDefault && current.Equipment.SequenceEqual(train.Equipment);
    /// <summary>
    /// A consist of only locomotives passes trivially, but create never starts work without a
    /// non-locomotive car.
    /// </summary>
    private static bool CarsObserved(SimulationInspectionWork current) => current.Equipment.All(
        car => car.IsLocomotive || current.Events.Any(entry =>
            entry.Kind == "observe" && entry.CarId == car.RollingStockId));
}
