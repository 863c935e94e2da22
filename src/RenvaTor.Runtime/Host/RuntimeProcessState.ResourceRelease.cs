/*
 * Releases an account's runtime resources at teardown, revokes a mesh peer, and seeds a demo
 * railroad for the signed-in organization. Resource release runs its steps in a fixed order and
 * keeps going past each failure. It rethrows at most one captured exception at the end. Mesh
 * revocation first asks an authority, then revokes on the transport, then rotates the pairing
 * secret. Demo seeding checks the account before and after delegating to the account owner, then
 * refreshes organization acquisition.
 */
using System.IO.Pipelines;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Features;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Channels;
using Microsoft.Extensions.FileProviders;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Contracts.Mesh;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Mesh;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// The first six steps only trace the exception type name. Hardware close and simulation
    /// failures collect into closeFailure, while store and organization-file failures collect into
    /// failure. If both are set, only failure is rethrown, through ExceptionDispatchInfo so its
    /// original stack trace is kept.
    /// </summary>
    private async Task ReleaseResourcesAsync()
    {
        try { await ReleaseAccountAsync().ConfigureAwait(false); }
        catch (Exception exception) { RuntimeTrace.Write($"account release failed: {exception.GetType().Name}"); }
        try { await ReleaseOrganizationAcquisitionAsync().ConfigureAwait(false); }
        catch (Exception exception) { RuntimeTrace.Write($"acquisition release failed: {exception.GetType().Name}"); }
        try { await ReleaseInstallMilestonesAsync().ConfigureAwait(false); }
        catch (Exception exception) { RuntimeTrace.Write($"install milestone release failed: {exception.GetType().Name}"); }
        try { await ReleaseNodeCalibrationAsync().ConfigureAwait(false); }
        catch (Exception exception) { RuntimeTrace.Write($"node calibration release failed: {exception.GetType().Name}"); }
        try { await StopDriverUsageSendsAsync().ConfigureAwait(false); }
        catch (Exception exception) { RuntimeTrace.Write($"driver usage shutdown failed: {exception.GetType().Name}"); }
        try { await StopDesktopTrainSyncSendsAsync().ConfigureAwait(false); }
        catch (Exception exception) { RuntimeTrace.Write($"desktop train sync shutdown failed: {exception.GetType().Name}"); }
        Exception? closeFailure = null;
        try
        {
            // A returned error string becomes an IOException, so it is captured by the same catch
            // as a thrown close failure.
            var closeError = await CloseHardwareForAccountChangeAsync().ConfigureAwait(false);
            if (closeError is not null) throw new IOException(closeError);
        }
        catch (Exception exception) { closeFailure = exception; }
        OrganizationFileOwner? organizationFiles;
        // The field is read under accountGate, and the local copy is disposed later outside the
        // lock.
        lock (accountGate) organizationFiles = this.organizationFiles;
        Exception? failure = null;
        try { await ReleaseSimulationAsync().ConfigureAwait(false); }
        catch (Exception exception) { closeFailure ??= exception; }
        try { await ReleaseDesktopTrainSyncStoreAsync().ConfigureAwait(false); }
        catch (Exception exception) { failure = exception; }
        if (organizationFiles is not null)
            try { await organizationFiles.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { failure ??= exception; }
        // This step and the identity dispose below run even when a step above failed.
        try { await ReleaseDriverUsageAsync().ConfigureAwait(false); }
        catch (Exception exception) { RuntimeTrace.Write($"driver usage release failed: {exception.GetType().Name}"); }
        LocalInstallIdentityStore? installIdentity;
        // Dispose is not wrapped in try, so an exception it raises leaves the method before any
        // captured failure is rethrown.
        lock (accountGate) installIdentity = organizationInstallIdentity;
        installIdentity?.Dispose();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        // Reached only when failure is null, so the close or simulation exception surfaces only if
        // both later release steps succeeded.
        if (closeFailure is not null) ExceptionDispatchInfo.Capture(closeFailure).Throw();
    }

    /// <summary>
    /// Forwards unchanged to the private revocation path.
    /// </summary>
    internal Task<MeshTransportReceipt> RevokeMeshPeerAsync(Guid nodeId, CancellationToken cancellationToken) =>
        RevokeMeshNodeAsync(nodeId, cancellationToken);

    // Audited revocation retires admission before a top-level returns.
    private async Task<MeshTransportReceipt> RevokeMeshNodeAsync(Guid nodeId, CancellationToken cancellationToken)
    {
        MeshTlsTransport transport = RequireMeshTransport();
        // Uses the composition's RevocationAuthority when one is present, otherwise
        // AuthorizeMeshRevocationAsync. A non-null string is a refusal reason, returned as an
        // unaccepted receipt before the transport revokes anything.
        string? failure = await (meshComposition?.RevocationAuthority
            ?? AuthorizeMeshRevocationAsync)(cancellationToken).ConfigureAwait(false);
        if (failure is not null) return new(false, failure);
        MeshTransportReceipt receipt = transport.Revoke(nodeId);
        // A rejected revoke is returned as is, and the pairing secret is not rotated.
        if (!receipt.Accepted) return receipt;
        string? rotation = await RotatePairingSecretAsync(transport, cancellationToken).ConfigureAwait(false);
        // Copies the accepted receipt and attaches the rotation result.
        return receipt with { PairingSecretRotation = rotation };
    }

    internal async Task<(UserAccountResult Result, DemoRailroadAnswer Answer)> SeedDemoRailroadAsync(
        OperatorAccountOwner accountOwner, Guid organizationId, bool reset, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        UserAccountSnapshot account = accountOwner.Snapshot;
        // The checks run in order, and each refusal puts the same reason code in both halves of
        // the tuple.
        if (organizationId == Guid.Empty)
            return (new(false, account, "organization_files_request_invalid"), new(false, null, null, null, "organization_files_request_invalid"));
        if (account.Status != UserAccountStatus.Authenticated || account.AuthorizedOrganizationId is null)
            return (new(false, account, "auth_required"), new(false, null, null, null, "auth_required"));
        if (account.AuthorizedOrganizationId != organizationId)
            return (new(false, account, "auth_account_changed"), new(false, null, null, null, "auth_account_changed"));
        var demo = await accountOwner.SeedDemoRailroadAsync(reset, cancellationToken).ConfigureAwait(false);
        RuntimeTrace.Write(demo.Success
            ? $"demo railroad {demo.Outcome} layout {demo.LayoutId:D} organization {organizationId:D}"
            : $"demo railroad refused {demo.Reason ?? "-"} organization {organizationId:D}");
        // After the await, the answer may name a different organization; that is treated as an
        // account change and reported with a fresh snapshot.
        if (demo.OrganizationId is { } responseOrganizationId && responseOrganizationId != organizationId)
            return (new(false, accountOwner.Snapshot, "auth_account_changed"), demo with { Success = false, Reason = "auth_account_changed" });
        UserAccountResult refreshed = await RefreshOrganizationAcquisitionAsync(accountOwner, organizationId, cancellationToken).ConfigureAwait(false);
        // Only an auth_account_changed refresh error overrides the demo answer; any other refresh
        // failure is ignored.
        if (!refreshed.Success && refreshed.ErrorMessage == "auth_account_changed")
            return (refreshed, demo with { Success = false, Reason = "auth_account_changed" });
        // For example, a successful seed with a refresh that failed for another reason yields
        // success, refreshed.Account and no error message.
        return (new(demo.Success, refreshed.Account, demo.Success ? null : demo.Reason), demo);
    }

    // Publication uses the same desktop-owned identity accepted by the controller.
}
