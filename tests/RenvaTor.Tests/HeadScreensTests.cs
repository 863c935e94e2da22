using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using RenvaTor.Presentation.Accounts;
using Xunit;
using static RenvaTor.Tests.SeededLayout;

namespace RenvaTor.Tests;

// The screens of the main menu that opened empty or that nothing registered (Drive, Crew Management's throttle board,
// the engineer cab, the yardmaster), built as DesktopApplicationSession registers them over the real backend's clients
// with no layout of the backend's own (the cab and the throttle board on the seeded layout's physical startup), the
// fleet roster on the seeded layout before and after it is opened, and the node measurement the capability screen asks
// for.
public sealed class HeadScreensTests(BackendJobsTests.Backend backend) : IClassFixture<BackendJobsTests.Backend>
{
    [AvaloniaFact]
    public async Task DriveOpensBoundToItsModelAndShowsTheBackendsAnswerToItsStart()
    {
        var connection = backend.Connection;
        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        var starter = new NativeCtcDriveStarter(connection.Simulation, connection.Account, new NativeTrackPowerControl(connection.Account), true);
        var runner = new NativeDriveRunner(connection.Simulation, connection.Account, starter,
            new NativeHardwareConnectionRuntime(connection.Account), style: scope);
        var live = new NativeCtcPanelCatalog(connection.Simulation, connection.Account);
        await using var surface = new DriveSurface(runner, new NativeDriveControl(connection.Simulation, connection.Account),
            () => new CtcPanelViewModel(live, new NativeLayoutEditorCatalog(connection.Account), scope, driveStarter: starter),
            scope, resources: live);
        var (window, view) = await ShowAsync(surface, new(MainMenuAction.OpenDrive));
        var model = Assert.IsType<DriveViewModel>(surface.Model);
        Assert.Same(model, view.DataContext);
        await model.LastStartTask!;
        Dispatcher.UIThread.RunJobs();

        // Nothing runs without a layout; the run message is the runner's account of the refused start.
        Assert.False(model.IsRunning);
        Assert.NotEmpty(model.RunMessage);
        Assert.Equal(model.RunMessage, view.FindControl<TextBlock>("DriveRunMessage")!.Text);
        Assert.Equal(model.EnginesEmptyText, view.FindControl<TextBlock>("DriveEnginesEmpty")!.Text);
        Assert.Same(model.Board, Assert.Single(view.GetLogicalDescendants().OfType<CtcPanelView>()).DataContext);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CrewManagementShowsTheThrottleBoardInItsSecondTab()
    {
        var connection = backend.Connection;
        await using var surface = new CrewManagementSurface(new NativeCrewCatalog(connection.Account),
            throttleService: new NativeThrottleService(connection.Account));
        var (window, view) = await ShowAsync(surface, new(MainMenuAction.OpenCrewManagement));

        Assert.Same(surface.Model, view.DataContext);
        var tab = view.FindControl<TabItem>("CrewThrottlesTab")!;
        Assert.True(tab.IsVisible);
        // The board loads once its tab is shown.
        view.FindControl<TabControl>("CrewBoardTabs")!.SelectedItem = tab;
        Dispatcher.UIThread.RunJobs();
        var board = Assert.IsType<NorraTia.App.Views.ThrottleAssignmentView>(view.FindControl<ContentControl>("CrewThrottleBoardHost")!.Content);
        Assert.NotNull(surface.ThrottleBoard!.Model);
        Assert.Same(surface.ThrottleBoard.Model, board.DataContext);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheEngineerCabReadsThePhysicalStartupsCabBoardThroughTheHardwareTelemetry()
    {
        await using var physical = await SeededPhysical.StartAsync(TestContext.Current.CancellationToken);
        var connection = physical.Layout.Connection;
        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        var throttles = new NativeThrottleService(connection.Account);
        var surface = new EngineerCabSurface(
            new NativeHardwareTelemetryService(connection.Account, scope, new NativeHardwareConnectionRuntime(connection.Account), throttles),
            throttles);
        var (window, view) = await ShowAsync(surface, new(MainMenuAction.OpenRolePanel, "engineer"));
        var model = Assert.IsType<EngineerCabViewModel>(surface.Model);
        Assert.Same(model, view.DataContext);
        await surface.Ready!;

        // The running startup's cab board answered (an unreadable one shows the cab unreadable): no hardware cab drives
        // a train, as the simulator has no cab input, and no operating session is joined.
        Assert.False(model.IsCabControlUnreadable);
        Assert.Empty(model.CabThrottles);
        Assert.Equal("Join an operating session to drive from this cab.", model.CabSubtitle);
        await surface.DisposeAsync();
        window.Close();
    }

    [AvaloniaFact]
    public async Task CrewManagementsThrottleBoardOnTheRunningStartupSuggestsAnAddressNoCabHolds()
    {
        await using var physical = await SeededPhysical.StartAsync(TestContext.Current.CancellationToken);
        var account = physical.Layout.Connection.Account;
        await using var surface = new CrewManagementSurface(new NativeCrewCatalog(account), throttleService: new NativeThrottleService(account));
        var (window, view) = await ShowAsync(surface, new(MainMenuAction.OpenCrewManagement));
        view.FindControl<TabControl>("CrewBoardTabs")!.SelectedItem = view.FindControl<TabItem>("CrewThrottlesTab");
        Dispatcher.UIThread.RunJobs();
        await surface.ThrottleBoard!.Ready;
        var board = surface.ThrottleBoard.Model!;

        // Nothing is assigned, so the board suggests one of its consists' addresses rather than saying none is free.
        Assert.Empty(board.Assignments);
        Assert.Contains(board.SuggestedVirtualAddress, board.Consists.Select(consist => consist.VirtualAddress));
        Assert.StartsWith("0 assigned · no cab detected yet", board.StatusText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheYardmasterReadsItsYardFromTheSimulationSessionAndSaysWhyThereIsNone()
    {
        var connection = backend.Connection;
        var layout = new CurrentLayoutContext();
        layout.Select(Guid.NewGuid(), "Unknown layout");
        await using var surface = new YardmasterSurface(new NativeYardmasterCatalog(connection.Simulation),
            new NativeCtcPanelCatalog(connection.Simulation, connection.Account), new NativeLayoutEditorCatalog(connection.Account), layout);
        var (window, view) = await ShowAsync(surface, new(MainMenuAction.OpenRolePanel, "yardmaster"));
        var model = Assert.IsType<YardmasterViewModel>(surface.Model);
        Assert.Same(model, view.DataContext);
        await model.Ready;

        // The backend runs no simulation of a layout it does not hold, and the catalog passes its reason on.
        Assert.False(model.HasYard);
        Assert.Contains("simulation_layout_selection_required", model.LoadError);
        Assert.Equal("Yardmaster  •  Unknown layout", model.Title);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheYardmastersTrackDrawerShowsTheLastTrackOpenedWhenAnEarlierLoadEndsLater()
    {
        var layout = new CurrentLayoutContext();
        layout.Select(Guid.NewGuid(), "Yard layout");
        var catalog = new PendingTrackCatalog();
        var model = new YardmasterViewModel(catalog, null, null, layout);
        await model.Ready;
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        var opening = model.OpenTrackDetailAsync(first);
        var reopening = model.OpenTrackDetailAsync(second);

        // The first track's answer arrives while the second is still loading: the drawer waits for the second.
        catalog.Answer(first);
        await opening;
        Assert.Null(model.TrackDetail);
        Assert.True(model.TrackDetailLoading);
        catalog.Answer(second);
        await reopening;
        Assert.Equal(second, model.TrackDetail!.TrackId);
        Assert.False(model.TrackDetailLoading);
    }

    private sealed class PendingTrackCatalog : IYardmasterCatalog
    {
        private readonly Dictionary<Guid, TaskCompletionSource<YardTrackDetail>> pending = [];

        public Task<YardSnapshot> GetYardAsync(Guid layoutId, Guid? yardLocationId = null, CancellationToken cancellationToken = default)
            => Task.FromResult(YardSnapshot.NoYard());

        public Task<YardTrackDetail> GetTrackDetailAsync(Guid layoutId, Guid trackId, CancellationToken cancellationToken = default)
            => (pending[trackId] = new()).Task;

        internal void Answer(Guid trackId)
            => pending[trackId].SetResult(new(trackId, "Track", "yard", 1, 0, 1, 0m, null, [], []));
    }

    [AvaloniaFact]
    public async Task TheFleetRosterSaysNoLayoutIsOpenThenListsTheOpenedLayoutsLocomotives()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, false);
        var account = seeded.Connection.Account;
        await using var surface = new RosterSurface(new NativeLayoutRosterCatalog(account));
        var (window, _) = await ShowAsync(surface, new(MainMenuAction.OpenRoster));
        await surface.Ready!;
        Assert.Equal(("No layout is open. Open a layout to see its rolling stock.", 0), (surface.Model!.Status, surface.Model.Items.Count));

        var organization = await account.SelectOrganizationAsync(seeded.OrganizationId, token);
        Assert.True((await account.SelectLayoutAsync(organization.Files.MountId!.Value, seeded.LayoutId, token)).Success);
        await surface.Model.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(["GP9 1751", "SW1500 22"], surface.Model.Items.Select(item => item.Name).Order());
        window.Close();
    }

    [Fact]
    public async Task MeasuringThisComputerStartsABenchmarkRun()
    {
        var client = Assert.IsAssignableFrom<INodeCapabilityClient>(backend.Connection.Account);
        var receipt = await client.RequestNodeCalibrationRunAsync(TestContext.Current.CancellationToken);
        Assert.True(receipt.Accepted, receipt.Reason);
        Assert.True(receipt.Run > 0);
    }

    internal static async Task<(Window Window, Control View)> ShowAsync(IDesktopSurfaceLease surface, MainMenuActionRequest request)
    {
        var view = surface.CreateView();
        var window = new Window { Content = view };
        window.Show();
        await surface.ActivateAsync(new DesktopSurfaceActivation(request, new DesktopScope(1, Guid.NewGuid(), null, 1)),
            TestContext.Current.CancellationToken);
        Dispatcher.UIThread.RunJobs();
        return (window, view);
    }
}

// The yardmaster on the seeded layout with its yard work, over a running operating session, built as
// DesktopApplicationSession registers it. The session keeps a real-time pace, so it runs apart (see SeededLayoutTests).
[Collection(nameof(RealTimeCollection))]
public sealed class SeededYardmasterTests
{
    [AvaloniaFact]
    public async Task TheYardmasterShowsTheSessionsYardJobAndOpensItsTrack()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, yard: true);
        var simulation = seeded.Connection.Simulation;
        Guid gp9 = Seed("901"), boxcar = Seed("911"), returnLoop = Seed("407"), toMain = Seed("c01");

        await seeded.SimulateAsync(async started =>
        {
            // The GP9 stands on Return, where the schedule to Main starts; an engineer job runs it there and a yardmaster
            // job makes its train up with the boxcar (a rerun finds what the run before saved).
            var session = started.SessionId;
            if (started.Trains.Single(train => train.TrainId == gp9).EdgeId is null)
                Assert.True((await Checked(simulation.SendSimulationCommandAsync(
                    new(session, "place", gp9, returnLoop, 300, true, null, 180), token))).Success);
            var operations = (await Checked(simulation.GetSimulationSessionAsync(token))).Session.Operations!;
            var job = operations.Jobs.SingleOrDefault()?.JobId ?? Guid.NewGuid();
            if (operations.Jobs.IsDefaultOrEmpty)
            {
                var created = await Checked(simulation.SendSimulationOperationsAsync(
                    new(session, operations.Revision, "create", job, toMain, gp9, "GP9 to Main"), token));
                Assert.True(created.Success, created.ErrorMessage);
                operations = created.Session.Operations!;
            }
            if (operations.YardmasterJobs.IsDefaultOrEmpty)
            {
                var yard = await Checked(simulation.SendSimulationOperationsAsync(
                    new(session, operations.Revision, "create-yardmaster", job)
                    {
                        YardmasterJobId = Guid.NewGuid(), YardmasterPlan = new([boxcar], 300),
                    }, token));
                Assert.True(yard.Success, yard.ErrorMessage);
            }

            using var scope = new DesktopNativeSelectionScope(simulation);
            await using var surface = new YardmasterSurface(new NativeYardmasterCatalog(simulation),
                new NativeCtcPanelCatalog(simulation, seeded.Connection.Account), new NativeLayoutEditorCatalog(seeded.Connection.Account), scope);
            var (window, view) = await HeadScreensTests.ShowAsync(surface, new(MainMenuAction.OpenRolePanel, "yardmaster"));
            try
            {
                var model = Assert.IsType<YardmasterViewModel>(surface.Model);
                await model.Ready;
                await Checked(simulation.GetSimulationSessionAsync(token));
                // The job's train is the yard's one track: no car on it yet, the boxcar still to classify onto it.
                Assert.True(model.HasYard, model.LoadError);
                Assert.Equal("Yardmaster  •  Seed Valley", model.Title);
                Assert.Equal("1", model.Kpis.Single(kpi => kpi.Label == "To Classify").Value);
                Assert.Equal("0/1", model.Kpis.Single(kpi => kpi.Label == "Cars").Value);
                window.UpdateLayout();
                var track = view.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "GP9 1751"));

                // Its button opens the track's detail, read again from the session.
                track.Command!.Execute(track.CommandParameter);
                for (var deadline = DateTime.UtcNow.AddSeconds(10); model.TrackDetail is null && DateTime.UtcNow < deadline; await Task.Delay(50, token))
                    Dispatcher.UIThread.RunJobs();
                Assert.True(model.TrackDrawerOpen);
                Assert.Equal(("GP9 1751", "preparing", 1, 0), (model.TrackDetail!.TrackName, model.TrackDetail.TrackType,
                    model.TrackDetail.Capacity, model.TrackDetail.CurrentCars));
            }
            finally
            {
                window.Close();
            }
            return (await Checked(simulation.SendSimulationCommandAsync(new(session, "end"), token))).Session;
        }, token, "OperatingSession");
    }

    private static Guid Seed(string id) => Guid.Parse("5eed0000-0000-4000-8000-000000000" + id);
}
