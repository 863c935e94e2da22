using System.Diagnostics;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Host;
using Xunit;

namespace RenvaTor.Tests;

// The account page signs in to the cloud sign-in stand-in (stubs/CloudSignIn) on 127.0.0.1 over https, through the
// head's RuntimeConnection and the backend: a wrong password is refused, the stand-in's one account signs in. The backend trusts
// the stand-in's certificate through SSL_CERT_DIR and keeps its credential root keys under XDG_DATA_HOME, both
// pointed into this test's temporary folder for the backend process it starts.
public sealed class CloudSignInTests
{
    [AvaloniaFact]
    public async Task TheAccountPageSignsInToTheStandInWithItsOneAccount()
    {
        var token = TestContext.Current.CancellationToken;
        var home = Path.Combine(Path.GetTempPath(), "renvator-cloud-" + Guid.NewGuid().ToString("N"));
        var trust = Path.Combine(home, "trust");
        // The backend's data root and the folders above it up to this test's own are private to the owner.
        var root = Path.Combine(home, "backend");
        RuntimeHostEntry.CreateOwnerOnlyDirectory(root);
        using var standIn = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "CloudSignIn.dll"),
                "--user=operator@example.test", "--password=correct horse", "--trust-dir=" + trust },
            RedirectStandardOutput = true,
        })!;
        try
        {
            var line = await standIn.StandardOutput.ReadLineAsync(token).AsTask().WaitAsync(TimeSpan.FromSeconds(30), token);
            Assert.StartsWith("listening https://127.0.0.1:", line);
            var origin = line!["listening ".Length..] + "/";

            await using var connection = await StartAsync(home, root, origin, trust, token);
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(8);
            while (!connection.Account.Current.IsConnected && DateTime.UtcNow < deadline)
                await Task.Delay(50, token);

            // The account page's sign-in, as the head's session builds the page over its connection.
            var page = new UserAccountViewModel(connection.Account, "RenvaTorDesktop");
            Assert.True(page.IsSignInPage);
            page.SignInEmail = "operator@example.test";
            page.SignInPassword = "wrong";
            await page.SignInCommand.ExecuteAsync(null);
            Assert.Equal("The sign-in was not accepted. Check your email and password.", page.SignInMessage);
            Assert.Equal("auth_login_rejected", connection.Account.Current.Snapshot.Reason);

            page.SignInPassword = "correct horse";
            await page.SignInCommand.ExecuteAsync(null);
            Assert.False(page.HasSignInMessage, page.SignInMessage);
            Assert.Equal(UserAccountStatus.SignedIn, connection.Account.Current.Snapshot.Status);
            Assert.Equal("operator@example.test", connection.Account.Current.Snapshot.Email);
            Assert.False(page.IsSignInPage);
            await page.DisposeAsync();
        }
        finally
        {
            standIn.Kill();
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The head's connection to a backend on <paramref name="root"/> signing in at <paramref name="origin"/>, started with SSL_CERT_DIR naming
    /// <paramref name="trust"/> before the system's folder and XDG_DATA_HOME (where .NET puts local application
    /// data on Linux) under <paramref name="home"/>; the backend takes both from this process as it starts.
    /// </summary>
    private static async Task<RuntimeConnection> StartAsync(string home, string root, string origin, string trust,
        CancellationToken token)
    {
        var program = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "RenvaTorDesktop.exe" : "RenvaTorDesktop");
        var connection = new RuntimeConnection(new RuntimeProcessLaunch(program, ["--runtime-host"], root,
            startupTimeout: TimeSpan.FromMinutes(2), startupConfiguration: new RuntimeStartupConfiguration(origin)));
        var certificates = Environment.GetEnvironmentVariable("SSL_CERT_DIR");
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("SSL_CERT_DIR", trust + Path.PathSeparator + (certificates ?? "/etc/ssl/certs"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        try { await connection.StartAsync(token); }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
        finally
        {
            Environment.SetEnvironmentVariable("SSL_CERT_DIR", certificates);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
        return connection;
    }
}
