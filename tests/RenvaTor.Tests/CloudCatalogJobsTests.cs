/*
 * Seven tests drive the catalog-backed screens and clients: crew, roster, ops lobby, resumable
 * sessions, executive role panel and display preferences. Each test starts a SignedIn, passing
 * CloudStandIn arguments that seed its data, such as layouts, rolling stock, panel files, briefs
 * and initiatives. SignedIn starts the process, launches a backend under a fresh home and signs in
 * unless the restored account already is. RestartAsync swaps in a new backend on the same data
 * root so a value saved earlier can be read back. Disposal releases the current connection, then
 * the process, then the home folder, swallowing only IOException.
 */
using Avalonia.Headless.XUnit;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.PanelDefinitions;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The screens that read and write the cloud's catalog (crew, roster, role panels, sessions, preferences), through
// the head's clients over a backend signed in to the cloud stand-in (stubs/Cloud).
public sealed class CloudCatalogJobsTests
{
    [Fact]
    public async Task CrewManagementAddsTwoMembersAssignsOneAndBindsItsThrottle()
    {
        // No token is passed; SignedIn reads the test's cancellation token itself.
        await using var run = await SignedIn.StartAsync();
        var crew = new NativeCrewCatalog(run.Connection.Account);
        // The session is created first because assignments, throttle bindings and principals are
        // all scoped to its SessionId.
        var session = await new NativeOpsSessionCatalog(run.Connection.Account).CreateAsync(Guid.NewGuid(), "Crew call", null, SessionRichness.OperatingSession);
        Assert.True(session.Success, session.Error);

        Assert.True((await crew.CreateMemberAsync(new CrewMemberCreate("Ann Engineer", "AE", [CrewRole.Engineer]))).Success);
        Assert.True((await crew.CreateMemberAsync(new CrewMemberCreate("Bo Conductor", "BC", [CrewRole.Conductor]))).Success);
        // An empty name is refused before it reaches the cloud.
        Assert.False((await crew.CreateMemberAsync(new CrewMemberCreate(" ", "X", []))).Success);
        var members = await crew.ListMembersAsync();
        // Order() makes the check independent of the order in which the cloud lists members.
        Assert.Equal(["Ann Engineer", "Bo Conductor"], members.Select(member => member.Name).Order());

        var ann = members.Single(member => member.Name == "Ann Engineer");
        var train = Guid.NewGuid();
        // The engineer member is assigned to a new train under DCC address 3751, which the
        // assignment reads back.
        var assigned = await crew.AssignAsync(new CrewAssignRequest(ann.Id, train, 3751, CrewRole.Engineer, session.SessionId, "MAIN", null, null));
        Assert.True(assigned.Success, assigned.Error);
        var assignment = Assert.Single(await crew.ListAssignmentsAsync(session.SessionId));
        Assert.Equal(("Ann Engineer", 3751, CrewAssignmentStatus.Active), (assignment.CrewMemberName, assignment.DccAddress, assignment.Status));
        var throttle = Guid.NewGuid();
        Assert.True((await crew.BindThrottleAsync(assignment.Id, session.SessionId, train, throttle, CrewRole.Engineer)).Success);
        // The same assignment and throttle, bound again to a different train, is refused.
        Assert.False((await crew.BindThrottleAsync(assignment.Id, session.SessionId, Guid.NewGuid(), throttle, CrewRole.Engineer)).Success);

        // The session's principals: Ann on her assignment, Bo free to be called.
        var principals = await crew.ListPrincipalsAsync(session.SessionId);
        Assert.Equal(assignment.Id, principals.Single(member => member.Name == "Ann Engineer").ActiveAssignmentId);
        Assert.True(principals.Single(member => member.Name == "Bo Conductor").IsAvailable);
    }

