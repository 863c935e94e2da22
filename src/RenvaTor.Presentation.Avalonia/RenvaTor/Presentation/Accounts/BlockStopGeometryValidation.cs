/*
 * Validates Stop/Brake marker geometry requests, edits and returned snapshots using pure checks
 * that keep no state. Save requests are reduced to a read request through ReadRequest and must
 * also pass ValidEdit. ValidSnapshot cross-checks a result against the account, the file layout
 * state and the selected block's own detail. Matches then ties a valid snapshot to the request
 * that produced it, and accepts a save only when the stored binding equals the submitted edit.
 * Private helpers enforce non-empty ids, text length limits and lowercase hex hash format.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>Shared strict Stop/Brake setup wire guard.</summary>
public static class BlockStopGeometryValidation
{
    /// <summary>
    /// A null BlockId passes here because null differs from Guid.Empty, so reading without a
    /// selected block is allowed.
    /// </summary>
    public static bool ValidRequest(ReadBlockStopGeometryRequest request) => request is not null && request.MountId != Guid.Empty && request.LayoutId != Guid.Empty && request.BlockId != Guid.Empty && request is {
        ExpectedCatalogRevision: > 0,
        ExpectedDefinitionRevision: > 0, Offset: >= 0 and <= 65_536,
        Filter: null or { Length: <= 200 } } &&
    !(request.Filter?.Any(char.IsControl) ?? false);

    /// <summary>
    /// ReadRequest runs before ValidEdit, but it tolerates a null Edit, which only yields a null
    /// BlockId.
    /// </summary>
    public static bool ValidRequest(SaveBlockStopGeometryRequest request) => request is not null && ValidRequest(ReadRequest(request)) && ValidEdit(request.Edit);
    /// <summary>
    /// The block to read is taken from the edit, so a save always re-reads the block it changes.
    /// </summary>
    public static ReadBlockStopGeometryRequest ReadRequest(SaveBlockStopGeometryRequest request) => new(request.MountId, request.LayoutId, request.ExpectedCatalogRevision, request.ExpectedDefinitionRevision, request.Edit?.BlockId, request.Offset, request.Filter);
    public static bool ValidEdit(BlockStopGeometryEdit edit)
    {
        // An edge must join two distinct nodes with the block at one end. Both offsets must lie
        // within the edge length, and entry and exit must differ. The edit needs 1 to 32 markers
        // with distinct ids. A "block-entry" reference has no id and sits at the entry offset,
        // while an "indicator" reference needs a non-empty id.
        var invalid = edit is null || edit.BindingId == Guid.Empty || edit.BlockId == Guid.Empty || edit.EdgeId == Guid.Empty || edit.SourceNodeId == Guid.Empty || edit.TargetNodeId == Guid.Empty || edit.SourceNodeId == edit.TargetNodeId ||
            (edit.BlockId != edit.SourceNodeId && edit.BlockId != edit.TargetNodeId) || edit.EdgeLengthMm <= 0 || edit.EntryOffsetMm < 0 || edit.ExitOffsetMm < 0 || edit.EntryOffsetMm > edit.EdgeLengthMm || edit.ExitOffsetMm > edit.EdgeLengthMm || edit.EntryOffsetMm == edit.ExitOffsetMm || !Hash(edit.ExpectedSourceSha256) ||
            edit.Markers.IsDefaultOrEmpty || edit.Markers.Length > 32 || edit.Markers.Select(row => row?.MarkerId).Distinct().Count() != edit.Markers.Length ||
            edit.ReferenceKind is not ("block-entry" or "indicator") || (edit.ReferenceKind == "block-entry" && (edit.ReferenceId is not null || edit.ReferenceOffsetMm != edit.EntryOffsetMm)) || (edit.ReferenceKind == "indicator" && (edit.ReferenceId is null || edit.ReferenceId == Guid.Empty)) || edit.EntryEnd is not null and not (1 or 2);
        if (invalid) return false;
        // The block can be entered from either end of the edge, so distances are measured in the
        // direction from entry to exit.
        var direction = edit.ExitOffsetMm > edit.EntryOffsetMm ? 1 : -1;
        // For example, entry 1000, exit 200 and reference 800 give direction -1 and room
        // -1*(200-800)=600.
        var room = direction * (edit.ExitOffsetMm - edit.ReferenceOffsetMm);
        // Together the two signs require the reference to lie between entry and exit; in the
        // example -1*(800-1000)=200 is non-negative.
        if (room < 0 || direction * (edit.ReferenceOffsetMm - edit.EntryOffsetMm) < 0) return false;
        // Each marker's distance plus ramp must fit in the room. With room 600, distance 450 and
        // ramp 150 pass, while a ramp of 151 fails.
        return edit.Markers.All(row => row is not null && row.MarkerId != Guid.Empty && row.Type is "stop" or "brake" && double.IsFinite(row.DistanceMm) && double.IsFinite(row.RampMm) && row.DistanceMm >= 0 && row.RampMm >= 0 && row.DistanceMm + row.RampMm <= room);
    }
    /// <summary>
    /// Record equality covers every field except Markers by first copying b's markers into a. The
    /// markers are then compared without regard to order by sorting on MarkerId, and default arrays
    /// never match.
    /// </summary>
    public static bool SameEdit(BlockStopGeometryEdit a, BlockStopGeometryEdit b) => a with { Markers = b.Markers } == b && !a.Markers.IsDefault && !b.Markers.IsDefault && a.Markers.OrderBy(row => row.MarkerId).SequenceEqual(b.Markers.OrderBy(row => row.MarkerId));
    public static bool ValidSnapshot(BlockStopGeometryResult result)
    {
        // A result without geometry is acceptable only when it reports failure.
        var value = result.Geometry; if (value is null) return !result.Success;
        var files = result.Files; OrganizationFileLayout? selected;
        // The snapshot must agree with the file state on organization, mount, selected layout and
        // catalog revision. The layout must not be changing or stopping, and its listed definition
        // revision and name must match.
        bool wrong = !result.Success || result.ErrorMessage is not null || !UserAccountOperating.OperatesLocally(result.Account) || value.OrganizationId == Guid.Empty ||
            value.OrganizationId != result.Account.AuthorizedOrganizationId || value.OrganizationId != files.OrganizationId || value.MountId == Guid.Empty || value.MountId != files.MountId || value.LayoutId == Guid.Empty || value.LayoutId != files.SelectedLayoutId || files.IsChanging || files.IsStopping ||
            value.CatalogRevision <= 0 || value.CatalogRevision != files.CatalogRevision || value.DefinitionRevision <= 0 ||
            files.Layouts.IsDefault || (selected = files.Layouts.FirstOrDefault(row => row.LayoutId == value.LayoutId)) is null || selected.DefinitionRevision != value.DefinitionRevision || selected.Name != value.LayoutName;
        // A page holds at most 64 blocks from Offset on. With 100 matches and Offset 64 there must
        // be exactly 36 rows, and with Offset 120 there must be none.
        bool invalid = wrong || value.TotalBlocks is < 0 or > 65_536 || value.MatchingBlocks < 0 || value.MatchingBlocks > value.TotalBlocks || value.Offset is < 0 or > 65_536 || value.Filter?.Length > 200 || value.Filter?.Any(char.IsControl) == true ||
            value.Blocks.IsDefault || value.Blocks.Length != Math.Min(64, Math.Max(0, value.MatchingBlocks - value.Offset)) ||
            !Unique(value.Blocks, row => row.BlockId) || value.Blocks.Any(row => !ValidBlock(row)) || (value.EditingAvailable && value.EditingReason is not null) || (!value.EditingAvailable && value.EditingReason != "organization_session_active") || value.PendingUploads is < 0 or > 4_096 ||
            value.Uploaded < 0 || value.UploadReason?.Length > 128 || value.UploadMessage?.Length > 4_000; if (invalid) return false;
        // Without a selected block the page checks are sufficient.
        var detail = value.SelectedBlock; if (detail is null) return true;
        // When the selected block also appears on the page, both copies must be equal.
        var summary = value.Blocks.FirstOrDefault(row => row.BlockId == detail.Block.BlockId);
        // The number of bindings must equal the summary's BindingCount, and every source must
        // belong to the selected block.
        if (!ValidBlock(detail.Block) || (summary is not null && summary != detail.Block) || detail.Edges.IsDefault || detail.Edges.Length > 128 || !Unique(detail.Edges, row => row.EdgeId) || detail.References.IsDefault || detail.References.Length > 128 || !Unique(detail.References, row => row.ReferenceId) || detail.References.Any(row => !Text(row.Name, 240)) || !ValidSources(detail.Sources) || detail.Sources.Any(row => row.GraphNodeId != detail.Block.BlockId) ||
            detail.Bindings.IsDefault || detail.Bindings.Length > 64 || detail.Bindings.Length != detail.Block.BindingCount || !Unique(detail.Bindings, row => row.Edit?.BindingId ?? Guid.Empty)) return false;
        // AlongEdge must be true exactly when the block is the edge's target. A one-way edge
        // leaving the block must carry a reason. A Direction needs an End, and each End value may
        // appear on only one edge.
        if (detail.Edges.Any(row => !Text(row.SourceName, 240) || !Text(row.TargetName, 240) || row.SourceNodeId == Guid.Empty || row.TargetNodeId == Guid.Empty ||
            (row.SourceNodeId != detail.Block.BlockId && row.TargetNodeId != detail.Block.BlockId) || row.LengthMm < 0 || !Reason(row.Reason) || row.AlongEdge != (row.TargetNodeId == detail.Block.BlockId) || (!row.AlongEdge && !row.IsBidirectional && row.Reason is null) ||
            row.End is not null and not (1 or 2) || (row.Direction is not null && (row.End is null || !BlockEndProtocol.Directions.Contains(row.Direction))) || row.End is { } end && detail.Edges.Count(other => other.End == end) > 1)) return false;
        // A binding's EntryEnd must name the same end as its own edge. It may not be newer than
        // the snapshot's definition, and it must be recorded with a UTC offset of zero.
        return detail.Bindings.All(row => row is not null && ValidEdit(row.Edit) && row.Edit.BlockId == detail.Block.BlockId && (row.Edit.EntryEnd is null || detail.Edges.Any(edge => edge.EdgeId == row.Edit.EdgeId && edge.End == row.Edit.EntryEnd)) &&
            row.DefinitionRevision > 0 && row.DefinitionRevision <= value.DefinitionRevision && row.OperatorId != Guid.Empty && row.RecordedAtUtc != default && row.RecordedAtUtc.Offset == TimeSpan.Zero && Hash(row.BindingSha256) && ValidSources(row.Sources) && row.Sources.All(source => source.GraphNodeId == detail.Block.BlockId) && Reason(row.Reason));
    }
    public static bool Matches(BlockStopGeometryResult result, ReadBlockStopGeometryRequest read, SaveBlockStopGeometryRequest? save = null)
    {
        // The snapshot must echo the request's mount, layout, paging, filter and selected block.
        if (!ValidSnapshot(result) || result.Geometry is not { } value || value.MountId != read.MountId || value.LayoutId != read.LayoutId || value.Offset != read.Offset || value.Filter != read.Filter || value.SelectedBlock?.Block.BlockId != read.BlockId) return false;
        // A plain read succeeds only at exactly the expected revisions.
        var current = value.CatalogRevision == read.ExpectedCatalogRevision && value.DefinitionRevision == read.ExpectedDefinitionRevision;
        if (save is null) return current;
        // After a save both revisions must be either unchanged or raised by exactly one. Expected
        // revisions 7 and 3 accept 8 and 4 but reject 8 and 3. The MaxValue checks keep the +1
        // from overflowing.
        if (!current && (read.ExpectedCatalogRevision == long.MaxValue || read.ExpectedDefinitionRevision == long.MaxValue || value.CatalogRevision != read.ExpectedCatalogRevision + 1 || value.DefinitionRevision != read.ExpectedDefinitionRevision + 1)) return false;
        // ValidSnapshot already guarantees unique, non-null binding edits, so SingleOrDefault
        // finds at most one.
        var match = value.SelectedBlock?.Bindings.SingleOrDefault(row => row.Edit.BindingId == save.Edit.BindingId);
        // The stored binding must have no reason attached and must equal the submitted edit.
        return match is { Reason: null } && SameEdit(match.Edit, save.Edit);
    }
    /// <summary>
    /// A block that reports no source markers must have a marker count of zero.
    /// </summary>
    private static bool ValidBlock(BlockStopGeometryBlockSummary row) => row is not null && row.BlockId != Guid.Empty && Text(row.Name, 240) && Hash(row.SourceSha256) && row.SourceMarkerCount >= 0 && (row.HasSourceMarkers || row.SourceMarkerCount == 0) && row.BindingCount is >= 0 and <= 64 && Reason(row.SourceReason);
    /// <summary>
    /// Sources are distinct by path, node, panel and cell, and each source's markers have distinct
    /// indexes from 0 to 31.
    /// </summary>
    private static bool ValidSources(ImmutableArray<BlockStopGeometrySource> rows) => !rows.IsDefault && rows.Length <= 128 && rows.All(row => row is not null) && rows.Select(row => (row.ArtifactPath, row.GraphNodeId, row.PanelId, row.CellId)).Distinct().Count() == rows.Length && rows.All(row => row is not null && Text(row.ArtifactPath, 512) && row.GraphNodeId != Guid.Empty && row.PanelId != Guid.Empty && row.CellId != Guid.Empty && Hash(row.ConfigSha256) && row.ConfigLength is >= 0 and <= 16_777_216 && Reason(row.Reason) && !row.Markers.IsDefault && row.Markers.Length <= 32 && row.Markers.Select(marker => marker?.Index).Distinct().Count() == row.Markers.Length && row.Markers.All(marker => marker is { Index: >= 0 and < 32, ByteLength: >= 0 and <= 16_777_216, DisplayLossCount: >= 0 and <= 2 } && Hash(marker.Sha256) && Text(marker.Type, 120) && Text(marker.Alignment, 120) && Reason(marker.Reason)));
    /// <summary>
    /// Null rows and empty ids both count as invalid, not only duplicates.
    /// </summary>
    private static bool Unique<T>(ImmutableArray<T> rows, Func<T, Guid> id) where T : class => rows.All(row => row is not null) && rows.Select(id).All(value => value != Guid.Empty) && rows.Select(id).Distinct().Count() == rows.Length;
    private static bool Text(string? value, int max) => value is not null && value.Length <= max;
    private static bool Reason(string? value) => value is null || value.Length <= 120;
    /// <summary>
    /// Uppercase hex is rejected, so hashes must be exactly 64 lowercase hex characters.
    /// </summary>
    private static bool Hash(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
