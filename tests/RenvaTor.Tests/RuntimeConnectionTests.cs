/*
 * Launches the backend executable from the test's output folder through RuntimeConnection, then
 * waits for the connection's workspace source to publish a snapshot. It checks that the snapshot
 * carries the same instance id that StartAsync returned, and stops the connection before removing
 * the temporary home.
 */
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Host;
using Xunit;

namespace RenvaTor.Tests;

// The head's side of the launch: RuntimeConnection starts the real backend (the RenvaTorDesktop executable with
// --runtime-host first), pairs with it and observes /api/v1/runtime/workspace through its workspace source.
public sealed class RuntimeConnectionTests
{
    [Fact]
    public async Task TheConnectionLaunchesTheBackendAndObservesItsWorkspace()
    {
        // A GUID-suffixed home keeps each run's backend data apart; the finally block deletes this
        // home, and the data root lives inside it.
        var home = Path.Combine(Path.GetTempPath(), "renvator-connection-" + Guid.NewGuid().ToString("N"));
        var root = Path.Combine(home, "backend");
        RuntimeHostEntry.CreateOwnerOnlyDirectory(root);
        var program = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "RenvaTorDesktop.exe" : "RenvaTorDesktop");
        var launch = new RuntimeProcessLaunch(program, ["--runtime-host"], root, startupTimeout: TimeSpan.FromMinutes(2));
        try
        {
            await using var connection = new RuntimeConnection(launch);
            var endpoint = await connection.StartAsync(TestContext.Current.CancellationToken);
            Assert.Equal("127.0.0.1", endpoint.BaseAddress.Host);

            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(60);
            WorkspaceObservation observed;
            // Polls every 100 ms for up to 60 seconds, keeping the last observation so the
            // assertion below can report its FailureReason when no snapshot arrives.
            while ((observed = connection.Workspace.Current).Snapshot is null && DateTime.UtcNow < deadline)
                await Task.Delay(100, TestContext.Current.CancellationToken);
            Assert.True(observed.Snapshot is not null, $"no workspace observed: {observed.FailureReason}");
            // A matching InstanceId ties the observed workspace to the backend this connection
            // launched.
            Assert.Equal(endpoint.InstanceId, observed.Snapshot.InstanceId);

            await connection.StopAsync(TestContext.Current.CancellationToken);
            Assert.Equal(RuntimeConnectionPhase.Stopped, connection.Current.Phase);
        }
        finally
        {
            // IOException during cleanup is swallowed so it cannot mask the test's own outcome.
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }
}
