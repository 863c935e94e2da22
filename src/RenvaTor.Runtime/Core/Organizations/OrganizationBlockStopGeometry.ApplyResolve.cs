/*
 * Applies batches of operator stop-geometry edits to an organization layout design, and resolves
 * stop plans for one block and approach edge from the catalog that Read builds. Apply checks the
 * batch against the design's current definition revision. It splits the edits into placements at a
 * block end derived from the layout and stored bindings without an end, then rewrites both
 * artifacts under the next revision and re-reads the result. Resolve chooses between a recorded or
 * default block-end placement and the ResolveEdgePlan fallback. ResolveMarkers and EventMarkers
 * sort imported source markers into usable event markers or listed markers that carry a reason.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationBlockStopGeometry
{
    /// <summary>
    /// Returns the input design with false when every edit already matches what is stored,
    /// otherwise a design whose DefinitionRevision is one higher, with true. Callers must pass the
    /// revision they read, and a stale or non-positive value throws before any edit is examined.
    /// </summary>
    internal static OrganizationBlockStopGeometryUpdate Apply(
        OrganizationLayoutDesign design,
        long expectedDefinitionRevision,
        IReadOnlyList<OrganizationBlockStopGeometryEdit> edits,
        Guid operatorId,
        DateTimeOffset recordedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(edits);
        if (expectedDefinitionRevision <= 0
            || expectedDefinitionRevision != design.DefinitionRevision)
        {
            throw Invalid("organization_definition_revision_conflict");
        }
        // The timestamp must carry a zero offset, so a value recorded at +02:00 is rejected even
        // when it names the same instant.
        if (operatorId == Guid.Empty
            || recordedAtUtc == DateTimeOffset.MinValue
            || recordedAtUtc.Offset != TimeSpan.Zero)
        {
            throw Invalid("organization_stop_geometry_operator_invalid");
        }
        if (edits.Count is < 1 or > 128)
        {
            throw Invalid("organization_stop_geometry_batch_limit");
        }

        // BindingIds must be unique within the batch, so a single update can never hold two
        // competing edits for one binding.
        var submitted = edits.ToImmutableArray();
        if (submitted.Length > 128
            || submitted.Any(row => row is null)
            || submitted.Select(row => row.BindingId).Distinct().Count() != submitted.Length)
        {
            throw Invalid("organization_stop_geometry_edit_invalid");
        }
        // The catalog reflects the design before this batch. ToDictionary throws on a repeated
        // key, so these lookups rely on Read giving at most one row per block and binding.
        var catalog = Read(design, null);
        var blocks = catalog.Blocks.ToDictionary(row => row.BlockId);
        var layout = catalog.Layout;
        var bindings = catalog.Bindings.ToDictionary(row => row.Edit.BindingId);
        var placements = catalog.Placements.ToDictionary(row => row.Placement.BindingId);
        var saved = new List<OrganizationBlockStopGeometryEdit>();
        var migrated = new List<(OrganizationBlockStopGeometryEdit Edit, int End)>();
        foreach (var row in submitted)
        {
            RequireEdit(row);
            // Markers are sorted by MarkerId so the byte comparison with the stored edit below
            // does not depend on the order the client sent them in.
            var orderedMarkers = row with
            {
                Markers = row.Markers
                .OrderBy(marker => marker.MarkerId).ToImmutableArray(),
            };
            if (!blocks.TryGetValue(orderedMarkers.BlockId, out var block))
            {
                throw Invalid("organization_stop_geometry_block_unknown");
            }
            // The entry end always comes from the layout, and a client-supplied EntryEnd only
            // guards it. For example, if the client sends 1 and the layout derives 2, the block
            // has changed and the edit throws BlockChanged; if the client sends null, the derived
            // value is used.
            var derivedEnd = EntryEnd(layout, block.BlockId, orderedMarkers.EdgeId);
            if (orderedMarkers.EntryEnd is { } expectedEnd
                && expectedEnd != derivedEnd)
            {
                throw Invalid(BlockChanged);
            }
            orderedMarkers = orderedMarkers with { EntryEnd = derivedEnd };
            if (CurrentReason(orderedMarkers, block) is { } currentReason)
            {
                throw Invalid(currentReason);
            }
            // With a derived end the edit becomes a placement. It is skipped only when a placement
            // with no reason already exists for this binding, was not produced from an edge plan,
            // and the stored edit serializes to the same bytes.
            if (derivedEnd is { } migratedEnd)
            {
                if (!(placements.TryGetValue(orderedMarkers.BindingId, out var generated)
                    && !generated.FromEdgePlan
                    && generated.Reason is null
                    && bindings.TryGetValue(orderedMarkers.BindingId, out var existing)
                    && Serialize(orderedMarkers).AsSpan().SequenceEqual(Serialize(existing.Edit))))
                {
                    migrated.Add((orderedMarkers, migratedEnd));
                }
            }
            else
            {
                // Without a derived end the edit stays a stored binding. An identical binding with
                // no entry end and no reason is a no-op, so resubmitting unchanged edits does not
                // raise the revision.
                if (bindings.TryGetValue(orderedMarkers.BindingId, out var preserved)
                    && preserved.Edit.EntryEnd is null
                    && Serialize(orderedMarkers).AsSpan()
                        .SequenceEqual(Serialize(preserved.Edit))
                    && preserved.Reason is null)
                {
                    continue;
                }
                saved.Add(orderedMarkers);
            }
        }
        // An all-no-op batch returns before the revision check below, so it succeeds even at
        // long.MaxValue.
        if (saved.Count == 0 && migrated.Count == 0)
        {
            return new OrganizationBlockStopGeometryUpdate(false, design);
        }
        if (design.DefinitionRevision == long.MaxValue)
        {
            throw Invalid("organization_definition_revision_conflict");
        }
        var revision = design.DefinitionRevision + 1;
        var file = design.Artifacts;

        // These are the raw artifact rows, edited in place and written back below, while catalog
        // still describes the old design.
        var records = ReadArtifact(design).ToDictionary(row => row.Edit.BindingId);
        var placementRows = ReadPlacements(design).ToDictionary(row => row.BindingId);
        // A migrated binding takes over its block end. Its stored record is dropped, and any other
        // placement at the same block and end is removed, as are the records behind edge-plan
        // placements there. A later edit in the batch for the same end therefore displaces an
        // earlier one.
        foreach (var row in migrated)
        {
            records.Remove(row.Edit.BindingId);
            var displaced = placementRows.Values.Where(placement =>
                    placement.BlockId == row.Edit.BlockId
                    && placement.EntryEnd == row.End
                    && placement.BindingId != row.Edit.BindingId)
                .ToArray();
            foreach (var placement in displaced)
            {
                placementRows.Remove(placement.BindingId);
            }
            var generated = catalog.Placements.Where(placement =>
                    placement.FromEdgePlan
                    && placement.Placement.BlockId == row.Edit.BlockId
                    && placement.Placement.EntryEnd == row.End
                    && placement.Placement.BindingId != row.Edit.BindingId)
                .ToArray();
            foreach (var placement in generated)
            {
                records.Remove(placement.Placement.BindingId);
            }
            // The new placement is stamped with the new revision, the operator, and the block's
            // current end order and length.
            placementRows[row.Edit.BindingId] = ToPlacement(
                row.Edit,
                row.End,
                OrganizationBlockStopEndOrder.From(
                    BlockEndOrders.For(layout, row.Edit.BlockId)),
                BlockLength(layout, row.Edit.BlockId),
                revision,
                operatorId,
                recordedAtUtc);
        }
        // The placement artifact needs rewriting if anything migrated, or if a saved edit removed
        // an existing placement; Remove returns true only when the binding had one.
        var recalibratedBefore = migrated.Count > 0;
        foreach (var row in saved)
        {
            recalibratedBefore |= placementRows.Remove(row.BindingId);
            var blockSources = blocks[row.BlockId].Sources;
            records[row.BindingId] = new StoredBinding(
                row,
                revision,
                operatorId,
                recordedAtUtc,
                BindingHash(row, revision, operatorId, recordedAtUtc, blockSources),
                blockSources);
        }
        if (recalibratedBefore)
        {
            // The per-block binding cap is checked only when placements actually changed.
            if (placementRows.Values.GroupBy(row => row.BlockId)
                .Any(group => group.Count() > MaximumBindingsPerBlock))
            {
                throw Invalid("organization_stop_geometry_binding_limit_or_duplicate");
            }
            // An empty placement set removes the artifact instead of writing an empty one.
            file = placementRows.Count == 0
                ? file.Remove(PlacementArtifactPath)
                : file.SetItem(
                    PlacementArtifactPath,
                    WritePlacements(design, placementRows.Values));
        }
        // && binds tighter than ||. Records are written for any saved edit, or when migrations
        // removed rows from a record artifact that already existed. Migrations alone never create
        // that artifact.
        var writeRecords = saved.Count > 0
            || migrated.Count > 0 && design.Artifacts.ContainsKey(ArtifactPath);
        if (writeRecords)
        {
            file = records.Count == 0
                ? file.Remove(ArtifactPath)
                : file.SetItem(
                    ArtifactPath,
                    WriteEdgePlans(design, records.Values.ToImmutableArray(), revision));
        }
        var updatedDesign = design with { DefinitionRevision = revision, Artifacts = file };
        // The result is discarded. The new design goes through the same Read parsing as the input
        // before it is returned.
        Read(updatedDesign, null);
        return new OrganizationBlockStopGeometryUpdate(true, updatedDesign);
    }

    /// <summary>
    /// Returns null when the block has no source markers, pending markers, placements or bindings.
    /// Otherwise it returns either a plan carrying a reason or a target built by Target or
    /// ResolveEdgePlan.
    /// </summary>
    internal static OrganizationBlockStopPlan? Resolve(
        OrganizationBlockStopGeometryCatalog catalog,
        Guid blockId,
        Guid edgeId,
        bool alongEdge)
    {
        var block = catalog.Blocks.SingleOrDefault(row => row.BlockId == blockId);
        if (block is null)
        {
            return new OrganizationBlockStopPlan(
                "organization_stop_geometry_block_unknown",
                null);
        }
        // A block with none of the four kinds of stop data gives null, not a reason, so callers
        // can tell "nothing configured" apart from "configured but unusable".
        if (!block.HasSourceMarkers
            && !catalog.PendingMarkers.ContainsKey(blockId)
            && catalog.Placements.All(row => row.Placement.BlockId != blockId)
            && catalog.Bindings.All(row => row.Edit.BlockId != blockId))
        {
            return null;
        }
        var edge = block.Edges.SingleOrDefault(row =>
            row.EdgeId == edgeId && row.AlongEdge == alongEdge);
        var layout = catalog.Layout;
        if (edge is null || layout is null)
        {
            return ResolveEdgePlan(catalog, block, edgeId, alongEdge, null);
        }
        // Without an edge match, a layout or a derivable entry end, resolution falls through to
        // the edge plan with no end hint.
        var entry = EntryEnd(layout, blockId, edgeId);
        if (entry is not { } entryEnd)
        {
            return ResolveEdgePlan(catalog, block, edgeId, alongEdge, null);
        }

        // This relies on Apply keeping one placement per block end, because SingleOrDefault throws
        // if two match.
        var selected = catalog.Placements.SingleOrDefault(row =>
            row.Placement.BlockId == blockId && row.Placement.EntryEnd == entryEnd);
        if (selected?.Reason is { } reason)
        {
            return new OrganizationBlockStopPlan(reason, null);
        }
        // A BlockChanged reason on any placement of this block blocks every end that has no
        // placement of its own.
        if (selected is null
            && catalog.Placements.Any(row =>
                row.Placement.BlockId == blockId && row.Reason == BlockChanged))
        {
            return new OrganizationBlockStopPlan(BlockChanged, null);
        }
        // Default block-end markers for this entry end take priority over an operator placement's
        // own markers.
        var candidates = MarkerSet(block, catalog.PendingMarkers);
        if (candidates?.Where(row => row.IsBlockEnd && row.End == entryEnd).ToArray()
                is { Length: > 0 } defaults)
        {
            var markers = AsMarkers(blockId, defaults);
            string? unplaceable;
            (double Minimum, double Start, double End)? proposed;
            if (selected is not null)
            {
                // Edge composition changes can move the shared junction origin
                // without changing the supported source length. A previous
                // exact linear span inside our work edge is therefore length
                // state preserved by applying the same offset to both ends.
                proposed = Fit(selected.Placement, edge.LengthMm) is { } adjusted
                    ? (adjusted.Item1, adjusted.Item2, adjusted.Item1)
                    : null;
                unplaceable = proposed is null ? "organization_stop_geometry_length_changed" : null;
            }
            else
            {
                proposed = DefaultPlacement(catalog.Layout, blockId, edge, out unplaceable);
            }
            if (proposed is not { } placement)
            {
                return new OrganizationBlockStopPlan(unplaceable, null);
            }
            // A recorded placement keeps its binding id. Otherwise the id is derived from block
            // and end, so the same default gets the same id on every call.
            var bindingId = selected?.Placement.BindingId
                ?? DerivedId("rcd.block-stop.default.v1", blockId, entryEnd);
            // The rule hash covers binding, block, end, the first two placement values and the
            // markers, so a change to any of them gives a new hash.
            var ruleHash = Hash(Serialize(new
            {
                binding_id = bindingId,
                block_id = blockId,
                entry_end = entryEnd,
                start_source_fraction = placement.Minimum,
                end_source_fraction = placement.Start,
                markers,
            }));
            return Target(
                bindingId,
                ruleHash,
                block.SourceSha256,
                blockId,
                edge with { End = entryEnd },
                placement,
                markers);
        }
        // With no default markers, an operator placement is used with its own markers and a hash
        // of the whole stored row.
        if (selected is not null)
        {
            var row = selected.Placement;
            if (Fit(row, edge.LengthMm) is not { } fitted)
            {
                return new OrganizationBlockStopPlan(
                    "organization_stop_geometry_length_changed",
                    null);
            }
            return Target(
                row.BindingId,
                Hash(Serialize(row)),
                block.SourceSha256,
                blockId,
                edge with { End = entryEnd },
                fitted,
                row.Markers);
        }
        // The end hint is passed only when every candidate is a block-end marker for another end.
        // With an empty candidate set All is true, so entryEnd is passed; with null candidates the
        // hint stays null.
        int? edgePlanEnd = candidates is not null
            && candidates.Value.All(row => row.IsBlockEnd && row.End != entryEnd)
            ? entryEnd
            : null;
        return ResolveEdgePlan(catalog, block, edgeId, alongEdge, edgePlanEnd);
    }

    /// <summary>
    /// Returns null when there is no catalog, block, layout, matching edge or derivable entry end.
    /// Otherwise it returns the result of EventMarkers.
    /// </summary>
    internal static OrganizationBlockStopPlan? ResolveMarkers(
        LayoutRuntimeDefinition definition,
        Guid blockId,
        Guid edgeId,
        bool alongEdge)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var catalog = definition.BlockStopGeometry;
        if (catalog is null)
        {
            return null;
        }
        var block = catalog.Blocks.SingleOrDefault(row => row.BlockId == blockId);
        if (block is null
            || catalog.Layout is null
            || !block.Edges.Any(row => row.EdgeId == edgeId && row.AlongEdge == alongEdge))
        {
            return null;
        }
        // Imported stop speculation intentionally references each exclusive
        // compositional flagman as well as the block's own track sensors.
        // The declarative measurement owns those module identities; exposing
        // them as ordinary equipment would turn a definition-only inventory
        // declaration into premature hardware commissioning.
        var owned = definition.Blocks
            .SingleOrDefault(row => row.BlockId == blockId)?
            .CompositionFlagmanIds ?? ImmutableArray<Guid>.Empty;
        // A marker's sensor counts as observed if it has a contact address or is one of the
        // block's composition flagmen.
        var observed = definition.ContactAddresses().Keys.Concat(owned).ToHashSet();
        // First cannot throw here, because the Any check above already found a matching edge.
        var edge = block.Edges.First(row => row.EdgeId == edgeId && row.AlongEdge == alongEdge);
        if (EntryEnd(catalog.Layout, blockId, edgeId) is not { } entryEnd)
        {
            return null;
        }
        return EventMarkers(catalog, block, entryEnd, observed, edge.LengthMm);
    }

    /// <summary>
    /// Returns null when the block's sources conflict or carry a reason, or when no imported marker
    /// applies to this end. Otherwise the plan has no reason and splits the markers into event
    /// markers and listed ones.
    /// </summary>
    private static OrganizationBlockStopPlan? EventMarkers(
        OrganizationBlockStopGeometryCatalog catalog,
        OrganizationBlockStopGeometryBlock block,
        int entryEnd,
        IReadOnlySet<Guid> observed,
        double arrivalTrackMm)
    {
        var layout = catalog.Layout;
        if (layout is null || block.SourceConflict || block.SourceReason is not null)
        {
            return null;
        }
        // Only the first source that has markers is read. Markers with no travel end apply to both
        // ends.
        var source = block.Sources.FirstOrDefault(row => !row.Markers.IsDefaultOrEmpty);
        var markers = source?.Markers
            .Where(row => row.Imported && (row.TravelEnd == entryEnd || row.TravelEnd is null))
            .ToArray() ?? [];
        if (markers.Length == 0)
        {
            return null;
        }
        var measured = BlockLength(layout, block.BlockId);
        // A length is acceptable either when it is measured or when the layout declares it
        // unknown. Only a length that is neither blocks a marker below.
        var unknown = measured is null
            && NativePhysicalBlockGeometry.UnknownLength(layout, [block.BlockId])
                .Contains(block.BlockId);
        // Only stop markers that name this end explicitly set StopMarkerThisWay; a stop with no
        // travel end does not.
        var hasDefaultEnd = markers.Any(row => row.TravelEnd == entryEnd && row.Type == "stop");
        var event_ = ImmutableArray.CreateBuilder<OrganizationBlockEventMarker>();
        var listed = ImmutableArray.CreateBuilder<OrganizationBlockListedMarker>();
        foreach (var marker in markers)
        {
            // An imported reason is kept as it is. Otherwise the checks run in order: parent
            // sensor present, listed among the block's references, observed, then length known or
            // declared unknown.
            var reason = marker.Reason;
            if (reason is null)
            {
                if (marker.ParentIndicatorId is not { } sensor)
                {
                    reason = "organization_stop_geometry_reference_unresolved";
                }
                else if (block.References.Any(row => row.ReferenceId == sensor))
                {
                    if (!observed.Contains(sensor))
                    {
                        reason = "organization_stop_geometry_marker_sensor_unobserved";
                    }
                    else
                    {
                        reason = measured is not null || unknown
                            ? null
                            : "organization_stop_geometry_marker_block_length_unknown";
                    }
                }
                else
                {
                    reason = "organization_stop_geometry_reference_unresolved";
                }
            }
            if (reason is null)
            {
                event_.Add(new OrganizationBlockEventMarker(
                    marker.Index,
                    marker.Type,
                    marker.ParentIndicatorId.Value,
                    marker.DistanceMm.Value,
                    marker.RampMm.Value)
                {
                    TravelEnd = marker.TravelEnd,
                    MarkerId = marker.Id,
                    Reset = marker.Reset,
                    Conditioned = marker.Conditioned,
                    Alignment = marker.Alignment == "Head" ? null : marker.Alignment,
                });
            }
            else
            {
                listed.Add(new OrganizationBlockListedMarker(
                    marker.Index,
                    marker.Type,
                    marker.ParentIndicatorId,
                    marker.DistanceMm,
                    reason)
                {
                    MarkerId = marker.Id,
                });
            }
        }
        // With no usable event marker, MarkerStop is null and only the listed markers are
        // returned. Otherwise a missing measured length is sent as 0, with BlockMeasured false
        // when the length is declared unknown.
        var stops = event_.Count == 0
            ? null
            : Bounded(
                new OrganizationBlockMarkerStop(
                    block.BlockId,
                    entryEnd,
                    block.SourceSha256,
                    measured ?? 0d,
                    event_.ToImmutable())
                {
                    StopMarkerThisWay = hasDefaultEnd,
                    BlockMeasured = unknown ? false : null,
                },
                arrivalTrackMm);
        return new OrganizationBlockStopPlan(null, null)
        {
            MarkerStop = stops,
            Listed = listed.ToImmutable(),
        };
    }

    /// <summary>
    /// Any arrival track length that is not finite and positive becomes 0. For example, NaN or -5
    /// gives 0, while 1200 stays 1200.
    /// </summary>
    private static OrganizationBlockMarkerStop Bounded(
        OrganizationBlockMarkerStop stops,
        double arrivalTrackMm)
        => stops with
        {
            ArrivalTrackMm = double.IsFinite(arrivalTrackMm) && arrivalTrackMm > 0
                ? arrivalTrackMm : 0,
        };
}
