using Avalonia.Headless.XUnit;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The run page's refreshes of the account page, over the seeded layout's physical startup with the GP9 claimed.
public sealed class AccountRunPageRefreshesTests
{
    [AvaloniaFact]
    public async Task TheRunPageReadsTheFreightOfTheGp9ClaimedByBlockAnew()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var gp9 = new PhysicalControlRequest(physical.Startup) { TrainId = SeededPhysical.Gp9 };
        await physical.Client.ReadPhysicalControlAsync(new PhysicalControlRequest(physical.Startup), token);
        Assert.True((await physical.Client.ClaimPhysicalTrainAsync(gp9 with
        {
            BlockId = SeededPhysical.Return, BlockEntryEdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true,
        }, token)).Success);

        var (page, window) = await PhysicalScreensTests.RunPageAsync(physical.Layout);
        // The run page claims by block and entry end as this claim does; its freight is read, and read again.
        await PhysicalScreensTests.Press(window, page, button => button.Command == page.GuidedNextCommand, () => page.HasPhysicalControl);
        page.ControlTrain = page.ControlTrains.Single(row => row.TrainId == SeededPhysical.Gp9);
        await SeededSimulationTests.Until(() => page.RefreshPhysicalFreightCommand.CanExecute(null) && !page.IsBusy);
        var revisions = new List<long>();
        foreach (var _ in new[] { 1, 2 })
        {
            // The page's own refreshes may hold the account client a moment (account_busy): then it is read again.
            PhysicalFreightResult read;
            do
            {
                await SeededSimulationTests.Until(() => page.RefreshPhysicalFreightCommand.CanExecute(null) && !page.IsBusy);
                await page.RefreshPhysicalFreightCommand.ExecuteAsync(null);
                read = await (Task<PhysicalFreightResult>)page.RefreshPhysicalFreightCommand.ExecutionTask!;
            }
            while (read.ErrorMessage == "account_busy");
            Assert.True(read.Success, page.PhysicalFreightMessage + " " + read.ErrorMessage);
            Assert.Equal((SeededPhysical.Gp9, "Switching work refreshed from the train's actual position."), (read.Freight!.Freight.TrainId, page.PhysicalFreightMessage));
            revisions.Add(read.Freight.ControlRevision);
        }
        // The control revision a set-out must have seen stays while the train's control is unchanged (not with every pass).
        Assert.Equal(revisions[0], revisions[1]);

        // The GP9 runs alone: the page's inspection read says in words that there is no car to inspect, and holds its Create.
        await SeededSimulationTests.Until(() => page.RefreshPhysicalInspectionCommand.CanExecute(null) && !page.IsBusy);
        await page.RefreshPhysicalInspectionCommand.ExecuteAsync(null);
        Assert.Equal(("Inspection reports refreshed.", "This train needs actual cars for a Car Inspector report. Locomotive service is separate work.", false),
            (page.PhysicalInspectionMessage, page.PhysicalInspectionReason, page.CreatePhysicalInspectionCommand.CanExecute(null)));
        // A set-out of one car, measured and confirmed, is sent through the page's command and answered in words: the GP9 is
        // held in its block, with no position on a track section to set cars out at, so the answer is refused.
        (page.PhysicalFreightSetoutCount, page.PhysicalFreightSetoutLength, page.PhysicalFreightConfirmed) = ("1", "150", true);
        await SeededSimulationTests.Until(() => page.SetoutPhysicalFreightCommand.CanExecute(null) && !page.IsBusy);
        await page.SetoutPhysicalFreightCommand.ExecuteAsync(null);
        var setout = await (Task<PhysicalFreightResult>)page.SetoutPhysicalFreightCommand.ExecutionTask!;
        Assert.Equal((false, "account_payload_invalid", "The freight answer did not match this train. Refresh the freight before going on."),
            (setout.Success, setout.ErrorMessage, page.PhysicalFreightMessage));
        window.Close();
        await page.DisposeAsync();
    }
}
