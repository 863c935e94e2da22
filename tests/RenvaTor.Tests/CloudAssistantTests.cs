using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Presentation.Hosting;
using Xunit;

namespace RenvaTor.Tests;

// Melraren, the backshop board and the ops hub of the cloud stand-in (stubs/Cloud), reached through the head's
// clients over a backend signed in to it.
public sealed class CloudAssistantTests
{
    [Fact]
    public async Task TheOpsPlaneJoinsASessionThroughTheCloudHubAndReadsItsAccess()
    {
        var token = TestContext.Current.CancellationToken;
        await using var run = await SignedInAsync(token);
        var plane = NativeOpsRealtimePlane.CreateJoinPlane(run.Connection.Account);
        var session = Guid.NewGuid();
        var joined = await plane.ConnectAsync(session, AuthorityLevel.Operator, token);
        Assert.True(joined.Success, joined.Error);

        // The hub answers what this connection joined with: the session and what an operator may do there.
        await plane.RequestAccessAsync(token);
        Assert.Equal((session, "Operator", true, false), (plane.Access.SessionId, plane.Access.RoleCode, plane.Access.CanSetThrottle, plane.Access.CanThrowTurnout));
        await plane.LeaveAsync(token);
    }

    private static async Task<Run> SignedInAsync(CancellationToken token, params string[] arguments)
    {
        var home = Path.Combine(Path.GetTempPath(), "renvator-assistant-" + Guid.NewGuid().ToString("N"));
        var standIn = await CloudStandIn.StartAsync(token, arguments);
        var connection = await standIn.StartBackendAsync(Path.Combine(home, "backend"), token);
        var signedIn = await connection.Account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "RenvaTorDesktop", token);
        Assert.True(signedIn.Success, signedIn.ErrorMessage);
        return new Run(home, standIn, connection);
    }

    private sealed record Run(string Home, CloudStandIn StandIn, RuntimeConnection Connection) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await Connection.DisposeAsync();
            await StandIn.DisposeAsync();
            try { Directory.Delete(Home, recursive: true); } catch (IOException) { }
        }
    }
}
