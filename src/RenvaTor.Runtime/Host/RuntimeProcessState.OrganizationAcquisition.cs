/*
 * Manages the cloud side of an organization on the host: a lazily created live-ops realtime
 * mirror, opening the organization's files, refreshing its cloud layout catalog, and running at
 * most one background package acquisition at a time. All acquisition state lives in one immutable
 * projection guarded by acquisitionGate, and each change in this code replaces it with a copy
 * whose Revision is one higher, so observers can detect progress by comparing revisions.
 * AcquireOrganizationLayoutAsync starts RunAcquisitionAsync on the thread pool and returns at
 * once; the run registers the install, hands a port to the package executor, maps its outcome
 * through Settle, selects the layout on success and ends in Complete. Where both locks are held,
 * acquisitionGate is taken before accountGate.
 */
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Authentication.Cloud;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Core.Realtime;
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// Reads the account task under the lock but inspects it outside it; Result is only touched
    /// after IsCompletedSuccessfully, so this never blocks or rethrows a sign-in fault, and a
    /// pending, faulted or absent sign-in reads as no session.
    /// </summary>
    private bool CloudSessionEstablished()
    {
        Task<OperatorAccountOwner>? proven;
        lock (accountGate)
        {
            if (stopping) return false;
            proven = account;
        }
        return proven is not null && proven.IsCompletedSuccessfully && proven.Result.HasCloudSession;
    }

    /// <summary>
    /// Same snapshot pattern as CloudSessionEstablished; this is the token provider handed to the
    /// hub, so the hub receives null while stopping or before a sign-in has completed successfully.
    /// </summary>
    private string? OpsHubAccessToken()
    {
        Task<OperatorAccountOwner>? proven;
        lock (accountGate)
        {
            if (stopping) return null;
            proven = account;
        }
        return proven is not null && proven.IsCompletedSuccessfully ? proven.Result.OpsHubAccessToken : null;
    }

    // Created on the first live-ops inquiry and stopped with the host.
    internal OpsRealtimeMirror OpsRealtime()
    {
        lock (opsRealtimeGate)
        {
            ObjectDisposedException.ThrowIf(stopping, this);
            if (opsRealtime is not null) return opsRealtime;
            // Declared before the hub so the invocation callback can capture it; the hub is built
            // before the mirror exists, and any invocation arriving in that window is answered
            // with null.
            OpsRealtimeMirror? mirror = null;
            IOpsMirrorHub hub;
            // Without a configured cloud origin the mirror still exists but sits on a disconnected
            // hub.
            if (StartupConfiguration.CloudOrigin is { } target)
            {
                // An injected opsHubFactory takes precedence over the real SignalR dial.
                var factory = opsHubFactory ?? DialOpsHub;
                hub = factory(target, _ => Task.FromResult(OpsHubAccessToken()),
                    (method, arguments, token) => mirror is { } m
                        ? m.HandleHubInvocationAsync(method, arguments, token)
                        : Task.FromResult<object?>(null));
            }
            else
                hub = new DisconnectedOpsMirrorHub();
            // Policy is passed as a lambda, so it is re-read on each check rather than fixed at
            // creation.
            mirror = new OpsRealtimeMirror(hub, () => CloudPlaneAllowedByPolicy,
                CloudSessionEstablished, capacity: 512);
            // Cached so every later call returns this same mirror until ReleaseOpsRealtimeAsync
            // clears the field.
            opsRealtime = mirror;
            return mirror;
        }
    }

    private static IOpsMirrorHub DialOpsHub(
        Uri origin,
        Func<CancellationToken, Task<string?>> accessToken,
        OpsHubInvocationHandler invoke)
    {
        // The production seam an injected hub factory replaces.
        return new SignalROpsMirrorHub(origin, accessToken, invoke);
    }

    /// <summary>
    /// Stop runs outside the lock and leaves the field set, so ReleaseOpsRealtimeAsync can still
    /// find and dispose the mirror afterwards.
    /// </summary>
    private void StopOpsRealtime()
    {
        OpsRealtimeMirror? mirror;
        lock (opsRealtimeGate) mirror = opsRealtime;
        mirror?.Stop();
    }

    /// <summary>
    /// The field is swapped to null under the lock, so only one caller ever disposes a given
    /// mirror; a disposal failure is traced by exception type and swallowed so shutdown continues.
    /// </summary>
    private async Task ReleaseOpsRealtimeAsync()
    {
        OpsRealtimeMirror? mirror;
        lock (opsRealtimeGate)
        {
            mirror = opsRealtime;
            opsRealtime = null;
        }
        if (mirror is null) return;
        try { await mirror.DisposeAsync().ConfigureAwait(false); }
        catch (Exception exception) { RuntimeTrace.Write("ops realtime release failed: " + exception.GetType().Name); }
    }

    /// <summary>
    /// Throws ObjectDisposedException while stopping and InvalidOperationException with
    /// account_cloud_not_configured when no cloud origin is set; otherwise the executor is created
    /// once on first use and reused.
    /// </summary>
    private OrganizationPackageAcquisition GetAcquisition()
    {
        lock (acquisitionGate)
        {
            ObjectDisposedException.ThrowIf(stopping, this);
            VerifyRoot();
            if (StartupConfiguration.CloudOrigin is null)
            {
                throw new InvalidOperationException("account_cloud_not_configured");
            }

            return acquisition ??= new OrganizationPackageAcquisition(root);
        }
    }

    /// <summary>
    /// Unlike GetAcquisition this needs no cloud origin or root check; the downloader is created
    /// once with artifactHandlerForReplay.
    /// </summary>
    private CloudArtifactDownload GetArtifactDownload()
    {
        lock (acquisitionGate)
        {
            ObjectDisposedException.ThrowIf(stopping, this);
            return artifactDownload ??= new CloudArtifactDownload(artifactHandlerForReplay);
        }
    }

    /// <summary>
    /// Returns the most recent acquisition task whether finished or not, or a completed task when
    /// none has been started.
    /// </summary>
    internal Task OrganizationAcquisitionSettledAsync()
    {
        lock (acquisitionGate)
        {
            return acquisitionOperation ?? Task.CompletedTask;
        }
    }

    /// <summary>
    /// Copies the projection under the lock so all fields come from one revision. An unbound
    /// projection passes; one bound to another organization does not: bound to A while the account
    /// is authorized for B yields Empty.
    /// </summary>
    internal OrganizationAcquisitionSnapshot ObserveOrganizationAcquisition(
        UserAccountSnapshot accountSnapshot)
    {
        lock (acquisitionGate)
        {
            AcquisitionProjection projection = acquisitionProjection;
            if (accountSnapshot.Status != UserAccountStatus.SignedIn
                || accountSnapshot.AuthorizedOrganizationId is not { } authorized
                || projection.OrganizationId is { } bound && bound != authorized)
            {
                return OrganizationAcquisitionSnapshot.Empty;
            }

            return new OrganizationAcquisitionSnapshot(
                projection.OrganizationId,
                projection.LayoutId,
                projection.Stage,
                projection.TransferredBytes,
                projection.TotalBytes,
                projection.ReasonCode,
                projection.OperatorMessage,
                projection.CanRetry,
                projection.InstallRegistered,
                projection.InstallReason,
                projection.Layouts,
                projection.Revision,
                projection.PackageUpdated);
        }
    }

    internal async Task<UserAccountResult> OpenOrganizationAsync(
        OperatorAccountOwner accountOwner,
        Guid organizationId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An empty id is refused before the account owner is involved at all.
        if (organizationId == Guid.Empty)
        {
            return new UserAccountResult(
                Success: false,
                accountOwner.Snapshot,
                "auth_organization_request_invalid");
        }

        // Checked here and again inside the operation, because the native session can start while
        // the operation waits its turn.
        if (NativeFileSetupBlocked)
        {
            return new UserAccountResult(
                Success: false,
                accountOwner.Snapshot,
                "organization_session_active");
        }

        UserAccountResult opened = await accountOwner
            .RunOrganizationOperationAsync(
                organizationId,
                async _ =>
                {
            // The callback reports null for success and a reason code for refusal.
            if (NativeFileSetupBlocked)
            {
                return "organization_session_active";
            }

        try
        {
            await GetOrganizationFiles()
                .OpenAsync(organizationId)
                .ConfigureAwait(false);
            RuntimeTrace.Write($"organization files opened for {organizationId:D}");
            return null;
        }
        catch (Exception exception) when (IsFileFailure(exception))
        {
            // Only the two absent-store codes are forgiven; any other file failure code is
            // returned as the refusal reason.
            string reason = FileFailure(exception);

            // Nothing on disk is the normal first sign-in on a fresh
            // install, not a refusal: its cloud layouts ARE the way in.
            if (reason == "organization_files_not_found"
                || reason == "organization_store_incomplete")
            {
                RuntimeTrace.Write(
                    $"organization files absent for {organizationId:D}; "
                    + "its cloud catalog is the way in");
                return null;
            }

            return reason;
        }
                },
                cancellationToken)
            .ConfigureAwait(false);
        // A refused open stops here, so the catalog is not refreshed for an organization whose
        // files could not be opened.
        if (!opened.Success)
        {
            RuntimeTrace.Write(
                $"organization open refused {opened.ErrorMessage ?? "-"} organization {organizationId:D}");
            return opened;
        }

        // After a successful or forgiven open, the catalog refresh decides the caller's result.
        return await RefreshOrganizationAcquisitionAsync(accountOwner, organizationId, cancellationToken)
            .ConfigureAwait(false);
    }

    internal async Task<UserAccountResult> RefreshOrganizationAcquisitionAsync(
        OperatorAccountOwner accountOwner,
        Guid organizationId,
        CancellationToken cancellationToken)
    {
        // The account is checked before and after the network calls, because sign-out or an
        // organization switch can happen while they run; the result carries the latest snapshot.
        cancellationToken.ThrowIfCancellationRequested();
        UserAccountSnapshot initial = accountOwner.Snapshot;
        if (initial.Status != UserAccountStatus.SignedIn
            || initial.AuthorizedOrganizationId != organizationId)
        {
            return new UserAccountResult(Success: false, initial, "auth_account_changed");
        }

        // Registration is attempted on every refresh, and its outcome is recorded even when the
        // catalog request fails.
        InstallRegistrationResult registration = await EnsureInstallRegisteredAsync(
                accountOwner,
                organizationId,
                cancellationToken)
            .ConfigureAwait(false);
        CloudLayoutsResult layouts = await accountOwner
            .GetCloudLayoutsAsync(cancellationToken)
            .ConfigureAwait(false);
        UserAccountSnapshot snapshot = accountOwner.Snapshot;
        if (snapshot.Status != UserAccountStatus.SignedIn
            || snapshot.AuthorizedOrganizationId != organizationId)
        {
            return new UserAccountResult(Success: false, snapshot, "auth_account_changed");
        }

        lock (acquisitionGate)
        {
            ImmutableHashSet<Guid> known = LocalLayoutIdsLocked(organizationId);
            // A failed catalog fetch keeps the previous layouts only if the projection already
            // belongs to this organization; for a newly opened organization it shows an empty list
            // rather than another organization's rows.
            ImmutableArray<CloudLayoutSummary> projected = layouts.Success
                ? [.. layouts.Layouts.Select(row => new CloudLayoutSummary(
                    row.LayoutId,
                    row.Name,
                    known.Contains(row.LayoutId)))]
                : acquisitionProjection.OrganizationId == organizationId
                    ? acquisitionProjection.Layouts
                    : [];
            // Stage, LayoutId and byte counts are left untouched, so a refresh during a running
            // acquisition does not disturb its progress.
            acquisitionProjection = acquisitionProjection with
            {
                OrganizationId = organizationId,
                Layouts = projected,
                InstallRegistered = registration.Registered,
                InstallReason = registration.Registered ? null : registration.Reason,
                Revision = acquisitionProjection.Revision + 1L,
            };
        }

        RuntimeTrace.Write(layouts.Success
            ? $"layouts ok {layouts.Layouts.Length} organization {organizationId:D}"
            : $"layouts refused {layouts.Reason ?? "cloud_unavailable"} organization {organizationId:D}");

        // The organization's pending drains ride on the same refresh; the
        // refresh always returns the catalog result.
        RequestInstallMilestoneDrain(organizationId);
        RequestDriverUsageDrain(organizationId);
        RequestDesktopTrainSyncDrain(organizationId);

        return layouts.Success
            ? new UserAccountResult(Success: true, snapshot)
            : new UserAccountResult(Success: false, snapshot, layouts.Reason ?? "cloud_unavailable");
    }

    /// <summary>
    /// The returned task completes immediately and only reports whether the acquisition was
    /// accepted; progress and the final outcome are read through ObserveOrganizationAcquisition and
    /// OrganizationAcquisitionSettledAsync.
    /// </summary>
    internal Task<UserAccountResult> AcquireOrganizationLayoutAsync(
        OperatorAccountOwner accountOwner,
        Guid organizationId,
        Guid layoutId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        UserAccountSnapshot snapshot = accountOwner.Snapshot;
        if (organizationId == Guid.Empty || layoutId == Guid.Empty)
        {
            return Task.FromResult(new UserAccountResult(
                Success: false,
                snapshot,
                "organization_files_request_invalid"));
        }

        if (snapshot.Status != UserAccountStatus.SignedIn || snapshot.AuthorizedOrganizationId is null)
        {
            return Task.FromResult(new UserAccountResult(false, snapshot, "auth_required"));
        }

        if (snapshot.AuthorizedOrganizationId != organizationId)
        {
            return Task.FromResult(new UserAccountResult(false, snapshot, "auth_account_changed"));
        }

        if (NativeFileSetupBlocked)
        {
            return Task.FromResult(new UserAccountResult(
                Success: false, snapshot, "organization_session_active"));
        }

        lock (acquisitionGate)
        {
            // Checked under the same lock that starts the run, so no new acquisition begins once
            // stopping is set.
            if (stopping)
            {
                return Task.FromResult(new UserAccountResult(false, snapshot, "account_stopping"));
            }

            Task? existing = acquisitionOperation;
            if (existing is not null && !existing.IsCompleted)
            {
                // The same request retried returns the live acquisition;
                // a different one is refused as busy.
                return Task.FromResult(acquisitionProjection.LayoutId == layoutId
                    ? new UserAccountResult(true, snapshot)
                    : new UserAccountResult(false, snapshot, "organization_acquisition_busy"));
            }

            // Resets per-run fields for the new attempt while keeping the catalog rows and install
            // registration fields.
            acquisitionProjection = acquisitionProjection with
            {
                OrganizationId = organizationId,
                LayoutId = layoutId,
                Stage = OrganizationAcquisitionStage.Registering,
                TransferredBytes = 0,
                TotalBytes = 0,
                ReasonCode = null,
                OperatorMessage = null,
                CanRetry = false,
                PackageUpdated = false,
                Revision = acquisitionProjection.Revision + 1L,
            };
            // The previous source belongs to an operation already known to be complete, so it can
            // be disposed before being replaced.
            acquisitionStop?.Dispose();
            acquisitionStop = new CancellationTokenSource();
            CancellationToken stop = acquisitionStop.Token;
            // Runs on the thread pool with the run's own token, so the caller's cancellation token
            // does not stop the acquisition.
            acquisitionOperation = Task.Run(() => RunAcquisitionAsync(
                accountOwner, organizationId, layoutId, stop));
        }

        return Task.FromResult(new UserAccountResult(true, snapshot));
    }

    private async Task RunAcquisitionAsync(
        OperatorAccountOwner accountOwner, Guid organizationId, Guid layoutId, CancellationToken stop)
    {
        PackageAcquisitionOutcome outcome;
        try
        {
            // Registration runs first: its closed reason enters the
            // projection for the operator instead of only the trace file.
            InstallRegistrationResult registration = await EnsureInstallRegisteredAsync(
                    accountOwner,
                    organizationId,
                    stop)
                .ConfigureAwait(false);
            // Publish rather than Complete, so the stage stays Registering while only the install
            // fields change.
            Publish(projection => projection with
            {
                InstallRegistered = registration.Registered,
                InstallReason = registration.Registered ? null : registration.Reason,
            });
            if (!registration.Registered)
            {
                // An unregistered install still proceeds, unbound.
                RuntimeTrace.Write(
                    $"package acquisition proceeding unbound: install not registered ({registration.Reason ?? "-"})");
            }

            // Throws when the cloud origin is missing or the host is stopping; the general catch
            // below then reports organization_acquisition_failed.
            OrganizationPackageAcquisition executor = GetAcquisition();
            // Whether the layout is already on this device is passed to the executor.
            ImmutableHashSet<Guid> local = LocalLayoutIds(organizationId);
            var port = new AcquisitionPort(
                this,
                accountOwner,
                organizationId,
                layoutId,
                stop,
                registration.Registered);
            outcome = await executor.RunAsync(
                    port,
                    organizationId,
                    layoutId,
                    local.Contains(layoutId),
                    stop)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException, including one from the stop token, ends as a
            // retryable Failed with the cancelled code.
            Complete(
                organizationId,
                layoutId,
                OrganizationAcquisitionStage.Failed,
                "cancelled",
                "The package download was cancelled.",
                canRetry: true);
            return;
        }
        catch (Exception exception)
        {
            // Only the exception type and a bounded message reach the trace; the operator sees a
            // fixed message.
            RuntimeTrace.Write(
                $"package acquisition failed: {exception.GetType().Name}: {RuntimeTrace.Bounded(exception.Message)}");
            Complete(
                organizationId,
                layoutId,
                OrganizationAcquisitionStage.Failed,
                "organization_acquisition_failed",
                "The package could not be acquired on this device. Check the connection and try again.",
                canRetry: true);
            return;
        }

        (OrganizationAcquisitionStage stage, string? code, string? message, bool retry, bool updated) =
            Settle(outcome);
        if (stage == OrganizationAcquisitionStage.Ready)
        {
            // The acquisition busy latch holds across this step, so
            // overlapping duplicate selects cannot race.
            await SelectAcquiredLayoutAsync(accountOwner, organizationId, layoutId, stop)
                .ConfigureAwait(false);
        }

        // Runs for Ready and Failed alike, after any selection, so the settled stage appears only
        // once selection has finished.
        Complete(organizationId, layoutId, stage, code, message, retry, updated);
    }

    /// <summary>
    /// After a layout arrives, it becomes the selected layout of the organization's mounted files;
    /// an acquisition for an organization that is no longer mounted selects nothing. A refused
    /// selection is traced, and the acquisition still completes.
    /// </summary>
    private async Task SelectAcquiredLayoutAsync(
        OperatorAccountOwner accountOwner, Guid organizationId, Guid layoutId, CancellationToken stop)
    {
        // Files are read under accountGate; stopping, a different organization or an unmounted
        // store ends selection silently.
        OrganizationFileOwner? files;
        lock (accountGate) files = stopping ? null : organizationFiles;
        if (files is null || files.Snapshot.OrganizationId != organizationId
            || files.Snapshot.MountId is not { } mountId) return;
        var selected = await SelectOrganizationLayoutAsync(accountOwner, mountId, layoutId, stop)
            .ConfigureAwait(false);
        if (!selected.Success)
            RuntimeTrace.Write($"acquired layout {layoutId:D} not selected: {selected.ErrorMessage ?? "-"}");
    }

    // Maps an executor outcome onto the projection. Every ready ending
    // reaches Ready; one that carries a warning keeps its reason and allows
    // a retry. A layout the organization no longer lists settles as Failed
    // with no retry; anything else as Failed with a retry, like a cancelled
    // download.
    internal static (OrganizationAcquisitionStage Stage, string? Code, string? Message, bool Retry, bool Updated)
        Settle(PackageAcquisitionOutcome outcome) => outcome.Ending switch
        {
            PackageAcquisitionEnding.Mounted or PackageAcquisitionEnding.AlreadyCurrent =>
                (OrganizationAcquisitionStage.Ready, null, null, false, outcome.Admitted),
            PackageAcquisitionEnding.LocalStale => (
                OrganizationAcquisitionStage.Ready,
                outcome.ReasonCode,
                outcome.OperatorMessage,
                true,
                outcome.Admitted),
            _ => (OrganizationAcquisitionStage.Failed, outcome.ReasonCode, outcome.OperatorMessage,
                outcome.ReasonCode != "layout_not_found", false),
        };

    /// <summary>
    /// Takes acquisitionGate then accountGate through the Locked variant, keeping the same lock
    /// order as the other callers.
    /// </summary>
    private ImmutableHashSet<Guid> LocalLayoutIds(Guid organizationId)
    {
        lock (acquisitionGate)
        {
            return LocalLayoutIdsLocked(organizationId);
        }
    }

    /// <summary>
    /// Callers already hold acquisitionGate; returns an empty set when no files are open or they
    /// belong to another organization.
    /// </summary>
    private ImmutableHashSet<Guid> LocalLayoutIdsLocked(Guid organizationId)
    {
        lock (accountGate)
        {
            OrganizationFileSnapshot? document = organizationFiles?.Snapshot;
            if (document is not { OrganizationId: Guid bound } || bound != organizationId)
            {
                return ImmutableHashSet<Guid>.Empty;
            }

            return [.. document.Layouts.Select(row => row.LayoutId)];
        }
    }

    /// <summary>
    /// The change and the revision bump happen under the lock, while the trace text is built there
    /// but written after it is released.
    /// </summary>
    private void Publish(Func<AcquisitionProjection, AcquisitionProjection> change)
    {
        string? trace = null;
        lock (acquisitionGate)
        {
            AcquisitionProjection previous = acquisitionProjection;
            AcquisitionProjection updated = change(previous) with { Revision = previous.Revision + 1L };
            acquisitionProjection = updated;
            // A stage change always produces a trace line, with the total only when it is known.
            if (updated.Stage != previous.Stage)
            {
                trace = $"acquisition {Describe(updated.Stage)} organization "
                    + $"{updated.OrganizationId?.ToString("D") ?? "-"} layout "
                    + $"{updated.LayoutId?.ToString("D") ?? "-"}"
                    + (updated.TotalBytes > 0
                        ? $" of {updated.TotalBytes} bytes"
                        : "");
            }
            else if (updated.Stage == OrganizationAcquisitionStage.Downloading
                && updated.TransferredBytes / ProgressTraceBytes != previous.TransferredBytes / ProgressTraceBytes)
            {
                trace = $"acquisition downloading {updated.TransferredBytes} of {updated.TotalBytes} bytes";
            }
        }

        if (trace is not null)
        {
            RuntimeTrace.Write(trace);
        }
    }

    /// <summary>
    /// Trace labels only; any stage not listed reads as idle.
    /// </summary>
    private static string Describe(OrganizationAcquisitionStage stage) => stage switch
    {
        OrganizationAcquisitionStage.Registering => "registering",
        OrganizationAcquisitionStage.Asking => "asking",
        OrganizationAcquisitionStage.Queued => "queued",
        OrganizationAcquisitionStage.Preparing => "preparing",
        OrganizationAcquisitionStage.Downloading => "downloading",
        OrganizationAcquisitionStage.Verifying => "checking",
        OrganizationAcquisitionStage.Applying => "opening",
        OrganizationAcquisitionStage.Ready => "finished",
        OrganizationAcquisitionStage.Failed => "failed",
        _ => "idle",
    };

    /// <summary>
    /// Traces before locking, then refreshes each catalog row's OnThisDevice flag, since a finished
    /// acquisition may have added a layout locally. Byte counts from the run are kept, and
    /// packageUpdated defaults to false for failure endings.
    /// </summary>
    private void Complete(
        Guid organizationId,
        Guid layoutId,
        OrganizationAcquisitionStage stage,
        string? reasonCode,
        string? operatorMessage,
        bool canRetry,
        bool packageUpdated = false)
    {
        // Ready endings add updated or unchanged from packageUpdated; other stages add nothing
        // after the reason.
        RuntimeTrace.Write(
            $"acquisition {Describe(stage)} organization {organizationId:D} "
            + $"layout {layoutId:D} reason {reasonCode ?? "-"}"
            + (stage == OrganizationAcquisitionStage.Ready
                ? (packageUpdated ? " updated" : " unchanged")
                : ""));
        lock (acquisitionGate)
        {
            ImmutableHashSet<Guid> known = LocalLayoutIdsLocked(organizationId);
            acquisitionProjection = acquisitionProjection with
            {
                OrganizationId = organizationId,
                LayoutId = layoutId,
                Stage = stage,
                ReasonCode = reasonCode,
                OperatorMessage = operatorMessage,
                CanRetry = canRetry,
                PackageUpdated = packageUpdated,
                Layouts = [.. acquisitionProjection.Layouts.Select(row => row with
                {
                    OnThisDevice = known.Contains(row.LayoutId),
                })],
                Revision = acquisitionProjection.Revision + 1L,
            };
        }
    }

}
