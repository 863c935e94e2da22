/*
 * Captures a train's current formation for dynamic calibration and fingerprints it. Capture works
 * in order: it anchors the train's physical equipment from the world snapshot, finds the matching
 * consist definition, reads a revision and provenance from the operational JSON, then builds one
 * unit per equipment item before hashing the list with MemberIdentity. Each unresolved step
 * returns null and sets reason instead of throwing.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeDynamicCalibrationFormation(
    string Hash,
    long Revision,
    string Provenance,
    ImmutableArray<NativeDynamicCalibrationUnit> Members,
    ImmutableArray<Guid> PoweredLocomotiveIds)
{
    internal static NativeDynamicCalibrationFormation? Capture(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world,
        Guid trainId,
        out string reason)
    {
        // On success reason is left null, so callers should test the return value rather than the
        // string.
        reason = null!;
        var anchored = NativePhysicalOperatingEquipment.Capture(definition, world, trainId);
        if (anchored.Reason is not null || anchored.Equipment.IsDefaultOrEmpty)
        {
            reason = anchored.Reason ?? "simulation_conductor_consist_unresolved";
            return null;
        }
        var consist = world.Consists.Values.Select(row => row.Binding.Definition)
            .SingleOrDefault(row => row.TrainId == trainId);
        if (consist is null)
        {
            reason = "simulation_conductor_consist_unresolved";
            return null;
        }
        // Sorting by position and then loco id keeps PoweredLocomotiveIds in a stable order
        // whatever order the consist lists them in.
        var powerUnits = consist.PowerUnits.OrderBy(row => row.Position).ThenBy(row => row.LocoId).ToArray();
        if (powerUnits.Length == 0)
        {
            reason = "simulation_conductor_consist_unresolved";
            return null;
        }
        long revision;
        string provenance;
        try
        {
            (revision, provenance) = ReadRevision(world.OperationalDataJson, definition.LayoutId, trainId, consist);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or ArgumentException)
        {
            reason = exception is InvalidDataException ? exception.Message : "native_physical_formation_state_invalid";
            return null;
        }
        var liveStock = definition.Roster.Consists
            .FirstOrDefault(row => row.TrainId == trainId);
        var members = ImmutableArray.CreateBuilder<NativeDynamicCalibrationUnit>(anchored.Equipment.Length);
        foreach (var item in anchored.Equipment)
        {
            if (item.IsLocomotive)
            {
                // Each anchored locomotive must match exactly one power unit. Its position,
                // facing, DPU flag, address and connection come from the consist rather than from
                // the equipment.
                var power = powerUnits.SingleOrDefault(row => row.LocoId == item.RollingStockId);
                if (power is null)
                {
                    reason = "simulation_conductor_consist_unresolved";
                    return null;
                }
                members.Add(new NativeDynamicCalibrationUnit(
                    item.RollingStockId,
                    true,
                    power.Position,
                    power.FacingForward,
                    power.IsDpu,
                    power.RealDccAddress,
                    power.ConnectionId));
                continue;
            }
            // Car facing is taken from the roster only for authored or adopted formations. For
            // runtime formations it stays null, which MemberIdentity encodes as "U".
            var facing = provenance != "runtime-formation"
                ? liveStock?.Members.FirstOrDefault(row => row.RollingStockId == item.RollingStockId)?.FacingForward
                : null;
            members.Add(new NativeDynamicCalibrationUnit(
                item.RollingStockId,
                false,
                item.DeclaredPosition ?? members.Count,
                facing));
        }
        var built = members.ToImmutable();
        return new NativeDynamicCalibrationFormation(
            MemberIdentity(built),
            revision,
            provenance,
            built,
            powerUnits.Select(row => row.LocoId).ToImmutableArray());
    }

    internal static string MemberIdentity(ImmutableArray<NativeDynamicCalibrationUnit> members)
    {
        // A default array is treated as empty, which hashes the canonical string "v1|".
        var rows = members.IsDefault ? ImmutableArray<NativeDynamicCalibrationUnit>.Empty : members;
        // Any change to this text format changes every identity hash. A null connection is written
        // as Guid.Empty, and car facing is written as F, R or U.
        var canonical = "v1|" + string.Join("|", rows.Select(row => row.IsLocomotive
            ? $"loco:{row.RollingStockId:N}:{(row.FacingForward == true ? "F" : "R")}:{row.Position}:{(row.IsDpu == true ? "D" : "P")}:{row.DecoderAddress}:{row.ConnectionId ?? Guid.Empty:N}"
            : $"car:{row.RollingStockId:N}:{row.Position}:{(row.FacingForward is null ? "U" : row.FacingForward == true ? "F" : "R")}"));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    private static (long Revision, string Provenance) ReadRevision(
        string json,
        Guid layoutId,
        Guid trainId,
        SoftwareConsistDefinition consist)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("native_physical_formation_state_invalid");
        // Here "adopted" means a single power unit whose loco id equals the train id.
        // PowerUnits[0] relies on Capture having already rejected an empty list.
        var adopted = consist.TrainId == consist.PowerUnits[0].LocoId && consist.PowerUnits.Length == 1;
        if (!document.RootElement.TryGetProperty("nativeFormation", out var element))
            return (0, adopted ? "adopted-singleton" : "authored-consist");
        var state = NativeSimulationFormationState.Read(element.GetRawText(), layoutId);
        // A formation state that does not list this train is handled like a missing one, with
        // revision 0 and a roster-based provenance.
        return state.Trains.Any(row => row.TrainId == trainId)
            ? (state.Revision, "runtime-formation")
            : (0, adopted ? "adopted-singleton" : "authored-consist");
    }
}
