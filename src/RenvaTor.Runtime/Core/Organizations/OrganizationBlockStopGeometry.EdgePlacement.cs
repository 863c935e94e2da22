/*
 * Checks manual stop and brake marker edits for organization blocks, decides whether a saved edge
 * binding or block-end placement still fits the current layout, and converts distances measured
 * back from a block end into offsets along a layout edge. Staleness checks and placement report
 * string reason codes, with null meaning usable, while malformed edits throw InvalidDataException.
 * EdgeEnds links each layout edge touching a block to one numbered block end. EntryEnd,
 * ArrivalEdge, EdgesWithEnds, PlaceFromBlockEnd and PlacementReason all build on that mapping.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationBlockStopGeometry
{
    /// <summary>
    /// Builds the stop plan for one direction of one edge from the block's bindings that are not
    /// tied to an entry end. A null result means nothing applies. A plan carrying only a reason
    /// code means the block needs geometry but no usable binding was found.
    /// </summary>
    private static OrganizationBlockStopPlan? ResolveEdgePlan(
        OrganizationBlockStopGeometryCatalog catalog,
        OrganizationBlockStopGeometryBlock block,
        Guid edgeId,
        bool alongEdge,
        int? otherEndsOnly)
    {
        var bindings = catalog.Bindings.Where(
            row => row.Edit.BlockId == block.BlockId && row.Edit.EntryEnd is null).ToArray();
        // A binding's direction follows from its offsets: exit past entry means it runs along the
        // edge. SingleOrDefault throws if two bindings match the same edge and direction.
        var row = bindings.SingleOrDefault(
            candidate => candidate.Edit.EdgeId == edgeId &&
                (candidate.Edit.ExitOffsetMm > candidate.Edit.EntryOffsetMm)
                == alongEdge);
        if (row is null)
        {
            // With no match, the edge is reported unresolved when the block has other edge
            // bindings, or when it has source markers and otherEndsOnly is null; otherwise no plan
            // is needed.
            return bindings.Length > 0 ||
                (block.HasSourceMarkers && otherEndsOnly is null)
                ? new OrganizationBlockStopPlan(
                    "simulation_schedule_stop_geometry_unresolved")
                : null;
        }
        if (row.Reason is { } reason)
        {
            return new OrganizationBlockStopPlan(reason);
        }
        var edit = row.Edit;
        var direction = alongEdge ? 1.0 : -1.0;
        // The target is where the earliest marker takes full effect, the smallest distance plus
        // ramp. Example: reference 1000 along the edge with markers (200, ramp 50) and (300, ramp
        // 0) gives min(250, 300) = 250 and target 1250. The ramp start uses the nearest ramped
        // marker's distance, 200, giving 1200. Against the edge the same markers give 750 and 800.
        var affectedOffsets = edit.Markers.Min(
            marker => marker.DistanceMm + marker.RampMm);
        var ramps = edit.Markers.Where(marker => marker.RampMm > 0)
            .Select(marker => marker.DistanceMm).ToArray();
        return new OrganizationBlockStopPlan(
            Target: new OrganizationBlockStopGeometryTarget(
                edit.BindingId,
                row.BindingSha256,
                edit.ExpectedSourceSha256,
                edit.BlockId,
                edit.EdgeId,
                alongEdge,
                edit.EntryOffsetMm,
                edit.ExitOffsetMm,
                edit.ReferenceOffsetMm,
                edit.ReferenceOffsetMm + direction * affectedOffsets,
                ramps.Length == 0
                    ? null
                    : edit.ReferenceOffsetMm + direction *
                        ramps.Min(),
                edit.Markers));
    }
    // A manual list may move the remembered binding or add imported law, but it
    // must keep every remembered source number. Otherwise ordinary edit would
    // silently erase a law the point has never executed.
    private static string? CurrentReason(
        OrganizationBlockStopGeometryEdit edit,
        OrganizationBlockStopGeometryBlock block)
    {
        // Checks run in a fixed order and the first failing one names the reason, so an inventory
        // limit on the block outranks every edit-level problem.
        if (block.SourceReason == InventoryLimit)
        {
            return block.SourceReason;
        }
        // When every source already holds the manual markers, a changed source hash and the
        // replacement confirmation below are both waived.
        var website = WebsiteHoldsMarkers(edit, block);
        if (!website && edit.ExpectedSourceSha256 != block.SourceSha256)
        {
            return
                "organization_stop_geometry_source_changed";
        }
        // The block edge is matched by id and by the direction derived from the offsets, and its
        // end nodes must still be the ones stored in the edit.
        var along = edit.ExitOffsetMm > edit.EntryOffsetMm;
        var edge = block.Edges.SingleOrDefault(
            row => row.EdgeId == edit.EdgeId && row.AlongEdge == along);
        if (edge is null || edge.SourceNodeId != edit.SourceNodeId ||
            edge.TargetNodeId != edit.TargetNodeId)
        {
            return "organization_stop_geometry_edge_changed";
        }
        // A zero length means the edge is unmeasured, which is reported apart from a length that
        // differs from the one the edit was made against.
        if (edge.LengthMm == 0)
        {
            return
                "organization_stop_geometry_measurement_required";
        }
        if (edge.LengthMm != edit.EdgeLengthMm)
        {
            return
                "organization_stop_geometry_length_changed";
        }
        // Overriding markers that came from the source requires the edit to say so explicitly.
        if (!website && block.HasSourceMarkers &&
            !edit.ExplicitlyReplacesSource)
        {
            return
                "organization_stop_geometry_confirmation_required";
        }
        // Only indicator references must exist in the block; block-entry references are tied to
        // the entry offset instead.
        if (edit.ReferenceKind == "indicator" &&
            !block.References.Any(row => row.ReferenceId ==
                edit.ReferenceId))
        {
            return
                "organization_stop_geometry_reference_unresolved";
        }
        return null;
    }

    /// <summary>
    /// True only when at least one source carries markers and every such source contains each
    /// manual marker, compared by type, anchor, distance and ramp. The manual list may be a subset
    /// of a source's markers, but a source whose filtered list is empty fails, because the edit's
    /// list is non-empty.
    /// </summary>
    internal static bool WebsiteHoldsMarkers(
        OrganizationBlockStopGeometryEdit edit,
        OrganizationBlockStopGeometryBlock block)
    {
        // The anchor is either the indicator id or the block entry end; any other kind, or a
        // missing id or end, leaves both parts null and the check fails.
        var anchor = edit.ReferenceKind switch
        {
            "indicator" when edit.ReferenceId is { } id => (id, (int?)null),
            "block-entry" when edit.EntryEnd is { } end => ((Guid?)null, end),
            _ => ((Guid?)null, (int?)null),
        };
        if (anchor.Item1 is null && anchor.Item2 is null || block.SourceConflict ||
            !block.HasSourceMarkers || block.Sources.IsDefaultOrEmpty ||
            edit.Markers.IsDefaultOrEmpty)
        {
            return false;
        }
        var manual = edit.Markers.Select(
            row => (row.Type, anchor.Item1, anchor.Item2, row.DistanceMm,
                row.RampMm)).ToArray();
        var matched = false;
        foreach (var source in block.Sources.Where(
            row => !row.Markers.IsDefaultOrEmpty))
        {
            // Only stop and brake markers are compared; imported markers are skipped when they
            // carry a reason or belong to a travel end other than the edit's entry end.
            var expected = source.Markers.Where(row =>
                (row.Type == "stop" || row.Type == "brake") && !(row.Imported &&
                    (row.Reason is not null || row.TravelEnd != edit.EntryEnd)))
                .ToArray();
            // Every remaining marker must be complete: no reason, an indicator or end anchor, and
            // both distance and ramp present. A single incomplete marker makes the whole check
            // false.
            if (expected.Any(row => !(row.Reason is null &&
                (row.ParentIndicatorId is not null ||
                    row.AnchorEnd is not null) &&
                row.DistanceMm is not null && row.RampMm is not null)))
            {
                return false;
            }
            // A marker anchored to a block end drops its parent indicator, so it compares equal to
            // a manual block-entry marker, whose anchor id is null.
            var uploaded = expected.Select(
                row => (
                    row.Type,
                    row.AnchorEnd is null ? row.ParentIndicatorId : (Guid?)null,
                    row.AnchorEnd,
                    row.DistanceMm!.Value,
                    row.RampMm!.Value)).ToHashSet();
            if (!manual.All(uploaded.Contains))
            {
                return false;
            }
            matched = true;
        }
        return matched;
    }

    /// <summary>
    /// Rejects a malformed edit with InvalidDataException. Offsets must lie within [0,
    /// EdgeLengthMm] and differ, and the expected hash must be 64 lowercase hex characters. Markers
    /// must be present, no more than MaximumMarkers, typed stop or brake, non-negative and unique
    /// by id. EntryEnd must be null, 1 or 2.
    /// </summary>
    private static void RequireEdit(OrganizationBlockStopGeometryEdit edit)
    {
        if (edit.BindingId == Guid.Empty || edit.BlockId == Guid.Empty ||
            edit.EdgeId == Guid.Empty ||
            edit.SourceNodeId == Guid.Empty || edit.TargetNodeId == Guid.Empty ||
            edit.SourceNodeId == edit.TargetNodeId ||
            edit.EdgeLengthMm <= 0 || edit.EntryOffsetMm < 0 ||
            edit.ExitOffsetMm < 0 ||
            edit.EntryOffsetMm > edit.EdgeLengthMm ||
            edit.ExitOffsetMm > edit.EdgeLengthMm ||
            edit.EntryOffsetMm == edit.ExitOffsetMm || !Digest(edit.ExpectedSourceSha256) ||
            edit.Markers.IsDefaultOrEmpty || edit.Markers.Length > MaximumMarkers ||
            edit.Markers.Any(row => row is null || row.MarkerId == Guid.Empty ||
                row.Type is not ("stop" or "brake") || row.DistanceMm < 0 ||
                row.RampMm < 0) ||
            edit.Markers.Select(row => row.MarkerId).Distinct().Count() !=
                edit.Markers.Length ||
            edit.EntryEnd is not (null or 1 or 2))
        {
            throw Invalid("organization_stop_geometry_edit_invalid");
        }
        var entry = Math.Min(edit.EntryOffsetMm, edit.ExitOffsetMm);
        var exit = Math.Max(edit.EntryOffsetMm, edit.ExitOffsetMm);
        // The reference must lie inside the sorted interval. A block-entry reference carries no id
        // and sits exactly at the entry offset, an indicator reference needs a non-empty id, and
        // any other kind is rejected.
        if (edit.ReferenceOffsetMm < entry ||
            edit.ReferenceOffsetMm > exit ||
            ((edit.ReferenceKind == "block-entry" &&
                (edit.ReferenceId is not null ||
                    edit.ReferenceOffsetMm != edit.EntryOffsetMm)) ||
                (edit.ReferenceKind == "indicator" &&
                    (edit.ReferenceId is null || edit.ReferenceId == Guid.Empty)) ||
                (edit.ReferenceKind is not ("block-entry" or "indicator"))))
        {
            throw Invalid("organization_stop_geometry_reference_invalid");
        }
        // Each marker's effective point must stay inside the interval. Example: entry 100, exit
        // 900, reference 100, and a marker with distance 700 and ramp 150 gives 100 + 850 = 950,
        // past 900, so the edit is rejected. Reversed, with entry 900 and exit 100, it lands at
        // 900 - 850 = 50 and is rejected too.
        var direction = edit.ExitOffsetMm > edit.EntryOffsetMm ? 1.0 : -1.0;
        foreach (var marker in edit.Markers)
        {
            var affected = marker.DistanceMm + marker.RampMm;
            var target = edit.ReferenceOffsetMm + direction * affected;
            if (affected > int.MaxValue || target < entry || target > exit)
            {
                throw Invalid(
                    "organization_stop_geometry_target_outside_interval");
            }
        }
    }

    private static byte[] Serialize<T>(T value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, Json);
    /// <summary>
    /// Produces lowercase hex, the same 64-character form that Digest accepts.
    /// </summary>
    private static string Hash(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    private static bool Digest(string text) =>
        text is { Length: 64 } && text.All(c => char.IsAsciiDigit(c) ||
            c is >= 'a' and <= 'f');
    /// <summary>
    /// Null becomes empty, and the text is cut to at most limit UTF-16 units. A trailing high
    /// surrogate is dropped so no half pair remains, and control characters become spaces.
    /// </summary>
    private static string Label(string? value, int limit = 240)
    {
        value ??= "";
        var count = Math.Min(limit, value.Length);
        if (count > 0 && char.IsHighSurrogate(value[count - 1]))
        {
            count--;
        }
        return new string(value.Take(count).Select(
            c => char.IsControl(c) ? ' ' : c).ToArray());
    }

    private static InvalidDataException Invalid(string reason) => new(reason);

    /// <summary>
    /// The allowed difference grows with the saved length, rounded up, but never falls below the
    /// fixed floor in BlockLengthTolerance.
    /// </summary>
    internal static double BlockLengthToleranceMm(double savedLengthMm) =>
        Math.Max(BlockLengthTolerance.Item1,
            Math.Ceiling(savedLengthMm * BlockLengthTolerance.Item2));

    /// <summary>
    /// Yields null when the catalog has no layout or the edge has no unambiguous end.
    /// </summary>
    internal static int? EntryEnd(
        OrganizationBlockStopGeometryCatalog catalog,
        Guid blockId,
        Guid edgeId) => catalog.Layout is { } layout
        ? EntryEnd(layout, blockId, edgeId)
        : null;

    private static int? EntryEnd(
        LayoutRuntimeDefinition layout,
        Guid blockId,
        Guid edgeId) => EdgeEnds(layout, blockId).TryGetValue(edgeId, out var end)
            ? end : null;

    /// <summary>
    /// Maps each edge touching the block to the block end it arrives at. The map stays empty when
    /// the block's ends are unordered, and edges looping from the block back to itself are ignored.
    /// </summary>
    private static Dictionary<Guid, int> EdgeEnds(
        LayoutRuntimeDefinition layout,
        Guid blockId)
    {
        var ends = new Dictionary<Guid, int>();
        var ordering = BlockEndOrders.For(layout, blockId);
        if (!ordering.IsOrdered)
        {
            return ends;
        }
        var values = BlockEndDirections.Incident(layout, blockId)
            .Where(edge => edge.SourceNodeId != blockId ||
                edge.TargetNodeId != blockId)
            .Select(edge => (
                edge.Id,
                End: ordering.EndOf(new BlockEndTrack(
                    edge.Id,
                    edge.SourceNodeId == blockId
                        ? edge.TargetNodeId : edge.SourceNodeId))))
            .ToArray();
        foreach (var value in values)
        {
            // An end reached by more than one edge is dropped for all of them. Example: if two
            // edges resolve to end 1 and a third to end 2, only the third is kept.
            if (value.End is { } end && values.Count(other => other.End == end) == 1)
            {
                ends[value.Id] = end;
            }
        }
        return ends;
    }

    /// <summary>
    /// Returns the block edge arriving at the given end, with End filled in; zero or several
    /// matching block edges give null.
    /// </summary>
    private static OrganizationBlockStopGeometryEdge? ArrivalEdge(
        LayoutRuntimeDefinition layout,
        OrganizationBlockStopGeometryBlock block,
        int end)
    {
        var ends = EdgeEnds(layout, block.BlockId);
        var candidates = block.Edges
            .Where(edge => ends.TryGetValue(edge.EdgeId, out var value) &&
                value == end)
            .ToArray();
        return candidates is [{ } edge]
            ? edge with { End = end }
            : null;
    }

    /// <summary>
    /// Turns a distance measured back from a block end into an edge id, a direction and an offset
    /// along that edge, or returns null with a reason code. The saved placement for that end is
    /// used when one exists; otherwise a default placement is computed.
    /// </summary>
    internal static (Guid EdgeId, bool AlongEdge, double DistanceMm)? PlaceFromBlockEnd(
        OrganizationBlockStopGeometryCatalog catalog,
        Guid blockId,
        int end,
        double distanceMm,
        out string? reason)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        reason = null;
        if (catalog.Layout is not { } layout ||
            catalog.Blocks.SingleOrDefault(row =>
                row.BlockId == blockId) is not { } block)
        {
            reason = "organization_stop_geometry_block_unknown";
            return null;
        }
        if (ArrivalEdge(layout, block, end) is not { } edge)
        {
            reason = BlockUnordered;
            return null;
        }
        var known = catalog.Placements.SingleOrDefault(row =>
            row.Placement.BlockId == blockId && row.Placement.EntryEnd == end);
        if (known?.Reason is { } knownReason)
        {
            reason = knownReason;
            return null;
        }
        var fit = known is null
            ? DefaultPlacement(layout, blockId, edge, out reason)
            : Fit(known.Placement, edge.LengthMm);
        // Fit reports failure only as null, so length_changed is supplied unless DefaultPlacement
        // already set a reason.
        if (fit is not (var entry, var exit, var reference))
        {
            reason ??= "organization_stop_geometry_length_changed";
            return null;
        }
        // Distances count back from the block end, so the stop lies distanceMm before the entry
        // point and must not pass the exit point.
        var stop = entry - distanceMm;
        if (stop < exit)
        {
            reason = "organization_stop_geometry_target_outside_interval";
            return null;
        }
        // Along the edge the block end is at the edge's far end, so the offset is length minus the
        // distance. Example: length 5000, entry 4000, exit 500 and distance 1000 give stop 3000,
        // which is offset 2000 along the edge or 3000 against it.
        return (edge.EdgeId, edge.AlongEdge,
            edge.AlongEdge ? edge.LengthMm - stop : stop);
    }

    /// <summary>
    /// Without a layout the edges come back unchanged. Otherwise each edge with an unambiguous end
    /// is copied with End set, and the rest are kept as they are.
    /// </summary>
    internal static ImmutableArray<OrganizationBlockStopGeometryEdge> EdgesWithEnds(
        OrganizationBlockStopGeometryCatalog catalog,
        OrganizationBlockStopGeometryBlock block)
    {
        if (catalog.Layout is not { } layout)
        {
            return block.Edges;
        }
        var ends = EdgeEnds(layout, block.BlockId);
        return block.Edges.Select(edge =>
            ends.TryGetValue(edge.EdgeId, out var end)
                ? edge with { End = end } : edge).ToArray()
            .ToImmutableArray();
    }

    private static double? BlockLength(
        LayoutRuntimeDefinition layout,
        Guid blockId)
    {
        if (NativePhysicalBlockGeometry.BlockLengthMm(layout, blockId) is not
            { } value || double.IsFinite(value) is false || value <= 0)
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// A saved length holds when the current one is within tolerance of it. A placement saved
    /// without a length holds only while the block still has none.
    /// </summary>
    private static bool LengthHolds(
        double? saved,
        double? current) => saved is { } length
        ? current is { } value &&
            Math.Abs(value - length) <= BlockLengthToleranceMm(length)
        : current is null;

    /// <summary>
    /// Says why a saved block-end placement no longer applies, or returns null if it still does.
    /// The first failure wins, in this order: block gone, inventory limit, end order or length
    /// changed, arrival edge lost, edge unmeasured, no fit, then for indicator references a missing
    /// indicator or changed source.
    /// </summary>
    private static string? PlacementReason(
        LayoutRuntimeDefinition layout,
        IReadOnlyDictionary<Guid, OrganizationBlockStopGeometryBlock> blocks,
        IReadOnlyDictionary<Guid, ImmutableArray<OrganizationBlockStopMarkerUpload>> pending,
        OrganizationBlockStopPlacement placement)
    {
        if (!blocks.TryGetValue(placement.BlockId, out var block))
        {
            return BlockChanged;
        }
        if (block.SourceReason == InventoryLimit)
        {
            return InventoryLimit;
        }
        if (OrganizationBlockStopEndOrder.From(
                BlockEndOrders.For(layout, placement.BlockId)) !=
                placement.EndOrder ||
            LengthHolds(placement.BlockLengthMm,
                BlockLength(layout, placement.BlockId)) is false)
        {
            return BlockChanged;
        }
        if (ArrivalEdge(layout, block, placement.EntryEnd) is not { } edge)
        {
            return BlockChanged;
        }
        if (edge.LengthMm <= 0)
        {
            return "organization_stop_geometry_measurement_required";
        }
        if (Fit(placement, edge.LengthMm) is null)
        {
            return "organization_stop_geometry_length_changed";
        }
        // Block-entry placements skip both checks below. An indicator placement keeps a changed
        // source hash only when SensorMarkersHeld returns true.
        if (placement.ReferenceKind == "indicator")
        {
            if (block.References.All(row => row.ReferenceId !=
                    placement.ReferenceId))
            {
                return "organization_stop_geometry_reference_unresolved";
            }
            if (placement.ExpectedSourceSha256 != block.SourceSha256 &&
                !SensorMarkersHeld(placement, block, pending))
            {
                return "organization_stop_geometry_source_changed";
            }
        }
        return null;
    }

    /// <summary>
    /// Fits a saved placement onto an edge of lengthMm, returning entry, exit and reference
    /// distances from the block end, or null. An entry beyond the edge is clamped to the edge
    /// length if the overshoot is within tolerance. In that case only, a reference beyond the edge
    /// is clamped the same way.
    /// </summary>
    private static (double Entry, double Exit, double Reference)? Fit(
        OrganizationBlockStopPlacement placement,
        double lengthMm)
    {
        // Tolerance is based on the saved block length, or on the entry distance when no block
        // length was saved.
        var tolerance = BlockLengthToleranceMm(
            placement.BlockLengthMm ?? placement.EntryBeforeBlockMm);
        var entry = placement.EntryBeforeBlockMm;
        var reference = placement.ReferenceBeforeBlockMm;
        if (entry > lengthMm)
        {
            if (entry - lengthMm > tolerance)
            {
                return null;
            }
            if (reference > lengthMm)
            {
                if (reference - lengthMm > tolerance)
                {
                    return null;
                }
                reference = lengthMm;
            }
            entry = lengthMm;
        }
        // Entry must still lie strictly beyond the exit after clamping. Example: with a tolerance
        // of 20 and an edge of 5000, entry 5010 clamps to 5000 and fits with exit 500, while entry
        // 5030 gives null.
        return entry > placement.ExitBeforeBlockMm
            ? (entry, placement.ExitBeforeBlockMm, reference) : null;
    }
}
