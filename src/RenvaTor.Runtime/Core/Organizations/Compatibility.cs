/*
 * Checks yardmaster plans that build destination blocks against a train's stops, power and
 * inventory, and checks that freight orders deliver those blocks. TripStops turns schedule legs
 * into conductor stops. MatchesStops and PlanRefusal compare a plan's build blocks with those
 * stops, and BlockWorkRefusal replays freight orders in sequence. Each refusal is a string code,
 * and null means accepted.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Principal;
using RenvaTor.Runtime.Contracts;
using static System.Text.Json.JsonSerializer;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class OrganizationYardmasterBuild
{
    internal const int PhysicalSchemaVersion = 12;
    /// <summary>
    /// A default row array gives false; otherwise true when any row's plan, or any plan in its
    /// events, has a build.
    /// </summary>
    internal static bool ContainsBuild(ImmutableArray<OrganizationYardmasterJobState> rows) => !rows.IsDefault && rows.Any(row => row is not null && (SimulationYardmasterProtocol.HasBuild(row.Plan) || !row.Events.IsDefault && row.Events.Any(item => item is not null && SimulationYardmasterProtocol.HasBuild(item.Plan))));
    /// <summary>
    /// Only legs with StopAtDestination become stops: legs (0,A,true) and (1,B,false) give one
    /// stop, for leg 0. Without a name function every stop name is empty.
    /// </summary>
    internal static ImmutableArray<SimulationConductorStop> TripStops(IEnumerable<(int Index, Guid DestinationBlockId, bool StopAtDestination)> legs, Func<Guid, string>? name = null) => legs.Where(leg => leg.StopAtDestination).Select(leg => new SimulationConductorStop(leg.Index, leg.DestinationBlockId, (name ?? (_ => ""))(leg.DestinationBlockId))).ToImmutableArray();
    internal static ImmutableArray<SimulationConductorStop> TripStops(ImmutableArray<NativePhysicalScheduleLeg> legs, Func<Guid, string>? name = null) => legs.IsDefault ? ImmutableArray<SimulationConductorStop>.Empty : TripStops(legs.Select(leg => (leg.Index, leg.DestinationBlockId, leg.StopAtDestination)), name);
    internal static bool MatchesStops(SimulationYardmasterBuildPlan build, ImmutableArray<SimulationConductorStop> stops)
    {
        // A build with no blocks never matches, even against an empty stop list.
        if (build.Blocks.IsDefaultOrEmpty || stops.IsDefault) return false;
        HashSet<(int Leg, Guid Block)> destinations = [];
        foreach (SimulationConductorStop stop in stops)
            if (stop is not null && stop.LegIndex >= 0 && stop.BlockId != Guid.Empty) destinations.Add((stop.LegIndex, stop.BlockId));
        // Every block must match a stop on both leg index and block id.
        return build.Blocks.All(block => block is not null && destinations.Contains((block.LegIndex, block.BlockId)));
    }
    internal static string? PlanRefusal(SimulationYardmasterPlan plan, ImmutableArray<SimulationConductorEquipment> power, IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory, ImmutableArray<SimulationConductorStop> stops)
    {
        // Power plus cars is capped at 512, so 12 locomotives and 501 cars (513) are refused.
        // Power must be locomotives in the inventory, and cars must be non-locomotives in it.
        if (!SimulationYardmasterProtocol.ValidPlan(plan) || power.IsDefaultOrEmpty || power.Length + plan.CarIds.Length > 512 ||
            power.Any(car => !inventory.TryGetValue(car.RollingStockId, out RuntimeRollingStock? model) || !model.IsLocomotive) ||
            plan.CarIds.Any(id => !inventory.TryGetValue(id, out RuntimeRollingStock? model) || model.IsLocomotive))
            return "simulation_yardmaster_target_invalid";
        if (plan.Build is { } build && !MatchesStops(build, stops)) return "simulation_yardmaster_target_invalid";
        return null;
    }
    internal static string? BlockWorkRefusal(SimulationYardmasterPlan plan, ImmutableArray<SimulationConductorFreightOrder> orders)
    {
        // Plans without a build need no block work.
        if (plan.Build is not { } build) return null;
        if (orders.IsDefaultOrEmpty) return "simulation_yardmaster_block_work_required";
        Dictionary<Guid, int> expected = [];
        foreach (SimulationYardmasterDestinationBlock block in build.Blocks)
            foreach (Guid id in block.CarIds) expected[id] = block.LegIndex;
        HashSet<Guid> remaining = expected.Keys.ToHashSet();
        foreach (SimulationConductorFreightOrder order in orders)
        {
            // Null orders, orders with default car ids and orders at leg -1 are skipped.
            if (order is null || order.CarIds.IsDefault || order.LegIndex == -1) continue;
            if (order.Action == "setout-cars")
                foreach (Guid id in order.CarIds)
                {
                    if (!remaining.Contains(id)) continue;
                    // Setting out a pending car at a leg other than its block's leg refuses at
                    // once.
                    if (expected[id] != order.LegIndex) return "simulation_yardmaster_block_work_required";
                    remaining.Remove(id);
                }
            else if (order.Action == "pickup-cars" && order.CarIds.Any(remaining.Contains))
                return "simulation_yardmaster_block_work_required";
        }
        // Every block car must have been set out by the end.
        return remaining.Count == 0 ? null : "simulation_yardmaster_block_work_required";
    }
}

internal sealed record OrganizationTrackMeasurement(Guid BlockId, Guid BlockCellId, string BlockName, double LengthMm, string Origin, double AuthoredLengthMm, DateTimeOffset? MeasuredAtUtc, string? MeasuredBy, string? MeasuredDevice, double PendingLengthMm, string? PendingReason);

internal sealed record OrganizationTrackMeasurementSnapshot(Guid OrganizationId, Guid LayoutId, long DefinitionRevision, ImmutableArray<OrganizationTrackMeasurement> Blocks);
