using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.ViewModels;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The run page's reads of the train's work and of the cabs, over the seeded layout's physical startup with the GP9 claimed.
public sealed class AccountRunPageReadsTests
{
    [AvaloniaFact]
    public async Task TheRunPageReadsTheCabsWithItsTrainChosen()
    {
        await using var physical = await ClaimedAsync();
        var (page, window) = await ControlledRunPageAsync(physical);
        page.ControlTrain = page.ControlTrains.Single(row => row.TrainId == SeededPhysical.Gp9);
        // The read asks for all the cabs of the startup, whichever train is chosen; the chosen train's is shown.
        // The same words stand before the cabs are read, so a read the page's own refreshes kept from the client is made again.
        for (var attempt = 0; page.PhysicalCabs is null && attempt < 5; attempt++)
            await Read(page, page.RefreshPhysicalCabsCommand, () => page.PhysicalCabAuthorityStatus, "No cab is associated with this train.");
        Assert.NotNull(page.PhysicalCabs);
        // Step 5 names the chosen train's virtual address, its consist row's, before any cab is associated.
        var consist = page.PhysicalCabs.Consists.Single(row => row.TrainId == SeededPhysical.Gp9);
        Assert.Equal($"{consist.TrainName}: select virtual address {consist.VirtualAddress} on your throttle.", page.GuidedVirtualAddress);
        window.Close();
        await page.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task TheRunPageReadsTheTrainWorkOfTheChosenTrainAndSaysSo()
    {
        await using var physical = await ClaimedAsync(boxcar: true);
        var (page, window) = await ControlledRunPageAsync(physical);
        // With no train chosen there is no train whose work to read.
        Assert.False(page.RefreshPhysicalInspectionCommand.CanExecute(null) || page.RefreshPhysicalMechanicCommand.CanExecute(null));
        page.ControlTrain = page.ControlTrains.Single(row => row.TrainId == SeededPhysical.Gp9);
        await Read(page, page.RefreshPhysicalInspectionCommand, () => page.PhysicalInspectionMessage, "Inspection reports refreshed.");
        await Read(page, page.RefreshPhysicalMechanicCommand, () => page.PhysicalMechanicMessage, "Mechanical work refreshed.");
        await Read(page, page.RefreshPhysicalFreightCommand, () => page.PhysicalFreightMessage,
            "Switching work refreshed from the train's actual position.");
        // A work order on the GP9's locomotive, created through the Mechanic panel's command, holds it; read back.
        page.PhysicalMechanicUnit = page.PhysicalMechanicUnits.First();
        page.PhysicalMechanicText = "Brake cylinder leaks off";
        // No work order is offered before a system is chosen.
        Assert.False(page.CreatePhysicalMechanicCommand.CanExecute(null));
        page.PhysicalMechanicSystem = "Air brakes";
        await Read(page, page.CreatePhysicalMechanicCommand, () => page.PhysicalMechanicMessage, "Mechanical work created and saved. Take the work before protecting it.");
        await Read(page, page.RefreshPhysicalMechanicCommand, () => page.PhysicalMechanicMessage, "Mechanical work refreshed.");
        Assert.Equal("corrective · AirBrakes · reported", page.PhysicalMechanicWork?.Title);
        Assert.StartsWith("Last-read unit condition: Held for mechanical work", page.PhysicalMechanicConditionText);
        Assert.True(page.ClaimPhysicalMechanicCommand.CanExecute(null));
        // Stopped by its driver, the GP9 stands at step 1: its boxcar's inspection may be created.
        await SeededSimulationTests.Until(() => page.StopPhysicalTrainCommand.CanExecute(null) && !page.IsBusy);
        await page.StopPhysicalTrainCommand.ExecuteAsync(null);
        await Read(page, page.RefreshPhysicalInspectionCommand, () => page.PhysicalInspectionMessage, "Inspection reports refreshed.");
        Assert.Equal((1, true), (page.ControlTrain?.AppliedSpeedStep, page.CreatePhysicalInspectionCommand.CanExecute(null)));
        // A track work request on the siding, through the Track work panel's command; read back.
        await Read(page, page.RefreshPhysicalTrackWorkCommand, () => page.PhysicalTrackWorkMessage, "Maintenance-of-way refreshed.");
        page.PhysicalTrackWorkRequestText = "Replace ties";
        page.PhysicalTrackWorkConfirmed = true;
        Assert.False(page.RequestPhysicalTrackWorkCommand.CanExecute(null));
        Assert.Equal("Choose one or more named blocks for a new unprotected request.", page.PhysicalTrackWorkLimits);
        page.PhysicalTrackWorkChosenBlocks.Add(page.PhysicalTrackWorkBlocks.Single(row => row.BlockId == SeededPhysical.Siding));
        await Read(page, page.RequestPhysicalTrackWorkCommand, () => page.PhysicalTrackWorkMessage, "Unprotected request saved. This is not permission to work.");
        await Read(page, page.RefreshPhysicalTrackWorkCommand, () => page.PhysicalTrackWorkMessage, "Maintenance-of-way refreshed.");
        var requested = page.PhysicalTrackWorkLedger!.Work.Single();
        Assert.Equal(("Replace ties", "requested", SeededPhysical.Siding), (requested.Description, requested.Status, requested.BlockIds.Single()));
        Assert.StartsWith("Replace ties · requested · ", page.PhysicalTrackWorkSelection?.Title);
        // An operating session is started, the boxcar's inspection taken with its blue flag, and the session ended: the end is
        // answered as saved, and the session line words the end of control as such, not as a request that did not complete.
        // The page's own refresh reads the operations, but the account client may have answered it busy beside the reads
        // above; a start is sent against the operations read, so they are read first, as the screen's Refresh does.
        await Read(page, page.RefreshPhysicalOperationsCommand, () => page.PhysicalOperationsStatusText, "Operations inactive · revision 1");
        await Read(page, page.StartPhysicalFormalCommand, () => page.PhysicalOperationsStatusText, "Operating session active · revision 2");
        await Read(page, page.CreatePhysicalInspectionCommand, () => page.PhysicalInspectionMessage, "Inspection created and saved. Take the work before protecting it.");
        await Read(page, page.ClaimPhysicalInspectionCommand, () => page.PhysicalInspectionMessage, "Inspection assignment saved. Existing blue flags keep their original owner.");
        await Read(page, page.ProtectPhysicalInspectionCommand, () => page.PhysicalInspectionMessage, "Your blue flag is applied and saved. The protected equipment cannot move.");
        await Read(page, page.EndPhysicalOperationsCommand, () => page.PhysicalOperationsMessage, "Operations ended and saved.");
        Assert.Equal("Operating session ended · revision 3: Train control ended with the session.", page.PhysicalOperationsStatusText);
        window.Close();
        await page.DisposeAsync();
    }

    // With the boxcar, the GP9 runs with the yard's free boxcar behind it (its formation saved before the claim).
    private static async Task<SeededPhysical> ClaimedAsync(bool boxcar = false)
    {
        var token = TestContext.Current.CancellationToken;
        var physical = await SeededPhysical.StartAsync(token, yard: boxcar);
        if (boxcar)
        {
            var formation = new PhysicalFormationRequest(physical.Startup, SeededPhysical.Gp9);
            var read = await physical.Client.ReadPhysicalFormationAsync(formation, token);
            var formed = await physical.Client.SavePhysicalFormationAsync(formation with
            {
                Change = new SimulationFormationRequest(read.Formation!.Revision, [SeededPhysical.Boxcar], 300),
            }, token);
            Assert.True(formed.Success, formed.ErrorMessage);
        }
        var gp9 = new PhysicalControlRequest(physical.Startup) { TrainId = SeededPhysical.Gp9 };
        await physical.Client.ReadPhysicalControlAsync(new PhysicalControlRequest(physical.Startup), token);
        Assert.True((await physical.Client.ClaimPhysicalTrainAsync(gp9 with
        {
            BlockId = SeededPhysical.Return, BlockEntryEdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true,
        }, token)).Success);
        return physical;
    }

    private static async Task<(UserAccountViewModel Page, Window Window)> ControlledRunPageAsync(SeededPhysical physical)
    {
        var (page, window) = await PhysicalScreensTests.RunPageAsync(physical.Layout);
        await PhysicalScreensTests.Press(window, page, button => button.Command == page.GuidedNextCommand, () => page.HasPhysicalControl);
        return (page, window);
    }

    // Runs a read once the page lets it until the page says what is expected: the page's own refreshes may hold the
    // account client a moment, and are then read again.
    private static async Task Read(UserAccountViewModel page, IAsyncRelayCommand command, Func<string> shown, string expected)
    {
        var attempt = 0;
        do
        {
            await SeededSimulationTests.Until(() => command.CanExecute(null) && !page.IsBusy);
            await command.ExecuteAsync(null);
        }
        while (shown() != expected && ++attempt < 5);
        Assert.Equal(expected, shown());
    }
}
