/*
 * Runs organization-file, hardware-connection and first-run click requests for the current account
 * session, and decides which replies may change the shared account state. File and
 * hardware-connection requests are sent on a background task bounded by a timeout and the
 * session's stop token. The reply is then folded back under the shared gate by PublishFilesLocked,
 * which refuses replies from a retired session, from a changed account, or whose payload does not
 * match the request. Hardware-connection replies are first checked against the request and the
 * prior catalog, then take the same file publication path. A failed send answers its caller early,
 * but the worker still waits for the transport and its deadline to wind down before clearing the
 * session's pending request. First-run clicks are reported by one background sender per session,
 * which asks for wanted milestones and backs off on failure.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RenvaTor.Presentation.FirstRun;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient :
    INativeRosterCatalogClient,
    INativeCrewCatalogClient,
    INativeOperatingSessionClient,
    INativeOpsReadinessClient,
    INativeElementTypeCatalogClient,
    INativeUserPreferencesClient,
    INativeBackshopCatalogClient,
    INativeLayoutEditorClient,
    INativeLayoutSessionLockClient,
    IUserAccountClient,
    ISimulationSessionClient,
    ITrackMeasurementsClient,
    IBlockStopGeometryClient,
    ILocomotiveSpeedProfilesClient,
    IIndustrySpotsClient,
    IHardwareConnectionsClient,
    INativeHardwareDetectionClient,
    INativeHardwareLearnClient,
    IHardwareRuntimeClient,
    IHardwareLayoutFeedbackClient,
    IPhysicalStartupClient,
    IPhysicalControlClient,
    IPhysicalCabAssignmentClient,
    IPhysicalDispatchClient,
    IPhysicalHostedTurnoutClient,
    IPhysicalScheduleClient,
    IPhysicalOperationsClient,
    IPhysicalFormationClient,
    IPhysicalFreightClient,
    IPhysicalConductorFreightClient,
    IPhysicalInspectionClient,
    IPhysicalIndustryClient,
    IPhysicalMechanicClient,
    IPhysicalTrackWorkClient,
    ISimulationRecoveryClient,
    ISimulationTrackWorkClient,
    IStepConfirmationClient,
    ICrewPaperworkClient,
    ISensorCalibrationClient,
    IOrganizationAcquisitionClient,
    ITrainPlacementClient,
    ITrainMovementClient,
    IPhonePairingClient,
    IInstallMilestonesClient,
    INodeCapabilityClient,
    IDriverUsageClient,
    INativeInterlockingRouteClient,
    IOrganizationReturnClient,
    IDemoRailroadClient,
    INativeMelrarenClient,
    INativeOpsSessionClient,
    INativeRolePanelClient,
    INativeDispatchPlaneClient,
    IFirstRunClicksClient,
    IMicroNodeStatusClient,
    INativeOpsRealtimeClient,
    INativePackageRosterClient,
    IRuleNotificationClient
{
    // Sends one organization-file request and sets completion once, in one of two ways. If the
    // send throws or times out, it sets a failure early. Otherwise it sets the published result
    // after cleanup. Either way, a publication with busy false runs after the transport task and
    // the deadline have finished. That way the busy flag is cleared only when no send is still in
    // flight.
    private async Task RunFilesAsync(
        Session owner,
        FileRequest pending,
        TaskCompletionSource<OrganizationFilesResult> completion)
    {
        // Declared outside the try so cleanup can still await a send that outlived the wait.
        Task<OrganizationFilesResult>? request = null;
        // The transport gets a token built from the session's stop token and the timeout. Cleanup
        // later requests its cancellation and disposes it, whether the send succeeded or not.
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var earlyResult = false;
        OrganizationFilesResult result;
        try
        {
            // Task.Run keeps any synchronous work inside the transport call off this thread, so
            // the timed wait below can still give up on it.
            request = Task.Run(() => owner.Transport.SendFilesAsync(
                pending.Path, pending.OrganizationId, pending.MountId,
                pending.LayoutId, deadline.Token, pending.SourcePath,
                pending.ExpectedCatalogRevision));
            // WaitAsync stops waiting after the timeout or when the session stops, but it does not
            // stop the send itself. That is why the same task is awaited again during cleanup.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A stopped session takes precedence. A timeout or cancellation means the backend may
            // have acted without an answer arriving. Any other exception is reported as the files
            // service being unavailable.
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "organization_files_unavailable";
            result = UserAccountHttpTransport.FilesFailure(reason);
            verifyConnection?.Invoke();
            lock (gate)
            {
                // The caller is answered now, while busy stays true, because the send may still be
                // running.
                completion.TrySetResult(RecordNativeFilesLocked(
                    owner, pending, PublishFilesLocked(owner, pending, result, busy: true)));
                earlyResult = true;
            }
        }
        // Becomes false if cancelling or disposing the deadline throws. The result is then
        // replaced with a cleanup failure.
        var clean = true;
        // Cancellation is requested before the send is awaited, so a send still running after the
        // wait gave up is told to stop.
        Task cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            // The send's outcome was already captured or replaced above. Only its completion
            // matters here, so its exceptions are dropped.
            try { await request.ConfigureAwait(false); }
            catch { }
        }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        OrganizationFilesResult trace;
        lock (gate)
        {
            // Pending is cleared only after both the send and its deadline have finished.
            owner.Pending = null;
            // Even a successful send is published as account_cleanup_failed when cleanup threw. If
            // the caller was answered early, this changes only the published state and the trace.
            if (!clean)
                result = UserAccountHttpTransport.FilesFailure("account_cleanup_failed");
            // This second publication, with busy false, runs on both the normal and the early
            // path.
            trace = RecordNativeFilesLocked(
                owner, pending, PublishFilesLocked(owner, pending, result, busy: false));
            if (!earlyResult) completion.TrySetResult(trace);
        }
        RuntimeDiagnostics.Trace(
            $"files {pending.Path} {(trace.Success ? "ok" : "refused " + (trace.ErrorMessage ?? "-"))} " +
            $"organization {pending.OrganizationId?.ToString() ?? "-"} mount {trace.Files.MountId?.ToString() ?? "-"} " +
            $"layouts {trace.Files.Layouts.Length}");
    }

    // Decides, under the gate, how much of a file reply may reach shared state and what the caller
    // sees. The checks run in order. First, the session must still be current. Second, the account
    // and the account operation must be the ones the request was queued under. Third, open/close
    // package, accounts that operate locally, and all other accounts each have their own rules.
    // Refusals built here carry the current snapshot and empty files.
    private OrganizationFilesResult PublishFilesLocked(
        Session owner,
        FileRequest pending,
        OrganizationFilesResult result,
        bool busy)
    {
        // For select-organization a refusal is published as an account failure. For other paths
        // only the busy flag changes and observers are notified.
        OrganizationFilesResult finishFileRefusal(string reason)
        {
            if (pending.Path == "/api/v1/organization-files/select-organization")
                PublishLocked(owner, UserAccountHttpTransport.Failure(reason), busy);
            else
            {
                current = current with { IsBusy = busy };
                QueueNotificationLocked();
            }
            return FileRefusal(reason);
        }
        // A retired or closing session must not touch shared state, so nothing is published.
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return UserAccountHttpTransport.FilesFailure("account_disconnected");
        // A changed snapshot, or another account operation since the request was queued, makes the
        // reply stale, so only busy is updated.
        if (pending.Account != current.Snapshot || pending.AccountOperation != owner.AccountOperation)
        {
            current = current with { IsBusy = busy };
            QueueNotificationLocked();
            return FileRefusal("auth_account_changed");
        }
        var account = result.Account;
        if (pending.Path is "/api/v1/organization-files/open-package" or "/api/v1/organization-files/close-package")
        {
            // A reply older than the session's known revision, or a signed-out account at revision
            // 0, is published as a failure instead of as the package state.
            if (account.Revision < owner.Revision || account.Status == UserAccountStatus.SignedOut && account.Revision == 0)
            {
                PublishLocked(owner, UserAccountHttpTransport.Failure(result.ErrorMessage ?? "account_outcome_uncertain"), busy);
                return FileRefusal(result.ErrorMessage ?? "account_outcome_uncertain");
            }
            // A successful open must leave a package operator authorized for the returned
            // organization, with a mount and at least one layout. A successful close must leave
            // the account no longer a package operator.
            if (result.Success &&
                ((pending.Path == "/api/v1/organization-files/open-package" &&
                  (!UserAccountOperating.IsPackageOperator(account) ||
                   result.Files.OrganizationId != account.AuthorizedOrganizationId ||
                   result.Files.MountId is null || result.Files.Layouts.IsEmpty)) ||
                 (pending.Path == "/api/v1/organization-files/close-package" &&
                  UserAccountOperating.IsPackageOperator(account))))
                return finishFileRefusal("account_payload_invalid");
            // The reply's account is published with the reply's success. The caller then gets the
            // snapshot as it stands after publishing, and gets files only if that snapshot
            // operates locally.
            PublishLocked(owner, new UserAccountResult(result.Success, account, result.ErrorMessage), busy);
            return result with
            {
                Account = current.Snapshot,
                Files = UserAccountOperating.OperatesLocally(current.Snapshot)
                    ? result.Files : OrganizationFilesSnapshot.Empty
            };
        }
        // An account that operates locally must still be the one the request
        // was sent for.
        if (UserAccountOperating.OperatesLocally(account))
        {
            // The user and email must match the request, and the revision must not go below the
            // session's.
            if (account.UserId != pending.Account.UserId || account.Email != pending.Account.Email ||
                account.Revision < owner.Revision)
                return finishFileRefusal("auth_account_changed");
            // For paths other than select-organization, the reply's account must equal the account
            // the request was sent with. Select-organization may return a changed account only at
            // a higher revision. That account must either now authorize the requested
            // organization, or, on failure, still hold the prior organization with one of the
            // listed refusal codes. Example: the request was sent at revision 4 for organization
            // B. A reply at revision 5 authorized for B passes. A reply at revision 5 still on A
            // passes only if it failed with, say, auth_rate_limited.
            if (pending.Path != "/api/v1/organization-files/select-organization"
                    ? account != pending.Account
                    : account != pending.Account &&
                      !(account.Revision > pending.Account.Revision &&
                        (account.AuthorizedOrganizationId == pending.OrganizationId ||
                         !result.Success &&
                         account.AuthorizedOrganizationId == pending.Account.AuthorizedOrganizationId &&
                         result.ErrorMessage is "auth_organization_not_permitted" or
                             "auth_organization_request_invalid" or "auth_rate_limited" or
                             "auth_organization_switch_unsupported")))
                return finishFileRefusal("auth_account_changed");
            // A success must reflect what was asked. Select-organization must land on the
            // requested organization. Select-layout must land on the requested mount and layout.
            // Import must return the requested organization with a mount and at least one layout.
            // Its catalog revision must also be above the expected one, so expected 7 needs 8 or
            // more.
            if (result.Success && (
                    pending.Path == "/api/v1/organization-files/select-organization" &&
                        (account.AuthorizedOrganizationId != pending.OrganizationId ||
                         result.Files.OrganizationId != pending.OrganizationId) ||
                    pending.Path == "/api/v1/organization-files/select-layout" &&
                        (result.Files.MountId != pending.MountId ||
                         result.Files.SelectedLayoutId != pending.LayoutId) ||
                    pending.Path == "/api/v1/organization-files/import" &&
                        (result.Files.OrganizationId != pending.OrganizationId ||
                         result.Files.MountId is null || result.Files.Layouts.IsEmpty ||
                         result.Files.CatalogRevision <= pending.ExpectedCatalogRevision)))
                return finishFileRefusal("account_payload_invalid");
            PublishLocked(owner, new UserAccountResult(result.Success, account, result.ErrorMessage), busy);
            return result with { Account = current.Snapshot };
        }
        // For an account that no longer operates locally, a newer revision for the same user, or
        // for no user, is still published, but as a failure.
        if (account.Revision > owner.Revision &&
            (account.UserId is null || account.UserId == pending.Account.UserId))
        {
            PublishLocked(owner, new UserAccountResult(false, account, result.ErrorMessage), busy);
        }
        else if (pending.Path == "/api/v1/organization-files/select-organization")
        {
            // Otherwise, select-organization is published as an account failure, and other paths
            // only update busy.
            PublishLocked(owner, UserAccountHttpTransport.Failure(result.ErrorMessage ?? "account_outcome_uncertain"), busy);
        }
        else
        {
            current = current with { IsBusy = busy };
            QueueNotificationLocked();
        }
        // Every reply reaching this point is reported to the caller as a failure with empty files,
        // even when the backend answered success.
        return result with
        {
            Success = false,
            Account = current.Snapshot,
            Files = OrganizationFilesSnapshot.Empty
        };
    }

    /// <summary>
    /// A refused file action still returns the account revision it observed.
    /// </summary>
    private OrganizationFilesResult FileRefusal(string reason)
        => new(false, current.Snapshot, OrganizationFilesSnapshot.Empty, reason);
    /// <summary>
    /// Registers the runtime's first-run clicks ledger. Call once; a live
    /// session starts reporting right away.
    /// </summary>
    public void ReportFirstRunClicks(FirstRunClickLedger ledger)
    {
        // A null ledger throws before the gate is taken.
        ArgumentNullException.ThrowIfNull(ledger);
        lock (gate)
        {
            // A second ledger throws instead of replacing the first one.
            if (firstRunLedger is not null)
                throw new InvalidOperationException("first_run_clicks_already_reported");
            firstRunLedger = ledger;
            // With no live, non-closing session, the ledger is only stored.
            if (session is { Closing: false } owner)
                StartFirstRunClicksLocked(owner);
        }
    }

    /// <summary>
    /// Admits one clicks sender for this lifecycle, if there is a ledger and
    /// no sender still running. (lock (gate) required)
    /// </summary>
    private void StartFirstRunClicksLocked(Session owner)
    {
        var ledger = firstRunLedger;
        // Returns while the session's previous sender task is still running, so one session runs
        // at most one sender at a time.
        if (ledger is null || !owner.FirstRunClicks.IsCompleted) return;
        owner.FirstRunClicks = Task.Run(
            () => ReportFirstRunClicksAsync(owner, ledger));
    }

    /// <summary>
    /// Asks which milestones are wanted and sends the click count reached at
    /// each. A refusal that will not change ends it; any other failure is
    /// retried with backoff until the session stops.
    /// </summary>
    private async Task ReportFirstRunClicksAsync(Session owner, FirstRunClickLedger ledger)
    {
        // Counts consecutive rounds that needed a retry, capped at 5. It drives the backoff below.
        var failures = 0;
        var stop = owner.Stop.Token;
        while (!stop.IsCancellationRequested)
        {
            bool retry = false;
            TimeSpan delay;
            // One linked source per round. ClicksWantedDeadline bounds the wanted query and every
            // send in that round together, while the stop token can still end the round at any
            // moment.
            using (var bound = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                bound.CancelAfter(ClicksWantedDeadline);
                FirstRunClicksWanted wanted;
                try
                {
                    // A cancellation from the round's deadline alone is treated as an uncertain
                    // outcome and retried. A session stop is not.
                    wanted = await owner.ClicksTransport.SendFirstRunClicksWantedAsync(
                        bound.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    break;  // disposed mid-read; retiring the sender is not a failure
                }
                catch (OperationCanceledException)
                {
                    wanted = UserAccountHttpTransport.ClicksWantedFailure("account_outcome_uncertain");
                }
                if (!wanted.Success)
                {
                    // A refusal that will not change ends the sender; anything
                    // else is retried below.
                    if (wanted.ErrorMessage is "install_milestones_clicks_unsupported" or "install_milestones_off")
                    {
                        RuntimeDiagnostics.Trace("first-run clicks not reported: " + wanted.ErrorMessage);
                        break;
                    }
                    // Other refusals mark the round for retry. The loop below still runs over
                    // whatever the reply lists as wanted.
                    retry = true;
                }
                foreach (var milestone in wanted.Wanted)
                {
                    // A null count is sent as not counted.
                    var count = FirstRunTiming.ClicksAt(wanted.Milestones, ledger.Clicks, milestone);
                    FirstRunClicksReceipt receipt;
                    try
                    {
                        receipt = await owner.Transport.SendFirstRunClicksAsync(
                            new FirstRunClicksReport(milestone, count), bound.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested)
                    {
                        return;  // retiring
                    }
                    catch (OperationCanceledException)
                    {
                        // The round deadline expired during this send, so the receipt is treated
                        // as unsettled and the round is retried.
                        receipt = new FirstRunClicksReceipt(false, false, "account_outcome_uncertain");
                    }
                    RuntimeDiagnostics.Trace(
                        $"first-run clicks {milestone} {(count is null ? "not counted" : count.Value + " clicks")} " +
                        (receipt.Success
                            ? receipt.Settled ? "sent to the backend" : "not waiting"
                            : "refused " + receipt.ErrorMessage));
                    // A refused send, or one the backend did not settle, keeps the round marked
                    // for retry.
                    retry |= !receipt.Success || !receipt.Settled;
                }
            }
            // A round with nothing to retry resets the backoff, and the next round starts without
            // any delay.
            if (!retry)
            {
                failures = 0;
                continue;
            }
            // The delay is 2^failures seconds, capped by ClicksRetryCeiling: 2, 4, 8 and 16
            // seconds, then 32 seconds for every later failure if the ceiling allows it.
            failures = Math.Min(failures + 1, 5);
            delay = TimeSpan.FromSeconds(Math.Min(ClicksRetryCeiling.TotalSeconds, 1 << failures));
            try
            {
                await Task.Delay(delay, stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A stop during the wait ends the sender without another round.
                break;
            }
        }
    }

    /// <summary>Bounds one account Hardware Connections read.</summary>
    public Task<HardwareConnectionsResult> ReadHardwareConnectionsAsync(
        ReadHardwareConnectionsRequest request,
        CancellationToken cancellationToken = default)
        => AdmitHardwareConnections(request, null, cancellationToken);

    /// <summary>Bounds one account Hardware Connections save.</summary>
    public Task<HardwareConnectionsResult> SaveHardwareConnectionAsync(
        SaveHardwareConnectionRequest request,
        CancellationToken cancellationToken = default)
        => AdmitHardwareConnections(
            request is null ? null! : HardwareConnectionsValidation.ReadRequest(request),
            request,
            cancellationToken);

    // Returns whatever task hardwareConnectionsWorker holds at the moment of the call, read under
    // the gate. A worker started afterwards is not part of it.
    public Task DrainHardwareConnectionsAsync()
    {
        lock (gate) return hardwareConnectionsWorker;
    }

    // Admits one read or save. It throws if the token is already cancelled, then lets
    // AdmitHardwareConnectionsLocked produce either an immediate result or a task for the admitted
    // request. A save arrives with a read derived from it by
    // HardwareConnectionsValidation.ReadRequest.
    private Task<HardwareConnectionsResult> AdmitHardwareConnections(
        ReadHardwareConnectionsRequest read,
        SaveHardwareConnectionRequest? save,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        // Here the path serves only to label the trace of an immediate result.
        var path = save is null
            ? "/api/v1/organization-files/hardware-connections/read"
            : "/api/v1/organization-files/hardware-connections/save";
        HardwareConnectionsResult? early;
        Task<HardwareConnectionsResult>? admitted;
        lock (gate)
        {
            admitted = AdmitHardwareConnectionsLocked(read, save, cancellationToken, out early);
        }
        // An immediate result is traced and returned as an already completed task.
        if (early is not null)
        {
            TraceHardwareConnections(path, read, early);
            return Task.FromResult(early);
        }
        return admitted!;
    }

    // Mirrors RunFilesAsync for a hardware-connections read or save, with one difference. When the
    // caller was answered early, the later pass does not publish again. It only clears busy for a
    // session that is still current. A cleanup failure then changes nothing the caller sees.
    private async Task RunHardwareConnectionsAsync(
        Session owner,
        FileRequest pending,
        ReadHardwareConnectionsRequest read,
        SaveHardwareConnectionRequest? save,
        HardwareConnectionsSnapshot priorCatalog,
        TaskCompletionSource<HardwareConnectionsResult> completion)
    {
        // Set by whichever publication ran. The final trace falls back to the raw result.
        HardwareConnectionsResult? published = null;
        Task<HardwareConnectionsResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        var early = false;
        HardwareConnectionsResult result;
        try
        {
            request = Task.Run(() => owner.Transport.SendHardwareConnectionsAsync(
                read, save, deadline.Token));
            // As with file requests, the wait can end before the send does. Cleanup below awaits
            // the send again.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Same classification as for file requests: stopped session, uncertain outcome, or
            // service unavailable.
            var reason = owner.Stop.Token.IsCancellationRequested
                ? "account_disconnected"
                : exception is TimeoutException or OperationCanceledException
                    ? "account_outcome_uncertain"
                    : "organization_files_unavailable";
            result = UserAccountHttpTransport.HardwareConnectionsFailure(reason);
            verifyConnection?.Invoke();
            lock (gate)
            {
                // Published with busy true, since the send may still be in flight.
                published = PublishHardwareConnectionsLocked(
                    owner, pending, read, save, priorCatalog, result, busy: true);
                completion.TrySetResult(published);
                early = true;
            }
        }
        var clean = true;
        Task cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try { await request.ConfigureAwait(false); }
            catch { }
        }
        try { await cancellation.ConfigureAwait(false); }
        catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); }
        catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            owner.Pending = null;
            // Only a caller that was not answered early gets the cleanup-adjusted result.
            if (!early)
            {
                if (!clean)
                    result = UserAccountHttpTransport.HardwareConnectionsFailure("account_cleanup_failed");
                published = PublishHardwareConnectionsLocked(
                    owner, pending, read, save, priorCatalog, result, busy: false);
                completion.TrySetResult(published);
            }
            else if (ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = false };
                QueueNotificationLocked();
            }
        }
        TraceHardwareConnections(save is null
            ? "/api/v1/organization-files/hardware-connections/read"
            : "/api/v1/organization-files/hardware-connections/save", read, published ?? result);
    }

    // Checks a hardware-connections reply against the request and the prior catalog. It then
    // routes the reply's account and files through PublishFilesLocked, so the same account rules
    // apply. The catalog is cached and returned only when that publication succeeds.
    private HardwareConnectionsResult PublishHardwareConnectionsLocked(
        Session owner,
        FileRequest pending,
        ReadHardwareConnectionsRequest read,
        SaveHardwareConnectionRequest? save,
        HardwareConnectionsSnapshot priorCatalog,
        HardwareConnectionsResult result,
        bool busy)
    {
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return UserAccountHttpTransport.HardwareConnectionsFailure("account_disconnected");
        // A success that does not match the request is downgraded before anything is published.
        if (result.Success && !HardwareConnectionsValidation.Matches(
                result, read, save, priorCatalog))
            result = UserAccountHttpTransport.HardwareConnectionsFailure("account_payload_invalid");
        // A save that landed on the expected definition revision for the
        // unchanged account restores the selection held before the request.
        if (result.Success && save is not null &&
            result.Catalog?.DefinitionRevision == read.ExpectedDefinitionRevision &&
            pending.Account == current.Snapshot &&
            pending.AccountOperation == owner.AccountOperation)
        {
            nativeSelection = pending.PriorSelection;
        }
        // PublishFilesLocked can still refuse, for example after an account change. Such a refusal
        // also drops the catalog from the result.
        var trace = RecordNativeFilesLocked(owner, pending, PublishFilesLocked(
            owner, pending,
            new OrganizationFilesResult(
                result.Success, result.Account, result.Files, result.ErrorMessage),
            busy));
        // On failure the cached catalog keeps its earlier value.
        if (trace.Success) hardwareConnectionsCatalog = result.Catalog;
        return new HardwareConnectionsResult(
            trace.Success,
            trace.Account,
            trace.Files,
            trace.Success ? result.Catalog : null,
            trace.ErrorMessage);
    }

    // Builds a refusal with the current snapshot. It includes the current files only while a
    // native selection exists. Like the other Locked helpers, it reads shared state guarded by the
    // gate.
    private HardwareConnectionsResult HardwareConnectionsRefusal(string reason)
        => new(false, current.Snapshot,
            CurrentNativeSelectionLocked() is not null
                ? currentFiles : OrganizationFilesSnapshot.Empty,
            null, reason);
    /// <summary>
    /// Starts a wired-hardware detection pass through the account service.
    /// </summary>
    public Task<HardwareDetectionResult> StartHardwareDetectionAsync(
        CancellationToken cancellationToken = default)
        => AdmitHardwareDetection(
            "/api/v1/hardware/detect/start", cancellationToken, null);

    // Unsupported systems are refused without reaching the backend. A valid system uses the same
    // start path as a plain detection, with the system passed along.
    public Task<HardwareDetectionResult> SearchHardwareAsync(
        string system, CancellationToken cancellationToken = default)
    {
        if (!HardwareDetectionProtocol.SearchableSystems.Contains(system))
            return Task.FromResult(UserAccountHttpTransport.HardwareDetectionFailure(
                "hardware_detection_system_invalid"));
        return AdmitHardwareDetection(
            "/api/v1/hardware/detect/start", cancellationToken, system);
    }

    // Observe and cancel differ from start only in the path they send. All of them share one
    // admission helper.
    public Task<HardwareDetectionResult> ObserveHardwareDetectionAsync(
        CancellationToken cancellationToken = default)
        => AdmitHardwareDetection(
            "/api/v1/hardware/detect/status", cancellationToken, null);

    public Task<HardwareDetectionResult> CancelHardwareDetectionAsync(
        CancellationToken cancellationToken = default)
        => AdmitHardwareDetection(
            "/api/v1/hardware/detect/cancel", cancellationToken, null);

    // Returns the task held by hardwareDetectionWorker at the moment of the call, read under the
    // gate.
    public Task DrainHardwareDetectionAsync()
    {
        lock (gate) return hardwareDetectionWorker;
    }

    /// <summary>
    /// Starts one backend-owned LocoNet inventory pass.
    /// </summary>
    public Task<LocoNetInventoryResult> StartLocoNetInventoryAsync(
        string port, CancellationToken cancellationToken = default)
        => AdmitLocoNetInventory(port, start: true, cancellationToken);

    // Observe uses the same port and admission helper as start, with start set to false.
    public Task<LocoNetInventoryResult> ObserveLocoNetInventoryAsync(
        string port, CancellationToken cancellationToken = default)
        => AdmitLocoNetInventory(port, start: false, cancellationToken);

    // Connection inventory takes a full runtime request instead of a port, but follows the same
    // start and observe split.
    public Task<LocoNetInventoryResult> StartConnectionInventoryAsync(
        HardwareRuntimeRequest request, CancellationToken cancellationToken = default)
        => AdmitConnectionInventory(request, start: true, cancellationToken);

    public Task<LocoNetInventoryResult> ObserveConnectionInventoryAsync(
        HardwareRuntimeRequest request, CancellationToken cancellationToken = default)
        => AdmitConnectionInventory(request, start: false, cancellationToken);
}
