/*
 * Applies passenger commands to a conductor job: it checks each request against the engineer
 * context, sends it to the handler for saving the plan, allocating groups, boarding or alighting,
 * securing for switching or clearing a platform, and stores the new state. Each handler builds a
 * new immutable job state, appends an event and passes it to CommitPassenger, the only place in
 * this file that assigns work.State, and only when the fact budget allows it. AddPassengerActions
 * offers actions under the same conditions the command path checks. The plan must be saved at
 * origin before boarding, alighting or platform clearing is possible, and saving resets the stage
 * to "checking". PassengerObservation and PassengerDepartureRefusal read the stored state without
 * changing it.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
        private NativePhysicalConductorResult AllocatePassengers(Work work, Guid actor,
        SimulationOperationsCommand command, NativePhysicalConductorContext engineer)
    {
        // The caller has already refused commands when Passenger is null, so the state is
        // dereferenced directly; SingleOrDefault returns null for an unknown group id.
        var passenger = work.State.Passenger!;
        var group = passenger.Groups.SingleOrDefault(row => row.Group.GroupId == command.PassengerGroupId);
        var allocations = command.PassengerAllocations!.Value;
        if (group == null || !CanAllocatePassenger(work.State, engineer, group))
            return Refused("simulation_passenger_allocation_unavailable");
        // Allocated counts must add up to the group's full size, and every referenced unit must
        // appear in the plan's capacity, e.g. a group of 12 split 8 + 4 over two listed coaches
        // passes, while 8 + 3 is refused.
        if (allocations.Sum(row => row.Count) != PassengerCount(group)
            || allocations.Any(row => !passenger.Capacity.Any(unit => unit.RollingStockId == row.RollingStockId)))
            return Refused("simulation_passenger_allocation_count_required");
        // The location check runs only when the attached stop resolves to a value other than -1,
        // or when -1 is already in ClearedStops.
        if ((AttachedPassengerStop(work.State, engineer) ?? -1) != -1 || passenger.ClearedStops.Contains(-1))
        {
            // Only groups still waiting are checked: each allocated unit must currently be at a
            // location on the group's boarding leg.
            if (group.Status == "waiting")
            {
                var locations = PassengerLocations(work.State, engineer);
                if (allocations.Any(row => !locations.Any(location =>
                    location.Equipment.RollingStockId == row.RollingStockId
                    && location.ServiceLegIndex == group.Group.BoardLegIndex)))
                {
                    return Refused("simulation_passenger_service_location_required");
                }
            }
        }
        // The new allocations replace this group's earlier ones before the capacity check, so the
        // check covers the whole updated plan and not only the change.
        var updated = ImmutableArray.ToImmutableArray(
            passenger.Groups.Select(row => row.Group.GroupId == group.Group.GroupId ? row with { Allocations = allocations } : row));
        if (!OrganizationOperatingSessionStateReader.PassengerAllocationCapacity(passenger.Capacity, updated))
            return Refused("simulation_passenger_allocation_capacity_exceeded");
        // Both the previous and the new units are unsecured, so a coach that lost this group is
        // treated as touched as well.
        var units = group.Allocations.Select(row => row.RollingStockId).Concat(allocations.Select(row => row.RollingStockId)).ToHashSet();
        var next = UnsecurePassenger(work.State with { Passenger = passenger with { Groups = updated } }, units);
        // The allocations travel on the event, and the hold from AttachedHold becomes the
        // stop-train id of the result.
        return CommitPassenger(work, Event(next, "passengers-allocated", actor,
            group.Group.GroupId.ToString("D"), allocations), AttachedHold(next, engineer, units));
    }

        /// <summary>
        /// Relies on the base Event appending the new entry last, then rewrites that last entry to
        /// carry the allocations.
        /// </summary>
        private OrganizationConductorJobState Event(OrganizationConductorJobState state, string kind,
        Guid actor, string text, ImmutableArray<SimulationPassengerAllocation> allocations)
    {
        var withEvent = Event(state, kind, actor, text);
        return withEvent with
        {
            Events = withEvent.Events.SetItem(
                withEvent.Events.Length - 1,
                withEvent.Events[^1] with { Allocations = allocations })
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure decides the refusal code: command shape,
    /// engineer job, conductor job, closed stage, operator assignment, source freshness, then any
    /// active hold.
    /// </summary>
    private NativePhysicalConductorResult PassengerCommand(SimulationOperationsCommand command, Guid actor)
    {
        if (!PhysicalOperationsProtocol.ValidCommand(command))
            return Refused("simulation_operations_command_invalid");
        var context = lookup(command.JobId);
        if (context == null || context.EngineerJobId != command.JobId)
            return Refused("simulation_operations_job_unknown");
        var conductorId = command.ConductorJobId!.Value;
        if (!jobs.TryGetValue(conductorId, out var work) || work.State.EngineerJobId != command.JobId)
            return Refused("simulation_conductor_job_unknown");
        if (Terminal(work.State.Stage))
            return Refused("simulation_conductor_closed");
        if (work.AssignedOperatorId != actor)
            return Refused("simulation_conductor_assignment_required");
        if (!Current(work.State, context))
            return Refused("simulation_conductor_source_changed");
        if (work.State.HoldText != null)
            return Refused("simulation_conductor_hold_active");
        // Saving is handled before the Passenger null check because it is the step that creates
        // the passenger state.
        if (command.Action == "save-conductor-passengers")
        {
            if (context == null || !context.Stopped || !context.EngineerAssigned || context.EngineerTerminal)
                return Refused("simulation_conductor_stopped_job_required");
            return SavePassengers(work, actor, command, context);
        }
        if (work.State.Passenger == null)
            return Refused("simulation_passenger_action_unavailable");
        // Allocating and securing parked coaches depend only on parked-passenger authority, not on
        // the ready stage or the review flags.
        if (command.Action is "allocate-conductor-passengers" or "secure-conductor-parked-coaches")
        {
            if (!ParkedPassengerAuthority(work, context!))
                return Refused("simulation_passenger_action_unavailable");
            return command.Action == "allocate-conductor-passengers"
                ? AllocatePassengers(work, actor, command, context!)
                : SecureParkedCoaches(work, actor, command, context!);
        }
        if (command.Action is "board-conductor-passengers" or "alight-conductor-passengers")
        {
            if (!ParkedPassengerAuthority(work, context!))
                return Refused("simulation_passenger_action_unavailable");
            var group = work.State.Passenger.Groups.SingleOrDefault(row => row.Group.GroupId == command.PassengerGroupId);
            if (group == null)
                return Refused("simulation_passenger_group_unknown");
            var groupStop = PassengerGroupStop(work.State, context!, group);
            if (!groupStop.HasValue)
                return Refused("simulation_passenger_service_location_required");
            if (command.Action == "board-conductor-passengers" && StationAcceptancePending(work.State.Passenger, groupStop.Value))
                return Refused("simulation_station_acceptance_required");
            // Boarding or alighting a group that involves only parked coaches skips the
            // stopped-train and review requirements; otherwise the train must be stopped and the
            // job ready with the consist confirmed, though BriefingReviewed is not checked here.
            if (!ParkedOnlyParty(work.State, context!, group))
            {
                if (context == null || !context.Stopped || !context.EngineerAssigned || context.EngineerTerminal
                    || work.State.Stage != "ready" || !work.State.ConsistConfirmed)
                {
                    // The code reports a stopped-job failure ahead of a review failure when both
                    // apply.
                    return Refused(context == null || !context.Stopped || !context.EngineerAssigned || context.EngineerTerminal
                        ? "simulation_conductor_stopped_job_required" : "simulation_conductor_review_required");
                }
            }
            return ExchangeGroup(work, actor, command, context!, groupStop.Value);
        }
        // From here on every action needs a stopped, assigned, non-terminal engineer and a fully
        // reviewed job.
        if (context == null || !context.Stopped || !context.EngineerAssigned || context.EngineerTerminal)
            return Refused("simulation_conductor_stopped_job_required");
        if (work.State.Stage != "ready" || !work.State.BriefingReviewed || !work.State.ConsistConfirmed)
            return Refused("simulation_conductor_review_required");
        // Securing for switching is checked before the switching guard below, so it is still
        // accepted while switching or returning.
        if (command.Action == "secure-conductor-platform-for-switching")
        {
            var switchingStop = AttachedPassengerStop(work.State, context);
            if (!switchingStop.HasValue || !PassengerStops(work.State).Contains(switchingStop.Value)
                || work.State.Passenger.ClearedStops.Contains(switchingStop.Value))
            {
                return Refused("simulation_passenger_action_unavailable");
            }
            return SecureForSwitching(work, actor, switchingStop.Value);
        }
        if (SwitchingOrReturning(work.State))
            return Refused("simulation_conductor_switching_required");
        // Every other action reaches this point and is handled as a platform clear, which needs an
        // attached passenger stop that is not already cleared.
        var stopValue = AttachedPassengerStop(work.State, context);
        if (!stopValue.HasValue || !PassengerStops(work.State).Contains(stopValue.Value)
            || work.State.Passenger.ClearedStops.Contains(stopValue.Value))
        {
            return Refused("simulation_passenger_action_unavailable");
        }
        var stop = stopValue.Value;
        if (StationAcceptancePending(work.State.Passenger, stop))
            return Refused("simulation_station_acceptance_required");
        return ClearPlatform(work, actor, context, stop);
    }

    /// <summary>
    /// Saving is limited to the origin, and refused once any station, baggage or passenger-related
    /// event exists, so an active plan cannot be replaced.
    /// </summary>
    private NativePhysicalConductorResult SavePassengers(Work work, Guid actor,
        SimulationOperationsCommand command, NativePhysicalConductorContext context)
    {
        if (!context.AtOrigin)
            return Refused("simulation_passenger_action_unavailable");
        if (SwitchingOrReturning(work.State))
            return Refused("simulation_conductor_switching_required");
        if (!Stations(work.State.Passenger).IsEmpty || work.State.Passenger?.Baggage != null
            || work.State.Events.Any(entry => entry.Kind is "passengers-boarded" or "passengers-alighted"
                or "platform-cleared" or "platform-secured-for-switching" or "switching-begun"
                or "passengers-allocated" or "station-passengers-accepted"))
        {
            return Refused("simulation_passenger_action_unavailable");
        }
        var plan = command.PassengerPlan!;
        var failure = ValidatePassengerPlan(context, work.State, plan);
        if (failure != null)
            return Refused(failure);
        var mixed = MixedPassengerPlanRefusal(work.State, plan);
        if (mixed != null)
            return Refused(mixed);
        // Every group starts "waiting" with no cleared stops, and BriefingReviewed and Stage are
        // reset so the ready-stage actions stay unavailable until the job is reviewed again.
        var next = work.State with
        {
            Passenger = new OrganizationConductorPassengerState(
                plan.Capacity,
                ImmutableArray.ToImmutableArray(plan.Groups.Select(group => new SimulationPassengerProgress(group, "waiting"))),
                []),
            BriefingReviewed = false,
            Stage = "checking"
        };
        return CommitPassenger(work, Event(next, "passengers-saved", actor, null));
    }

        /// <summary>
        /// Moves one group along waiting → onboard → alighted; a group can only board at its
        /// BoardLegIndex and only alight at its AlightLegIndex.
        /// </summary>
        private NativePhysicalConductorResult ExchangeGroup(Work work, Guid actor,
        SimulationOperationsCommand command, NativePhysicalConductorContext context, int stop)
    {
        var passenger = work.State.Passenger!;
        var progress = passenger.Groups.SingleOrDefault(row => row.Group.GroupId == command.PassengerGroupId);
        if (progress == null)
            return Refused("simulation_passenger_group_unknown");
        var boarding = command.Action == "board-conductor-passengers";
        if (boarding ? progress.Status != "waiting" || progress.Group.BoardLegIndex != stop
            : progress.Status != "onboard" || progress.Group.AlightLegIndex != stop)
        {
            return Refused("simulation_passenger_group_stop_required");
        }
        // Boarding is refused while any onboard group still has to alight here, or when seats
        // would overflow, e.g. 30 onboard + 15 boarding > 40 seats is refused, while 25 + 15 = 40
        // is allowed.
        if (boarding)
        {
            if (passenger.Groups.Any(row => row.Group.AlightLegIndex == stop && row.Status == "onboard")
                || passenger.Groups.Where(row => row.Status == "onboard").Sum(PassengerCount)
                    + PassengerCount(progress) > passenger.Capacity.Sum(row => row.Seats))
            {
                return Refused("simulation_passenger_alight_first_required");
            }
        }
        var next = work.State with
        {
            Passenger = passenger with
            {
                Groups = ImmutableArray.ToImmutableArray(passenger.Groups.Select(row => row.Group.GroupId == progress.Group.GroupId
                    ? row with { Status = boarding ? "onboard" : "alighted" } : row))
            }
        };
        // A group with no allocations is treated as using every capacity unit, so all coaches are
        // unsecured by the exchange.
        var units = progress.Allocations.IsDefaultOrEmpty ? passenger.Capacity.Select(row => row.RollingStockId)
            : progress.Allocations.Select(row => row.RollingStockId);
        next = UnsecurePassenger(next, units);
        return CommitPassenger(work, Event(next, boarding ? "passengers-boarded" : "passengers-alighted", actor,
            progress.Group.GroupId.ToString("D")), AttachedHold(next, context, units));
    }
    /// <summary>
    /// Clearing needs no pending freight, no switching, a zero remaining delay and all passenger
    /// work at the stop done.
    /// </summary>
    private NativePhysicalConductorResult ClearPlatform(Work work, Guid actor,
        NativePhysicalConductorContext context, int stop)
    {
        var checkpoint = work.State.Passenger!;
        if (PassengerFreightPending(work.State, stop) || SwitchingOrReturning(work.State)
            || context.RemainingDelayMs != 0 || !PassengerAtStopDone(checkpoint, stop))
        {
            return Refused("simulation_passenger_platform_clear_required");
        }
        // Adding the stop to ClearedStops prevents any further action there; clearing also ends
        // the securing for switching and removes every service capacity unit from the unsecured
        // list.
        var family = ServiceCapacityIds(checkpoint);
        var service = ServiceState(work.State);
        var next = WithService(work.State with
        {
            Passenger = checkpoint with
            {
                ClearedStops = checkpoint.ClearedStops.Add(stop),
                SecuredForSwitchingLegIndex = null
            }
        }, service with
        {
            UnsecuredUnitIds = [.. service.UnsecuredUnitIds.Where(id => !family.Contains(id))]
        });
        // The stop is formatted with the invariant culture so the event text does not change with
        // the host locale.
        return CommitPassenger(work, Event(next, "platform-cleared", actor, stop.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Without switching, securing needs pending freight at this stop; while switching or returning
    /// it instead needs the engineer still attached at this stop and a ready, confirmed job.
    /// </summary>
    private NativePhysicalConductorResult SecureForSwitching(Work work, Guid actor, int stop)
    {
        var checkpoint = work.State.Passenger!;
        if (SwitchingOrReturning(work.State))
        {
            var engineer = lookup(work.State.EngineerJobId);
            if (AttachedPassengerStop(work.State, engineer) != stop || work.State.Stage != "ready"
                || !work.State.ConsistConfirmed)
            {
                return Refused("simulation_passenger_action_unavailable");
            }
        }
        else if (!PassengerFreightPending(work.State, stop))
        {
            return Refused("simulation_passenger_action_unavailable");
        }
        // A unit leaves the unsecured list only if it is both attached to this job and part of the
        // service capacity; detached coaches stay unsecured.
        var attached = work.State.Equipment.Select(car => car.RollingStockId).ToHashSet();
        var family = ServiceCapacityIds(checkpoint);
        var service = ServiceState(work.State);
        var next = WithService(work.State with
        {
            Passenger = checkpoint with { SecuredForSwitchingLegIndex = stop }
        }, service with
        {
            UnsecuredUnitIds = [.. service.UnsecuredUnitIds
                .Where(id => !attached.Contains(id) || !family.Contains(id))]
        });
        return CommitPassenger(work, Event(next, "platform-secured-for-switching", actor,
            stop.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

        /// <summary>
        /// Budget: events + all remaining expected facts + 5 spare slots must not exceed 128, e.g.
        /// 100 events + 23 remaining + 5 = 128 commits, but 24 remaining gives 129 and is refused
        /// with the state unchanged.
        /// </summary>
        private NativePhysicalConductorResult CommitPassenger(Work work, OrganizationConductorJobState next,
        Guid? stopTrain = null)
    {
        if (next.Events.Length + RemainingPassengerFacts(next) + RemainingFreightFacts(next)
            + RemainingStationEvents(next) + RemainingTicketValidations(next) + RemainingServiceSecureFacts(next) + 5 > 128)
        {
            return Refused("simulation_operations_capacity");
        }
        work.State = next;
        return new(true, null, stopTrain);
    }

    /// <summary>
    /// Builds the offered action list under the same guards that PassengerCommand checks; a retired
    /// conductor, a missing or terminal engineer, or an active hold offers no passenger actions.
    /// </summary>
    private void AddPassengerActions(Work work, NativePhysicalConductorContext? engineer,
        ImmutableArray<string>.Builder actions)
    {
        if (retired || engineer == null || !engineer.EngineerAssigned
            || engineer.EngineerTerminal || work.State.HoldText != null)
        {
            return;
        }
        // "save" is offered at origin when stopped and not switching, either before any plan
        // exists or while nothing has yet happened to the saved one.
        if (engineer.AtOrigin && engineer.Stopped && !SwitchingOrReturning(work.State)
            && (work.State.Passenger == null
            || (Stations(work.State.Passenger).IsEmpty && work.State.Passenger.Baggage == null
            && !work.State.Events.Any(entry => entry.Kind is "passengers-boarded" or "passengers-alighted"
                or "platform-cleared" or "platform-secured-for-switching" or "switching-begun"
                or "passengers-allocated" or "station-passengers-accepted"))))
        {
            actions.Add("save-conductor-passengers");
        }
        var passenger = work.State.Passenger;
        if (passenger == null || work.State.Stage != "ready" || !work.State.BriefingReviewed
            || !work.State.ConsistConfirmed || !engineer.Stopped)
        {
            return;
        }
        var stopValue = AttachedPassengerStop(work.State, engineer);
        if (!stopValue.HasValue || !PassengerStops(work.State).Contains(stopValue.Value)
            || passenger.ClearedStops.Contains(stopValue.Value))
        {
            return;
        }
        var stop = stopValue.Value;
        // Securing is not offered again once this stop is already secured, nor while switching or
        // returning.
        if (PassengerFreightPending(work.State, stop)
            && passenger.SecuredForSwitchingLegIndex != stop && !SwitchingOrReturning(work.State))
        {
            actions.Add("secure-conductor-platform-for-switching");
        }
        if (SwitchingOrReturning(work.State))
            return;
        // Pending alighting hides every later option, so boarding and clearing appear only after
        // those groups have left.
        if (passenger.Groups.Any(row => row.Group.AlightLegIndex == stop && row.Status == "onboard"))
        {
            actions.Add("alight-conductor-passengers");
            return;
        }
        // While station acceptance is pending, neither boarding nor clearing is offered.
        if (StationAcceptancePending(passenger, stop))
            return;
        if (passenger.Groups.Any(row => row.Group.BoardLegIndex == stop && row.Status == "waiting"))
            actions.Add("board-conductor-passengers");
        // Clearing is offered only when no freight is pending, all passenger work at the stop is
        // done and the engineer's delay has run out, the same conditions ClearPlatform checks.
        if (!PassengerFreightPending(work.State, stop) && PassengerAtStopDone(passenger, stop)
            && engineer.RemainingDelayMs == 0)
        {
            actions.Add("clear-conductor-platform");
        }
    }

    /// <summary>
    /// Returns null when no plan has been saved; the onboard count and total seats are computed at
    /// read time and never stored.
    /// </summary>
    private SimulationPassengerWork? PassengerObservation(Work work)
    {
        var passenger = work.State.Passenger;
        if (passenger == null)
            return null;
        var engineer = lookup(work.State.EngineerJobId);
        var locations = PassengerLocations(work.State, engineer);
        return new(passenger.Capacity, passenger.Groups, passenger.ClearedStops,
            passenger.Groups.Where(row => row.Status == "onboard").Sum(PassengerCount),
            passenger.Capacity.Sum(row => row.Seats),
            PassengerObservationStop(work.State, engineer, locations))
        {
            SecuredForSwitchingLegIndex = passenger.SecuredForSwitchingLegIndex,
            ParkedCuts = ParkedCuts(work.State),
            CoachLocations = locations,
            Stations = CaptureStations(work),
            TicketBooks = CaptureTicketBooks(work),
            Baggage = CaptureBaggage(work)
        };
    }

    /// <summary>
    /// A null result means passengers do not block departure, and the case without a passenger plan
    /// also returns null.
    /// </summary>
    private string? PassengerDepartureRefusal(Work work, NativePhysicalConductorContext? engineer)
    {
        var passenger = work.State.Passenger;
        if (passenger == null)
            return null;
        if (engineer == null || !Current(work.State, engineer))
            return "simulation_conductor_source_changed";
        // Parked coaches must be rejoined before leaving, and this check comes before the platform
        // check.
        if (!ParkedCuts(work.State).IsDefaultOrEmpty)
            return "simulation_passenger_coach_rejoin_required";
        // Departure from a passenger stop in the plan is blocked until that stop is in
        // ClearedStops.
        var stop = PassengerServiceStop(engineer);
        if (stop.HasValue && PassengerStops(work.State).Contains(stop.Value)
            && !passenger.ClearedStops.Contains(stop.Value))
        {
            return "simulation_passenger_platform_clear_required";
        }
        return null;
    }
}
