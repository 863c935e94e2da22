/*
 * Validates a conductor job's station cargo work in two passes: it first checks the reported
 * fields, then replays the event log from nothing and requires the rebuilt state to equal what the
 * work reports. The replay tracks each consignment's stage, each rolling stock unit's handling
 * state, the current claim and the assignment generation. Both IsValid overloads share that path,
 * and the snapshot overload only supplies the session id and completed tick that limit event
 * ticks. MatchesAcknowledgement finds the command's conductor row and engineer job in a snapshot
 * and passes them to IsValid. SameWork compares two observations' station cargo, ignoring allowed
 * actions and reason.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class SimulationStationCargoValidation
{
    /// <summary>
    /// Comparison shared with the mixed conductor validation, used here for handling arrays and
    /// whole work records.
    /// </summary>
    static bool Same<T>(T left, T right) => SimulationMixedConductorValidation.Same(left, right);

    /// <summary>
    /// With no snapshot both values are null, so the replay skips the tick limit and accepts an
    /// assigned operator's claim from any session.
    /// </summary>
    public static bool IsValid(
        SimulationConductorJobObservation child,
        SimulationEngineerJobObservation parent,
        SimulationSessionSnapshot? session = null)
        => IsValid(child, parent, session?.SessionId, session?.CompletedTick);

    public static bool IsValid(
        SimulationConductorJobObservation child,
        SimulationEngineerJobObservation parent,
        Guid? sessionId,
        long? completedTick)
    {
        var work = child.StationCargo;
        // Observations without station cargo work pass, since there is nothing to check.
        if (work is null) return true;

        // Checks before replay: the cargo job id is non-empty and differs from the conductor,
        // engineer, baggage, station and ticket book ids. Every item has a consignment, the plan
        // passes the protocol check, and each origin and destination leg is a stop. Handling has
        // at most 32 rows with distinct rolling stock, and there are 1 to 192 events. There are at
        // most 9 distinct protocol actions, excluding create. An assigned operator needs
        // generation 1 or more, and a reason uses lowercase ASCII letters, digits or underscores,
        // 1 to 120 long.
        if (work.CargoJobId == Guid.Empty || work.CargoJobId == child.ConductorJobId ||
            work.CargoJobId == parent.JobId || work.CargoJobId == child.Passenger?.Baggage?.BaggageJobId ||
            (child.Passenger?.Stations.Any(row => row.StationJobId == work.CargoJobId) ?? false) ||
            (child.Passenger?.TicketBooks.Any(row => row.TicketBookId == work.CargoJobId) ?? false) ||
            work.Items.IsDefaultOrEmpty || work.Items.Any(row => row is null || row.Consignment is null) ||
            !SimulationStationCargoProtocol.ValidPlan(
                new SimulationStationCargoPlan(work.Capacity, work.Items.Select(row => row.Consignment).ToImmutableArray())) ||
            work.Items.Any(row => !child.Stops.Any(stop => stop.LegIndex == row.Consignment.OriginLegIndex) ||
                                  !child.Stops.Any(stop => stop.LegIndex == row.Consignment.DestinationLegIndex)) ||
            work.AssignedOperatorId == Guid.Empty ||
            work.AssignmentGeneration is < 0 or long.MaxValue ||
            (work.AssignedOperatorId is not null && work.AssignmentGeneration == 0) ||
            work.Handling.IsDefault || work.Handling.Length > 32 ||
            work.Handling.Any(row => row is null) || work.Handling.Select(row => row.RollingStockId).Distinct().Count() != work.Handling.Length ||
            work.Events.IsDefaultOrEmpty || work.Events.Length > 192 ||
            work.AllowedActions.IsDefault || work.AllowedActions.Length > 9 ||
            work.AllowedActions.Distinct(StringComparer.Ordinal).Count() != work.AllowedActions.Length ||
            work.AllowedActions.Any(action => !SimulationStationCargoProtocol.IsAction(action) ||
                                              action == "create-station-cargo-work") ||
            work.Reason is not null && (work.Reason.Length is < 1 or > 120 ||
                                        !work.Reason.All(c => char.IsAsciiLetterLower(c) ||
                                                              char.IsAsciiDigit(c) || c == '_')))
            return false;

        // The replay ignores reported progress and starts every consignment at "planned" with no
        // unit, no handling rows, no claim and generation 0.
        var items = work.Items.Select(row => new SimulationStationCargoProgress(row.Consignment, "planned", null)).ToList();
        var handling = new List<SimulationBaggageHandling>();
        Guid? claimedBy = null;
        Guid? claimSession = null;
        long generation = 0;
        var claimed = false;
        foreach (var (entry, index) in work.Events.Select((entry, index) => (entry, index)))
        {
            // Sequence numbers must equal position plus one (1, 2, 3…). Create must be the first
            // event and appear nowhere else. Events from the given session may not be later than
            // its completed tick.
            if (entry is null || entry.Sequence != index + 1 || entry.SessionId == Guid.Empty ||
                entry.OperatorId == Guid.Empty || entry.Tick < 0 ||
                sessionId is not null && completedTick is not null && entry.SessionId == sessionId &&
                entry.Tick > completedTick ||
                !SimulationStationCargoProtocol.IsAction(entry.Kind) || entry.AssignmentGeneration < 0 ||
                (entry.Kind == "create-station-cargo-work") != (index == 0))
                return false;
            if (entry.Kind == "claim-station-cargo-work")
            {
                // Each claim raises the generation by exactly one: claim at 1, release, then the
                // next claim must carry 2. A claim replaces any current claimant.
                if (entry.AssignmentGeneration != generation + 1 || !EmptyEvent(entry)) return false;
                claimedBy = entry.OperatorId;
                claimSession = entry.SessionId;
                generation = entry.AssignmentGeneration;
                claimed = true;
                continue;
            }
            // Every non-claim event carries the current generation, so the opening create must
            // carry 0.
            if (entry.AssignmentGeneration != generation) return false;
            if (entry.Kind == "create-station-cargo-work")
            {
                if (!EmptyEvent(entry)) return false;
                continue;
            }
            // Release and every cargo event must come from the current claimant, in the session
            // where the claim was made.
            if (!claimed || entry.OperatorId != claimedBy || entry.SessionId != claimSession) return false;
            if (entry.Kind == "release-station-cargo-work")
            {
                if (!EmptyEvent(entry)) return false;
                claimed = false;
                continue;
            }
            // Cargo and handling events need protocol-valid evidence text and a leg that is one of
            // the job's stops.
            if (!SimulationStationCargoProtocol.Text(entry.Evidence) || entry.LegIndex is not { } leg ||
                !child.Stops.Any(stop => stop.LegIndex == leg)) return false;
            if (entry.Kind is "begin-station-cargo-handling" or "secure-station-cargo-equipment")
            {
                // Handling events name only a rolling stock unit from the capacity list, with no
                // consignment fields.
                if (entry.ConsignmentId is not null || entry.HandledPieces is not null ||
                    entry.PresentedReference is not null || entry.Recipient is not null ||
                    entry.RollingStockId is not { } unit || !work.Capacity.Any(row => row.RollingStockId == unit))
                    return false;
                var handlingIndex = handling.FindIndex(row => row.RollingStockId == unit);
                if (entry.Kind == "begin-station-cargo-handling")
                {
                    // Begin opens a unit at this leg, or reopens it after it was secured. A second
                    // begin while the unit is open fails.
                    if (handlingIndex >= 0 && handling[handlingIndex].Open) return false;
                    var opened = new SimulationBaggageHandling(unit, leg, true);
                    if (handlingIndex < 0) handling.Add(opened);
                    else handling[handlingIndex] = opened;
                    continue;
                }
                // Secure closes the unit's open handling on the leg where it was opened. It fails
                // while the unit still holds loaded cargo whose destination is this leg, so that
                // cargo must be unloaded first.
                if (handlingIndex < 0 || !handling[handlingIndex].Open || handling[handlingIndex].LegIndex != leg ||
                    items.Any(cut => cut.Stage == "loaded" && cut.RollingStockId == unit &&
                                    cut.Consignment.DestinationLegIndex == leg)) return false;
                handling[handlingIndex] = handling[handlingIndex] with { Open = false };
                continue;
            }
            // Any other event acts on one consignment by id, and an unknown id fails.
            var index2 = items.FindIndex(row => row.Consignment.ConsignmentId == entry.ConsignmentId);
            if (index2 < 0) return false;
            var item = items[index2];
            var end = item.Consignment;
            // Handled pieces must equal the consignment's full count. Unload and handoff happen at
            // the destination leg, and receive, tag and load at the origin. Tag and handoff must
            // present the consignment reference, and the others present none. Only handoff names a
            // recipient, and it must match.
            if (entry.HandledPieces is not { } piecesDone || piecesDone != end.Pieces || leg !=
                    (entry.Kind is "unload-station-cargo" or "handoff-station-cargo"
                        ? end.DestinationLegIndex
                        : end.OriginLegIndex) ||
                ((entry.Kind is "tag-station-cargo" or "handoff-station-cargo")
                    ? entry.PresentedReference != end.Reference
                    : entry.PresentedReference is not null) ||
                (entry.Kind == "handoff-station-cargo" ? entry.Recipient != end.Recipient : entry.Recipient is not null))
                return false;
            // Stages advance one step per event: planned, received, tagged, loaded, unloaded,
            // handed-off. Skipping or repeating a step fails.
            switch (entry.Kind)
            {
                case "receive-station-cargo":
                    if (item.Stage != "planned" || entry.RollingStockId is not null)
                        return false;
                    items[index2] = item with { Stage = "received" };
                    break;
                case "tag-station-cargo":
                    if (item.Stage != "received" || entry.RollingStockId is not null)
                        return false;
                    items[index2] = item with { Stage = "tagged" };
                    break;
                case "load-station-cargo":
                    // Load needs a capacity unit with handling open at the origin leg, and the
                    // consignment records that unit.
                    if (item.Stage != "tagged" ||
                        entry.RollingStockId is not { } unit || work.Capacity.All(row => row.RollingStockId != unit) ||
                        !handling.Any(row => row.RollingStockId == unit && row.LegIndex == leg && row.Open))
                        return false;
                    items[index2] = item with
                    {
                        Stage = "loaded",
                        RollingStockId = unit,
                    };
                    break;
                case "unload-station-cargo":
                    // Unload must name the unit the cargo was loaded on, and that unit must be
                    // open at the destination leg.
                    if (item.Stage != "loaded" ||
                        item.RollingStockId is not { } source || entry.RollingStockId != source ||
                        !handling.Any(row => row.RollingStockId == source && row.LegIndex == leg && row.Open))
                        return false;
                    items[index2] = item with { Stage = "unloaded" };
                    break;
                case "handoff-station-cargo":
                    // Handoff must repeat the unit recorded at load.
                    if (item.Stage != "unloaded" || entry.RollingStockId != item.RollingStockId)
                        return false;
                    items[index2] = item with { Stage = "handed-off" };
                    break;
                default:
                    return false;
            }
            // After each consignment step, each unit's loaded pieces stay within MaximumPieces.
            // For example, with a maximum of 10, loading 6 and then 5 onto one unit fails on the
            // second load.
            if (work.Capacity.Any(capacity => items.Where(row => row.Stage == "loaded" &&
                                                                 row.RollingStockId == capacity.RollingStockId)
                                                   .Sum(row => row.Consignment.Pieces) > capacity.MaximumPieces))
                return false;
        }

        // Work counts as delivered only when every consignment is handed off and no unit's
        // handling is left open.
        var delivered = items.All(row => row.Stage == "handed-off") &&
                        handling.All(row => !row.Open);
        // Rebuilt items must equal the reported items in order, handling must match after sorting
        // by unit, and the generation must match. AssignmentRequired is true exactly when work is
        // undelivered and unassigned. An assigned operator must be the current claimant, and in
        // the given session if one is given. Unassigned work may offer only the claim action.
        return items.SequenceEqual(work.Items) &&
               Same(handling.OrderBy(row => row.RollingStockId).ToArray(),
                   work.Handling.OrderBy(row => row.RollingStockId).ToArray()) &&
               generation == work.AssignmentGeneration &&
               work.AssignmentRequired == (!delivered && work.AssignedOperatorId is null) &&
               (work.AssignedOperatorId is null || claimed && work.AssignedOperatorId == claimedBy &&
                (sessionId is null || claimSession == sessionId)) &&
               (work.AssignedOperatorId is not null ||
                work.AllowedActions.All(action => action == "claim-station-cargo-work"));
    }

    /// <summary>
    /// Create, claim and release events must carry no payload fields.
    /// </summary>
    static bool EmptyEvent(SimulationStationCargoEvent entry)
        => entry.ConsignmentId is null && entry.RollingStockId is null && entry.LegIndex is null &&
           entry.HandledPieces is null && entry.Evidence is null && entry.PresentedReference is null &&
           entry.Recipient is null;

    /// <summary>
    /// Copies with AllowedActions emptied and Reason cleared make two observations equal when only
    /// those fields differ. Two missing works are compared through Same.
    /// </summary>
    internal static bool SameWork(SimulationConductorJobObservation before, SimulationConductorJobObservation after)
    {
        var left = before.StationCargo is null
            ? null
            : before.StationCargo with { AllowedActions = ImmutableArray<string>.Empty, Reason = null };
        var right = after.StationCargo is null
            ? null
            : after.StationCargo with { AllowedActions = ImmutableArray<string>.Empty, Reason = null };
        return Same(left, right);
    }

    /// <summary>
    /// An acknowledged station cargo command: the same operating session, live and saved revisions past
    /// the one the command expected, valid conductor work, and the command's conductor row (under
    /// its engineer job) still held by the operator, with station cargo work that passes IsValid.
    /// </summary>
    public static bool MatchesAcknowledgement(SimulationSessionSnapshot state,
        SimulationOperationsCommand command, Guid? operatorId)
    {
        // Both revisions must be strictly past the expected one: a command expecting revision 5
        // needs live and saved revisions of at least 6.
        if (operatorId is null || operatorId == Guid.Empty
            || state.SessionId != command.SessionId
            || state.Profile != "OperatingSession"
            || state.Operations is not { } operations
            || operations.Revision <= command.ExpectedRevision
            || operations.SavedRevision <= command.ExpectedRevision
            || !SimulationConductorValidation.IsValid(operations, state)
            || operations.ConductorJobs.FirstOrDefault(row =>
                row.ConductorJobId == command.ConductorJobId && row.EngineerJobId == command.JobId)
                is not { } child
            || operations.Jobs.FirstOrDefault(row => row.JobId == command.JobId) is not { } parent
            || child.AssignedOperatorId != operatorId
            || child.StationCargo is null)
            return false;
        // Passing the snapshot limits event ticks by its completed tick and ties the operator's
        // claim to this session.
        return IsValid(child, parent, state);
    }
}
