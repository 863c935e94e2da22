/*
 * Decides whether a session snapshot shows a conductor job's passenger work after a given
 * passenger command has been acknowledged, optionally checked against the job observation seen
 * before the command. It first matches the command to the session, operator, revision and job,
 * then compares against the previous observation the parts no passenger action may alter. Next it
 * checks that the newest job event is the one the action should append. Last it branches per
 * action, checking the event text and the passenger state and, when a previous observation exists,
 * that only the targeted group, cut or stop changed.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SimulationPassengerValidation
{
    public static bool MatchesAcknowledgement(SimulationSessionSnapshot state, SimulationOperationsCommand command, Guid? operatorId, SimulationConductorJobObservation? previous = null)
    {
        // Both the live and the saved revision must have moved past the command's expected
        // revision, and the job must match on both conductor and engineer job ids and carry
        // passenger work.
        if (!SimulationPassengerProtocol.ValidCommand(command) || operatorId is null || operatorId == Guid.Empty || state.SessionId != command.SessionId || state.Profile != "OperatingSession" ||
            state.Operations is not { } operations || operations.Revision <= command.ExpectedRevision || operations.SavedRevision <= command.ExpectedRevision ||
            !SimulationConductorValidation.IsValid(operations, state) || operations.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId && row.EngineerJobId == command.JobId) is not { Passenger: { } work } job)
            return false;
        // With a previous observation, the job's identity must be unchanged and its event list
        // must be the earlier list plus exactly one appended event; for example 4 earlier events
        // require 5 now, with the first 4 equal.
        if (previous is not null && (previous.ConductorJobId != job.ConductorJobId || previous.TrainId != job.TrainId || previous.ConsistSha256 != job.ConsistSha256 ||
            previous.AssignmentGeneration != job.AssignmentGeneration || previous.Events.IsDefault || job.Events.Length != previous.Events.Length + 1 ||
            !SimulationMixedConductorValidation.SameEvents(job.Events.Take(previous.Events.Length), previous.Events)))
            return false;
        if (previous is not null && !SimulationGroundValidation.SameRetained(previous, job))
            return false;
        // An action missing from this mapping yields null, and the newest event's kind is compared
        // against whatever this produces.
        var expectedKind = command.Action switch
        {
            "save-conductor-passengers" => "passengers-saved", "board-conductor-passengers" => "passengers-boarded", "alight-conductor-passengers" => "passengers-alighted",
            "clear-conductor-platform" => "platform-cleared", "secure-conductor-platform-for-switching" => "platform-secured-for-switching",
            "allocate-conductor-passengers" => "passengers-allocated", "secure-conductor-parked-coaches" => "parked-coaches-secured", _ => null
        };
        // The appended event must carry the command's session, the acting operator and the job's
        // current assignment generation; `i` is that event and is read by every action branch
        // below.
        if (job.Events.IsDefaultOrEmpty || job.Events[^1] is not { Kind: var kind, SessionId: var eventSessionId, OperatorId: var eventOperatorId, AssignmentGeneration: var eventGeneration } i ||
            kind != expectedKind || eventSessionId != command.SessionId || eventOperatorId != operatorId || eventGeneration != job.AssignmentGeneration)
            return false;
        if (previous is not null && (!SimulationStationCargoValidation.SameWork(previous, job) ||
            !SimulationMixedConductorValidation.Same(previous.Freight, job.Freight)))
            return false;
        // Stations, ticket books and baggage must survive every action, while coach identity is
        // also fixed except on save, which installs a new plan.
        if (previous?.Passenger is { } retained && (!SimulationMixedConductorValidation.SameStations(retained, work) || !SimulationMixedConductorValidation.SameTicketBooks(retained, work) ||
            !SimulationMixedConductorValidation.SameBaggage(retained, work) || command.Action != "save-conductor-passengers" && !SimulationPassengerCoachValidation.SameCoachIdentity(retained, work)))
            return false;
        // Security must be unchanged apart from the coaches this action may touch: for allocate,
        // the group's old and new coaches; for board or alight, the group's coaches; for parked,
        // platform or clear actions, the cut's cars, the coaches at the current stop leg, or every
        // capacity coach.
        if (previous?.Passenger is { } before && command.Action != "save-conductor-passengers" &&
            !SimulationPassengerCoachValidation.SameSecurity(before, work,
                command.Action switch { "allocate-conductor-passengers" => before.Groups.Where(row => row.Group.GroupId == command.PassengerGroupId).SelectMany(row => row.Allocations).Select(row => row.RollingStockId).Concat(command.PassengerAllocations!.Value.Select(row => row.RollingStockId)), "board-conductor-passengers" or "alight-conductor-passengers" => SimulationPassengerCoachValidation.GroupCoachIds(before, command.PassengerGroupId), _ => null },
                command.Action switch { "secure-conductor-parked-coaches" => before.ParkedCuts.Where(cut => cut.CutId == command.PassengerCutId).SelectMany(cut => cut.CarIds), "secure-conductor-platform-for-switching" => before.CoachLocations.Where(row => row.ServiceLegIndex == before.CurrentStopLegIndex).Select(row => row.Equipment.RollingStockId), "clear-conductor-platform" => before.Capacity.Select(row => row.RollingStockId), _ => null }))
            return false;
        if (command.Action == "allocate-conductor-passengers")
        {
            // For allocate, the event text is the group id in "D" format, and the event's
            // allocations must equal both the command's list and the group's stored allocations,
            // in order.
            if (i.Text != command.PassengerGroupId!.Value.ToString("D") || i.Allocations is not { } allocations ||
                !allocations.SequenceEqual(command.PassengerAllocations!.Value) || work.Groups.FirstOrDefault(row => row.Group.GroupId == command.PassengerGroupId) is not { } group ||
                !group.Allocations.SequenceEqual(allocations) || work.SecuredForSwitchingLegIndex is not null)
                return false;
            if (previous?.Passenger is not { } before2) return true;
            // Against the previous state, only the target group's allocations may differ; cleared
            // stops and onboard count stay, and parked coaches stay except those in the old or new
            // allocation.
            return before2.Groups.FirstOrDefault(row => row.Group.GroupId == command.PassengerGroupId) is { } old && work.ClearedStops.SequenceEqual(before2.ClearedStops) && work.Onboard == before2.Onboard &&
                SimulationMixedConductorValidation.SameGroups(work.Groups, before2.Groups.Select(row => row.Group.GroupId == command.PassengerGroupId ? row with { Allocations = allocations } : row)) &&
                SimulationPassengerCoachValidation.SameParked(before2, work, old.Allocations.Select(row => row.RollingStockId).Concat(allocations.Select(row => row.RollingStockId)));
        }
        // Only allocate events may carry allocations, so any other action's event must have none.
        if (i.Allocations is not null)
            return false;
        // The event text must name the cut, that cut must now be secured for pickup, and with a
        // previous state everything else stays, parked coaches excepted for that cut.
        if (command.Action == "secure-conductor-parked-coaches")
            return i.Text == command.PassengerCutId!.Value.ToString("D") && work.ParkedCuts.Any(cut => cut.CutId == command.PassengerCutId && cut.SecuredForPickup) &&
                (previous?.Passenger is not { } before3 || work.SecuredForSwitchingLegIndex == before3.SecuredForSwitchingLegIndex && work.ClearedStops.SequenceEqual(before3.ClearedStops) && work.Onboard == before3.Onboard && SimulationMixedConductorValidation.SameGroups(work.Groups, before3.Groups) && SimulationPassengerCoachValidation.SameParked(before3, work, null, command.PassengerCutId));
        if (command.Action == "save-conductor-passengers")
        {
            // A save resets the job to the plan: no event text, capacity and groups exactly as
            // commanded, every group waiting with no allocations, nothing cleared, nobody onboard,
            // nothing secured.
            return i.Text is null && work.Capacity.SequenceEqual(command.PassengerPlan.Capacity) && work.Groups.Select(row => row.Group).SequenceEqual(command.PassengerPlan.Groups) && work.Groups.All(row => row.Status == "waiting" && row.Allocations.IsEmpty) &&
                work.ClearedStops.IsEmpty && work.Onboard == 0 && work.SecuredForSwitchingLegIndex is null;
        }
        // Every action from here on must keep the capacity and the group definitions of the
        // previous state.
        if (previous?.Passenger is { } retainedPlan && (!work.Capacity.SequenceEqual(retainedPlan.Capacity) ||
            !work.Groups.Select(row => row.Group).SequenceEqual(retainedPlan.Groups.Select(row => row.Group))))
            return false;
        // The text must parse and format back identically, so "+3" or "03" fail while "3" passes;
        // the parsed leg must be both the secured leg and the current stop leg, unchanged from
        // before.
        if (command.Action == "secure-conductor-platform-for-switching")
            return int.TryParse(i.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var pickupSecured) &&
                i.Text == pickupSecured.ToString(CultureInfo.InvariantCulture) && work.SecuredForSwitchingLegIndex == pickupSecured &&
                work.CurrentStopLegIndex == pickupSecured && (previous?.Passenger is not { } pickupBefore || pickupBefore.CurrentStopLegIndex == pickupSecured && work.ClearedStops.SequenceEqual(pickupBefore.ClearedStops) && SimulationMixedConductorValidation.SameGroups(work.Groups, pickupBefore.Groups) && work.Onboard == pickupBefore.Onboard && SimulationPassengerCoachValidation.SameParked(pickupBefore, work));
        // Clearing, boarding and alighting are refused while the platform is secured for
        // switching.
        if (work.SecuredForSwitchingLegIndex is not null)
            return false;
        // With a previous state, the cleared leg must have been the current stop and the cleared
        // list must be the old list with this leg appended at the end, so [-1, 2] becomes [-1, 2,
        // 4].
        if (command.Action == "clear-conductor-platform")
            return int.TryParse(i.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stopIndex) && work.ClearedStops.Contains(stopIndex) &&
                (previous?.Passenger is not { } clearBefore || clearBefore.CurrentStopLegIndex == stopIndex && work.ClearedStops.SequenceEqual(clearBefore.ClearedStops.Add(stopIndex)) && SimulationMixedConductorValidation.SameGroups(work.Groups, clearBefore.Groups) && SimulationPassengerCoachValidation.SameParked(clearBefore, work));
        // Any action reaching this point other than board is treated as alight.
        var expected = command.Action == "board-conductor-passengers" ? "onboard" : "alighted";
        if (i.Text != command.PassengerGroupId!.Value.ToString("D") || !work.Groups.Any(row => row.Group.GroupId == command.PassengerGroupId && row.Status == expected))
            return false;
        // Against the previous state, only the target group's status may change, to the expected
        // one, and parked coaches may differ only for that group's coaches.
        return previous?.Passenger is not { } transition || work.ClearedStops.SequenceEqual(transition.ClearedStops) &&
            SimulationMixedConductorValidation.SameGroups(work.Groups, transition.Groups.Select(row => row.Group.GroupId == command.PassengerGroupId ? row with { Status = expected } : row)) &&
            SimulationPassengerCoachValidation.SameParked(transition, work, SimulationPassengerCoachValidation.GroupCoachIds(transition, command.PassengerGroupId));
    }
}
