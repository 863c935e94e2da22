using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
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
        var (surface, window) = await OpenDriveAsync(physical, scope, token);
        await using var drive = surface;
        var model = surface.Model;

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
        // Where the screen says to try again (once under the full run's load), or the drive came before the simulator's
        // occupancy report was taken into the train's civil-speed facts, a driver moves the throttle again.
        if (model.ThrottleMessage.EndsWith("try again.", StringComparison.Ordinal) || model.ThrottleMessage.Contains("(code: civil_speed_event_changed)"))
        {
            model.ThrottleSpeed = 21;
            await model.LastThrottleTask!;
        }
        // A board read that saw the drive before its own answer came back supersedes that answer; either shows it.
        await SeededSimulationTests.Until(() => model.SelectedEngine.Train is { AppliedStep: > 1 });
        Assert.True(model.SelectedEngine.Train is { AppliedStep: > 1, Controlled: true }, model.ThrottleMessage);
        model.StopEngineCommand.Execute(null);
        await model.LastThrottleTask!;
        // The board read after the stop shows the GP9 stopped and still controlled.
        await SeededSimulationTests.Until(() => model.SelectedEngine.Train is { RequestedStep: 0, AppliedStep: <= 1 });
        Assert.True(model.SelectedEngine.Train is { RequestedStep: 0, AppliedStep: <= 1, Controlled: true }, model.ThrottleMessage);
        window.Close();
    }
    [AvaloniaFact]
    public async Task DriveStopsTheTrainsOnLeavingItASecondTime()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var connection = physical.Layout.Connection;
        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        var went = new List<DriveDestination>();
        var (surface, window) = await OpenDriveAsync(physical, scope, token, destination => { went.Add(destination); return Task.CompletedTask; });
        await using var drive = surface;
        // Drive with the GP9 taken, then Hardware Setup: the trains stop and Drive is left.
        var model = surface.Model;
        Assert.True(model.IsRunning, model.RunMessage);
        await SeededSimulationTests.Until(() => model.Engines.Count > 0);
        model.SelectedEngine = model.Engines.Single(row => row.TrainId == SeededPhysical.Gp9);
        model.TakeControlEnd = model.TakeControlEnds.Single(end => end.ConnectionId == SeededPhysical.ReturnToWestSignal);
        model.TakeControlDistance = "300";
        model.TakeControlCommand.Execute(null);
        await model.LastThrottleTask!;
        Assert.True(model.CanDriveEngine, model.ThrottleMessage);
        model.HardwareSetupCommand.Execute(null);
        await model.LastActionTask!;
        Assert.Equal([DriveDestination.HardwareSetup], went);

        // Back to Drive, which starts again; Edit stops the trains again and goes to the editor.
        await ActivateAsync(surface, physical, token);
        model = surface.Model;
        Assert.True(model.IsRunning, model.RunMessage);
        model.EditCommand.Execute(null);
        await model.LastActionTask!;
        Assert.False(model.RunRefused, model.RunMessage);
        Assert.Equal([DriveDestination.HardwareSetup, DriveDestination.LayoutEditor], went);
        window.Close();
    }
    [AvaloniaFact]
    public async Task DrivesPowerOffAndOnShowTheStationsNewStateWithinSeconds()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var connection = physical.Layout.Connection;
        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        var (surface, window) = await OpenDriveAsync(physical, scope, token);
        await using var drive = surface;
        var model = surface.Model;
        Assert.True(model.CanPowerOff, model.RunMessage);

        // The station's power, switched off and on from Drive, shows within a few seconds, as the hardware runtime reads it.
        await model.PowerOffCommand.ExecuteAsync(null);
        await BackendJobsTests.Until(() => (model.CanPowerOn, model.CanPowerOff), power => power == (true, false));
        await model.PowerOnCommand.ExecuteAsync(null);
        await BackendJobsTests.Until(() => (model.CanPowerOn, model.CanPowerOff), power => power == (false, true));
        window.Close();
    }
    [AvaloniaFact]
    public async Task DrivesWhyShowsTheStoppedGp9sReasonsFromTheBackendAndClosesAgain()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var connection = physical.Layout.Connection;
        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        var (surface, window) = await OpenDriveAsync(physical, scope, token);
        await using var drive = surface;
        var model = surface.Model;
        Assert.True(model.IsRunning, model.RunMessage);

        // The GP9 stands placed and stopped on Return; Why opens the drawer over Drive, which reads its reasons from the backend.
        model.SelectedEngine = model.Engines.Single(row => row.TrainId == SeededPhysical.Gp9);
        Assert.True(model.WhyCommand.CanExecute(null));
        await model.WhyCommand.ExecuteAsync(null);
        var drawer = model.Board.TrainPlacement.Diagnosis!;
        await SeededSimulationTests.Until(() => drawer.Diagnosis is not null);
        Assert.True(drawer.Diagnosis is not null, drawer.Error);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        var panel = Assert.Single(window.GetVisualDescendants().OfType<TrainMovementDiagnosisView>());
        Assert.Same(drawer, panel.DataContext);
        Assert.True(panel.IsEffectivelyVisible);
        Assert.Equal(SeededPhysical.Gp9, drawer.Diagnosis!.TrainId);
        T Shown<T>(string name) where T : Control => panel.GetVisualDescendants().OfType<T>().Single(control => control.Name == name);
        Assert.Equal("Why isn't GP9 1751 moving?", Shown<TextBlock>("MovementTitle").Text);
        Assert.Equal(drawer.Diagnosis.Summary, Shown<TextBlock>("MovementSummary").Text);
        Assert.Equal("GP9 1751 is not assigned to a throttle.", drawer.Answer?.Check.Text);

        // Its Close hides it again.
        Shown<Button>("MovementClose").Command!.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.False(drawer.IsOpen);
        Assert.False(panel.IsEffectivelyVisible);
        window.Close();
    }
    [AvaloniaFact]
    public async Task DriveRunsTheGp9ToTheBlockClickedOnItsBoardAndEscapeClearsThePrompt()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var connection = physical.Layout.Connection;
        // Main's block on the board, as the layout editor writes it to the cloud (element type 25 is the stand-in's block marker).
        var editor = (INativeLayoutEditorClient)connection.Account;
        var panel = Guid.NewGuid();
        Assert.True((await editor.CreatePanelAsync(new(physical.Layout.LayoutId, "Seed Valley", 0, 16, 6, 80, panel), token)).Success);
        Assert.True((await editor.CreateCellAsync(new(panel, 4, 2, 4, 25, Name: "Main", IsBlockSegment: true,
            GraphNodeId: SeededPhysical.Main), token)).Success);
        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        var (surface, window) = await OpenDriveAsync(physical, scope, token);
        await using var drive = surface;
        var model = surface.Model;
        model.SelectedEngine = model.Engines.Single(row => row.TrainId == SeededPhysical.Gp9);
        model.TakeControlEnd = model.TakeControlEnds.Single(end => end.ConnectionId == SeededPhysical.ReturnToWestSignal);
        model.TakeControlDistance = "300";
        model.TakeControlCommand.Execute(null);
        await model.LastThrottleTask!;
        await SeededSimulationTests.Until(() => model.Board.BlockName(SeededPhysical.Main) is not null);

        // Run to… asks for a block; Escape, pressed in Drive, clears the prompt.
        window.GetVisualDescendants().OfType<Button>().Single(button => button.Command == model.RunToCommand).Focus();
        model.RunToCommand.Execute(null);
        Assert.True(model.IsPickingDestination);
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.Equal("", model.RunToPrompt);

        // Asked again, a click on Main on the board sends the GP9 there, and it runs into Main.
        model.RunToCommand.Execute(null);
        window.UpdateLayout();
        var canvas = window.GetVisualDescendants().OfType<NorraTia.App.TrackEditor.TrackEditorControl>().Single();
        var main = model.Board.Scene.AllCells().Single(cell => model.Board.BlockAt(cell.CellId, cell.Band)?.NodeId == SeededPhysical.Main);
        var at = canvas.TranslatePoint(canvas.CellScreenRect(main.CellId)!.Value.Center, window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Assert.NotNull(model.LastRunToTask);
        await model.LastRunToTask;
        Assert.Equal("GP9 1751 is running to Main.", model.ThrottleMessage);
        await SeededSimulationTests.Until(() => model.SelectedEngine?.Train.BlockId == SeededPhysical.Main);
        Assert.Equal(SeededPhysical.Main, model.SelectedEngine?.Train.BlockId);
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
    public async Task TheAccountPageOpensTheRunPageWhichReadsTheHardwareAndPreparesTheStartup()
    {
        await using var layout = await SeededLayout.StartAsync(TestContext.Current.CancellationToken);
        var (page, window) = await PreparedRunPageAsync(layout);
        Assert.Equal("1 of 1 connections live.", page.HardwareRuntimeStatus);
        Assert.Equal("Phase: prepared · 0 of 0 trains placed · train movement held", page.PhysicalStartupStatus);
        window.Close();
        await page.DisposeAsync();
    }
    [AvaloniaFact]
    public async Task DriveTakesControlOfTheGp9TheRunPageAdoptedAndPlaced()
    {
        var token = TestContext.Current.CancellationToken;
        await using var layout = await SeededLayout.StartAsync(token);
        var connection = layout.Connection;
        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        var starter = new NativeCtcDriveStarter(connection.Simulation, connection.Account, new NativeTrackPowerControl(connection.Account), true);
        var runner = new NativeDriveRunner(connection.Simulation, connection.Account, starter, new NativeHardwareConnectionRuntime(connection.Account), style: scope);
        DriveSurface? shown = null;
        async Task<DriveViewModel> DriveAsync()
        {
            var live = new NativeCtcPanelCatalog(connection.Simulation, connection.Account);
            var surface = new DriveSurface(runner, new NativeDriveControl(connection.Simulation, connection.Account),
                () => new CtcPanelViewModel(live, new NativeLayoutEditorCatalog(connection.Account), scope, driveStarter: starter), scope, resources: live);
            shown = surface;
            await HeadScreensTests.ShowAsync(surface, new(MainMenuAction.OpenDrive));
            await surface.Model!.LastStartTask!;
            return surface.Model;
        }
        // Drive connects the simulator and prepares the startup, which has no engines yet; leaving it for the account
        // page closes it and stops its run (ending its control).
        Assert.Empty((await DriveAsync()).Engines);
        await shown!.DisposeAsync();
        Assert.True((await runner.StopAsync(token)).Stopped);

        // The run page, opened from the account page, reads the startup and adopts and places the GP9 on Return.
        var (page, window) = await RunPageAsync(layout);
        await Press(window, page, button => button.Command == page.GuidedNextCommand, () => page.HasPhysicalStartup);
        var choice = await AdoptGp9Async(window, page);
        choice("PhysicalTrainChoice").SelectedItem = page.PhysicalTrains.Single();
        choice("PhysicalBlockChoice").SelectedItem = page.PhysicalBlocks.Single(row => row.Name == "Return");
        await Press(window, page, button => button.Name == "PhysicalTrainPlace", () => page.PhysicalStartupStatus.Contains("1 of 1 trains placed"));
        Assert.Equal("Phase: prepared · 1 of 1 trains placed · train movement held", page.PhysicalStartupStatus);
        window.Close();
        await page.DisposeAsync();

        // Drive, opened again from the menu, starts again (the ended control is not taken for a running one), lists the
        // GP9, takes control of it where it stands and drives it.
        var model = await DriveAsync();
        Assert.True(model.IsRunning, model.RunMessage);
        await SeededSimulationTests.Until(() => model.Engines.Count > 0);
        model.SelectedEngine = Assert.Single(model.Engines);
        Assert.Equal("GP9 1751", model.SelectedEngine.Name);
        model.TakeControlEnd = model.TakeControlEnds.Single(end => end.ConnectionId == SeededPhysical.ReturnToWestSignal);
        model.TakeControlDistance = "300";
        model.TakeControlCommand.Execute(null);
        await model.LastThrottleTask!;
        Assert.Equal("GP9 1751 is yours to drive. No speed was sent.", model.ThrottleMessage);
        model.ThrottleSpeed = 20;
        await model.LastThrottleTask!;
        // Where the screen says to try again (once under the full run's load), or the drive came before the simulator's
        // occupancy report was taken into the train's civil-speed facts, a driver moves the throttle again.
        if (model.ThrottleMessage.EndsWith("try again.", StringComparison.Ordinal) || model.ThrottleMessage.Contains("(code: civil_speed_event_changed)"))
        {
            model.ThrottleSpeed = 21;
            await model.LastThrottleTask!;
        }
        await SeededSimulationTests.Until(() => model.SelectedEngine.Train is { AppliedStep: > 1 });
        Assert.True(model.SelectedEngine.Train is { AppliedStep: > 1, Controlled: true }, model.ThrottleMessage);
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
        Assert.True((await physical.DriveAsync(gp9 with { SpeedStep = 20 }, token)).Success);

        // The run page from the account page: Continue reads the startup the seed prepared and the control of the GP9.
        var (page, window) = await RunPageAsync(physical.Layout);
        await Press(window, page, button => button.Command == page.GuidedNextCommand, () => page.HasPhysicalStartup && page.HasPhysicalControl);
        Assert.Equal("Phase: manual_control · 2 of 2 trains placed", page.PhysicalStartupStatus);
        // Each command runs once the page allows it and no refresh of the page is in flight, and the page then shows its answer.
        async Task Run(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand command, Func<bool> shown)
        {
            await SeededSimulationTests.Until(() => page.GuidedCanRefresh && command.CanExecute(null) && !page.IsBusy);
            await command.ExecuteAsync(null);
            await SeededSimulationTests.Until(shown);
        }
        page.ControlTrain = page.ControlTrains.Single(row => row.TrainId == SeededPhysical.Gp9);
        // Its step is the GP9's now: driven at 20, it may have been slowed since where the dispatch holds it.
        Assert.StartsWith("You control it · speed step ", page.PhysicalControlTrainStatus);

        await Run(page.RefreshPhysicalDispatchCommand, () => !page.PhysicalDispatchRoutes.IsEmpty);
        await Run(page.BeginPhysicalDispatchCommand, () => true);
        page.SelectedPhysicalDispatchRoute = page.PhysicalDispatchRoutes.Single(row => row.RouteId == Guid.Parse(SeededPhysical.RouteByTheMain));
        page.SelectedPhysicalRouteTrain = page.PhysicalRouteTrainOptions.Single(row => row.Train?.TrainId == SeededPhysical.Gp9);
        await Run(page.RequestPhysicalRouteCommand, () => page.PhysicalDispatchRoutes.Any(row => row.Phase == "Locked"));
        Assert.Equal(["Locked", "Idle"], page.PhysicalDispatchRoutes.OrderBy(row => row.Name).Select(row => row.Phase));
        // The route is claimed for the GP9 chosen with it, and the new board leaves both choices standing.
        Assert.Equal<Guid?>(SeededPhysical.Gp9, page.PhysicalDispatchRoutes.Single(row => row.Phase == "Locked").TrainId);
        Assert.Equal(("Locked", (Guid?)SeededPhysical.Gp9), (page.SelectedPhysicalDispatchRoute?.Phase, page.SelectedPhysicalRouteTrain?.Train?.TrainId));
        window.Close();
        await page.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task TheRunPageConnectsTheSimulatorOnAFreshBackend()
    {
        await using var layout = await SeededLayout.StartAsync(TestContext.Current.CancellationToken);
        // Nothing runs yet, and the status read says so; Connect acts on the saved connection chosen.
        var (page, window) = await RunPageAsync(layout);
        Assert.Equal("No hardware connection is running for this layout.", page.HardwareRuntimeStatus);
        window.GetVisualDescendants().OfType<ComboBox>().Single(box => box.Name == "HardwareConnectionChoice" && box.IsEffectivelyVisible)
            .SelectedItem = page.HardwareConnectionChoices.Single();
        await Press(window, page, button => button.Command == page.ConnectSelectedHardwareCommand, () => page.HardwareRuntimeStatus.EndsWith("live."));
        Assert.Equal("1 of 1 connections live.", page.HardwareRuntimeStatus);
        window.Close();
        await page.DisposeAsync();
    }
    [AvaloniaFact]
    public async Task TheRunPageEndsThePreparationAndDisconnectsTheSimulator()
    {
        await using var layout = await SeededLayout.StartAsync(TestContext.Current.CancellationToken);
        var (page, window) = await PreparedRunPageAsync(layout);
        await Press(window, page, button => button.Name == "PhysicalStartupEnd", () => !page.HasPhysicalStartup);
        Assert.Equal("The real railroad is not prepared.", page.PhysicalStartupStatus);
        window.Close();
        await page.DisposeAsync();
        // The run page opened again: its hardware step lets the simulator go.
        (page, window) = await RunPageAsync(layout);
        await Press(window, page, button => button.Command == page.DisconnectAllHardwareCommand, () => !page.HardwareRuntimeStatus.EndsWith("live."));
        Assert.Equal("No hardware connection is running for this layout.", page.HardwareRuntimeStatus);
        window.Close();
        await page.DisposeAsync();
    }
    [AvaloniaFact]
    public async Task TheRunPageReadsTheEndsOfTheBlockAndPlacesTheGp9FacingOne()
    {
        await using var layout = await SeededLayout.StartAsync(TestContext.Current.CancellationToken);
        var (page, window) = await PreparedRunPageAsync(layout);
        var choice = await AdoptGp9Async(window, page);
        choice("PhysicalBlockChoice").SelectedItem = page.PhysicalBlocks.Single(row => row.Name == "Return");
        // The ends of Return are read: the front may face the West or the East signal.
        await SeededSimulationTests.Until(() => page.PhysicalFacingEndOptions.Count == 2);
        Assert.Equal(2, page.PhysicalFacingEndOptions.Count);
        choice("PhysicalFacingEnd").SelectedItem = page.PhysicalFacingEndOptions.Single(end => end.EdgeId == SeededPhysical.ReturnToWestSignal);
        await Press(window, page, button => button.Name == "PhysicalTrainPlace", () => page.PhysicalStartupStatus.Contains("1 of 1 trains placed"));
        Assert.False(page.PhysicalTrains.Single()!.FacingForward);
        window.Close();
        await page.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task TheRunPageClaimsTheGp9DrivesItStopsItAndEndsControl()
    {
        await using var layout = await SeededLayout.StartAsync(TestContext.Current.CancellationToken);
        var (page, window) = await PreparedRunPageAsync(layout);
        var choice = await AdoptGp9Async(window, page);
        choice("PhysicalBlockChoice").SelectedItem = page.PhysicalBlocks.Single(row => row.Name == "Return");
        await Press(window, page, button => button.Name == "PhysicalTrainPlace", () => page.PhysicalStartupStatus.Contains("1 of 1 trains placed"));
        // The train control section, read, claims the GP9 where it stands: 300 mm from Return's end at the West signal.
        window.GetVisualDescendants().OfType<Expander>().Single(expander => expander.Name == "PhysicalControlDetails").IsExpanded = true;
        await Press(window, page, button => button.Name == "PhysicalControlRefresh", () => page.HasPhysicalControl);
        TextBox Field(string name) => window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Name == name);
        choice("PhysicalControlTrain").SelectedItem = page.ControlTrains.Single(row => row.TrainId == SeededPhysical.Gp9);
        Assert.Equal("Not claimed · speed step 0 forward", page.PhysicalControlTrainStatus);
        choice("PhysicalControlBlock").SelectedItem = choice("PhysicalControlBlock").Items.OfType<PhysicalControlBlock>().Single(row => row.Name == "Return");
        window.UpdateLayout();
        choice("PhysicalControlBlockEntry").SelectedItem = choice("PhysicalControlBlockEntry").Items.OfType<PhysicalControlBlockEnd>()
            .Single(end => end.ConnectionId == SeededPhysical.ReturnToWestSignal);
        Field("PhysicalControlOffset").Text = "300";
        await Press(window, page, button => button.Name == "PhysicalControlClaim", () => page.OwnsControlTrain);
        Assert.Equal("Physical control assigned. No speed command was sent.", page.PhysicalControlMessage);
        // Driven at step 20, then stopped; a step past 126 is no speed to send.
        Button Shown(string name) => window.GetVisualDescendants().OfType<Button>().Single(button => button.Name == name);
        Func<bool> Answered(string name) => () => Shown(name).Command is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand { IsRunning: false };
        Field("PhysicalControlSpeed").Text = "200";
        Assert.False(Shown("PhysicalControlDrive").Command!.CanExecute(null));
        Field("PhysicalControlSpeed").Text = "20";
        await Press(window, page, button => button.Name == "PhysicalControlDrive", Answered("PhysicalControlDrive"));
        Assert.Equal("Speed command completed.", page.PhysicalControlMessage);
        // A board read that saw the drive before its own answer came back may show the step still rising.
        Assert.Matches("^You control it · speed step ([2-9]|1[0-9]|20) forward$", page.PhysicalControlTrainStatus);
        await Press(window, page, button => button.Name == "PhysicalControlStop", Answered("PhysicalControlStop"));
        Assert.Equal("Stop command completed.", page.PhysicalControlMessage);
        // Stopped, its applied step is 0 or the emergency step 1.
        Assert.Matches("^You control it · speed step [01] forward · Stopped by its driver\\.$", page.PhysicalControlTrainStatus);
        await Press(window, page, button => button.Name == "PhysicalControlEnd", Answered("PhysicalControlEnd"));
        Assert.StartsWith("Physical manual control ended.", page.PhysicalControlMessage);
        window.Close();
        await page.DisposeAsync();
    }

    /// <summary>On the run page's preparation, the startup's details opened and the GP9 adopted on the simulator's
    /// output; answers the page's choice boxes by name.</summary>
    private static async Task<Func<string, ComboBox>> AdoptGp9Async(Window window, UserAccountViewModel page)
    {
        window.GetVisualDescendants().OfType<Expander>().Single(expander => expander.Name == "PhysicalStartupDetails").IsExpanded = true;
        window.UpdateLayout();
        ComboBox Choice(string name) => window.GetVisualDescendants().OfType<ComboBox>().Single(box => box.Name == name);
        Choice("PhysicalLocomotiveChoice").SelectedItem = page.PhysicalLocomotives.Single(row => row.Name == "GP9 1751");
        Choice("PhysicalOutputChoice").SelectedItem = page.PhysicalOutputs.Single();
        await Press(window, page, button => button.Name == "PhysicalLocomotiveAdopt", () => page.PhysicalTrains.Length == 1);
        return Choice;
    }

    /// <summary>The run page over the simulator connected as Drive connects it, its status read, gone on to its
    /// preparation, which prepares the startup.</summary>
    private static async Task<(UserAccountViewModel Page, Window Window)> PreparedRunPageAsync(SeededLayout layout)
    {
        var connected = await ((IHardwareRuntimeClient)layout.Connection.Account).ConnectHardwareAsync(new(layout.MountId,
            layout.LayoutId, layout.Files.CatalogRevision, layout.DefinitionRevision, SeededPhysical.Simulator), TestContext.Current.CancellationToken);
        Assert.True(connected.Success, connected.ErrorMessage);
        var (page, window) = await RunPageAsync(layout);
        await Press(window, page, button => button.Command == page.GuidedNextCommand, () => page.GuidedStep == 1);
        await Press(window, page, button => button.Name == "PhysicalStartupPrepare", () => page.HasPhysicalStartup);
        return (page, window);
    }

    /// <summary>The account page landed on the open layout, its Run a train pressed, and on the run page the first step's
    /// hardware connections opened and their status read.</summary>
    internal static async Task<(UserAccountViewModel Page, Window Window)> RunPageAsync(SeededLayout layout)
    {
        var page = new UserAccountViewModel(layout.Connection.Account, "RenvaTorDesktop");
        var window = new Window { Content = new LoginView { DataContext = page } };
        window.Show();
        page.Land();
        await SeededSimulationTests.Until(() => page.HasOpenLayout && page.IsSummaryPage);
        await Press(window, page, button => Equals(button.Content, "Run a train"), () => page.IsRunPage);
        var hardware = window.GetVisualDescendants().OfType<HardwareConnectionsView>().Single(view => view.IsEffectivelyVisible);
        hardware.GetVisualDescendants().OfType<Expander>().First().IsExpanded = true;
        await Press(hardware, page, button => button.Command == page.RefreshHardwareRuntimeCommand, () => page.CanReadHardwareRuntime);
        return (page, window);
    }

    // Runs the command of the shown button that matches once the page lets it run, and waits until the page shows its answer.
    internal static async Task Press(Visual root, UserAccountViewModel page, Func<Button, bool> which, Func<bool> shown)
    {
        Dispatcher.UIThread.RunJobs();
        TopLevel.GetTopLevel(root)!.UpdateLayout();
        var button = root.GetVisualDescendants().OfType<Button>().Single(button => button.IsEffectivelyVisible && which(button));
        await SeededSimulationTests.Until(() => page.GuidedCanRefresh && button.Command!.CanExecute(button.CommandParameter));
        button.Command!.Execute(button.CommandParameter);
        await SeededSimulationTests.Until(shown);
        TopLevel.GetTopLevel(root)!.UpdateLayout();
    }

    /// <summary>Drive on the seeded physical startup, built as DesktopApplicationSession builds it, shown in a window,
    /// opened from the menu and started; its navigations go to <paramref name="navigate"/>.</summary>
    internal static async Task<(DriveSurface Surface, Window Window)> OpenDriveAsync(SeededPhysical physical,
        DesktopNativeSelectionScope scope, CancellationToken token, Func<DriveDestination, Task>? navigate = null)
    {
        var connection = physical.Layout.Connection;
        var starter = new NativeCtcDriveStarter(connection.Simulation, connection.Account, new NativeTrackPowerControl(connection.Account), true);
        var live = new NativeCtcPanelCatalog(connection.Simulation, connection.Account);
        var surface = new DriveSurface(
            new NativeDriveRunner(connection.Simulation, connection.Account, starter, new NativeHardwareConnectionRuntime(connection.Account), style: scope),
            new NativeDriveControl(connection.Simulation, connection.Account),
            () => new CtcPanelViewModel(live, new NativeLayoutEditorCatalog(connection.Account), scope,
                trainPlacement: new NativeTrainPlacementControl(connection.Account, scope), driveStarter: starter),
            scope, navigate, live);
        var window = new Window { Content = surface.CreateView(), Width = 1280, Height = 900 };
        window.Show();
        await ActivateAsync(surface, physical, token);
        return (surface, window);
    }

    /// <summary>The menu's Drive on the seeded layout, and Drive's start awaited.</summary>
    private static async Task ActivateAsync(DriveSurface surface, SeededPhysical physical, CancellationToken token)
    {
        await surface.ActivateAsync(new DesktopSurfaceActivation(new(MainMenuAction.OpenDrive),
            new DesktopScope(1, Guid.NewGuid(), physical.Layout.LayoutId, 1)), token);
        Dispatcher.UIThread.RunJobs();
        await surface.Model.LastStartTask!;
    }
}