    [Fact]
    public async Task InventoryListsTheRollingStockTheCloudHolds()
    {
        // Three items are seeded; two share a type, so the view should form two groups counting 2
        // and 1.
        await using var run = await SignedIn.StartAsync("--rolling-stock=ATSF:3751:3751:Steam:HO", "--rolling-stock=UP:844:844:Steam:HO",
            "--rolling-stock=SP:1501:1501:Diesel:N");
        var inventory = new InventoryViewModel(new NativeRosterCatalog(run.Connection.Account));
        // The view model starts loading when it is constructed; Ready is awaited before reading
        // Status or Groups.
        await inventory.Ready;
        Assert.Equal("3 item(s) across 2 type(s).", inventory.Status);
        // Order() sorts the (label, count) tuples by label first, giving Diesel before Steam.
        Assert.Equal([("Diesel", 1), ("Steam", 2)], inventory.Groups.Select(group => (group.Label, group.Count)).Order());
    }

    [Fact]
    public async Task TheLobbyCreatesJoinsShowsAndEndsAnOperationsSession()
    {
        var layoutId = Guid.NewGuid();
        await using var run = await SignedIn.StartAsync($"--layout={layoutId:D}:Main Line");
        var account = run.Connection.Account;
        var layout = new CurrentLayoutContext();
        layout.Select(layoutId, "Main Line");
        var catalog = new NativeOpsSessionCatalog(account);
        // This lobby gets no station coordinator, so its join needs no layout open on this
        // computer; the second lobby below passes one and is refused.
        using var lobby = new OpsSessionPanelViewModel(catalog, null, layout, null, new NativeOpsReadinessCatalog(account));
        await lobby.Ready;
        Assert.Equal("No operating session is running. Create one to start.", lobby.Status);
        // No crew and no rolling stock yet: the layout's readiness report says so.
        Assert.Equal("Main Line is missing essentials for operations; see Ops Readiness.", lobby.ReadinessNote);

        lobby.NewSessionName = "Tuesday ops";
        await lobby.CreateCommand.ExecuteAsync(null);
        var session = Assert.Single(lobby.Sessions);
        Assert.Equal(("Tuesday ops", "Scheduled", 0), (session.Name, session.StatusLabel, session.ParticipantCount));
        await lobby.JoinCommand.ExecuteAsync(null);
        Assert.Equal("Joined Tuesday ops.", lobby.Status);
        var participant = Assert.Single(await catalog.GetParticipantsAsync(session.Id));
        Assert.Equal((CloudStandIn.User, "Host"), (participant.DisplayName, participant.ParticipantType));
        Assert.True((await catalog.StartAsync(session.Id)).Success);
        // A session starts only once; the second start is refused.
        Assert.False((await catalog.StartAsync(session.Id)).Success);

        // The board the dispatch plane reports is the session's state.
        var client = (INativeOpsSessionClient)account;
        var turnout = Guid.NewGuid();
        // The reported StateSequence of 7 and the single turnout set to Reverse are read back as
        // LastSequenceNumber 7 and the one turnout position.
        var report = await ((INativeDispatchPlaneClient)account).ReportDispatchPlaneAsync(new CloudDispatchPlaneReport
        {
            SessionId = session.Id, LayoutId = layoutId, StateSequence = 7, CreatedAtUtc = DateTimeOffset.UtcNow,
            FreshnessDeadlineUtc = DateTimeOffset.UtcNow.AddSeconds(5), Source = CloudDispatchPlaneProtocol.SourceLocalSim,
            TurnoutPositions = new Dictionary<Guid, string> { [turnout] = "Reverse" },
        });
        Assert.True(report.Success, report.ErrorMessage);
        var state = await client.GetOpsSessionStateAsync(session.Id);
        Assert.Equal((7L, "Reverse"), (state.State!.LastSequenceNumber, Assert.Single(state.State.TurnoutPositions).Value));

        // Taking the session on this station needs its layout open here: that join says so and stays out of the session.
        await using var station = new NativeSessionContextCoordinator(run.Connection.Simulation);
        using var here = new OpsSessionPanelViewModel(catalog, null, layout, station);
        await here.Ready;
        await here.JoinCommand.ExecuteAsync(null);
        Assert.False(here.IsInSession);
        Assert.StartsWith("No layout is open on this computer", here.Status);

        var ended = await catalog.EndAsync(session.Id);
        // Ending the session reports ended_by_holder, after which a join is refused because no
        // running session has that id.
        Assert.Equal((true, "ended_by_holder"), (ended.Success, ended.Reason));
        var rejoin = await catalog.JoinAsync(session.Id);
        Assert.Equal((false, "No running session has that id."), (rejoin.Success, rejoin.Error));
    }

