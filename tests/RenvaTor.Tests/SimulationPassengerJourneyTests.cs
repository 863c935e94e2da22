using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;
using static RenvaTor.Tests.SimulationBaggageAndCargoTests;

namespace RenvaTor.Tests;

// The far end of the Valley Local's passenger and mail-and-express work: what SimulationBaggageAndCargoTests loads at the
// origin (Return) is carried to the next stop (Main) under the engineer job, the Dispatch part's route by the main
// giving the run its permission, and taken off there after the engineer's Arrive. Each scenario runs in
// SeededSimulationTests.InSessionAsync, so each step reads first whether a faulted session's run already did it.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationPassengerJourneyTests
{
    [AvaloniaFact]
    public async Task TheRamblersRideToMainAndAlightThereWithTheirBaggageDelivered()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, passenger: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var model = (SimulationSessionViewModel)((Control)window.Content!).DataContext!;
        await InSessionAsync(model, true, async () =>
        {
            await BaggageLoadedAsync(model, hikers: true);
            await DriveToMainAsync(model);

            // The Ramblers and the Hikers, who boarded after them at Return, alight at Main; the Ramblers' two pieces come
            // off Baggage 601 there, the door shut again, and are delivered against the claim check (a wrong number refused).
            foreach (var party in new[] { "Ramblers", "Hikers" })
                await Step(model, () => model.PassengerManifestLines.Single(line => line.StartsWith(party)).EndsWith(" alighted"),
                    () => model.PassengerGroup = model.PassengerGroups.Single(group => group.Title.StartsWith(party)), model.AlightPassengerGroupCommand);
            model.BaggageUnit = model.BaggageUnits.Single(unit => unit.Title.Contains("Baggage 601"));
            model.BaggageCheck = model.BaggageChecks.Single();
            await Step(model, () => model.BaggageUnitStatus.Contains("Handling is open.") || !model.BaggageSummary.Contains("2 loaded"),
                () => model.BaggageEvidence = "Door open at Main.", model.BeginBaggageHandlingCommand);
            await Step(model, () => !model.BaggageSummary.Contains("2 loaded"), () => model.BaggageEvidence = "Set on the platform.", model.UnloadBaggageCommand);
            await Step(model, () => model.BaggageUnitStatus.Contains("Handling is closed."), () => model.BaggageEvidence = "Door shut.", model.SecureBaggageCommand);
            if (model.BaggageSummary.Contains("0 checks delivered"))
            {
                (model.BaggagePresentedCheckNumber, model.BaggageEvidence) = ("B-71", "Claimed at the window.");
                Assert.False(model.DeliverBaggageCommand.CanExecute(null));
            }
            await Step(model, () => model.BaggageSummary.Contains("1 checks delivered"),
                () => (model.BaggagePresentedCheckNumber, model.BaggageEvidence) = ("B-17", "Claimed at the window."), model.DeliverBaggageCommand);
            Assert.Equal("2 checked pieces; 0 loaded; 0 awaiting claim; 1 checks delivered. 0 handling areas open.", model.BaggageSummary);

            // The saved plan, reloaded, reads both groups alighted.
            if (model.ReloadPassengerPlanCommand.CanExecute(null)) model.ReloadPassengerPlanCommand.Execute(null);
            Assert.Equal(2, model.PassengerManifestLines.Length);
            Assert.All(model.PassengerManifestLines, line => Assert.EndsWith("alighted", line));
            Assert.StartsWith("On board: 0 / 40 declared seats. 0 groups waiting (0 passengers); 2 groups alighted", model.PassengerSummary);
        });
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnExpressCrateIsCarriedToMainUnloadedAndHandedOff()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, passenger: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var model = (SimulationSessionViewModel)((Control)window.Content!).DataContext!;
        await InSessionAsync(model, true, async () =>
        {
            await ExpressLoadedAsync(model);
            // The session ends while the Valley Local runs to Main; in the next one its crew takes its work up again.
            await DriveToMainAsync(model, restarted: () => ExpressLoadedAsync(model));

            // At Main the crate comes off Baggage 601, the door shut again, and is handed to its recipient (a wrong
            // recipient refused).
            model.CargoUnit = model.CargoUnits.Single(unit => unit.Title.Contains("Baggage 601"));
            model.CargoItem = model.CargoItems.Single();
            await Step(model, () => model.CargoUnitStatus.Contains("handling is open") || !model.CargoItemDetail.Contains("Loaded in"),
                () => model.CargoEvidence = "Door open at Main.", model.BeginCargoHandlingCommand);
            await Step(model, () => model.CargoSummary.Contains("1 awaiting destination handoff") || model.CargoSummary.Contains("1 handed over"),
                () => (model.CargoHandledPieces, model.CargoEvidence) = (1, "Set on the dock."), model.UnloadCargoCommand);
            await Step(model, () => model.CargoUnitStatus.Contains("Begin handling"), () => model.CargoEvidence = "Door shut.", model.SecureCargoCommand);
            if (model.CargoSummary.Contains("0 handed over"))
            {
                (model.CargoHandledPieces, model.CargoPresentedReference, model.CargoPresentedRecipient, model.CargoEvidence) = (1, "X-5", "Main Street Baker", "Signed for.");
                Assert.False(model.HandoffCargoCommand.CanExecute(null));
            }
            await Step(model, () => model.CargoSummary.Contains("1 handed over"),
                () => (model.CargoHandledPieces, model.CargoPresentedReference, model.CargoPresentedRecipient, model.CargoEvidence) = (1, "X-5", "Main Street Grocer", "Signed for."),
                model.HandoffCargoCommand);
            Assert.StartsWith("1 consignments; 0 handling units loaded; 0 awaiting destination handoff; 1 handed over. 0 handling areas open.", model.CargoSummary);
        });
        window.Close();
    }

    /// <summary>The platform at the origin cleared, the route by the main requested for the Valley Local and its throttle
    /// opened, until the engineer job's stop at Main is reached and Arrive taken, unless a faulted session's run did so. With
    /// <paramref name="restarted"/>, the session is ended once the train runs on the main, and in a new one that work is taken
    /// up before the drive goes on.</summary>
    private static async Task DriveToMainAsync(SimulationSessionViewModel model, Func<Task>? restarted = null)
    {
        if (model.SelectedEngineerJob is { Stage: "arrived" }) return;
        await Step(model, () => model.PassengerClearedStops.Length > 0 || model.PassengerManifestLines.Length == 0, () => { }, model.ClearPassengerPlatformCommand);
        model.SelectEngineerTrainCommand.Execute(null);
        var local = model.SelectedTrain!;
        Assert.Equal("Valley Local", local.Name);
        (model.SelectedRoute, model.RouteTrain) = (model.Routes.Single(route => route.RouteId == Seed("b01")), local);
        if (model.SelectedRoute.Phase == "Idle") await model.RequestRouteCommand.ExecuteAsync(null);
        await Until(() => model.SelectedRoute?.Phase != "Idle");
        (local.RequestedForward, local.RequestedSpeed) = (true, 30);
        await Until(() => model.CanDrive);
        Assert.True(model.CanDrive, Describe(model));
        await model.ApplyThrottleCommand.ExecuteAsync(null);
        if (restarted is not null)
        {
            bool Underway() => model.SelectedEngineerJob is { Stage: "driving" } && model.Trains.Single(train => train.Name == "Valley Local").Observation.EdgeId == Seed("401");
            for (var waited = 0; waited < 6 && !Underway(); waited++) await Until(Underway);
            Assert.True(Underway(), Describe(model));
            for (var tries = 0; tries < 5 && !model.CanStart; tries++)
            {
                await Until(() => model.EndCommand.CanExecute(null));
                await model.EndCommand.ExecuteAsync(null);
                await Until(() => model.CanStart);
            }
            model.OperatingSession = true;
            await model.StartCommand.ExecuteAsync(null);
            await Until(() => model.HasPlacementEdges);
            await restarted();
            await DriveToMainAsync(model);
            return;
        }
        for (var waited = 0; waited < 6 && !model.CanArriveEngineerJob; waited++) await Until(() => model.CanArriveEngineerJob);
        Assert.True(model.CanArriveEngineerJob, $"{local.Observation} {local.HoldText} {model.EngineerDutySummary} {model.EngineerJobReason} | {Describe(model)}");
        await model.ArriveEngineerJobCommand.ExecuteAsync(null);
        await Until(() => model.SelectedEngineerJob is { Stage: "arrived", ArrivalAcknowledged: true });
        Assert.True(model.SelectedEngineerJob is { Stage: "arrived", ArrivalAcknowledged: true }, Describe(model));
    }
}
