/*
 * Runs the station passenger work attached to a conductor job: a command creates one station job
 * per boarding stop, an operator claims it, reports the passengers present or releases it, and the
 * conductor's assigned operator accepts the report. Accepting a report rewrites group counts and
 * unsecures the affected rolling stock. Station records live inside the conductor's passenger
 * state. Who holds each station job is kept separately in stationAssignments, which changes only
 * after CommitPassenger succeeds. StationActions decides which actions are offered, and the
 * command path checks against that same list, so CaptureStations snapshots and commands agree.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;

internal sealed partial class NativePhysicalOperatingConductor
{
    /// <summary>
    /// Checks run in a fixed order and each failure returns a Refused code before anything is
    /// changed; only the final commit touches state.
    /// </summary>
    private NativePhysicalConductorResult StationPassengerCommand(
        SimulationOperationsCommand command,
        Guid actor)
    {
        if (!PhysicalOperationsProtocol.ValidCommand(command)) return Refused("simulation_operations_command_invalid");
        var context = lookup(command.JobId);
        if (context is null || context.EngineerJobId != command.JobId)
            return Refused("simulation_operations_job_unknown");
        var conductorId = command.ConductorJobId.Value;
        if (!jobs.TryGetValue(conductorId, out var work) ||
            work.State.EngineerJobId != command.JobId ||
            work.State.Passenger is not { } passenger ||
            Terminal(work.State.Stage))
            return Refused("simulation_conductor_job_unknown");
        if (!Current(work.State, context))
            return Refused("simulation_conductor_source_changed");
        var stationId = command.StationJobId.Value;
        var station = Stations(passenger).SingleOrDefault(row => row.StationJobId == stationId);
        // assigned starts as whether the station job has a holder now; the switch flips it, and it
        // decides whether the map keeps the actor after the commit.
        var assigned = stationAssignments.TryGetValue(stationId, out var assignedOperator);
        var groups = passenger.Groups;
        // Stays null unless acceptance computes a hold to complete.
        Guid? completeHold = null;
        OrganizationStationPassengerState next;
        if (command.Action == "create-station-passenger-work")
        {
            var plan = command.StationPlan;
            // A new id is refused if it already names a station here or if OccupiedWorkId reports
            // it as taken.
            if (station is not null || OccupiedWorkId(stationId))
                return Refused("simulation_station_job_exists");
            // At most 16 station jobs per passenger state, the same limit CanCreateStation uses.
            if (Stations(passenger).Length >= 16) return Refused("simulation_operations_capacity");
            // Only one station job per leg index, and the stop must still be eligible.
            if (Stations(passenger).Any(row => row.LegIndex == plan.LegIndex) ||
                !StationStopEligible(work, context, passenger, plan.LegIndex))
                return Refused("simulation_station_waiting_stop_required");
            // A new station starts in "preparing" with generation 0, no report and no events;
            // StationEvent then appends event 1, "created".
            next = StationEvent(
                new(
                    stationId,
                    plan.LegIndex,
                    plan.Role,
                    "preparing",
                    null,
                    0,
                    null,
                    null,
                    null,
                    []),
                "created",
                actor);
        }
        else
        {
            if (station is null) return Refused("simulation_station_job_unknown");
            if (station.Stage == "accepted")
                return Refused("simulation_station_job_accepted");
            // Stale commands are refused: a claim moves the generation from 0 to 1, so a later
            // report still carrying 0 fails here.
            if (command.StationAssignmentGeneration != station.AssignmentGeneration)
                return Refused("simulation_station_assignment_changed");
            // Report and release need the actor to be the current holder. Claim is not checked
            // here, because StationActions offers it only when no one holds the job.
            if (command.Action is "report-station-passengers" or "release-station-passenger-work" &&
                (!assigned || assignedOperator != actor))
                return Refused("simulation_station_assignment_required");
            // Capacity is tested before the availability check so that an over-capacity report
            // gets its own code. Otherwise StationActions would leave accept out and the generic
            // code would be returned.
            if (command.Action == "accept-station-passengers" &&
                station.Stage == "ready" &&
                station.Report is not null &&
                !StationReportFits(passenger, station.LegIndex, station.Report))
                return Refused("simulation_station_capacity_exceeded");
            // The action must be one that StationActions offers right now.
            if (!StationActions(work, context, station).Contains(command.Action))
                return Refused("simulation_station_action_unavailable");
            next = station;
            switch (command.Action)
            {
                case "claim-station-passenger-work":
                    // Keeps the increment from overflowing.
                    if (station.AssignmentGeneration >= long.MaxValue - 1)
                        return Refused("simulation_operations_capacity");
                    next = next with { AssignmentGeneration = next.AssignmentGeneration + 1, LastAssignedOperatorId = actor };
                    next = StationEvent(next, "claimed", actor);
                    assigned = true;
                    break;
                case "report-station-passengers":
                    if (!StationReportMatches(passenger, next.LegIndex, command.StationReport!))
                        return Refused("simulation_station_report_groups_changed");
                    // ReportSequence equals the number the "reported" event is about to get, since
                    // StationEvent numbers events Length + 1. After "created" and "claimed", the
                    // report is sequence 3.
                    next = next with
                    {
                        Stage = "ready",
                        Report = command.StationReport!,
                        ReportSequence = next.Events.Length + 1
                    };
                    next = StationEvent(next, "reported", actor, report: command.StationReport!);
                    break;
                case "release-station-passenger-work":
                    next = StationEvent(next, "released", actor);
                    assigned = false;
                    break;
                case "accept-station-passengers":
                    // Acceptance is a conductor step: it needs the conductor job's operator, not
                    // the station holder.
                    if (work.AssignedOperatorId != actor)
                        return Refused("simulation_conductor_assignment_required");
                    if (!StationReportFits(passenger, next.LegIndex, next.Report!))
                        return Refused("simulation_station_capacity_exceeded");
                    var report = next.Report!.Groups.ToDictionary(group => group.GroupId);
                    groups = passenger.Groups.Select(
                        progress =>
                        {
                            // Groups missing from the report are left as they are. A reported
                            // group takes its present count, becomes "not-traveling" at 0, and
                            // keeps its allocations only if the count did not change.
                            if (!report.TryGetValue(progress.Group.GroupId, out var reported)) return progress;
                            return progress with
                            {
                                AcceptedCount = reported.PresentCount,
                                Status = reported.PresentCount == 0 ? "not-traveling" : "waiting",
                                Allocations = PassengerCount(progress) == reported.PresentCount
                                    ? progress.Allocations
                                    : []
                            };
                        }).ToImmutableArray();
                    // The accepted sequence is copied from ReportSequence onto both the state and
                    // the event.
                    next = StationEvent(
                        next with { Stage = "accepted", AcceptedReportSequence = next.ReportSequence },
                        "accepted",
                        actor,
                        acceptedReportSequence: next.ReportSequence);
                    // An accepted station job has no holder any more.
                    assigned = false;
                    break;
                default:
                    return Refused("simulation_station_action_unavailable");
            }
        }
        // A new station is appended; an existing one is replaced in place, keeping its order.
        var updatedStations = station is null
            ? Stations(passenger).Add(next)
            : Stations(passenger).Select(row => row.StationJobId == stationId ? next : row).ToImmutableArray();
        var updated = work.State with
        {
            Passenger = passenger with
            {
                Stations = updatedStations,
                Groups = groups,
                SecuredForSwitchingLegIndex =
                    command.Action == "accept-station-passengers"
                        ? null
                        : passenger.SecuredForSwitchingLegIndex
            }
        };
        if (command.Action == "accept-station-passengers")
        {
            // Uses the groups as they were before acceptance. A group boarding here with no
            // allocations counts every capacity unit as destined.
            var destined = passenger.Groups
                .Where(group => group.Group.BoardLegIndex == next.LegIndex)
                .SelectMany(group => group.Allocations.IsDefaultOrEmpty
                    ? passenger.Capacity.Select(unit => unit.RollingStockId)
                    : group.Allocations.Select(unit => unit.RollingStockId))
                .ToHashSet();
            updated = UnsecurePassenger(updated, destined);
            updated = Event(updated, "station-passengers-accepted", actor, stationId.ToString("D"));
            completeHold = AttachedHold(updated, context, destined);
        }
        // Keeps room for later events by stage: 4 while preparing, 2 once ready, none once
        // accepted. A preparing station with 29 events is refused because 29 + 4 > 32.
        var rows = next.Stage == "accepted" ? 0 : next.Stage == "preparing" ? 4 : 2;
        if (next.Events.Length + rows > 32) return Refused("simulation_operations_capacity");
        // The assignment map is touched only after a successful commit, so a refused commit leaves
        // holders unchanged.
        var committed = CommitPassenger(work, updated, completeHold);
        if (!committed.Success) return committed;
        if (assigned) stationAssignments[stationId] = actor;
        else stationAssignments.Remove(stationId);
        return committed;
    }

    /// <summary>
    /// Builds the outward view of each station. A job counts as open to claim when it is not
    /// accepted and has no holder, and the last field names what it is waiting for.
    /// </summary>
    private ImmutableArray<SimulationStationPassengerWork> CaptureStations(Work work)
    {
        if (work.State.Passenger is not { } passenger) return [];
        var context = lookup(work.State.EngineerJobId);
        return [
            ..Stations(passenger).Select(station =>
            {
                var assigned = stationAssignments.TryGetValue(
                    station.StationJobId,
                    out var assignedOperator)
                        ? assignedOperator
                        : (Guid?)null;
                // Reason code: null once accepted, a report request while preparing, a capacity
                // code when the report in hand does not fit, and otherwise a request for
                // acceptance.
                return new SimulationStationPassengerWork(
                    station.StationJobId,
                    station.LegIndex,
                    station.Role,
                    station.Stage,
                    assigned,
                    station.AssignmentGeneration,
                    station.Stage != "accepted" && assigned is null,
                    station.Report,
                    station.ReportSequence,
                    station.AcceptedReportSequence,
                    station.Events,
                    StationActions(work, context, station),
                    station.Stage == "accepted"
                        ? null
                        : station.Stage == "preparing"
                            ? "simulation_station_report_required"
                            : station.Report is not null &&
                              !StationReportFits(passenger, station.LegIndex, station.Report)
                                ? "simulation_station_capacity_exceeded"
                                : "simulation_station_acceptance_required");
            })
        ];
    }

    private ImmutableArray<string> StationActions(
        Work work,
        NativePhysicalConductorContext? context,
        OrganizationStationPassengerState station)
    {
        // With nothing to act on, the list is empty, which also blocks every non-create command at
        // the availability check.
        if (retired || station.Stage == "accepted" ||
            Terminal(work.State.Stage) ||
            work.State.Passenger is not { } passenger ||
            context is null)
            return [];
        var actions = ImmutableArray.CreateBuilder<string>();
        var assigned = stationAssignments.TryGetValue(station.StationJobId, out var assignedOperator)
            ? assignedOperator
            : (Guid?)null;
        // An unheld job offers only claim. A held job offers release, and offers report only while
        // the stop is still eligible.
        if (assigned is null)
            actions.Add("claim-station-passenger-work");
        else
        {
            actions.Add("release-station-passenger-work");
            if (StationStopEligible(work, context, passenger, station.LegIndex))
                actions.Add("report-station-passengers");
        }
        // Accept needs an assigned conductor, no hold, a reviewed briefing, and an assigned
        // engineer who is not terminal. The job must be switching or returning, or ready with a
        // confirmed consist. The station must be ready with a report, its passengers at the stop,
        // the stop still eligible and the report within capacity.
        if (work.AssignedOperatorId is { } assignedConductor &&
            work.State.Stage != "held" &&
            work.State.HoldText is null &&
            work.State.BriefingReviewed &&
            context.EngineerAssigned &&
            !context.EngineerTerminal &&
            (SwitchingOrReturning(work.State) || work.State.Stage == "ready" && work.State.ConsistConfirmed) &&
            station.Stage == "ready" &&
            station.Report is not null &&
            PassengerStationAtStop(work.State, context, station.LegIndex) &&
            StationStopEligible(work, context, passenger, station.LegIndex) &&
            StationReportFits(passenger, station.LegIndex, station.Report))
            actions.Add("accept-station-passengers");
        return actions.ToImmutable();
    }

    /// <summary>
    /// True when fewer than 16 stations exist and some boarding stop has no station yet and is
    /// eligible.
    /// </summary>
    private bool CanCreateStation(Work work)
    {
        if (retired || work.State.Passenger is not { } passenger) return false;
        if (Stations(passenger).Length >= 16) return false;
        var context = lookup(work.State.EngineerJobId);
        return passenger.Groups.Select(group => group.Group.BoardLegIndex)
            .Distinct()
            .Any(stop => Stations(passenger).All(station => station.LegIndex != stop) &&
                StationStopEligible(work, context, passenger, stop));
    }

    private bool StationStopEligible(
        Work work,
        NativePhysicalConductorContext? context,
        OrganizationConductorPassengerState passenger,
        int stop)
    {
        // A stop is eligible only if it is not cleared, the job and engineer are not terminal, and
        // some group boards there, every one of them still waiting and not yet accepted.
        if (Terminal(work.State.Stage) || passenger.ClearedStops.Contains(stop) ||
            context is null || context.EngineerTerminal)
            return false;
        var boarding = passenger.Groups.Where(group => group.Group.BoardLegIndex == stop).ToArray();
        if (boarding.Length == 0 ||
            boarding.Any(group => group.Status != "waiting" || group.AcceptedCount is not null))
            return false;
        // Stop -1 is eligible only at the origin. Any other stop is also eligible while the
        // engineer's leg index has not passed it: at leg 2, stops 2 and 3 qualify and stop 1 does
        // not.
        return stop == -1
            ? context.AtOrigin
            : context.AtOrigin || context.LegIndex <= stop;
    }

    private bool PassengerStationAtStop(
        OrganizationConductorJobState state,
        NativePhysicalConductorContext context,
        int stop)
    {
        // Groups without allocations need every passenger location on the stop; allocated groups
        // need their own stop to match. With no groups boarding there, the result is true.
        return state.Passenger!.Groups
            .Where(group => group.Group.BoardLegIndex == stop)
            .All(group => group.Allocations.IsDefaultOrEmpty
                ? PassengerLocations(state, context).All(location =>
                    location.ServiceLegIndex == stop)
                : PassengerGroupStop(state, context, group) == stop);
    }

    private static bool StationAcceptancePending(
        OrganizationConductorPassengerState passenger,
        int stop) =>
        Stations(passenger).Any(station =>
            station.LegIndex == stop && station.Stage != "accepted");

    private OrganizationStationPassengerState StationEvent(
        OrganizationStationPassengerState state,
        string kind,
        Guid actor,
        SimulationStationPassengerReport? report = null,
        long? acceptedReportSequence = null)
    {
        var tick = completedTick();
        // A negative tick throws instead of returning a refusal.
        if (tick < 0)
            throw new InvalidDataException("native_physical_operations_tick_invalid");
        // Each event records the generation at the moment it is added. For a claim, the generation
        // is raised first, so "claimed" carries the new value.
        return state with
        {
            Events = state.Events.Add(
            new SimulationStationPassengerEvent(
                state.Events.Length + 1,
                sessionId,
                tick,
                kind,
                actor,
                state.AssignmentGeneration,
                report,
                acceptedReportSequence))
        };
    }

    private static bool StationReportMatches(
        OrganizationConductorPassengerState passenger,
        int stop,
        SimulationStationPassengerReport report)
    {
        // The report must be valid, and its group ids must be exactly the set of groups boarding
        // at the stop, with none missing and none extra.
        return SimulationStationPassengerProtocol.ValidReport(report) &&
            passenger.Groups.Where(progress => progress.Group.BoardLegIndex == stop)
                .Select(progress => progress.Group.GroupId)
                .ToHashSet()
                .SetEquals(report.Groups.Select(group => group.GroupId));
    }

    private static bool StationReportFits(
        OrganizationConductorPassengerState passenger,
        int stop,
        SimulationStationPassengerReport report)
    {
        if (!StationReportMatches(passenger, stop, report)) return false;
        // Each group starts from its current passenger count; the reported groups are overwritten
        // with their present counts, and the capacity check runs for this stop on that mix.
        var present = passenger.Groups.ToDictionary(
            progress => progress.Group.GroupId,
            PassengerCount);
        foreach (var group in report.Groups) present[group.GroupId] = group.PresentCount;
        return OrganizationOperatingSessionStateReader.StationPassengerCapacity(passenger, present, stop);
    }
}
