using Avalonia.Headless.XUnit;
using NorraTia.App.Navigation;
using RenvaTor.Presentation.Accounts;
using Xunit;

namespace RenvaTor.Tests;

// Drive's Run to… on the seeded layout's physical startup, more than once.
public sealed class DriveRunToTests
{
    [AvaloniaFact]
    public async Task DrivesSecondRunToAfterTheFirstArrivedRunsTooAndItsOwnBlockIsRefusedInWords()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var connection = physical.Layout.Connection;
        // Main's and Return's blocks on the board, as the layout editor writes them to the cloud (element type 25 is the stand-in's block marker).
        var editor = (INativeLayoutEditorClient)connection.Account;
        var panel = Guid.NewGuid();
        Assert.True((await editor.CreatePanelAsync(new(physical.Layout.LayoutId, "Seed Valley", 0, 16, 6, 80, panel), token)).Success);
        Assert.True((await editor.CreateCellAsync(new(panel, 4, 2, 4, 25, Name: "Main", IsBlockSegment: true,
            GraphNodeId: SeededPhysical.Main), token)).Success);
        Assert.True((await editor.CreateCellAsync(new(panel, 3, 4, 4, 25, Name: "Return", IsBlockSegment: true,
            GraphNodeId: SeededPhysical.Return), token)).Success);
        using var scope = new DesktopNativeSelectionScope(connection.Simulation);
        var (surface, window) = await PhysicalScreensTests.OpenDriveAsync(physical, scope, token);
        await using var drive = surface;
        var model = surface.Model;
        model.SelectedEngine = model.Engines.Single(row => row.TrainId == SeededPhysical.Gp9);
        model.TakeControlEnd = model.TakeControlEnds.Single(end => end.ConnectionId == SeededPhysical.ReturnToWestSignal);
        model.TakeControlDistance = "300";
        model.TakeControlCommand.Execute(null);
        await model.LastThrottleTask!;
        await SeededSimulationTests.Until(() => model.Board.BlockName(SeededPhysical.Return) is not null);

        // Run to… and a click on the block, as Drive's board takes it; where Drive answers that the train is not free for a
        // new run (its last run not over yet), or says to try again, a user lets it stand and chooses Run to again, for a
        // minute at most.
        var notFree = NativeDriveControl.RunToSentence("native_physical_schedule_start_train_unavailable");
        async Task<string> RunToAsync(Guid block)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(1000))
            {
                model.RunToCommand.Execute(null);
                var cell = model.Board.Scene.AllCells().Single(cell => model.Board.BlockAt(cell.CellId, cell.Band)?.NodeId == block);
                Assert.True(model.HandleDestinationClick(cell.CellId, cell.Band));
                await model.LastRunToTask!;
                if (model.ThrottleMessage != notFree && !model.ThrottleMessage.EndsWith("Check the board and try again.") ||
                    DateTime.UtcNow >= deadline) return model.ThrottleMessage;
            }
        }

        // To Main, and, once it stands there (its run over: nothing asked of its throttle), back to Return: both run and
        // arrive (the simulator's detectors take turns, one every 3 s).
        async Task StandsInAsync(Guid block)
        {
            bool Stands() => model.SelectedEngine?.Train is { } train && train.BlockId == block && !train.IsMoving && train.RequestedStep <= 1;
            for (var deadline = DateTime.UtcNow.AddSeconds(60); !Stands() && DateTime.UtcNow < deadline; await Task.Delay(50))
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.True(Stands(), model.SelectedEngine?.Train.ToString());
        }
        Assert.Equal("GP9 1751 is running to Main.", await RunToAsync(SeededPhysical.Main));
        await StandsInAsync(SeededPhysical.Main);
        Assert.Equal("GP9 1751 is running to Return.", await RunToAsync(SeededPhysical.Return));
        await StandsInAsync(SeededPhysical.Return);

        // Its own block is refused in the screen's words.
        Assert.Equal("The train is already in that block.", await RunToAsync(SeededPhysical.Return));
        window.Close();
    }
}