    [Fact]
    public async Task ResumeSessionListsAStartedOperatingSessionAndEndsIt()
    {
        await using var run = await SignedIn.StartAsync();
        var catalog = new NativeSessionCatalog(run.Connection.Account);
        var started = await catalog.StartSessionAsync(Guid.NewGuid(), "Main Line");
        Assert.True(started.Success, started.Error);
        var list = new SessionListViewModel(catalog);
        await list.Ready;
        Assert.Equal("1 resumable session(s).", list.Status);
        var row = Assert.Single(list.Sessions);
        Assert.Equal(("Main Line", "Active"), (row.LayoutName, row.StatusLabel));
        // Ending is two-step: BeginEndCommand picks the row and ConfirmEndCommand ends it. After
        // that, completing the same session fails and no active sessions remain.
        list.BeginEndCommand.Execute(row);
        await list.ConfirmEndCommand.ExecuteAsync(null);
        Assert.False((await catalog.CompleteSessionAsync(row.Id)).Success);
        Assert.Empty(await catalog.GetActiveSessionsAsync());
    }

    [Fact]
    public async Task TheExecutivePanelShowsItsBriefingAndRecordsADecision()
    {
        var definition = Path.Combine(Path.GetTempPath(), "renvator-panel-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(definition, """
            {"schemaVersion": 1, "role": "ceo", "accent": "#1d4e89", "sections": [
              {"id": "today", "kind": "Briefing", "title": {"default": "What needs you today"}, "binding": "ceo.briefing"},
              {"id": "plans", "kind": "Initiatives", "title": {"default": "Initiatives"}, "binding": "ceo.initiatives"},
              {"id": "note", "kind": "Static", "title": {"default": "Note"}}]}
            """);
        // A static section names no binding: the empty string, as its contract says.
        Assert.Equal("", PanelDefinitionParser.Parse(File.ReadAllText(definition)).Sections[^1].Binding);
        // One brief and one initiative are seeded for the ceo role; the initiative's 40 comes back
        // as PercentComplete.
        await using var run = await SignedIn.StartAsync("--panel=ceo:" + definition, "--brief=ceo:fuel-1:Coal contract:Renew it for a year?",
            "--initiative=ceo:New engine house:Capital:40");
        File.Delete(definition);
        var roles = NativeRolePanelCatalogResolver.ForAllRoles(run.Connection.Account);
        var panel = new RolePanelViewModel("ceo", "Executive Panel", roles.Resolve("ceo"), null);
        await panel.LoadedAsync();
        Assert.Null(panel.LoadError);
        var brief = Assert.Single(panel.Briefs);
        Assert.Equal("Coal contract", brief.Title);
        Assert.Equal(40, Assert.Single(panel.Initiatives).PercentComplete);
        panel.SelectedBrief = brief;
        // PulseDigCommand loads the selected brief's detail. An open brief offers Authorize,
        // ReferUp, Defer and Cancel, in that order.
        await panel.PulseDigCommand.ExecuteAsync(null);
        Assert.Equal([PanelDecisionKind.Authorize, PanelDecisionKind.ReferUp, PanelDecisionKind.Defer, PanelDecisionKind.Cancel],
            panel.SelectedDetail!.Actions.Select(action => action.Kind));

        // The decision goes straight through the resolved catalog rather than the view model. A
        // second decision on the decided brief is refused. Refreshing then shows no actions, and
        // the note appears among the facts.
        var decided = await roles.Resolve("ceo")!.ExecuteDecisionAsync(brief.Id, brief.Tag, PanelDecisionKind.Authorize, "Signed for a year");
        Assert.Equal((true, "Authorized. It now reads Decided."), (decided.Succeeded, decided.Message));
        Assert.False((await roles.Resolve("ceo")!.ExecuteDecisionAsync(brief.Id, brief.Tag, PanelDecisionKind.Defer)).Succeeded);
        await panel.PulseDigCommand.ExecuteAsync(null);
        Assert.Empty(panel.SelectedDetail!.Actions);
        Assert.Contains(panel.SelectedDetail.Facts, fact => fact.Value == "Signed for a year");

        // The finance panel is not one the cloud serves: it says so instead of showing an empty board.
        var finance = new RolePanelViewModel("cfo", "Finance Panel", roles.Resolve("cfo"), null);
        await finance.LoadedAsync();
        Assert.Equal("This role's panel is not available yet.", finance.LoadError);
    }

    [Fact]
    public async Task SettingsSavesAPreferenceThatANewHeadReadsBack()
    {
        await using var run = await SignedIn.StartAsync();
        var settings = new SettingsViewModel(new NativeUserPreferencesCatalog(run.Connection.Account));
        await settings.Ready;
        // A fresh account starts on the Modern style.
        Assert.Equal((InterfaceStyle.Modern, "Preferences loaded."), (settings.SelectedStyle, settings.Status));
        settings.SelectedStyle = InterfaceStyle.Terminal;
        settings.SelectedPhosphor = TerminalPhosphorColor.Amber;
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Display preferences saved.", settings.Status);

        // RestartAsync replaces the backend on the same data root, so the new view model must read
        // the Terminal/Amber choice back from the cloud.
        await run.RestartAsync();
        var again = new SettingsViewModel(new NativeUserPreferencesCatalog(run.Connection.Account));
        await again.Ready;
        Assert.Equal((InterfaceStyle.Terminal, TerminalPhosphorColor.Amber), (again.SelectedStyle, again.SelectedPhosphor));

        // Signed out, the save is refused in words.
        await run.Connection.Account.SignOutAsync(TestContext.Current.CancellationToken);
        await again.SaveCommand.ExecuteAsync(null);
        Assert.StartsWith("Couldn't save preferences", again.Status);
    }
}

/// <summary>The cloud stand-in with <c>arguments</c>, a backend at it, and its account signed in through the head's account client.</summary>
internal sealed class SignedIn : IAsyncDisposable
{
    private readonly CloudStandIn standIn;
    /// <summary>
    /// This is the temporary root; its backend subfolder is reused by every backend this instance
    /// launches.
    /// </summary>
    private readonly string home;

    private SignedIn(CloudStandIn standIn, string home, RuntimeConnection connection)
    {
        this.standIn = standIn;
        this.home = home;
        Connection = connection;
    }

    internal RuntimeConnection Connection { get; private set; }

    internal static async Task<SignedIn> StartAsync(params string[] arguments)
    {
        var token = TestContext.Current.CancellationToken;
        var home = Path.Combine(Path.GetTempPath(), "renvator-catalog-" + Guid.NewGuid().ToString("N"));
        var standIn = await CloudStandIn.StartAsync(token, arguments);
        var run = new SignedIn(standIn, home, await standIn.StartBackendAsync(Path.Combine(home, "backend"), token));
        await run.SignInAsync();
        return run;
    }

    /// <summary>A new head (and the backend it launches) on the same data root, signed in again.</summary>
    internal async Task RestartAsync()
    {
        // The old connection is released before a new backend is launched, so only one backend
        // runs on the data root at a time.
        await Connection.DisposeAsync();
        Connection = await standIn.StartBackendAsync(Path.Combine(home, "backend"), TestContext.Current.CancellationToken);
        await SignInAsync();
    }

    private async Task SignInAsync()
    {
        // StartBackendAsync waits for the restore of a stored sign-in. If that restore already
        // signed the account in, as after a restart, logging in again is skipped.
        if (Connection.Account.Current.Snapshot.Status == UserAccountStatus.SignedIn) return;
        var result = await Connection.Account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "RenvaTorDesktop", TestContext.Current.CancellationToken);
        // Success is judged by the account's status after the login call rather than by the login
        // result.
        Assert.Equal(UserAccountStatus.SignedIn, Connection.Account.Current.Snapshot.Status);
    }

    public async ValueTask DisposeAsync()
    {
        await Connection.DisposeAsync();
        await standIn.DisposeAsync();
        // Only IOException is swallowed when removing the home, which covers a folder that is
        // missing or still in use.
        try { Directory.Delete(home, recursive: true); } catch (IOException) { }
    }
}
