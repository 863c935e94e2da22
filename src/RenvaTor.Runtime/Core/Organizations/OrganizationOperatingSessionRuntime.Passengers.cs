/*
 * Handles the passenger side of a conductor job: snapshots passenger progress, refuses departures
 * from uncleared stops, lists the passenger actions open now, applies passenger commands and
 * checks new passenger plans. PassengerCommand repeats several checks from AddPassengerActions so
 * it can return specific refusal codes, then builds a candidate job state. It commits that state
 * only if the event budget and Capacity allow it. A commit replaces work.State, raises the shared
 * revision by one and calls PrepareProtection. Every method returns null when it does not refuse.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations
{
    internal sealed partial class OrganizationOperatingSessionRuntime
    {
        /// <summary>
        /// Returns null when the job has no passenger row. Onboard sums PassengerCount over groups
        /// whose status is "onboard", and onboardSeats sums the seats of every capacity coach. The
        /// service stop is reported only when it is a passenger stop that has not yet been cleared;
        /// otherwise it is null.
        /// </summary>
        SimulationPassengerWork CapturePassenger(OrganizationConductorJobState state)
        {
            var row = state.Passenger;
            if (row is null) return null;
            var onboard = row.Groups.Where(value => value.Status == "onboard").Sum(PassengerCount);
            var onboardSeats = row.Capacity.Sum(seats => seats.Seats);
            var stop = PassengerServiceStop(state);
            return new(
                row.Capacity.ToImmutableArray(), row.Groups.ToImmutableArray(), row.ClearedStops.ToImmutableArray(), onboard,
                onboardSeats, stop.HasValue && PassengerStops(state).Contains(stop.Value) && !row.ClearedStops.Contains(stop.Value)
                    ? stop.Value : null) {
                    Baggage = CaptureBaggage(state), ParkedCuts = PassengerProjection(state).ParkedCuts,
                    CoachLocations = PassengerLocations(state), Stations = CaptureStations(state),
                    TicketBooks = CaptureTicketBooks(state),
                    SecuredForSwitchingLegIndex = row.SecuredForSwitchingLegIndex
                };
        }
        /// <summary>
        /// Returns null, so departure is allowed, when there is no passenger row or the engineer
        /// job is unknown. It refuses if the recorded equipment no longer matches the train's
        /// current equipment, or if the train stands at a passenger stop that has not been cleared.
        /// </summary>
        string PassengerDepartureRefusal(ConductorWork work)
        {
            var row = work.State.Passenger;
            if (row is null || !jobs.TryGetValue(work.State.EngineerJobId, out var job)) return null;
            if (!work.State.Equipment.SequenceEqual(trains.CaptureEquipment(job.State.TrainId)))
                return "simulation_conductor_source_changed";
            // -1 stands for the origin, the same index ValidatePassengerPlan adds to its stop
            // count and lets BoardLegIndex take. An arrived job uses its objective occurrence as
            // the stop; any other stage has no stop, so nothing blocks.
            var stop = OrganizationOperatingSessionStateReader.ConductorOrigin(job.State) ? -1
                : job.State.Stage == "arrived" ? (int?)job.State.Movement.ObjectiveOccurrence : null;
            return stop.HasValue && PassengerStops(work.State).Contains(stop.Value)
                && !row.ClearedStops.Contains(stop.Value)
                ? "simulation_passenger_platform_clear_required" : null;
        }
        void AddPassengerActions(ConductorWork work, ImmutableArray<string>.Builder actions)
        {
            // No passenger action is offered while the session is paused, the conductor is held,
            // or the engineer job is missing, unassigned or terminal.
            if (paused || work.State.Stage == "held" || !jobs.TryGetValue(
                work.State.EngineerJobId, out var engineer) || !engineer.Assigned
                || Terminal(engineer.State.Stage)) return;
            var hasFreight = work.State.Freight?.ActiveLegIndex.HasValue == true;
            // A plan may be saved only before passenger or freight work starts: no active freight
            // leg, no stations, no baggage, origin available, and no event recording boarding,
            // alighting, clearing, securing, switching or allocation.
            if (!hasFreight && work.State.Passenger?.Stations.IsEmpty != false
                && work.State.Passenger?.Baggage is null && ConductorOriginAvailable(engineer)
                && !work.State.Events.Any(entry => entry.Kind is "passengers-boarded" or "passengers-alighted"
                    or "platform-cleared" or "platform-secured-for-switching" or "switching-begun" or "passengers-allocated"))
                actions.Add("save-conductor-passengers");
            // All other actions need the ready stage, a reviewed briefing, a confirmed consist,
            // and a current stop that is a passenger stop not yet cleared.
            if (work.State.Passenger is not { } row || work.State.Stage != "ready"
                || !work.State.BriefingReviewed || !work.State.ConsistConfirmed
                || PassengerCurrentStop(engineer) is not { } stop || !PassengerStops(work.State).Contains(stop)
                || row.ClearedStops.Contains(stop)) return;
            if (PassengerFreightPending(work.State, stop) && row.SecuredForSwitchingLegIndex != stop)
                actions.Add("secure-conductor-platform-for-switching");
            // Alighting comes first. The early return hides boarding and clearing while groups due
            // off here are still onboard, which matches the alight-first refusal in
            // PassengerCommand.
            if (row.Groups.Any(value => value.Group.AlightLegIndex == stop && value.Status == "onboard"))
            {
                actions.Add("alight-conductor-passengers");
                return;
            }
            // A pending station acceptance hides both boarding and clearing at this stop.
            if (StationAcceptancePending(row, stop)) return;
            if (row.Groups.Any(value => value.Group.BoardLegIndex == stop && value.Status == "waiting"))
                actions.Add("board-conductor-passengers");
            // Clearing needs no freight work pending here, cargo and passenger work done at the
            // stop, and the engineer's remaining delay at zero.
            if (!PassengerFreightPending(work.State, stop) && CargoStopDone(work.State, stop)
                && PassengerAtStopDone(row, stop) && engineer.State.RemainingDelayMs == 0)
                actions.Add("clear-conductor-platform");
        }
        string PassengerCommand(SimulationOperationsCommand command, Job job, ConductorWork work)
        {
            if (!SimulationPassengerProtocol.ValidCommand(command))
                return "simulation_operations_command_invalid";
            if (!job.Assigned) return "simulation_operations_assignment_required";
            // Operators bind as paused || (!stopped && ...). When the train is not stopped, only
            // the four board, alight, allocate and secure-parked actions pass, and only while a
            // freight leg is active.
            if (paused || !ConductorStopped(job.State.TrainId) && (work.State.Freight?.ActiveLegIndex.HasValue != true
                || command.Action is not ("board-conductor-passengers" or "alight-conductor-passengers"
                    or "allocate-conductor-passengers" or "secure-conductor-parked-coaches")))
                return "simulation_conductor_stopped_job_required";
            if (work.State.Stage == "held") return "simulation_conductor_hold_active";
            // Allocation and parked-coach securing are decided here and never reach the
            // ConductorActions check below.
            if (command.Action is "allocate-conductor-passengers" or "secure-conductor-parked-coaches")
            {
                return work.State.Passenger is null || !ParkedPassengerAuthority(work, job)
                    ? "simulation_passenger_action_unavailable"
                    : command.Action == "allocate-conductor-passengers"
                        ? AllocatePassenger(command, job, work)
                        : SecureParkedPassenger(command, work); }
            // These checks come before the ConductorActions check so a blocked clear or board gets
            // a specific refusal code instead of the generic unavailable one.
            if (command.Action is "board-conductor-passengers" or "clear-conductor-platform"
                && work.State.Passenger is { } blocked && PassengerCurrentStop(job) is { } unresolvedStop
                && StationAcceptancePending(blocked, unresolvedStop))
                return "simulation_station_acceptance_required";
            if (command.Action == "clear-conductor-platform"
                && work.State.Passenger is { } pendingBaggage
                && PassengerCurrentStop(job) is { } baggageStop
                    && !BaggageStopDone(pendingBaggage, baggageStop))
                return "simulation_baggage_stop_work_required";
            if (command.Action == "clear-conductor-platform"
                && PassengerCurrentStop(job) is { } cargoStop && !CargoStopDone(work.State, cargoStop))
                return "simulation_station_cargo_stop_work_required";
            if (!ConductorActions(work).Contains(command.Action)) return "simulation_passenger_action_unavailable";
            string kind, affected = null; OrganizationConductorJobState next;
            if (command.Action == "save-conductor-passengers")
            {
                var plan = command.PassengerPlan;
                // A saved plan replaces the whole passenger row: every group goes back to waiting
                // and cleared stops are emptied. BriefingReviewed is reset and Stage returns to
                // checking, so the briefing must be reviewed again.
                var refusal = ValidatePassengerPlan(job, work.State.Equipment, plan);
                if (refusal is not null) return refusal;
                // With active freight, the plan must also fit the coaches the freight orders
                // involve; PassengerPlanReturnsCoaches decides this.
                if (work.State.Freight is { } activeFreight
                    && !PassengerPlanReturnsCoaches(plan.Capacity, activeFreight.Orders.Select(
                        progress => progress.Order), work.State.Equipment))
                    return "simulation_passenger_capacity_equipment_required";
                next = work.State with
                {
                    Passenger = new(plan.Capacity, plan.Groups.Select(group => new
                        SimulationPassengerProgress(group, "waiting")).ToImmutableArray(), []),
                    BriefingReviewed = false, Stage = "checking"
                };
                kind = "passengers-saved";
            }
            else
            {
                var row = work.State.Passenger!;
                var progress = row.Groups.FirstOrDefault(value => value.Group.GroupId == command.PassengerGroupId);
                // A command naming a known group uses that group's stop. Otherwise the stop comes
                // from AttachedPassengerStop.
                var resolvedStop = progress is null ? AttachedPassengerStop(job, work.State)
                    : PassengerGroupStop(work.State, progress);
                if (resolvedStop is not { } stop)
                    return "simulation_passenger_service_location_required";
                if (command.Action == "secure-conductor-platform-for-switching")
                {
                    // Securing records the stop as the secured leg and takes this job's equipment
                    // out of the service's unsecured units, leaving other units listed.
                    next = WithService(work.State with
                    {
                        Passenger = row with { SecuredForSwitchingLegIndex = stop }
                    }, ServiceState(work.State) with
                    {
                        UnsecuredUnitIds = [.. ServiceState(work.State).UnsecuredUnitIds.Except(
                            work.State.Equipment.Select(car => car.RollingStockId))]
                    });
                    kind = "platform-secured-for-switching";
                    affected = stop.ToString(CultureInfo.InvariantCulture);
                }
                else if (command.Action == "clear-conductor-platform")
                {
                    if (job.State.RemainingDelayMs != 0 || !PassengerAtStopDone(row, stop))
                        return "simulation_passenger_platform_clear_required";
                    // Clearing adds the stop to ClearedStops and empties UnsecuredUnitIds
                    // entirely.
                    next = WithService(work.State with { Passenger = row with { ClearedStops = row.ClearedStops.Add(stop) } },
                        ServiceState(work.State) with { UnsecuredUnitIds = [] }); kind = "platform-cleared";
                    affected = stop.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    progress = row.Groups.SingleOrDefault(value => value.Group.GroupId == command.PassengerGroupId);
                    if (progress is null) return "simulation_passenger_group_unknown";
                    var boarding = command.Action == "board-conductor-passengers";
                    // Boarding needs a waiting group whose board leg is this stop. Alighting needs
                    // an onboard group whose alight leg is this stop.
                    if (boarding ? progress.Status != "waiting" || progress.Group.BoardLegIndex != stop
                        : progress.Status != "onboard" || progress.Group.AlightLegIndex != stop)
                        return "simulation_passenger_group_stop_required";
                    // Example: coaches of 40 and 30 seats give 70; with 50 aboard, a group of 25
                    // makes 75, which exceeds 70, so boarding is refused. Boarding is also refused
                    // while anyone due off at this stop is still onboard.
                    if (boarding && (row.Groups.Any(value => value.Group.AlightLegIndex == stop
                        && value.Status == "onboard") || row.Groups.Where(value => value.Status == "onboard")
                        .Sum(PassengerCount) + PassengerCount(progress) > row.Capacity.Sum(seats => seats.Seats)))
                        return "simulation_passenger_alight_first_required";
                    // The units to unsecure are the group's allocated coaches, or every capacity
                    // coach when the group has no allocations.
                    next = UnsecurePassenger(work.State with
                    {
                        Passenger = row with
                        {
                            Groups = row.Groups.Select(value => value.Group.GroupId == progress.Group.GroupId
                                ? value with { Status = boarding ? "onboard" : "alighted" } : value).ToImmutableArray()
                        }
                    }, progress.Allocations.IsEmpty ? row.Capacity.Select(value => value.RollingStockId)
                        : progress.Allocations.Select(value => value.RollingStockId)); kind = boarding
                        ? "passengers-boarded" : "passengers-alighted";
                    affected = progress.Group.GroupId.ToString("D");
                }
            }
            // The event and revision are applied to a candidate session state only. Nothing is
            // stored until the budget and capacity checks pass.
            next = ConductorEvent(next, kind, affected); var state = CaptureState() with
            {
                Revision = revision + 1, ConductorJobs = ConductorState().Select(row =>
                row.ConductorJobId == next.ConductorJobId ? next : row).ToImmutableArray()
            };
            // Recorded events plus the facts still expected, plus a margin of 5, must stay within
            // 128. Example: 100 events, 20 passenger facts and 4 freight facts give 129, so the
            // command is refused.
            if (next.Events.Length + RemainingPassengerFacts(next) + RemainingConductorFreightFacts(next) + 5 > 128
                || !Capacity(state)) return "simulation_operations_capacity";
            // The commit happens only here, after every refusal path, so any refused command
            // leaves work.State and revision unchanged.
            work.State = next; revision++; PrepareProtection(); return null;
        }
        string ValidatePassengerPlan(Job job, ImmutableArray<SimulationConductorEquipment> equipment,
            SimulationPassengerPlan plan)
        {
            // The checks run in order, and the first failing check supplies the refusal code.
            if (!SimulationPassengerProtocol.ValidPlan(plan))
                return "simulation_passenger_plan_invalid";
            // Distinct stops are counted across board legs, alight legs, the freight order legs
            // and the origin (-1). Example: 14 plan stops plus 2 new freight legs plus the origin
            // make 17, which exceeds 16.
            if (plan.Groups.SelectMany(group => new[] { group.BoardLegIndex, group.AlightLegIndex })
                .Concat(ConductorFor(job)?.State.Freight?.Orders.Select(progress => progress.Order.LegIndex) ?? [])
                .Append(-1).Distinct().Count() > 16)
                return "simulation_passenger_stop_limit";
            // Each capacity coach must be a non-locomotive in the current equipment or belong to
            // one of the service's parked cuts.
            if (plan.Capacity.Any(capacity => !equipment.Any(car => !car.IsLocomotive &&
                    car.RollingStockId == capacity.RollingStockId)
                && !(ConductorFor(job) is { } coach && ServiceState(coach.State).ParkedCuts.Any(cut => cut.CarIds.Contains(capacity.RollingStockId)))))
                return "simulation_passenger_capacity_equipment_required";
            var refusal = Itinerary(job.State.ScheduleId, out _, out var legs);
            if (refusal is not null) return refusal;
            // The alight leg must exist in the itinerary and stop at its destination. A board leg
            // must do the same unless it is negative, which marks the origin.
            return plan.Groups.Any(group => group.AlightLegIndex >= legs.Length
                || !legs[group.AlightLegIndex].StopAtDestination
                || group.BoardLegIndex >= 0 && (group.BoardLegIndex >= legs.Length
                    || !legs[group.BoardLegIndex].StopAtDestination))
                ? "simulation_passenger_stopping_leg_required" : null;
        }
        /// <summary>
        /// Counts the events a non-terminal passenger job may still record: 2 for a waiting group
        /// (board and alight) and 1 for an onboard group. It also adds one per uncleared stop, per
        /// unsecured freight stop, per unsecured parked cut, per pending setout of passenger
        /// coaches, per unaccepted station, and each remaining ticket validation. It returns 0 when
        /// there is no passenger row or the stage is terminal.
        /// </summary>
        static int RemainingPassengerFacts(OrganizationConductorJobState state)
            => state.Passenger is { } passenger && !ConductorTerminal(state.Stage)
                ? passenger.Groups.Sum(row => row.Status == "waiting" ? 2 : row.Status == "onboard" ? 1 : 0)
                    + PassengerStops(state).Count(stop => !passenger.ClearedStops.Contains(stop))
                    + (state.Freight is null ? 0 : state.Freight.Orders.Where(progress =>
                            !progress.CompletedMoveSequence.HasValue).Select(progress => progress.Order.LegIndex).Distinct()
                            .Count(stop => passenger.SecuredForSwitchingLegIndex != stop))
                    + PassengerProjection(state).ParkedCuts.Count(cut => !cut.SecuredForPickup)
                    + (state.Freight is null ? 0 : state.Freight.Orders.Count(progress =>
                            !progress.CompletedMoveSequence.HasValue && progress.Order.Action == "setout-cars"
                            && progress.Order.CarIds.Any(id => OrganizationOperatingSessionStateReader
                                .PassengerServiceEquipment(passenger).Contains(id))))
                    + passenger.Stations.Count(station => station.Stage != "accepted")
                    + RemainingTicketValidations(state) : 0;
    }
}
