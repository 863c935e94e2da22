/*
 * Four tests drive the assistant called Melraren, the backshop board and the ops realtime hub
 * through the head's clients against a CloudStandIn process. Three of them get their backend from
 * SignedInAsync, which starts the process with any extra arguments, launches a backend under a
 * fresh temporary home, signs in and hands all three back as a Run. The Melraren screen test
 * instead uses SeededLayout, which supplies the connection and the layout id the model must
 * report. Disposal of a Run releases the connection first, then the process, then the folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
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
    /// <summary>
    /// This is an Avalonia headless fact because it builds and shows a real Window; the other tests
    /// touch no UI and are plain facts.
    /// </summary>
    [AvaloniaFact]
    public async Task TheMelrarenScreenOnTheOpenLayoutStartsAnswersATurnAndSavesItsProposal()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        // The screen as DesktopApplicationSession opens it, over the backend's package as its briefcase.
        using var briefcase = new NativeBriefcaseContext(seeded.Connection.Simulation);
        using var scope = new DesktopNativeSelectionScope(seeded.Connection.Simulation);
        // The await-using declarations are released in reverse order: the surface first, then the
        // scope and the briefcase, and the seeded layout last.
        await using var surface = new MelrarenSurface(new NativeMelrarenClient(seeded.Connection.Account), briefcase, scope);
        var window = new Window { Content = surface.CreateView() };
        window.Show();
        // Model is only set once the surface is activated with the OpenMelraren menu action, hence
        // the null-forgiving read just after.
        await surface.ActivateAsync(new DesktopSurfaceActivation(
            new MainMenuActionRequest(MainMenuAction.OpenMelraren), new DesktopScope(1, Guid.NewGuid(), null, 1)), token);
        var model = surface.Model!;
        Assert.Equal((seeded.LayoutId, true), (model.LayoutId, model.IsMelrarenEnabled));

        model.PromptText = "Stop trains at the east signal while the siding is occupied";
        await model.SubmitTurnCommand.ExecuteAsync(null);
        Assert.Equal("Melraren proposed a change. Review it, then Confirm or Discard.", model.Status);
        Assert.Contains("Stop trains at the east signal while the siding is occupied", model.ProposedJson);
        // A single submitted turn leaves exactly two entries in Messages.
        Assert.Equal(2, model.Messages.Count);
        await model.ConfirmProposalCommand.ExecuteAsync(null);
        Assert.Equal("Rule saved to the layout. Download the updated layout before using it in a new session.", model.Status);
        Assert.False(model.HasProposal);
        window.Close();
    }

    [Fact]
    public async Task MelrarenStartsATurnsProposalIsConfirmedOnceAndItsRulebookFollows()
    {
        var token = TestContext.Current.CancellationToken;
        await using var run = await SignedInAsync(token);
        var melraren = new NativeMelrarenClient(run.Connection.Account);
        var layout = Guid.NewGuid();
        // A fresh layout id has no rulebook yet, so the successful resolve at the end can only
        // come from the proposal confirmed below.
        Assert.False((await melraren.ResolveRulebookForLayoutAsync(layout, token)).IsSuccess);

        var session = await melraren.StartLayoutSessionAsync(layout, cancellationToken: token);
        Assert.True(session.IsSuccess, session.Error);
        var turn = await melraren.SubmitTurnAsync(new MelrarenTurnRequest(session.Value, "Hold the east signal at stop while the siding is occupied"), token);
        Assert.True(turn.IsSuccess, turn.Error);
        Assert.Contains("Hold the east signal at stop while the siding is occupied", turn.Value!.ProposedJson);
        // Confirming needs this 64-character ProposalHash back exactly as the turn returned it.
        Assert.Equal(64, turn.Value.ProposalHash!.Length);

        // A hash Melraren did not make is refused in its words; the one it made is saved, and saved only once.
        var wrong = await melraren.ConfirmProposalAsync(session.Value, turn.Value.TurnId, new string('0', 64), token);
        Assert.Equal("The proposal differs from the one Melraren made. Review it again.", wrong.Error);
        var saved = await melraren.ConfirmProposalAsync(session.Value, turn.Value.TurnId, turn.Value.ProposalHash, token);
        Assert.True(saved.IsSuccess, saved.Error);
        // On the first confirm AlreadyApplied is false. Repeating it with the same hash returns
        // the same RuleId with AlreadyApplied true instead of saving a second rule.
        Assert.Equal((layout, false), (saved.Value!.LayoutId, saved.Value.AlreadyApplied));
        var again = await melraren.ConfirmProposalAsync(session.Value, turn.Value.TurnId, turn.Value.ProposalHash, token);
        Assert.Equal((saved.Value.RuleId, true), (again.Value!.RuleId, again.Value.AlreadyApplied));

        // The layout now has a rulebook, and a session started from it talks about that layout.
        var rulebook = await melraren.ResolveRulebookForLayoutAsync(layout, token);
        Assert.True(rulebook.IsSuccess, rulebook.Error);
        Assert.True((await melraren.StartSessionAsync(rulebook.Value, token)).IsSuccess);
    }

    [Fact]
    public async Task BackshopTodayShowsTheBoardsWorkItemAndOpensIt()
    {
        var token = TestContext.Current.CancellationToken;
        await using var run = await SignedInAsync(token, "--work-item=Replace the coupler on boxcar 12");
        var board = new BackshopFieldViewModel(new NativeBackshopFieldReadClient(run.Connection.Account));
        await board.RefreshAsync();
        Assert.Null(board.ErrorMessage);
        var item = Assert.Single(board.WorkItems);
        Assert.Equal(("Replace the coupler on boxcar 12", "1 open work item(s) · 0 session(s) today"), (item.Title, board.StatusText));

        board.SelectedWorkItem = item;
        // Selecting an item loads its detail in the background. The loop polls every 50 ms for up
        // to ten seconds and stops early on a detail or an error. A timeout falls through to the
        // asserts.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (board.SelectedDetail is null && board.ErrorMessage is null && DateTime.UtcNow < deadline) await Task.Delay(50, token);
        Assert.Null(board.ErrorMessage);
        Assert.Equal(item.Id, board.SelectedDetail!.WorkItem.Id);
    }

    [Fact]
    public async Task TheOpsPlaneJoinsASessionThroughTheCloudHubAndReadsItsAccess()
    {
        var token = TestContext.Current.CancellationToken;
        await using var run = await SignedInAsync(token);
        var plane = NativeOpsRealtimePlane.CreateJoinPlane(run.Connection.Account);
        var session = Guid.NewGuid();
        // The join asks for Operator authority on a new session id, which the access read later
        // must echo back.
        var joined = await plane.ConnectAsync(session, AuthorityLevel.Operator, token);
        Assert.True(joined.Success, joined.Error);

        // The hub answers what this connection joined with: the session and what an operator may do there.
        await plane.RequestAccessAsync(token);
        // Access is only filled in after RequestAccessAsync. An operator may set a throttle but
        // may not throw a turnout.
        Assert.Equal((session, "Operator", true, false), (plane.Access.SessionId, plane.Access.RoleCode, plane.Access.CanSetThrottle, plane.Access.CanThrowTurnout));
        await plane.LeaveAsync(token);
    }

    private static async Task<Run> SignedInAsync(CancellationToken token, params string[] arguments)
    {
        // Each run gets its own folder name. Launch creates the backend folder under it as
        // owner-only.
        var home = Path.Combine(Path.GetTempPath(), "renvator-assistant-" + Guid.NewGuid().ToString("N"));
        var standIn = await CloudStandIn.StartAsync(token, arguments);
        // This is nullable so the catch can dispose a connection only if StartBackendAsync
        // returned one.
        RuntimeConnection? connection = null;
        try
        {
            connection = await standIn.StartBackendAsync(Path.Combine(home, "backend"), token);
            var signedIn = await connection.Account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "RenvaTorDesktop", token);
            Assert.True(signedIn.Success, signedIn.ErrorMessage);
            return new Run(home, standIn, connection);
        }
        catch
        {
            // On a failed start or sign-in, whatever was created is released and the exception
            // rethrown, so no process outlives the test.
            if (connection is not null) await connection.DisposeAsync();
            await standIn.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Run owns the temporary home, the process and the connection together, so one await using
    /// releases them all.
    /// </summary>
    private sealed record Run(string Home, CloudStandIn StandIn, RuntimeConnection Connection) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await Connection.DisposeAsync();
            await StandIn.DisposeAsync();
            // Only IOException is swallowed, which covers a folder that is missing or still in
            // use. Any other exception escapes the disposal.
            try { Directory.Delete(Home, recursive: true); } catch (IOException) { }
        }
    }
}
