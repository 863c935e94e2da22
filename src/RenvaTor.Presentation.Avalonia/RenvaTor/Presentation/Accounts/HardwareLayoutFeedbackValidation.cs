/*
 * Checks requests and results for pages of per-block occupancy feedback on a running layout.
 * ValidSnapshot keeps the block counters nested: occupied within known, known within bound, bound
 * within total. It also requires the page length to follow from the matching count and the offset,
 * and no state on the page may outnumber its counter bucket. Matches then requires the snapshot to
 * echo the request's runtime, ids, revisions, offset and normalized filter.
 */
using System.Text;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static class HardwareLayoutFeedbackValidation
{
    static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// The offset runs from 0 to 65,536, and the filter rejects every surrogate, even a valid pair,
    /// as well as any control character.
    /// </summary>
    public static bool ValidRequest(ReadHardwareLayoutFeedbackRequest? request) =>
        request is not null && request.MountId != Guid.Empty && request.LayoutId != Guid.Empty &&
        request.ExpectedRuntimeId != Guid.Empty && request.ExpectedCatalogRevision > 0 &&
        request.ExpectedDefinitionRevision > 0 &&
        request.Offset is >= 0 and <= 65_536 &&
        (request.Filter is null ||
            request.Filter.Length <= 120 &&
            !request.Filter.Any(character => char.IsControl(character) || char.IsSurrogate(character)));

    public static bool KnownReason(string? reason) =>
        reason is not null && UserAccountHttpTransport.IsBoundedReasonToken(reason);

    /// <summary>
    /// The page holds min(100, max(0, MatchingBlocks - Offset)) rows; for example 250 matches at
    /// offset 200 give 50 rows, and at offset 300 give none.
    /// </summary>
    public static bool ValidSnapshot(HardwareLayoutFeedbackSnapshot? value)
    {
        if (value is null || value.RuntimeId == Guid.Empty || value.MountId == Guid.Empty ||
            value.OrganizationId == Guid.Empty || value.LayoutId == Guid.Empty ||
            value.CatalogRevision <= 0 || value.DefinitionRevision <= 0 ||
            value.TickSequence < 0 || !Utc(value.ObservedAtUtc) ||
            value.TotalBlocks is < 0 or > 65_536 ||
            value.BoundBlocks < 0 || value.BoundBlocks > value.TotalBlocks ||
            value.KnownBlocks < 0 || value.KnownBlocks > value.BoundBlocks ||
            value.OccupiedBlocks < 0 || value.OccupiedBlocks > value.KnownBlocks ||
            value.MatchingBlocks < 0 || value.MatchingBlocks > value.TotalBlocks ||
            value.Offset is < 0 or > 65_536 ||
            value.Filter is not null && (!Label(value.Filter, 120, false) ||
                value.Filter != value.Filter.Trim()) ||
            value.Filter is null && value.MatchingBlocks != value.TotalBlocks ||
            value.Blocks.IsDefault ||
            value.Blocks.Length != Math.Min(100,
                Math.Max(0, value.MatchingBlocks - value.Offset)) ||
            value.Blocks.Any(row => !ValidBlock(row, value.ObservedAtUtc)) ||
            value.Blocks.Select(row => row.BlockId).Distinct().Count() != value.Blocks.Length ||
            value.Blocks.Count(row => row.ConnectionId is null) >
                value.TotalBlocks - value.BoundBlocks ||
            value.Blocks.Count(row => row.ConnectionId is not null && row.State == "unknown") >
                value.BoundBlocks - value.KnownBlocks ||
            value.Blocks.Count(row => row.State == "clear") >
                value.KnownBlocks - value.OccupiedBlocks ||
            value.Blocks.Count(row => row.State == "occupied") > value.OccupiedBlocks)
        {
            return false;
        }
        return true;
    }

    public static bool Matches(HardwareLayoutFeedbackResult? result, ReadHardwareLayoutFeedbackRequest? request)
    {
        // A success must carry no error message, and a failure must carry a bounded reason token.
        if (!ValidRequest(request) || result is null ||
            (result.Success ? result.ErrorMessage is not null : !KnownReason(result.ErrorMessage)))
        {
            return false;
        }
        if (result.Feedback is not { } value)
        {
            return !result.Success;
        }
        // The filter echo is normalized: a null or whitespace filter expects null, and any other
        // filter expects its trimmed form.
        return ValidSnapshot(value) && value.RuntimeId == request!.ExpectedRuntimeId &&
            value.MountId == request.MountId && value.LayoutId == request.LayoutId &&
            value.CatalogRevision == request.ExpectedCatalogRevision &&
            value.DefinitionRevision == request.ExpectedDefinitionRevision &&
            value.Offset == request.Offset &&
            value.Filter == (string.IsNullOrWhiteSpace(request.Filter) ? null : request.Filter.Trim());
    }

    /// <summary>
    /// An unbound block has no detector address, no change time and only the unknown state; any
    /// change time must be UTC and not after the observation, and hold text appears only on
    /// occupied blocks.
    /// </summary>
    static bool ValidBlock(HardwareBlockFeedback row, DateTimeOffset observedAt) =>
        row is not null && row.BlockId != Guid.Empty && Label(row.Name, 240, true) &&
        row.Kind is "Block" or "Staging" or "Station" or "EngineHouse" or "Industry" or
            "Turntable" or "TransferTable" &&
        row.State is "unknown" or "clear" or "occupied" &&
        (row.ConnectionId is not null
            ? row.ConnectionId != Guid.Empty && Label(row.DetectorAddress, 256, false)
            : row.DetectorAddress is null && row.State == "unknown" && row.LastChangedAtUtc is null) &&
        (row.LastChangedAtUtc is { } changed ? Utc(changed) && changed <= observedAt : row.State == "unknown") &&
        (row.HoldText is null || row.State == "occupied" && Label(row.HoldText, 512, false));

    /// <summary>
    /// The MinValue bound rejects a default, unset timestamp.
    /// </summary>
    static bool Utc(DateTimeOffset value) =>
        value.Offset == TimeSpan.Zero && value > DateTimeOffset.MinValue;

    /// <summary>
    /// Surrogate pairs pass here, unlike the request filter, but a lone surrogate makes the strict
    /// encoder throw and fails the label.
    /// </summary>
    static bool Label(string? value, int maximum, bool allowEmpty)
    {
        if (value is null || value.Length > maximum || !allowEmpty && string.IsNullOrWhiteSpace(value) ||
            value.Any(char.IsControl))
        {
            return false;
        }
        try { StrictUtf8.GetByteCount(value); return true; }
        catch (EncoderFallbackException) { return false; }
    }

}
