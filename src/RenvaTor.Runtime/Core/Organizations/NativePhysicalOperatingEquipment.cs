/*
 * Resolves the ordered rolling stock of one train in a physical world snapshot, and derives that
 * train's length in millimetres and the formation revision. It draws on the layout roster, the
 * snapshot's consist bindings, and the formation and composition state held in the snapshot's
 * operational JSON. Each entry point asks NativePhysicalOperatingEquipmentCache for an entry and
 * falls back to an Uncached twin that parses the JSON itself when none is returned or the train id
 * is empty. Capture and CaptureLength memoize answers per train. Any ambiguity, missing stock or
 * vehicle shared with another train yields an empty list with the Unresolved reason, or a null
 * length pair.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class NativePhysicalOperatingEquipment
{
    /// <summary>
    /// Reason paired with an empty equipment list on every failed resolution; a successful result
    /// carries a null reason instead.
    /// </summary>
    private const string Unresolved = "simulation_conductor_consist_unresolved";

    /// <summary>
    /// Cached path: the memoized answer is keyed by train id inside the entry for the current
    /// world.Consists. Resolved reuses the cached inventory, formation and composition, so the
    /// operational JSON is not parsed again for each train.
    /// </summary>
    internal static NativePhysicalOperatingEquipmentResult Capture(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world,
        Guid trainId)
    {
        NativePhysicalOperatingEquipmentCache.Entry? cached;
        // An empty train id is never cached and goes through CaptureUncached, whose first check
        // rejects it.
        if (trainId == Guid.Empty
            || (cached = NativePhysicalOperatingEquipmentCache.For(definition, world)) is null)
            return CaptureUncached(definition, world, trainId);
        return cached.For(world.Consists).Equipment.GetOrAdd(
            trainId,
            id => Resolved(
                definition,
                world,
                id,
                cached.Holder.Inventory,
                cached.Holder.InventoryDistinct,
                cached.Formation,
                cached.Composition));
    }

    internal static NativePhysicalOperatingEquipmentResult CaptureUncached(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world,
        Guid trainId)
    {
        // Preconditions that make the later dictionary and single-consist lookups well defined.
        // The layouts must match and the restore must have succeeded. Exactly one consist binding
        // must name the train (the [_] pattern). Roster ids must be distinct, so ToDictionary
        // below cannot throw on a duplicate key.
        if (trainId == Guid.Empty || definition.LayoutId != world.Scope.LayoutId
            || world.RestoreFailure is not null
            || world.Consists.Values.Select(row => row.Binding.Definition)
                .Where(row => row.TrainId == trainId).ToArray() is not [_]
            || definition.Roster.Inventory.Select(row => row.Id).Distinct().Count()
                != definition.Roster.Inventory.Length)
            return new(ImmutableArray<SimulationConductorEquipment>.Empty, Unresolved);
        NativeSimulationFormationState? formation = null;
        NativeCompositionState? composition = null;
        try
        {
            using var document = JsonDocument.Parse(world.OperationalDataJson);
            // Operational data whose root is not an object is treated as unreadable rather than as
            // having no formation.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return new(ImmutableArray<SimulationConductorEquipment>.Empty, Unresolved);
            // Both sections are optional: a missing property leaves formation or composition null,
            // and Resolved then falls back to roster packages.
            if (document.RootElement.TryGetProperty(
                    "nativeFormation",
                    out var raw))
                formation = NativeSimulationFormationState.Read(
                    raw.GetRawText(),
                    definition.LayoutId);
            if (document.RootElement.TryGetProperty(
                    "nativeComposition",
                    out var compositionRaw))
                composition = NativeCompositionState.Read(
                    compositionRaw.GetRawText(),
                    definition.LayoutId);
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidDataException or ArgumentException)
        {
            return new(ImmutableArray<SimulationConductorEquipment>.Empty, Unresolved);
        }
        // inventoryDistinct is true because the distinct-id count was checked above.
        return Resolved(
            definition,
            world,
            trainId,
            definition.Roster.Inventory.ToDictionary(row => row.Id),
            inventoryDistinct: true,
            formation,
            composition);
    }

    /// <summary>
    /// Shared by the cached and uncached paths. It packages the requested train, then checks that
    /// no other bound consist claims any of its vehicles. Any failure returns the Unresolved
    /// result.
    /// </summary>
    private static NativePhysicalOperatingEquipmentResult Resolved(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world,
        Guid trainId,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory,
        bool inventoryDistinct,
        NativeSimulationFormationState? formation,
        NativeCompositionState? composition)
    {
        var consists = world.Consists.Values
            .Select(row => row.Binding.Definition)
            .Where(row => row.TrainId == trainId).ToArray();

        // Repeats the single-consist and distinct-inventory checks, because the cached path
        // reaches here without CaptureUncached's guards.
        if (consists.Length != 1 || !inventoryDistinct)
            return new(ImmutableArray<SimulationConductorEquipment>.Empty, Unresolved);

        // Builds one consist's ordered equipment, or an empty array when anything is inconsistent.
        // A formation entry takes precedence over the roster package. With neither, only a lone
        // locomotive whose id equals the train id is accepted.
        ImmutableArray<SimulationConductorEquipment> Package(SoftwareConsistDefinition consist)
        {
            var powerUnits = consist.PowerUnits.OrderBy(row => row.Position).ToArray();
            // Every power unit must be a known locomotive, and no locomotive may appear twice.
            if (powerUnits.Any(row => !inventory.TryGetValue(row.LocoId, out var item)
                    || !item.IsLocomotive)
                || powerUnits.Select(row => row.LocoId).Distinct().Count()
                    != powerUnits.Length)
                return ImmutableArray<SimulationConductorEquipment>.Empty;
            // A roster package matching on either train id or consist id must match on both.
            // Example: one package with the right train id but another consist id gives an empty
            // result rather than borrowing its members.
            var packages = definition.Roster.Consists
                .Where(row => row.TrainId == consist.TrainId || row.Id == consist.ConsistId)
                .ToArray();
            if (packages.Length > 1 || packages.Any(row =>
                    row.TrainId != consist.TrainId || row.Id != consist.ConsistId))
                return ImmutableArray<SimulationConductorEquipment>.Empty;
            // Duplicate formation entries for the train are rejected here, before SingleOrDefault,
            // which would throw on them.
            if (formation?.Trains.Count(row => row.TrainId == consist.TrainId) > 1)
                return ImmutableArray<SimulationConductorEquipment>.Empty;
            var formed = formation?.Trains.SingleOrDefault(
                row => row.TrainId == consist.TrainId);
            if (formed is not null)
            {
                // Formed car ids may name only non-locomotive stock; locomotives come from the
                // units.
                if (formed.CarIds.Any(id => !inventory.TryGetValue(id, out var item)
                        || item.IsLocomotive))
                    return ImmutableArray<SimulationConductorEquipment>.Empty;
                // Stored composition units win; otherwise units are derived from the roster
                // package order by PackageUnits.
                var units = composition?.Trains.FirstOrDefault(
                        row => row.TrainId == consist.TrainId)?.Units
                    ?? PackageUnits(definition, consist, inventory);
                // The units must list exactly the power units' locomotives in position order, or
                // the makeup would place a different set of locomotives.
                if (!units.Select(unit => unit.LocomotiveId)
                        .SequenceEqual(powerUnits.Select(unit => unit.LocoId)))
                    return ImmutableArray<SimulationConductorEquipment>.Empty;
                ImmutableArray<NativeCompositionVehicle> ordered;
                try
                {
                    ordered = new NativeCompositionMakeup(
                        units,
                        formed.CarIds,
                        null).Sequence;
                }
                catch (InvalidDataException)
                {
                    return ImmutableArray<SimulationConductorEquipment>.Empty;
                }
                // Positions here are the zero-based index in the interleaved makeup sequence, not
                // roster positions.
                return ordered.Select((item, position) =>
                        Equipment(inventory[item.VehicleId], position)).ToArray()
                    .ToImmutableArray();
            }
            // No package and no formation entry: only a single-locomotive train whose train id is
            // that locomotive's id resolves, at the power unit's own position.
            if (packages.Length == 0)
                return powerUnits.Length == 1 && consist.TrainId == powerUnits[0].LocoId
                    ? ImmutableArray.Create(
                        Equipment(inventory[powerUnits[0].LocoId], powerUnits[0].Position))
                    : ImmutableArray<SimulationConductorEquipment>.Empty;
            var members = packages[0].Members;
            // Package members must be non-empty, known and distinct. Their locomotives must be
            // exactly the consist's power units as a set. Example: members {L1, C1} with power
            // units {L1, L2} fail.
            if (members.IsDefaultOrEmpty || members.Any(row => !inventory.ContainsKey(row.RollingStockId))
                || members.Select(row => row.RollingStockId).Distinct().Count()
                    != members.Length
                || members.Where(row => inventory[row.RollingStockId].IsLocomotive)
                    .Select(row => row.RollingStockId).ToHashSet()
                    .SetEquals(powerUnits.Select(row => row.LocoId)) == false)
                return ImmutableArray<SimulationConductorEquipment>.Empty;
            // Equal positions are tie-broken by id so the order is deterministic.
            return members.OrderBy(row => row.Position)
                .ThenBy(row => row.RollingStockId)
                .Select(row => Equipment(inventory[row.RollingStockId], row.Position))
                .ToImmutableArray();
        }

        var consist = consists[0];
        var own = Package(consist);
        // Besides emptiness and duplicates, a train of more than 512 vehicles is also rejected.
        if (own.IsDefaultOrEmpty || own.Length > 512
            || own.Select(row => row.RollingStockId).Distinct().Count() != own.Length)
            return new(ImmutableArray<SimulationConductorEquipment>.Empty, Unresolved);
        var ownIds = own.Select(row => row.RollingStockId).ToHashSet();
        // Exclusivity check: another consist's package, or one of its power units, containing any
        // of this train's vehicles makes the whole answer unresolved.
        foreach (var other in world.Consists.Values
                     .Select(row => row.Binding.Definition)
                     .Where(row => row.TrainId != trainId))
            if (Package(other).Any(row => ownIds.Contains(row.RollingStockId))
                || other.PowerUnits.Any(row => ownIds.Contains(row.LocoId)))
                return new(ImmutableArray<SimulationConductorEquipment>.Empty, Unresolved);
        return new(own, null);
    }

    /// <summary>
    /// Derives composition units from the roster package. Each unit's third value is the number of
    /// non-locomotive vehicles ahead of that locomotive in package order.
    /// </summary>
    internal static ImmutableArray<NativeCompositionUnit> PackageUnits(
        LayoutRuntimeDefinition definition,
        SoftwareConsistDefinition consist,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        var powerUnits = consist.PowerUnits.OrderBy(row => row.Position).ToArray();
        var packages = definition.Roster.Consists.Where(
            row => row.TrainId == consist.TrainId).ToArray();
        // Only a single package with initialized members supplies an order; otherwise the order is
        // empty and every count is 0.
        var order = packages.Length == 1 && !packages[0].Members.IsDefault
            ? packages[0].Members.OrderBy(row => row.Position)
                .ThenBy(row => row.RollingStockId)
                .Select(row => row.RollingStockId).ToArray()
            : [];
        // Example: order [car A, loco L1, car B, loco L2] gives 1 for L1 and 2 for L2. A
        // locomotive absent from the order gets 0, and ids missing from the inventory are not
        // counted.
        int headOfTrainBefore(Guid locomotive)
        {
            var index = Array.IndexOf(order, locomotive);
            return index < 0 ? 0 : order.Take(index).Count(
                id => inventory.TryGetValue(id, out var item) && !item.IsLocomotive);
        }
        return powerUnits.Select(unit =>
                new NativeCompositionUnit(
                    unit.LocoId,
                    unit.FacingForward,
                    headOfTrainBefore(unit.LocoId)))
            .ToArray().ToImmutableArray();
    }

    /// <summary>
    /// Returns true when the snapshot was readable; cars is null when there is no formation or no
    /// entry for the train. The cached path reports true whenever an entry exists.
    /// </summary>
    internal static bool TryFormedCarIds(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world,
        Guid trainId,
        out IReadOnlyCollection<Guid>? cars)
    {
        if (trainId != Guid.Empty
            && NativePhysicalOperatingEquipmentCache.For(definition, world) is { } cached)
        {
            cars = cached.Formation?.Trains.FirstOrDefault(
                row => row.TrainId == trainId)?.CarIds;
            return true;
        }
        return TryFormedCarIdsUncached(definition, world, trainId, out cars);
    }

    internal static bool TryFormedCarIdsUncached(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world,
        Guid trainId,
        out IReadOnlyCollection<Guid>? cars)
    {
        cars = null;
        if (trainId == Guid.Empty
            || definition.LayoutId != world.Scope.LayoutId
            || world.RestoreFailure is not null)
            return false;
        try
        {
            using var document = JsonDocument.Parse(world.OperationalDataJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            // A missing nativeFormation section is a readable snapshot with no formed cars, hence
            // true with cars still null.
            if (!document.RootElement.TryGetProperty(
                    "nativeFormation",
                    out var raw))
                return true;
            var formation = NativeSimulationFormationState.Read(
                raw.GetRawText(),
                definition.LayoutId);
            cars = formation.Trains.FirstOrDefault(
                row => row.TrainId == trainId)?.CarIds;
            return true;
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidDataException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Thin double-valued view of CaptureLength that drops the source.
    /// </summary>
    internal static double? MeasuredLengthMm(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world,
        Guid trainId)
    {
        var measured = CaptureLength(definition, world, trainId).LengthMm;
        return measured is { } value ? (double)value : null;
    }

    /// <summary>
    /// Memoizes per train in the entry for the current consists. Failed equipment resolution is
    /// memoized as a null pair.
    /// </summary>
    internal static (decimal? LengthMm, NativeTrainMovementLengthSource? Source) CaptureLength(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world,
        Guid trainId)
    {
        var cached = trainId == Guid.Empty
            ? null
            : NativePhysicalOperatingEquipmentCache.For(definition, world);
        if (cached is null)
            return CaptureLengthUncached(definition, world, trainId);
        var answers = cached.For(world.Consists);
        if (answers.Lengths.TryGetValue(trainId, out var memoized))
            return memoized;
        var equipment = Capture(definition, world, trainId);
        if (equipment.Reason is not null || equipment.Equipment.IsDefaultOrEmpty)
            return answers.Lengths.GetOrAdd(trainId, (null, null));
        // Duplicate formation entries, or a formed train without cached reports, are sent to the
        // uncached path. LengthOf needs non-null reports for a formed train, and those answers are
        // not memoized.
        if (cached.Formation?.Trains.Count(row => row.TrainId == trainId) > 1
            || cached.Formation?.Trains.Any(row => row.TrainId == trainId) is true
                && cached.Reports is null)
            return CaptureLengthUncached(definition, world, trainId);
        // The value overload of GetOrAdd computes LengthOf before the lookup, even if another
        // caller has stored a value meanwhile.
        return answers.Lengths.GetOrAdd(
            trainId,
            LengthOf(
                definition,
                world,
                trainId,
                equipment,
                cached.Formation,
                cached.Reports,
                cached.Holder.Inventory));
    }

    internal static (decimal? LengthMm, NativeTrainMovementLengthSource? Source) CaptureLengthUncached(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world,
        Guid trainId)
    {
        var equipment = CaptureUncached(definition, world, trainId);
        if (equipment.Reason is not null || equipment.Equipment.IsDefaultOrEmpty)
            return (null, null);
        try
        {
            using var document = JsonDocument.Parse(world.OperationalDataJson);
            NativeSimulationFormationState? formation = null;
            NativePhysicalFormationReportState? reports = null;
            if (document.RootElement.TryGetProperty(
                    "nativeFormation",
                    out var formationRaw))
            {
                formation = NativeSimulationFormationState.Read(formationRaw.GetRawText(), definition.LayoutId);
                // Reports are read only when the train has a formation entry, matching what
                // LengthOf dereferences. SingleOrDefault throws on duplicate entries, and the
                // InvalidOperationException is caught below.
                if (formation.Trains.SingleOrDefault(row => row.TrainId == trainId) is not null)
                    reports = NativePhysicalFormationReportState.Read(document.RootElement, formation);
            }
            return LengthOf(
                definition,
                world,
                trainId,
                equipment,
                formation,
                reports,
                definition.Roster.Inventory.ToDictionary(row => row.Id));
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Length sources in order of preference: the formation entry, which is upgraded to the report
    /// source when a matching formation report exists; the consist's prototype length scaled down;
    /// the roster package composition; and the sum of model lengths.
    /// </summary>
    private static (decimal? LengthMm, NativeTrainMovementLengthSource? Source) LengthOf(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world,
        Guid trainId,
        NativePhysicalOperatingEquipmentResult members,
        NativeSimulationFormationState? formation,
        NativePhysicalFormationReportState? reports,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> stock)
    {
        try
        {
            // A formation entry with an out-of-range length fails outright instead of falling
            // through to the other sources.
            if (formation?.Trains.SingleOrDefault(row => row.TrainId == trainId)
                is { } measured
                && ToLength(measured.LengthMm) is not { } formedLength)
                return (null, null);
            if (formation?.Trains.SingleOrDefault(row => row.TrainId == trainId) is { } value)
            {
                var valueLength = ToLength(value.LengthMm)!.Value;
                // A report counts only if train, formation revision, length and car sequence all
                // match; the last such report is taken.
                var formedReport =
                    reports!.Reports.LastOrDefault(
                        row => row.TrainId == trainId
                            && row.FormationRevision == formation.Revision
                            && row.LengthMm == value.LengthMm
                            && row.CarIds.SequenceEqual(value.CarIds));
                return (
                    valueLength,
                    formedReport is null
                        ? NativeTrainMovementLengthSource.FormedTrain
                        : NativeTrainMovementLengthSource.RenginePhysicalFormationReport);
            }
            var stockItems = members.Equipment
                .Select(row => stock[row.RollingStockId]).ToArray();
            // All vehicles must share one finite positive scale ratio. The comparison is exact, so
            // ratios differing in any bit fail.
            var ratio = stockItems[0].ScaleRatio;
            if (!double.IsFinite(ratio) || ratio <= 0
                || stockItems.Any(row => row.ScaleRatio != ratio))
                return (null, null);
            double sourceLength;
            NativeTrainMovementLengthSource source;
            var consist = world.Consists.Values
                .Single(row => row.Binding.Definition.TrainId == trainId)
                .Binding.Definition;
            // Prototype feet are converted to model millimetres: 304.8 mm per foot divided by the
            // scale ratio. Example: 100 ft at ratio 160 gives 30480 / 160 = 190.5 mm.
            if (float.IsFinite(consist.TotalLengthFeet) && consist.TotalLengthFeet > 0f)
            {
                sourceLength = consist.TotalLengthFeet * 304.8 / ratio;
                source = NativeTrainMovementLengthSource.ScaleConvertedPrototype;
            }
            else if (RuntimeTrainComposition.LengthMm(
                         definition.Roster.Consists.SingleOrDefault(row => row.TrainId == trainId),
                         stock,
                         consist.PowerUnits.Select(unit => unit.LocoId)) is { } composed)
            {
                sourceLength = composed;
                source = NativeTrainMovementLengthSource.SummedPackageComposition;
            }
            else
            {
                // The summed fallback requires every model length to be finite and positive.
                if (stockItems.Any(row => !double.IsFinite(row.LengthMm) || row.LengthMm <= 0))
                    return (null, null);
                sourceLength = stockItems.Sum(row => (double)row.LengthMm);
                source = NativeTrainMovementLengthSource.SummedModelInventory;
            }
            // Every source passes the same range check before it is returned.
            var roundedSourceLength = ToLength(sourceLength);
            return roundedSourceLength is { } convertedAndRounded
                ? (convertedAndRounded, source)
                : (null, null);
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Accepts lengths in the range (0, 1,000,000] mm; NaN, infinities, zero, negatives and larger
    /// values map to null.
    /// </summary>
    private static decimal? ToLength(double length)
        => double.IsFinite(length) && length > 0 && length <= 1_000_000
            ? (decimal)length
            : null;

    /// <summary>
    /// Revision 1 stands for no formation state, both on the cached and uncached paths.
    /// </summary>
    internal static long FormationRevision(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world)
    {
        var cached = NativePhysicalOperatingEquipmentCache.For(definition, world);
        if (cached is null)
            return FormationRevisionUncached(definition, world);
        return cached.Formation?.Revision ?? 1;
    }

    internal static long FormationRevisionUncached(
        LayoutRuntimeDefinition definition,
        NativePhysicalWorldSnapshot world)
    {
        // Parse or read failures fall through to the default of 1 instead of propagating.
        try
        {
            using var document = JsonDocument.Parse(world.OperationalDataJson);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(
                    "nativeFormation",
                    out var raw))
                return NativeSimulationFormationState.Read(raw.GetRawText(), definition.LayoutId).Revision;
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidDataException or ArgumentException)
        {
        }
        return 1;
    }

    /// <summary>
    /// Position is nullable in the record. Callers here always pass either a makeup index or a
    /// roster or power-unit position.
    /// </summary>
    private static SimulationConductorEquipment Equipment(
        RuntimeRollingStock item,
        int? position)
        => new(
            item.Id,
            item.Name,
            item.RoadName,
            item.RoadNumber,
            item.RollingStockType,
            item.IsLocomotive,
            position);
}
