/*
 * Starts one backend per test class through the Backend fixture and checks what it answers while
 * no cloud origin is given. Most tests share the fixture's Connection and Endpoint, which xUnit
 * fills through InitializeAsync before the class's tests run. The stopping test launches its own
 * connection on a separate temporary home, so stopping it leaves the shared backend running for
 * the others. Until polls a read every 50 ms for up to eight seconds, because the connection's
 * account and projection state change asynchronously after start. The banner test uses no backend
 * at all, only a settable source and a failing dispatcher.
 */
using System.Net.Http.Json;
using System.Text.Json;
using NorraTia.App.Services;
using NorraTia.App.Services.Pairing;
using NorraTia.App.Services.EngineState;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Host;
using Xunit;

namespace RenvaTor.Tests;

// What the backend serves the head with no cloud origin and no device, through the head's own RuntimeConnection:
// the account (GET /api/v1/account, POST /api/v1/account/login), the engine-state projection (/api/v1/engine/state)
// and the simulation session client (which refuses before /api/v1/simulation-session/... while no layout is selected),
// against one shared real backend process; and their withdrawal when the head stops its connection.
public sealed class BackendJobsTests(BackendJobsTests.Backend backend) : IClassFixture<BackendJobsTests.Backend>
{
    [Fact]
    public async Task WithoutACloudOriginTheAccountReadsNotConfiguredAndSignInIsRefused()
    {
        var account = backend.Connection.Account;
        // The account snapshot arrives after the connection starts, so the test waits for
        // Unavailable before reading the connected fields.
        var observed = await Until(() => account.Current, current => current.Snapshot.Status == UserAccountStatus.Unavailable);
        Assert.True(observed.IsConnected);
        Assert.Equal(backend.Endpoint.InstanceId, observed.RuntimeInstanceId);
        Assert.Null(observed.CloudOrigin);
        Assert.Equal("account_cloud_not_configured", observed.Snapshot.Reason);

        // The refusal carries the same reason as the snapshot, and afterwards the snapshot still
        // does not report local operation.
        var login = await account.LoginAsync("operator@example.test", "secret", "desk", TestContext.Current.CancellationToken);
        Assert.False(login.Success);
        Assert.Equal("account_cloud_not_configured", login.ErrorMessage);
        Assert.False(account.Current.Snapshot.OperatesLocally());
    }

    [Fact]
    public async Task TheEngineStateProjectionTurnsLiveWithTheBackendsEpochAndNoMountedPackage()
    {
        var view = await Until(() => backend.Connection.Projection.Current,
            current => current.Availability == CtcLiveStateKind.PhysicalLive);
        // The emitter epoch is the backend instance id in string form, so parsing it back ties the
        // live view to this process.
        Assert.Equal(backend.Endpoint.InstanceId, Guid.Parse(view.EmitterEpoch!));
        Assert.Null(view.UnavailableReason);
        Assert.Null(view.MountedPackage);
        Assert.Null(view.EngineScope);
    }

    [Fact]
    public async Task AnEngineStatePollFromTheCapturedCursorDoesNotReturnTheCapturedEventAgain()
    {
        // A standalone projection owner, outside the backend: after one publish and a capture,
        // polling from the capture's NextSince must return no events and leave the cursor where it
        // was.
        var owner = new RenvaTor.Runtime.Core.EngineStateProjectionOwner();
        Assert.True(owner.Publish(new NorraTia.RenvaTor.Contracts.EngineStateEvent(0,
            NorraTia.RenvaTor.Contracts.EngineStateProjectionContract.EngineScopeDelta, null,
            Authenticated: false, DesktopAdmitted: false)));
        var captured = owner.Capture();
        var page = await owner.PollAsync(captured.NextSince, 0, TestContext.Current.CancellationToken);
        Assert.Empty(page.GetProperty("events").EnumerateArray());
        Assert.Equal(captured.NextSince, page.GetProperty("next_since").GetInt64());
    }

    [Fact]
    public async Task StartingASimulationWithNoLayoutOpenIsRefusedWithoutASession()
    {
        var simulation = backend.Connection.Simulation;
        Assert.Null(simulation.SimulationContext);
        // The ids are fresh random values; the expected refusal names the missing layout
        // selection, and no session is handed back.
        var start = await simulation.StartSimulationSessionAsync(
            new StartSimulationSessionRequest(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1),
            TestContext.Current.CancellationToken);
        Assert.False(start.Success);
        Assert.Equal("simulation_layout_selection_required", start.ErrorMessage);
        Assert.Null(start.Session);
    }

    [Fact]
    public async Task TheLoopbackListenerAnswersTheHealthProbe()
    {
        using var http = new HttpClient { BaseAddress = backend.Endpoint.BaseAddress };
        var health = await http.GetFromJsonAsync<JsonElement>("/api/v1/health", TestContext.Current.CancellationToken);
        Assert.Equal("ok", health.GetProperty("status").GetString());
    }

