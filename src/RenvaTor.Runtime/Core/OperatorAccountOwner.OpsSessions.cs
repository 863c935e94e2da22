/*
 * Forwards ops-session, role-panel, rulebook and episode-context requests to the cloud client, and
 * turns train-inventory and driver-usage uploads into typed answers. Each catalog method passes
 * the caller's expected account snapshot and a lambda that takes a grant and token to
 * RunCatalogAsync, which supplies both. The two upload methods capture a grant themselves and
 * check it against the given organization. After the cloud call they check again that the grant is
 * still current, then map exceptions, refusals and result reasons to outcome enums and reason
 * strings. ObserveOrganizationSignIn passes successful active organization sign-ins to the
 * OrganizationSignedIn callback.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Authentication.Cloud;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The App-facing owner of the single signed-in user account. Registration,
/// sign-in, password recovery, session refresh, sign-out, agreement acceptance,
/// and safe snapshots are singular commands over Cloud authority and the
/// device-local encrypted account file; it does not mutate simulation,
/// Topology, map, issue, or hierarchy state.
/// </summary>
internal sealed partial class OperatorAccountOwner : IDisposable, IAsyncDisposable
{
    // Cloud V31 Episode context reads are scoped-supervisor catalog state, not
    // replicated gameplay/hierarchy mutation. The App receives only closed
    // snapshots and can retry admission without changing the owned serial editors.
    internal Task<CatalogOutcome<CloudMelrarenRulebook>> GetMelrarenRulebookForLayoutAsync(
        UserAccountSnapshot expected,
        Guid layoutId,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetMelrarenRulebookForLayoutAsync(grant, layoutId, token),
            cancellationToken);

    /// <summary>
    /// The cloud method group is passed as it is, because its parameters already match the
    /// grant-and-token delegate that RunCatalogAsync invokes.
    /// </summary>
    internal Task<CatalogOutcome<CloudOpsSessionSnapshot>> GetOpsSessionsAsync(
        UserAccountSnapshot expected,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            cloud.GetOpsSessionsAsync,
            cancellationToken);

    /// <summary>
    /// The lambda captures sessionId, so RunCatalogAsync only ever supplies the grant and token;
    /// every catalog method below that takes extra arguments follows the same pattern.
    /// </summary>
    internal Task<CatalogOutcome<CloudSessionEnd>> EndOpsSessionAsync(
        UserAccountSnapshot expected,
        Guid sessionId,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.EndOpsSessionAsync(grant, sessionId, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudOpsSessionSnapshot>> GetOpsSessionParticipantsAsync(
        UserAccountSnapshot expected,
        Guid sessionId,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetOpsSessionParticipantsAsync(grant, sessionId, token),
            cancellationToken);

    /// <summary>
    /// The create request goes to the cloud unchanged, so it is never checked or rewritten here.
    /// </summary>
    internal Task<CatalogOutcome<CloudOpsSessionReceipt>> CreateOpsSessionAsync(
        UserAccountSnapshot expected,
        CloudOpsSessionCreateRequest request,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.CreateOpsSessionAsync(grant, request, token),
            cancellationToken);

    /// <summary>
    /// Joining and the lifecycle call below both return a CloudOpsSessionAction wrapped in the same
    /// CatalogOutcome shape.
    /// </summary>
    internal Task<CatalogOutcome<CloudOpsSessionAction>> JoinOpsSessionAsync(
        UserAccountSnapshot expected,
        Guid sessionId,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.JoinOpsSessionAsync(grant, sessionId, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudOpsSessionAction>> RunOpsSessionLifecycleAsync(
        UserAccountSnapshot expected,
        CloudOpsSessionLifecycleRequest request,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.RunOpsSessionLifecycleAsync(grant, request, token),
            cancellationToken);

    /// <summary>
    /// Dispatch-plane reports go through the same grant-checked path as reads, so a report made
    /// under a stale snapshot is handled like any other catalog call.
    /// </summary>
    internal Task<CatalogOutcome<CloudDispatchPlaneReceipt>> ReportDispatchPlaneAsync(
        UserAccountSnapshot expected, CloudDispatchPlaneReport report, CancellationToken cancellationToken = default)
        => RunCatalogAsync(
            expected,
            (grant, token) => cloud.ReportDispatchPlaneAsync(grant, report, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudOpsLayoutState>> GetOpsSessionStateAsync(
        UserAccountSnapshot expected,
        Guid sessionId,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetOpsSessionStateAsync(grant, sessionId, token),
            cancellationToken);

    /// <summary>
    /// The role-panel reads share the CloudRolePanelSnapshot result type and take the roleKey as
    /// given, with no validation in this layer.
    /// </summary>
    internal Task<CatalogOutcome<CloudRolePanelSnapshot>> GetRolePanelDefinitionAsync(
        UserAccountSnapshot expected,
        string roleKey,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetRolePanelDefinitionAsync(grant, roleKey, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudRolePanelSnapshot>> GetRolePanelKpisAsync(
        UserAccountSnapshot expected,
        string roleKey,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetRolePanelKpisAsync(grant, roleKey, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudRolePanelSnapshot>> GetRolePanelBriefingAsync(
        UserAccountSnapshot expected,
        string roleKey,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetRolePanelBriefingAsync(grant, roleKey, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudRolePanelSnapshot>> GetRolePanelInitiativesAsync(
        UserAccountSnapshot expected,
        string roleKey,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetRolePanelInitiativesAsync(grant, roleKey, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudRolePanelSnapshot>> GetRolePanelCalendarAsync(
        UserAccountSnapshot expected,
        string roleKey,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetRolePanelCalendarAsync(grant, roleKey, token),
            cancellationToken);

    /// <summary>
    /// The decision lookup adds a tag and item id to the role key; all three reach the cloud call
    /// as given.
    /// </summary>
    internal Task<CatalogOutcome<CloudRolePanelSnapshot>> GetRolePanelDecisionAsync(
        UserAccountSnapshot expected,
        string roleKey,
        string tag,
        Guid itemId,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) =>
                cloud.GetRolePanelDecisionAsync(grant, roleKey, tag, itemId, token),
            cancellationToken);

    /// <summary>
    /// includeClosed is forwarded as given to the board-packet request.
    /// </summary>
    internal Task<CatalogOutcome<CloudRolePanelSnapshot>> GetRolePanelBoardPacketAsync(
        UserAccountSnapshot expected,
        string roleKey,
        bool includeClosed,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) =>
                cloud.GetRolePanelBoardPacketAsync(grant, roleKey, includeClosed, token),
            cancellationToken);

    /// <summary>
    /// Recording a decision is a write, yet it uses the same RunCatalogAsync wrapper as the reads
    /// above.
    /// </summary>
    internal Task<CatalogOutcome<CloudPanelDecisionReceipt>> RecordPanelDecisionAsync(
        UserAccountSnapshot expected,
        CloudPanelDecisionRequest request,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            (grant, token) => cloud.RecordPanelDecisionAsync(grant, request, token),
            cancellationToken);

    // Desktop train inventory uses the operator's V31 Cloud grant. The sync
    // layer delivers only observed accepted answers here; rejection schema and
    // a typed refusal become its durable lifecycle instead of ambient App calls.
    internal async Task<DesktopTrainSyncUploadAnswer> SyncDesktopTrainsAsync(
        Guid organizationId,
        Guid layoutId,
        byte[] batch,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the grant is captured, so a token that is already
        // cancelled throws and never yields a Waiting answer.
        cancellationToken.ThrowIfCancellationRequested();
        // With no grant, the answer is Waiting with "auth_required", so the sync layer can try
        // again later instead of dropping the batch.
        if (!TryCaptureGrant(out var grant, out var identity))
            return new DesktopTrainSyncUploadAnswer(DesktopTrainSyncUploadOutcome.Waiting, null, "auth_required", null);
        // The captured identity must equal the organization the batch was built for; a mismatch
        // reports AccountChanged before any upload is attempted.
        if (identity != organizationId)
            return new DesktopTrainSyncUploadAnswer(DesktopTrainSyncUploadOutcome.AccountChanged, null, "auth_account_changed", null);
        CloudAuthResult<CloudDesktopTrainSyncReceipt> result;
        // An invalid request means the batch itself cannot be sent, so it is Dropped with
        // "batch_invalid". Other auth exceptions, and disposal while awaiting, return Waiting so
        // the batch is kept.
        try { result = await cloud.SyncDesktopTrainsAsync(grant, layoutId, batch, cancellationToken).ConfigureAwait(false); }
        catch (CloudAuthException exception) when (exception.Reason == "cloud_auth_request_invalid")
        { return new DesktopTrainSyncUploadAnswer(DesktopTrainSyncUploadOutcome.Dropped, null, "batch_invalid", null); }
        catch (CloudAuthException exception)
        { return new DesktopTrainSyncUploadAnswer(DesktopTrainSyncUploadOutcome.Waiting, null, Reason(exception.Reason), null); }
        catch (ObjectDisposedException)
        { return new DesktopTrainSyncUploadAnswer(DesktopTrainSyncUploadOutcome.Waiting, null, "auth_account_stopped", null); }
        // The account can change during the await, so the grant is checked again; a grant that is
        // no longer current discards the result as AccountChanged.
        if (!StillCurrent(grant))
            return new DesktopTrainSyncUploadAnswer(DesktopTrainSyncUploadOutcome.AccountChanged, null, "auth_account_changed", null);
        // Acceptance needs both an Observed disposition and a receipt; an Observed result that has
        // no receipt falls through to the refusal and reason mapping.
        if (result.Disposition == CloudAuthDisposition.Observed
            && result.Value?.Receipt is { } receipt)
            return new DesktopTrainSyncUploadAnswer(DesktopTrainSyncUploadOutcome.Accepted, receipt, null, null);
        // A typed refusal is taken whatever the disposition, and its reason and error are returned
        // to the caller as they came.
        if (result.Value?.Refusal is { } refusal)
        {
            // For example, a refusal of "train_elsewhere" becomes Dropped, "placement_unknown"
            // becomes RefreshRequired, and any reason not listed becomes Waiting.
            var outcome = refusal.Reason switch
            {
                "placement_unknown" => DesktopTrainSyncUploadOutcome.RefreshRequired,
                "not_permitted" => DesktopTrainSyncUploadOutcome.NotPermitted,
                "batch_invalid" or "vehicle_unknown" or "train_elsewhere"
                    or "left_by_unknown" or "operation_reused" or "layout_not_found" =>
                    DesktopTrainSyncUploadOutcome.Dropped,
                _ => DesktopTrainSyncUploadOutcome.Waiting
            };
            return new DesktopTrainSyncUploadAnswer(outcome, null, refusal.Reason, refusal.Error);
        }
        // Only this exact result reason produces NotPermitted; every other unmapped result is
        // reported as Waiting.
        var notPermitted = result.Reason is "cloud_train_sync_not_permitted";
        // For example, "cloud_train_sync_too_large" gives the reason "batch_invalid", yet the
        // outcome stays Waiting, because the outcome is decided only by notPermitted.
        var rejectionReason = result.Reason switch
        {
            "cloud_train_sync_not_permitted" => "not_permitted",
            "cloud_train_sync_unsupported" => "train_sync_unsupported",
            "cloud_train_sync_too_large" => "batch_invalid",
            "cloud_train_sync_uncertain" => "cloud_outcome_uncertain",
            _ => Reason(result.Reason)
        };
        return new DesktopTrainSyncUploadAnswer(
            notPermitted ? DesktopTrainSyncUploadOutcome.NotPermitted : DesktopTrainSyncUploadOutcome.Waiting,
            null, rejectionReason, null);
    }

    /// <summary>
    /// Follows the same order of capture, identity check, upload and recheck as the train sync, but
    /// reports inserted configuration and usage counts, which are zero on every path except
    /// acceptance.
    /// </summary>
    internal async Task<DriverUsageUploadAnswer> UploadDriverUsageAsync(
        Guid organizationId,
        byte[] batch,
        CancellationToken cancellationToken = default)
    {
        // Cancellation here throws rather than producing an answer, as in the train sync.
        cancellationToken.ThrowIfCancellationRequested();
        // A missing grant leaves the batch Waiting with "auth_required" and zero counts.
        if (!TryCaptureGrant(out var grant, out var identity))
            return new DriverUsageUploadAnswer(DriverUsageUploadOutcome.Waiting, "auth_required", 0, 0);
        // An organization mismatch is reported before the cloud is contacted.
        if (identity != organizationId)
            return new DriverUsageUploadAnswer(DriverUsageUploadOutcome.AccountChanged, "auth_account_changed", 0, 0);
        CloudAuthResult<CloudDriverUsageReceipt> result;
        // An invalid request is Refused as "driver_usage_batch_invalid"; other auth exceptions and
        // disposal stay Waiting.
        try { result = await cloud.UploadDriverUsageAsync(grant, batch, cancellationToken).ConfigureAwait(false); }
        catch (CloudAuthException exception) when (exception.Reason == "cloud_auth_request_invalid")
        { return new DriverUsageUploadAnswer(DriverUsageUploadOutcome.Refused, "driver_usage_batch_invalid", 0, 0); }
        catch (CloudAuthException exception)
        { return new DriverUsageUploadAnswer(DriverUsageUploadOutcome.Waiting, Reason(exception.Reason), 0, 0); }
        catch (ObjectDisposedException)
        { return new DriverUsageUploadAnswer(DriverUsageUploadOutcome.Waiting, "auth_account_stopped", 0, 0); }
        // The recheck after the await stops an upload made under a grant that has since changed
        // from being reported as Accepted.
        if (!StillCurrent(grant))
            return new DriverUsageUploadAnswer(DriverUsageUploadOutcome.AccountChanged, "auth_account_changed", 0, 0);
        // Only an Observed receipt with Accepted set true returns its ConfigurationInserted and
        // UsageInserted counts.
        if (result.Disposition == CloudAuthDisposition.Observed && result.Value is { Accepted: true } receipt)
            return new DriverUsageUploadAnswer(DriverUsageUploadOutcome.Accepted, null, receipt.ConfigurationInserted, receipt.UsageInserted);
        // A receipt that is not accepted is handled only when it carries a reason; one with no
        // reason falls through to the disposition mapping.
        if (result.Value is { Accepted: false, Reason: { } reason })
        {
            // The comparison ignores case, so any casing of the unknown-install reason maps to
            // NotRegistered; any other reason is Refused, with the cloud's text appended.
            return string.Equals(reason, DriverUsageUnknownInstall, StringComparison.OrdinalIgnoreCase)
                ? new DriverUsageUploadAnswer(DriverUsageUploadOutcome.NotRegistered, "driver_usage_install_not_registered", 0, 0)
                : new DriverUsageUploadAnswer(DriverUsageUploadOutcome.Refused, $"driver_usage_refused: {reason}", 0, 0);
        }
        // The disposition alone picks the outcome: Rejected gives Refused, anything else gives
        // Waiting. For example, Rejected with "cloud_driver_usage_too_large" gives Refused and
        // "driver_usage_batch_too_large".
        return new DriverUsageUploadAnswer(
            result.Disposition == CloudAuthDisposition.Rejected ? DriverUsageUploadOutcome.Refused : DriverUsageUploadOutcome.Waiting,
            result.Reason switch
            {
                "cloud_driver_usage_not_permitted" => "auth_organization_not_permitted",
                "cloud_driver_usage_unsupported" => "driver_usage_unsupported",
                "cloud_driver_usage_rejected" => "driver_usage_rejected",
                "cloud_driver_usage_too_large" => "driver_usage_batch_too_large",
                "cloud_driver_usage_uncertain" => "cloud_outcome_uncertain",
                _ => Reason(result.Reason)
            },
            0,
            0);
    }

    /// <summary>
    /// The method group is passed directly, as for GetOpsSessionsAsync.
    /// </summary>
    internal Task<CatalogOutcome<EpisodeContextsSnapshot>> GetEpisodeContextsAsync(
        UserAccountSnapshot expected,
        CancellationToken cancellationToken = default) => RunCatalogAsync(
            expected,
            cloud.GetEpisodeContextsAsync,
            cancellationToken);

    // A PIN refresh can expose organization account-managed membership. The
    // checked V31 sync supplies that exact installed grant after PIN auth; the
    // account owner merely announces the available boundary once storage has
    // retained the successful continuation.
    internal Action<Guid>? OrganizationSignedIn
    {
        // Volatile access lets a callback set on one thread be seen by readers on other threads
        // without a lock.
        get => Volatile.Read(ref organizationSignedIn);
        set => Volatile.Write(ref organizationSignedIn, value);
    }

    // The menu pass (sign-in with a join code) is an organization sign-in
    // just like PIN refresh: both leave an authorized, active grant, and the
    // retained-state service uploads any papered inventory under it. Observing
    // only successful answers keeps that behavior uniform while the commands
    // themselves stay otherwise untouched.
    private UserAccountResult ObserveOrganizationSignIn(UserAccountResult result)
    {
        // All four conditions must hold: success, Active status, an authorized organization, and
        // an organization that is not Guid.Empty; otherwise nothing is announced.
        if (result.Success
            && result.Account is { Status: UserAccountStatus.Active } account
            && account.AuthorizedOrganizationId is { } organization
            && organization != Guid.Empty)
        {
            // The property is read once into a local, so the null check and the call use the same
            // delegate even if another thread replaces it in between.
            var callback = OrganizationSignedIn;
            if (callback is not null)
                try { callback(organization); }
                catch (Exception exception)
                {
                    // Observer failures are traced by exception type name only and are swallowed,
                    // so a failing callback cannot turn a successful sign-in into an error.
                    RuntimeTrace.Write(
                        $"organization sign-in observer failed: {exception.GetType().Name}");
                }
        }
        // The result is returned unchanged whether or not the callback ran, so callers can wrap
        // any command's result with this method.
        return result;
    }
}
