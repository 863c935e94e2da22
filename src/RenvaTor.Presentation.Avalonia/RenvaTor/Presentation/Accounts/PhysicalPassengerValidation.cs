/*
 * Decides whether a physical passenger conductor job is well formed and whether a saved operations
 * snapshot shows that a given passenger command took effect. ValidWork rejects passenger work
 * whose arrays are uninitialised and then chains the baggage, ticket book, station and general
 * passenger validators. MatchesAcknowledgement finds the conductor job and its engineer job,
 * checks revisions, the actor and the newest event, and then runs a check specific to the action.
 * When a previous snapshot is supplied, each branch also requires that everything outside the
 * command's scope is unchanged between the two snapshots. The private helpers decide whether a
 * stop or an allocation is eligible for passenger work.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class PhysicalPassengerValidation
{
    /// <summary>
    /// Accepts securing parked coaches on top of every action the protocol already treats as a
    /// passenger action, so that action passes the command filter in MatchesAcknowledgement.
    /// </summary>
    public static bool IsPhysicalPassengerAction(string action)
        => PhysicalOperationsProtocol.IsPassengerAction(action)
            || action == "secure-conductor-parked-coaches";

    /// <summary>
    /// These four overloads only forward to SimulationPassengerCoachValidation, so the stop and
    /// parked/attached rules come from that class unchanged.
    /// </summary>
    public static int? GroupServiceStop(
        SimulationPassengerWork work,
        SimulationPassengerProgress group)
        => SimulationPassengerCoachValidation.GroupServiceStop(work, group);

    public static int? GroupServiceStop(
        SimulationPassengerWork work,
        ImmutableArray<SimulationPassengerAllocation> allocations)
        => SimulationPassengerCoachValidation.GroupServiceStop(work, allocations);

    public static bool EntirelyParked(
        SimulationPassengerWork work,
        SimulationPassengerProgress group)
        => SimulationPassengerCoachValidation.EntirelyParked(work, group);

    public static bool EntirelyAttached(
        SimulationPassengerWork work,
        ImmutableArray<SimulationPassengerAllocation> allocations)
        => SimulationPassengerCoachValidation.EntirelyAttached(
            work, allocations);

    /// <summary>
    /// A conductor job with no passenger work passes at once; the passenger checks apply only when
    /// that work is present.
    /// </summary>
    public static bool ValidWork(
        SimulationConductorJobObservation child,
        SimulationEngineerJobObservation parent,
        PhysicalOperationsSnapshot? state = null)
    {
        if (child.Passenger is not { } work) {
            return true;
        }
        // A default ImmutableArray cannot be enumerated, so uninitialised arrays and null group
        // rows are rejected before any validator below walks them.
        if (work.Groups.IsDefault || work.Capacity.IsDefault
            || work.ClearedStops.IsDefault || work.Stations.IsDefault
            || work.TicketBooks.IsDefault || work.ParkedCuts.IsDefault
            || work.CoachLocations.IsDefault
            || work.Groups.Any(row => row is null || row.Group is null
                || row.Allocations.IsDefault)) {
            return false;
        }

        // The validators run in this order and stop at the first failure; the general passenger
        // check is called with both of its flags set to true.
        return PhysicalBaggageValidation.IsValid(child, parent, state)
            && PhysicalTicketBookValidation.IsValid(child, parent, state)
            && PhysicalStationPassengerValidation.ValidWork(child, parent)
            && SimulationPassengerValidation.IsValid(
                child, parent, true, true);
    }

    /// <summary>
    /// Returns true only if state shows the command applied and saved. A null actor skips every
    /// operator check, while Guid.Empty is always rejected. The previous snapshot is optional:
    /// without it the before/after comparisons are skipped, and each action branch then accepts on
    /// the post-state checks alone.
    /// </summary>
    public static bool MatchesAcknowledgement(
        PhysicalOperationsSnapshot state,
        SimulationOperationsCommand command,
        Guid? actor,
        PhysicalOperationsSnapshot? previous = null)
    {
        if (command is null
            || !IsPhysicalPassengerAction(command.Action)
            || !SimulationPassengerProtocol.ValidCommand(command)
            || actor == Guid.Empty
            || state.OperatingSessionId != command.SessionId) {
            return false;
        }

        var operations = state.Operations;
        // Both the live revision and the saved revision must be past the command's expected
        // revision; for example, an expected revision of 5 needs at least 6 in both.
        if (operations is null || operations.Revision <= command.ExpectedRevision
            || operations.SavedRevision <= command.ExpectedRevision) {
            return false;
        }

        // The conductor job must match both the conductor job id and the engineer job id, and it
        // must carry passenger work.
        var child = operations.ConductorJobs.FirstOrDefault(row =>
            row.ConductorJobId == command.ConductorJobId
            && row.EngineerJobId == command.JobId);
        if (child?.Passenger is not { } passenger) {
            return false;
        }

        var parent = operations.Jobs.FirstOrDefault(job =>
            job.JobId == command.JobId);
        // The parent job must be on the same train, the job must be assigned to the actor when one
        // is given, the work must validate, and at least one event must exist so the newest event
        // can be read below.
        if (parent is null || parent.TrainId != child.TrainId
            || actor is not null
                && child.AssignedOperatorId != actor.Value
            || !ValidWork(child, parent, state)
            || child.Events.IsDefaultOrEmpty) {
            return false;
        }

        // The earlier job is found by conductor job id alone; the engineer job id, train, consist
        // hash and assignment generation are then compared explicitly.
        var before = previous?.Operations?.ConductorJobs.FirstOrDefault(
            row => row.ConductorJobId == command.ConductorJobId);
        // Against the previous snapshot, exactly one event must have been appended with the older
        // events unchanged. Freight and station cargo must match. Passenger equipment ownership
        // must match except when securing parked coaches, or on a save that starts with no service
        // equipment and ends with none parked or unsecured. Stations, ticket books and baggage
        // must match except on a save.
        if (previous is not null) {
            if (before is null || before.EngineerJobId != child.EngineerJobId
                || before.TrainId != child.TrainId
                || before.ConsistSha256 != child.ConsistSha256
                || before.AssignmentGeneration != child.AssignmentGeneration
                || before.Events.IsDefault
                || child.Events.Length != before.Events.Length + 1
                || !SimulationMixedConductorValidation.SameEvents(
                    child.Events.Take(before.Events.Length),
                    before.Events)
                || !SimulationMixedConductorValidation.Same(
                    before.Freight, child.Freight)
                || !SimulationStationCargoValidation.SameWork(
                    before, child)
                || (command.Action != "secure-conductor-parked-coaches"
                    && !SimulationServiceEquipmentValidation
                        .SamePassengerOwnership(before, child)
                    && (command.Action != "save-conductor-passengers"
                        || before.ServiceEquipment is not null
                        || child.ServiceEquipment is not {
                            // The property pattern treats a default array and an empty array alike
                            // as nothing parked and nothing unsecured.
                            ParkedCuts.IsDefaultOrEmpty: true,
                            UnsecuredUnitIds.IsDefaultOrEmpty: true
                        }))
                || (command.Action != "save-conductor-passengers"
                    && before.Passenger is { } beforePassenger
                    && (!SimulationMixedConductorValidation.SameStations(
                            beforePassenger, passenger)
                        || !SimulationMixedConductorValidation.SameTicketBooks(
                            beforePassenger, passenger)
                        || !SimulationMixedConductorValidation.SameBaggage(
                            beforePassenger, passenger)))) {
                return false;
            }
        }

        // Each action expects one event kind; any action not listed, such as clearing the
        // platform, expects "platform-cleared".
        var expectedKind = command.Action switch {
            "save-conductor-passengers" => "passengers-saved",
            "board-conductor-passengers" => "passengers-boarded",
            "alight-conductor-passengers" => "passengers-alighted",
            "secure-conductor-platform-for-switching" =>
                "platform-secured-for-switching",
            "allocate-conductor-passengers" => "passengers-allocated",
            "secure-conductor-parked-coaches" =>
                "parked-coaches-secured",
            _ => "platform-cleared"
        };
        // The event list was checked non-empty above, so the newest event can be read by index.
        var latest = child.Events[child.Events.Length - 1];
        if (latest.Kind != expectedKind
            || latest.SessionId != command.SessionId
            || actor is not null && latest.OperatorId != actor.Value
            || latest.AssignmentGeneration != child.AssignmentGeneration) {
            return false;
        }

        // For an allocation, the event text must be the group id in "D" form. The event's
        // allocations must equal the command's allocations and the group's new allocations, and
        // the platform must not be secured for switching.
        if (command.Action == "allocate-conductor-passengers") {
            if (!string.Equals(
                    latest.Text,
                    command.PassengerGroupId!.Value.ToString("D"),
                    StringComparison.Ordinal)
                || latest.Allocations is not { } allocations
                || !allocations.SequenceEqual(
                    command.PassengerAllocations!.Value,
                    EqualityComparer<SimulationPassengerAllocation>.Default)
                || passenger.Groups.FirstOrDefault(row =>
                    row.Group.GroupId == command.PassengerGroupId!.Value)
                    is not { } targetAfter
                || !targetAfter.Allocations.SequenceEqual(
                    allocations,
                    EqualityComparer<SimulationPassengerAllocation>.Default)
                || passenger.SecuredForSwitchingLegIndex is not null) {
                return false;
            }
            // Without earlier passenger work the result depends only on whether a previous
            // snapshot was given, as in the other branches.
            if (before?.Passenger is not { } beforePassenger) {
                return previous is null;
            }
            // Gathers the rolling stock ids from the group's old allocations plus the new ones, or
            // only the new ones if the group did not exist before. These ids are passed to the
            // security and parked comparisons.
            var targetBefore = beforePassenger.Groups.FirstOrDefault(row =>
                row.Group.GroupId == command.PassengerGroupId!.Value);
            var targetRollingStockIds = targetBefore is null
                ? allocations.Select(row => row.RollingStockId)
                : targetBefore.Allocations.Select(
                        row => row.RollingStockId)
                    .Concat(allocations.Select(
                        row => row.RollingStockId));
            // The group must have been waiting, or onboard with no allocations. The allocation
            // must be eligible. Capacity, onboard count, current stop and cleared stops must be
            // unchanged, and the groups must equal the earlier groups with only the target's
            // allocations replaced.
            return targetBefore is not null
                && (targetBefore.Status == "waiting"
                    || targetBefore.Status == "onboard"
                        && targetBefore.Allocations.IsEmpty)
                && PhysicalPassengerAllocationEligible(
                    parent, passenger, targetBefore, allocations)
                && beforePassenger.Capacity.IsDefault == false
                && beforePassenger.Groups.IsDefault == false
                && beforePassenger.ClearedStops.IsDefault == false
                && passenger.Capacity.IsDefault == false
                && passenger.Capacity.SequenceEqual(
                    beforePassenger.Capacity)
                && passenger.Onboard == beforePassenger.Onboard
                && passenger.CurrentStopLegIndex == beforePassenger.CurrentStopLegIndex
                && passenger.ClearedStops.SequenceEqual(
                    beforePassenger.ClearedStops)
                && SimulationMixedConductorValidation.SameGroups(
                    passenger.Groups,
                    beforePassenger.Groups.Select(row =>
                        row.Group.GroupId == command.PassengerGroupId!.Value
                            ? row with { Allocations = allocations }
                            : row))
                && SimulationPassengerCoachValidation.SameCoachIdentity(
                    beforePassenger, passenger)
                && SimulationPassengerCoachValidation.SameSecurity(
                    beforePassenger, passenger, targetRollingStockIds)
                && SimulationPassengerCoachValidation.SameParked(
                    beforePassenger, passenger, targetRollingStockIds);
        }
        // Only allocation events may carry allocations; every other action must record none.
        if (latest.Allocations is not null) {
            return false;
        }

        // Securing a parked cut needs the cut id in "D" form as the event text and that cut now
        // marked secured for pickup.
        if (command.Action == "secure-conductor-parked-coaches") {
            if (!string.Equals(
                    latest.Text,
                    command.PassengerCutId!.Value.ToString("D"),
                    StringComparison.Ordinal)
                || !passenger.ParkedCuts.Any(row =>
                    row.CutId == command.PassengerCutId!.Value
                    && row.SecuredForPickup)) {
                return false;
            }
            if (before?.Passenger is not { } beforePassenger) {
                // Like the other branches, this accepts only when no previous snapshot was
                // supplied.
                return previous is null;
            }
            // All progress must be unchanged; only the car ids of the named cut are passed as the
            // changed stock for the security comparison.
            return passenger.SecuredForSwitchingLegIndex
                    == beforePassenger.SecuredForSwitchingLegIndex
                && passenger.ClearedStops.SequenceEqual(
                    beforePassenger.ClearedStops)
                && passenger.Onboard == beforePassenger.Onboard
                && passenger.Capacity.SequenceEqual(
                    beforePassenger.Capacity)
                && SimulationMixedConductorValidation.SameGroups(
                    passenger.Groups, beforePassenger.Groups)
                && SimulationPassengerCoachValidation.SameCoachIdentity(
                    beforePassenger, passenger)
                && SimulationPassengerCoachValidation.SameSecurity(
                    beforePassenger, passenger, null,
                    beforePassenger.ParkedCuts.Where(
                        cut => cut.CutId == command.PassengerCutId!.Value)
                        .SelectMany(cut => cut.CarIds))
                && SimulationPassengerCoachValidation.SameParked(
                    beforePassenger, passenger, null, command.PassengerCutId);
        }

        if (command.Action == "save-conductor-passengers") {
            // A save resets all progress: no stop yet (-1, or none known where the train's
            // footprint is not), every group waiting with no allocations or accepted count,
            // nothing onboard or cleared, and groups identical in order to the plan.
            return latest.Text is null
                && passenger.CurrentStopLegIndex is null or -1
                && (before is null
                    || child.ConsistConfirmed == before.ConsistConfirmed)
                && !child.BriefingReviewed
                && command.PassengerPlan is { } plan
                && passenger.Capacity.IsDefault == false
                && plan.Capacity.IsDefault == false
                && passenger.Groups.IsDefault == false
                && plan.Groups.IsDefault == false
                && passenger.Capacity.SequenceEqual(plan.Capacity)
                && passenger.Groups.Select(row => row.Group)
                    .SequenceEqual(plan.Groups)
                && passenger.Groups.All(row =>
                    row.Status == "waiting"
                    && row.Allocations.IsEmpty
                    && row.AcceptedCount is null)
                && passenger.Stations.IsEmpty
                && passenger.TicketBooks.IsEmpty
                && passenger.Baggage is null
                && passenger.ClearedStops.IsEmpty
                && passenger.Onboard == 0
                && passenger.SecuredForSwitchingLegIndex is null;
        }
        // For all remaining actions, coach identity must be unchanged when earlier passenger work
        // exists.
        if (before?.Passenger is { } beforeWork
            && command.Action != "save-conductor-passengers"
            && !SimulationPassengerCoachValidation.SameCoachIdentity(
                beforeWork, passenger)) {
            return false;
        }

        // The event text must be a canonical integer: the round trip accepts "3" and "-1" but
        // rejects "+3" and "03". The stop becomes both the secured stop and the current stop.
        if (command.Action == "secure-conductor-platform-for-switching") {
            var expectedState = int.TryParse(
                    latest.Text,
                    NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture,
                    out var expectedStop)
                && latest.Text == expectedStop.ToString(
                    CultureInfo.InvariantCulture);
            // The job must be ready, briefed, consist-confirmed and not held. For any stop other
            // than -1, the engineer job must also have arrived at that leg with the arrival
            // acknowledged.
            if (!expectedState
                || passenger.SecuredForSwitchingLegIndex != expectedStop
                || passenger.CurrentStopLegIndex != expectedStop
                || child.Stage != "ready"
                || !child.BriefingReviewed
                || !child.ConsistConfirmed
                || child.HoldText is not null
                || expectedStop != -1
                && (parent.Stage != "arrived"
                    || !parent.ArrivalAcknowledged
                    || parent.LegIndex != expectedStop)) {
                return false;
            }
            if (before?.Passenger is not { } beforeStatePassenger) {
                return previous is null;
            }
            // Progress and parking must be unchanged. Only coaches that were in a cut are passed
            // as changed stock to the security comparison.
            return beforeStatePassenger.Capacity.IsDefault == false
                && passenger.Capacity.SequenceEqual(
                    beforeStatePassenger.Capacity)
                && passenger.CurrentStopLegIndex
                    == beforeStatePassenger.CurrentStopLegIndex
                && passenger.ClearedStops.SequenceEqual(
                    beforeStatePassenger.ClearedStops)
                && SimulationMixedConductorValidation.SameGroups(
                    passenger.Groups, beforeStatePassenger.Groups)
                && passenger.Onboard == beforeStatePassenger.Onboard
                && SimulationPassengerCoachValidation.SameParked(
                    beforeStatePassenger, passenger)
                && SimulationPassengerCoachValidation.SameSecurity(
                    beforeStatePassenger, passenger, null,
                    beforeStatePassenger.CoachLocations
                        .Where(row => row.CutId is not null)
                        .Select(row => row.Equipment.RollingStockId));
        }

        if (command.Action == "clear-conductor-platform") {
            // Whitespace that NumberStyles.Integer would allow is still rejected by the round-trip
            // comparison, so only canonical integers such as "2" or "-1" pass.
            var expectedState = int.TryParse(
                    latest.Text,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var expectedStop)
                && latest.Text == expectedStop.ToString(
                    CultureInfo.InvariantCulture);
            // The stop must now be cleared and no longer current. No delay may remain, the
            // platform must not be secured, and for any stop other than -1 the parent must have
            // arrived at that leg.
            if (!expectedState
                || !passenger.ClearedStops.Contains(expectedStop)
                || passenger.CurrentStopLegIndex == expectedStop
                || parent.RemainingDelayMs != 0
                || passenger.SecuredForSwitchingLegIndex is not null
                || expectedStop != -1
                && (parent.Stage != "arrived"
                    || !parent.ArrivalAcknowledged
                    || parent.LegIndex != expectedStop)) {
                return false;
            }
            if (before?.Passenger is not { } beforeStatePassenger) {
                return previous is null;
            }
            // The earlier current stop must be the cleared one, and the new cleared stops are the
            // old list with it appended. For example, before: cleared [0,1] and current 2; after
            // text "2": cleared must be exactly [0,1,2].
            return beforeStatePassenger.Capacity.IsDefault == false
                && beforeStatePassenger.Groups.IsDefault == false
                && beforeStatePassenger.ClearedStops.IsDefault == false
                && passenger.Capacity.IsDefault == false
                && passenger.Capacity.SequenceEqual(
                    beforeStatePassenger.Capacity)
                && passenger.Groups.Select(row => row.Group)
                    .SequenceEqual(
                        beforeStatePassenger.Groups.Select(row => row.Group))
                && beforeStatePassenger.CurrentStopLegIndex == expectedStop
                && passenger.ClearedStops.SequenceEqual(
                    beforeStatePassenger.ClearedStops.Add(expectedStop))
                && SimulationMixedConductorValidation.SameGroups(
                    passenger.Groups, beforeStatePassenger.Groups)
                && passenger.Onboard == beforeStatePassenger.Onboard
                && SimulationPassengerCoachValidation.SameParked(
                    beforeStatePassenger, passenger)
                && SimulationPassengerCoachValidation.SameSecurity(
                    beforeStatePassenger, passenger, null,
                    beforeStatePassenger.Capacity.Select(
                        row => row.RollingStockId));
        }

        // Boarding is the only action that expects a move from waiting to onboard; any other
        // action reaching this point is checked as a move from onboard to alighted.
        var expected = command.Action == "board-conductor-passengers"
            ? "onboard"
            : "alighted";
        var expectedBefore = command.Action == "board-conductor-passengers"
            ? "waiting"
            : "onboard";
        // The event text must be the group id in "D" form, that group must now have the expected
        // status, and the platform must not be secured for switching.
        if (!string.Equals(
                latest.Text,
                command.PassengerGroupId!.Value.ToString("D"),
                StringComparison.Ordinal)
            || passenger.Groups.FirstOrDefault(row =>
                row.Group.GroupId == command.PassengerGroupId!.Value)
                is not { } incoming
                || incoming.Status != expected
                || passenger.SecuredForSwitchingLegIndex is not null) {
            return false;
        }

        if (before?.Passenger is not { } beforePassengerState) {
            return previous is null;
        }
        // Capacity and the group definitions must be identical; only progress fields may differ.
        if (beforePassengerState.Capacity.IsDefault
            || beforePassengerState.Groups.IsDefault
            || beforePassengerState.ClearedStops.IsDefault
            || passenger.Capacity.IsDefault
            || passenger.Groups.IsDefault
            || passenger.ClearedStops.IsDefault
            || !passenger.Capacity.SequenceEqual(
                beforePassengerState.Capacity)
            || !passenger.Groups.Select(row => row.Group)
                .SequenceEqual(beforePassengerState.Groups.Select(
                    row => row.Group))) {
            return false;
        }
        // The group must have existed earlier with the status that precedes the expected one.
        if (beforePassengerState.Groups.FirstOrDefault(row =>
                row.Group.GroupId == command.PassengerGroupId!.Value)
            is not SimulationPassengerProgress target
            || target.Status != expectedBefore) {
            return false;
        }

        // The leg the group boards or alights at is the stop at which its coaches must be served.
        var leg = command.Action == "board-conductor-passengers"
            ? target.Group.BoardLegIndex
            : target.Group.AlightLegIndex;
        // The group's coach ids in the earlier work are passed to the security and parked
        // comparisons below.
        var incomingCoaches = SimulationPassengerCoachValidation.GroupCoachIds(
                beforePassengerState, command.PassengerGroupId!.Value);
        // The group's coaches must be served at that leg both before and after. Unless they were
        // entirely parked or the leg is -1, the parent must have arrived at that leg with the
        // arrival acknowledged. Cleared stops must be unchanged, and the groups must differ only
        // in the target's status.
        if (SimulationPassengerCoachValidation.GroupServiceStop(
                    beforePassengerState, target) != leg
                || SimulationPassengerCoachValidation.GroupServiceStop(
                    passenger, incoming) != leg
                || !SimulationPassengerCoachValidation.EntirelyParked(
                    beforePassengerState, target)
                    && leg != -1
                    && (parent.Stage != "arrived" || !parent.ArrivalAcknowledged
                        || parent.LegIndex != leg)
                || !passenger.ClearedStops.SequenceEqual(
                    beforePassengerState.ClearedStops)
                || !SimulationMixedConductorValidation.SameGroups(
                    passenger.Groups,
                    beforePassengerState.Groups.Select(
                        row => row.Group.GroupId == command.PassengerGroupId!.Value
                            ? row with { Status = expected }
                            : row))
                || !SimulationPassengerCoachValidation.SameSecurity(
                    beforePassengerState, passenger, incomingCoaches)
                || !SimulationPassengerCoachValidation.SameParked(
                    beforePassengerState, passenger, incomingCoaches)) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// A null stop is never eligible. Leg -1 is always eligible. Otherwise the stop must be a
    /// parked stop or the leg at which the engineer job has arrived with the arrival acknowledged.
    /// </summary>
    private static bool PhysicalPassengerStopEligible(
        SimulationEngineerJobObservation parent,
        SimulationPassengerWork work,
        int? stop)
        => stop is not null
            && (stop == -1
                || SimulationPassengerCoachValidation.AtParkedStop(
                    work, stop.Value)
                || parent.Stage == "arrived" && parent.ArrivalAcknowledged
                    && parent.LegIndex == stop.Value);

    /// <summary>
    /// Decides whether allocations may be given to a group, depending on whether the work tracks
    /// coach locations.
    /// </summary>
    private static bool PhysicalPassengerAllocationEligible(
        SimulationEngineerJobObservation parent,
        SimulationPassengerWork work,
        SimulationPassengerProgress group,
        ImmutableArray<SimulationPassengerAllocation> allocations)
    {
        // Without coach locations the current stop decides. A waiting group needs the current stop
        // to be -1 or its board leg. An onboard group qualifies only while it has no allocations.
        if (work.CoachLocations.IsEmpty) {
            return PhysicalPassengerStopEligible(
                    parent, work, work.CurrentStopLegIndex)
                && (group.Status == "waiting"
                    ? work.CurrentStopLegIndex == -1
                        || work.CurrentStopLegIndex
                            == group.Group.BoardLegIndex
                    : group.Status == "onboard"
                        && group.Allocations.IsEmpty);
        }
        // With coach locations, the stop is derived from the new allocations themselves.
        var stop = SimulationPassengerCoachValidation.GroupServiceStop(
            work, allocations);
        // A waiting group may be allocated coaches served at -1, or at its board leg when those
        // coaches are entirely parked or the stop is otherwise eligible.
        if (group.Status == "waiting") {
            return stop == -1
                || stop == group.Group.BoardLegIndex
                    && (SimulationPassengerCoachValidation.EntirelyParked(
                            work, allocations)
                        || PhysicalPassengerStopEligible(parent, work, stop));
        }
        // An onboard group with no allocations may only take coaches that are entirely attached at
        // an eligible stop; every other status fails.
        return group.Status == "onboard" && group.Allocations.IsEmpty
            && SimulationPassengerCoachValidation.EntirelyAttached(
                work, allocations)
            && PhysicalPassengerStopEligible(parent, work, stop);
    }
}
