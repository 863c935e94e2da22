using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using Xunit;
using static RenvaTor.Tests.SeededLayout;

namespace RenvaTor.Tests;

// The layout jobs behind the package check, from the seeded store (tests/LayoutSeed) through the head's clients
// over a backend signed in at the cloud stand-in.
public sealed class SeededLayoutTests
{
    [Fact]
    public async Task TheLayoutLibraryOpensTheSeededLayoutFromTheCopyOnThisComputer()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, open: false);
        var account = seeded.Connection.Account;

        // The library lists the organization's layout; opening it asks the cloud for its package, which the stand-in
        // cannot sign, and opens the copy the seed left (select-organization, select-layout).
        var library = new NativeLayoutCatalog(account);
        var progress = new List<string>();
        library.Progress += (_, text) => progress.Add(text);
        Assert.Equal("Seed Valley", Assert.Single(await library.GetLayoutsAsync(token)).Name);
        Assert.True(await library.CommitAsync(seeded.LayoutId, "Seed Valley", token));
        Assert.Equal("Seed Valley is open from the copy on this computer.", progress[^1]);

        var files = await account.GetOrganizationFilesAsync(token);
        Assert.True(files.Success, files.ErrorMessage);
        Assert.Equal((seeded.OrganizationId, seeded.LayoutId), (files.Files.OrganizationId, files.Files.SelectedLayoutId));
        var layout = Assert.Single(files.Files.Layouts);
        Assert.Equal((seeded.LayoutId, "Seed Valley", 1L), (layout.LayoutId, layout.Name, layout.DefinitionRevision));

        // A package file is refused in words, by import and by open-package: no key here verifies it.
        var package = Path.Combine(seeded.DataRoot, "..", "layout.rspkg");
        File.WriteAllBytes(package, [.. "RSPKG"u8, .. new byte[400]]);
        var imported = await account.ImportOrganizationFileAsync(seeded.OrganizationId, Path.GetFullPath(package), files.Files.CatalogRevision, token);
        Assert.Equal((false, "organization_import_unavailable"), (imported.Success, imported.ErrorMessage));
        Assert.Equal("The file could not be verified or opened. Choose a valid file for this organization.",
            UserAccountViewModel.DescribeFilesReason(imported.ErrorMessage));
        var openedPackage = await account.OpenPackageAsync(Path.GetFullPath(package), token);
        Assert.Equal((false, "package_signed_in"), (openedPackage.Success, openedPackage.ErrorMessage));
        // No package is open to close; the layout open is the organization's own.
        var closed = await account.ClosePackageAsync(token);
        Assert.Equal((false, "package_not_open"), (closed.Success, closed.ErrorMessage));
        await account.SignOutAsync(token);
        var signedOut = await account.OpenPackageAsync(Path.GetFullPath(package), token);
        Assert.Equal((false, "organization_import_unavailable"), (signedOut.Success, signedOut.ErrorMessage));
    }

    [AvaloniaFact]
    public async Task TheAccountPageLandsOnTheOrganizationAndOpensTheSeededLayout()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, open: false);

        // Signed in, the page reads the account's organizations and files and lands on the organization; Continue
        // opens it (select-organization) and lists its layouts, and the layout on this computer opens (select-layout).
        var page = new UserAccountViewModel(seeded.Connection.Account, "RenvaTorDesktop");
        await SeededSimulationTests.Until(() => page.IsOrganizationPage && page.OrganizationContinueCommand.CanExecute(null));
        Assert.Equal($"Organization: {CloudStandIn.User}'s organization", page.SelectedOrganizationText);
        await page.OrganizationContinueCommand.ExecuteAsync(null);
        await SeededSimulationTests.Until(() => page.FileLayouts.Length == 1 && !page.IsFilesBusy);
        Assert.True(page.IsLayoutPage);
        await page.SelectFileLayoutCommand.ExecuteAsync(page.FileLayouts[0]);
        Assert.True(page.HasOpenLayout, page.FilesMessage);
        Assert.Equal("Layout: Seed Valley", page.SelectedFileLayoutText);
        await page.DisposeAsync();
    }

    [Fact]
    public async Task SigningOutClosesTheLayoutsHardwareSoTheNextSignInOpensItAgain()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var client = (UserAccountClient)seeded.Connection.Account;
        var connected = await client.ConnectHardwareAsync(new(seeded.MountId, seeded.LayoutId, seeded.Files.CatalogRevision,
            seeded.DefinitionRevision, SeededPhysical.Simulator), token);
        Assert.True(connected.Success, connected.ErrorMessage);

        Assert.True((await client.SignOutAsync(token)).Success);
        Assert.True((await client.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "RenvaTorDesktop", token)).Success);
        var organization = await client.SelectOrganizationAsync(seeded.OrganizationId, token);
        Assert.True(organization.Success, organization.ErrorMessage);
        var layout = await client.SelectLayoutAsync(organization.Files.MountId!.Value, seeded.LayoutId, token);
        Assert.True(layout.Success, layout.ErrorMessage);
    }
}

