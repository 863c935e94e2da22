using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>The physical-startup routes: their paths, the body limit and the shape of a valid request.</summary>
public static class PhysicalStartupProtocol
{
    public const string ReadPath = "/api/v1/organization-files/physical-startup/read";
    public const int MaxRequestBytes = 65_536;

    private static readonly ImmutableHashSet<string> Paths = ImmutableHashSet.Create(StringComparer.Ordinal,
        ReadPath,
        "/api/v1/organization-files/physical-startup/prepare",
        "/api/v1/organization-files/physical-startup/clock",
        "/api/v1/organization-files/physical-startup/refresh-episode",
        "/api/v1/organization-files/physical-startup/accept-state",
        "/api/v1/organization-files/physical-startup/reset-devices",
        "/api/v1/organization-files/physical-startup/stop-reset",
        "/api/v1/organization-files/physical-startup/adopt-locomotive",
        "/api/v1/organization-files/physical-startup/place-train",
        "/api/v1/organization-files/physical-startup/release");

    /// <summary>Every physical-startup path but the read changes runtime state.</summary>
    public static bool IsMutation(string path) => Paths.Contains(path) && path != ReadPath;

    /// <summary>
    /// A request names its mount, layout and runtime, and the catalog and definition revisions it
    /// expects; optional ids are absent or non-empty.
    /// </summary>
    public static bool ValidRequest(PhysicalStartupRequest? request, string path) =>
        request is not null && Paths.Contains(path) &&
        request.MountId != Guid.Empty && request.LayoutId != Guid.Empty &&
        request.ExpectedRuntimeId != Guid.Empty &&
        request.ExpectedCatalogRevision > 0 && request.ExpectedDefinitionRevision > 0 &&
        request.ExpectedSessionId != Guid.Empty && request.RollingStockId != Guid.Empty &&
        request.OutputConnectionId != Guid.Empty && request.TrainId != Guid.Empty &&
        request.CurrentBlockId != Guid.Empty && request.FacingEdgeId != Guid.Empty &&
        !request.OccupiedBlockIds.IsDefault && !request.OccupiedBlockIds.Contains(Guid.Empty);
}
