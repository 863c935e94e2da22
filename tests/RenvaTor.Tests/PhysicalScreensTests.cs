using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The head's screens over the seeded layout's physical startup on its SIMULATOR connection, built as
// DesktopApplicationSession registers them.
public sealed class PhysicalScreensTests
{
    [AvaloniaFact]
    public async Task DriveJoinsTheRunningStartupTakesControlOfTheGp9AndDrivesIt()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var connection = physical.Layout.Connection;
        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        var starter = new NativeCtcDriveStarter(connection.Simulation, connection.Account, new NativeTrackPowerControl(connection.Account), true);
        var live = new NativeCtcPanelCatalog(connection.Simulation, connection.Account);
        await using var surface = new DriveSurface(
            new NativeDriveRunner(connection.Simulation, connection.Account, starter, new NativeHardwareConnectionRuntime(connection.Account), style: scope),
            new NativeDriveControl(connection.Simulation, connection.Account),
            () => new CtcPanelViewModel(live, new NativeLayoutEditorCatalog(connection.Account), scope, driveStarter: starter),
            scope, resources: live);
        var window = new Window { Content = surface.CreateView() };
        window.Show();
        await surface.ActivateAsync(new DesktopSurfaceActivation(new(MainMenuAction.OpenDrive),
            new DesktopScope(1, Guid.NewGuid(), physical.Layout.LayoutId, 1)), token);
        Dispatcher.UIThread.RunJobs();
        var model = surface.Model;
        await model.LastStartTask!;

