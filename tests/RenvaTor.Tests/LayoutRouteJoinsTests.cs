/*
 * Sends requests from the head's UserAccountHttpTransport to a backend that has no layout open and
 * checks each refusal code it answers with; it also fetches the phone page and tries a pairing.
 * One Backend fixture serves all tests. xUnit creates it once for the class: InitializeAsync
 * starts CloudStandIn, starts the backend with its phone listener on a free loopback port and
 * signs in, and DisposeAsync tears these down in reverse order. The request bodies carry random
 * GUIDs that match no mount, layout or startup.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using NorraTia.App.Services.Pairing;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The backend's layout routes and its phone listener, asked with no layout open by an account signed in
// to the cloud stand-in: what the head sends reaches the backend's own refusal in words (the layout-bound
// runs come with a seeded layout), and the phone listener serves the phone page.
public sealed class LayoutRouteJoinsTests(LayoutRouteJoinsTests.Backend backend) : IClassFixture<LayoutRouteJoinsTests.Backend>
{
    [Fact]
    public async Task ATrackMeasurementSaveIsReadAsASaveAndReachesTheOrganizationFiles()
    {
        Guid mount = Guid.NewGuid(), layout = Guid.NewGuid();
        // Save and read share the same random mount and layout ids, both at revision 1.
        var save = new SaveTrackMeasurementsRequest(mount, layout, 1, 1, [new TrackMeasurementEdit(Guid.NewGuid(), 1200.5)]);
        var read = new ReadTrackMeasurementsRequest(mount, layout, 1, 1);

        var saved = await backend.Transport.SendMeasurementsAsync(read, save, TestContext.Current.CancellationToken);
        Assert.False(saved.Success);
        // The random mount id matches no mounted organization, so the backend answers with the
        // mount-changed code rather than failing at the transport.
        Assert.Equal("organization_mount_changed", saved.ErrorMessage);
    }

    [Theory]
    [InlineData("clearance", true)]
    [InlineData("release-clearance", false)]
    public async Task AClearanceIsRoutedToThePhysicalStartup(string action, bool toNode)
    {
        var scope = new PhysicalStartupRequest(Guid.NewGuid(), Guid.NewGuid(), 1, 1, Guid.NewGuid(), Guid.NewGuid());
        // Only the clearance action carries a Position. Both actions are refused with the same
        // code because no physical startup runs.
        var request = new PhysicalDispatchRequest(scope, 1, Guid.NewGuid().ToString("D"),
            Position: toNode ? Guid.NewGuid().ToString("D") : null);

        var result = await backend.Transport.SendPhysicalDispatchAsync(
            "/api/v1/organization-files/physical-dispatch/" + action, request, TestContext.Current.CancellationToken);
        Assert.False(result.Success);
        Assert.Equal("physical_startup_changed", result.ErrorMessage);
    }

    [Fact]
    public async Task APhoneCodeIsRefusedWhileNoPhysicalStartupRuns()
    {
        var minted = await backend.Transport.SendPhonePairingMintAsync(
            new NativePhonePairingMintRequest("Engineer", Guid.NewGuid().ToString("D"), 300), TestContext.Current.CancellationToken);
        Assert.False(minted.Success);
        Assert.Equal("physical_startup_changed", minted.ErrorMessage);
    }

    [Fact]
    public async Task ThePhoneListenerServesThePhonePageAndRefusesPairingWhileNoPhysicalStartupRuns()
    {
        var token = TestContext.Current.CancellationToken;
        using var phone = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        { BaseAddress = new Uri($"https://127.0.0.1:{backend.PhonePort}/") };

        using var page = await phone.GetAsync("", token);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        var markup = await page.Content.ReadAsStringAsync(token);
        // The served markup has to mention each of these API routes.
        foreach (var route in new[] { "/api/v1/auth/pair", "/api/v1/throttle-assignments", "/api/v1/phone/lease",
                     "/api/v1/operate/trains/emergency-stop", "/api/v1/turnouts" })
            Assert.Contains(route, markup);

        using var board = await phone.GetAsync("api/v1/throttle-assignments", token);
        using var empty = JsonDocument.Parse(await board.Content.ReadAsStringAsync(token));
        // With no startup running, the board lists zero throttle assignments.
        Assert.Equal(0, empty.RootElement.GetProperty("assignments").GetArrayLength());

        // A six-digit code that was never minted is answered with 401.
        using var pair = await phone.PostAsync("api/v1/auth/pair", new StringContent(
            """{"originator_display":"Phone","pairing_code":"123456"}""", null, "application/json"), token);
        Assert.Equal(HttpStatusCode.Unauthorized, pair.StatusCode);
    }

    /// <summary>A backend at the cloud stand-in, with its phone listener on 127.0.0.1, signed in with the stand-in's
    /// account through the head's connection; and the head's account transport to it.</summary>
    public sealed class Backend : IAsyncLifetime
    {
        private readonly string home = Path.Combine(Path.GetTempPath(), "renvator-routes-" + Guid.NewGuid().ToString("N"));
        private CloudStandIn standIn = null!;
        private HttpClient http = null!;

        public RuntimeConnection Connection { get; private set; } = null!;
        internal UserAccountHttpTransport Transport { get; private set; } = null!;
        /// <summary>
        /// The port is chosen when the fixture is constructed, so it is known before
        /// InitializeAsync passes it to the phone offer.
        /// </summary>
        public int PhonePort { get; } = FreePort();

        public async ValueTask InitializeAsync()
        {
            var token = TestContext.Current.CancellationToken;
            standIn = await CloudStandIn.StartAsync(token);
            Connection = await standIn.StartBackendAsync(Path.Combine(home, "backend"), token,
                new PhoneThrottleOffer("127.0.0.1", PhonePort));
            var login = await Connection.Account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "RenvaTorDesktop", token);
            Assert.True(login.Success, login.ErrorMessage);
            // The HttpClient points at the backend process's own endpoint. The same client is used
            // both for requests and by the token provider.
            http = new HttpClient { BaseAddress = Connection.Process.Endpoint!.BaseAddress };
            Transport = new UserAccountHttpTransport(http, new SidecarTokenProvider(http));
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose a free loopback port. The probe listener is
        /// released when the method returns, so the backend can bind that port.
        /// </summary>
        private static int FreePort()
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            return ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        public async ValueTask DisposeAsync()
        {
            // Torn down in reverse order of InitializeAsync: client, then backend, then
            // CloudStandIn, then the data folder.
            http.Dispose();
            await Connection.DisposeAsync();
            await standIn.DisposeAsync();
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }
}
