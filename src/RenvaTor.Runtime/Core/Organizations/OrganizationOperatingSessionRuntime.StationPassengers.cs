/*
 * Manages per-stop station passenger work under a conductor job: station jobs are created for a
 * boarding stop, claimed, given a head-count report, and finally accepted, which writes the counts
 * onto the passenger groups. StationStopEligible is the shared gate, used when creating stations,
 * listing their actions, and deciding which commands are allowed. StationPassengerCommand
 * validates a command and builds the next station and conductor records immutably. It then checks
 * event and whole-session capacity against a projected state, and only after that commits
 * work.State, stationAssignments, role tenure and the revision. Ticket-book helpers reuse the same
 * stop rules once a station has been accepted.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// A passenger group is finished once it has alighted or was accepted with nobody present.
    /// </summary>
    private static bool PassengerFinished(SimulationPassengerProgress progress) =>
        progress.Status is "alighted" or "not-traveling";

    private static bool StationAcceptancePending(OrganizationConductorPassengerState passenger, int stop) =>
        passenger.Stations.Any(station => station.LegIndex == stop && station.Stage != "accepted");

    /// <summary>
    /// A stop qualifies only if the engineer job is not terminal and the stop has not been cleared.
    /// At least one group must board there, and every such group must still be waiting with no
    /// accepted count. Stop -1 means the origin and needs the conductor to be at origin. Any other
    /// stop must not yet be passed, so an ObjectiveOccurrence of 3 rejects stop 2.
    /// </summary>
    private bool StationStopEligible(Job job, OrganizationConductorPassengerState passenger, int stop) =>
        !Terminal(job.State.Stage) && !passenger.ClearedStops.Contains(stop) &&
        passenger.Groups.Any(group => group.Group.BoardLegIndex == stop) &&
        passenger.Groups.Where(group => group.Group.BoardLegIndex == stop).All(group =>
            group.Status == "waiting" && group.AcceptedCount is null) &&
        (stop == -1 ? OrganizationOperatingSessionStateReader.ConductorOrigin(job.State) :
            job.State.Movement.ObjectiveOccurrence <= stop);

    private bool CanCreateStation(ConductorWork work)
    {
        // A conductor job holds at most 16 stations, and an unknown engineer job blocks creation.
        if (work.State.Passenger is not { } passenger || passenger.Stations.Length >= 16 || !jobs.TryGetValue(work.State.EngineerJobId, out var job)) return false;
        // Creation is possible when some distinct boarding stop has no station yet and still
        // passes the eligibility gate.
        return passenger.Groups.Select(group => group.Group.BoardLegIndex).Distinct().Any(stop =>
            !passenger.Stations.Any(station => station.LegIndex == stop) && StationStopEligible(job, passenger, stop));
    }

    private ImmutableArray<SimulationStationPassengerWork> CaptureStations(OrganizationConductorJobState state)
    {
        if (state.Passenger is not { } passenger || !conductorJobs.TryGetValue(state.ConductorJobId, out var work)) return [];
        // The operator is shown only for stations this session holds. Pending means not accepted
        // and unclaimed. The fault code is null when accepted, report-required while preparing,
        // and capacity-exceeded when a stored report no longer fits. Otherwise it is
        // acceptance-required.
        return [.. passenger.Stations.Select(station => new SimulationStationPassengerWork(
            station.StationJobId, station.LegIndex, station.Role, station.Stage,
            stationAssignments.Contains(station.StationJobId) ? operatorId : null, station.AssignmentGeneration,
            station.Stage != "accepted" && !stationAssignments.Contains(station.StationJobId),
            station.Report, station.ReportSequence, station.AcceptedReportSequence, station.Events,
            StationActions(work, station),
            station.Stage == "accepted" ? null : station.Stage == "preparing" ? "simulation_station_report_required" :
                station.Report is not null && !StationReportFits(passenger, station.LegIndex, station.Report) ? "simulation_station_capacity_exceeded" : "simulation_station_acceptance_required"))];
    }

    private ImmutableArray<string> StationActions(ConductorWork work, OrganizationStationPassengerState station)
    {
        // Accepted stations, retired sessions, terminal conductor jobs and missing passenger or
        // engineer state offer no actions.
        if (retired || station.Stage == "accepted" || ConductorTerminal(work.State.Stage) ||
            work.State.Passenger is not { } passenger || !jobs.TryGetValue(work.State.EngineerJobId, out var job)) return [];
        var actions = ImmutableArray.CreateBuilder<string>();
        // Claim and release are mutually exclusive. Reporting additionally needs the claim and a
        // stop that is still eligible.
        if (!stationAssignments.Contains(station.StationJobId)) actions.Add("claim-station-passenger-work");
        else
        {
            actions.Add("release-station-passenger-work");
            if (StationStopEligible(job, passenger, station.LegIndex)) actions.Add("report-station-passengers");
        }
        // Acceptance does not depend on the station claim. It needs an assigned, unheld conductor
        // with a reviewed briefing, and either an active freight leg or a ready stage with a
        // confirmed consist. The station must be ready with a report that fits, and the train must
        // be at the stop.
        if (!paused && work.Assigned && work.State.Stage != "held" && work.State.BriefingReviewed &&
            (work.State.Freight?.ActiveLegIndex is not null || work.State.Stage == "ready" && work.State.ConsistConfirmed) &&
            station.Stage == "ready" && station.Report is not null &&
            PassengerStationAtStop(work.State, station.LegIndex) &&
            StationStopEligible(job, passenger, station.LegIndex) &&
            StationReportFits(passenger, station.LegIndex, station.Report))
            actions.Add("accept-station-passengers");
        return actions.ToImmutable();
    }

    /// <summary>
    /// Returns null on success or a fault code; nothing is mutated before the final capacity check
    /// passes.
    /// </summary>
    private string StationPassengerCommand(SimulationOperationsCommand command)
    {
        if (!SimulationStationPassengerProtocol.ValidCommand(command)) return "simulation_operations_command_invalid";
        if (!jobs.TryGetValue(command.JobId, out var job)) return "simulation_operations_job_unknown";
        if (!(command.ConductorJobId is { } conductorJob && conductorJobs.TryGetValue(conductorJob, out var work) &&
              work.State.EngineerJobId == job.State.JobId && work.State.Passenger is { } passenger && !ConductorTerminal(work.State.Stage)))
            return "simulation_conductor_job_unknown";
        // Commands are refused if the schedule source, the geometry hash or the train's captured
        // equipment differ from what the conductor job recorded.
        if (job.State.SourceSha256 != definition.AuthoredSchedules.SourceSha256 ||
            job.State.GeometrySha256 != geometrySha256 ||
            !work.State.Equipment.SequenceEqual(trains.CaptureEquipment(work.State.TrainId)))
            return "simulation_conductor_source_changed";
        // Without a station job id this throws rather than returning a fault code.
        if (command.StationJobId is not { } stationJob) throw new InvalidOperationException("Station passenger command invariant was violated.");
        var state = passenger.Stations.SingleOrDefault(station => station.StationJobId == stationJob);
        var assigned = stationAssignments.Contains(stationJob);
        RoleClaimCandidate? candidate = null;
        OrganizationStationPassengerState next = null!;
        var groups = passenger.Groups;
        switch (command.Action)
        {
            case "create-station-passenger-work":
                var plan = command.StationPlan!;
                // The new id must not already name a station, engineer, conductor or hostler job,
                // nor be any conductor's engineer job id.
                if (state is not null || conductorJobs.Values.Any(row => row.State.EngineerJobId == stationJob) ||
                    jobs.ContainsKey(stationJob) || conductorJobs.ContainsKey(stationJob) || hostlerJobs.ContainsKey(stationJob))
                    return "simulation_station_job_exists";
                if (passenger.Stations.Length >= 16) return "simulation_operations_capacity";
                // Only one station may exist per stop, and the stop must still be eligible.
                if (passenger.Stations.Any(row => row.LegIndex == plan.LegIndex) || !StationStopEligible(job, passenger, plan.LegIndex))
                    return "simulation_station_waiting_stop_required";
                // New stations start in preparing with assignment generation 0 and no report, then
                // log a "created" event.
                next = StationEvent(
                    new(stationJob, plan.LegIndex, plan.Role, "preparing", null, 0, null, null, null, []),
                    "created");
                break;
            default:
                if (state is null) return "simulation_station_job_unknown";
                if (state.Stage == "accepted") return "simulation_station_job_accepted";
                // A mismatched generation rejects a command issued against an earlier claim.
                if (command.StationAssignmentGeneration != state.AssignmentGeneration) return "simulation_station_assignment_changed";
                if (command.Action is "report-station-passengers" or "release-station-passenger-work" && !assigned) return "simulation_station_assignment_required";
                // This runs before the availability check so an over-capacity report gets its
                // specific fault instead of the generic one.
                if (command.Action == "accept-station-passengers" && state.Stage == "ready" && state.Report is not null &&
                    !StationReportFits(passenger, state.LegIndex, state.Report)) return "simulation_station_capacity_exceeded";
                if (!StationActions(work, state).Contains(command.Action)) return "simulation_station_action_unavailable";
                if (command.Action == "claim-station-passenger-work")
                {
                    if (state.AssignmentGeneration >= long.MaxValue - 1) return "simulation_operations_capacity";
                    // The claim is only prepared here; the candidate is committed after the
                    // capacity check succeeds.
                    if (PrepareRoleClaim(operatorId, NativeCrewDutyPrincipalKind.Human, state.Role,
                        stationJob, work.State.TrainId, state.AssignmentGeneration + 1, dutyEra, out candidate) is { } dutyClaimFault) return dutyClaimFault;
                }
                else if (command.Action == "report-station-passengers" &&
                         ObserveRoleDuty(operatorId, NativeCrewDutyPrincipalKind.Human, state.Role, stationJob, work.State.TrainId, dutyEra) is { } stationDutyFault)
                    return stationDutyFault;
                else if (command.Action == "accept-station-passengers" &&
                         ObserveRoleDuty(operatorId, NativeCrewDutyPrincipalKind.Human, "Conductor",
                             work.State.ConductorJobId, work.State.TrainId, dutyEra) is { } conductorDutyFault) return conductorDutyFault;
                next = state;
                switch (command.Action)
                {
                    case "claim-station-passenger-work":
                        if (state.AssignmentGeneration >= long.MaxValue - 1) return "simulation_operations_capacity";
                        next = next with { AssignmentGeneration = state.AssignmentGeneration + 1, LastAssignedOperatorId = operatorId };
                        next = StationEvent(next, "claimed"); assigned = true;
                        break;
                    case "report-station-passengers":
                        if (!StationReportMatches(passenger, next.LegIndex, command.StationReport!)) return "simulation_station_report_groups_changed";
                        // ReportSequence equals Events.Length + 1, the sequence StationEvent
                        // assigns to the "reported" event. With 2 prior events, both are 3.
                        next = next with { Stage = "ready", Report = command.StationReport, ReportSequence = next.Events.Length + 1 };
                        next = StationEvent(next, "reported", command.StationReport); break;
                    case "release-station-passenger-work": next = StationEvent(next, "released"); assigned = false; break;
                    case "accept-station-passengers":
                        if (!StationReportFits(passenger, next.LegIndex, next.Report!)) return "simulation_station_capacity_exceeded";
                        var report = next.Report!.Groups.ToDictionary(group => group.GroupId);
                        // Each reported group gets its present count as AcceptedCount, and zero
                        // marks it not-traveling. Allocations survive only when the count is
                        // unchanged, so a group of 5 reported as 4 loses its allocations.
                        groups = [.. passenger.Groups.Select(progress => report.TryGetValue(progress.Group.GroupId, out var group) ?
                            progress with { AcceptedCount = group.PresentCount, Status = group.PresentCount == 0 ? "not-traveling" : "waiting",
                                Allocations = PassengerCount(progress) == group.PresentCount ? progress.Allocations : [] } : progress)];
                        // Acceptance pins the accepted report by copying its sequence, and also
                        // ends the claim.
                        next = StationEvent(next with { Stage = "accepted", AcceptedReportSequence = next.ReportSequence }, "accepted", null, next.ReportSequence);
                        assigned = false;
                        break;
                }
                break;
        }
        // An existing station is replaced in place; a created one is appended.
        ImmutableArray<OrganizationStationPassengerState> stations = state is not null
            ? [.. passenger.Stations.Select(row => row.StationJobId == stationJob ? next : row)]
            : passenger.Stations.Add(next);
        var nextConductor = work.State with { Passenger = passenger with
        {
            Stations = stations,
            Groups = groups,
            SecuredForSwitchingLegIndex = command.Action == "accept-station-passengers" ? null : passenger.SecuredForSwitchingLegIndex
        } };
        if (command.Action == "accept-station-passengers")
        {
            // The groups to unsecure are read from passenger, the state loaded at the start of
            // this command.
            nextConductor = UnsecurePassenger(nextConductor, passenger.Groups.Where(group => group.AcceptedCount is > 0).Select(group => group.Group.GroupId));
            nextConductor = ConductorEvent(nextConductor, "station-passengers-accepted", stationJob.ToString("D"));
        }
        // Events still expected for this station are reserved: 4 while preparing, 2 while ready,
        // none once accepted.
        var progressFacts = (next.Stage == "accepted" ? 0 : next.Stage == "preparing" ? 4 : 2);
        // A station is capped at 32 events and a conductor job at 128 events including reserved
        // ones. The projected session state, with the next revision and the prepared duty, must
        // also pass Capacity.
        if (next.Events.Length + progressFacts > 32 || nextConductor.Events.Length + RemainingPassengerFacts(nextConductor) + RemainingConductorFreightFacts(nextConductor) + 5 > 128 ||
            !Capacity(CaptureState() with { Revision = revision + 1, ConductorJobs = [.. ConductorState().Select(row => row.ConductorJobId == work.State.ConductorJobId ? nextConductor : row)], CrewDuty = RoleDuty(candidate) }))
            return "simulation_operations_capacity";
        // From here on the command is committed. The assignment set, role claim or tenure end,
        // revision and protection are updated together.
        work.State = nextConductor;
        if (assigned) stationAssignments.Add(stationJob); else stationAssignments.Remove(stationJob);
        if (command.Action == "claim-station-passenger-work") CommitRoleClaim(candidate);
        else if (command.Action is "release-station-passenger-work" or "accept-station-passengers") EndRoleTenure(operatorId, stationJob);
        revision++; PrepareProtection(); return null;
    }

    /// <summary>
    /// Event sequences are 1-based positions in the list. Each event records the session, tick,
    /// operator and current assignment generation.
    /// </summary>
    private OrganizationStationPassengerState StationEvent(OrganizationStationPassengerState state, string kind,
        SimulationStationPassengerReport? report = null, long? accepted = null) => state with
        { Events = state.Events.Add(new(state.Events.Length + 1, scope.SessionId, tick, kind, operatorId,
            state.AssignmentGeneration, report, accepted)) };

    private static bool StationReportMatches(OrganizationConductorPassengerState passenger, int stop,
        SimulationStationPassengerReport report)
    {
        if (!SimulationStationPassengerProtocol.ValidReport(report)) return false;
        var expected = passenger.Groups.Where(progress => progress.Group.BoardLegIndex == stop)
            .Select(progress => progress.Group.GroupId).ToHashSet();
        // Set comparison means the report must name exactly the groups boarding at this stop.
        return expected.SetEquals(report.Groups.Select(group => group.GroupId));
    }

    private static bool StationReportFits(OrganizationConductorPassengerState passenger, int stop,
        SimulationStationPassengerReport report)
    {
        if (!StationReportMatches(passenger, stop, report)) return false;
        // Every group starts at its current passenger count, and the reported groups are
        // overridden with their present counts. The full map is then checked against stop
        // capacity.
        var present = passenger.Groups.ToDictionary(progress => progress.Group.GroupId, PassengerCount);
        foreach (var group in report.Groups) present[group.GroupId] = group.PresentCount;
        return OrganizationOperatingSessionStateReader.StationPassengerCapacity(passenger, present, stop);
    }

    /// <summary>
    /// Estimates remaining bytes per station: 3600 per boarding group plus 3000 while preparing,
    /// 2000 when ready, and 0 once accepted. Two groups preparing give 10200.
    /// </summary>
    private static long RemainingStationBytes(OrganizationConductorJobState state) =>
        state.Passenger is { } passenger ? passenger.Stations.Sum(station => station.Stage == "accepted" ? 0 :
            station.Stage == "preparing" ? passenger.Groups.Count(group => group.Group.BoardLegIndex == station.LegIndex) * 3600L + 3000 : 2000L) : 0;

    private static decimal TicketSales(OrganizationTicketBookState book) => book.Tickets.Sum(ticket => ticket.TotalFare);

    /// <summary>
    /// Ticketable groups are those boarding at the stop with a positive accepted count.
    /// </summary>
    private static ImmutableArray<Guid> TicketGroups(OrganizationConductorPassengerState passenger, int stop) =>
        [.. passenger.Groups.Where(group => group.Group.BoardLegIndex == stop && group.AcceptedCount is > 0).Select(group => group.Group.GroupId)];

    private bool TicketStopEligible(Job job, OrganizationConductorPassengerState passenger,
        OrganizationStationPassengerState station)
    {
        var groups = TicketGroups(passenger, station.LegIndex);
        // Ticketing needs an accepted station with ticketable groups that all still wait at an
        // uncleared stop. It also needs the same origin or not-yet-passed movement test as station
        // eligibility.
        return !Terminal(job.State.Stage) && station.Stage == "accepted" && groups.Length != 0 &&
            !passenger.ClearedStops.Contains(station.LegIndex) &&
            passenger.Groups.Where(group => groups.Contains(group.Group.GroupId)).All(group => group.Status == "waiting") &&
            (station.LegIndex == -1 ? OrganizationOperatingSessionStateReader.ConductorOrigin(job.State) :
                job.State.Movement.ObjectiveOccurrence <= station.LegIndex);
    }

    private bool CanCreateTicketBook(ConductorWork work)
    {
        // At most 16 ticket books exist per conductor job, and none can be created while paused or
        // retired.
        if (paused || retired || ConductorTerminal(work.State.Stage) ||
            work.State.Passenger is not { } passenger || passenger.TicketBooks.Length >= 16 ||
            !jobs.TryGetValue(work.State.EngineerJobId, out var job)) return false;
        // Each station gets at most one ticket book.
        return passenger.Stations.Any(station =>
            !passenger.TicketBooks.Any(book => book.StationJobId == station.StationJobId) &&
            TicketStopEligible(job, passenger, station));
    }

    /// <summary>
    /// A ticket validates once, only after collection evidence exists, while its group is onboard
    /// and the train's equipment is unchanged.
    /// </summary>
    private bool TicketCanValidate(ConductorWork work, SimulationPassengerTicket ticket) =>
        work.Assigned && !ConductorTerminal(work.State.Stage) && ticket.CollectionEvidence is not null && !ticket.Validated &&
        work.State.Passenger!.Groups.Any(group => group.Group.GroupId == ticket.GroupId && group.Status == "onboard") &&
        work.State.Equipment.SequenceEqual(trains.CaptureEquipment(work.State.TrainId));
}
