/*
 * Decides whether a conductor freight result is a consistent reply to a given request, optionally
 * checked against the acting operator and the previous operations and freight snapshots. Matches
 * applies checks shared by every result: error text, operations scope and revisions, the engineer
 * and conductor job pair, and freight monotonicity. A failed result that passes them is accepted.
 * A successful one is then checked per action: approach delegates to MatchesApproach, execute to
 * MatchesExecution, and the others are checked inline. The private helpers are only called from
 * Matches and rely on the non-null values it has already checked.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class PhysicalConductorFreightValidation
{
    public static bool Matches(
        PhysicalConductorFreightResult result,
        PhysicalConductorFreightRequest request,
        Guid? actor = null,
        PhysicalOperationsSnapshot? previous = null,
        PhysicalFreightSnapshot? previousFreight = null)
    {
        // A success must carry no error message, and a failure must carry one that
        // PhysicalStartupValidation.ValidReason accepts.
        if (!PhysicalConductorFreightProtocol.ValidRequest(request) ||
            result is null || (result.Success
                ? result.ErrorMessage is not null
                : !PhysicalStartupValidation.ValidReason(result.ErrorMessage)))
        {
            return false;
        }
        var operations=result.Operations;
        // A result without operations is acceptable only as a failure that also carries no
        // freight.
        if (operations is null)
        {
            return !result.Success && result.Freight is null;
        }
        // The control part is validated by wrapping it in a successful read result against the
        // request's startup. With a previous snapshot the organization must not change, and within
        // the same operating session neither revision may go backwards.
        if (!PhysicalOperationsValidation.ValidSnapshot(operations) ||
            operations.OperatingSessionId != request.OperatingSessionId ||
            operations.Control.SessionId != request.Startup.ExpectedSessionId ||
            !PhysicalControlValidation.Matches(
                new PhysicalControlResult(true, operations.Control, null),
                new(
                request.Startup,
                null,
                null,
                null,
                true,
                false),
                "/api/v1/organization-files/physical-control/read",
                null,
                null) ||
            previous is not null &&
            (operations.Control.OrganizationId !=
                    previous.Control.OrganizationId ||
                operations.OperatingSessionId==previous.OperatingSessionId &&
                (operations.Revision<previous.Revision ||
                    operations.SavedRevision<previous.SavedRevision)))
        {
            return false;
        }
        // The conductor job must pair with the requested engineer job, and both jobs must be on
        // the same train at the generations the request was built against.
        SimulationEngineerJobObservation? engineer=operations.Operations?.Jobs
            .FirstOrDefault(job=>job.JobId==request.EngineerJobId);
        SimulationConductorJobObservation? conductor=operations.Operations?.ConductorJobs
            .FirstOrDefault(job=>job.ConductorJobId==request.ConductorJobId &&
                job.EngineerJobId==request.EngineerJobId);
        if (engineer is null ||
            conductor is null ||
            engineer.TrainId!=conductor.TrainId ||
            engineer.AssignmentGeneration!=request.EngineerAssignmentGeneration ||
            conductor.AssignmentGeneration!=request.ConductorAssignmentGeneration)
        {
            return false;
        }
        var freight=result.Freight;
        // Freight, when present, must belong to the request's scope, session and train and to the
        // operations' organization. Against previousFreight, the identity fields must stay equal
        // and every revision counter may only stay the same or grow.
        if (freight is not null && (
            !PhysicalFreightValidation.ValidSnapshot(freight) ||
            !PhysicalFreightValidation.SameScope(
                freight.Scope,request.Startup) ||
            freight.Freight.SessionId!=request.Startup.ExpectedSessionId ||
            freight.Freight.TrainId!=engineer.TrainId ||
            freight.OrganizationId!=
                operations.Control.OrganizationId ||
            previousFreight is not null &&
                (!PhysicalFreightValidation.SameScope(
                    previousFreight.Scope,freight.Scope) ||
                 previousFreight.OrganizationId!=
                    freight.OrganizationId ||
                previousFreight.Freight.TrainId!=freight.Freight.TrainId ||
                previousFreight.Freight.SessionId!=freight.Freight.SessionId ||
                freight.ControlRevision<previousFreight.ControlRevision ||
                freight.Freight.Revision<
                    previousFreight.Freight.Revision ||
                freight.Freight.SavedRevision<
                    previousFreight.Freight.SavedRevision ||
                freight.Freight.FormationRevision<
                    previousFreight.Freight.FormationRevision)))
        {
            return false;
        }
        // Approach and execute are verified against freight, so a success without freight cannot
        // be checked and is rejected.
        if (freight is null && result.Success &&
            request.Action is"execute-conductor-order" or
                "approach-conductor-cut")
        {
            return false;
        }
        // A failure that passed the shared checks above is accepted without any per-action checks.
        if (!result.Success)
        {
            return true;
        }
        // From here on only successes remain; they must come from an active OperatingSession that
        // is the same session as previous.
        if (operations.Status!="active" ||
            operations.Profile!="OperatingSession" ||
            previous is not null &&
            operations.OperatingSessionId!=
                previous.OperatingSessionId)
        {
            return false;
        }
        // before is the conductor job as it was in the previous snapshot; it is null when there is
        // no previous snapshot or the job was absent.
        SimulationConductorJobObservation? before=previous?.Operations?
            .ConductorJobs.FirstOrDefault(job=>
                job.ConductorJobId==request.ConductorJobId);
        // Approach must not write: the operations revision equals the expected one and matches
        // previous. Passenger, cargo and equipment state must be unchanged. The actor is checked
        // against the engineer's assignment rather than the conductor's.
        if (request.Action=="approach-conductor-cut")
        {
            return operations.Revision==
                    request.ExpectedOperationsRevision &&
                operations.SavedRevision<=
                    request.ExpectedOperationsRevision &&
                (previous is null ||
                 operations.Revision==previous.Revision &&
                    operations.SavedRevision==previous.SavedRevision) &&
                (!actor.HasValue || engineer.AssignedOperatorId==actor) &&
                (before is null ||
                 SimulationMixedConductorValidation.PassengerPreserved(
                        before,conductor,false) &&
                 SimulationStationCargoValidation.SameWork(
                        before,conductor) &&
                 SimulationServiceEquipmentValidation.SameOwnership(
                        before,conductor) &&
                 (before.Passenger is null ||
                  conductor.Passenger is null ||
                  SimulationPassengerCoachValidation.SameParked(
                    before.Passenger,
                    conductor.Passenger))) &&
                MatchesApproach(
                    request,operations,freight,previousFreight,
                    conductor,before,actor);
        }
        // Every other action writes, so both revisions must now exceed the expected one, and the
        // actor must be the conductor's assigned operator.
        if (operations.SavedRevision<=request.ExpectedOperationsRevision ||
            operations.Revision<=request.ExpectedOperationsRevision ||
            actor.HasValue && conductor.AssignedOperatorId!=actor.Value)
        {
            return false;
        }
        // The default arm covers any action not listed, which leaves finish-conductor-switching
        // among the actions this method handles.
        var expected=request.Action switch
        {
            "save-conductor-orders"=>"orders-saved",
            "begin-conductor-switching"=>"switching-begun",
            "execute-conductor-order"=>"order-executed",
            "return-conductor-stop"=>"return-started",
            _=>"switching-finished"
        };
        var progress=conductor.Freight;
        // The newest event is the last element, so an empty or default event list cannot be
        // checked and is rejected.
        if (progress is null || conductor.Events.IsDefaultOrEmpty) { return false; }
        var latest=conductor.Events[^1];
        // The latest event must record this action by this operator, with no text, at the current
        // generation. Compared with before, exactly one event must have been appended and all
        // earlier events must be unchanged. For example, 4 prior events require 5 now, with the
        // first 4 equal.
        if (latest.SessionId!=request.OperatingSessionId ||
            actor.HasValue&&latest.OperatorId!=actor.Value ||
            latest.Kind!=expected || latest.Text is not null ||
            latest.AssignmentGeneration!=conductor.AssignmentGeneration ||
            before is not null &&
            (before.ConductorJobId!=conductor.ConductorJobId ||
             before.EngineerJobId!=conductor.EngineerJobId ||
             before.TrainId!=conductor.TrainId ||
             before.Events.IsDefault ||
             conductor.Events.Length!=before.Events.Length+1 ||
             !SimulationMixedConductorValidation.SameEvents(
                conductor.Events.Take(before.Events.Length),before.Events)))
        {
            return false;
        }
        if (before is not null)
        {
            // Execute can move coaches and change the secured-leg marker, so it uses
            // ExecutePassengerPreserved instead of the stricter shared check. The true flag passed
            // below applies only to save and finish.
            if (request.Action=="execute-conductor-order")
            {
                if (!ExecutePassengerPreserved(before,conductor)) { return false; }
            }
            else if (!SimulationMixedConductorValidation.PassengerPreserved(
                        before,conductor,
                        request.Action is "save-conductor-orders" or
                            "finish-conductor-switching") ||
                     !SimulationStationCargoValidation.SameWork(
                        before,conductor) ||
                     !SimulationServiceEquipmentValidation.SameOwnership(
                        before,conductor) ||
                     before.Passenger is not null &&
                     conductor.Passenger is not null &&
                     !SimulationPassengerCoachValidation.SameParked(
                        before.Passenger,
                        conductor.Passenger))
            {
                return false;
            }
        }
        if (request.Action=="save-conductor-orders")
        {
            // Saving orders must leave switching idle. It stores the plan's orders in the same
            // order, with none marked completed.
            return progress.ActiveLegIndex is null && !progress.Returning &&
                request.Plan is SimulationConductorFreightPlan planWork &&
                progress.Orders.Length==planWork.Orders.Length &&
                progress.Orders.Zip(planWork.Orders).All(pair=>
                    pair.First.CompletedMoveSequence is null &&
                    SimulationConductorFreightValidation.SameOrder(
                        pair.First.Order,pair.Second));
        }
        var previousWork=before?.Freight;
        // Completion sequences must carry over unchanged. The one exception is execute, which may
        // newly complete the single pending order named in the request.
        if (previousWork is not null && (
            previousWork.Orders.Length!=progress.Orders.Length ||
            !previousWork.Orders.Zip(progress.Orders).All(row=>
                row.First.CompletedMoveSequence==
                    row.Second.CompletedMoveSequence ||
                request.Action=="execute-conductor-order" &&
                    row.First.CompletedMoveSequence is null &&
                    row.First.Order.OrderId==request.Execution?.OrderId)))
        {
            return false;
        }
        if (request.Action=="begin-conductor-switching")
        {
            // Beginning normally opens the engineer's current leg. It opens leg -1 instead when a
            // leg -1 order is still pending, the engineer is at leg 0 and arrival is not yet
            // acknowledged. For example, LegIndex 0, unacknowledged, with one pending -1 order
            // gives -1.
            var leg=progress.Orders.Any(order=>
                    order.Order.LegIndex==-1 &&
                    order.CompletedMoveSequence is null) &&
                    engineer.LegIndex==0 &&
                    !engineer.ArrivalAcknowledged
                ? -1
                : engineer.LegIndex;
            return progress.ActiveLegIndex==leg && !progress.Returning &&
                (before?.Passenger is null ||
                    before.Passenger.SecuredForSwitchingLegIndex==leg);
        }
        if (request.Action=="return-conductor-stop")
        {
            // Return keeps a leg open and marks the job as returning.
            return progress.ActiveLegIndex.HasValue && progress.Returning;
        }
        if (request.Action=="finish-conductor-switching")
        {
            return progress.ActiveLegIndex is null && !progress.Returning;
        }
        return MatchesExecution(
            request,freight,actor,conductor,before);
    }

    /// <summary>
    /// Checks an approach that readies a pickup cut for coupling without moving anything. freight,
    /// operations.Operations and the engineer job are already known to exist from Matches.
    /// </summary>
    private static bool MatchesApproach(
        PhysicalConductorFreightRequest request,
        PhysicalOperationsSnapshot operations,
        PhysicalFreightSnapshot? freight,
        PhysicalFreightSnapshot? previousFreight,
        SimulationConductorJobObservation child,
        SimulationConductorJobObservation? prior,
        Guid? actor)
    {
        var execution = request.Execution;
        var progress = child.Freight;
        // The first pending order on the active leg must be the requested pickup. Its cut must be
        // the one freight now offers to couple. Freight revisions must still equal the expected
        // ones while the control revision has advanced. No cut length may be given, and the
        // approach must be confirmed.
        if (freight is null || execution is null || progress is null ||
            progress.ActiveLegIndex is not { } leg ||
            progress.Orders.FirstOrDefault(item=>item.Order.LegIndex==leg &&
                item.CompletedMoveSequence is null) is not { } active ||
            active.Order.OrderId!=execution.OrderId ||
            active.Order.Action!="pickup-cars" ||
            freight.CouplingCutId!=active.Order.CutId ||
            !freight.CanCouple || freight.Freight.Revision!=execution.ExpectedFreightRevision ||
            freight.Freight.FormationRevision!=execution.ExpectedFormationRevision ||
            freight.ControlRevision<=request.ExpectedControlRevision ||
            execution.CutLengthMm is not null || !execution.Confirmed)
        {
            return false;
        }
        // Before the approach no cut was staged. The approach itself changes no freight revision,
        // member order or move count.
        if (previousFreight is not null && (
            previousFreight.CouplingCutId is not null ||
            previousFreight.Freight.Revision!=freight.Freight.Revision ||
            previousFreight.Freight.SavedRevision!=freight.Freight.SavedRevision ||
            previousFreight.Freight.FormationRevision!=freight.Freight.FormationRevision ||
            !previousFreight.Freight.Members.Select(row=>row.RollingStockId)
                .SequenceEqual(freight.Freight.Members.Select(row=>row.RollingStockId)) ||
            previousFreight.Freight.Moves.Length!=freight.Freight.Moves.Length))
        {
            return false;
        }
        // The conductor's events and generation must be identical, because an approach appends no
        // event.
        if (prior is not null && (
            prior.Events.Length!=child.Events.Length ||
            !SimulationMixedConductorValidation.SameEvents(child.Events,prior.Events) ||
            prior.AssignmentGeneration!=child.AssignmentGeneration))
        {
            return false;
        }
        if (!actor.HasValue) { return true; }
        var engineer=operations.Operations!.Jobs.Single(job=>job.JobId==request.EngineerJobId);
        return engineer.AssignedOperatorId==actor.Value;
    }

    /// <summary>
    /// Checks the freight side of an executed order. freight is not null here because Matches
    /// rejects a successful execute without freight.
    /// </summary>
    private static bool MatchesExecution(
        PhysicalConductorFreightRequest request,
        PhysicalFreightSnapshot? freight,
        Guid? actor,
        SimulationConductorJobObservation child,
        SimulationConductorJobObservation? previous)
    {
        var execution=request.Execution;
        var progress=child.Freight;
        // One execution bumps freight and formation revisions by exactly one, so an expected
        // freight revision of 7 requires 8, with saved equal to revision. The requested order must
        // now have a completion sequence that resolves to a recorded move.
        if (execution is null || progress is null ||
            freight.ControlRevision<=request.ExpectedControlRevision ||
            freight.Freight.Revision!=execution.ExpectedFreightRevision+1 ||
            freight.Freight.SavedRevision!=freight.Freight.Revision ||
            freight.Freight.FormationRevision!=
                execution.ExpectedFormationRevision+1 ||
            progress.Orders.FirstOrDefault(row=>row.Order.OrderId==execution.OrderId) is not
                { CompletedMoveSequence: { } sequence} active ||
            freight.Freight.Moves.FirstOrDefault(move=>move.Sequence==sequence) is not { } move)
        {
            return false;
        }
        var order=active.Order;
        // The move must replay the order exactly: the same cut, action, edge, car order and offset
        // within a millionth of a millimetre. A cut length must be given whenever the action is a
        // setout or the move left a remainder, and it must equal the move's length.
        if (move.SessionId!=request.Startup.ExpectedSessionId ||
            move.SessionId==Guid.Empty ||
            actor.HasValue && move.OperatorId!=actor.Value ||
            move.TrainId!=child.TrainId || move.CutId!=order.CutId ||
            move.Action!=order.Action || move.EdgeId!=order.EdgeId ||
            Math.Abs(move.OffsetMm-order.OffsetMm)>.000001 ||
            !move.CarIds.SequenceEqual(order.CarIds) ||
            (order.Action!="setout-cars" && move.Remainder is null
                ? execution.CutLengthMm is not null
                : execution.CutLengthMm!=move.LengthMm) ||
            order.Action=="pickup-cars" &&
                !SimulationFreightValidation.MatchesPickupReceipt(
                    freight.Freight,move) ||
            !freight.Freight.Members.Select(member=>member.RollingStockId)
                .SequenceEqual(child.Equipment.Select(member=>member.RollingStockId)) ||
            freight.CouplingCutId is not null ||
            previous?.Equipment.Where(row=>row.IsLocomotive)
                .Select(row=>row.RollingStockId)
                .SequenceEqual(child.Equipment.Where(row=>row.IsLocomotive)
                    .Select(row=>row.RollingStockId))==false ||
            !SimulationPassengerCoachValidation.MatchesFreight(
                child,previous,freight.Freight,move) ||
            !SimulationServiceEquipmentValidation.MatchesFreight(
                child,previous,freight.Freight,move) ||
            previous is not null &&
            !SimulationStationCargoValidation.SameWork(previous,child) ||
            !MatchesExecutePassengerMarker(previous,child,move))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Passenger state must be unchanged except for coach order and DeclaredPosition. Coaches are
    /// compared sorted by rolling stock id with DeclaredPosition zeroed, so reordering passes but
    /// adding, removing or otherwise altering a coach fails.
    /// </summary>
    private static bool ExecutePassengerPreserved(
        SimulationConductorJobObservation before,
        SimulationConductorJobObservation after)
    {
        var prior=before.Passenger;
        // A job that had no passenger consist before must still have none.
        if (prior is null) { return after.Passenger is null; }
        var current=after.Passenger;
        return current is not null &&
            prior.Capacity.SequenceEqual(current.Capacity) &&
            SimulationMixedConductorValidation.SameGroups(prior.Groups,current.Groups) &&
            prior.ClearedStops.SequenceEqual(current.ClearedStops) &&
            prior.Onboard==current.Onboard && prior.Seats==current.Seats &&
            SimulationMixedConductorValidation.SameStations(prior,current) &&
            SimulationMixedConductorValidation.SameTicketBooks(prior,current) &&
            SimulationMixedConductorValidation.SameBaggage(prior,current) &&
            SimulationStationCargoValidation.SameWork(before,after) &&
            prior.CoachLocations.Select(row=>row.Equipment.RollingStockId)
                .Order().SequenceEqual(current.CoachLocations
                    .Select(row=>row.Equipment.RollingStockId).Order()) &&
            prior.CoachLocations.Select(row=>row.Equipment with{DeclaredPosition=0})
                .OrderBy(row=>row.RollingStockId)
                .SequenceEqual(current.CoachLocations
                    .Select(row=>row.Equipment with{DeclaredPosition=0})
                    .OrderBy(row=>row.RollingStockId));
    }

    /// <summary>
    /// Checks the secured-for-switching marker after an execution. It is skipped when either side
    /// has no passenger consist.
    /// </summary>
    private static bool MatchesExecutePassengerMarker(
        SimulationConductorJobObservation? previous,
        SimulationConductorJobObservation after,
        SimulationFreightMove receipt)
    {
        if (previous?.Passenger is not {} prior || after.Passenger is not {} current) { return true; }
        // Setting out any car that is part of the passenger capacity clears the marker. Every
        // other move must leave it at its prior value.
        var secured=receipt.Action=="setout-cars" &&
                receipt.CarIds.Any(id => prior.Capacity
                    .Any(unit => unit.RollingStockId == id))
            ? null : prior.SecuredForSwitchingLegIndex;
        return current.SecuredForSwitchingLegIndex==secured;
    }
}
