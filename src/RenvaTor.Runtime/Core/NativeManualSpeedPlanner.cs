/*
 * Plans per-unit speed steps for a consist so that each connected power unit runs at or just below
 * the speed the leader would reach at the requested step. Plan first checks the request, then
 * calls Targets to check the consist and build one command per connected unit. It then checks that
 * every connected unit shares the leader's scale ratio and resolves the leader's target speed.
 * Finally it searches each unit's steps for the fastest speed that does not exceed that target.
 * Each failed check returns a refusal plan carrying a reason code. UnitForward and ConsistHash
 * supply each unit's direction and the fingerprint that every speed lookup receives.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

internal static class NativeManualSpeedPlanner
{
    /// <summary>
    /// Reason code from Targets when the consist passes validation but none of its power units has
    /// a connection.
    /// </summary>
    internal const string NoCommandableUnits = "no_commandable_power_units";

    internal static NativeManualSpeedPlan Plan(
        SoftwareConsistDefinition definition,
        int requestedSpeedStep,
        bool requestedForward,
        SpeedController speeds)
    {
        // Steps 0 through 128 inclusive are accepted; a null controller is refused here, before
        // any lookup uses it.
        if (requestedSpeedStep is < 0 or > 128 || speeds is null)
        {
            return NativeManualSpeedPlan.Refuse(
                "speed_step_invalid",
                definition,
                requestedSpeedStep,
                requestedForward,
                speeds);
        }
        // Targets returns null on success, and any non-null value is the refusal reason;
        // unitTargets holds the connected units in definition order.
        var units = Targets(definition, out var unitTargets);
        if (units is not null)
        {
            return NativeManualSpeedPlan.Refuse(
                units,
                definition,
                requestedSpeedStep,
                requestedForward,
                speeds);
        }
        // Targets has already refused a null definition and an empty set of connected units, so
        // commandable[0] exists.
        var commandable = definition!.PowerUnits.Where(row => !row.WithoutConnection).ToArray();
        // The unit at position 0 leads if it is connected; otherwise the first connected unit in
        // definition order leads.
        var leader = commandable.FirstOrDefault(row => row.Position == 0) ?? commandable[0];
        var scale = speeds.GetScaleRatioForLoco(leader.LocoId);
        if (!double.IsFinite(scale) || scale is < 1 or > 1_000_000)
        {
            return NativeManualSpeedPlan.Refuse(
                "scale_ratio_unresolved",
                definition,
                requestedSpeedStep,
                requestedForward,
                speeds,
                leader.LocoId,
                leader.FacingForward,
                UnitForward(definition, leader.LocoId, requestedForward));
        }
        foreach (var unit in commandable)
        {
            var unitScale = speeds.GetScaleRatioForLoco(unit.LocoId);
            // Relative tolerance of one millionth: with a leader at 87, a unit at 87.00005 differs
            // by 0.00005, which is under 0.000087, and passes; a unit at 87.0001 is refused.
            if (!double.IsFinite(unitScale)
                || unitScale is < 1 or > 1_000_000
                || Math.Abs(unitScale - scale) > 1e-6 * Math.Max(scale, unitScale))
            {
                return NativeManualSpeedPlan.Refuse(
                    "mixed_scale_ratio",
                    definition,
                    requestedSpeedStep,
                    requestedForward,
                    speeds,
                    leader.LocoId,
                    leader.FacingForward,
                    UnitForward(definition, leader.LocoId, requestedForward),
                    scaleRatio: scale);
            }
        }
        // The same hash goes into every ResolveSpeed call below, so the leader and unit lookups
        // share one consist context.
        var hash = ConsistHash(definition);
        var leaderTravel = UnitForward(definition, leader.LocoId, requestedForward);
        // The leader's target is resolved in the leader's own travel direction, which is flipped
        // if it faces backwards.
        var target = speeds.ResolveSpeed(leader.LocoId, requestedSpeedStep, leaderTravel, hash);
        if (!double.IsFinite(target.MillimetresPerSecond) || target.MillimetresPerSecond <= 0)
        {
            return NativeManualSpeedPlan.Refuse(
                "target_speed_unresolved",
                definition,
                requestedSpeedStep,
                requestedForward,
                speeds,
                leader.LocoId,
                leader.FacingForward,
                leaderTravel,
                hash,
                scale,
                target);
        }
        var builder = ImmutableArray.CreateBuilder<NativeManualSpeedUnit>();
        foreach (var unit in unitTargets)
        {
            var travel = UnitForward(definition, unit.LocomotiveId, requestedForward);
            var selected = -1;
            var selectedSpeed = -1D;
            SpeedResolution selectedResolution = default;
            // Tolerance scales with the target and has a floor: a 50 mm/s target gives 5e-8, and
            // any target below 1 mm/s gives 1e-9.
            var tolerance = 1e-9 * Math.Max(1, target.MillimetresPerSecond);
            // Steps 0 and 1 are never candidates; the search covers 2 to 128 in ascending order.
            for (var candidate = 2; candidate <= 128; candidate++)
            {
                var resolution = speeds.ResolveSpeed(unit.LocomotiveId, candidate, travel, hash);
                var actual = resolution.MillimetresPerSecond;
                // Speeds above the target plus tolerance are skipped, so no unit is planned faster
                // than the leader's target.
                if (!double.IsFinite(actual) || actual <= 0 ||
                    actual > target.MillimetresPerSecond + tolerance)
                {
                    continue;
                }
                // A faster speed replaces the current choice, while a speed within tolerance of it
                // keeps the lower, earlier step: if steps 40 and 41 both give 30.0 mm/s, step 40
                // stays.
                if (actual > selectedSpeed + tolerance
                    || (Math.Abs(actual - selectedSpeed) <= tolerance
                        && (selected < 0 || candidate < selected)))
                {
                    selected = candidate;
                    selectedSpeed = actual;
                    selectedResolution = resolution;
                }
            }
            // No step from 2 to 128 resolved to a positive speed at or below the target, so the
            // whole plan is refused.
            if (selected < 2)
            {
                return NativeManualSpeedPlan.Refuse(
                    "unit_speed_unresolved_below_target",
                    definition,
                    requestedSpeedStep,
                    requestedForward,
                    speeds,
                    leader.LocoId,
                    leader.FacingForward,
                    leaderTravel,
                    hash,
                    scale,
                    target);
            }
            // Each command gets its chosen step and its own travel direction; the matching
            // resolution is kept next to it.
            builder.Add(new NativeManualSpeedUnit(
                unit with { SpeedStep = selected, Forward = travel },
                selectedResolution));
        }
        return new NativeManualSpeedPlan(
            definition!,
            requestedSpeedStep,
            requestedForward,
            leader.LocoId,
            leader.FacingForward,
            leaderTravel,
            hash,
            scale,
            target,
            builder.ToImmutable(),
            null,
            speeds);
    }

    internal static string? Targets(
        SoftwareConsistDefinition? definition,
        out ImmutableArray<NativeManualUnitCommand> targets)
    {
        targets = ImmutableArray<NativeManualUnitCommand>.Empty;
        // Refuses a null definition, empty train or consist ids, a default, empty or over-4096
        // unit list, null rows, empty locomotive ids and duplicate locomotive ids.
        if (definition is null || definition.TrainId == Guid.Empty
            || definition.ConsistId == Guid.Empty || definition.PowerUnits.IsDefaultOrEmpty
            || definition.PowerUnits.Length > 4096
            || definition.PowerUnits.Any(row => row is null || row.LocoId == Guid.Empty)
            || definition.PowerUnits.Select(row => row.LocoId).Distinct().Count()
                != definition.PowerUnits.Length)
        {
            return "consist_units_invalid";
        }
        var unitTargets = ImmutableArray.CreateBuilder<NativeManualUnitCommand>();
        // A connection and DCC address pair may appear only once; the same address on two
        // different connections is allowed.
        var seenUnitRoutes = new HashSet<(Guid ConnectionId, int Address)>();
        foreach (var unit in definition.PowerUnits.Where(row => !row.WithoutConnection))
        {
            var connectionId = NativeTrainBuses.BusOf(definition, unit);
            if (connectionId == Guid.Empty
                || !LocoNetSlotReceiver.IsLocoAddress(unit.RealDccAddress))
            {
                return "power_unit_binding_invalid";
            }
            if (!seenUnitRoutes.Add((connectionId, unit.RealDccAddress)))
            {
                return "consist_decoder_route_reused";
            }
            unitTargets.Add(new NativeManualUnitCommand(unit.LocoId, connectionId, unit.RealDccAddress));
        }
        targets = unitTargets.ToImmutable();
        return targets.IsEmpty ? NoCommandableUnits : null;
    }

    /// <summary>
    /// A unit that faces backwards receives the opposite of the requested direction. Single throws
    /// if the id is absent or repeated, and Targets refuses repeated ids.
    /// </summary>
    internal static bool UnitForward(
        SoftwareConsistDefinition definition,
        Guid locomotive,
        bool forward)
    {
        var unit = definition.PowerUnits.Single(row => row.LocoId == locomotive);
        return unit.FacingForward ? forward : !forward;
    }

    /// <summary>
    /// The hash covers every power unit, including those without a connection. It uses the id, the
    /// address and the facing of each unit, but not its position. The entries are sorted ordinally,
    /// so reordering PowerUnits leaves the 40-character uppercase SHA-1 hex unchanged.
    /// </summary>
    internal static string ConsistHash(SoftwareConsistDefinition definition)
    {
        var canonical = string.Join("|", definition.PowerUnits
            .Select(row =>
                $"{row.LocoId.ToString("N").ToUpperInvariant()}:{row.RealDccAddress.ToString(CultureInfo.InvariantCulture)}:"
                + $"{(row.FacingForward ? "F" : "R")}")
            .Order(StringComparer.Ordinal));
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(canonical)));
    }
}

/// <summary>
/// Targets fills only the locomotive, connection and address. Plan adds SpeedStep and Forward with
/// a with expression, and Function and On stay null unless set elsewhere.
/// </summary>
internal sealed record NativeManualUnitCommand(
    Guid LocomotiveId,
    Guid ConnectionId,
    int Address,
    int? SpeedStep = null,
    bool? Forward = null,
    int? Function = null,
    bool? On = null);

internal sealed record NativeManualUnitResult(
    NativeManualUnitCommand Command,
    HardwareWriteResult Result,
    bool StateConfirmed = false,
    bool AlreadySatisfied = false);
