/*
 * Decides whether an operations snapshot shows that a station-passenger or ticket-book command on
 * a conductor job has taken effect, and validates the underlying passenger work. Each
 * MatchesAcknowledgement first matches the snapshot to the command: same operating session, live
 * and saved revisions past the expected one, and the conductor row and engineer job the command
 * names. It then checks the work's own validity and the latest event. When a previous snapshot is
 * given, it also checks that only the changes the action allows happened since then. The station
 * check uses ValidWork and PhysicalStationStopEligible; the ticket-book check uses IsValid.
 */
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Presentation.Accounts;

public static class PhysicalStationPassengerValidation
{
    /// <summary>
    /// Delegates to SimulationStationPassengerValidation.IsValid, so the station rules live in one
    /// place and MatchesAcknowledgement can call them directly.
    /// </summary>
    public static bool ValidWork(
        SimulationConductorJobObservation child,
        SimulationEngineerJobObservation parent) =>
        SimulationStationPassengerValidation.IsValid(child, parent);

    public static bool MatchesAcknowledgement(
        PhysicalOperationsSnapshot state,
        SimulationOperationsCommand command,
        Guid? actor,
        PhysicalOperationsSnapshot? previous = null)
    {
        // A null actor skips every operator comparison below, while Guid.Empty is rejected
        // outright. Both revisions must be strictly greater, so a snapshot still at
        // ExpectedRevision, or saved only up to it, never confirms the command.
        if (command is null ||
            !SimulationStationPassengerProtocol.IsAction(command.Action) ||
            !PhysicalOperationsProtocol.ValidCommand(command) ||
            actor == Guid.Empty ||
            state.OperatingSessionId != command.SessionId ||
            state.Operations is not { } snapshot ||
            snapshot.Revision <= command.ExpectedRevision ||
            snapshot.SavedRevision <= command.ExpectedRevision)
        {
            return false;
        }
        // The row must match both the conductor job and the engineer job from the command; a row
        // that was moved to another engineer job is not found here.
        SimulationConductorJobObservation? mixed = snapshot.ConductorJobs.FirstOrDefault(row =>
            row.ConductorJobId == command.ConductorJobId &&
            row.EngineerJobId == command.JobId);
        if (mixed?.Passenger is not { } passenger ||
            passenger.Stations.FirstOrDefault(row => row.StationJobId == command.StationJobId) is not { } station)
        {
            return false;
        }
        SimulationEngineerJobObservation? job = snapshot.Jobs.FirstOrDefault(
            candidate => candidate.JobId == command.JobId);
        // Train identity, the general passenger rules and the station rules must all hold, and the
        // station needs at least one event, because the last event is read unconditionally further
        // down.
        if (job is not { TrainId: var trainId } ||
            trainId != mixed.TrainId ||
            !PhysicalPassengerValidation.ValidWork(mixed, job) ||
            !ValidWork(mixed, job) ||
            station.Events is not { IsDefaultOrEmpty: false })
        {
            return false;
        }
        // Operators have precedence over the actor test: when an actor is given, accepting
        // requires it to be the conductor job's assigned operator. Accepting also requires an
        // assigned engineer job and a stop the train is actually at.
        if (command.Action == "accept-station-passengers" &&
            (actor is not null && mixed.AssignedOperatorId != actor ||
             job.AssignedOperatorId is null ||
             !PhysicalStationStopEligible(job, passenger, station.LegIndex)))
        {
            return false;
        }
        // Maps each action to the event kind it must leave as the station's newest entry.
        string? kind = command.Action switch
        {
            "create-station-passenger-work" => "created",
            "claim-station-passenger-work" => "claimed",
            "report-station-passengers" => "reported",
            "release-station-passenger-work" => "released",
            "accept-station-passengers" => "accepted",
            _ => null
        };
        SimulationStationPassengerEvent entry = station.Events[^1];
        // The newest event must carry this command's session, its actor when one is given, and the
        // station's current assignment generation. An event from the current session with a tick
        // beyond CompletedTick belongs to a tick the snapshot has not finished, so it is not
        // accepted as confirmation.
        if (entry.Kind != kind ||
            entry.SessionId != command.SessionId ||
            actor is not null && entry.OperatorId != actor ||
            entry.AssignmentGeneration != station.AssignmentGeneration ||
            entry.SessionId == state.OperatingSessionId && entry.Tick > state.CompletedTick)
        {
            return false;
        }
        // A freshly created station must mirror the command's plan and still be in its initial
        // state: preparing, unassigned, generation 0, with only the creation event.
        if (command.Action == "create-station-passenger-work" &&
            (station.LegIndex != command.StationPlan!.LegIndex ||
             station.Role != command.StationPlan.Role ||
             station.Stage != "preparing" ||
             station.AssignedOperatorId is not null ||
             station.AssignmentGeneration != 0 ||
             station.Events.Length != 1))
        {
            return false;
        }
        // Claiming bumps the generation by one; every other action keeps it. For example, a claim
        // sent with generation 3 needs the station at 4, while a report sent with 3 needs it still
        // at 3.
        if (command.Action != "create-station-passenger-work" &&
            station.AssignmentGeneration !=
            command.StationAssignmentGeneration +
            (command.Action == "claim-station-passenger-work" ? 1L : 0L))
        {
            return false;
        }
        if (command.Action == "claim-station-passenger-work" &&
            actor is not null &&
            station.AssignedOperatorId != actor)
        {
            return false;
        }
        // Release leaves the station unassigned; a claim above must leave it assigned to the
        // actor.
        if (command.Action == "release-station-passenger-work" &&
            station.AssignedOperatorId is not null)
        {
            return false;
        }
        // The reported figures must appear both on the station and on the event that recorded
        // them.
        if (command.Action == "report-station-passengers" &&
            (!SimulationMixedConductorValidation.Same(
                    station.Report,
                    command.StationReport) ||
             !SimulationMixedConductorValidation.Same(entry.Report, command.StationReport)))
        {
            return false;
        }
        // Acceptance also appends a conductor-level event whose Text is the station job id in the
        // hyphenated "D" Guid format, which ties that event to this station.
        if (command.Action == "accept-station-passengers" &&
            (station.Stage != "accepted" ||
             mixed.Events[^1] is not { Kind: "station-passengers-accepted" } context ||
             context.SessionId != command.SessionId ||
             actor is not null && context.OperatorId != actor ||
             context.AssignmentGeneration != mixed.AssignmentGeneration ||
             context.Text != station.StationJobId.ToString("D")))
        {
            return false;
        }
        // Without a previous snapshot only the current state can be judged, so the checks so far
        // decide the result.
        if (previous?.Operations is not { } before)
        {
            return true;
        }
        // The earlier row is found by conductor job id alone, so the comparisons below also catch
        // a change of engineer job or train.
        SimulationConductorJobObservation? beforeMixed = before.ConductorJobs.FirstOrDefault(row =>
            row.ConductorJobId == command.ConductorJobId);
        // Everything outside station-passenger work must be unchanged. Acceptance is the one
        // action allowed to clear SecuredForSwitchingLegIndex, and the coaches of groups boarding
        // at this station's leg are passed to the security and parking comparisons; other actions
        // pass null.
        if (beforeMixed?.Passenger is not { } beforePassenger ||
            beforeMixed.TrainId != mixed.TrainId ||
            beforeMixed.ConsistSha256 != mixed.ConsistSha256 ||
            !SimulationGroundValidation.SameRetained(beforeMixed, mixed) ||
            !SimulationStationCargoValidation.SameWork(beforeMixed, mixed) ||
            !SimulationMixedConductorValidation.Same(beforeMixed.Freight, mixed.Freight) ||
            !SimulationMixedConductorValidation.SameTicketBooks(beforePassenger, passenger) ||
            passenger.SecuredForSwitchingLegIndex !=
            (command.Action == "accept-station-passengers"
                ? null
                : beforePassenger.SecuredForSwitchingLegIndex) ||
            !SimulationMixedConductorValidation.SameBaggage(beforePassenger, passenger) ||
            !SimulationPassengerCoachValidation.SameCoachIdentity(beforePassenger, passenger) ||
            !SimulationPassengerCoachValidation.SameSecurity(
                beforePassenger,
                passenger,
                command.Action == "accept-station-passengers"
                    ? beforePassenger.Groups.Where(row =>
                            row.Group.BoardLegIndex == station.LegIndex)
                        .SelectMany(row => SimulationPassengerCoachValidation.GroupCoachIds(
                            beforePassenger,
                            row.Group.GroupId))
                    : null) ||
            !SimulationPassengerCoachValidation.SameParked(
                beforePassenger,
                passenger,
                command.Action == "accept-station-passengers"
                    ? beforePassenger.Groups.Where(row =>
                            row.Group.BoardLegIndex == station.LegIndex)
                        .SelectMany(row => SimulationPassengerCoachValidation.GroupCoachIds(
                            beforePassenger,
                            row.Group.GroupId))
                    : null))
        {
            return false;
        }
        SimulationStationPassengerWork? beforeStation = beforePassenger.Stations.FirstOrDefault(row =>
            row.StationJobId == station.StationJobId);
        if (!passenger.Capacity.SequenceEqual(beforePassenger.Capacity) ||
            !passenger.ClearedStops.SequenceEqual(beforePassenger.ClearedStops))
        {
            return false;
        }
        // The group definitions themselves must be unchanged, and so must every other station;
        // only this station may change.
        bool groups = passenger.Groups.Select(row => row.Group).SequenceEqual(
            beforePassenger.Groups.Select(row => row.Group));
        bool others = SimulationMixedConductorValidation.Same(
            beforePassenger.Stations.Where(row =>
                row.StationJobId != station.StationJobId).ToArray(),
            passenger.Stations.Where(row =>
                row.StationJobId != station.StationJobId).ToArray());
        // Creation requires that the station did not exist before. Any other action must append
        // exactly one event and leave all earlier events identical.
        bool eventIncrement = (command.Action == "create-station-passenger-work" &&
            beforeStation is null) ||
            (command.Action != "create-station-passenger-work" &&
            beforeStation is not null &&
            station.Events.Length == beforeStation.Events.Length + 1 &&
            SimulationMixedConductorValidation.Same(
                station.Events.Take(beforeStation.Events.Length).ToArray(),
                beforeStation.Events.ToArray()));
        if (!groups || !others || !eventIncrement)
        {
            return false;
        }
        // Actions other than acceptance must leave group progress and the conductor's own events
        // untouched.
        if (command.Action != "accept-station-passengers")
        {
            return SimulationMixedConductorValidation.SameGroups(
                    passenger.Groups,
                    beforePassenger.Groups) &&
                   SimulationMixedConductorValidation.SameEvents(
                    mixed.Events,
                    beforeMixed.Events);
        }
        // Acceptance appends one conductor event and keeps the onboard count. Each group named in
        // the station report takes the present count as its accepted count. Example: a group of 10
        // with no accepted count reported at 10 keeps its allocations; reported at 8 it becomes
        // waiting with allocations cleared; reported at 0 it becomes not-traveling.
        return mixed.Events.Length == beforeMixed.Events.Length + 1 &&
               SimulationMixedConductorValidation.SameEvents(
                   mixed.Events.Take(beforeMixed.Events.Length),
                   beforeMixed.Events) &&
               passenger.Onboard == beforePassenger.Onboard &&
               SimulationMixedConductorValidation.SameGroups(
                   passenger.Groups,
                   beforePassenger.Groups.Select(row =>
                   {
                       SimulationStationPassengerGroup? report = station.Report.Groups.FirstOrDefault(group =>
                           group.GroupId == row.Group.GroupId);
                       if (report is null)
                       {
                           return row;
                       }
                       return row with
                       {
                           AcceptedCount = report.PresentCount,
                           Status = report.PresentCount == 0 ? "not-traveling" : "waiting",
                           Allocations = report.PresentCount == (row.AcceptedCount ?? row.Group.Count)
                               ? row.Allocations
                               : ImmutableArray<SimulationPassengerAllocation>.Empty
                       };
                   }));
    }

