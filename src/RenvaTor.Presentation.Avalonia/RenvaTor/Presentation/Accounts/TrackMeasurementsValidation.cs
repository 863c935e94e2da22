/*
 * Validates requests that read or save track block lengths in millimetres, and the measurement
 * snapshots returned for them. The save check projects the save onto a read request through
 * ReadRequest, so both share the same mount, layout, revision, offset and filter rules. A snapshot
 * is tested against the account and the current file state, then row by row. Matches runs that
 * snapshot test first and only then compares the snapshot with the request it answers.
 */
using System;
using System.Linq;
using static System.Math;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class TrackMeasurementsValidation
{
    /// <summary>
    /// Both expected revisions must be positive and the offset must lie within 0 to 65,536. The
    /// filter may be null, or up to 200 characters with no control characters.
    /// </summary>
    public static bool ValidRequest(ReadTrackMeasurementsRequest request) =>
        request is not null && request.MountId != Guid.Empty && request.LayoutId != Guid.Empty &&
        request.ExpectedCatalogRevision > 0 && request.ExpectedDefinitionRevision > 0 &&
        request.Offset is >= 0 and <= 65_536 &&
        request.Filter is null or { Length: <= 200 } && !(request.Filter?.Any(char.IsControl) ?? false);

    /// <summary>
    /// A save needs 1 to 128 edits, each with a non-empty block id and a length from 1 to 1,000,000
    /// mm. No block may appear twice in one save.
    /// </summary>
    public static bool ValidRequest(SaveTrackMeasurementsRequest request) =>
        request is not null && ValidRequest(ReadRequest(request)) &&
        !request.Edits.IsDefaultOrEmpty && request.Edits.Length <= 128 &&
        request.Edits.All(row => row is not null && row.BlockId != Guid.Empty &&
            row.LengthMm is > 0 and <= 1_000_000) &&
        request.Edits.Select(row => row.BlockId).Distinct().Count() == request.Edits.Length;

    public static ReadTrackMeasurementsRequest ReadRequest(SaveTrackMeasurementsRequest request) => new(
        request.MountId, request.LayoutId, request.ExpectedCatalogRevision,
        request.ExpectedDefinitionRevision, request.Offset, request.Filter);

    public static bool ValidSnapshot(TrackMeasurementsResult result)
    {
        var value = result.Measurements;
        // A failed result with no snapshot counts as valid. A successful result with no snapshot
        // does not.
        if (value is null) return !result.Success;
        var files = result.Files;
        // The snapshot must belong to the account's authorized organization. It must agree with
        // the file state on mount, organization, selected layout and catalog revision, and no
        // change or stop may be in progress. Its layout must also appear in the layout list with
        // the same definition revision and name.
        if (!(result.Success && result.Account.OperatesLocally() && result.ErrorMessage is null &&
                value.MountId != Guid.Empty && value.OrganizationId != Guid.Empty && value.LayoutId != Guid.Empty &&
                value.OrganizationId == result.Account.AuthorizedOrganizationId &&
                value.MountId == files.MountId && value.OrganizationId == files.OrganizationId &&
                value.LayoutId == files.SelectedLayoutId && !files.IsChanging && !files.IsStopping &&
                value.CatalogRevision > 0 && value.CatalogRevision == files.CatalogRevision &&
                value.DefinitionRevision > 0 && !files.Layouts.IsDefault &&
                files.Layouts.FirstOrDefault(row => row.LayoutId == value.LayoutId) is { } owner &&
                owner.DefinitionRevision == value.DefinitionRevision && owner.Name == value.LayoutName))
            return false;
        // The block page must hold exactly min(128, max(0, MatchingBlocks − Offset)) rows. With
        // 300 matches and offset 256 that is 44 rows; with offset 400 it is 0.
        if (value.TotalBlocks is < 0 or > 65_536 || value.MissingLengths < 0 ||
            value.MissingLengths > value.TotalBlocks || value.MatchingBlocks < 0 ||
            value.MatchingBlocks > value.TotalBlocks || value.Offset is < 0 or > 65_536 ||
            value.Filter is { Length: > 200 } || value.Filter?.Any(char.IsControl) == true ||
            value.Blocks.IsDefault || value.Blocks.Length !=
                Min(128, Max(0, value.MatchingBlocks - value.Offset)) ||
            value.PendingUploads is < 0 or > 4_096 || value.Uploaded < 0 ||
            value.UploadReason is { Length: > 128 } || value.UploadMessage is { Length: > 4_000 })
            return false;
        // The set is shared across the whole lambda, so a repeated BlockId makes Add return false
        // and fails the snapshot.
        var ids = new System.Collections.Generic.HashSet<Guid>();
        // A pending length of zero must go with a null reason, and a non-zero one with a reason.
        // An authored row's length equals its authored length and carries no measurement details.
        // An unknown row has zero lengths and no measurement details. Any other origin fails.
        return value.Blocks.All(row => row is not null && row.BlockId != Guid.Empty && ids.Add(row.BlockId) &&
            row.BlockCellId != Guid.Empty && row.BlockName is { Length: <= 240 } &&
            row.LengthMm is >= 0 and <= 1_000_000 && row.AuthoredLengthMm is >= 0 and <= 1_000_000 &&
            row.PendingLengthMm is >= 0 and <= 1_000_000 &&
            (row.PendingLengthMm == 0) == (row.PendingReason is null) && row.PendingReason is null or { Length: <= 128 } &&
            row.MeasuredBy is null or { Length: <= 240 } && row.MeasuredDevice is null or { Length: <= 240 } &&
            row.Origin switch
            {
                "measured" => row.LengthMm > 0,
                "authored" => row.LengthMm > 0 && row.LengthMm == row.AuthoredLengthMm &&
                    row.MeasuredAtUtc is null && row.MeasuredBy is null && row.MeasuredDevice is null,
                "unknown" => row.LengthMm == 0 && row.AuthoredLengthMm == 0 && row.MeasuredAtUtc is null &&
                    row.MeasuredBy is null && row.MeasuredDevice is null,
                _ => false
            });
    }

    /// <summary>
    /// Besides matching mount, layout, offset and filter, the snapshot must carry exactly the
    /// revisions the request expected.
    /// </summary>
    public static bool Matches(TrackMeasurementsResult result, ReadTrackMeasurementsRequest request,
        SaveTrackMeasurementsRequest save = null)
    {
        if (!ValidSnapshot(result) || result.Measurements is not { } value) return false;
        return value.MountId == request.MountId && value.LayoutId == request.LayoutId && value.Offset == request.Offset &&
            value.Filter == request.Filter && value.CatalogRevision == request.ExpectedCatalogRevision &&
            value.DefinitionRevision == request.ExpectedDefinitionRevision;
    }
}
