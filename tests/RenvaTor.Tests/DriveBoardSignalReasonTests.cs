using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// Drive's board (the physical dispatch) is read all the while Run to… moves two engines in turn; a Run to for an engine
// whose run is held is refused in words.
public sealed class DriveBoardSignalReasonTests
{
    [Fact]
    public async Task TheBoardIsReadAllTheWayWhileTwoEnginesRunToTheirBlocksInTurn()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var client = physical.Client;
        var startup = physical.Startup;
        var control = new PhysicalControlRequest(startup);
        await client.ReadPhysicalControlAsync(control, token);
        // The GP9 on Return faces the West signal, the SW1500 on Siding the West turnout.
        Assert.True((await client.ClaimPhysicalTrainAsync(control with
        {
            TrainId = SeededPhysical.Gp9, EdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true,
        }, token)).Success);
        Assert.True((await client.ClaimPhysicalTrainAsync(control with
        {
            TrainId = SeededPhysical.Sw1500, EdgeId = SeededPhysical.WestToSiding, OffsetMm = 300, FacingIncreasing = false,
        }, token)).Success);
        var dispatch = new PhysicalDispatchRequest(startup);

        // Run to… as Drive sends it (sent again while the engine's last run is still being closed), then the board read as
        // Drive reads it, every half second, until the engine stands in its block (or, for a run that waits, a while).
        async Task RunToAsync(Guid train, Guid block, bool arrives = true)
        {
            PhysicalScheduleResult runTo;
            for (var attempt = 0; ; attempt++, await Task.Delay(1000, token))
            {
                await client.ReadPhysicalScheduleAsync(new PhysicalScheduleRequest(startup), token);
                runTo = await client.SendPhysicalScheduleAsync("/api/v1/organization-files/physical-schedules/run-to",
                    new PhysicalScheduleRequest(startup, client.CurrentPhysicalSchedule!.Revision, null, train, SpeedStep: 20)
                    {
                        DestinationBlockId = block,
                    }, token);
                if (attempt == 5 || runTo.ErrorMessage is not ("native_physical_schedule_start_train_unavailable" or "physical_schedule_revision_changed"))
                    break;
            }
            Assert.True(runTo.Success, runTo.ErrorMessage);
            PhysicalControlTrain? row = null;
            for (var deadline = DateTime.UtcNow.AddSeconds(arrives ? 60 : 6); DateTime.UtcNow < deadline; await Task.Delay(500, token))
            {
                var board = await client.ReadPhysicalDispatchAsync(dispatch, token);
                Assert.True(board.Success, board.ErrorMessage);
                row = board.Dispatch!.Control.Trains.Single(row => row.TrainId == train);
                if (arrives && row is { AppliedSpeedStep: <= 1 } && row.CurrentBlockId == block) return;
            }
            Assert.False(arrives, row?.ToString());
        }
        await RunToAsync(SeededPhysical.Gp9, SeededPhysical.Main);
        await RunToAsync(SeededPhysical.Sw1500, SeededPhysical.Return);
        // The GP9's way to Siding lies through Return, where the SW1500 stands: its run waits for a route, and is stopped.
        await RunToAsync(SeededPhysical.Gp9, SeededPhysical.Siding, false);
        Assert.True((await client.StopPhysicalTrainAsync(control with { TrainId = SeededPhysical.Gp9 }, token)).Success);
        // Stopped, its run is held, not over: a new Run to is refused, and Drive says why in words.
        await client.ReadPhysicalScheduleAsync(new PhysicalScheduleRequest(startup), token);
        var busy = await client.SendPhysicalScheduleAsync("/api/v1/organization-files/physical-schedules/run-to",
            new PhysicalScheduleRequest(startup, client.CurrentPhysicalSchedule!.Revision, null, SeededPhysical.Gp9, SpeedStep: 20)
            {
                DestinationBlockId = SeededPhysical.Return,
            }, token);
        Assert.Equal("native_physical_schedule_start_train_unavailable", busy.ErrorMessage);
        Assert.StartsWith("The train is not free for a new run", NorraTia.App.Navigation.NativeDriveControl.RunToSentence(busy.ErrorMessage));
        // The SW1500 runs on round to Siding, the turnouts lined for it while the West signal's way by the siding is clear.
        await RunToAsync(SeededPhysical.Sw1500, SeededPhysical.Siding);
    }
}