    [Fact]
    public async Task WithoutACloudOriginARuleNotificationTriageIsRefusedInWords()
    {
        using var http = new HttpClient { BaseAddress = backend.Endpoint.BaseAddress };
        // The token provider and transport talk straight to the loopback listener rather than
        // through the connection's clients.
        using var tokens = new SidecarTokenProvider(http);
        var triage = await new UserAccountHttpTransport(http, tokens).SendRuleNotificationTriageAsync(
            "/api/v1/simulation-session/notifications/triage",
            new RuleNotificationTriageRequest(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, Guid.NewGuid(), "acknowledge"),
            TestContext.Current.CancellationToken);
        Assert.False(triage.Success);
        Assert.Equal("account_cloud_not_configured", triage.ErrorMessage);
    }

    [Fact]
    public async Task StoppingTheConnectionWithdrawsTheAccountAndTheEngineState()
    {
        // A separate home and connection keep this stop from withdrawing the shared backend that
        // the other tests read.
        var home = Path.Combine(Path.GetTempPath(), "renvator-jobs-" + Guid.NewGuid().ToString("N"));
        try
        {
            await using var connection = Backend.Launch(home);
            await connection.StartAsync(TestContext.Current.CancellationToken);
            // Waiting for the live projection first makes the later NeverObservedReason show a
            // withdrawal rather than a state never reached.
            await Until(() => connection.Projection.Current, current => current.Availability == CtcLiveStateKind.PhysicalLive);

            await connection.StopAsync(TestContext.Current.CancellationToken);
            Assert.False(connection.Account.Current.IsConnected);
            Assert.Null(connection.Account.Current.RuntimeInstanceId);
            Assert.Equal(EngineStateView.NeverObservedReason, connection.Projection.Current.UnavailableReason);
        }
        finally
        {
            // Only IOException from deleting the directory is swallowed, so a file still held open
            // does not fail the test.
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task TheEngineBannerStillFollowsItsSourceAfterTheUiDispatcherThrewForEveryAttempt()
    {
        var source = new SettableReachability();
        var calls = 0;
        // The dispatch delegate throws on calls one to four and publishes from the fifth on; the
        // count is kept with Interlocked because calls may come from other threads.
        using var banner = new EngineStatusPresentation(source, (Func<Action, Task>)(publish =>
        {
            // The first attempt and its three automatic retries are refused by the dispatcher.
            if (Interlocked.Increment(ref calls) <= 4) throw new InvalidOperationException("dispatcher_unavailable");
            publish();
            return Task.CompletedTask;
        }));
        // Waiting for four calls makes sure every refused attempt has happened before the source
        // changes.
        await Until(() => Volatile.Read(ref calls), count => count >= 4);

        source.Current = EngineReachabilityVerdict.ReadFailed;
        // Each poll starts a refresh without awaiting it and reads Current; reaching ReadFailed
        // shows the refused dispatches did not leave the banner stuck at Starting.
        await Until(() => { _ = banner.RefreshAsync(); return banner.Current; }, current => current == EngineReachabilityVerdict.ReadFailed);
    }

    private sealed class SettableReachability : IEngineReachability
    {
        public EngineReachabilityVerdict Current { get; set; } = EngineReachabilityVerdict.Starting;
        /// <summary>
        /// Changed never fires, so the banner learns of a new verdict only through the explicit
        /// refreshes in the test.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
    }

    /// <summary>
    /// Reads until done accepts the value or eight seconds pass, then returns the last value read.
    /// </summary>
    internal static async Task<T> Until<T>(Func<T> read, Func<T, bool> done)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(8);
        T value;
        while (!done(value = read()) && DateTime.UtcNow < deadline)
            await Task.Delay(50, TestContext.Current.CancellationToken);
        // Checking done once more after the loop fails the test with the last value when the
        // deadline passed first.
        Assert.True(done(value), $"not reached: {value}");
        return value;
    }

    /// <summary>One backend (the RenvaTorDesktop executable, no --cloud-origin) on a temporary data root, joined by the head's RuntimeConnection.</summary>
    public sealed class Backend : IAsyncLifetime
    {
        /// <summary>
        /// A fresh directory name per fixture instance, so separate runs never share a data root.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "renvator-jobs-" + Guid.NewGuid().ToString("N"));

        public RuntimeConnection Connection { get; private set; } = null!;
        public RuntimeProcessEndpoint Endpoint { get; private set; } = null!;

        public async ValueTask InitializeAsync()
        {
            Connection = Launch(home);
            // The returned endpoint supplies the instance id and base address the tests compare
            // against.
            Endpoint = await Connection.StartAsync();
        }

        /// <summary>The head's connection to a backend on a new data root under <paramref name="home"/>, not yet started.</summary>
        internal static RuntimeConnection Launch(string home)
        {
            var root = Path.Combine(home, "backend");
            // The data root is made under home, so deleting home later also removes it.
            RuntimeHostEntry.CreateOwnerOnlyDirectory(root);
            // The executable is looked for beside the test assembly, with the .exe suffix only on
            // Windows.
            var program = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "RenvaTorDesktop.exe" : "RenvaTorDesktop");
            return new RuntimeConnection(new RuntimeProcessLaunch(program, ["--runtime-host"], root, startupTimeout: TimeSpan.FromMinutes(2)));
        }

        public async ValueTask DisposeAsync()
        {
            // The connection is disposed before home is deleted, so the backend is stopped before
            // its data root is removed.
            await Connection.DisposeAsync();
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }
}