    /// <summary>
    /// Leg -1 is always eligible. Otherwise the passenger work must be parked at that stop, or the
    /// engineer job must have arrived, with the arrival acknowledged, at that same leg.
    /// </summary>
    private static bool PhysicalStationStopEligible(
        SimulationEngineerJobObservation parent,
        SimulationPassengerWork work,
        int stop) =>
        stop == -1 ||
        SimulationPassengerCoachValidation.AtParkedStop(work, stop) ||
        (parent.Stage == "arrived" &&
         parent.ArrivalAcknowledged &&
         parent.LegIndex == stop);
}

public static class PhysicalTicketBookValidation
{
    /// <summary>
    /// Compares the two values by their JSON form under AccountProtocol.Json, so equality follows
    /// exactly what those serializer options emit rather than reference or Equals semantics.
    /// </summary>
    private static bool Same<T>(T left, T right) =>
        JsonElement.DeepEquals(
            JsonSerializer.SerializeToElement(left, AccountProtocol.Json),
            JsonSerializer.SerializeToElement(right, AccountProtocol.Json));

    public static bool IsPhysicalTicketAction(string action) =>
        SimulationTicketBookProtocol.IsAction(action);

    /// <summary>
    /// Same rule as PhysicalStationStopEligible, with the parameters in a different order.
    /// </summary>
    public static bool StopEligible(
        SimulationPassengerWork passenger,
        SimulationEngineerJobObservation parent,
        int stop) => stop == -1 ||
        SimulationPassengerCoachValidation.AtParkedStop(passenger, stop) ||
        (parent.Stage == "arrived" &&
         parent.ArrivalAcknowledged && parent.LegIndex == stop);

