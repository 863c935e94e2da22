using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// After sign-in the organization's layouts come from the cloud stand-in (stubs/Cloud): the list its command line
// names, through the head's account client over a backend at it, where a layout it does not list is refused; and the
// account page's demo railroad, added by the stand-in, whose acquisition ends refused in the stand-in's words, as no
// package can be signed here, and a layout it does not list, which the page says is no longer available.
public sealed class CloudLayoutsTests
{
    private static readonly Guid MainLine = Guid.Parse("3f6c2a51-8d0e-4b7a-9c1d-2e5f6a7b8c90");

    [Fact]
    public async Task TheHeadsAccountClientListsTheOrganizationsLayouts()
    {
        var token = TestContext.Current.CancellationToken;
        var home = Path.Combine(Path.GetTempPath(), "renvator-layouts-" + Guid.NewGuid().ToString("N"));
        await using var standIn = await CloudStandIn.StartAsync(token, $"--layout={MainLine:D}:Main Line");
        try
        {
            await using var connection = await standIn.StartBackendAsync(Path.Combine(home, "backend"), token);
            var account = connection.Account;
            var acquisitions = (IOrganizationAcquisitionClient)account;
            var login = await account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "RenvaTorDesktop", token);
            Assert.True(login.Success, login.ErrorMessage);
            var organization = account.Current.Snapshot.AuthorizedOrganizationId!.Value;

            var refreshed = await acquisitions.RefreshCloudLayoutsAsync(organization, token);

            Assert.True(refreshed.Success, refreshed.ErrorMessage);
            var layout = Assert.Single(refreshed.Acquisition.Layouts);
            Assert.Equal((MainLine, "Main Line", false), (layout.LayoutId, layout.Name, layout.OnThisDevice));
            Assert.True(refreshed.Acquisition.InstallRegistered, refreshed.Acquisition.InstallReason);

            // A layout the organization does not list is refused by the cloud at the export request.
            Assert.True((await acquisitions.AcquireLayoutAsync(organization, Guid.NewGuid(), token)).Success);
            OrganizationAcquisitionResult observed;
            var waited = 0;
            do
            {
                await Task.Delay(100, token);
                observed = await acquisitions.ObserveAcquisitionAsync(token);
            }
            while (observed.Acquisition.IsRunning && ++waited < 300);
            Assert.Equal((OrganizationAcquisitionStage.Failed, "layout_not_found"), (observed.Acquisition.Stage, observed.Acquisition.ReasonCode));
        }
        finally
        {
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }

    [AvaloniaFact]
    public async Task TheAccountPagesDemoRailroadEndsRefusedInTheStandInsWordsAndAnUnlistedLayoutIsNoLongerAvailable()
    {
        var token = TestContext.Current.CancellationToken;
        var home = Path.Combine(Path.GetTempPath(), "renvator-layouts-" + Guid.NewGuid().ToString("N"));
        await using var standIn = await CloudStandIn.StartAsync(token);
        try
        {
            await using var connection = await standIn.StartBackendAsync(Path.Combine(home, "backend"), token);
            var page = new UserAccountViewModel(connection.Account, "RenvaTorDesktop");
            page.SignInEmail = CloudStandIn.User;
            page.SignInPassword = CloudStandIn.Password;
            await page.SignInCommand.ExecuteAsync(null);
            // Signed in, the page reads the account's organizations and files and lands on the organization.
            await SeededSimulationTests.Until(() => page.IsOrganizationPage);
            await page.RefreshCloudLayoutsCommand.ExecuteAsync(null);
            Assert.True(page.ShowDemoRailroadOffer);

            // The page asks for the demo railroad, lists it and starts acquiring it.
            await page.TryDemoRailroadCommand.ExecuteAsync(null);
            Assert.Equal("Demo Railroad", Assert.Single(page.CloudLayouts).Name);
            Assert.Equal("The demo railroad was added to your organization. Opening it now.", page.DemoRailroadMessage);
            for (var waited = 0; page.AcquisitionStatusText != "This layout could not be downloaded." && waited < 300; waited++)
                await Task.Delay(100, token);

            Assert.Equal("This layout could not be downloaded.", page.AcquisitionStatusText);
            Assert.Equal("This cloud stand-in cannot produce a layout package: a package must be signed with the vendor's "
                + "issuer key, which it does not hold.", page.AcquisitionMessage);

            // A layout the organization does not list is refused at once, in the page's words, with nothing to retry.
            await page.AcquireLayoutAsync(new CloudLayoutSummary(Guid.NewGuid(), "Gone", false), token);
            for (var waited = 0; page.IsAcquiring && waited < 300; waited++)
                await Task.Delay(100, token);
            Assert.Equal(("That layout is no longer available in this organization.", false),
                (page.AcquisitionMessage, page.CanRetryAcquisition));
            await page.DisposeAsync();
        }
        finally
        {
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }
}
