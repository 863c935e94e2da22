using System.Security.Cryptography;
using System.Text.Json;
using NorraTia.RenvaTor.Contracts;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState
{
    private readonly SemaphoreSlim workspaceTurn = new(1, 1);

    /// <summary>
    /// After an account or organization-files route has run: the workspace and the engine-state
    /// projection take the account and the scope (organization, selected layout, mount) it left,
    /// and the cloud's reachability where the transition measured it.
    /// </summary>
    internal async Task ObserveAccountAsync(UserAccountResult result)
    {
        var account = result.Account;
        // An account whose restore has not finished is not signed out yet: the restore's result settles the workspace.
        if (account.Status == UserAccountStatus.Restoring) return;
        var files = ObserveOrganizationFiles(account);
        var signedIn = account.Status == UserAccountStatus.SignedIn;
        var layout = files.Layouts.FirstOrDefault(row => row.LayoutId == files.SelectedLayoutId);
        try
        {
            Projection.Publish(new EngineStateEvent(0, EngineStateProjectionContract.EngineScopeDelta, null,
                OrganizationId: account.AuthorizedOrganizationId?.ToString("D"),
                LayoutId: files.SelectedLayoutId?.ToString("D"),
                Authenticated: signedIn,
                DesktopAdmitted: account.OperatesLocally()));
            Projection.Publish(new EngineStateEvent(0, EngineStateProjectionContract.MountedPackageDelta, null,
                LayoutId: files.SelectedLayoutId?.ToString("D"),
                Role: files.MountId is not null && signedIn ? "connected_cache" : null,
                Mounted: files.MountId is not null,
                LayoutName: layout?.Name));
            // A granted or refreshed sign-in came from the cloud; an unreachable cloud says so.
            if (result.ErrorMessage == "auth_cloud_unavailable" || account.Reason == "auth_cloud_unavailable")
                Projection.Publish(new EngineStateEvent(0, EngineStateProjectionContract.CloudReachabilityDelta, null,
                    Reachable: false, Reason: "auth_cloud_unavailable", Measured: true));
            else if (signedIn && result.Success)
                Projection.Publish(new EngineStateEvent(0, EngineStateProjectionContract.CloudReachabilityDelta, null,
                    Reachable: true, Measured: true));
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        var next = new WorkspaceCommittedState(
            signedIn ? WorkspaceAuthenticationState.SignedIn : WorkspaceAuthenticationState.SignedOut,
            signedIn ? account.UserId : null,
            true,
            files.OrganizationId,
            files.SelectedLayoutId,
            files.MountId);
        await workspaceTurn.WaitAsync().ConfigureAwait(false);
        try
        {
            var current = Workspace.Capture();
            if (current.State == next || current.Phase == WorkspacePhase.Stopping) return;
            var kind = current.State.Authentication != next.Authentication || current.State.UserId != next.UserId
                ? RenvaTor.Runtime.Core.WorkspaceChangeKind.Authentication
                : RenvaTor.Runtime.Core.WorkspaceChangeKind.Scope;
            var digest = Convert.ToHexStringLower(SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(next, WorkspaceProtocol.Json)));
            await Workspace.ChangeAsync(
                new RenvaTor.Runtime.Core.WorkspaceChangeRequest(Guid.NewGuid(), current.Receipt, kind, digest),
                (_, _) => Task.FromResult(RenvaTor.Runtime.Core.WorkspaceChangeOutcome.Accepted(next))).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            // The workspace stopped, or moved under a change decided against it.
        }
        finally
        {
            workspaceTurn.Release();
        }
    }
}