        // Drive works inside the physical session the run page started and lists its two engines.
        Assert.True(model.IsRunning, model.RunMessage);
        Assert.Equal(["GP9 1751", "SW1500 22"], model.Engines.Select(row => row.Name));
        model.SelectedEngine = model.Engines.Single(row => row.TrainId == SeededPhysical.Gp9);
        // The GP9 is placed but not yet controlled: Drive asks where it stands in Return (600 mm long) and takes control.
        Assert.False(model.CanDriveEngine);
        Assert.True(model.CanReportPosition, model.TakeControlText);
        Assert.Equal("Distance in millimetres, 0 to 600", model.TakeControlDistanceHint);
        model.TakeControlEnd = model.TakeControlEnds.Single(end => end.ConnectionId == SeededPhysical.ReturnToWestSignal);
        model.TakeControlDistance = "300";
        model.TakeControlCommand.Execute(null);
        await model.LastThrottleTask!;
        Assert.Equal("GP9 1751 is yours to drive. No speed was sent.", model.ThrottleMessage);
        Assert.True(model.CanDriveEngine);
        model.ThrottleSpeed = 20;
        await model.LastThrottleTask!;
        Assert.Equal("", model.ThrottleMessage);
        Assert.True(model.SelectedEngine.Train is { AppliedStep: > 1, Controlled: true });
        model.StopEngineCommand.Execute(null);
        await model.LastThrottleTask!;
        // The board read after the stop shows the GP9 stopped and still controlled.
        Assert.True(model.SelectedEngine.Train is { RequestedStep: 0, AppliedStep: <= 1, Controlled: true }, model.ThrottleMessage);
        window.Close();
    }
    [AvaloniaFact]
    public async Task TheCtcDispatcherShowsThePhysicalFeedAndClearsTheWayBetweenTheSignals()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var connection = physical.Layout.Connection;
        // The panel's two signals, as the layout editor writes them to the cloud (element type 30 is the stand-in's 2-aspect signal).
        var editor = (INativeLayoutEditorClient)connection.Account;
        var panel = Guid.Parse("5eed0000-0000-4000-8000-000000000801");
        Assert.True((await editor.CreatePanelAsync(new(physical.Layout.LayoutId, "Seed Valley", 0, 16, 6, 80, panel), token)).Success);
        foreach (var (cell, col, signal) in new[] { ("732", 4, SeededPhysical.WestSignal), ("733", 11, SeededPhysical.EastSignal) })
            Assert.True((await editor.CreateCellAsync(new(panel, col, 5, 5, 30, Guid.Parse("5eed0000-0000-4000-8000-000000000" + cell),
                GraphNodeId: signal), token)).Success);
        // Control begins with the GP9's claim.
        var control = new PhysicalControlRequest(physical.Startup);
        await physical.Client.ReadPhysicalControlAsync(control, token);
        Assert.True((await physical.Client.ClaimPhysicalTrainAsync(control with
        {
            TrainId = SeededPhysical.Gp9, EdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true,
        }, token)).Success);

        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        using var model = new CtcPanelViewModel(new NativeCtcPanelCatalog(connection.Simulation, connection.Account),
            new NativeLayoutEditorCatalog(connection.Account), scope);
        var window = new Window { Content = new NorraTia.App.Views.CtcPanelView { DataContext = model } };
        window.Show();
        await model.Ready;
        model.RefreshNow();
        await model.LastRefreshTask!;
        Assert.Equal("Physical · Live: 2 signals, 4 blocks, 2 turnouts. Click an entry signal to set a route.", model.Status);
        var signals = model.Scene.AllCells().Where(cell => cell.Band == SwitchboardBand.Signal).OrderBy(cell => cell.Col).ToArray();
        Assert.Equal(2, signals.Length);

        model.HandleCellInteraction(signals[0].CellId, SwitchboardBand.Signal);
        model.HandleCellInteraction(signals[1].CellId, SwitchboardBand.Signal);
        await model.LastRouteTask!;
        Assert.True(model.RouteSucceeded, model.RouteResult);
        var board = await physical.Client.ReadPhysicalDispatchAsync(new PhysicalDispatchRequest(physical.Startup), token);
        Assert.Equal(Guid.Parse(SeededPhysical.RouteByTheMain), Assert.Single(Assert.Single(board.Dispatch!.Clearances).RouteIds));
        Assert.Equal("Locked", board.Dispatch.Routes.Single(row => row.RouteId == Guid.Parse(SeededPhysical.RouteByTheMain)).Phase);
        window.Close();
    }
    [AvaloniaFact]
    public async Task TheRunPageShowsTheStartupTheDrivenGp9AndSetsARoute()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var control = new PhysicalControlRequest(physical.Startup);
        await physical.Client.ReadPhysicalControlAsync(control, token);
        var gp9 = control with { TrainId = SeededPhysical.Gp9 };
        Assert.True((await physical.Client.ClaimPhysicalTrainAsync(gp9 with
        {
            EdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true,
        }, token)).Success);
        Assert.True((await physical.Client.DrivePhysicalTrainAsync(gp9 with { SpeedStep = 20 }, token)).Success);

        var page = new UserAccountViewModel(physical.Layout.Connection.Account, "RenvaTorDesktop");
        await SeededSimulationTests.Until(() => page.HasOpenLayout);
        page.OpenRunGuideCommand.Execute(null);
        var window = new Window { Content = new NorraTia.App.Views.PhysicalStartupView { DataContext = page } };
        window.Show();
        // Each command runs once the page allows it, and the page then shows its answer.
        async Task Run(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand command, Func<bool> shown)
        {
            await Until(() => command.CanExecute(null));
            await command.ExecuteAsync(null);
            await Until(shown);
        }
        static async Task Until(Func<bool> done)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < deadline; await Task.Delay(50))
                Dispatcher.UIThread.RunJobs();
        }
        await Run(page.RefreshHardwareRuntimeCommand, () => page.RefreshPhysicalStartupCommand.CanExecute(null));
        await Run(page.RefreshPhysicalStartupCommand, () => page.HasPhysicalStartup);
        Assert.Equal("Phase: manual_control · 2 of 2 trains placed", page.PhysicalStartupStatus);
        await Run(page.RefreshPhysicalControlCommand, () => page.HasPhysicalControl);
        page.ControlTrain = page.ControlTrains.Single(row => row.TrainId == SeededPhysical.Gp9);
        Assert.Equal("You control it · speed step 20 forward", page.PhysicalControlTrainStatus);

        await Run(page.RefreshPhysicalDispatchCommand, () => !page.PhysicalDispatchRoutes.IsEmpty);
        await Run(page.BeginPhysicalDispatchCommand, () => true);
        page.SelectedPhysicalDispatchRoute = page.PhysicalDispatchRoutes.Single(row => row.RouteId == Guid.Parse(SeededPhysical.RouteByTheMain));
        await Run(page.RequestPhysicalRouteCommand, () => page.PhysicalDispatchRoutes.Any(row => row.Phase == "Locked"));
        Assert.Equal(["Locked", "Idle"], page.PhysicalDispatchRoutes.OrderBy(row => row.Name).Select(row => row.Phase));
        window.Close();
        await page.DisposeAsync();
    }
}
