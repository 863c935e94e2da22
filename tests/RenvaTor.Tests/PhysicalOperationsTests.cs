using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The physical jobs on the seeded layout, run on its SIMULATOR connection through the head's account client.
public sealed class PhysicalOperationsTests
{
    [Fact]
    public async Task TheStartupAdoptsTheRosterOnTheSimulatorAndPlacesBothTrains()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);

        var read = await physical.Client.ReadPhysicalStartupAsync(physical.Startup, token);
        Assert.True(read.Success, read.ErrorMessage);
        Assert.Equal("prepared", read.Startup.Phase);
        Assert.Equal(["Simulator"], read.Startup.Connections.Select(row => row.Name));
        Assert.All(read.Startup.Roster, row => Assert.Equal((false, "native_physical_locomotive_assigned"), (row.Available, row.Reason)));
        Assert.Equal([("GP9 1751", SeededPhysical.Return), ("SW1500 22", SeededPhysical.Siding)],
            read.Startup.Trains.OrderBy(row => row.Name).Select(row => (row.Name, row.CurrentBlockId)));
        Assert.Equal(0, read.Startup.UnconfirmedManualTurnouts);
    }

    [Fact]
    public async Task TwoTrainsAreClaimedDrivenStoppedAndTheSessionEndsWithItsReport()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var client = physical.Client;
        var control = new PhysicalControlRequest(physical.Startup);
        Assert.True((await client.ReadPhysicalControlAsync(control, token)).Success);
        var gp9 = control with { TrainId = SeededPhysical.Gp9 };
        var claimGp9 = gp9 with { EdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true };
        foreach (var claim in new[] { claimGp9, control with
                 {
                     TrainId = SeededPhysical.Sw1500, EdgeId = SeededPhysical.WestToSiding, OffsetMm = 300, FacingIncreasing = true,
                 } })
            Assert.True((await client.ClaimPhysicalTrainAsync(claim, token)).Success);

        var driven = await client.DrivePhysicalTrainAsync(gp9 with { SpeedStep = 20 }, token);
        Assert.True(driven.Success, driven.ErrorMessage);
        Assert.Equal((20, 20), Row(driven.Control!, SeededPhysical.Gp9) is var row ? (row.RequestedSpeedStep, row.AppliedSpeedStep) : default);
        Assert.True((await client.SetPhysicalTrainFunctionAsync(gp9 with { Function = 0, FunctionOn = true }, token)).Success);
        await Task.Delay(1500, token);
        var moving = await client.ReadPhysicalControlAsync(control, token);
        Assert.True(Row(moving.Control!, SeededPhysical.Gp9).Position.OffsetMm > 300);
        // A train that is moving is not claimed a second time.
        Assert.Equal("native_physical_stop_confirmation_required", (await client.ClaimPhysicalTrainAsync(claimGp9, token)).ErrorMessage);

        var lap = await client.CountPhysicalLapsAsync(TrainLapProtocol.PhysicalStartPath, gp9, token);
        Assert.Equal((SeededPhysical.Return, 0), Row(lap.Control!, SeededPhysical.Gp9).Lap is { } counter ? (counter.BlockId, counter.Laps) : default);
        Assert.True((await client.CountPhysicalLapsAsync(TrainLapProtocol.PhysicalResetPath, gp9, token)).Success);
        Assert.Null(Row((await client.CountPhysicalLapsAsync(TrainLapProtocol.PhysicalStopPath, gp9, token)).Control!, SeededPhysical.Gp9).Lap);
        var board = client.CurrentPhysicalControl;
        var triage = await client.TriagePhysicalRuleNotificationAsync(new RuleNotificationTriageRequest(board.MountId,
            board.OrganizationId, board.LayoutId, board.SessionId, board.RuleNotifications.Revision, Guid.NewGuid(), "acknowledge"), token);
        Assert.Equal("rule_notification_occurrence_changed", triage.ErrorMessage);

        var stopped = await client.StopPhysicalTrainAsync(gp9, token);
        Assert.Equal(("stop-train", 1), (stopped.Control!.LastCommand.Action, Row(stopped.Control, SeededPhysical.Gp9).AppliedSpeedStep));
        Assert.True((await client.DrivePhysicalTrainAsync(gp9 with { SpeedStep = 20 }, token)).Success);
        var all = await client.StopAllPhysicalTrainsAsync(control, token);
        Assert.True(all.Success, all.ErrorMessage);
        Assert.True(all.Control!.OutputHeld);
        Assert.All(all.Control.Trains, train => Assert.True(train.AppliedSpeedStep <= 1));

        var ended = await client.EndPhysicalControlAsync(control, token);
        Assert.True(ended.Success, ended.ErrorMessage);
        Assert.False(ended.Control!.Active);
        Assert.Equal((true, 0), (ended.Control.EndReport!.AllStopped, ended.Control.EndReport.NotReleased.Length));
        Assert.All(ended.Control.Trains, train => Assert.Null(train.ControllerUserId));
    }

    [Fact]
    public async Task TheDispatcherSetsARouteForATrainAndRefusesItsTurnoutUnderIt()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var client = physical.Client;
        var control = new PhysicalControlRequest(physical.Startup);
        await client.ReadPhysicalControlAsync(control, token);
        Assert.True((await client.ClaimPhysicalTrainAsync(control with
        {
            TrainId = SeededPhysical.Gp9, EdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true,
        }, token)).Success);
        var dispatch = new PhysicalDispatchRequest(physical.Startup);
        // The board's revision moves with the simulator's occupancy reports, so a command sent on a stale read is sent again.
        async Task<PhysicalDispatchResult> Send(string action, PhysicalDispatchRequest request)
        {
            for (var attempt = 0; ; attempt++)
            {
                var read = await client.ReadPhysicalDispatchAsync(dispatch, token);
                Assert.True(read.Success, read.ErrorMessage);
                var sent = await client.SendPhysicalDispatchAsync("/api/v1/organization-files/physical-dispatch/" + action,
                    request with { ExpectedRevision = read.Dispatch!.Revision }, token);
                if (attempt == 5 || sent.ErrorMessage is not ("physical_dispatch_revision_changed" or "direct_turnout_rule_owner_busy"))
                    return sent;
            }
        }

        var begun = await Send("begin", dispatch);
        Assert.True(begun.Success, begun.ErrorMessage);
        var routed = await Send("route", dispatch with { ResourceId = SeededPhysical.RouteByTheMain, TrainId = SeededPhysical.Gp9 });
        Assert.True(routed.Success, routed.ErrorMessage);
        var route = Assert.Single(routed.Dispatch!.Routes, row => row.RouteId == Guid.Parse(SeededPhysical.RouteByTheMain));
        Assert.Equal(("Locked", SeededPhysical.Gp9), (route.Phase, route.TrainId));
        Assert.All(routed.Dispatch.Turnouts, row => Assert.Equal("Normal", row.Position));
        Assert.Equal("native_physical_turnout_route_claimed", (await Send("turnout", dispatch with
        {
            ResourceId = SeededPhysical.WestTurnout.ToString(), Position = "Reverse",
        })).ErrorMessage);

        var west = SeededPhysical.WestSignal.ToString();
        Assert.True(Signal(await Send("hold-signal", dispatch with { ResourceId = west }), SeededPhysical.WestSignal).IsHeld);
        Assert.True((await Send("release-signal", dispatch with { ResourceId = west })).Success);
        Assert.True((await Send("signal-aspect", dispatch with { ResourceId = SeededPhysical.EastSignal.ToString(), Position = "Clear" })).Success);
        Assert.True((await Send("train-symbol", dispatch with { ResourceId = SeededPhysical.Gp9.ToString("D"), Symbol = "X101" })).Success);
        Assert.Equal("X101", Row((await client.ReadPhysicalControlAsync(control, token)).Control!, SeededPhysical.Gp9).Symbol);
        var main = SeededPhysical.Main.ToString();
        Assert.True((await Send("block-end-lock", dispatch with { ResourceId = main, Position = "End1:Entry", Reason = "track gang" })).Success);
        Assert.True((await Send("block-end-unlock", dispatch with { ResourceId = main, Position = "End1:Entry" })).Success);
        var released = await Send("release-route", dispatch with { ResourceId = SeededPhysical.RouteByTheMain });
        Assert.True(released.Success, released.ErrorMessage);
        Assert.All(released.Dispatch!.Routes, row => Assert.Equal("Idle", row.Phase));
    }

    private static PhysicalControlTrain Row(PhysicalControlSnapshot control, Guid train) =>
        control.Trains.Single(row => row.TrainId == train);

    private static PhysicalDispatchSignal Signal(PhysicalDispatchResult result, Guid signal) =>
        result.Dispatch!.Signals.Single(row => row.SignalNodeId == signal);
}
