/*
 * Builds a catalog of block stop geometry for one organization layout design and checks the stored
 * artifacts that feed it. Read first checks the design's identity, artifact paths and cumulative
 * byte sizes. It then parses the layout and panel document and derives the blocks. Placements from
 * the placement artifact come next, and legacy bindings are merged into them, with eligible legacy
 * rows migrated into placements along the way. The result carries binding rows, placements,
 * pending markers and a hash over the stored inputs. The Exact and RequireUniqueBindings
 * validators reject malformed or oversized stored data by throwing Invalid with a reason code.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

internal static partial class OrganizationBlockStopGeometry
{
    internal const string ArtifactPath = "design/block-stop-geometry.json";
    /// <summary>
    /// Budget for the summed UTF-8 size of every source's raw config JSON in RequireUniqueBindings:
    /// 4 MiB.
    /// </summary>
    internal const int MaximumBytes = 4 * 1024 * 1024;
    internal const int MaximumBindings = 4096;
    internal const int MaximumEdits = 128;
    internal const int MaximumBindingsPerBlock = 64;
    internal const int MaximumEdgesPerBlock = 128;
    internal const int MaximumSourcesPerBlock = 128;
    internal const int MaximumReferencesPerBlock = 128;
    internal const int MaximumMarkers = 32;
    /// <summary>
    /// No byte order mark, and decoding throws on invalid UTF-8, so a malformed panels file fails
    /// Read instead of being silently repaired.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    // The stored artifacts are camel case, as their readers check them by name.
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    internal const string PlacementArtifactPath = "design/block-stop-placements.json";
    internal static readonly (int Points, double Millimetres) BlockLengthTolerance = (1000, LayoutRuntimeDefinition.LengthToleranceMillimetres);
    internal const string BlockChanged = "organization_stop_geometry_block_changed";
    internal const string PlacementRequired = "organization_stop_geometry_placement_required";
    internal const string BlockUnordered = "stop_plan_block_unordered";
    internal const string SourceOneWay = "organization_stop_geometry_source_one_way";
    const string InventoryLimit = "organization_stop_geometry_inventory_limit";
    internal const string ContactSpotAlignment = "ContactSpot";
    internal const string MarkerIdInvalid = "organization_stop_geometry_marker_id_invalid";
    internal const string MarkerIdDuplicate = "organization_stop_geometry_marker_id_duplicate";
    static readonly string[] MarkerOwnReasons = [BlockChanged, BlockUnordered, MarkerIdInvalid, MarkerIdDuplicate, OrganizationBlockMeasurementPair.RoleInvalid];

    static readonly string[] SourceFields =
    [.. OrganizationRuntimeConfigRepository.BlocksFields, ..OrganizationRuntimeConfigRepository.MoveAuthorityIndexedFields];
    static readonly string[] ImportedSourceFields = [.. SourceFields, .. OrganizationConfigCompatibility.TranslatedBlockStopTargetFields];
    static readonly
        string[] MarkerIdentityMembers = [OrganizationBlockMeasurementPair.RoleName, "EdgeId"];

    /// <summary>
    /// Shorthand for the strict form with no optional members allowed.
    /// </summary>
    static void Exact(JsonElement value, params string[] names) => Exact(value, names, []);

    /// <summary>
    /// Requires an object with every name in names exactly once, optional names at most once, and
    /// nothing else. For example, with names [a, b] and optional [c], {a, b, c} passes, while {a,
    /// a, b} fails: three rows match the two required names, and the name a is duplicated.
    /// </summary>
    static void Exact(JsonElement value, string[] names, params string[] optional)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            value.EnumerateObject().Count(row => names.Contains(row.Name, StringComparer.Ordinal)) != names.Length ||
            value.EnumerateObject().Any(row => !names.Contains(row.Name, StringComparer.Ordinal) &&
                                               !optional.Contains(row.Name, StringComparer.Ordinal)) ||
            value.EnumerateObject().GroupBy(row => row.Name, StringComparer.Ordinal).Any(group => group.Count() > 1))
            throw Invalid("organization_stop_geometry_artifact_invalid");
    }

    /// <summary>
    /// Checks a stored binding set before it is used, throwing on the first violated limit or
    /// duplicate.
    /// </summary>
    static void RequireUniqueBindings(IEnumerable<StoredBinding> values)
    {
        var bindings = values.ToArray();
        // Each binding id must be unique, and so must each block, edge and direction triple. The
        // direction is forward only when the exit offset exceeds the entry offset, so equal
        // offsets count as reverse.
        if (bindings.Length > MaximumBindings || bindings.Any(row => row is null || row.Edit is null) ||
            bindings.Select(row => row.Edit.BindingId).Distinct().Count() != bindings.Length ||
            bindings.Select(row => (row.Edit.BlockId, row.Edit.EdgeId, Forward: row.Edit.ExitOffsetMm > row.Edit.EntryOffsetMm)).
                Distinct().Count() != bindings.Length ||
            bindings.GroupBy(row => row.Edit.BlockId).Any(group => group.Count() > MaximumBindingsPerBlock))
            throw Invalid("organization_stop_geometry_binding_limit_or_duplicate");
        // Sizes accumulate across all bindings, not per binding. Two sources of 3 MiB and 2 MiB
        // reach 5 MiB and throw the limit reason.
        long size = 0L;
        foreach (var binding in bindings)
        {
            if (binding.Sources.IsDefault || binding.Sources.Length > MaximumSourcesPerBlock)
                throw Invalid("organization_stop_geometry_artifact_invalid");
            foreach (var source in binding.Sources)
            {
                if (source is null || source.RawConfigJson is null)
                    throw Invalid("organization_stop_geometry_artifact_invalid");
                size += Utf8.GetByteCount(source.RawConfigJson);
                if (size > MaximumBytes) throw Invalid("organization_stop_geometry_artifact_limit");
            }
        }
    }
    /// <summary>
    /// Hashes the edit together with its provenance and sources, so changing any of them changes
    /// the hash.
    /// </summary>
    static string BindingHash(OrganizationBlockStopGeometryEdit edit, long revision, Guid operatorId,
        DateTimeOffset at, ImmutableArray<OrganizationBlockStopGeometrySource> sources)
        => Hash(Serialize(new { edit, revision, operatorId, at, sources }));

    internal static OrganizationBlockStopGeometryCatalog Read(OrganizationLayoutDesign design,
        IReadOnlyList<OrganizationBlockMeasurementUpload>? pending = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        // A design needs non-empty ids, a revision of at least 1, and a non-empty definition
        // within the layout size limit.
        if (design.OrganizationId == Guid.Empty || design.LayoutId == Guid.Empty || design.DefinitionRevision < 1 ||
            design.Definition.IsDefaultOrEmpty || design.Definition.Length > LayoutRuntimeDefinition.MaximumBytes ||
            design.Artifacts is null || !OrganizationFileStore.WithinArtifactCap(design.Artifacts))
            throw Invalid("organization_stop_geometry_design_invalid");
        // The catalog budget counts the definition plus every artifact.
        long size = design.Definition.Length;
        foreach (var (path, content) in design.Artifacts)
        {
            // A path that matches a known artifact path only when case is ignored is rejected, so
            // a differently cased copy cannot sit beside the real file unnoticed.
            if (path.Equals(ArtifactPath, StringComparison.OrdinalIgnoreCase) && path != ArtifactPath ||
                path.Equals(PlacementArtifactPath, StringComparison.OrdinalIgnoreCase) && path != PlacementArtifactPath)
                throw Invalid("organization_stop_geometry_artifact_invalid");
            if (content.IsDefault || content.Length > LayoutRuntimeDefinition.MaximumBytes)
                throw Invalid("organization_artifact_size_invalid");
            if ((size += content.Length) > OrganizationFileStore.MaximumCatalogBytes)
                throw Invalid("organization_catalog_size_limit");
        }
        var layout = LayoutRuntimeDefinitionReader.Read(design.LayoutId, design.Definition.ToArray());
        // A design without a panels file gets an absent panel document instead of failing.
        var panels = design.Artifacts.TryGetValue("config/panels.json", out var panelBytes)
            ? RuntimePanelDocumentReader.ReadNativeDocument(design.LayoutId, Utf8.GetString(panelBytes.AsSpan()))
            : RuntimePanelDocument.Absent(design.LayoutId);
        // Blocks are derived from the layout with the panel document attached, so later edge and
        // end lookups see the panels.
        layout = layout with { PanelDocument = panels };
        var blocks = ReadBlocks(layout, panels);
        var byId = blocks.ToDictionary(row => row.BlockId);
        var waiting = PendingByBlock(design.LayoutId, pending);
        // The third argument is false for placements read from the placement artifact and true for
        // those migrated below.
        var placements = ReadPlacements(design).Select(row => new OrganizationBlockStopPlacementEntry(
            row, PlacementReason(layout, byId, waiting, row), false)).ToList();
        // edited tracks which block ends already have a placement, and bindings tracks which
        // binding ids are already covered.
        var edited = placements.Select(row => (row.Placement.BlockId, row.Placement.EntryEnd)).ToHashSet();
        var bindings = placements.Select(row => row.Placement.BindingId).ToHashSet();
        var rows = new List<OrganizationBlockStopGeometryBinding>();
        // Processing legacy rows in binding id order makes migration deterministic: when two rows
        // target the same block end, the lower id migrates and the other stays a legacy row.
        foreach (var legacy in ReadArtifact(design).OrderBy(row => row.Edit.BindingId))
        {
            // A legacy row whose binding id already has a placement is dropped entirely.
            if (bindings.Contains(legacy.Edit.BindingId)) continue;
            var block = byId.GetValueOrDefault(legacy.Edit.BlockId);
            var end = block is null ? null
                : EntryEnd(layout, block.BlockId, legacy.Edit.EdgeId);
            // A missing block yields BlockChanged. Otherwise the entry end is resolved first, so
            // CurrentReason checks the edit against the block's current end.
            var reason = block is null ? BlockChanged
                : CurrentReason(legacy.Edit with { EntryEnd = end }, block);
            // Migration needs no reason, a resolved entry end not yet placed, and a known end
            // order for the block. If any of these fails, the row stays a legacy row carrying its
            // reason, which may be null.
            if (reason is null && block is not null && end is { } point &&
                !edited.Contains((block.BlockId, point)) &&
                OrganizationBlockStopEndOrder.From(BlockEndOrders.For(layout, block.BlockId)) is { } order)
            {
                var migrated = ToPlacement(legacy.Edit, point, order,
                    BlockLength(layout, block.BlockId), legacy.DefinitionRevision, legacy.OperatorId, legacy.RecordedAtUtc);
                placements.Add(new(migrated, PlacementReason(layout, byId, waiting, migrated), true));
                edited.Add((block.BlockId, point));
                bindings.Add(legacy.Edit.BindingId);
            }
            else rows.Add(new(legacy.Edit, legacy.DefinitionRevision, legacy.OperatorId, legacy.RecordedAtUtc,
                legacy.BindingSha256, legacy.Sources, reason));
        }
        // Placements whose block is gone or has no arrival edge for their entry end project to
        // null and are filtered out, so they appear only in Placements.
        rows.AddRange(placements.Select(row => Project(layout, byId, row)).OfType<OrganizationBlockStopGeometryBinding>());
        return new(design.OrganizationId, design.LayoutId, design.DefinitionRevision,
            GeometryHash(design, blocks, waiting), blocks, [.. rows.OrderBy(row => row.Edit.BindingId)])
        {
            Placements = [.. placements.OrderBy(row => row.Placement.BlockId).ThenBy(row => row.Placement.EntryEnd)],
            PendingMarkers = waiting,
            Layout = layout
        };
    }

    /// <summary>
    /// Turns a placement into a binding row keyed by its arrival edge, hashing the serialized
    /// placement and taking sources from the current block.
    /// </summary>
    static OrganizationBlockStopGeometryBinding? Project(LayoutRuntimeDefinition layout,
        IReadOnlyDictionary<Guid, OrganizationBlockStopGeometryBlock> blocks,
        OrganizationBlockStopPlacementEntry entry)
    {
        var placement = entry.Placement;
        if (!blocks.TryGetValue(placement.BlockId, out var block) ||
            ArrivalEdge(layout, block, placement.EntryEnd) is not { } edge) return null;
        return new OrganizationBlockStopGeometryBinding(ToEdit(placement, edge),
            placement.DefinitionRevision, placement.OperatorId,
            placement.RecordedAtUtc, Hash(Serialize(placement)), block.Sources, entry.Reason);
    }
    /// <summary>
    /// Derives the catalog's geometry hash from the raw artifact bytes.
    /// </summary>
    static string GeometryHash(OrganizationLayoutDesign design,
        ImmutableArray<OrganizationBlockStopGeometryBlock> blocks, IReadOnlyDictionary<Guid,
        ImmutableArray<OrganizationBlockStopMarkerUpload>> waiting)
    {
        var legacy = design.Artifacts.TryGetValue(ArtifactPath, out var value) ? Hash(value.AsSpan()) : null;
        var placed = design.Artifacts.TryGetValue(PlacementArtifactPath, out var placement) ? Hash(placement.AsSpan()) : null;
        // No block of this catalog carries a teaching capability, so none is hashed.
        var teaching = Array.Empty<string>();
        // Since teaching is always empty, only the presence of the placement artifact picks the
        // branch. Without it, the result is the legacy hash, or, with no legacy file, a hash of
        // pending markers ordered by block, or null when none are pending. With it, legacy and
        // placement hashes are combined and pending markers are left out.
        return placed is null && teaching.Length == 0
            ? legacy ?? (waiting.Count == 0 ? null : Hash(Serialize(waiting.OrderBy(row => row.Key).Select(row => new { row.Key, row.Value }).ToArray())))
            : Hash(Serialize(new { legacy, placement = placed, teaching }));
    }
}
