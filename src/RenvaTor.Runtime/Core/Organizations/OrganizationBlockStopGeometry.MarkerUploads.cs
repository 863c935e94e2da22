/*
 * Builds the merged stop-marker set for one block and plans migration uploads from it.
 * BlockMarkerRecord starts from the block's pending markers, removes those a saved edit replaces,
 * adds markers from usable placements and indicator bindings, then deduplicates, sorts and checks
 * the count. PlanMigration reads a catalog from the design and pending uploads, walks artifact
 * edits grouped by block in id order, and for each block either queues one stop-markers upload
 * built by BlockMarkerRecord or records why it was skipped. Each group adds exactly one entry to
 * Blocked, including queued ones.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationBlockStopGeometry
{
    internal static (ImmutableArray<OrganizationBlockStopMarkerUpload> Markers, bool Changed, string? Error) BlockMarkerRecord(
        OrganizationBlockStopGeometryCatalog catalog,
        Guid blockId,
        OrganizationBlockStopGeometryEdit? saved = null,
        OrganizationBlockStopGeometryEdit? previous = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var block = catalog.Blocks.SingleOrDefault(row => row.BlockId == blockId);
        if (block is null)
            return ([], false, "organization_stop_geometry_block_unknown");

        var stored = MarkerSet(block, catalog.PendingMarkers, null);
        // A block with no stored marker set can only be rebuilt when a saved edit is supplied.
        if (stored is null && saved is null)
            return ([], false, "organization_stop_geometry_source_unsupported");

        var markers = (stored ?? ImmutableArray<OrganizationBlockStopMarkerUpload>.Empty).ToList();
        if (saved is not null)
        {
            // Drops stored block-end markers at the saved entry end, so only the markers projected
            // below remain at that end.
            if (saved.EntryEnd is { } end)
                markers.RemoveAll(row => row.IsBlockEnd && row.End == end);
            if (previous is { ReferenceKind: "indicator", ReferenceId: { } oldSensor })
            {
                // Previous markers are matched by type, distance and ramp under the old sensor, so
                // other markers under that sensor are kept.
                var old = previous.Markers.Select(row => (row.Type, row.DistanceMm, row.RampMm)).ToHashSet();
                markers.RemoveAll(row => !row.IsBlockEnd && row.ParentIndicatorId == oldSensor
                    && old.Contains((row.Type, row.DistanceMm, row.RampMm)));
            }
        }

        // A block-entry edit without an entry end cannot be anchored, so nothing is merged for it.
        if (saved?.EntryEnd is null && saved?.ReferenceKind == "block-entry")
            return ([], false, BlockUnordered);

        foreach (var placement in catalog.Placements.Where(row =>
            row.Placement.BlockId == blockId && row.Reason is null))
        {
            markers.AddRange(Project(placement.Placement.ReferenceKind, placement.Placement.ReferenceId,
                placement.Placement.EntryEnd, placement.Placement.Markers));
        }

        // Only bindings with no entry end and no blocking reason count, and of those only
        // indicator references are projected.
        foreach (var binding in catalog.Bindings.Where(row =>
            row.Edit.BlockId == blockId && row.Edit.EntryEnd is null && row.Reason is null))
        {
            if (binding.Edit.ReferenceKind == "indicator")
                markers.AddRange(Project(binding.Edit.ReferenceKind, binding.Edit.ReferenceId,
                    null, binding.Edit.Markers));
        }

        // Distinct collapses copies that come from both stored and projected rows; block-end
        // markers sort first, then by end, sensor, type, distance and ramp, giving a stable order.
        var ordered = markers
            .Distinct()
            .OrderBy(row => row.IsBlockEnd ? 0 : 1)
            .ThenBy(row => row.End)
            .ThenBy(row => row.ParentIndicatorId)
            .ThenBy(row => row.Type, StringComparer.Ordinal)
            .ThenBy(row => row.DistanceMm)
            .ThenBy(row => row.RampMm)
            .ToImmutableArray();
        // Compared as sets, so order is ignored: stored {A,B} and merged {B,A} give Changed false;
        // with no stored set it is always true.
        bool changed = stored is null || !ordered.ToHashSet().SetEquals(stored.Value);
        // The merged markers are still returned with the error, so callers can inspect them.
        if (ordered.IsEmpty || ordered.Length > MaximumMarkers)
            return (ordered, changed, "organization_measurement_upload_invalid");
        return (ordered, changed, null);
    }

    /// <summary>
    /// Turns stored markers back into uploads: a block-entry reference anchors them at its entry
    /// end, an indicator reference under its sensor.
    /// </summary>
    private static IEnumerable<OrganizationBlockStopMarkerUpload> Project(string referenceKind, Guid? referenceId,
        int? entryEnd, ImmutableArray<OrganizationBlockStopGeometryMarker> markers)
    {
        // A default array would throw when enumerated, so it yields no markers.
        if (markers.IsDefault) return [];
        return referenceKind == "block-entry"
            ? markers.Select(row => new OrganizationBlockStopMarkerUpload(row.Type, null, row.DistanceMm, row.RampMm,
                OrganizationBlockStopMarkerUpload.BlockEndAnchor, entryEnd))
            : markers.Select(row => new OrganizationBlockStopMarkerUpload(row.Type, referenceId, row.DistanceMm, row.RampMm));
    }

    internal static (ImmutableArray<OrganizationBlockMeasurementUpload> Uploads, ImmutableArray<(Guid BlockId, string Reason)> Blocked)
        PlanMigration(OrganizationLayoutDesign design, IReadOnlyList<OrganizationBlockMeasurementUpload> pending, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(design);
        var catalog = Read(design, pending);
        var uploads = ImmutableArray.CreateBuilder<OrganizationBlockMeasurementUpload>();
        var blocked = ImmutableArray.CreateBuilder<(Guid, string)>();
        var blockIds = OrganizationTrackMeasurements.Read(design, null).Blocks.ToDictionary(row => row.BlockId, row => row.BlockCellId);
        foreach (var group in ReadArtifact(design).GroupBy(row => row.Edit.BlockId).OrderBy(row => row.Key))
        {
            // Only placements that came from the edge plan can produce an upload.
            var rows = catalog.Placements.Where(row => row.FromEdgePlan && row.Placement.BlockId == group.Key).ToArray();
            if (rows.Length == 0)
            {
                bool ordered = catalog.Layout is not null &&
                    BlockEndOrders.For(catalog.Layout, group.Key).IsOrdered;
                bool unresolved = catalog.Bindings.Any(row => row.Edit.BlockId == group.Key &&
                    row.Edit.EntryEnd is null && row.Reason is null);
                // An unordered block, or a catalog with no layout, gives BlockUnordered; an
                // ordered one gives end_unresolved when a usable binding has no entry end,
                // otherwise needs_review.
                blocked.Add((group.Key, ordered ? unresolved ? "stop_plan_end_unresolved" : "stop_plan_needs_review" : BlockUnordered));
                continue;
            }
            if (!blockIds.TryGetValue(group.Key, out var blockCellId))
            {
                blocked.Add((group.Key, "organization_measurement_block_unknown"));
                continue;
            }
            var merged = BlockMarkerRecord(catalog, group.Key);
            if (merged.Error is not null)
            {
                blocked.Add((group.Key, merged.Error));
                continue;
            }
            if (!merged.Changed)
            {
                blocked.Add((group.Key, "stop_plan_already_recorded"));
                continue;
            }
            // The operator on the upload is taken from the most recently recorded placement.
            var latest = rows.MaxBy(row => row.Placement.RecordedAtUtc)!.Placement;
            // The timestamp is cut to whole milliseconds in UTC: 12345678 ticks minus 5678 gives
            // 12340000.
            uploads.Add(new OrganizationBlockMeasurementUpload(Guid.NewGuid(), design.OrganizationId, design.LayoutId,
                group.Key, blockCellId, "stop-markers", null, merged.Markers,
                new DateTimeOffset(now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero),
                latest.OperatorId, null, null));
            // Queued blocks are reported in Blocked too, so each block has one status.
            blocked.Add((group.Key, "stop_plan_queued"));
        }

        return (uploads.ToImmutable(), blocked.ToImmutable());
    }
}
