using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Host;
using Xunit;

namespace RenvaTor.Tests;

// The account page signs in to the cloud stand-in (stubs/Cloud) on 127.0.0.1 over https, through the
// head's RuntimeConnection and the backend: a wrong password is refused, the stand-in's one account signs in. The backend trusts
// the stand-in's certificate through SSL_CERT_DIR (see TestEnvironment).
public sealed class CloudSignInTests
{
    [AvaloniaFact]
    public async Task TheAccountPageSignsInToTheStandInWithItsOneAccount()
    {
        var token = TestContext.Current.CancellationToken;
        var home = Path.Combine(Path.GetTempPath(), "renvator-cloud-" + Guid.NewGuid().ToString("N"));
        // The backend's data root and the folders above it up to this test's own are private to the owner.
        var root = Path.Combine(home, "backend");
        await using var standIn = await CloudStandIn.StartAsync(token);
        try
        {
            await using var connection = await standIn.StartBackendAsync(root, token);

            // The account page's sign-in, as the head's session builds the page over its connection.
            var page = new UserAccountViewModel(connection.Account, "RenvaTorDesktop");
            Assert.True(page.IsSignInPage);
            page.SignInEmail = CloudStandIn.User;
            page.SignInPassword = "wrong";
            await page.SignInCommand.ExecuteAsync(null);
            Assert.Equal("The sign-in was not accepted. Check your email and password.", page.SignInMessage);
            Assert.Equal("auth_login_rejected", connection.Account.Current.Snapshot.Reason);

            page.SignInPassword = CloudStandIn.Password;
            await page.SignInCommand.ExecuteAsync(null);
            Assert.False(page.HasSignInMessage, page.SignInMessage);
            Assert.Equal(UserAccountStatus.SignedIn, connection.Account.Current.Snapshot.Status);
            Assert.Equal(CloudStandIn.User, connection.Account.Current.Snapshot.Email);
            Assert.False(page.IsSignInPage);
            await page.DisposeAsync();
        }
        finally
        {
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }
}

/// <summary>
/// What every backend the tests start inherits, set once before any test runs: SSL_CERT_DIR names
/// <see cref="TrustDirectory"/> (where the cloud stand-in writes its certificate) before the
/// system's folder, and XDG_DATA_HOME (where .NET puts local application data on Linux, and so the
/// backend's credential root keys) lies in this run's temporary folder rather than the user's home.
/// </summary>
internal static class TestEnvironment
{
    internal static string Home { get; } = Path.Combine(Path.GetTempPath(), "renvator-tests-" + Guid.NewGuid().ToString("N"));

    internal static string TrustDirectory => Path.Combine(Home, "trust");

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Set()
    {
        Environment.SetEnvironmentVariable("SSL_CERT_DIR", TrustDirectory + Path.PathSeparator
            + (Environment.GetEnvironmentVariable("SSL_CERT_DIR") ?? "/etc/ssl/certs"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
    }
}
