using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using RenvaTor.Presentation.Accounts;
using Xunit;

namespace RenvaTor.Tests;

// The screens of the main menu that opened empty or that nothing registered (Drive, Crew Management's throttle board,
// the engineer cab, the yardmaster), built as DesktopApplicationSession registers them over the real backend's clients
// with no layout of the backend's own, and the node measurement the capability screen asks for.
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
    public async Task TheEngineerCabReadsItsThrottlesThroughTheHardwareTelemetry()
    {
        var connection = backend.Connection;
        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        var throttles = new NativeThrottleService(connection.Account);
        var surface = new EngineerCabSurface(
            new NativeHardwareTelemetryService(connection.Account, scope, new NativeHardwareConnectionRuntime(connection.Account), throttles),
            throttles);
        var (window, view) = await ShowAsync(surface, new(MainMenuAction.OpenRolePanel, "engineer"));
        var model = Assert.IsType<EngineerCabViewModel>(surface.Model);
        Assert.Same(model, view.DataContext);
        await surface.Ready!;

        // The telemetry answered: no attended physical session, so no cab drives a train yet.
        Assert.False(model.IsCabControlUnreadable);
        Assert.Empty(model.CabThrottles);
        Assert.Equal("Join an operating session to drive from this cab.", model.CabSubtitle);
        await surface.DisposeAsync();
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

    [Fact]
    public async Task MeasuringThisComputerStartsABenchmarkRun()
    {
        var client = Assert.IsAssignableFrom<INodeCapabilityClient>(backend.Connection.Account);
        var receipt = await client.RequestNodeCalibrationRunAsync(TestContext.Current.CancellationToken);
        Assert.True(receipt.Accepted, receipt.Reason);
        Assert.True(receipt.Run > 0);
    }

    private static async Task<(Window Window, Control View)> ShowAsync(IDesktopSurfaceLease surface, MainMenuActionRequest request)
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
