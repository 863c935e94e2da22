/*
 * Checks station passenger work held in conductor job observations, both for structural validity
 * and for whether a session snapshot reflects an acknowledged operations command. IsValid walks
 * each station row and its event history against the owning engineer job. MatchesAcknowledgement
 * finds the conductor and station row a command names, confirms the newest event matches the
 * action and operator, and, given a previous observation, checks that only the expected parts
 * changed.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Presentation.Accounts;
public static class SimulationStationPassengerValidation
{
    /// <summary>
    /// Equality here means identical JSON under AccountProtocol.Json, so anything that serializer
    /// leaves out has no effect on the result.
    /// </summary>
    static bool Same<T>(T left, T right) => JsonElement.DeepEquals(JsonSerializer.SerializeToElement(left, AccountProtocol.Json), JsonSerializer.SerializeToElement(right, AccountProtocol.Json));
    /// <summary>
    /// The station passenger work of a conductor row: a bounded list of rows with unique ids that
    /// differ from the job ids, each on a leg of the engineer job (or -1) with a known role, a
    /// consistent assignment, a valid report when one is held, known actions, and a history that
    /// starts with its creation and runs 1, 2, 3 under generations no later than the row's own.
    /// </summary>
    public static bool IsValid(SimulationConductorJobObservation child, SimulationEngineerJobObservation parent)
    {
        // A conductor row with no passenger work has nothing further to check.
        if (child.Passenger is not { } work) return true;
        // A default ImmutableArray throws when enumerated, so it is rejected before All runs.
        if (work.Stations.IsDefault || work.Stations.Length > SimulationStationPassengerProtocol.MaximumJobs) return false;
        // Add returns false for an id already seen, so one duplicate station id fails the whole
        // check.
        var ids = new HashSet<Guid>();
        // All stops at the first failing row. With LegCount 3, leg indexes -1, 0, 1 and 2 pass and
        // 3 fails. A null operator passes the Guid.Empty test, but any assigned operator needs
        // generation 1 or more. Event sequences must equal position plus one.
        return work.Stations.All(row => row is not null && row.StationJobId != Guid.Empty && ids.Add(row.StationJobId)
            && row.StationJobId != child.ConductorJobId && row.StationJobId != parent.JobId
            && row.LegIndex is >= -1 and < 64 && row.LegIndex < parent.LegCount && row.Role is "StationAgent" or "TicketAgent"
            && !string.IsNullOrEmpty(row.Stage) && row.AssignedOperatorId != Guid.Empty
            && row.AssignmentGeneration is >= 0 and < long.MaxValue && (row.AssignedOperatorId is null || row.AssignmentGeneration > 0)
            && (row.Report is null || SimulationStationPassengerProtocol.ValidReport(row.Report))
            && (row.AcceptedReportSequence is null || row.ReportSequence is { } reported && row.AcceptedReportSequence <= reported)
            && !row.AllowedActions.IsDefault && row.AllowedActions.All(SimulationStationPassengerProtocol.IsAction)
            && !row.Events.IsDefaultOrEmpty && row.Events.Length <= SimulationStationPassengerProtocol.MaximumEvents
            && row.Events[0] is { Kind: "created" }
            && row.Events.Select((entry, index) => (entry, index)).All(pair => pair.entry is not null
                && pair.entry.Sequence == pair.index + 1 && pair.entry.SessionId != Guid.Empty && pair.entry.OperatorId != Guid.Empty
                && pair.entry.Tick >= 0 && pair.entry.AssignmentGeneration is >= 0 && pair.entry.AssignmentGeneration <= row.AssignmentGeneration
                && pair.entry.Kind is "created" or "claimed" or "reported" or "released" or "accepted"));
    }

    /// <summary>
    /// Returns true only when the snapshot shows the command applied by operatorId, and, if
    /// previous is given, shows no other change.
    /// </summary>
    public static bool MatchesAcknowledgement(SimulationSessionSnapshot state, SimulationOperationsCommand command, Guid? operatorId, SimulationConductorJobObservation? previous = null)
    {
        // Both Revision and SavedRevision must exceed ExpectedRevision, so the change must be made
        // and saved. The conductor row must match both the conductor id and the engineer job id.
        if (!SimulationStationPassengerProtocol.ValidCommand(command) || operatorId is null || operatorId == Guid.Empty || state.SessionId != command.SessionId || state.Profile != "OperatingSession" || state.Operations is not { } operations || operations.Revision <= command.ExpectedRevision || operations.SavedRevision <= command.ExpectedRevision || !SimulationConductorValidation.IsValid(operations, state) || operations.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId && row.EngineerJobId == command.JobId) is not { Passenger: { } passenger } conductor || passenger.Stations.FirstOrDefault(row => row.StationJobId == command.StationJobId) is not { } station)
            return false;
        // Any other action maps to null, which the last event's kind then has to equal.
        var expected = command.Action switch
        {
            "create-station-passenger-work" => "created",
            "claim-station-passenger-work" => "claimed",
            "report-station-passengers" => "reported",
            "release-station-passenger-work" => "released",
            "accept-station-passengers" => "accepted",
            _ => null,
        };
        // The newest event must carry the expected kind and the command's session and operator.
        // Its generation must equal the row's current one.
        if (station.Events[^1] is not { Kind: var kind, SessionId: var eventSessionId, OperatorId: var eventOperatorId } last || kind != expected || eventSessionId != command.SessionId || eventOperatorId != operatorId || last.AssignmentGeneration != station.AssignmentGeneration)
            return false;
        // For every other action the row generation must equal StationAssignmentGeneration, plus
        // one for a claim. A claim at 2 must show 3, while a report at 2 must still show 2.
        if (command.Action == "create-station-passenger-work")
        {
            // A created row must match the plan's leg and role, be in stage preparing and
            // unassigned at generation 0, and hold only its created event.
            if (station.LegIndex != command.StationPlan.LegIndex || station.Role != command.StationPlan.Role || station.Stage != "preparing" || station.AssignedOperatorId is not null || station.AssignmentGeneration != 0 || station.Events.Length != 1)
                return false;
        }
        else if (station.AssignmentGeneration != command.StationAssignmentGeneration + (command.Action == "claim-station-passenger-work" ? 1 : 0)
                 || (command.Action == "claim-station-passenger-work" && station.AssignedOperatorId != operatorId)
                 || (command.Action == "release-station-passenger-work" && station.AssignedOperatorId is not null)
                 || (command.Action == "report-station-passengers" && (!Same(station.Report, command.StationReport!) || !Same(last.Report, command.StationReport!)))
                 || (command.Action == "accept-station-passengers" && (station.Stage != "accepted" || conductor.Events[^1] is not { Kind: "station-passengers-accepted", SessionId: var completedSession, OperatorId: var completedOperator, Text: var completedJob } completed || completedSession != command.SessionId || completedOperator != operatorId || completedJob != station.StationJobId.ToString("D"))))
            return false;
        // Without a previous observation only the current snapshot is checked.
        if (previous?.Passenger is not { } before)
            return true;
        // Parts this command doesn't touch must be unchanged. SecuredForSwitchingLegIndex must
        // become null on accept and otherwise stay equal. On accept, the security and parked
        // checks get the coach ids of groups boarding at this station's leg; other actions pass
        // null.
        if (!SimulationGroundValidation.SameRetained(previous, conductor) || !SimulationStationCargoValidation.SameWork(previous, conductor) || !SimulationMixedConductorValidation.Same(previous.Freight, conductor.Freight) || !SimulationMixedConductorValidation.SameTicketBooks(before, passenger) || passenger.SecuredForSwitchingLegIndex != (command.Action == "accept-station-passengers" ? null : before.SecuredForSwitchingLegIndex) || !SimulationMixedConductorValidation.SameBaggage(before, passenger) || !SimulationPassengerCoachValidation.SameCoachIdentity(before, passenger) || !SimulationPassengerCoachValidation.SameSecurity(before, passenger, command.Action == "accept-station-passengers" ? before.Groups.Where(row => row.Group.BoardLegIndex == station.LegIndex).SelectMany(row => SimulationPassengerCoachValidation.GroupCoachIds(before, row.Group.GroupId)) : null, null)
            || !SimulationPassengerCoachValidation.SameParked(before, passenger, command.Action == "accept-station-passengers" ? before.Groups.Where(row => row.Group.BoardLegIndex == station.LegIndex).SelectMany(row => SimulationPassengerCoachValidation.GroupCoachIds(before, row.Group.GroupId)) : null, null))
            return false;
        // Null when the station row did not exist in the previous observation.
        var beforeRow = before.Stations.FirstOrDefault(row => row.StationJobId == station.StationJobId);
        // Train, consist hash, capacity, cleared stops, group definitions and all other station
        // rows must be unchanged. A create needs a new row; other actions need an existing row
        // that gained exactly one event. On accept, each reported group takes PresentCount as
        // AcceptedCount, becomes not-traveling at zero and waiting otherwise, and keeps
        // allocations only if the count is unchanged. For a group of 10 with no accepted count, 10
        // present keeps allocations and 7 clears them. The conductor also gains exactly one event.
        return previous.TrainId == conductor.TrainId && previous.ConsistSha256 == conductor.ConsistSha256 && passenger.Capacity.SequenceEqual(before.Capacity) && passenger.ClearedStops.SequenceEqual(before.ClearedStops) && passenger.Groups.Select(group => group.Group).SequenceEqual(before.Groups.Select(group => group.Group)) && Same(before.Stations.Where(row => row.StationJobId != station.StationJobId).ToArray(), passenger.Stations.Where(row => row.StationJobId != station.StationJobId).ToArray())
            && ((command.Action == "create-station-passenger-work" && beforeRow is null) || (command.Action != "create-station-passenger-work" && beforeRow is not null && station.Events.Length == beforeRow.Events.Length + 1 && Same(station.Events.Take(beforeRow.Events.Length).ToArray(), beforeRow.Events.ToArray()))) && (command.Action == "accept-station-passengers" ? SimulationMixedConductorValidation.SameGroups(passenger.Groups, before.Groups.Select(row => row with
            {
                AcceptedCount = station.Report.Groups.FirstOrDefault(report => report.GroupId == row.Group.GroupId) is { } reported ? reported.PresentCount : row.AcceptedCount,
                Status = station.Report.Groups.FirstOrDefault(report => report.GroupId == row.Group.GroupId) is { } count ? (count.PresentCount == 0 ? "not-traveling" : "waiting") : row.Status,
                Allocations = station.Report.Groups.FirstOrDefault(report => report.GroupId == row.Group.GroupId) is { PresentCount: var present } && present == (row.AcceptedCount ?? row.Group.Count) ? row.Allocations : []
            })) && conductor.Events.Length == previous.Events.Length + 1 && SimulationMixedConductorValidation.SameEvents(conductor.Events.Take(previous.Events.Length), previous.Events) && passenger.Onboard == before.Onboard : SimulationMixedConductorValidation.SameGroups(passenger.Groups, before.Groups) && SimulationMixedConductorValidation.SameEvents(conductor.Events, previous.Events));
    }
}
