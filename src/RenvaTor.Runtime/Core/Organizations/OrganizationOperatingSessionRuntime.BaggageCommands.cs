/*
 * Carries out baggage commands on a conductor job's passenger service and returns null on success
 * or an error code string. BaggageCommand checks the command, the engineer and conductor jobs, and
 * the pause flag. It then branches on the action: creating the baggage work, issuing a check
 * against a ticket, or the assignment, handling-window and item-stage actions. Each branch builds
 * a new immutable baggage state through BaggageEvent. Capacity and event-budget checks run before
 * any field is written. Only then are the conductor job state, the baggageAssignments set, the
 * role duty and the revision committed, and passenger reservations refreshed.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Every return before the commit block leaves all fields untouched, so a rejected command has
    /// no side effects.
    /// </summary>
    private string? BaggageCommand(SimulationOperationsCommand command)
    {
        if (!SimulationBaggageProtocol.ValidCommand(command))
        {
            return "simulation_operations_command_invalid";
        }

        // ConductorJobId is dereferenced with ! only after ValidCommand passes. The conductor job
        // must belong to this engineer job and must carry a passenger service.
        if (!jobs.TryGetValue(command.JobId, out var job)
            || !conductorJobs.TryGetValue(command.ConductorJobId!.Value, out var work)
            || work.State.EngineerJobId != job.State.JobId
            || work.State.Passenger is null)
        {
            return "simulation_conductor_job_unknown";
        }

        if (paused)
        {
            return "simulation_operations_paused";
        }

        var passenger = work.State.Passenger;
        var id = command.BaggageJobId!.Value;
        var old = passenger.Baggage;
        // This holds the current membership of the id in baggageAssignments. The claim and release
        // branches change it, and the commit block writes it back.
        var assigned = baggageAssignments.Contains(id);
        RoleClaimCandidate? baggageDuty = null;
        OrganizationBaggageState updated;
        if (command.Action == "create-baggage-work")
        {
            if (!CanCreateBaggage(work))
            {
                return "simulation_baggage_origin_required";
            }

            // The new id must not match any job key or any baggage, station or ticket book id on
            // any conductor job's passenger.
            if (jobs.ContainsKey(id)
                || conductorJobs.ContainsKey(id)
                || hostlerJobs.ContainsKey(id)
                || yardmasterJobs.ContainsKey(id)
                || conductorJobs.Values.Any(row => row.State.Passenger is { } jobPassenger
                    && (jobPassenger.Baggage?.BaggageJobId == id
                        || jobPassenger.Stations.Any(s => s.StationJobId == id)
                        || jobPassenger.TicketBooks.Any(b => b.TicketBookId == id))))
            {
                return "simulation_baggage_job_exists";
            }

            var plan = command.BaggagePlan!;
            // Each capacity unit must name a non-locomotive car of this job, and the job's
            // equipment must equal the train's current equipment, element by element and in order.
            if (plan.Capacity.Any(unit => !work.State.Equipment.Any(car => !car.IsLocomotive && car.RollingStockId == unit.RollingStockId))
                || !work.State.Equipment.SequenceEqual(trains.CaptureEquipment(work.State.TrainId)))
            {
                return "simulation_baggage_equipment_required";
            }

            // A new baggage job starts with no items, no handling windows, no last operator and
            // assignment generation 0.
            var replacement = passenger with
            {
                Baggage = new OrganizationBaggageState(id, plan.Capacity, ImmutableArray<SimulationBaggageItem>.Empty,
                    ImmutableArray<SimulationBaggageHandling>.Empty, null, 0, ImmutableArray<SimulationBaggageEvent>.Empty)
            };
            // When freight is attached, the service plan must still return with the new passenger
            // state in place.
            if (work.State.Freight is { } freight
                && !ServicePlanReturns(work.State with { Passenger = replacement }, freight.Orders.Select(row => row.Order), work.State.Equipment))
            {
                return "simulation_passenger_coach_rejoin_required";
            }
            updated = BaggageEvent(replacement.Baggage!, command);
        }
        else
        {
            // A null Baggage fails here too, because a null id never equals the command's id.
            if (old?.BaggageJobId != id)
            {
                return "simulation_baggage_job_unknown";
            }

            updated = old;
            if (command.Action == "issue-baggage-check")
            {
                var plan = command.BaggageCheckPlan!;
                var book = passenger.TicketBooks.SingleOrDefault(row => row.TicketBookId == plan.TicketBookId);
                var ticket = book?.Tickets.SingleOrDefault(row => row.TicketId == plan.TicketId);
                // The command's ticket assignment generation must equal the book's current one, so
                // a command issued before the book was reassigned is rejected.
                if (book is null || ticket is null || command.TicketAssignmentGeneration != book.AssignmentGeneration
                    || !BaggageIssueEligible(work, book, ticket))
                {
                    return "simulation_baggage_ticket_assignment_required";
                }
                // Single requires exactly one station whose StationJobId matches the book's.
                var role = passenger.Stations.Single(row => row.StationJobId == book.StationJobId).Role;
                if (ObserveRoleDuty(operatorId, NativeCrewDutyPrincipalKind.Human, role, book.TicketBookId, work.State.TrainId, dutyEra)
                    is { } dutyBlock)
                {
                    return dutyBlock;
                }
                if (old.Items.Any(item => item.Check.CheckNumber == plan.CheckNumber))
                {
                    return "simulation_baggage_check_exists";
                }
                // One check may hold at most the largest unit's MaximumPieces. On each leg the
                // ticket rides (board inclusive, alight exclusive), the pieces of checks spanning
                // that leg plus the new pieces must fit the summed capacity. Example: with units
                // of 10 and 6, a 10-piece check is allowed but the total is 16, so a ticket from
                // leg 1 to 3 with 12 pieces already on leg 2 cannot add 5.
                if (plan.Pieces > old.Capacity.Max(unit => unit.MaximumPieces)
                    || Enumerable.Range(ticket.BoardLegIndex, ticket.AlightLegIndex - ticket.BoardLegIndex).Any(leg =>
                        old.Items.Where(item => item.Check.OriginLegIndex <= leg && item.Check.DestinationLegIndex > leg)
                            .Sum(item => item.Check.Pieces) + plan.Pieces > old.Capacity.Sum(unit => unit.MaximumPieces)))
                {
                    return "simulation_baggage_capacity_exceeded";
                }

                var check = new SimulationBaggageCheck(Guid.NewGuid(), book.TicketBookId, ticket.TicketId, ticket.GroupId,
                    ticket.Count, ticket.BoardLegIndex, ticket.AlightLegIndex, plan.CheckNumber, plan.Pieces, plan.Description);
                updated = old with { Items = old.Items.Add(new SimulationBaggageItem(check, "checked", null)) };
                // The event records the book's assignment generation and the sequence of the
                // book's last event.
                updated = BaggageEvent(updated, command, check, null, null, null, book.AssignmentGeneration, book.Events[^1].Sequence);
            }
            else
            {
                // This applies to claims too, so a claim based on a stale generation is refused.
                if (command.BaggageAssignmentGeneration != old.AssignmentGeneration)
                {
                    return "simulation_baggage_assignment_changed";
                }

                // Claiming is the only action allowed while this id is not assigned.
                if (command.Action != "claim-baggage-work" && !assigned)
                {
                    return "simulation_baggage_assignment_required";
                }
                var actions = BaggageActions(work);
                if (!actions.Contains(command.Action))
                {
                    return "simulation_baggage_action_unavailable";
                }
                if (command.Action == "claim-baggage-work")
                {
                    // The generation is raised by one below, and stopping at MaxValue - 1 keeps
                    // that increment from overflowing.
                    if (old.AssignmentGeneration >= long.MaxValue - 1)
                    {
                        return "simulation_operations_capacity";
                    }

                    // The prepared duty goes into baggageDuty, and CommitRoleClaim applies it only
                    // after every later check passes.
                    if (PrepareRoleClaim(operatorId, NativeCrewDutyPrincipalKind.Human, "Baggage Handler", id,
                        work.State.TrainId, old.AssignmentGeneration + 1, dutyEra, out baggageDuty) is { } dutyBlock)
                    {
                        return dutyBlock;
                    }
                }
                else if (command.Action is not "release-baggage-work" and not "secure-baggage-equipment"
                    && ObserveRoleDuty(operatorId, NativeCrewDutyPrincipalKind.Human, "Baggage Handler", id,
                        work.State.TrainId, dutyEra) is { } ongoingDutyBlock)
                {
                    // Release and secure skip this ongoing-duty check. Every other non-claim
                    // action is blocked by an active duty conflict.
                    return ongoingDutyBlock;
                }
                if (command.Action == "claim-baggage-work")
                {
                    if (old.AssignmentGeneration >= long.MaxValue - 1)
                    {
                        return "simulation_operations_capacity";
                    }
                    // The event is built inline so it carries the new generation, whereas
                    // BaggageEvent would record the old one.
                    updated = old with
                    {
                        AssignmentGeneration = old.AssignmentGeneration + 1,
                        LastAssignedOperatorId = operatorId,
                        Events = old.Events.Add(new SimulationBaggageEvent(old.Events.Length + 1L,
                            scope.SessionId, tick, command.Action, operatorId, old.AssignmentGeneration + 1,
                            null, null, null, null, command.BaggageEvidence, command.BaggagePresentedCheckNumber))
                    };
                    assigned = true;
                }
                else if (command.Action == "release-baggage-work")
                {
                    // The event keeps the current generation. assigned = false removes the id from
                    // baggageAssignments at commit.
                    updated = BaggageEvent(old, command);
                    assigned = false;
                }
                else if (command.Action is "begin-baggage-handling" or "secure-baggage-equipment")
                {
                    var unit = command.BaggageRollingStockId!.Value;
                    var location = BaggageLocations(work.State).SingleOrDefault(row => row.Equipment.RollingStockId == unit);
                    // The unit must stand at a service leg that is not yet in ClearedStops.
                    if (location?.ServiceLegIndex is not { } leg || passenger.ClearedStops.Contains(leg))
                    {
                        return "simulation_baggage_actual_stop_required";
                    }
                    var opening = command.Action == "begin-baggage-handling";
                    // This rejects opening a window that is already open or closing one that is
                    // already closed.
                    if (location.HandlingOpen == opening)
                    {
                        return "simulation_baggage_handling_state_changed";
                    }
                    // A unit cannot be secured while it still holds loaded items whose destination
                    // is this leg.
                    if (!opening && old.Items.Any(item => item.Stage == "loaded"
                        && item.RollingStockId == unit && item.Check.DestinationLegIndex == leg))
                    {
                        return "simulation_baggage_unload_required";
                    }
                    var handling = new SimulationBaggageHandling(unit, leg, opening);
                    // Handling keeps at most one row per unit, sorted by unit id so the order
                    // stays stable.
                    var next = old with
                    {
                        Handling = old.Handling.Where(row => row.RollingStockId != unit)
                            .Append(handling).OrderBy(row => row.RollingStockId).ToImmutableArray()
                    };
                    updated = BaggageEvent(next, command, null, null, unit, leg, null);
                }
                else
                {
                    var item = old.Items.SingleOrDefault(row =>
                        row.Check.CheckId == command.BaggageCheckId);
                    if (item is null)
                    {
                        return "simulation_baggage_check_unknown";
                    }
                    // Items move checked → received → tagged → loaded → unloaded → claimed. Any
                    // other action is treated as the final claim step. For example, load-baggage
                    // requires the item to be tagged and sets it to loaded.
                    var stage = command.Action switch
                    {
                        "receive-baggage" => "received",
                        "tag-baggage" => "tagged",
                        "load-baggage" => "loaded",
                        "unload-baggage" => "unloaded",
                        _ => "claimed"
                    };
                    var expected = command.Action switch
                    {
                        "receive-baggage" => "checked",
                        "tag-baggage" => "received",
                        "load-baggage" => "tagged",
                        "unload-baggage" => "loaded",
                        _ => "unloaded"
                    };
                    if (item.Stage != expected)
                    {
                        return "simulation_baggage_stage_changed";
                    }
                    // Tagging and claiming both require the presented check number to match the
                    // item's.
                    if (command.Action is "tag-baggage" or "claim-checked-baggage"
                        && command.BaggagePresentedCheckNumber != item.Check.CheckNumber)
                    {
                        return "simulation_baggage_claim_check_mismatch";
                    }
                    // Only loading takes the unit from the command; other steps keep the unit the
                    // item already has.
                    var unit = command.Action == "load-baggage"
                        ? command.BaggageRollingStockId
                        : item.RollingStockId;
                    // Unloading and claiming happen at the destination leg; the other steps happen
                    // at the origin leg.
                    var leg = command.Action is "unload-baggage" or "claim-checked-baggage"
                        ? item.Check.DestinationLegIndex : item.Check.OriginLegIndex;
                    if (command.Action is "load-baggage" or "unload-baggage")
                    {
                        var row = BaggageLocations(work.State).SingleOrDefault(row => row.Equipment.RollingStockId == unit);
                        // The unit must be at the expected leg, that stop must not be cleared, and
                        // its handling window must be open.
                        if (row?.ServiceLegIndex != leg || passenger.ClearedStops.Contains(leg))
                        {
                            return "simulation_baggage_actual_stop_required";
                        }
                        if (!row.HandlingOpen)
                        {
                            return "simulation_baggage_begin_handling_required";
                        }
                        // The unit's loaded pieces plus this check's pieces must not exceed that
                        // unit's MaximumPieces.
                        if (command.Action == "load-baggage"
                            && OrganizationOperatingSessionStateReader.ServiceLoadedPieces(work.State, unit!.Value) + item.Check.Pieces
                                > old.Capacity.Single(row => row.RollingStockId == unit).MaximumPieces)
                        {
                            return "simulation_baggage_capacity_exceeded";
                        }
                    }
                    var updatedBaggage = old with
                    {
                        Items = old.Items.Select(row => row == item
                            ? row with { Stage = stage, RollingStockId = unit }
                            : row).ToImmutableArray()
                    };
                    updated = BaggageEvent(updatedBaggage, command, null, item.Check.CheckId, unit, leg, null);
                }
            }
        }

        var nextWork = work.State with { Passenger = passenger with { Baggage = updated } };
        // The candidate job state must still fit every service-wide piece commitment.
        if (!OrganizationOperatingSessionStateReader.ServicePieceCommitmentsFit(nextWork))
        {
            return "simulation_baggage_capacity_exceeded";
        }
        // Recorded events plus the projected remaining events must stay within 192. The freight
        // and whole-session capacity checks run on the state as it would be with the next revision
        // and the prepared duty.
        if (updated.Events.Length + RemainingBaggageEvents(updated) > 192 || !ConductorFreightFits(work, nextWork)
            || !Capacity(CaptureState() with { Revision = revision + 1, CrewDuty = RoleDuty(baggageDuty) }))
        {
            return "simulation_operations_capacity";
        }

        // This is the first write, reached only after every check has passed.
        work.State = nextWork;
        if (assigned)
        {
            baggageAssignments.Add(id);
        }
        else
        {
            baggageAssignments.Remove(id);
        }
        // A claim commits the prepared duty and a release ends the operator's tenure on this
        // baggage job. Other actions leave duties alone.
        if (command.Action == "claim-baggage-work")
        {
            CommitRoleClaim(baggageDuty);
        }
        else if (command.Action == "release-baggage-work")
        {
            EndRoleTenure(operatorId, id);
        }

        // Reservations are refreshed after the revision bump so that they see the new passenger
        // state.
        revision += 1;
        RefreshPassengerReservations();
        return null;
    }

    /// <summary>
    /// Appends one event numbered Events.Length + 1. The generation defaults to the state's current
    /// one unless the caller passes another, and bookSequence is set only when a check is issued.
    /// </summary>
    private OrganizationBaggageState BaggageEvent(OrganizationBaggageState state, SimulationOperationsCommand command,
        SimulationBaggageCheck? check = null, Guid? checkId = null, Guid? unit = null, int? leg = null, long? generation = null,
        long? bookSequence = null)
    {
        var updated = state with
        {
            Events = state.Events.Add(new SimulationBaggageEvent(state.Events.Length + 1L,
                scope.SessionId, tick, command.Action, operatorId, generation ?? state.AssignmentGeneration,
                check, checkId, unit, leg, command.BaggageEvidence, command.BaggagePresentedCheckNumber) { TicketBookSequence = bookSequence })
        };
        return updated;
    }

    /// <summary>
    /// Projects how many more events the baggage may still produce: a fixed count per item by
    /// stage, one per open handling window, and 2 more. Example: one checked item and one open
    /// window give 9 + 1 + 2 = 12.
    /// </summary>
    private static int RemainingBaggageEvents(OrganizationBaggageState state) =>
        state.Items.Sum(item => item.Stage switch
        {
            "checked" => 9,
            "received" => 8,
            "tagged" => 7,
            "loaded" => 4,
            "unloaded" => 1,
            _ => 0
        }) + state.Handling.Count(window => window.Open) + 2;

    /// <summary>
    /// Reserves 1024 bytes per projected remaining event. A job without baggage reserves 0.
    /// </summary>
    private static long RemainingBaggageBytes(OrganizationConductorJobState state) =>
        (state.Passenger?.Baggage is { } baggage ? RemainingBaggageEvents(baggage) : 0) * 1024L;

    /// <summary>
    /// True for the named conductor lifecycle actions and for any action the freight or passenger
    /// protocols recognize.
    /// </summary>
    internal static bool ConductorAction(string action) =>
        action is "create-conductor" or "cancel-conductor" or "claim-conductor" or "ready-conductor"
            or "review-conductor-briefing"
            or "confirm-conductor-consist"
            or "hold-conductor" or "release-conductor" or "complete-conductor"
            || SimulationConductorFreightProtocol.IsAction(action)
            || SimulationPassengerProtocol.IsAction(action);

    private static bool ConductorTerminal(string stage) => OrganizationOperatingSessionStateReader.ConductorTerminal(stage);

    /// <summary>
    /// Snapshots are sorted by ConductorJobId so the order does not depend on dictionary order.
    /// </summary>
    private ImmutableArray<OrganizationConductorJobState> ConductorState() =>
        [.. conductorJobs.Values.Select(row => row.State).OrderBy(row => row.ConductorJobId)];
}
