/*
 * Turns a layout definition's roster consists and live train data into the records a desktop train
 * sync capture carries: ordered members with their facing, and placements made of block ids plus
 * footprint spans. Seed packages every roster train at once, and PackageState and PackageMembers
 * convert one consist. Unchanged and PackageCars check or filter a consist against a vehicle
 * inventory. Members and the public Placement build the same records from live vehicle order and
 * occupancy.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal static class DesktopTrainSyncCaptureBuilder
{
    internal static DesktopTrainSyncSeed Seed(
        LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Consists with no train id, or whose member list comes out empty, are dropped. Sorting by
        // TrainId gives a fixed order whatever the roster order.
        ImmutableArray<DesktopTrainSyncState> trains = [.. definition.Roster.Consists.Where(row => row.TrainId != Guid.Empty).Select(PackageState).Where(row => row is not null).Select(row => row!).OrderBy(row => row.TrainId)];
        // The revision is the highest DesktopRevision over all consists, including the dropped
        // ones. It falls back to the type's default when the roster is empty.
        return new(definition.Roster.Consists.Select(row => row.DesktopRevision).DefaultIfEmpty().Max(), trains);
    }

    internal static DesktopTrainSyncState? PackageState(
        RuntimePackageConsist consist)
    {
        ArgumentNullException.ThrowIfNull(consist);
        ImmutableArray<DesktopTrainSyncMember> members = PackageMembers(consist);
        // Word throws InvalidDataException for an origin it does not map, so one such consist
        // makes Seed fail as a whole.
        return consist.TrainId == Guid.Empty || members.IsEmpty ? null :
            new(consist.TrainId, consist.Name, Word(consist.NameOrigin),
                consist.LeftBy, consist.IsSet, members,
                Placement(consist.Placement));
    }

    internal static ImmutableArray<DesktopTrainSyncMember> PackageMembers(
        RuntimePackageConsist consist)
    {
        ArgumentNullException.ThrowIfNull(consist);
        // Composition is used whenever it has any rows, and Members only otherwise. Either way the
        // result follows Position, not the stored order.
        return consist.Composition.IsDefaultOrEmpty
            ? [.. consist.Members.OrderBy(row => row.Position)
                .Select(row => new DesktopTrainSyncMember(
                    row.RollingStockId, row.FacingForward))]
            : [.. consist.Composition.OrderBy(
                row => row.Position).Select(
                row => new DesktopTrainSyncMember(
                    row.RollingStockId, row.FacingForward))];
    }

    internal static ImmutableArray<DesktopTrainSyncMember>? Unchanged(
        RuntimePackageConsist? package,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory,
        IEnumerable<Guid> locomotives,
        IReadOnlyDictionary<Guid, bool> locomotiveFacing)
    {
        if (package is null)
        {
            return null;
        }
        ImmutableArray<DesktopTrainSyncMember> members =
            PackageMembers(package);
        // The package is kept only when it has members and no vehicle appears twice. The members
        // that are locomotives or are missing from the inventory must also match the given
        // locomotives exactly. For example, members A (locomotive), B (car) and C (not in
        // inventory) require locomotives to be exactly {A, C}.
        if (members.IsEmpty ||
            members.Select(row => row.RollingStockId).Distinct().Count() !=
            members.Length ||
            !members.Where(row => !inventory.TryGetValue(
                row.RollingStockId, out RuntimeRollingStock? vehicle) ||
                vehicle.IsLocomotive)
                .Select(row => row.RollingStockId).ToHashSet()
                .SetEquals(locomotives))
        {
            return null;
        }
        // Order and the cars' facing come from the package. Only vehicles with an entry in
        // locomotiveFacing take that facing instead.
        return ImmutableCollectionsMarshal.AsImmutableArray(
            members.Select(row => locomotiveFacing.TryGetValue(
                row.RollingStockId, out bool towardHead)
                ? row with { FacingForward = towardHead }
                : row).ToArray());
    }

    internal static ImmutableArray<Guid> PackageCars(
        RuntimePackageConsist? package,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        // Unlike in Unchanged, vehicles missing from the inventory are left out here rather than
        // treated as locomotives.
        return package is null
            ? []
            : ImmutableCollectionsMarshal.AsImmutableArray(
            PackageMembers(package).Select(row => row.RollingStockId)
                .Where(id => inventory.TryGetValue(
                    id, out RuntimeRollingStock? vehicle) &&
                    !vehicle.IsLocomotive).ToArray());
    }

    internal static ImmutableArray<DesktopTrainSyncMember> Members(
        LayoutRuntimeDefinition definition,
        IEnumerable<Guid> orderedMembers,
        IReadOnlyDictionary<Guid, bool> locomotiveFacing)
    {
        Guid[] ids = [.. orderedMembers];
        // Maps each vehicle to its consist, position and facing from the roster compositions. A
        // vehicle listed in more than one composition is left out, so it falls through to the
        // default facing below.
        Dictionary<Guid, (Guid Vehicle, Guid Consist, int Position,
            bool Facing)> membership = definition.Roster.Consists.SelectMany(
            consist => consist.Composition.Select(member => (
                member.RollingStockId, consist.Id, member.Position,
                member.FacingForward)))
            .GroupBy(row => row.RollingStockId)
            .Where(group => group.Count() == 1).ToDictionary(
                group => group.Key, group => group.Single());
        HashSet<Guid> reversed = [];
        // Collects the listed vehicles of each roster consist, whether or not they sit next to
        // each other in the list. A consist whose vehicles appear with strictly falling positions,
        // e.g. 3, 2, 1, counts as reversed, but a single vehicle never does.
        foreach (IGrouping<Guid, Guid> run in ids.Where(
            membership.ContainsKey).GroupBy(
            id => membership[id].Consist))
        {
            int[] positions = [.. run.Select(
                id => membership[id].Position)];
            if (positions.Length > 1 &&
                positions.Zip(positions.Skip(1))
                    .All(pair => pair.First > pair.Second))
            {
                reversed.Add(run.Key);
            }
        }
        // Facing comes from locomotiveFacing first, then from the roster facing, inverted when its
        // consist is reversed. A vehicle that no single composition holds gets true.
        return ImmutableCollectionsMarshal.AsImmutableArray(
            ids.Select(
            id => new DesktopTrainSyncMember(
                id,
                locomotiveFacing.TryGetValue(id, out bool towardHead)
                    ? towardHead
                    : membership.TryGetValue(id, out var row)
                        ? reversed.Contains(row.Consist)
                            ? !row.Facing
                            : row.Facing
                        : true)).ToArray());
    }

    /// <summary>
    /// Returns null when no current block is known. Otherwise the current block comes first,
    /// followed by the other occupied blocks in ascending order, without empties, duplicates or the
    /// current block.
    /// </summary>
    internal static DesktopTrainSyncPlacement? Placement(
        Guid currentBlockId,
        IEnumerable<Guid> occupied,
        IEnumerable<NativeSimulationTrackSpan> footprint) =>
        currentBlockId == Guid.Empty
            ? null
            : new([
                currentBlockId,
                .. occupied.Where(
                    id => id != Guid.Empty && id != currentBlockId)
                    .Distinct().Order()],
                [.. footprint.Select(
                    row => new DesktopTrainSyncSpan(
                        row.EdgeId, row.FromMm, row.ToMm))]);

    // A name a person gave (on the roster, typed at a split) is the user's; one the program gave
    // (a default, a composed train's initial or generated name) is the system's.
    internal static string Word(
        TrainNameOrigin origin) => origin switch
    {
        TrainNameOrigin.User or TrainNameOrigin.Operator or TrainNameOrigin.Typed => "user",
        TrainNameOrigin.System or TrainNameOrigin.Default or TrainNameOrigin.Initial
            or TrainNameOrigin.LegacyGenerated => "system",
        _ => throw new InvalidDataException(
            "desktop_train_sync_invalid")
    };

    /// <summary>
    /// Copies the stored block ids as they are, without reordering or filtering, and maps a missing
    /// placement to null.
    /// </summary>
    private static DesktopTrainSyncPlacement? Placement(
        RuntimeTrainPlacement? placement) =>
        placement is null
            ? null
            : new(placement.BlockIds, [.. placement.Footprint.Select(
                row => new DesktopTrainSyncSpan(
                    row.EdgeId, row.FromMm, row.ToMm))]);
}
