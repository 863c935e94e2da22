/*
 * Projects a layout design's roster artifacts into a PackageRosterSnapshot for a mount. Both JSON
 * artifacts are optional, and an absent one is passed to RuntimeRosterReader as null. Rows are
 * sorted deterministically, capped and mapped into cloud roster shapes, with zero or empty
 * sentinel values turned into nulls.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class OrganizationPackageRoster
{
    internal const string InventoryPath = "roster/inventory.json";
    internal const string ConsistsPath = "roster/consists.json";

    internal static PackageRosterSnapshot Project(Guid mountId, OrganizationLayoutDesign design)
    {
        // A present but default ImmutableArray is treated the same as a missing entry.
        var roster = RuntimeRosterReader.Read(
            design.Artifacts.TryGetValue(InventoryPath, out var inventory) && !inventory.IsDefault
                ? inventory.AsMemory()
                : (ReadOnlyMemory<byte>?)null,
            design.Artifacts.TryGetValue(ConsistsPath, out var consists) && !consists.IsDefault
                ? consists.AsMemory()
                : (ReadOnlyMemory<byte>?)null);
        // One consist with more than 256 members fails the whole projection instead of being
        // trimmed.
        if (roster.Consists.Any(row => row.Members.Length > 256))
        {
            throw new InvalidDataException("package_roster_consist_too_large");
        }

        // Road name, then road number, both case-insensitive, then Id as a tiebreak, so rows with
        // equal names sort the same on every run.
        var inventoryRows = roster.Inventory
            .OrderBy(row => row.RoadName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.RoadNumber, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Id)
            .ToArray();
        // Only the first 20,000 sorted rows are kept. For example, 25,000 rows give 20,000 items
        // and a truncation of (20000, 25000).
        var items = ImmutableArray.ToImmutableArray(inventoryRows.Take(20_000).Select(Item));
        // Consists are capped at 4,000 with no truncation record.
        var consistRows = ImmutableArray.ToImmutableArray(roster.Consists
            .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Id)
            .Take(4_000)
            .Select(Consist));
        var truncation = inventoryRows.Length > items.Length
            ? new CloudCatalogTruncation(items.Length, inventoryRows.Length)
            : null;
        return new PackageRosterSnapshot(
            mountId,
            design.LayoutId,
            design.Name,
            design.DefinitionRevision,
            items,
            consistRows,
            truncation);
    }

    /// <summary>
    /// Blank decoder strings and an empty ActiveConsistId become null, and odometer miles are
    /// converted to decimal.
    /// </summary>
    private static CloudRosterItem Item(RuntimeRollingStock row) => new(
        row.Id,
        row.Name,
        row.RoadName,
        row.RoadNumber,
        row.DccAddress,
        row.RollingStockType,
        row.ScaleName,
        string.IsNullOrWhiteSpace(row.DecoderFamily) ? null : row.DecoderFamily,
        string.IsNullOrWhiteSpace(row.DecoderModel) ? null : row.DecoderModel,
        (decimal)row.OdometerMiles,
        row.HasSpeedProfile,
        row.HasPhoto,
        ActiveConsistId: row.ActiveConsistId == Guid.Empty ? null : row.ActiveConsistId);

    /// <summary>
    /// Members are reordered by Position. ConsistAddress 0 and an empty lead id become null.
    /// </summary>
    private static CloudRosterConsist Consist(RuntimePackageConsist row) => new(
        row.Id,
        row.Name,
        row.ConsistAddress == 0 ? null : row.ConsistAddress,
        row.ConsistType,
        row.IsActive,
        row.LeadLocomotiveId == Guid.Empty ? null : row.LeadLocomotiveId,
        ImmutableCollectionsMarshal.AsImmutableArray(row.Members
            .OrderBy(member => member.Position)
            .Select(member => new CloudRosterConsistMember(
                member.RollingStockId,
                member.DccAddress,
                member.Position,
                member.FacingForward))
            .ToArray()));
}
