using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Immutable measurement snapshot for the facility currently mounted by the session.</summary>
public sealed record TrackMeasurementsSnapshot(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    string LayoutName,
    int TotalBlocks,
    int MissingLengths,
    int MatchingBlocks,
    int Offset,
    string Filter,
    ImmutableArray<TrackMeasurement> Blocks,
    int PendingUploads = 0,
    int Uploaded = 0,
    string? UploadReason = null,
    string? UploadMessage = null);