    public static bool IsValid(
        SimulationConductorJobObservation child,
        SimulationEngineerJobObservation parent,
        PhysicalOperationsSnapshot? state = null)
    {
        // The base check runs without state; the tick bound below is added only when a snapshot is
        // supplied.
        if (!SimulationTicketBookValidation.IsValid(
                child,
                parent,
                null))
        {
            return false;
        }
        // With no snapshot, or no passenger work on the row, the base check alone decides.
        if (state is null || child.Passenger is not { } passenger)
        {
            return true;
        }
        // A ticket book whose event array is default fails. Events from other sessions always
        // pass, while events from the current session must be at or before CompletedTick,
        // mirroring the station-event rule.
        return passenger.TicketBooks.All(book =>
            book.Events is { IsDefault: false } journal &&
            journal.All(entry =>
                entry.SessionId != state.OperatingSessionId ||
                entry.Tick <= state.CompletedTick));
    }

    /// <summary>
    /// A confirmed ticket-book step: a valid command of the same operating session, live and saved
    /// revisions past the expected one, and the command's conductor row under its engineer job and
    /// train carrying ticket-book work that passes IsValid; against a previous snapshot the row's other
    /// identity is unchanged.
    /// </summary>
    public static bool MatchesAcknowledgement(PhysicalOperationsSnapshot state, SimulationOperationsCommand? command,
        Guid? actor, PhysicalOperationsSnapshot? previous = null)
    {
        if (command is null || !IsPhysicalTicketAction(command.Action) || !PhysicalOperationsProtocol.ValidCommand(command)
            || actor == Guid.Empty || state.OperatingSessionId != command.SessionId
            || state.Operations is not { } operations
            || operations.Revision <= command.ExpectedRevision || operations.SavedRevision <= command.ExpectedRevision
            || operations.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId
                && row.EngineerJobId == command.JobId) is not { } child
            || child.Passenger is null
            || operations.Jobs.FirstOrDefault(row => row.JobId == command.JobId) is not { } parent
            || parent.TrainId != child.TrainId
            || !IsValid(child, parent, state))
            return false;
        // A previous snapshot without operations is treated as no baseline and accepts. If it has
        // operations but lacks this conductor row, the command does not match.
        if (previous?.Operations?.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == child.ConductorJobId)
            is not { } old)
            return previous?.Operations is null;
        // Only the engineer job and train are compared against the earlier row; ticket-book
        // contents are not diffed.
        return old.EngineerJobId == child.EngineerJobId && old.TrainId == child.TrainId;
    }
}
