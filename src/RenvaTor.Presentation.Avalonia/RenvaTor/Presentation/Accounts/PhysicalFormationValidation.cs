/*
 * Checks that a physical formation snapshot is consistent on its own and that a formation result
 * answers exactly the request that produced it. ValidSnapshot checks one snapshot's bounds and
 * uniqueness. SameScope compares two startup scopes field by field. Matches builds on both: it
 * ties a result to its request, and when a previous snapshot is given it also requires that
 * revisions never move backward.
 */
namespace RenvaTor.Presentation.Accounts;

using System;
using System.Linq;
using RenvaTor.Runtime.Contracts;

/// <summary>Validates exact model/result continuity independently of transport.</summary>
public static class PhysicalFormationValidation
{
    /// <summary>
    /// Any failed check returns false. Revision must lie between 1 and long.MaxValue minus one, and
    /// SavedRevision may not exceed it. Member and stock rolling-stock ids must each be distinct,
    /// and stock rows may not be locomotives or be both assigned and detached.
    /// </summary>
    public static bool ValidSnapshot(PhysicalFormationSnapshot? value)
    {
        // The page must equal its own clamp to the last page. With TotalStock 130 and PageSize 64
        // that is (129)/64 = 2, and with TotalStock 0 integer division gives 0.
        if (value is null || value.Scope is null || !value.Scope.ExpectedSessionId.HasValue ||
            !PhysicalStartupProtocol.ValidRequest(value.Scope, "/api/v1/organization-files/physical-startup/read") ||
            value.OrganizationId == Guid.Empty || value.TrainId == Guid.Empty || value.Revision is < 1 or long.MaxValue ||
            value.SavedRevision is < 0 || value.SavedRevision > value.Revision || value.LengthMm is { } length &&
            (!double.IsFinite(length) || length is <= 0 or > 1_000_000) || value.Members.IsDefault ||
            value.Members.Length > 512 || value.Members.Any(row => !SimulationFormationValidation.ValidEquipment(row)) ||
            value.Members.Select(row => row.RollingStockId).Distinct().Count() != value.Members.Length ||
            value.Stock.IsDefault || value.Stock.Length > 64 || value.Page < 0 || value.PageSize != 64 ||
            value.TotalStock < 0 || value.Stock.Length > value.TotalStock || !SimulationFormationValidation.ValidSearch(value.Search) ||
            value.Search != value.Search.Trim() || value.Page != Math.Min(value.Page, Math.Max(0L, (value.TotalStock - 1L) / value.PageSize)) ||
            value.Reason is not null && !PhysicalStartupValidation.ValidReason(value.Reason) ||
            !value.Stock.All(row => row is not null && SimulationFormationValidation.ValidEquipment(row.Equipment) &&
                !row.Equipment.IsLocomotive && row.AssignedTrainId != Guid.Empty && row.DetachedCutId != Guid.Empty &&
                !(row.AssignedTrainId.HasValue && row.DetachedCutId.HasValue) &&
                (row.KnownLengthMm is not { } known || known is > 0 and <= 1_000_000 && double.IsFinite(known))) ||
            value.Stock.Select(row => row.Equipment.RollingStockId).Distinct().Count() != value.Stock.Length)
        {
            return false;
        }
        return true; }

    /// <summary>
    /// Session ids match only if both are null or both hold the same value.
    /// </summary>
    public static bool SameScope(PhysicalStartupRequest left, PhysicalStartupRequest right) =>
        left.MountId == right.MountId && left.LayoutId == right.LayoutId && left.ExpectedCatalogRevision == right.ExpectedCatalogRevision &&
        left.ExpectedDefinitionRevision == right.ExpectedDefinitionRevision && left.ExpectedRuntimeId == right.ExpectedRuntimeId &&
        ((left.ExpectedSessionId is null) == (right.ExpectedSessionId is null)) && (left.ExpectedSessionId is null ||
            left.ExpectedSessionId.Value == right.ExpectedSessionId!.Value);

    /// <summary>
    /// Returns false for an invalid request, for an error message on success, or for an invalid
    /// reason on failure.
    /// </summary>
    public static bool Matches(PhysicalFormationResult result, PhysicalFormationRequest? request, string path, PhysicalFormationSnapshot? previous = null)
    {
        if (!PhysicalFormationProtocol.ValidRequest(request, path) || result is null || result.Success && result.ErrorMessage is not null ||
            !result.Success && !PhysicalStartupValidation.ValidReason(result.ErrorMessage))
        {
            return false;
        }
        PhysicalFormationSnapshot? value = result.Formation;
        // A result without a formation is acceptable only as a failure.
        if (value is not { } formation)
        {
            return !result.Success;
        }
        // The request page is clamped the same way before comparison. For example, a requested
        // page 5 with 130 stock rows must come back as page 2.
        if (!ValidSnapshot(formation) || !SameScope(formation.Scope, request!.Startup) || formation.TrainId != request.TrainId ||
            formation.Search != request.Search.Trim() || formation.Page != Math.Min(request.Page, Math.Max(0, (formation.TotalStock - 1L) / formation.PageSize)) ||
            previous is not null && (!SameScope(previous.Scope, formation.Scope) || previous.TrainId != formation.TrainId ||
                previous.OrganizationId != formation.OrganizationId || formation.Revision < previous.Revision ||
                formation.SavedRevision < previous.SavedRevision))
        {
            return false;
        }
        // Failures and read requests carry no change to verify, so scope and continuity checks are
        // enough.
        if (!result.Success || path == "/api/v1/organization-files/physical-formation/read")
        {
            return true;
        }
        var change = request.Change;
        // A write must advance past the expected revision and be fully saved. Its non-locomotive
        // members must follow the order of change.CarIds. Locomotives and any previously seen
        // equipment must keep the same identity, ignoring position.
        return formation.Revision > change.ExpectedRevision && formation.SavedRevision == formation.Revision &&
            formation.LengthMm == change.LengthMm && formation.Members.Where(row => !row.IsLocomotive).Select(row => row.RollingStockId)
            .SequenceEqual(change.CarIds) && (previous is null || formation.Members.Where(row => row.IsLocomotive)
            .Select(Identity).SequenceEqual(previous.Members.Where(row => row.IsLocomotive).Select(Identity))) &&
            (previous is null || previous.Members.Concat(previous.Stock.Select(row => row.Equipment)).All(old =>
                formation.Members.FirstOrDefault(row => row.RollingStockId == old.RollingStockId) is not { } row ||
                Identity(old) == Identity(row)));
    }

    /// <summary>
    /// Clears DeclaredPosition so that equality compares everything except position.
    /// </summary>
    static SimulationConductorEquipment Identity(SimulationConductorEquipment row) =>
        row with { DeclaredPosition = null };
}
