/*
 * Immutable records describing block stop geometry for one layout: a paged snapshot with counts,
 * block summaries, an optional selected block and editing and upload status, plus a source record
 * linking an artifact and graph node to markers.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The upload fields default to zero counts and null text, so callers may omit them. Record
/// equality compares the Blocks arrays by reference, not by content.
/// </summary>
public sealed record BlockStopGeometrySnapshot(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    string LayoutName,
    int TotalBlocks,
    int MatchingBlocks,
    int Offset,
    string Filter,
    ImmutableArray<BlockStopGeometryBlockSummary> Blocks,
    BlockStopGeometryDetail? SelectedBlock,
    bool EditingAvailable,
    string? EditingReason = null,
    int PendingUploads = 0,
    int Uploaded = 0,
    string? UploadReason = null,
    string? UploadMessage = null);

/// <summary>
/// PanelId and CellId are nullable, so a source need not name a panel or cell.
/// </summary>
public sealed record BlockStopGeometrySource(
    string ArtifactPath,
    Guid GraphNodeId,
    Guid? PanelId,
    Guid? CellId,
    string ConfigSha256,
    int ConfigLength,
    ImmutableArray<BlockStopGeometrySourceMarker> Markers,
    string Reason);
