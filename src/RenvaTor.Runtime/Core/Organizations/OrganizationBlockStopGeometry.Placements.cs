/*
 * Stop placements for blocks are kept as distances measured back from the block end a train enters
 * by, and converted to and from offsets along a layout edge. The code builds stop-target plans
 * from those distances and works out which stop markers apply to a block, preferring a pending
 * upload over the block's own source markers. It reads and writes two JSON artifacts, the
 * placement list and the older edge-plan bindings, checking each one strictly on read. Carry moves
 * both artifacts from one design to the next, moving into the placement artifact any bindings that
 * the catalog marks as converted from edge plans.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationBlockStopGeometry
{
    /// <summary>
    /// True only when the placement names an indicator and every one of its markers, compared by
    /// type, distance and ramp, appears among the marker set's non-block-end rows that hang off
    /// that indicator. Extra imported markers do not make it false.
    /// </summary>
    private static bool SensorMarkersHeld(OrganizationBlockStopPlacement placement, OrganizationBlockStopGeometryBlock block, IReadOnlyDictionary<Guid, ImmutableArray<OrganizationBlockStopMarkerUpload>> pending)
    {
        // A null marker set means the block's markers cannot be used, so it counts as not held,
        // the same as a placement with no indicator.
        if (placement.ReferenceId is not { } sensor || MarkerSet(block, pending, placement.EntryEnd) is not { } imported)
            return false;
        var actual = imported.Where(row => !row.IsBlockEnd && row.ParentIndicatorId == sensor)
            .Select(row => (row.Type, row.DistanceMm, row.RampMm)).ToHashSet();
        return placement.Markers.All(row => actual.Contains((row.Type, row.DistanceMm, row.RampMm)));
    }

    /// <summary>
    /// Null means the markers are unusable and an empty array means there are none. A queued upload
    /// for the block wins outright. Otherwise only the first source that has markers is converted,
    /// and a single unusable marker makes the whole set null.
    /// </summary>
    private static ImmutableArray<OrganizationBlockStopMarkerUpload>? MarkerSet(
        OrganizationBlockStopGeometryBlock block,
        IReadOnlyDictionary<Guid, ImmutableArray<OrganizationBlockStopMarkerUpload>> pending,
        int? entryEnd = null)
    {
        if (pending.TryGetValue(block.BlockId, out var queued)) return queued;
        if (!block.HasSourceMarkers) return [];
        if (block.SourceConflict || block.SourceReason is not null) return null;
        var source = block.Sources.FirstOrDefault(row => !row.Markers.IsDefaultOrEmpty);
        if (source is null) return [];
        var builder = ImmutableArray.CreateBuilder<OrganizationBlockStopMarkerUpload>();
        foreach (var marker in source.Markers)
        {
            // Already-imported markers carry the end they were
            // gathered at; replay them only at that same end.
            if (marker.Imported)
            {
                // When entryEnd is null, every imported marker is skipped, so only markers that
                // were never imported are converted.
                if (marker.Reason is not null || entryEnd is null || marker.TravelEnd != entryEnd) continue;
            }
            if (marker.Reason is not null || marker.DistanceMm is not { } distance || marker.RampMm is not { } ramp) return null;
            // An anchor end takes precedence, so a marker with both an anchor end and an indicator
            // becomes a block-end marker.
            if (marker.AnchorEnd is { } end) builder.Add(OrganizationBlockStopMarkerUpload.AtBlockEnd(marker.Type, end, distance, ramp));
            else if (marker.ParentIndicatorId is { } sensor) builder.Add(OrganizationBlockStopMarkerUpload.Sensor(marker.Type, sensor, distance, ramp));
            else return null;
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// A null list gives an empty map. Only this layout's "stop-markers" rows with a set
    /// StopMarkers array count, and for each block the row with the latest MeasuredAtUtc is kept.
    /// </summary>
    private static ImmutableDictionary<Guid, ImmutableArray<OrganizationBlockStopMarkerUpload>> PendingByBlock(
        Guid layoutId, IReadOnlyList<OrganizationBlockMeasurementUpload>? pending) =>
        (pending ?? [])
            .Where(row => row.LayoutId == layoutId && row.Kind == "stop-markers" && !row.StopMarkers.IsDefault)
            .GroupBy(row => row.BlockId)
            .ToImmutableDictionary(group => group.Key, group => group.MaxBy(row => row.MeasuredAtUtc)!.StopMarkers!);

    private static OrganizationBlockStopPlacement ToPlacement(
        OrganizationBlockStopGeometryEdit edit, int end, OrganizationBlockStopEndOrder order, double? blockLength,
        long revision, Guid operatorId, DateTimeOffset recordedAtUtc)
    {
        // Travel direction comes from the offsets: exit beyond entry means the train runs along
        // the edge, so a distance before the block is the edge length minus the offset. For
        // example, an edge of 1000 with entry at 200 and exit at 800 gives entry 800 and exit 200
        // before the block.
        bool along = edit.ExitOffsetMm > edit.EntryOffsetMm;
        double Before(double offset) => along ? edit.EdgeLengthMm - offset : offset;
        return new(edit.BindingId, edit.BlockId, end, Before(edit.EntryOffsetMm), Before(edit.ExitOffsetMm),
            edit.ReferenceKind, edit.ReferenceId, Before(edit.ReferenceOffsetMm), order, blockLength, edit.ExpectedSourceSha256, edit.ExplicitlyReplacesSource,
            ImmutableCollectionsMarshal.AsImmutableArray(edit.Markers.OrderBy(row => row.MarkerId).ToArray()), revision, operatorId, recordedAtUtc);
    }

    private static OrganizationBlockStopGeometryEdit ToEdit(OrganizationBlockStopPlacement placement, OrganizationBlockStopGeometryEdge edge)
    {
        // The length is widened to at least the entry distance so that the along-edge offsets
        // cannot go negative. For example, an edge of 900 with entry 1000 before the block becomes
        // length 1000 with entry offset 0.
        double length = Math.Max(edge.LengthMm, placement.EntryBeforeBlockMm);
        // Here the direction comes from the edge itself, not from the offsets as in ToPlacement.
        double Offset(double before) => edge.AlongEdge ? length - before : before;
        return new(placement.BindingId, placement.BlockId, edge.EdgeId, edge.SourceNodeId,
            edge.TargetNodeId, length, Offset(placement.EntryBeforeBlockMm), Offset(placement.ExitBeforeBlockMm),
            placement.ReferenceKind, placement.ReferenceId, Offset(placement.ReferenceBeforeBlockMm),
            placement.ExpectedSourceSha256, placement.ExplicitlyReplacesSource, placement.Markers)
        { EntryEnd = placement.EntryEnd };
    }

    private static OrganizationBlockStopPlan Target(
        Guid bindingId, string bindingSha256, string sourceSha256, Guid blockId,
        OrganizationBlockStopGeometryEdge edge, (double Entry, double Exit, double Reference) at,
        ImmutableArray<OrganizationBlockStopGeometryMarker> markers)
    {
        double length = edge.LengthMm;
        bool along = edge.AlongEdge;
        double Offset(double before) => along ? length - before : before;
        // The stop point, measured before the block, is the reference minus the nearest marker
        // reach, which is distance plus ramp. For example, a reference of 1500 with markers (300,
        // ramp 0) and (200, ramp 400) gives min(300, 600) = 300, so the stop point is 1200.
        double shortfall = at.Reference - markers.Min(row => row.DistanceMm + row.RampMm);
        // A stop point outside the exit..entry span gives a reason and no plan.
        if (shortfall < at.Exit || shortfall > at.Entry) return new("organization_stop_geometry_target_outside_interval", null);
        // Only markers with a positive ramp count as decelerations. In the example above, (200,
        // 400) places deceleration at 1500 − 200 = 1300, which is then turned into an edge offset.
        // When no marker has a ramp, no deceleration point is set.
        var decelerations = markers.Where(row => row.RampMm > 0).Select(row => row.DistanceMm).ToArray();
        return new(null, new(bindingId, bindingSha256, sourceSha256, blockId, edge.EdgeId, along,
            Offset(at.Entry), Offset(at.Exit), Offset(at.Reference), Offset(shortfall),
            decelerations.Length == 0 ? null : Offset(at.Reference - decelerations.Min()), markers));
    }

    private static (double Entry, double Exit, double Reference)? DefaultPlacement(
        LayoutRuntimeDefinition layout, Guid blockId, OrganizationBlockStopGeometryEdge edge, out string? reason)
    {
        reason = null;
        // A missing block length or an edge that is zero or negative in length means a measurement
        // is needed before any default can be given.
        if (BlockLength(layout, blockId) is not { } length || edge.LengthMm <= 0)
        {
            reason = "organization_stop_geometry_measurement_required";
            return null;
        }
        // A measured block no longer fits its layout edge: ask for a
        // placement rather than refusing a requirement no one
        // authored in this publication (the layout's own block gate
        // decides whether the block may carry trains).
        if (length > edge.LengthMm)
        {
            reason = PlacementRequired;
            return null;
        }
        // The default enters at the full block length, exits at 0 and uses the block entry as
        // reference. For example, a block of 1200 on an edge of 1500 gives (1200, 0, 1200).
        return (length, 0, length);
    }

    private static Guid DerivedId(params object[] parts)
    {
        // The same parts always give the same Guid. The first 16 bytes of the SHA-256 are used,
        // with the high bits of bytes 6 and 8 overwritten by fixed values.
        var hash = SHA256.HashData(Serialize(parts));
        hash[6] = (byte)((hash[6] & 0x0F) | 0x80);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// Each marker id is derived from the block, anchor kind, end (0 when there is none), indicator
    /// (Guid.Empty when there is none), type, distance and ramp. Identical uploads therefore
    /// collapse to one marker, and the result is sorted by id.
    /// </summary>
    private static ImmutableArray<OrganizationBlockStopGeometryMarker> AsMarkers(
        Guid blockId, IEnumerable<OrganizationBlockStopMarkerUpload> markers) =>
        ImmutableCollectionsMarshal.AsImmutableArray(markers.Select(row => new OrganizationBlockStopGeometryMarker(
                DerivedId("rcd.block-stop.marker.v1", blockId, row.AnchorKind, row.End ?? 0,
                    row.ParentIndicatorId ?? Guid.Empty, row.Type, row.DistanceMm, row.RampMm),
                row.Type, row.DistanceMm, row.RampMm))
            .DistinctBy(row => row.MarkerId).OrderBy(row => row.MarkerId).ToArray());

    private static ImmutableArray<OrganizationBlockStopPlacement> ReadPlacements(OrganizationLayoutDesign design)
    {
        // A design without this artifact has no placements, and that is not an error.
        if (!design.Artifacts.TryGetValue(PlacementArtifactPath, out var bytes)) return [];
        try
        {
            var document = RuntimeDefinitionJson.Parse(bytes.ToArray(), MaximumBytes);
            // Every object is passed to Exact with its listed property names before
            // deserialization, and array sizes are capped at MaximumBindings and MaximumMarkers.
            Exact(document, ["schemaVersion", "organizationId", "layoutId", "placements"]);
            var rows = document.GetProperty("placements");
            if (rows.ValueKind is not JsonValueKind.Array || rows.GetArrayLength() > MaximumBindings) throw Invalid("organization_stop_geometry_artifact_invalid");
            foreach (var row in rows.EnumerateArray())
            {
                Exact(row, ["bindingId", "blockId", "entryEnd", "entryBeforeBlockMm", "exitBeforeBlockMm", "referenceKind", "referenceId", "referenceBeforeBlockMm", "endOrder", "blockLengthMm", "expectedSourceSha256", "explicitlyReplacesSource", "markers", "definitionRevision", "operatorId", "recordedAtUtc"]);
                var order = row.GetProperty("endOrder");
                Exact(order, ["panelId", "end1", "end2"]);
                Exact(order.GetProperty("end1"), ["col", "row"]);
                Exact(order.GetProperty("end2"), ["col", "row"]);
                var markers = row.GetProperty("markers");
                if (markers.ValueKind is not JsonValueKind.Array || markers.GetArrayLength() > MaximumMarkers) throw Invalid("organization_stop_geometry_artifact_invalid");
                foreach (var marker in markers.EnumerateArray()) Exact(marker, ["markerId", "type", "distanceMm", "rampMm"]);
            }
            var parsed = JsonSerializer.Deserialize<StoredPlacements>(document, Json) ?? throw Invalid("organization_stop_geometry_artifact_invalid");
            // The stored organization and layout must match the design, so an artifact cannot be
            // read into another layout.
            if (parsed.SchemaVersion != 1 || parsed.OrganizationId != design.OrganizationId || parsed.LayoutId != design.LayoutId || parsed.Placements.IsDefault) throw Invalid("organization_stop_geometry_artifact_invalid");
            foreach (var placement in parsed.Placements) RequirePlacement(placement, design.DefinitionRevision);
            // Each row is checked before uniqueness is tested. Every parse or validation failure
            // leaves the method as an InvalidDataException with the same code.
            RequireUniquePlacements(parsed.Placements);
            return parsed.Placements;
        }
        catch (Exception failure) when (failure is JsonException or ArgumentException or InvalidOperationException or FormatException or OverflowException) { throw new InvalidDataException("organization_stop_geometry_artifact_invalid", failure); }
    }

    /// <summary>
    /// Reads the edge-plan artifact: no artifact gives no bindings. Each binding must carry a valid
    /// edit, a revision no later than the design's, a UTC time and the hash of its own fields.
    /// </summary>
    private static ImmutableArray<StoredBinding> ReadArtifact(OrganizationLayoutDesign design)
    {
        if (!design.Artifacts.TryGetValue(ArtifactPath, out var bytes)) return [];
        try
        {
            var document = RuntimeDefinitionJson.Parse(bytes.ToArray(), MaximumBytes);
            Exact(document, ["schemaVersion", "organizationId", "layoutId", "definitionRevision", "bindings"]);
            var parsed = JsonSerializer.Deserialize<StoredArtifact>(document, Json) ?? throw Invalid("organization_stop_geometry_artifact_invalid");
            if (parsed.SchemaVersion != 1 || parsed.OrganizationId != design.OrganizationId || parsed.LayoutId != design.LayoutId ||
                parsed.DefinitionRevision <= 0 || parsed.DefinitionRevision > design.DefinitionRevision || parsed.Bindings.IsDefault)
                throw Invalid("organization_stop_geometry_artifact_invalid");
            // Duplicate bindings are rejected before any single row is checked.
            RequireUniqueBindings(parsed.Bindings);
            foreach (var row in parsed.Bindings)
            {
                RequireEdit(row.Edit);
                if (row.DefinitionRevision <= 0 || row.DefinitionRevision > design.DefinitionRevision || row.OperatorId == Guid.Empty ||
                    row.RecordedAtUtc == DateTimeOffset.MinValue || row.RecordedAtUtc.Offset != TimeSpan.Zero ||
                    row.BindingSha256 != BindingHash(row.Edit, row.DefinitionRevision, row.OperatorId, row.RecordedAtUtc, row.Sources))
                    throw Invalid("organization_stop_geometry_artifact_invalid");
            }
            return parsed.Bindings;
        }
        catch (Exception failure) when (failure is JsonException or ArgumentException or InvalidOperationException or FormatException or OverflowException) { throw new InvalidDataException("organization_stop_geometry_artifact_invalid", failure); }
    }

    private static void RequirePlacement(OrganizationBlockStopPlacement? row, long designRevision)
    {
        // Rules: the entry end is 1 or 2, 0 ≤ exit < entry, and exit ≤ reference ≤ entry. A
        // block-entry reference has no id and sits exactly at the entry, while an indicator
        // reference needs a non-empty id. The end order needs a panel and two distinct ends. A
        // block length may be absent but, if given, must be positive.
        bool invalid = row is null || row.BindingId == Guid.Empty || row.BlockId == Guid.Empty
            || row.EntryEnd is not (1 or 2) || row.ExitBeforeBlockMm < 0 || row.EntryBeforeBlockMm <= row.ExitBeforeBlockMm
            || row.ReferenceBeforeBlockMm < row.ExitBeforeBlockMm || row.ReferenceBeforeBlockMm > row.EntryBeforeBlockMm
            || row.ReferenceKind is not ("block-entry" or "indicator")
            || (row.ReferenceKind == "block-entry" && (row.ReferenceId is not null || row.ReferenceBeforeBlockMm != row.EntryBeforeBlockMm))
            || (row.ReferenceKind == "indicator" && (row.ReferenceId is not { } indicator || indicator == Guid.Empty))
            || row.EndOrder is null || row.EndOrder.PanelId == Guid.Empty || row.EndOrder.End1 is null || row.EndOrder.End2 is null || row.EndOrder.End1 == row.EndOrder.End2
            || row.BlockLengthMm is <= 0 || !Digest(row.ExpectedSourceSha256) || row.Markers.IsDefaultOrEmpty || row.Markers.Length > MaximumMarkers
            || row.Markers.Any(marker => marker is null || marker.MarkerId == Guid.Empty
                || marker.Type is not ("stop" or "brake") || marker.DistanceMm < 0 || marker.RampMm < 0
                || marker.DistanceMm + marker.RampMm > row.ReferenceBeforeBlockMm - row.ExitBeforeBlockMm)
            || row.Markers.Select(marker => marker.MarkerId).Distinct().Count() != row.Markers.Length
            || row.DefinitionRevision <= 0 || row.DefinitionRevision > designRevision || row.OperatorId == Guid.Empty
            || row.RecordedAtUtc == DateTimeOffset.MinValue || row.RecordedAtUtc.Offset != TimeSpan.Zero;
        if (invalid) throw Invalid("organization_stop_geometry_artifact_invalid");
    }

    private static void RequireUniquePlacements(IReadOnlyCollection<OrganizationBlockStopPlacement> rows)
    {
        // At most MaximumBindings rows, each binding id used once, and at most one placement per
        // block end.
        if (rows.Count > MaximumBindings || rows.Select(row => row.BindingId).Distinct().Count() != rows.Count
            || rows.Select(row => (row.BlockId, row.EntryEnd)).Distinct().Count() != rows.Count)
            throw Invalid("organization_stop_geometry_binding_limit_or_duplicate");
    }

    private static ImmutableArray<byte> WritePlacements(OrganizationLayoutDesign design, IEnumerable<OrganizationBlockStopPlacement> rows)
    {
        // Sorting by block and then by entry end makes the bytes the same for the same set,
        // whatever order the rows came in.
        var ordered = rows.OrderBy(row => row.BlockId).ThenBy(row => row.EntryEnd).ToImmutableArray();
        RequireUniquePlacements(ordered);
        var bytes = Serialize(new StoredPlacements(1, design.OrganizationId, design.LayoutId, ordered));
        if (bytes.Length > MaximumBytes) throw Invalid("organization_stop_geometry_artifact_limit");
        return bytes.ToImmutableArray();
    }

    private static ImmutableArray<byte> WriteEdgePlans(OrganizationLayoutDesign design, ImmutableArray<StoredBinding> rows, long revision)
    {
        RequireUniqueBindings(rows);
        // The given revision becomes the artifact's definitionRevision, and rows are written
        // sorted by binding id.
        var bytes = Serialize(new StoredArtifact(1, design.OrganizationId, design.LayoutId, revision, rows.OrderBy(row => row.Edit.BindingId).ToImmutableArray()));
        if (bytes.Length > MaximumBytes) throw Invalid("organization_stop_geometry_artifact_limit");
        return bytes.ToImmutableArray();
    }

    internal static OrganizationLayoutDesign Carry(OrganizationLayoutDesign prior, OrganizationLayoutDesign next)
    {
        ArgumentNullException.ThrowIfNull(prior);
        ArgumentNullException.ThrowIfNull(next);
        // An artifact already present in next is never overwritten, and a prior design with
        // neither artifact has nothing to carry.
        if (next.Artifacts.ContainsKey(ArtifactPath) || next.Artifacts.ContainsKey(PlacementArtifactPath)) return next;
        if (!prior.Artifacts.ContainsKey(ArtifactPath) && !prior.Artifacts.ContainsKey(PlacementArtifactPath)) return next;
        var catalog = Read(prior, null);
        // These bindings now live in the placement artifact, so they are removed from the carried
        // edge plans.
        var converted = catalog.Placements.Where(row => row.FromEdgePlan).Select(row => row.Placement.BindingId).ToHashSet();
        var artifacts = next.Artifacts;
        if (!catalog.Placements.IsEmpty) artifacts = artifacts.SetItem(PlacementArtifactPath, WritePlacements(next, catalog.Placements.Select(row => row.Placement)));
        if (prior.Artifacts.TryGetValue(ArtifactPath, out var priorBytes))
        {
            // With nothing converted, the prior edge-plan bytes are copied unchanged.
            if (converted.Count == 0) artifacts = artifacts.SetItem(ArtifactPath, priorBytes);
            else
            {
                var edgeRows = ReadArtifact(prior).Where(row => !converted.Contains(row.Edit.BindingId)).ToImmutableArray();
                // When every binding was converted, the edge-plan artifact is dropped. Otherwise
                // the rewritten artifact takes the highest revision among its remaining rows.
                if (!edgeRows.IsEmpty) artifacts = artifacts.SetItem(ArtifactPath, WriteEdgePlans(next, edgeRows, edgeRows.Max(row => row.DefinitionRevision)));
            }
        }
        // Only Artifacts changes; every other field of next is kept.
        return next with { Artifacts = artifacts };
    }
}
