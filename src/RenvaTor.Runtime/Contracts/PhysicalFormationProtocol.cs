using System.Linq;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Stable operator-only physical wire contracts.</summary>
public static class PhysicalFormationProtocol
{
    /// <summary>The exact stateless formation path.</summary>
    public const string ReadPath = "/api/v1/organization-files/physical-formation/read";
    /// <summary>The exact stateless formation save path.</summary>
    public const string SavePath = "/api/v1/organization-files/physical-formation/save";
    /// <summary>Maximum accepted request body.</summary>
    public const int MaximumRequestBytes = 32 * 1024;
    /// <summary>Maximum accepted response body.</summary>
    public const int MaximumResponseBytes = 256 * 1024;

    /// <summary>
    /// The path picks the mode. Read must carry no Change and save must carry one. Any other path
    /// is rejected.
    /// </summary>
    public static bool ValidRequest(PhysicalFormationRequest? request, string path)
    {
        // Startup is checked against the startup read path, not the formation path. Search may be
        // empty.
        if (request is not { Startup: { ExpectedSessionId: not null } startup } || !PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read") || request.TrainId == Guid.Empty
            || request.Page is < 0 or > 100_000 || request.Search is null || request.Search.Length > 80 || request.Search.Any(char.IsControl))
        {
            return false;
        }
        if (path == ReadPath) return request.Change is null;
        // Save must repeat the request's page and search. Revision is 1 to int.MaxValue-1. A
        // default car array fails, but an empty one passes. Cars are at most 512, each non-empty
        // and distinct.
        return path == SavePath && request.Change is { ExpectedRevision: > 0 and < int.MaxValue, Page: var page, Search: var search, LengthMm: double length } change
            && page == request.Page && search == request.Search && double.IsFinite(length) && length is > 0 and <= 1_000_000
            && !change.CarIds.IsDefault && change.CarIds.Length <= 512 && change.CarIds.All(id => id != Guid.Empty) && change.CarIds.Distinct().Count() == change.CarIds.Length;
    }
}

/// <param name="Startup">Fresh physical startup authority. Metering clients obtain it through lifecycle/read first.</param>
/// <param name="TrainId">Physical composition identifier within the exact session and car workspace.</param>
/// <param name="Page">Zero-based car page requested by the authenticated operator.</param>
public sealed record PhysicalFormationRequest(PhysicalStartupRequest Startup, Guid TrainId, int Page = 0, string Search = "", SimulationFormationRequest? Change = null);
/// <param name="Formation">Exact train and immutable car page with server-owned revision and availability. Serialized
/// diagnostics may disclose stable ownership or class identifiers absent from the rendered row DTOs; UI clients remain
/// display-only.</param>
public sealed record PhysicalFormationResult(bool Success, PhysicalFormationSnapshot? Formation, string ErrorMessage);