// The simulation session on the seeded layout. Its engine keeps a real-time pace (see SeededLayout.SimulateAsync),
// so it runs apart from the tests that run side by side.
[Collection(nameof(RealTimeCollection))]
public sealed class SeededSimulationTests
{
    [Fact]
    public async Task ASimulationSessionRunsTwoTrainsOnTheSeededLayout()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var simulation = seeded.Connection.Simulation;
        Guid main = Seed("401"), returnLoop = Seed("407"), gp9 = Seed("901"), switcher = Seed("902");

        var ended = await seeded.SimulateAsync(async started =>
        {
            var session = started.SessionId;
            Assert.Equal(("Seed Valley", "running"), (started.LayoutName, started.Status));
            Assert.Equal(["GP9 1751", "SW1500 22"], started.Trains.Select(train => train.Name));

            // The dispatcher lines the west turnout for the main (a rerun finds it so, with the trains restored
            // where the run before saved them); then both locomotives go on the track.
            if (await Line(simulation, session, "West turnout", position => position == "Normal" ? null : "Normal", token) is { } lined)
            {
                Assert.True(lined.Success, lined.ErrorMessage);
                Assert.Equal("Normal", lined.Session.Dispatch!.Turnouts.Single(row => row.Name == "West turnout").Position);
            }
            var placed = await Checked(simulation.SendSimulationCommandAsync(new(session, "place", gp9, main, 400, true, null, 180), token));
            Assert.True(placed.Success, placed.ErrorMessage);
            placed = await Checked(simulation.SendSimulationCommandAsync(new(session, "place", switcher, returnLoop, 400, true, null, 150), token));
            Assert.True(placed.Success, placed.ErrorMessage);
            Assert.Equal([main, returnLoop], placed.Session.Trains.Select(train => train.EdgeId!.Value));

            // A train set down where the other stands, and a throttle beyond the 128 speed steps, are refused.
            var onTheOther = await Checked(simulation.SendSimulationCommandAsync(new(session, "place", gp9, returnLoop, 300, true, null, 180), token));
            Assert.Equal((false, "block_occupied_by_other_train"), (onTheOther.Success, onTheOther.ErrorMessage));
            var tooFast = await simulation.SendSimulationCommandAsync(new(session, "throttle", gp9, null, null, true, 129, null), token);
            Assert.Equal((false, "simulation_request_invalid"), (tooFast.Success, tooFast.ErrorMessage));

            // The GP9 moves off along the main at speed step 20.
            var throttled = await Checked(simulation.SendSimulationCommandAsync(new(session, "throttle", gp9, null, null, true, 20, null), token));
            Assert.True(throttled.Success, throttled.ErrorMessage);
            await Task.Delay(1500, token);
            var moving = await Checked(simulation.GetSimulationSessionAsync(token));
            var gp = moving.Session.Trains.Single(train => train.TrainId == gp9);
            Assert.True(gp.EdgeId != main || gp.OffsetMm > 400, $"{gp}");

            // The fast clock is set to dawn at four times speed and started.
            var clock = moving.Session.Clock!;
            var set = await Checked(simulation.SendSimulationClockAsync(
                new(session, clock.Revision, "set", new DateTimeOffset(2024, 5, 1, 6, 0, 0, TimeSpan.Zero), 4f), token));
            Assert.True(set.Success, set.ErrorMessage);
            var running = await Checked(simulation.SendSimulationClockAsync(new(session, set.Session.Clock!.Revision, "start"), token));
            Assert.True(running.Success, running.ErrorMessage);
            Assert.True(running.Session.Clock!.Running);

            // The switcher's formation is read and saved with its measured length.
            var formation = await Checked(simulation.SendSimulationCommandAsync(
                new(session, "read-formation", switcher) { Formation = new(0, []) }, token));
            Assert.True(formation.Success, formation.ErrorMessage);
            var saved = await Checked(simulation.SendSimulationCommandAsync(
                new(session, "save-formation", switcher) { Formation = new(formation.Formation!.Revision, [], 150) }, token));
            Assert.True(saved.Success, saved.ErrorMessage);
            Assert.Equal(150, saved.Formation!.LengthMm);

            var save = await Checked(simulation.SendSimulationCommandAsync(new(session, "save"), token));
            Assert.True(save.Success, save.ErrorMessage);
            Assert.True(save.Session.SavedStateRevision > 0);
            return (await Checked(simulation.SendSimulationCommandAsync(new(session, "end"), token))).Session;
        }, token);
        Assert.Equal("ended", ended.Status);
        // Its trains reach the cloud's train sync as the session saved them: each under its name, its head where it stood.
        var expected = ended.Trains.OrderBy(train => train.Name).Select(train => (train.Name, train.EdgeId, (double?)train.OffsetMm)).ToList();
        async Task<List<(string, Guid?, double?)>> Synced() =>
        [
            .. (await seeded.StandIn.ReadAsync($"api/rc/layouts/{seeded.LayoutId:D}/trains", token)).EnumerateArray()
                .Select(row => (row.GetProperty("name").GetString()!, row.GetProperty("placement")))
                .Select(row => row.Item2.ValueKind == JsonValueKind.Object && row.Item2.GetProperty("footprint")[0] is var head
                    ? (row.Item1, head.GetProperty("edgeId").GetGuid(), head.GetProperty("toMm").GetDouble())
                    : (row.Item1, (Guid?)null, (double?)null)).OrderBy(row => row.Item1),
        ];
        List<(string, Guid?, double?)> synced;
        for (var waited = 0; !(synced = await Synced()).SequenceEqual(expected) && waited < 900; waited++)
            await Task.Delay(100, token);
        Assert.Equal(expected, synced);
        // The saved state suits this layout's definition, so the next start restores it and no recovery is offered.
        var recovery = await ((ISimulationRecoveryClient)seeded.Connection.Account).InspectSimulationRecoveryAsync(
            new(seeded.OrganizationId, seeded.MountId, seeded.LayoutId, seeded.DefinitionRevision), token);
        Assert.Equal((false, "simulation_recovery_unavailable"), (recovery.Success, recovery.ErrorMessage));
    }

    [Fact]
    public async Task InAnOperatingSessionTheDispatcherLinesTurnoutsAtTheRevisionItRead()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var simulation = seeded.Connection.Simulation;

        var lined = await seeded.SimulateAsync(async started =>
        {
            var session = started.SessionId;
            var positions = new List<string>();
            foreach (var name in new[] { "West turnout", "East turnout" })
            {
                var position = "";
                var answer = (await Line(simulation, session, name, now => position = now == "Reverse" ? "Normal" : "Reverse", token))!;
                Assert.True(answer.Success, answer.ErrorMessage);
                Assert.Equal(position, answer.Session.Dispatch!.Turnouts.Single(row => row.Name == name).Position);
                positions.Add(position);
            }
            // Once the points have moved, reading the settled board changes nothing.
            var first = await Checked(simulation.GetSimulationSessionAsync(token));
            for (var read = 0; read < 20; read++)
            {
                await Task.Delay(250, token);
                var second = await Checked(simulation.GetSimulationSessionAsync(token));
                if (second.Session.Dispatch!.Revision == first.Session.Dispatch!.Revision) break;
                first = second;
            }
            Assert.Equal(first.Session.Dispatch!.Revision, (await Checked(simulation.GetSimulationSessionAsync(token))).Session.Dispatch!.Revision);
            await Checked(simulation.SendSimulationCommandAsync(new(session, "end"), token));
            return positions;
        }, token, "OperatingSession");
        Assert.Equal(2, lined.Count);
    }

    [Fact]
    public async Task AnEngineerJobsCrewPaperworkIsWrittenAsAPdf()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, yard: true);
        var simulation = seeded.Connection.Simulation;
        var pdf = Path.Combine(seeded.DataRoot, "..", "crew-packet.pdf");

        var receipt = await seeded.SimulateAsync(async started =>
        {
            // The GP9 stands on the return loop, where the yard seed's schedule starts; an engineer job is prepared on it (a
            // rerun finds the job the faulted run prepared, with the train where it saved it).
            var session = started.SessionId;
            var placed = await Checked(simulation.SendSimulationCommandAsync(new(session, "place", Seed("901"), Seed("407"), 400, true, null, 180), token));
            var retained = placed.Session.Operations!.Jobs.FirstOrDefault(row => row.TrainId == Seed("901"));
            var job = retained?.JobId ?? Guid.NewGuid();
            if (retained is null)
            {
                Assert.True(placed.Success, placed.ErrorMessage);
                var created = await Checked(simulation.SendSimulationOperationsAsync(new(session, placed.Session.Operations.Revision, "create",
                    job, ScheduleId: Seed("c01"), TrainId: Seed("901"), Text: "Take the GP9 from the return loop to the main."), token));
                Assert.True(created.Success, created.ErrorMessage);
            }

            var export = await ((ICrewPaperworkClient)seeded.Connection.Account).ExportCrewPaperworkAsync(
                new("virtual", seeded.OrganizationId, seeded.MountId, seeded.LayoutId, session, job, Path.GetFullPath(pdf), true), token);
            Assert.True(export.Success, export.ErrorMessage);
            // The packet was captured from the running session (a session faulted before it reads as ended).
            Assert.Equal("running", (await Checked(simulation.GetSimulationSessionAsync(token))).Session.Status);
            await Checked(simulation.SendSimulationCommandAsync(new(session, "end"), token));
            return export.Receipt;
        }, token, "OperatingSession");
        // The receipt counts the pages written (one with DejaVu Sans, two with Noto Sans's taller lines).
        Assert.Equal("%PDF"u8.ToArray(), File.ReadAllBytes(pdf)[..4]);
        using var written = PdfSharpCore.Pdf.IO.PdfReader.Open(pdf, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.Equal((Path.GetFullPath(pdf), written.PageCount), (receipt.OutputPath, receipt.PageCount));
    }

    // A dispatcher names the dispatch revision it decided on. The board changes on its own after the start (its
    // signals leave their initial state), which refuses a command decided before (simulation_dispatch_changed): the
    // dispatcher reads the board again and decides again. Null when the turnout already lies as decided.
    private static async Task<SimulationSessionResult?> Line(ISimulationSessionClient simulation, Guid session, string name,
        Func<string, string?> decide, CancellationToken token)
    {
        for (var attempt = 1; ; attempt++)
        {
            var board = (await Checked(simulation.GetSimulationSessionAsync(token))).Session.Dispatch!;
            var turnout = board.Turnouts.Single(row => row.Name == name);
            if (decide(turnout.Position) is not { } position) return null;
            var answer = await Checked(simulation.SendSimulationDispatchAsync(
                new(session, board.Revision, "turnout", turnout.TurnoutId, null, position), token));
            if (answer.ErrorMessage != "simulation_dispatch_changed" || attempt == 5) return answer;
        }
    }

    [AvaloniaFact]
    public async Task TheSimulationScreenFromTheMenuShowsTheSessionsTrains()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var simulation = seeded.Connection.Simulation;
        var context = simulation.SimulationContext!;
        Assert.Equal(("Seed Valley", seeded.LayoutId), (context.LayoutName, context.LayoutId));

        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var model = (SimulationSessionViewModel)((Control)window.Content).DataContext!;
        await model.RefreshCommand.ExecuteAsync(null);
        await Until(() => model.CanStart);
        model.OperatingSession = false;
        Assert.Equal("Start Arcade simulation", model.StartButtonText);
        await model.StartCommand.ExecuteAsync(null);
        await Until(() => model.HasTrains);

        Assert.True(model.HasSession, model.StatusText);
        Assert.Equal(["GP9 1751", "SW1500 22"], model.Trains.Select(train => train.Name));
        Assert.Contains("Seed Valley", surface.Current.Title);

        // Load diagram draws the session's panel; choosing a turnout on it offers that turnout. A session the engine's
        // real-time guard faulted (Overrun) has no diagram to read: End, and Start again.
        for (var attempt = 1; ; attempt++)
        {
            await Until(() => model.LoadDiagramCommand.CanExecute(null));
            await model.LoadDiagramCommand.ExecuteAsync(null);
            if (model.HasDiagram) break;
            Assert.True(attempt < 12 && model.Message.Contains("simulation_scheduler_"), model.DiagramMessage + " " + model.Message);
            await model.EndCommand.ExecuteAsync(null);
            await Until(() => model.CanStart);
            await model.StartCommand.ExecuteAsync(null);
        }
        Assert.Equal(("Seed Valley", 33), (model.DiagramPanel.Name, model.DiagramScene!.Panel.Cells.Length));
        model.SelectDiagramCell(model.DiagramScene.Panel.Cells.Single(cell => cell.Name == "West turnout"));
        Assert.Equal(["West turnout"], model.DiagramTurnouts.Select(turnout => turnout.Name));
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheSimulationScreenPlacesATrainOnATrackChosenInItsTrackList()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var view = (Control)window.Content;
        var model = (SimulationSessionViewModel)view.DataContext!;
        var (trains, tracks) = (view.FindControl<ComboBox>("SimulationTrainPicker")!, view.FindControl<ComboBox>("SimulationTrackPicker")!);
        await model.RefreshCommand.ExecuteAsync(null);
        await Until(() => model.CanStart);
        model.OperatingSession = false;

        // The GP9 is set down on the return loop chosen in the screen's track list, and the switcher, set down on its
        // block, is refused (a session the engine's real-time guard faulted: End, and Start again).
        for (var attempt = 1; ; attempt++)
        {
            await model.StartCommand.ExecuteAsync(null);
            await Until(() => model.HasPlacementEdges);
            tracks.SelectedItem = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
            foreach (var train in model.Trains.ToArray())
            {
                trains.SelectedItem = train;
                await model.PlaceTrainCommand.ExecuteAsync(null);
            }
            if (model.StatusText == "Arcade simulation running") break;
            Assert.True(attempt < 12, model.Message);
            await model.RefreshCommand.ExecuteAsync(null);
            await model.EndCommand.ExecuteAsync(null);
        }
        Assert.Equal([Seed("407"), null], model.Trains.Select(train => train.Observation.EdgeId));
        Assert.Contains("(code: block_occupied_by_other_train)", model.Message);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheLobbyTakesAnOperatingSessionOnThisStationAndCrewManagementListsItsCrew()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var account = seeded.Connection.Account;
        // The lobby as the main menu's entry builds it: the station's layout scope, session context and profile.
        using var scope = new DesktopNativeSelectionScope(seeded.Connection.Simulation);
        var profile = new NativeSessionProfileChoice();
        await using var context = new NativeSessionContextCoordinator(seeded.Connection.Simulation, profileChoice: profile);
        await using var lobby = new OpsSessionPanelSurface(new NativeOpsSessionCatalog(account), scope, context, sessionProfile: profile);
        var window = new Window { Content = lobby.CreateView() };
        window.Show();
        await lobby.ActivateAsync(new DesktopSurfaceActivation(new MainMenuActionRequest(MainMenuAction.OpenOpsSessions),
            new DesktopScope(1, Guid.NewGuid(), seeded.LayoutId, 1)), token);
        var model = lobby.Model!;
        await model.Ready;
        model.NewSessionName = "Seed ops";
        await model.CreateCommand.ExecuteAsync(null);
        await model.JoinCommand.ExecuteAsync(null);
        // Joined, the station holds the session as an operating session of the simulation on the seeded layout.
        Assert.Equal("Joined Seed ops.", model.Status);
        Assert.Equal((model.ActiveSession!.Id, seeded.LayoutId, "OperatingSession"), (context.Current!.OpsSessionId, context.Current.LayoutId, profile.Profile));

        // Crew Management, as its surface builds it, calls the crew of that session.
        var crew = new CrewManagementViewModel(new NativeCrewCatalog(account), sessionContext: context,
            throttleService: new NativeThrottleService(account, context), engineSession: new NativeEngineSessionClient(account));
        await crew.Ready;
        foreach (var (name, callsign) in new[] { ("Ann Engineer", "AE"), ("Bo Brakeman", "BB") })
        {
            crew.AddMemberCommand.Execute(null);
            (crew.NewMemberName, crew.NewMemberCallsign) = (name, callsign);
            await crew.SaveMemberCommand.ExecuteAsync(null);
        }
        Assert.Equal("2 crew member(s), 0 active assignment(s).", crew.Status);
        Assert.Equal(["Ann Engineer", "Bo Brakeman"], crew.CallableMembers.Select(member => member.Name).Order());
        // The train board is the attended physical session's, which does not run beside a simulation: read, it holds
        // no train, so an engineer is refused for want of one.
        Assert.True(crew.ShowNoTrainOptions);
        crew.SelectMemberCommand.Execute(crew.CallableMembers.Single(member => member.Name == "Ann Engineer"));
        await crew.AssignCommand.ExecuteAsync(null);
        Assert.Equal("Select a current train from this operating session.", crew.Status);

        // Leaving releases the session on this station.
        await model.LeaveCommand.ExecuteAsync(null);
        Assert.Null(context.Current);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ResumeSessionTakesAnOperatingSessionOnThisStationAndOpensItsDashboard()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var account = seeded.Connection.Account;
        var sessions = new NativeSessionCatalog(account);
        var started = await sessions.StartSessionAsync(seeded.LayoutId, seeded.LayoutName);
        Assert.True((await sessions.StartSessionAsync(Guid.NewGuid(), "Elsewhere")).Success);
        var layouts = new NativeLayoutCatalog(account);
        var profile = new NativeSessionProfileChoice();
        await using var context = new NativeSessionContextCoordinator(seeded.Connection.Simulation, profileChoice: profile);
        // Resume Session as the menu's entry builds it: a resumed session opens the Simulation screen.
        SimulationSessionSurface? dashboard = null;
        await using var resume = new ResumeSessionSurface(sessions, layouts, context, layouts, async () =>
        {
            dashboard = new SimulationSessionSurface(seeded.Connection.Simulation);
            new Window { Content = dashboard.CreateView() }.Show();
            var scope = seeded.Connection.Simulation.SimulationContext!;
            await dashboard.ActivateAsync(new DesktopSurfaceActivation(new MainMenuActionRequest(MainMenuAction.OpenSimulation),
                new DesktopScope(scope.Revision, scope.RuntimeInstanceId, scope.LayoutId, scope.Account.Revision)), token);
            return DesktopNavigationResult.Accepted;
        }, profile);
        var window = new Window { Content = resume.CreateView() };
        window.Show();
        await resume.ActivateAsync(new DesktopSurfaceActivation(new MainMenuActionRequest(MainMenuAction.OpenResumeSession),
            new DesktopScope(1, Guid.NewGuid(), seeded.LayoutId, 1)), token);
        await resume.Ready!;
        var list = resume.Model!;

        // A session whose layout this computer cannot open is not taken.
        await list.ResumeCommand.ExecuteAsync(list.Sessions.Single(row => row.LayoutName == "Elsewhere"));
        await resume.Resumed;
        Assert.Equal("Elsewhere could not be opened, so this session cannot be resumed here.", list.Status);
        Assert.Null(dashboard);

        await list.ResumeCommand.ExecuteAsync(list.Sessions.Single(row => row.LayoutName == seeded.LayoutName));
        await resume.Resumed;
        Assert.Equal((started.OpsSessionId, "OperatingSession"), (context.Current?.OpsSessionId, profile.Profile));
        var board = (SimulationSessionViewModel)((Control)dashboard!.CreateView()).DataContext!;
        await Until(() => board.HasTrains);
        Assert.Equal(["GP9 1751", "SW1500 22"], board.Trains.Select(train => train.Name));
        Assert.Contains("Seed Valley", dashboard.Current.Title);
        window.Close();
    }

    /// <summary>The surface the main menu's Simulation entry opens (DesktopApplicationSession's registration), shown
    /// in a window and activated on the seeded layout.</summary>
    internal static async Task<(SimulationSessionSurface Surface, Window Window)> SimulationScreenAsync(SeededLayout seeded, CancellationToken token)
    {
        var simulation = seeded.Connection.Simulation;
        var context = simulation.SimulationContext!;
        var surface = new SimulationSessionSurface(simulation,
            trainPlacement: new NativeTrainPlacementControl(seeded.Connection.Account, new DesktopNativeSelectionScope(simulation), new TrainMovementNavigator()));
        var window = new Window { Content = surface.CreateView() };
        window.Show();
        await surface.ActivateAsync(new DesktopSurfaceActivation(new MainMenuActionRequest(MainMenuAction.OpenSimulation),
            new DesktopScope(context.Revision, context.RuntimeInstanceId, context.LayoutId, context.Account.Revision)), token);
        return (surface, window);
    }

    /// <summary>Starts a session on the Simulation screen's <paramref name="model"/> (an operating session where
    /// <paramref name="operating"/>) and runs <paramref name="scenario"/> in it. Where the engine's real-time guard faults
    /// the session before the scenario ends (<see cref="SeededLayout.SimulateAsync"/>: the first run of each engine path
    /// compiles it), the session is ended and the scenario runs again on a new one, so it must take up what a faulted
    /// run left behind.</summary>
    internal static async Task InSessionAsync(SimulationSessionViewModel model, bool operating, Func<Task> scenario)
    {
        await model.RefreshCommand.ExecuteAsync(null);
        for (var attempt = 1; ; attempt++)
        {
            // An ended session clears the chosen profile, so each attempt chooses it again.
            await Until(() => model.CanStart);
            model.OperatingSession = operating;
            await model.StartCommand.ExecuteAsync(null);
            await Until(() => model.HasPlacementEdges || Faulted());
            try
            {
                if (!Faulted()) { await ChosenAgainAsync(); return; }
            }
            catch (Exception) when (attempt < 12)
            {
                var late = model.Message.Contains("simulation_scheduler_");
                await model.RefreshCommand.ExecuteAsync(null);
                // A command the guard refused (simulation_scheduler_…, worded only by its panel) may come back before
                // the session reads as held: read once more after a moment before taking the failure as the scenario's.
                if (!late && !Faulted())
                {
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    await model.RefreshCommand.ExecuteAsync(null);
                }
                if (!late && !Faulted()) throw;
            }
            Assert.True(attempt < 12, model.Message);
            await model.EndCommand.ExecuteAsync(null);
        }

        bool Faulted() => model.StatusText == "Simulation held after a fault";

        // A command answered simulation_busy ("… Choose it again.") is chosen again, as its words ask: the scenario takes up
        // where it stopped, so it runs once more in the same session.
        async Task ChosenAgainAsync()
        {
            for (var busy = 1; ; busy++)
            {
                try { await scenario(); return; }
                catch (Exception) when (busy < 4 && model.Message.EndsWith("so this one was not applied. Choose it again.")) { await Task.Delay(1000); }
            }
        }
    }

    /// <summary>Presses the button showing <paramref name="content"/> in the Simulation screen's expander headed
    /// <paramref name="part"/>, as a click does: only an enabled one, waiting for its work.</summary>
    internal static async Task Press(Control view, string part, string content)
    {
        var expander = view.GetLogicalDescendants().OfType<Expander>().Single(row => Equals(row.Header, part));
        var button = expander.GetLogicalDescendants().OfType<Button>().First(row => Equals(row.Content, content));
        await Until(() => button.Command?.CanExecute(button.CommandParameter) == true);
        var model = (SimulationSessionViewModel)view.DataContext!;
        Assert.True(button.Command?.CanExecute(button.CommandParameter) == true, $"{part}: {content} is not enabled ({model.StatusText}: {model.Message})");
        if (button.Command is IAsyncRelayCommand command) await command.ExecuteAsync(button.CommandParameter);
        else button.Command!.Execute(button.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    internal static async Task Until(Func<bool> done)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < deadline; await Task.Delay(50))
            Dispatcher.UIThread.RunJobs();
    }

    internal static Guid Seed(string id) => Guid.Parse("5eed0000-0000-4000-8000-000000000" + id);
}

[CollectionDefinition(nameof(RealTimeCollection), DisableParallelization = true)]
public sealed class RealTimeCollection;
