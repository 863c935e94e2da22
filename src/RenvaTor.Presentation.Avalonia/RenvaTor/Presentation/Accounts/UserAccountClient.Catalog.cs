/*
 * Every public member here checks the request first: through CloudCatalogValidation.Valid, by a
 * null test, or by rejecting an empty Guid. A request that fails gets an already-completed task
 * whose failure carries "catalog_request_invalid", and AdmitCatalog is never called. Otherwise the
 * member passes AdmitCatalog a route, a query suffix, a body (null for plain reads) and the
 * failure factory matching its result type. Editor writes go through EditorWrite, which receives
 * the validity already computed, and each failure factory at the end builds an unsuccessful result
 * around the same reason string.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// The catalog members that only hand a request to AdmitCatalog: each names its backend route (the
/// same paths UserAccountHttpTransport maps to a payload kind) and the failure its result carries.
/// </summary>
internal sealed partial class UserAccountClient
{
    /// <summary>
    /// A rejected release never reaches the transport. The empty query string and the request as
    /// body make this a body-carrying call.
    /// </summary>
    public Task<CloudCrewWriteResult> ReleaseCrewAsync(
        CloudCrewReleaseRequest request, CancellationToken cancellationToken = default)
        => CloudCatalogValidation.Valid(request)
            ? AdmitCatalog("/api/v1/catalog/crew/release", "", request, CrewWriteFailure, cancellationToken)
            : Task.FromResult(CrewWriteFailure("catalog_request_invalid"));

    /// <summary>
    /// Shares CrewWriteFailure with ReleaseCrewAsync because both return CloudCrewWriteResult, so
    /// the two routes report failures in one shape.
    /// </summary>
    public Task<CloudCrewWriteResult> LinkCrewThrottleAsync(
        CloudCrewLinkThrottleRequest request, CancellationToken cancellationToken = default)
        => CloudCatalogValidation.Valid(request)
            ? AdmitCatalog("/api/v1/catalog/crew/link-throttle", "", request, CrewWriteFailure, cancellationToken)
            : Task.FromResult(CrewWriteFailure("catalog_request_invalid"));

    /// <summary>
    /// A read with no parameters passes a null body and no query, so there is nothing to validate
    /// before admission.
    /// </summary>
    public Task<CloudOperatingSessionsResult> ListOperatingSessionsAsync(
        CancellationToken cancellationToken = default)
        => AdmitCatalog("/api/v1/catalog/sessions", "", null, OperatingSessionsFailure, cancellationToken);

    /// <summary>
    /// Start and lifecycle both return CloudSessionAuthorityResult, so a failure from either is
    /// built by SessionAuthorityFailure.
    /// </summary>
    public Task<CloudSessionAuthorityResult> StartOperatingSessionAsync(
        CloudSessionStartRequest request, CancellationToken cancellationToken = default)
        => CloudCatalogValidation.Valid(request)
            ? AdmitCatalog("/api/v1/catalog/sessions/start", "", request, SessionAuthorityFailure, cancellationToken)
            : Task.FromResult(SessionAuthorityFailure("catalog_request_invalid"));

    public Task<CloudSessionAuthorityResult> RunSessionLifecycleAsync(
        CloudSessionLifecycleRequest request, CancellationToken cancellationToken = default)
        => CloudCatalogValidation.Valid(request)
            ? AdmitCatalog("/api/v1/catalog/sessions/lifecycle", "", request, SessionAuthorityFailure, cancellationToken)
            : Task.FromResult(SessionAuthorityFailure("catalog_request_invalid"));

    /// <summary>
    /// Ending a session is checked inline rather than through CloudCatalogValidation. A null
    /// request or an empty SessionId fails, and any other request is admitted; note that the
    /// failure branch comes first in this conditional.
    /// </summary>
    public Task<CloudSessionEndResult> EndOperatingSessionAsync(
        CloudSessionEndRequest request, CancellationToken cancellationToken = default)
        => request is null || request.SessionId == Guid.Empty
            ? Task.FromResult(SessionEndFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/sessions/end", "", request, SessionEndFailure, cancellationToken);

    /// <summary>
    /// The empty Guid is rejected before formatting. A valid id is written with the "D" format,
    /// giving a query such as "?layoutId=" followed by the hyphenated 36-character form.
    /// </summary>
    public Task<CloudOpsReadinessResult> GetOpsReadinessAsync(
        Guid layoutId, CancellationToken cancellationToken = default)
        => layoutId == Guid.Empty
            ? Task.FromResult(OpsReadinessFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/ops-readiness", $"?layoutId={layoutId:D}", null,
                OpsReadinessFailure, cancellationToken);

    /// <summary>
    /// A parameterless read of the element palette, admitted without a body.
    /// </summary>
    public Task<CloudElementTypesResult> ListElementTypesAsync(
        CancellationToken cancellationToken = default)
        => AdmitCatalog("/api/v1/catalog/element-palette", "", null, ElementTypesFailure, cancellationToken);

    /// <summary>
    /// Reads the stored interface preferences. Like the other reads, it relies on AdmitCatalog for
    /// every check beyond the route itself.
    /// </summary>
    public Task<CloudInterfacePreferencesResult> GetInterfacePreferencesAsync(
        CancellationToken cancellationToken = default)
        => AdmitCatalog("/api/v1/catalog/user-preferences", "", null, PreferencesFailure, cancellationToken);

    /// <summary>
    /// Only a null request is refused here. Its contents are not checked before admission, and a
    /// failure is reported as a CloudCatalogAcknowledgementResult.
    /// </summary>
    public Task<CloudCatalogAcknowledgementResult> SaveInterfacePreferencesAsync(
        CloudSavePreferencesRequest request, CancellationToken cancellationToken = default)
        => request is null
            ? Task.FromResult(AcknowledgementFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/user-preferences/save", "", request,
                AcknowledgementFailure, cancellationToken);

    /// <summary>
    /// The backshop routes sit outside the "/api/v1/catalog" prefix but still go through
    /// AdmitCatalog, with BackshopFailure as their failure factory.
    /// </summary>
    public Task<CloudBackshopResult> GetBackshopTodayAsync(
        CancellationToken cancellationToken = default)
        => AdmitCatalog("/api/v1/backshop/today", "", null, BackshopFailure, cancellationToken);

    /// <summary>
    /// The work item id travels in the query string, so an empty id is refused before the URL is
    /// formed.
    /// </summary>
    public Task<CloudBackshopResult> GetBackshopWorkItemAsync(
        Guid workItemId, CancellationToken cancellationToken = default)
        => workItemId == Guid.Empty
            ? Task.FromResult(BackshopFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/backshop/work-item", $"?workItemId={workItemId:D}", null,
                BackshopFailure, cancellationToken);

    /// <summary>
    /// An empty layout id is refused here. A valid one becomes a "D"-formatted query parameter, as
    /// in GetOpsReadinessAsync.
    /// </summary>
    public Task<CloudEditorDocumentResult> GetEditorDocumentAsync(
        Guid layoutId, CancellationToken cancellationToken = default)
        => layoutId == Guid.Empty
            ? Task.FromResult(EditorDocumentFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/editor/document", $"?layoutId={layoutId:D}", null,
                EditorDocumentFailure, cancellationToken);

    /// <summary>
    /// Validity is computed here, where the request still has its concrete type, and handed to
    /// EditorWrite as a bool, because EditorWrite receives the request only as object.
    /// </summary>
    public Task<CloudEditorWriteResult> CreateCellAsync(
        CloudEditorCreateCellRequest request, CancellationToken cancellationToken = default)
        => EditorWrite("/api/v1/catalog/editor/cell/create", request, CloudCatalogValidation.Valid(request), cancellationToken);

    public Task<CloudEditorWriteResult> UpdateCellAsync(
        CloudEditorUpdateCellRequest request, CancellationToken cancellationToken = default)
        => EditorWrite("/api/v1/catalog/editor/cell/update", request, CloudCatalogValidation.Valid(request), cancellationToken);

    public Task<CloudEditorWriteResult> MoveCellAsync(
        CloudEditorMoveCellRequest request, CancellationToken cancellationToken = default)
        => EditorWrite("/api/v1/catalog/editor/cell/move", request, CloudCatalogValidation.Valid(request), cancellationToken);

    public Task<CloudEditorWriteResult> DeleteCellAsync(
        CloudEditorDeleteCellRequest request, CancellationToken cancellationToken = default)
        => EditorWrite("/api/v1/catalog/editor/cell/delete", request, CloudCatalogValidation.Valid(request), cancellationToken);

    public Task<CloudEditorWriteResult> CreatePanelAsync(
        CloudEditorCreatePanelRequest request, CancellationToken cancellationToken = default)
        => EditorWrite("/api/v1/catalog/editor/panel/create", request, CloudCatalogValidation.Valid(request), cancellationToken);

    public Task<CloudEditorWriteResult> ResizePanelAsync(
        CloudEditorResizePanelRequest request, CancellationToken cancellationToken = default)
        => EditorWrite("/api/v1/catalog/editor/panel/resize", request, CloudCatalogValidation.Valid(request), cancellationToken);

    public Task<CloudEditorWriteResult> DeriveGraphAsync(
        CloudEditorDeriveGraphRequest request, CancellationToken cancellationToken = default)
        => EditorWrite("/api/v1/catalog/editor/graph/derive", request, CloudCatalogValidation.Valid(request), cancellationToken);

    public Task<CloudEditorWriteResult> GroupSignalCellsAsync(
        CloudEditorGroupSignalsRequest request, CancellationToken cancellationToken = default)
        => EditorWrite("/api/v1/catalog/editor/signal-group/create", request, CloudCatalogValidation.Valid(request), cancellationToken);

    public Task<CloudEditorWriteResult> UngroupSignalMastAsync(
        CloudEditorUngroupMastRequest request, CancellationToken cancellationToken = default)
        => EditorWrite("/api/v1/catalog/editor/signal-group/ungroup", request, CloudCatalogValidation.Valid(request), cancellationToken);

    public Task<CloudEditorWriteResult> ReassignSignalAspectFamilyAsync(
        CloudEditorAspectFamilyRequest request, CancellationToken cancellationToken = default)
        => EditorWrite("/api/v1/catalog/editor/signal-group/aspect-family", request, CloudCatalogValidation.Valid(request), cancellationToken);

    /// <summary>
    /// Reads the editor lock for one layout, and an empty layout id fails without a request.
    /// </summary>
    public Task<CloudLayoutSessionLockResult> GetLayoutSessionLockAsync(
        Guid layoutId, CancellationToken cancellationToken = default)
        => layoutId == Guid.Empty
            ? Task.FromResult(SessionLockFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/editor/session-lock", $"?layoutId={layoutId:D}", null,
                SessionLockFailure, cancellationToken);

    /// <summary>
    /// The Melraren members check only for null (or an empty layout id), leaving content checks to
    /// AdmitCatalog's path.
    /// </summary>
    public Task<CloudMelrarenSessionResult> StartMelrarenSessionAsync(
        CloudMelrarenStartRequest request, CancellationToken cancellationToken = default)
        => request is null
            ? Task.FromResult(MelrarenSessionFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/melraren/start", "", request, MelrarenSessionFailure, cancellationToken);

    public Task<CloudMelrarenTurnResult> SubmitMelrarenTurnAsync(
        CloudMelrarenTurnRequest request, CancellationToken cancellationToken = default)
        => request is null
            ? Task.FromResult(MelrarenTurnFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/melraren/turn", "", request, MelrarenTurnFailure, cancellationToken);

    /// <summary>
    /// The layout id is appended as a "D"-formatted query, and an empty id is answered with
    /// MelrarenRulebookFailure at once.
    /// </summary>
    public Task<CloudMelrarenRulebookResult> GetMelrarenRulebookForLayoutAsync(
        Guid layoutId, CancellationToken cancellationToken = default)
        => layoutId == Guid.Empty
            ? Task.FromResult(MelrarenRulebookFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/melraren/rulebook-for-layout", $"?layoutId={layoutId:D}", null,
                MelrarenRulebookFailure, cancellationToken);

    /// <summary>
    /// A null confirmation fails with MelrarenConfirmFailure, whose result has one more field than
    /// the other failure shapes.
    /// </summary>
    public Task<CloudMelrarenConfirmResult> ConfirmMelrarenProposalAsync(
        CloudMelrarenConfirmRequest request, CancellationToken cancellationToken = default)
        => request is null
            ? Task.FromResult(MelrarenConfirmFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/melraren/confirm", "", request, MelrarenConfirmFailure, cancellationToken);

    /// <summary>
    /// Both ops-session listings return CloudOpsSessionsResult and share OpsSessionsFailure.
    /// </summary>
    public Task<CloudOpsSessionsResult> ListOpsSessionsAsync(CancellationToken cancellationToken = default)
        => AdmitCatalog("/api/v1/catalog/ops-sessions", "", null, OpsSessionsFailure, cancellationToken);

    /// <summary>
    /// Participants are listed per session, so an empty session id is refused before the query is
    /// formed.
    /// </summary>
    public Task<CloudOpsSessionsResult> ListOpsParticipantsAsync(
        Guid sessionId, CancellationToken cancellationToken = default)
        => sessionId == Guid.Empty
            ? Task.FromResult(OpsSessionsFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/ops-sessions/participants", $"?sessionId={sessionId:D}", null,
                OpsSessionsFailure, cancellationToken);

    /// <summary>
    /// A null create request fails with OpsReceiptFailure without reaching the transport.
    /// </summary>
    public Task<CloudOpsSessionReceiptResult> CreateOpsSessionAsync(
        CloudOpsSessionCreateRequest request, CancellationToken cancellationToken = default)
        => request is null
            ? Task.FromResult(OpsReceiptFailure("catalog_request_invalid"))
            : AdmitCatalog("/api/v1/catalog/ops-sessions/create", "", request, OpsReceiptFailure, cancellationToken);

    /// <summary>
    /// Branches on the caller's validity flag: true admits the write with an empty query, and false
    /// returns a completed EditorWriteFailure.
    /// </summary>
    private Task<CloudEditorWriteResult> EditorWrite(string path, object request, bool valid,
        CancellationToken cancellationToken)
        => valid
            ? AdmitCatalog(path, "", request, EditorWriteFailure, cancellationToken)
            : Task.FromResult(EditorWriteFailure("catalog_request_invalid"));

    /// <summary>
    /// Each factory builds a result with success false, a CatalogUnavailable value from
    /// UserAccountHttpTransport for the same reason, and a null payload.
    /// </summary>
    private static CloudOperatingSessionsResult OperatingSessionsFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudSessionAuthorityResult SessionAuthorityFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudOpsReadinessResult OpsReadinessFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudElementTypesResult ElementTypesFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudInterfacePreferencesResult PreferencesFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudCatalogAcknowledgementResult AcknowledgementFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudBackshopResult BackshopFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudEditorDocumentResult EditorDocumentFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudEditorWriteResult EditorWriteFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    private static CloudLayoutSessionLockResult SessionLockFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason);
    /// <summary>
    /// This result takes one more trailing argument, also null on failure, after the reason.
    /// </summary>
    private static CloudMelrarenConfirmResult MelrarenConfirmFailure(string reason) =>
        new(false, UserAccountHttpTransport.CatalogUnavailable(reason), null, reason, null);
}
