using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using Xunit;
using static RenvaTor.Tests.BackendJobsTests;

namespace RenvaTor.Tests;

// Signed in at the cloud stand-in (stubs/Cloud) through the head's account client: what the backend serves the
// signed-in account, and what it publishes of the account, through the head's own clients.
public sealed class SignedInJobsTests
{
    [Fact]
    public Task SignedInTheCatalogRolesMilestonesAndImportPassTheAccount() => SignedInAsync(async (connection, login, token) =>
    {
        var client = (UserAccountClient)connection.Account;
        // The catalog and role panel reads reach the stand-in, which holds nothing for them yet.
        var roster = await client.ListRollingStockAsync(token);
        Assert.True(roster.Success, roster.ErrorMessage);
        Assert.Empty(roster.Roster!.RollingStock);
        var calendar = await client.GetRolePanelCalendarAsync(CloudDesktopOpsProtocol.RoleCeo, token);
        Assert.True(calendar.Success, calendar.ErrorMessage);
        Assert.Empty(calendar.Panel!.Calendar);
        // The sign-in was observed for its organization: the first sign-in is a milestone, recorded at the cloud once
        // its first refusal (an install not registered yet) has registered this install.
        InstallMilestonesResult milestones;
        for (var waited = 0; (milestones = await client.ReadInstallMilestonesAsync(token)).Milestones
                 .SingleOrDefault(row => row.Milestone == "first_sign_in")?.State != "recorded" && waited < 300; waited++)
            await Task.Delay(100, token);
        Assert.True(milestones.Success, milestones.ErrorMessage);
        Assert.Equal(login.Account.AuthorizedOrganizationId, milestones.OrganizationId);
        Assert.Equal("recorded", milestones.Milestones.Single(row => row.Milestone == "first_sign_in").State);
        // The import passes the account and stops at the package's issuer check, which this build has no key for.
        var import = await client.ImportOrganizationFileAsync(login.Account.AuthorizedOrganizationId!.Value,
            Path.Combine(Path.GetTempPath(), "layout.rspkg"), 0, token);
        Assert.Equal("organization_import_unavailable", import.ErrorMessage);
    });

    [Fact]
    public Task AMeasuredCapabilityReachesTheCloudAndIsReadBackRecorded() => SignedInAsync(async (connection, login, token) =>
    {
        // A benchmark run is reported to the cloud, which registers this install on its first refusal and stores it.
        var client = (INodeCapabilityClient)connection.Account;
        Assert.True((await client.RequestNodeCalibrationRunAsync(token)).Accepted);
        NodeCapabilitySnapshot read;
        for (var waited = 0; (read = await client.ReadNodeCapabilityAsync(token)).Report.State != "recorded" && waited < 300; waited++)
            await Task.Delay(100, token);
        Assert.Equal(("recorded", null), (read.Report.State, read.Report.Reason));
    });

    [Fact]
    public Task SignInAndSignOutMoveTheWorkspaceAndTheEngineScope() => SignedInAsync(async (connection, login, token) =>
    {
        var signedIn = await Until(() => connection.Workspace.Current.Snapshot,
            snapshot => snapshot?.State.Authentication == WorkspaceAuthenticationState.SignedIn);
        Assert.Equal(WorkspacePhase.Ready, signedIn!.Phase);
        Assert.Equal(login.Account.UserId, signedIn.State.UserId);
        var engine = await Until(() => connection.Projection.Current,
            view => view.EngineScope?.Authenticated == true && view.CloudReachability?.MeasuredReachable == true);
        Assert.Equal(login.Account.AuthorizedOrganizationId?.ToString("D"), engine.EngineScope!.OrganizationId);

        await connection.Account.SignOutAsync(token);
        var signedOut = await Until(() => connection.Workspace.Current.Snapshot!,
            snapshot => snapshot.State.Authentication == WorkspaceAuthenticationState.SignedOut);
        Assert.True(signedOut.AuthenticationRevision > signedIn.AuthenticationRevision);
        Assert.Null(signedOut.State.UserId);
        await Until(() => connection.Projection.Current, view => view.EngineScope?.Authenticated == false);
    });

    [Fact]
    public async Task ASignInIsRestoredWhenTheBackendStartsAgain()
    {
        var token = TestContext.Current.CancellationToken;
        var home = Path.Combine(Path.GetTempPath(), "renvator-restore-" + Guid.NewGuid().ToString("N"));
        var root = Path.Combine(home, "backend");
        await using var standIn = await CloudStandIn.StartAsync(token);
        try
        {
            UserAccountResult login;
            await using (var first = await standIn.StartBackendAsync(root, token))
                login = await first.Account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "desk", token);
            Assert.True(login.Success, login.ErrorMessage);

            // The same data root again, and no new sign-in: the head's restore refreshes the stored device session.
            await using var again = await standIn.StartBackendAsync(root, token);
            var account = again.Account.Current.Snapshot;
            Assert.Equal((UserAccountStatus.SignedIn, login.Account.UserId, login.Account.AuthorizedOrganizationId),
                (account.Status, account.UserId, account.AuthorizedOrganizationId));
            var workspace = await Until(() => again.Workspace.Current.Snapshot,
                snapshot => snapshot?.State.Authentication == WorkspaceAuthenticationState.SignedIn);
            Assert.Equal((WorkspacePhase.Ready, login.Account.UserId), (workspace!.Phase, workspace.State.UserId));
        }
        finally
        {
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>A backend at a new stand-in, its account signed in (after the head's restore found none).</summary>
    private static async Task SignedInAsync(Func<RuntimeConnection, UserAccountResult, CancellationToken, Task> job)
    {
        var token = TestContext.Current.CancellationToken;
        var home = Path.Combine(Path.GetTempPath(), "renvator-signed-" + Guid.NewGuid().ToString("N"));
        await using var standIn = await CloudStandIn.StartAsync(token);
        try
        {
            await using var connection = await standIn.StartBackendAsync(Path.Combine(home, "backend"), token);
            // The head's restore on connecting found no stored sign-in: the workspace reads signed out.
            await Until(() => connection.Workspace.Current.Snapshot,
                snapshot => snapshot is { Phase: WorkspacePhase.Ready, State.Authentication: WorkspaceAuthenticationState.SignedOut });
            var login = await connection.Account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "desk", token);
            Assert.True(login.Success, login.ErrorMessage);
            await job(connection, login, token);
        }
        finally
        {
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }
}
