namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Stable reason codes for trusted read-only interlocking route definition transfer.
/// </summary>
public static class InterlockingRouteDefinitionProtocol
{
    /// <summary>Organization-scoped read path under the trusted organization protocol.</summary>
    public const string ReadPath = "/api/v1/organization-files/interlocking-routes/read";

    /// <summary>Maximum accepted mount, layout, and definition-revision request.</summary>
    public const int MaximumRequestBytes = 1024;

    /// <summary>Maximum accepted route-definition rows at the transport edge.</summary>
    public const int MaximumRoutes = 4096;

    /// <summary>Maximum accepted detail rows for one route definition.</summary>
    public const int MaximumRowsPerRoute = 512;

    /// <summary>
    /// Maximum accepted response body.
    /// </summary>
    public const int MaximumResponseBytes = 8388608;

    /// <summary>The mount branch definition revision changed during the snapshot.</summary>
    public const string RevisionChanged = "interlocking_route_definitions_revision_changed";

    /// <summary>Route projections are temporarily unavailable.</summary>
    public const string Unavailable = "interlocking_route_definitions_unavailable";

    /// <summary>The mount, layout, and revision request is malformed.</summary>
    public const string RequestInvalid = "interlocking_route_definitions_request_invalid";

    /// <summary>Whether a request has nonempty identities and a positive definition revision.</summary>
    public static bool ValidRequest(InterlockingRouteDefinitionRequest? request) =>
        request is not null
            && request.MountId != Guid.Empty
            && request.LayoutId != Guid.Empty
            && request.DefinitionRevision > 0;
}
