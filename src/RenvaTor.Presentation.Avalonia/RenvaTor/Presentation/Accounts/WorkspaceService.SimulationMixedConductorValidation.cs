/*
 * Checks, by structural comparison and by replaying conductor events, that a conductor job
 * observation is consistent with the mixed passenger and freight work it records. The equality
 * helpers serialize values to JSON and compare the trees, with some fields blanked first so that
 * only the remaining data must match. PassengerPreserved uses them to confirm that passenger state
 * survived a step unchanged. ValidClearance checks the freight orders, allowed actions and secured
 * platform against the passenger state, then replays events since the last save through a small
 * switching state machine.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>Deterministic checks for mixed passenger/freight conductor work.</summary>
internal static class SimulationMixedConductorValidation
{
    /// <summary>
    /// Equality is judged on the JSON form under the shared protocol options, so two values match
    /// when every serialized property matches, whatever their runtime reference or type equality
    /// says.
    /// </summary>
    internal static bool Same<T>(T left, T right) =>
        JsonElement.DeepEquals(
            JsonSerializer.SerializeToElement(left, AccountProtocol.Json),
            JsonSerializer.SerializeToElement(right, AccountProtocol.Json));

    /// <summary>
    /// Both sequences become arrays first, so element order counts: the same items in a different
    /// order compare unequal.
    /// </summary>
    internal static bool SameGroups(
        IEnumerable<SimulationPassengerProgress> left,
        IEnumerable<SimulationPassengerProgress> right) =>
        Same(left.ToArray(), right.ToArray());

    internal static bool SameEvents(
        IEnumerable<SimulationConductorEvent> left,
        IEnumerable<SimulationConductorEvent> right) =>
        Same(left.ToArray(), right.ToArray());

    /// <summary>
    /// AllowedActions and Reason are blanked on both sides before comparing, so offered actions and
    /// their explanation may change while every other station field must match.
    /// </summary>
    internal static bool SameStations(
        SimulationPassengerWork before,
        SimulationPassengerWork after) =>
        Same(before.Stations.Select(row => row with
        {
            AllowedActions = ImmutableArray<string>.Empty,
            Reason = null,
        }).ToArray(), after.Stations.Select(row => row with
        {
            AllowedActions = ImmutableArray<string>.Empty,
            Reason = null,
        }).ToArray());

    internal static bool SameTicketBooks(
        SimulationPassengerWork before,
        SimulationPassengerWork after) =>
        Same(before.TicketBooks.Select(row => row with
        {
            AllowedActions = ImmutableArray<string>.Empty,
            Reason = null,
        }).ToArray(), after.TicketBooks.Select(row => row with
        {
            AllowedActions = ImmutableArray<string>.Empty,
            Reason = null,
        }).ToArray());

    /// <summary>
    /// A null Baggage on both sides serializes to JSON null and compares equal. Locations are
    /// blanked as well, so baggage may move but its other fields may not.
    /// </summary>
    internal static bool SameBaggage(
        SimulationPassengerWork before,
        SimulationPassengerWork after) =>
        Same(before.Baggage is null ? null : before.Baggage with
        {
            Locations = ImmutableArray<SimulationBaggageLocation>.Empty,
            AllowedActions = ImmutableArray<string>.Empty,
            Reason = null,
        }, after.Baggage is null ? null : after.Baggage with
        {
            Locations = ImmutableArray<SimulationBaggageLocation>.Empty,
            AllowedActions = ImmutableArray<string>.Empty,
            Reason = null,
        });

    /// <summary>
    /// When consumeSecure is true, the secured switching leg must have been cleared to null.
    /// Otherwise it must stay as it was.
    /// </summary>
    internal static bool PassengerPreserved(
        SimulationConductorJobObservation before,
        SimulationConductorJobObservation after,
        bool consumeSecure)
    {
        // Passenger data that was absent must remain absent, and passenger data that was present
        // must not vanish.
        if (before.Passenger is null)
            return after.Passenger is null;
        if (after.Passenger is not { } passenger)
            return false;
        if (before.Passenger.Capacity.SequenceEqual(passenger.Capacity) &&
            SameGroups(before.Passenger.Groups, passenger.Groups) &&
            before.Passenger.ClearedStops.SequenceEqual(passenger.ClearedStops) &&
            before.Passenger.Onboard == passenger.Onboard &&
            before.Passenger.Seats == passenger.Seats &&
            passenger.SecuredForSwitchingLegIndex == (consumeSecure ? null : before.Passenger.SecuredForSwitchingLegIndex) &&
            SameStations(before.Passenger, passenger) &&
            SameTicketBooks(before.Passenger, passenger) &&
            SameBaggage(before.Passenger, passenger)) { }
        else
            return false;
        // With no coach locations on either side, the only check is that cars listed in Capacity
        // keep their relative order in the equipment list. Unrelated cars may be added, removed or
        // moved around them.
        if (before.Passenger.CoachLocations.IsEmpty && passenger.CoachLocations.IsEmpty)
        {
            var protectedIds = before.Passenger.Capacity.Select(row => row.RollingStockId).ToHashSet();
            return before.Equipment.Where(row => protectedIds.Contains(row.RollingStockId))
                .Select(row => row.RollingStockId)
                .SequenceEqual(after.Equipment.Where(row => protectedIds.Contains(row.RollingStockId))
                    .Select(row => row.RollingStockId));
        }
        // Otherwise DeclaredPosition is zeroed and rows are sorted by id, so coaches may be
        // reordered or renumbered but must keep every other equipment field. If only one side has
        // coach locations, the array lengths differ and the comparison fails.
        return Same(before.Passenger.CoachLocations.Select(row => row.Equipment with
            {
                DeclaredPosition = 0,
            }).OrderBy(row => row.RollingStockId).ToArray(), passenger.CoachLocations.Select(row => row.Equipment with
            {
                DeclaredPosition = 0,
            }).OrderBy(row => row.RollingStockId).ToArray());
    }

    /// <summary>
    /// Returns true when there is no passenger work. With physicalWork set, freight orders are
    /// tested against the Capacity seat cars rather than the service cars, and completed freight
    /// moves must match the "order-executed" events one for one.
    /// </summary>
    internal static bool ValidClearance(
        SimulationConductorJobObservation child,
        bool physicalWork = false)
    {
        if (child.Passenger is not { } passenger) return true;
        var orders = child.Freight?.Orders ?? ImmutableArray<SimulationConductorFreightProgress>.Empty;
        var protectedIds = SimulationPassengerCoachValidation.ServiceIds(passenger).ToHashSet();
        var seatIds = passenger.Capacity.Select(row => row.RollingStockId).ToHashSet();
        bool cars(SimulationConductorFreightProgress progress) => progress.Order.CarIds.Any(id =>
            physicalWork ? seatIds.Contains(id) : protectedIds.Contains(id));
        // Orders may not touch the protected cars while no coach is located, and a cleared stop
        // may not still have an unfinished order on its leg.
        if (passenger.CoachLocations.IsEmpty && orders.Any(cars) ||
            passenger.ClearedStops.Any(stop => orders.Any(progress =>
                progress.Order.LegIndex == stop && progress.CompletedMoveSequence is null)))
            return false;
        var active = child.Freight?.ActiveLegIndex;
        // While a freight leg is active, the train must be at a service stop and platform clearing
        // must not be on offer. If no coach is at the active leg, boarding, alighting and
        // accepting station passengers must not be offered.
        if (active is not null &&
            (passenger.CurrentStopLegIndex is int current && !SimulationPassengerCoachValidation.AtServiceStop(passenger, current) ||
                child.AllowedActions.Contains("clear-conductor-platform") ||
                !passenger.CoachLocations.Any(row => row.ServiceLegIndex == active) &&
                (child.AllowedActions.Any(
                     action => action is "board-conductor-passengers" or "alight-conductor-passengers") ||
                    passenger.Stations.Any(station => station.AllowedActions.Contains("accept-station-passengers")))))
            return false;
        // A secured leg must not be cleared, must have an order, must have a pending order when no
        // leg is active, and must equal the current stop if one is set.
        if (passenger.SecuredForSwitchingLegIndex is int secured &&
            (passenger.ClearedStops.Contains(secured) ||
                !orders.Any(progress => progress.Order.LegIndex == secured) ||
                active is null && !orders.Any(progress =>
                    progress.Order.LegIndex == secured && progress.CompletedMoveSequence is null) ||
                passenger.CurrentStopLegIndex is not null && passenger.CurrentStopLegIndex != secured))
            return false;
        int? declaredStop = null;
        var switching = false;
        // Completed orders sorted by move sequence form the queue that "order-executed" events
        // consume in turn.
        var freightSteps = orders.Where(progress => progress.CompletedMoveSequence is not null)
            .OrderBy(progress => progress.CompletedMoveSequence).ToArray();
        var freightIndex = 0;
        // Replay starts at the last "passengers-saved" event, which is itself included. If none
        // exists, the start is 0 and every event with a sequence of 0 or more is replayed.
        var saved = child.Events.LastOrDefault(entry => entry.Kind == "passengers-saved")?.Sequence ?? 0;
        foreach (var entry in child.Events.Where(entry => entry.Sequence >= saved))
            switch (entry.Kind)
            {
                case "platform-secured-for-switching":
                    // The text must be a canonical invariant integer: "3" passes, while "+3" or
                    // "03" parse but fail the round-trip comparison. The leg must also have an
                    // order.
                    if (switching && passenger.CoachLocations.IsEmpty ||
                        !int.TryParse(entry.Text, NumberStyles.AllowLeadingSign,
                            CultureInfo.InvariantCulture, out var stop) ||
                        entry.Text != stop.ToString(CultureInfo.InvariantCulture) ||
                        !orders.Any(progress => progress.Order.LegIndex == stop)) return false;
                    declaredStop = stop;
                    break;
                case "switching-begun":
                    if (switching || declaredStop is null) return false;
                    switching = true;
                    break;
                case "switching-finished":
                    if (!switching) return false;
                    switching = false;
                    declaredStop = null;
                    break;
                // This case only matches during physical work. Otherwise these events hit no case
                // and are skipped.
                case "order-executed" when physicalWork:
                    if (!switching || freightIndex >= freightSteps.Length ||
                        freightSteps[freightIndex].CompletedMoveSequence is null) return false;
                    var step = freightSteps[freightIndex++];
                    // Setting out a protected car releases the platform, so the declared stop is
                    // cleared.
                    if (step.Order.Action != "setout-cars" || !step.Order.CarIds.Any(protectedIds.Contains)) break;
                    declaredStop = null;
                    break;
                // Passenger movement during switching is allowed only after some protected car has
                // been set out.
                case "passengers-boarded" or "passengers-alighted" or "station-passengers-accepted":
                    if (switching && !orders.Any(row => row.CompletedMoveSequence is not null &&
                            row.Order.Action == "setout-cars" &&
                            row.Order.CarIds.Any(protectedIds.Contains))) return false;
                    declaredStop = null;
                    break;
                case "passengers-allocated":
                    if (switching && !physicalWork && !orders.Any(row => row.CompletedMoveSequence is not null &&
                            row.Order.Action == "setout-cars" &&
                            row.Order.CarIds.Any(protectedIds.Contains))) return false;
                    declaredStop = null;
                    break;
                // Saving or clearing in the middle of switching is invalid.
                case "passengers-saved" or "platform-cleared" or "orders-saved":
                    if (switching) return false;
                    declaredStop = null;
                    break;
            }
        // The replay must end on the recorded secured leg, with switching open exactly when a
        // freight leg is active. In physical work, every completed move must also have been
        // matched by an event.
        return declaredStop == passenger.SecuredForSwitchingLegIndex &&
            switching == active is not null &&
            (!physicalWork || freightIndex == freightSteps.Length);
    }
}
