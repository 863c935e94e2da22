/*
 * Checks a passenger plan against the job state and the context's itinerary, returning the first
 * failing check as an error code, or null if every check passes.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
    private static string? ValidatePassengerPlan(
        NativePhysicalConductorContext context,
        OrganizationConductorJobState state,
        SimulationPassengerPlan plan)
    {
        var equipment = state.Equipment;
        if (!SimulationPassengerProtocol.ValidPlan(plan)) return "simulation_passenger_plan_invalid";
        // Each capacity entry needs a matching non-locomotive car in the equipment or in a parked
        // cut.
        if (plan.Capacity.Any(capacity => !equipment.Any(car => !car.IsLocomotive &&
                car.RollingStockId == capacity.RollingStockId) &&
            !ServiceState(state).ParkedCuts.Any(cut => cut.CarIds.Contains(capacity.RollingStockId))))
            return "simulation_passenger_capacity_equipment_required";
        // Stops are gathered from passenger groups, station cargo and freight orders, so the limit
        // covers all three.
        var stops = plan.Groups.SelectMany(group => new[] { group.BoardLegIndex, group.AlightLegIndex })
            .Concat(state.StationCargo?.Items.SelectMany(item => new[]
            {
                item.Consignment.OriginLegIndex,
                item.Consignment.DestinationLegIndex
            }) ?? [])
            .Concat(state.Freight?.Orders.Select(progress => progress.Order.LegIndex) ?? []);
        // The appended -1 always adds one distinct index, so 16 distinct real stops give 17 and
        // fail.
        if (stops.Append(-1).Distinct().Count() > 16)
            return "simulation_passenger_stop_limit";
        var itinerary = context.Plan;
        // A null itinerary fails. A negative board index skips only the board-leg test.
        if (itinerary is null || plan.Groups.Any(group =>
            group.AlightLegIndex >= itinerary.Legs.Length || !itinerary.Legs[group.AlightLegIndex].StopAtDestination ||
            (group.BoardLegIndex >= 0 &&
             (group.BoardLegIndex >= itinerary.Legs.Length ||
              !itinerary.Legs[group.BoardLegIndex].StopAtDestination))))
            return "simulation_passenger_stopping_leg_required";
        return null;
    }
}
