/*
 * Turns a layout graph and its panel document into one stop-geometry record per block node, in
 * node Id order. ReadBlocks collects each block's marker sources, its incoming or bidirectional
 * edges, and its contact and sensor references. It then hands every source's config JSON to
 * ReadSource, which returns normalized markers, a raw marker count and a signature hash of the
 * marker array. Problems are reported as reason strings on the records rather than thrown.
 */
using System.Collections.Immutable;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace RenvaTor.Runtime.Core.Organizations;
internal static partial class OrganizationBlockStopGeometry
{
    static ImmutableArray<OrganizationBlockStopGeometryBlock> ReadBlocks(LayoutRuntimeDefinition graph, RuntimePanelDocument panels)
    {
        var names = graph.Nodes.ToDictionary(row => row.Id, row => Label(row.Name, 240));
        // A cell id that appears in more than one panel groups to an array longer than one, and
        // the contact filter below rejects such ids.
        var cells = panels.TopologyPanels.SelectMany(panel => panel.Cells.Select(cell => (panel.PanelId, cell)))
            .ToArray()
            .GroupBy(row => row.cell.CellId)
            .ToDictionary(row => row.Key, row => row.ToArray());
        // BlockMarkerSources.For gets a copy of the graph carrying this panel document.
        var temporary = graph with { PanelDocument = panels };
        var edges = graph.Edges.SelectMany(edge => new[] { (edge.SourceNodeId, edge), (edge.TargetNodeId, edge) }).ToLookup(row => row.Item1, row => row.Item2);
        var contacts = graph.Blocks.ToDictionary(row => row.BlockId, row => row.IndicatorContacts);
        var sensors = graph.Blocks.ToDictionary(row => row.BlockId, row => row.OwnedSensorIds);
        var rows = ImmutableArray.CreateBuilder<OrganizationBlockStopGeometryBlock>();
        foreach (var node in graph.Nodes.Where(row => row.Kind == RuntimeGraphNodeKind.Block).OrderBy(row => row.Id))
        {
            var sources = BlockMarkerSources.For(temporary, node.Id).Select(row => (row.ArtifactPath, row.PanelId, row.CellId, row.ConfigJson)).ToList();
            // An edge whose length is zero or negative still becomes a candidate, but it carries
            // the measurement-required reason.
            var candidateEdges = ImmutableArray.ToImmutableArray(edges[node.Id].Where(edge => edge.TargetNodeId == node.Id || edge.IsBidirectional).OrderBy(edge => edge.Id)
                .Select(edge => new OrganizationBlockStopGeometryEdge(edge.Id, edge.SourceNodeId, names[edge.SourceNodeId], edge.TargetNodeId, names[edge.TargetNodeId], edge.LengthMm, edge.TargetNodeId == node.Id, edge.IsBidirectional,
                    edge.LengthMm <= 0 ? "organization_stop_geometry_measurement_required" : null)));
            // Past 128 sources or 128 edges, the record keeps only an inventory hash and the
            // InventoryLimit reason. That hash covers each source's path, panel and cell plus a
            // hash of its config, not the config text itself.
            if (sources.Count > 128 || candidateEdges.Length > 128)
            {
                var inventoryHash = Hash(Serialize(sources.Select(row => new { row.Item1, row.Item2, row.Item3, Hash = Hash(Utf8.GetBytes(row.Item4)) }).ToArray()));
                rows.Add(new(node.Id, names[node.Id], inventoryHash, true, 0, false, InventoryLimit, ImmutableArray<OrganizationBlockStopGeometryEdge>.Empty, ImmutableArray<OrganizationBlockStopGeometryReference>.Empty, []));
                continue;
            }
            var parsed = sources.Select(row => ReadSource(row.Item1, node.Id, row.Item2, row.Item3, row.Item4)).ToArray();
            var normalized = ImmutableArray.ToImmutableArray(parsed.Select(row => row.Source));
            // Indicator contacts, in sorted order, are kept only when they match exactly one
            // feedback-contact cell. Owned sensors with no cell follow, numbered among themselves,
            // so the third such sensor is labelled "Block sensor 3".
            var references = ImmutableArray.ToImmutableArray(
                (contacts.GetValueOrDefault(node.Id, ImmutableArray<Guid>.Empty).Order().Where(id => cells.TryGetValue(id, out var values) && values.Length == 1 && values[0].cell.ElementTypeCode == "feedback-contact")
                    .Select(id => new OrganizationBlockStopGeometryReference(id, Label(cells[id][0].cell.Name, 240))))
                .Concat(sensors.GetValueOrDefault(node.Id, ImmutableArray<Guid>.Empty).Where(id => !cells.ContainsKey(id)).Select((id, index) => new OrganizationBlockStopGeometryReference(id, Label($"Block sensor {index + 1}", 240)))));
            // Sources conflict when two or more of them carry different non-null signatures.
            var conflicted = parsed.Where(row => row.Signature is not null).Select(row => row.Signature).Distinct().ToArray().Length > 1;
            // The reason is chosen by priority: inventory limit first, then conflict, then the
            // first per-source reason in source order.
            var failure = parsed.Any(row => row.Source.Reason is InventoryLimit) || (references.Length > 128)
                ? InventoryLimit
                : conflicted ? "organization_stop_geometry_source_conflict"
                : parsed.Select(row => row.Source.Reason).FirstOrDefault(row => row is not null);
            // Signed sources are counted once per distinct signature. Two sources with identical
            // three-marker arrays therefore add 3, not 6.
            var markers = parsed.Where(row => row.Signature is null).Sum(row => row.Count)
                + parsed.Where(row => row.Signature is not null).DistinctBy(row => row.Signature!).Sum(row => row.Count);
            // When there are more than 128 references, an empty list is stored; the failure is
            // already InventoryLimit in that case.
            rows.Add(new(node.Id, names[node.Id], SourceHash(node.Id, normalized), parsed.Any(row => row.HasMarkers), markers, conflicted, failure, candidateEdges,
                references.Length > 128 ? ImmutableArray<OrganizationBlockStopGeometryReference>.Empty : references, normalized));
        }
        return rows.ToImmutable();
    }
    static ParsedSource ReadSource(string path, Guid block, Guid? panel, Guid? cell, string config)
    {
        var bytes = Utf8.GetBytes(config); var count = 0; var hasMarkers = false; string? signature = null; string? failure = null;
        ImmutableArray<OrganizationBlockStopGeometrySourceMarker> markers = [];
        try
        {
            // A blank config leaves the count at zero, with no markers, no signature and no
            // failure.
            if (!string.IsNullOrWhiteSpace(config))
            {
                var root = RuntimeDefinitionJson.Parse(bytes, 16777216);
                if (root.ValueKind != JsonValueKind.Object) throw Invalid("organization_stop_geometry_source_invalid");
                var values = BlockMarkerSources.Markers(root);
                // Undefined means the root has no marker entry, so the source contributes no
                // markers.
                if (values.ValueKind != JsonValueKind.Undefined)
                {
                    if (values.ValueKind != JsonValueKind.Array) throw Invalid("organization_stop_geometry_source_invalid");
                    // The signature hashes the normalized marker array, so matching marker lists
                    // from different sources compare equal.
                    count = values.GetArrayLength(); hasMarkers = count > 0; signature = NormalizedHash(values);
                    // Above MaximumMarkers the markers are not parsed and the list stays empty,
                    // but the count and signature are kept.
                    if (count > MaximumMarkers) failure = InventoryLimit;
                    else
                    {
                        markers = DistinctIds(ImmutableArray.ToImmutableArray(values.EnumerateArray().Select((row, index) => SourceMarker(row, index))));
                        // Only non-imported markers whose reason is not in MarkerOwnReasons can
                        // supply the source failure.
                        failure ??= markers.Where(row => !row.Imported && !MarkerOwnReasons.Contains(row.Reason)).Select(row => row.Reason).FirstOrDefault(row => row is not null);
                    }
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or InvalidOperationException or FormatException)
        {
            failure = "organization_stop_geometry_source_invalid"; hasMarkers = true;
        }
        // The record stores the hash and byte length of the raw config alongside the config text.
        return new(new(path, block, panel, cell, Hash(bytes), bytes.Length, config, markers, failure), count, hasMarkers, signature);
    }
}
