using System;
using System.Text.Json.Serialization;
namespace NorraTia.RenvaTor.Contracts;
/// <summary>
/// The request id and stage token travel together with the organization, layout, package path and
/// mounted role.
/// </summary>
public sealed record BriefcaseSyncCancelRequest(Guid RequestId, string StageToken, Guid OrganizationId, Guid LayoutId, string PackagePath, string MountedRole);
/// <summary>
/// [JsonRequired] makes a body without "cancelled" fail to deserialize instead of reading as false,
/// so a truncated answer is never taken as a refusal. Reason may be absent.
/// </summary>
public sealed record BriefcaseSyncCancelResponse([property: JsonRequired] bool Cancelled, string? Reason = null);
public static class BriefcaseStagePullCancelReason
{
    /// <summary>
    /// Wire values, matched exactly. A new constant must also join IsKnown, or every answer
    /// carrying it reads as unknown.
    /// </summary>
    public const string InvalidRequest = "invalid_request";
    public const string StageScopeMismatch = "stage_scope_mismatch";
    public const string StageAlreadyAdmitted = "stage_already_admitted";
    public const string TransferredStageCleanupFailed = "transferred_stage_cleanup_failed";
    public const string StageReceiptUnreadable = "stage_receipt_unreadable";
    public const string RequestIdConflict = "request_id_conflict";
    public const string StagePullCancelDigestUnrecorded = "stage_pull_cancel_digest_unrecorded";
    public const string StagePullCancelCleanupFailed = "stage_pull_cancel_cleanup_failed";
    /// <summary>
    /// The only reason ProvesNothingLeftToCancel accepts without the caller's admission flag.
    /// </summary>
    public const string StagePullNotFound = "stage_pull_not_found";
    /// <summary>Whether <paramref name="reason"/> is one of the bounded, reviewable vocabulary — so a server
    /// or a stored record cannot carry a free-form or secret-bearing reason a client would then forward.
    /// An unknown reason is not trusted: the caller decides its own safe wording rather than echoing it.</summary>
    public static bool IsKnown(string reason) => reason is InvalidRequest or StageScopeMismatch or StagePullNotFound
        or StageAlreadyAdmitted or TransferredStageCleanupFailed or StagePullCancelCleanupFailed
        or StageReceiptUnreadable
        or RequestIdConflict or StagePullCancelDigestUnrecorded;

    /// <summary>Whether <paramref name="reason"/> proves there is nothing left to cancel — a provably clean
    /// success answer. <see cref="StagePullNotFound"/> is the <c>OS-P53</c> not-received proof, always available;
    /// <see cref="StageAlreadyAdmitted"/> is the <c>OS-P54</c> committed-and-durable proof, which the stage-pull
    /// route only gives after it has admitted into the layout logbook <em>here and now</em> and so opts in via
    /// <paramref name="admissionProvenByCaller"/>. Every other terminal reason says the stage may already be moving,
    /// and a cancel there must not be recorded as cancelled.</summary>
    public static bool ProvesNothingLeftToCancel(string reason, bool admissionProvenByCaller = false) =>
        reason == StagePullNotFound || (admissionProvenByCaller && reason == StageAlreadyAdmitted);
}
/// <summary>
/// Terminal, Success and UploadConfirmed are separate flags. The last three parameters default to
/// null, so a status built from the first ten arguments carries no stage token, hash or package.
/// </summary>
public sealed record BriefcaseSyncStatusResponse(
    Guid RequestId, string Stage, bool Terminal, bool Success, bool UploadConfirmed, string PackagePath,
    long SizeBytes, int ChangesMerged, string Summary, string? Error, string? StageToken = null, string? Sha256 = null,
    OperatePackageProjection? Package = null);
