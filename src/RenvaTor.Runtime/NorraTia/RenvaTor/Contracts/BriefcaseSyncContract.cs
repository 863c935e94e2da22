using System.Text.Json;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>Controller-local HTTP surface used by the portable PelvaVan web admin to operate BeagleCommands' briefcase adapter.</summary>
public static class BriefcaseSyncContract
{
    /// <summary>Starts one controller-local Entropy Storm copy after the Chromium dialog supplies a mounted controller-root alias.</summary>
    public const string StartPath = "/api/v1/operate/briefcase-sync";

    /// <summary>Returns the latest controller-local Entropy Storm copy attempt without reaching the source briefcase.</summary>
    public const string StatusPath = "/api/v1/operate/briefcase-sync/status";

    /// <summary>Requests cancellation of the active Entropy Storm copy while preserving its request-addressed failure record.</summary>
    public const string CancelPath = "/api/v1/operate/briefcase-sync/cancel";

    /// <summary>The wire value of <see cref="BriefcaseSyncOperation.Pull"/>.</summary>
    public const string PullOperation = "pull";

    /// <summary>The wire value of <see cref="BriefcaseSyncOperation.StagePull"/>.</summary>
    public const string StagePullOperation = "stage_pull";

    /// <summary>The wire value of <see cref="BriefcaseSyncOperation.TerminalRoundTrip"/> — the standalone terminal's every-time sync.</summary>
    public const string TerminalRoundTripOperation = "terminal_round_trip";

    /// <summary>The wire value of <see cref="BriefcaseSyncOperation.DeferredUpload"/>.</summary>
    public const string DeferredUploadOperation = "deferred_upload";

    /// <summary>The wire value of the mounted package role that accepts source uploads and carries no destination refresh.</summary>
    public const string AirGappedRole = "air_gapped";

    /// <summary>The wire value of the mounted package role that accepts staged connected-cache refreshes.</summary>
    public const string ConnectedCacheRole = "connected_cache";

    /// <summary>A mutually-exclusive controller-local copy has a request but has not yet claimed it.</summary>
    public const string QueuedStage = "queued";

    /// <summary>BeagleCommands is rebuilding the single private current package before the complete package is copied back.</summary>
    public const string ResealingStage = "resealing";

    /// <summary>BeagleCommands is atomically placing the current package in its one-revision air-gapped agreement.</summary>
    public const string UploadingStage = "uploading";

    /// <summary>BeagleCommands is converting the one-revision connected-cache hardlink to its own current private copy.</summary>
    public const string RefreshingStage = "refreshing";

    /// <summary>BeagleCommands atomically moved the copied connected package into controller-local cache staging.</summary>
    public const string StagedStage = "staged";

    /// <summary>BeagleCommands is deterministically removing and copying the controller-edited input images locally.</summary>
    public const string RemountingStage = "remounting";

    /// <summary>The package copy completed successfully.</summary>
    public const string CompletedStage = "completed";

    /// <summary>A valid one-reader-safe controller source has been published for non-simultaneous upload.</summary>
    public const string DeferredUploadStage = "deferred_upload";

    /// <summary>A superseded administrator slot publication no longer matches the controller's current deferred source.</summary>
    public const string PendingUploadStage = "pending_upload";

    /// <summary>A staged connected refresh is awaiting the reader-safe source publication.</summary>
    public const string PendingRefreshStage = "pending_refresh";

    /// <summary>The request did not complete and its detail is reported by the matching status request.</summary>
    public const string FailedStage = "failed";

    /// <summary>The mounted-root directory that confines an atomic staging package path from its first publication.</summary>
    public const string StagingDirectoryName = ".staging";

    /// <summary>The controller-generated request tail carried by a route's temporary staging alias.</summary>
    public const int ConnectedStageSourceRequestSuffixLength = 32;

    /// <summary>
    /// One connected-cache route's immutable source filename. Pairing the layout identifier with that route's current
    /// controller-generated request suffix lets the authority consume the exact accepted alias while preserving any
    /// newer staged request for its synchronous successor in the same route.
    /// </summary>
    public static string ConnectedStageSourceFileName(Guid layoutId, string requestSuffix)
        => $"layout-{layoutId:D}-{requestSuffix}.rspkg";

    /// <summary>Wire JSON uses the web serializer defaults (camel-case, case-insensitive property names).</summary>
    public static readonly JsonSerializerOptions JsonSerializerOptions = new(JsonSerializerDefaults.Web);
}

/// <summary>Chromium-authored command to sync one selected layout while a controller-selected source is mounted locally.</summary>
/// <param name="RequestId">One controller-generated request identifier echoed by the synchronous response and status view.</param>
/// <param name="Operation">
/// The explicit operation name, one of the wire operation values of <see cref="BriefcaseSyncContract"/>.
/// </param>
/// <param name="OrganizationId">The authenticated administrator's accepted organization when authority is present.</param>
/// <param name="LayoutId">The already-open, unsaved-changes-clean layout chosen by the administrator.</param>
/// <param name="CompletedSessionId">The administrator's exact local checkpoint and controller credential context.</param>
/// <param name="PackagePath">A controller-local path Chromium selected, e.g. an assigned LETTER: briefcase root.</param>
/// <param name="MountedRole">The mounted package's own hash-verified role, air_gapped or connected_cache.</param>
/// <param name="StageToken">The controller-generated alias matching one staged controller-local package identity.</param>
public sealed record BriefcaseSyncStartRequest(
    Guid RequestId,
    string Operation,
    Guid? OrganizationId,
    Guid LayoutId,
    Guid? CompletedSessionId,
    string PackagePath,
    string MountedRole,
    string? StageToken = null);

/// <summary>Machine-readable outcome of validating one controller-local Entropy Storm copy request.</summary>
/// <param name="Accepted">True only when the request was accepted for this operation shape.</param>
/// <param name="RequestId">The request identifier this outcome answers.</param>
/// <param name="Reason">A stable mutually-exclusive outcome token for controller-local logging and support.</param>
/// <param name="StageToken">The accepted staging alias, when the operation produced one.</param>
public sealed record BriefcaseSyncStartResponse(
    bool Accepted,
    Guid RequestId,
    string Reason,
    string? StageToken = null);
