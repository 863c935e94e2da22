/*
 * Processes baggage commands for a passenger conductor job and builds the read-only view of that
 * baggage work. BaggageCommand looks up the engineer context through lookup and the conductor job
 * in jobs, then branches on the command's action string. Each branch derives a new
 * OrganizationBaggageState and records it through BaggageEvent. The result is checked against
 * piece commitments and an event budget, then stored with CommitPassenger. Only after a successful
 * commit is the baggageAssignments map updated, and CaptureBaggage reads that same map to report
 * who holds the work.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
    private readonly Guid sessionId;
    /// <summary>
    /// Resolves an engineer job id to its conductor context; callers here treat a null result as an
    /// unknown job.
    /// </summary>
    private readonly Func<Guid, NativePhysicalConductorContext> lookup;
    private readonly Func<long> completedTick;
    private readonly ImmutableArray<SimulationFreightMove> freightMoves;
    private bool retired;

    /// <summary>
    /// Validates and applies one baggage command from actor. Every failed check returns Refused
    /// with a reason code and leaves the job and the assignment map untouched.
    /// </summary>
    private NativePhysicalConductorResult BaggageCommand(SimulationOperationsCommand command, Guid actor)
    {
        if (!PhysicalOperationsProtocol.ValidCommand(command))
            return Refused("simulation_operations_command_invalid");
        var source = lookup(command.JobId);
        // The source context must exist and describe the same engineer job the command names.
        if (source is null || source.EngineerJobId != command.JobId)
            return Refused("simulation_operations_job_unknown");
        // The conductor job must belong to that engineer job and must carry passenger state, since
        // baggage lives inside it.
        if (!jobs.TryGetValue(command.ConductorJobId!.Value, out var work) ||
            work.State.EngineerJobId != command.JobId ||
            work.State.Passenger is not { } passenger)
            return Refused("simulation_conductor_job_unknown");
        var baggageJobId = command.BaggageJobId!.Value;
        var old = passenger.Baggage;
        // Captures the current holder of the baggage work, if any, before any branch runs.
        var assigned = baggageAssignments.TryGetValue(baggageJobId, out var operatorId)
            ? operatorId
            : (Guid?)null;
        // Decides the map update after commit. True keeps the work assigned to assigned, or to
        // actor when no one held it, and false removes the entry. The default keeps an existing
        // holder and leaves unheld work unheld.
        var assignmentChanged = assigned.HasValue;

        OrganizationBaggageState baggage;
        if (command.Action == "create-baggage-work")
        {
            if (work.AssignedOperatorId != actor)
                return Refused("simulation_conductor_assignment_required");
            if (!Current(work.State, source))
                return Refused("simulation_conductor_source_changed");
            if (!CanCreateBaggage(work, source))
                return Refused("simulation_baggage_origin_required");
            if (OccupiedWorkId(baggageJobId)) return Refused("simulation_baggage_job_exists");
            var plan = command.BaggagePlan!;
            // Every capacity unit in the plan must name a non-locomotive car in the job's current
            // equipment.
            if (plan.Capacity.Any(unit => !work.State.Equipment.Any(car =>
                    !car.IsLocomotive && car.RollingStockId == unit.RollingStockId)))
                return Refused("simulation_baggage_equipment_required");
            // New baggage starts with the plan's capacity, no items or handling windows, no last
            // operator and generation 0.
            var withBaggage = passenger with
            {
                Baggage = new(baggageJobId, plan.Capacity, [], [], null, 0,
                    [])
            };
            // When freight orders exist, the passenger plan with the added baggage capacity must
            // still let the coaches rejoin.
            if (work.State.Freight is { } candidateFreight &&
                !PassengerPlanReturnsCoaches(ServiceCapacityIds(withBaggage),
                    candidateFreight.Orders.Select(row => row.Order), work.State.Equipment))
                return Refused("simulation_passenger_coach_rejoin_required");
            baggage = BaggageEvent(withBaggage.Baggage, command, actor,
                null, null, null, null, null, null);
            // Newly created work is left unassigned, so it must be claimed before any handling
            // action.
            assignmentChanged = false;
        }
        else
        {
            if (old is null || old.BaggageJobId != baggageJobId)
                return Refused("simulation_baggage_job_unknown");
            baggage = old;
            if (command.Action == "issue-baggage-check")
            {
                var plan = command.BaggageCheckPlan!;
                var book = TicketBooks(passenger).SingleOrDefault(row =>
                    row.TicketBookId == plan.TicketBookId);
                var ticket = book?.Tickets.SingleOrDefault(row 
                    => row.TicketId == plan.TicketId);
                // The ticket book's assignment generation must match the one the command was built
                // against, so a stale command is refused.
                if (book is null || ticket is null ||
                    command.TicketAssignmentGeneration != book.AssignmentGeneration ||
                    !BaggageIssueEligible(work, source, book, ticket))
                    return Refused("simulation_baggage_ticket_assignment_required");
                // Only the operator currently holding the ticket book may issue a check against
                // it.
                if (!ticketAssignments.TryGetValue(book.TicketBookId, out var ticketHolder) ||
                    ticketHolder != actor)
                    return Refused("simulation_baggage_ticket_assignment_required");
                if (old.Items.Any(item => item.Check.CheckNumber == plan.CheckNumber))
                    return Refused("simulation_baggage_check_exists");
                // A check may not exceed the largest single unit. For each leg the ticket rides,
                // existing pieces plus the new ones may not exceed the total capacity. Example:
                // units of 10 and 6 give a total of 16. A ticket from leg 1 to leg 3 covers legs 1
                // and 2, and an existing 9-piece check over legs 0 to 2 covers leg 1, so 8 new
                // pieces give 9+8=17, which is refused.
                if (plan.Pieces > old.Capacity.Max(unit => unit.MaximumPieces) ||
                    Enumerable.Range(ticket.BoardLegIndex,
                        ticket.AlightLegIndex - ticket.BoardLegIndex).Any(leg =>
                        old.Items.Where(item => item.Check.OriginLegIndex <= leg &&
                            item.Check.DestinationLegIndex > leg).Sum(item => item.Check.Pieces) +
                        plan.Pieces > old.Capacity.Sum(unit => unit.MaximumPieces)))
                    return Refused("simulation_baggage_capacity_exceeded");
                // Each check gets a fresh id and copies the ticket's group, count and leg span.
                var check = new SimulationBaggageCheck(Guid.NewGuid(),
                    book.TicketBookId, ticket.TicketId, ticket.GroupId,
                    ticket.Count, ticket.BoardLegIndex, ticket.AlightLegIndex,
                    plan.CheckNumber, plan.Pieces, plan.Description);
                baggage = old with
                {
                    Items = old.Items.Add(new(check, "checked", null))
                };
                // The event records the ticket book generation and the sequence of that book's
                // latest event.
                baggage = BaggageEvent(baggage, command, actor, check,
                    null, null, null, book.AssignmentGeneration,
                    book.Events[^1].Sequence);
            }
            else
            {
                // All remaining actions require the baggage assignment generation the command saw.
                if (command.BaggageAssignmentGeneration != old.AssignmentGeneration)
                    return Refused("simulation_baggage_assignment_changed");
                // Claim is allowed when the work is unassigned or already held by actor; every
                // other action needs actor to be the holder.
                if (command.Action == "claim-baggage-work" &&
                    assigned is { } assignedOperator && assignedOperator != actor)
                    return Refused("simulation_baggage_assignment_required");
                if (command.Action != "claim-baggage-work" && assigned != actor)
                    return Refused("simulation_baggage_assignment_required");
                if (!BaggageActions(work, source, old).Contains(command.Action))
                    return Refused("simulation_baggage_action_unavailable");
                if (command.Action == "claim-baggage-work")
                {
                    // Keeps the incremented generation within range of long.
                    if (old.AssignmentGeneration >= long.MaxValue - 1)
                        return Refused("simulation_operations_capacity");
                    baggage = BaggageEvent(old with
                    {
                        AssignmentGeneration = old.AssignmentGeneration + 1,
                        LastAssignedOperatorId = actor,
                    }, command, actor);
                    // A claim leaves the work held, and the map update stores actor.
                    assignmentChanged = true;
                }
                else if (command.Action == "release-baggage-work")
                {
                    baggage = BaggageEvent(old, command, actor);
                    // Release clears the holder by removing the map entry after commit.
                    assignmentChanged = false;
                }
                else if (command.Action is "begin-baggage-handling" or "secure-baggage-equipment")
                {
                    var unit = command.BaggageRollingStockId!.Value;
                    // The car must be at a service stop that has not yet been cleared.
                    var location = BaggageLocations(work.State, source).SingleOrDefault(
                        row => row.Equipment.RollingStockId == unit);
                    if (location?.ServiceLegIndex is not { } leg ||
                        passenger.ClearedStops.Contains(leg))
                        return Refused("simulation_baggage_actual_stop_required");
                    var open = command.Action == "begin-baggage-handling";
                    // Opening an already open window, or closing a closed one, is refused as a
                    // stale command.
                    if (location.HandlingOpen == open)
                        return Refused("simulation_baggage_handling_state_changed");
                    // Handling cannot be closed on a car while loaded items bound for this stop
                    // remain aboard.
                    if (!open && old.Items.Any(item =>
                        item.Stage == "loaded" && item.RollingStockId == unit &&
                        item.Check.DestinationLegIndex == leg))
                        return Refused("simulation_baggage_unload_required");
                    var window = new SimulationBaggageHandling(unit, leg, open);
                    // Replaces any earlier window for this car and keeps the windows ordered by
                    // car id.
                    var updated = old with
                    {
                        Handling = old.Handling.Where(row => row.RollingStockId != unit)
                            .Append(window).OrderBy(row => row.RollingStockId)
                            .ToImmutableArray()
                    };
                    baggage = BaggageEvent(updated, command, actor,
                        null, null, unit, leg, null, null);
                    assignmentChanged = true;
                }
                else
                {
                    var item = old.Items.SingleOrDefault(row =>
                        row.Check.CheckId == command.BaggageCheckId);
                    if (item is null)
                        return Refused("simulation_baggage_check_unknown");
                    // The item stages advance checked, received, tagged, loaded, unloaded,
                    // claimed. Any action not named here maps to the claim step.
                    var stage = command.Action switch
                    {
                        "receive-baggage" => "received",
                        "tag-baggage" => "tagged",
                        "load-baggage" => "loaded",
                        "unload-baggage" => "unloaded",
                        _ => "claimed",
                    };
                    var expected = command.Action switch
                    {
                        "receive-baggage" => "checked",
                        "tag-baggage" => "received",
                        "load-baggage" => "tagged",
                        "unload-baggage" => "loaded",
                        _ => "unloaded",
                    };
                    if (item.Stage != expected)
                        return Refused("simulation_baggage_stage_changed");
                    // Tagging and final claim both require the presented claim check number to
                    // match the item's.
                    if ((command.Action is "tag-baggage" or "claim-checked-baggage") &&
                        command.BaggagePresentedCheckNumber != item.Check.CheckNumber)
                        return Refused("simulation_baggage_claim_check_mismatch");
                    // Load takes the car from the command; later steps keep the car the item was
                    // loaded on.
                    Guid? unit = command.Action == "load-baggage"
                        ? command.BaggageRollingStockId : item.RollingStockId;
                    // Unload and claim happen at the item's destination leg; receive, tag and load
                    // happen at its origin leg.
                    var stop = command.Action is "unload-baggage" or "claim-checked-baggage"
                        ? item.Check.DestinationLegIndex : item.Check.OriginLegIndex;
                    if (command.Action is "load-baggage" or "unload-baggage")
                    {
                        var location = BaggageLocations(work.State, source)
                            .SingleOrDefault(row => row.Equipment.RollingStockId == unit);
                        // The car must stand at that exact stop, the stop must not be cleared, and
                        // a handling window must be open there.
                        if (location?.ServiceLegIndex != stop ||
                            passenger.ClearedStops.Contains(stop))
                            return Refused("simulation_baggage_actual_stop_required");
                        if (!location.HandlingOpen)
                            return Refused("simulation_baggage_begin_handling_required");
                        // A load may not push the car's loaded pieces past that car's own maximum.
                        // For example, 4 loaded plus 3 new against a maximum of 6 is refused.
                        if (command.Action == "load-baggage" &&
                            OrganizationOperatingSessionStateReader.ServiceLoadedPieces(
                                work.State, unit!.Value) + item.Check.Pieces >
                            old.Capacity.Single(row => row.RollingStockId == unit).MaximumPieces)
                            return Refused("simulation_baggage_capacity_exceeded");
                    }
                    // Only the matched item changes stage and car; all others are kept as they
                    // were.
                    var updatedItems = old.Items.Select(row => row != item ? row
                        : row with { Stage = stage, RollingStockId = unit }).ToImmutableArray();
                    baggage = BaggageEvent(old with { Items = updatedItems }, command, actor,
                        null, item.Check.CheckId, unit, stop, null, null);
                }
            }
        }
        var updatedState = work.State with
        {
            Passenger = passenger with { Baggage = baggage }
        };
        // A final whole-state check of piece commitments runs after every branch, including
        // branches that made no capacity check of their own.
        if (!OrganizationOperatingSessionStateReader.ServicePieceCommitmentsFit(
                updatedState))
            return Refused("simulation_baggage_capacity_exceeded");
        // The events already recorded plus those still expected for this baggage must stay within
        // 192.
        if (baggage.Events.Length + RemainingBaggageEvents(baggage) > 192)
            return Refused("simulation_operations_capacity");
        // Commit runs before the assignment map is touched, so a refused commit leaves assignments
        // as they were.
        var result = CommitPassenger(work, updatedState);
        if (!result.Success) return result;
        if (assignmentChanged)
            baggageAssignments[baggageJobId] = assigned ?? actor;
        else
            baggageAssignments.Remove(baggageJobId);
        return result;
    }

    /// <summary>
    /// Returns null when the job carries no baggage. Otherwise it combines the stored baggage state
    /// with the current holder, locations and available actions.
    /// </summary>
    private SimulationBaggageWork? CaptureBaggage(Work work)
    {
        var baggage = work.State.Passenger?.Baggage;
        if (baggage is null) return null;
        var source = lookup(work.State.EngineerJobId);
        return new(
            baggage.BaggageJobId, baggage.Capacity, baggage.Items,
            baggage.Handling,
            baggageAssignments.TryGetValue(baggage.BaggageJobId, out var operatorId)
                ? operatorId : null,
            baggage.AssignmentGeneration,
            !baggageAssignments.ContainsKey(baggage.BaggageJobId) &&
                !BaggageFinished(baggage),
            BaggageLocations(work.State, source), baggage.Events,
            BaggageActions(work, source, baggage),
            baggage.Handling.Any(window => window.Open) ?
                "simulation_baggage_handling_open" : null);
    }
}
