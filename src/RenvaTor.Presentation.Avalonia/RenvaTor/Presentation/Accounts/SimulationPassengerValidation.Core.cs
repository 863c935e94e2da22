/*
 * Checks that a conductor job's passenger work is internally consistent and consistent with its
 * parent engineer job, then hands off to coach, station and clearance checks. Jobs with no
 * passenger work pass.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SimulationPassengerValidation
{
    public static bool IsValid(SimulationConductorJobObservation child, SimulationEngineerJobObservation parent, bool allowUnknownAttachedFootprint = false, bool physicalWork = false)
    {
        if (child.Passenger is not { } work) return true;
        if (work.Groups.IsDefault || work.Groups.Any(row => row?.Group is null)) return false;
        // Rebuilding a plan from the stored capacity and groups lets the protocol's plan rules be
        // reused on saved state.
        var plan = new SimulationPassengerPlan(work.Capacity, work.Groups.Select(row => row.Group).ToImmutableArray());
        // A not-traveling group needs an accepted count of exactly 0, and other groups a nonzero
        // or missing count; onboard sums accepted counts, falling back to group size, so onboard
        // groups of 3 accepted and 5 with no count give 8.
        if (!SimulationPassengerProtocol.ValidPlan(plan) ||
            work.ClearedStops.IsDefault || work.ClearedStops.Distinct().Count() != work.ClearedStops.Length || work.ClearedStops.Length > 16 ||
            work.Groups.Any(row => row.Status is not ("waiting" or "onboard" or "alighted" or "not-traveling") || row.AcceptedCount is < 0 or > 10000 ||
                row.Status == "not-traveling" != (row.AcceptedCount == 0) ||
                (row.Group.AlightLegIndex < parent.LegCount && child.Stops.Any(stop => stop.LegIndex == row.Group.BoardLegIndex) &&
                 !child.Stops.Any(stop => stop.LegIndex == row.Group.AlightLegIndex))) ||
            work.Seats != work.Capacity.Sum(row => row.Seats) ||
            work.Onboard != work.Groups.Where(row => row.Status == "onboard").Sum(row => row.AcceptedCount ?? row.Group.Count) ||
            work.Onboard < 0 || work.Onboard > work.Seats)
    return false;
        // The stop list is the sorted distinct board, alight and freight legs plus -1, which
        // therefore always comes first; groups on legs 2 to 5 and 2 to 7 with freight at leg 4
        // give [-1, 2, 4, 5, 7].
        var stops = work.Groups.SelectMany(row => new[] { row.Group.BoardLegIndex, row.Group.AlightLegIndex })
            .Concat(child.Freight?.Orders.Select(row => row.Order.LegIndex) ?? Array.Empty<int>()).Append(-1)
            .Distinct().Order().ToArray();
        // Cleared stops must be a leading run of that list, so stops clear in order; at a cleared
        // stop no group may still wait to board there or earlier, or still be riding past its
        // alight leg.
        if (stops.Length > 16 || !work.ClearedStops.SequenceEqual(stops.Take(work.ClearedStops.Length)) ||
            work.ClearedStops.Any(stop => work.Groups.Any(row => row.Group.BoardLegIndex <= stop && row.Status == "waiting" ||
                row.Group.AlightLegIndex <= stop && row.Status is not "alighted" and not "not-traveling")) ||
            (work.CurrentStopLegIndex is { } current && (!stops.Contains(current) || work.ClearedStops.Contains(current) ||
                current != -1 && (parent.Stage != "arrived" || !parent.ArrivalAcknowledged || parent.LegIndex != current) &&
                !SimulationPassengerCoachValidation.AtParkedStop(work, current))) ||
            child.Stage is "completed" or "cancelled" && (work.Groups.Any(row => row.Status is not ("alighted" or "not-traveling")) || work.ClearedStops.Length != stops.Length))
            return false;
        // All three further checks must pass as well.
        return SimulationPassengerCoachValidation.IsValid(child, parent, allowUnknownAttachedFootprint, physicalWork) &&
            SimulationStationPassengerValidation.IsValid(child, parent) &&
            SimulationMixedConductorValidation.ValidClearance(child, physicalWork);
    }
}
