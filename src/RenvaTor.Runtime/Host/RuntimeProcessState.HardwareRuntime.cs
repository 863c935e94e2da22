/*
 * Manages one shared native hardware connection owner, held in `hardwareRuntime`, and the
 * account-checked hardware learn requests. Every public entry first checks that the account
 * operates locally, has an authorized organization and still equals the snapshot the request was
 * made under. Organization work then runs through `RunOrganizationOperationAsync`, where
 * `organizationFiles` is read again under `accountGate` and checked against the requested
 * organization and mount. Runtime calls are serialized on `hardwareRuntimeGate`, while
 * `hardwareRuntime` itself is read and written only under `accountGate`. Exceptions are turned
 * into fixed error codes by `LearnFailure` or `HardwareRuntimeFailure`.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// Returns null when no runtime is held or it was released, and otherwise returns the release
    /// error message. It holds the runtime gate so that no connect or action call can overlap the
    /// teardown.
    /// </summary>
    private async Task<string?> CloseHardwareForAccountChangeAsync()
    {
        // The wait takes no token, so an account change cannot be cancelled while it waits for an
        // in-flight hardware call to finish.
        await hardwareRuntimeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            NativeHardwareConnectionOwner? current;
            // Only a local copy of the reference is taken under the lock, because the release
            // awaits and must not run inside `lock`.
            lock (accountGate) current = hardwareRuntime;
            if (current is null) return null;
            // A non-null ErrorMessage on the release result means the runtime was not released and
            // is still held.
            if ((await ReleaseHardwareRuntimeCoreAsync(current).ConfigureAwait(false)).ErrorMessage
                is { } quiescenceFailure)
            {
                return quiescenceFailure;
            }
            return null;
        }
        finally
        {
            hardwareRuntimeGate.Release();
        }
    }

    /// <summary>
    /// Reads the learn roster for a mount and layout. On any failure it returns an empty roster
    /// with an error code, so callers never see a partial roster.
    /// </summary>
    internal async Task<HardwareLearnRosterResult> ReadHardwareLearnRosterAsync(
        OperatorAccountOwner owner, HardwareLearnScopeRequest request,
        UserAccountSnapshot requestAccount, CancellationToken token)
    {
        // An account that does not operate locally, or has no authorized organization, is rejected
        // before any file access.
        if (!UserAccountOperating.OperatesLocally(owner.Snapshot)
            || owner.Snapshot.AuthorizedOrganizationId is not { } organizationId)
        {
            return new HardwareLearnRosterResult(false, ImmutableArray<HardwareLearnRosterItem>.Empty, "auth_required");
        }
        // Rejects a request whose account snapshot differs from the owner's current one, for
        // example after a sign-in change between receiving and running the request.
        if (owner.Snapshot != requestAccount)
        {
            return new HardwareLearnRosterResult(false, ImmutableArray<HardwareLearnRosterItem>.Empty, "auth_account_changed");
        }

        // Assigned inside the operation delegate and read only when the operation reports success.
        var roster = ImmutableArray<HardwareLearnRosterItem>.Empty;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async _ =>
            {
                try
                {
                    OrganizationFileOwner? files;
                    // The files owner can be swapped while the operation is queued, so it is read
                    // again here rather than captured earlier.
                    lock (accountGate) files = organizationFiles;
                    // A null files owner also fails this check, because `files?.` yields null,
                    // which never equals the organization id; the `||` then skips the dereference
                    // in the mount test.
                    if (files?.Snapshot.OrganizationId != organizationId
                        || files.Snapshot.MountId != request.MountId)
                    {
                        return "organization_mount_changed";
                    }
                    roster = await files.ReadHardwareLearnRosterAsync(
                            request.MountId, request.LayoutId, token)
                        .ConfigureAwait(false);
                    return null;
                }
                catch (Exception error) when (IsFileFailure(error)
                    || error is ArgumentException)
                {
                    return LearnFailure(error);
                }
            }, token, owner.Snapshot).ConfigureAwait(false);
        // A failed operation that carries no message is reported as a mount change.
        return result.Success
            ? new HardwareLearnRosterResult(true, roster, null)
            : new HardwareLearnRosterResult(
                false, ImmutableArray<HardwareLearnRosterItem>.Empty,
                result.ErrorMessage ?? "organization_mount_changed");
    }

    /// <summary>
    /// Shared path for learn-store requests. It runs the same account and mount checks, then lets
    /// `work` perform the actual store against the current files owner and returns the capture's
    /// own result.
    /// </summary>
    private async Task<HardwareLearnStoreResult> LearnStoreAsync(
        OperatorAccountOwner owner, Guid mountId, Guid layoutId,
        UserAccountSnapshot requestAccount, CancellationToken token,
        Func<OrganizationFileOwner, Task<OrganizationHardwareLearnCapture>> work,
        bool authorsLayout = false)
    {
        if (!UserAccountOperating.OperatesLocally(owner.Snapshot)
            || owner.Snapshot.AuthorizedOrganizationId is not { } organizationId)
        {
            return new HardwareLearnStoreResult(false, false, null, "auth_required");
        }
        // When the call authors a layout, package operators are refused, since for them the layout
        // is read-only.
        if (authorsLayout && UserAccountOperating.IsPackageOperator(owner.Snapshot))
        {
            return new HardwareLearnStoreResult(
                false, false, null, "package_layout_read_only");
        }
        if (owner.Snapshot != requestAccount)
        {
            return new HardwareLearnStoreResult(false, false, null, "auth_account_changed");
        }
        // Empty mount or layout ids are rejected before any organization operation is queued.
        if (mountId == Guid.Empty || layoutId == Guid.Empty)
        {
            return new HardwareLearnStoreResult(
                false, false, null, "local_hardware_learn_request_invalid");
        }
        OrganizationHardwareLearnCapture? capture = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async _ =>
            {
                try
                {
                    OrganizationFileOwner? files;
                    // Re-read inside the operation for the same reason as the roster read: the
                    // mounted files may have changed while this was queued.
                    lock (accountGate) files = organizationFiles;
                    if (files?.Snapshot.OrganizationId != organizationId
                        || files.Snapshot.MountId != mountId)
                    {
                        return "organization_mount_changed";
                    }
                    capture = await work(files).ConfigureAwait(false);
                    return null;
                }
                catch (Exception error) when (IsFileFailure(error)
                    || error is ArgumentException)
                {
                    return LearnFailure(error);
                }
            }, token, owner.Snapshot).ConfigureAwait(false);
        // Success requires both a successful operation and a non-null capture. The capture's
        // Result is returned as is, so it may itself report a failure.
        return result.Success && capture is not null
            ? capture.Result
            : new HardwareLearnStoreResult(
                false, false, null, result.ErrorMessage ?? "organization_mount_changed");
    }

    /// <summary>
    /// Passes through the listed organization codes and any message starting with the
    /// `local_hardware_learn_` prefix; every other message collapses to a scope mismatch. For
    /// example, an exception message "organization_layout_not_found" is returned unchanged, while
    /// an I/O message such as "disk full" becomes "local_hardware_learn_scope_mismatch".
    /// </summary>
    private static string LearnFailure(Exception error) =>
        error.Message is "organization_mount_changed"
            or "organization_layout_selection_changed"
            or "organization_layout_not_found"
            or "organization_catalog_revision_conflict"
            or "organization_catalog_size_limit"
            ? error.Message
        : error.Message.StartsWith("local_hardware_learn_", StringComparison.Ordinal)
            ? error.Message
            : "local_hardware_learn_scope_mismatch";

    private bool NativeHardwareRetained
    {
        // Read under `accountGate`, the same lock that guards every write of the field.
        get { lock (accountGate) return hardwareRuntime is not null; }
    }

    /// <summary>
    /// Connects one hardware connection. The runtime owner is created lazily on the first connect
    /// for the organization, and later connects reuse it only if it matches the request exactly.
    /// </summary>
    internal async Task<HardwareRuntimeResult> ConnectHardwareAsync(
        OperatorAccountOwner accountOwner, HardwareRuntimeRequest request,
        UserAccountSnapshot requestAccount, CancellationToken token)
    {
        if (!UserAccountOperating.OperatesLocally(accountOwner.Snapshot)
            || accountOwner.Snapshot.AuthorizedOrganizationId is not { } organizationId)
        {
            return new HardwareRuntimeResult(false, null, "auth_required");
        }
        if (accountOwner.Snapshot != requestAccount)
        {
            return new HardwareRuntimeResult(false, null, "auth_account_changed");
        }
        HardwareRuntimeResult? connected = null;
        var result = await accountOwner.RunOrganizationOperationAsync(
            organizationId,
            async currentAccount =>
            {
                // The runtime gate is taken inside the organization operation, so connect holds
                // both, and creating the runtime cannot race with release or other actions.
                await hardwareRuntimeGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Throws ObjectDisposedException once the process state is stopping.
                    ObjectDisposedException.ThrowIf(stopping, this);
                    OrganizationFileOwner? files;
                    NativeHardwareConnectionOwner? current;
                    lock (accountGate)
                    {
                        files = organizationFiles;
                        current = hardwareRuntime;
                    }
                    // A connect is refused while a session is active, hardware setup is running, a
                    // native exclusion is held, hardware writes are pending or simulation blocks
                    // file changes.
                    if (SimulationBlocksFileChange
                        || authority.Snapshot.Active
                        || authority.HardwareSetupInProgress
                        || authority.HasHeldNativeExclusion
                        || authority.HasPendingHardwareWrites)
                    {
                        return "organization_session_active";
                    }
                    // Only the organization is compared here; the mount and layout are passed to
                    // the connection read below.
                    if (files?.Snapshot.OrganizationId != organizationId)
                    {
                        return "organization_mount_changed";
                    }
                    // The read is given `default` rather than the caller's token, so once started
                    // it is not cancelled by the request.
                    var capture = await files
                        .ReadHardwareConnectionsAsync(
                            request.MountId, request.LayoutId,
                            request.ExpectedCatalogRevision,
                            request.ExpectedDefinitionRevision,
                            default)
                        .ConfigureAwait(false);
                    ObserveDriverUsageConfiguration(
                        capture.OrganizationId, capture.LayoutId, capture.Connections);
                    // Re-checks the account after the await, since the account may have changed
                    // while the file read was in progress.
                    if (accountOwner.Snapshot != currentAccount)
                    {
                        return "auth_account_changed";
                    }
                    // An existing runtime must match mount, layout, both revisions and runtime id;
                    // discovery is not allowed on connect.
                    if (current is not null && !MatchesHardwareRuntime(current, request))
                    {
                        return "hardware_runtime_changed";
                    }
                    if (current is null)
                    {
                        // A request that expects a runtime id cannot create a fresh runtime,
                        // because the new one would not carry that id.
                        if (request.ExpectedRuntimeId is not null)
                        {
                            return "hardware_runtime_changed";
                        }
                        // An ownership store is created only when no transport factory was
                        // injected; the default factory lambda captures that store.
                        var ownershipStore = hardwareTransportFactory is null
                            ? CreateHardwareTransportOwnership()
                            : null;
                        var definition = await files
                            .ReadHardwareLayoutDefinitionAsync(
                                request.MountId, request.LayoutId,
                                request.ExpectedCatalogRevision,
                                request.ExpectedDefinitionRevision, default)
                            .ConfigureAwait(false);
                        var transportFactory = hardwareTransportFactory ??
                            ((endpoint, cancellation) => HardwareTransportFactory.OpenAsync(
                                ownershipStore!, endpoint, cancellation));
                        // Copied into a local so the usage callback closes over this organization
                        // id and not over the capture.
                        var organization = capture.OrganizationId;
                        current = new NativeHardwareConnectionOwner(
                            capture, authority, transportFactory, ownershipStore,
                            definition, hardwareFeedbackClock,
                            hardwareSettleClock, microNodes,
                            routed => CountDriverUsage(organization, routed));
                        // The runtime is published before initialization, and `stopping` is
                        // checked again under the lock so that none is stored once stopping has
                        // begun.
                        lock (accountGate)
                        {
                            ObjectDisposedException.ThrowIf(stopping, this);
                            hardwareRuntime = current;
                        }
                        await current.InitializeAsync(default).ConfigureAwait(false);
                    }
                    // The request must carry a connection id here, because `.Value` throws when it
                    // is absent.
                    connected = await current
                        .SetConnectedAsync(
                            request.ConnectionId!.Value, true, default)
                        .ConfigureAwait(false);
                    ObserveDriverUsageRuntime(connected.Runtime);
                    // Returning the connect error makes the operation fail, while `connected`
                    // keeps the runtime snapshot for the failure result.
                    return connected.ErrorMessage;
                }
                catch (Exception error) when (IsFileFailure(error)
                    || error is ArgumentException)
                {
                    return HardwareRuntimeFailure(error);
                }
                finally
                {
                    hardwareRuntimeGate.Release();
                }
            }, token, accountOwner.Snapshot).ConfigureAwait(false);
        // Requested after every completed attempt, whether it succeeded or not.
        RequestNodeCapabilityReport();
        // A failed attempt still reports the runtime snapshot from `connected` when the connect
        // step got that far.
        return connected is not null && result.Success
            ? connected
            : new HardwareRuntimeResult(
                false, connected?.Runtime,
                result.ErrorMessage ?? "hardware_runtime_unavailable");
    }

    /// <summary>
    /// When `disconnect` is false this only observes the runtime; otherwise it disconnects one
    /// connection or releases the whole runtime.
    /// </summary>
    internal async Task<HardwareRuntimeResult> ObserveOrDisconnectHardwareAsync(
        HardwareRuntimeRequest request, bool disconnect, CancellationToken token)
    {
        await hardwareRuntimeGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            NativeHardwareConnectionOwner? current;
            lock (accountGate) current = hardwareRuntime;
            // With no runtime held, both observe and disconnect report success with a null
            // runtime.
            if (current is null)
            {
                return new HardwareRuntimeResult(true, null, null);
            }
            // Observation allows discovery, so a request with a null ExpectedRuntimeId can still
            // read the current runtime; a disconnect must name the exact runtime id.
            if (!MatchesHardwareRuntime(current, request, !disconnect))
            {
                return new HardwareRuntimeResult(
                    false, null, "hardware_runtime_changed");
            }
            if (!disconnect)
            {
                var runtime = current.Snapshot();
                ObserveDriverUsageRuntime(runtime);
                return new HardwareRuntimeResult(true, runtime, null);
            }
            // A request with a connection id disconnects only that connection; without one, the
            // entire runtime is disposed and cleared.
            var released = request.ConnectionId is { } connectionId
                ? await current
                    .SetConnectedAsync(connectionId, false, default)
                    .ConfigureAwait(false)
                : await ReleaseHardwareRuntimeCoreAsync(current)
                    .ConfigureAwait(false);
            RequestNodeCapabilityReport();
            return released;
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException)
        {
            return new HardwareRuntimeResult(
                false, null, HardwareRuntimeFailure(error));
        }
        finally
        {
            hardwareRuntimeGate.Release();
        }
    }

    /// <summary>
    /// Dispatches connection actions by request path: a status request, track power on, or, for any
    /// other path, track power off.
    /// </summary>
    internal async Task<HardwareRuntimeResult> ActOnHardwareConnectionAsync(
        HardwareRuntimeRequest request, string path, CancellationToken token)
    {
        // The initialized account is read before the gate is taken, and only for power-on, the one
        // action that needs an operator identity.
        var actor = path == "/api/v1/organization-files/hardware-runtime/track-power-on"
            ? await ObserveInitializedAccountAsync().ConfigureAwait(false)
            : null;
        await hardwareRuntimeGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            NativeHardwareConnectionOwner? current;
            lock (accountGate) current = hardwareRuntime;
            if (current is null)
            {
                return new HardwareRuntimeResult(
                    false, null, "hardware_runtime_changed");
            }
            if (!MatchesHardwareRuntime(current, request))
            {
                return new HardwareRuntimeResult(
                    false, null, "hardware_runtime_changed");
            }
            var connectionId = request.ConnectionId!.Value;
            // A status request needs no identity and returns right after the runtime checks.
            if (path == "/api/v1/organization-files/hardware-runtime/request-status")
            {
                return await current.RequestStatusAsync(connectionId, token)
                    .ConfigureAwait(false);
            }

            // Any path other than power-on and status turns power off, with a default identity.
            var setPower = path == "/api/v1/organization-files/hardware-runtime/track-power-on";
            HardwareOperatorIdentity identity = default;
            if (setPower)
            {
                // Turning power on requires a non-empty user id from the initialized account.
                if (actor?.UserId is not { } userId || userId == Guid.Empty)
                {
                    return new HardwareRuntimeResult(
                        false, current.Snapshot(), "auth_required");
                }
                // An account with no authorized organization passes this check; one bound to a
                // different organization than the runtime's capture is refused.
                if (actor.AuthorizedOrganizationId is { } organizationId
                    && organizationId != current.Capture.OrganizationId)
                {
                    return new HardwareRuntimeResult(
                        false, current.Snapshot(), "auth_account_changed");
                }
                identity = new HardwareOperatorIdentity(
                    userId, current.Capture.OrganizationId);
            }
            return await current.SetTrackPowerAsync(
                connectionId, setPower, identity, token).ConfigureAwait(false);
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException)
        {
            return new HardwareRuntimeResult(
                false, null, HardwareRuntimeFailure(error));
        }
        finally
        {
            hardwareRuntimeGate.Release();
        }
    }

    /// <summary>
    /// The inventory path starts a LocoNet inventory; any other path only observes the current one.
    /// Both need a matching runtime and a connection id.
    /// </summary>
    internal async Task<LocoNetInventoryResult> ActOnLocoNetInventoryAsync(
        HardwareRuntimeRequest request, string path, CancellationToken token)
    {
        await hardwareRuntimeGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            NativeHardwareConnectionOwner? current;
            lock (accountGate) current = hardwareRuntime;
            if (current is null || !MatchesHardwareRuntime(current, request))
            {
                return new LocoNetInventoryResult(false, false, null, "hardware_runtime_changed");
            }
            var connectionId = request.ConnectionId!.Value;
            return path == "/api/v1/organization-files/hardware-runtime/loconet-inventory"
                ? current.StartLocoNetInventory(connectionId)
                : current.ObserveLocoNetInventory(connectionId);
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException)
        {
            return new LocoNetInventoryResult(false, false, null, HardwareRuntimeFailure(error));
        }
        finally
        {
            hardwareRuntimeGate.Release();
        }
    }

    /// <summary>
    /// Matches when mount, layout and both revisions equal the captured ones and the runtime id
    /// matches. With `allowDiscovery`, a null expected id also matches, so a first observation can
    /// learn the id.
    /// </summary>
    private static bool MatchesHardwareRuntime(
        NativeHardwareConnectionOwner owner, HardwareRuntimeRequest request,
        bool allowDiscovery = false) =>
        owner.Capture.MountId == request.MountId
        && owner.Capture.LayoutId == request.LayoutId
        && owner.Capture.CatalogRevision == request.ExpectedCatalogRevision
        && owner.Capture.DefinitionRevision
            == request.ExpectedDefinitionRevision
        && (owner.RuntimeId == request.ExpectedRuntimeId
            || allowDiscovery && request.ExpectedRuntimeId is null);

    private HardwareTransportOwnershipStore CreateHardwareTransportOwnership()
    {
        // A configured root is used directly, and the directory is created if it does not exist.
        if (hardwareOwnershipRoot is { } root)
        {
            Directory.CreateDirectory(root);
            return new HardwareTransportOwnershipStore(
                Path.Combine(root, "RenvaTorDesktop.HardwareOwnership"));
        }
        var localAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create);
        // A local application data path that is empty or relative is rejected instead of being
        // resolved against the working directory.
        if (!Path.IsPathFullyQualified(localAppData))
        {
            throw new IOException("hardware_configuration_unavailable");
        }
        Directory.CreateDirectory(localAppData);
        return new HardwareTransportOwnershipStore(
            Path.Combine(localAppData, "RenvaTorDesktop.HardwareOwnership"));
    }

    /// <summary>
    /// Passes through the four organization conflict codes; any other message is reported as
    /// "hardware_runtime_unavailable".
    /// </summary>
    private static string HardwareRuntimeFailure(Exception error) =>
        error.Message is "organization_mount_changed"
            or "organization_layout_selection_changed"
            or "organization_definition_revision_conflict"
            or "organization_catalog_revision_conflict"
            ? error.Message
            : "hardware_runtime_unavailable";

    /// <summary>
    /// Releases physical startup first, then disposes the runtime. The field is cleared only after
    /// a clean dispose, so on either failure the runtime stays held and is returned in the result
    /// snapshot.
    /// </summary>
    private async Task<HardwareRuntimeResult> ReleaseHardwareRuntimeCoreAsync(
        NativeHardwareConnectionOwner current)
    {
        if (await ReleasePhysicalStartupCoreAsync().ConfigureAwait(false) is { } startupFailure)
        {
            return new HardwareRuntimeResult(false, current.Snapshot(), startupFailure);
        }
        try
        {
            await current.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // File failures are reported without a trace entry; other faults are written to the
            // runtime trace.
            if (!IsFileFailure(error)) RuntimeTrace.Write(
                "hardware runtime release incomplete: "
                + RuntimeTrace.Fault(error));
            return new HardwareRuntimeResult(
                false, current.Snapshot(), "hardware_runtime_release_incomplete");
        }
        lock (accountGate)
        {
            // The field is cleared only if it still refers to this instance, so a runtime
            // published since then is kept.
            if (ReferenceEquals(hardwareRuntime, current)) hardwareRuntime = null;
        }
        return new HardwareRuntimeResult(true, null, null);
    }

    /// <summary>
    /// Reads share the save path with no save request, so both use the same checks.
    /// </summary>
    internal Task<IndustrySpotsResult> ReadIndustrySpotsAsync(
        OperatorAccountOwner owner, ReadIndustrySpotsRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        IndustrySpotsAsync(owner, request, null, requestAccount, token);

    /// <summary>
    /// A save is first reduced to the read request for the same mount, layout and revisions, and
    /// the save request is passed alongside it.
    /// </summary>
    internal Task<IndustrySpotsResult> SaveIndustrySpotAsync(
        OperatorAccountOwner owner, SaveIndustrySpotRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        IndustrySpotsAsync(
            owner,
            new ReadIndustrySpotsRequest(
                request.MountId, request.LayoutId,
                request.ExpectedCatalogRevision,
                request.ExpectedDefinitionRevision),
            request, requestAccount, token);
}
