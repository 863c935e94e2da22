using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// Signed in at the cloud stand-in (stubs/Cloud) through the head's account client: what the backend serves the
// signed-in account, through the head's own clients.
public sealed class SignedInJobsTests
{
    [Fact]
    public async Task SignedInTheCatalogRolesMilestonesAndImportPassTheAccount()
    {
        var token = TestContext.Current.CancellationToken;
        var home = Path.Combine(Path.GetTempPath(), "renvator-signed-" + Guid.NewGuid().ToString("N"));
        await using var standIn = await CloudStandIn.StartAsync(token);
        try
        {
            await using var connection = await standIn.StartBackendAsync(Path.Combine(home, "backend"), token);
            var login = await connection.Account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "desk", token);
            Assert.True(login.Success, login.ErrorMessage);
            var client = (UserAccountClient)connection.Account;

            // The catalog and role panel reads reach the stand-in, which serves no catalog yet (404).
            Assert.Equal("catalog_unsupported", (await client.ListRollingStockAsync(token)).ErrorMessage);
            Assert.Equal("catalog_unsupported",
                (await client.GetRolePanelCalendarAsync(CloudDesktopOpsProtocol.RoleCeo, token)).ErrorMessage);
            // The sign-in was observed for its organization: the first sign-in is a milestone.
            var milestones = await client.ReadInstallMilestonesAsync(token);
            Assert.True(milestones.Success, milestones.ErrorMessage);
            Assert.Equal(login.Account.AuthorizedOrganizationId, milestones.OrganizationId);
            Assert.Contains(milestones.Milestones, row => row.Milestone == "first_sign_in");
            // The import passes the account and stops at the package's issuer check, which this build has no key for.
            var import = await client.ImportOrganizationFileAsync(login.Account.AuthorizedOrganizationId!.Value,
                Path.Combine(home, "layout.rspkg"), 0, token);
            Assert.Equal("organization_import_unavailable", import.ErrorMessage);
        }
        finally
        {
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }
}
