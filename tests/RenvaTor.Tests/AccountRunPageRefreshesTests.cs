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
        }
        window.Close();
        await page.DisposeAsync();
    }
}
