using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The hostler's service on the Simulation screen (SimulationSessionView), done through the screen's buttons and
// inputs as the main menu's Simulation entry opens it on the seed with the yard, in an operating session.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationHostlerServiceTests
{
    [AvaloniaFact]
    public async Task TheYardSwitchersPowerIsServicedRecordedEndedAndHandedOff()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, yard: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var (view, model) = ((Control)window.Content!, (SimulationSessionViewModel)((Control)window.Content!).DataContext!);
        await InSessionAsync(model, true, async () =>
        {
            // The Yard Switcher set down facing forward on the mill spur.
            model.SelectedTrain = model.Trains.Single(train => train.Name == "Yard Switcher");
            var spur = model.PlacementEdges.Single(edge => edge.Name == "Feed mill to Mill bumper");
            if (model.SelectedTrain.Observation.EdgeId is null)
            {
                (model.SelectedEdge, model.PlacementForward) = (spur, true);
                await model.PlaceTrainCommand.ExecuteAsync(null);
            }
            Assert.True(model.SelectedTrain.Observation.EdgeId is not null, model.Message);

            // Its makeup loaded: the boxcar it leads is set out, hostler work being for power alone.
            await Press(view, "Formation", "Load saved makeup");
            Assert.True(model.HasFormation, model.FormationMessage + " " + model.Message);
            if (model.FormationCars.Count > 0)
            {
                Assert.Equal("Load the actual train makeup. Hostler work requires locomotives without freight cars.", model.HostlerStatus);
                model.SelectedFormationCar = model.FormationCars.Single();
                await Press(view, "Formation", "Remove from train");
                (model.FormationMeasuredLength, model.FormationLengthConfirmed) = (150, true);
                await Press(view, "Formation", "Save makeup");
                Assert.Equal("Car order and measured train length saved locally.", model.FormationMessage);
                await Press(view, "Formation", "Load saved makeup");
            }
            Assert.Empty(model.FormationCars);

            // The plan: the spur its terminal track, service and ready on it, fuel required.
            model.HostlerEdge = spur;
            await Press(view, "Hostler", "Add track");
            (model.HostlerServiceEdge, model.HostlerReadyEdge) = (spur, spur);
            (model.HostlerServiceFrom, model.HostlerServiceTo, model.HostlerReadyFrom, model.HostlerReadyTo) = (50, 300, 50, 300);
            (model.HostlerFuel, model.HostlerBriefing) = (true, "Fuel the SW1500 at the mill spur.");
            await Press(view, "Hostler", "Create");
            Assert.True(model.HasHostlerJob, model.HostlerMessage + " " + model.HostlerReason + " " + model.Message);
            await Press(view, "Hostler", "Claim");
            Assert.Equal("Hostler: assigned to you.", model.HostlerAssignment);
            await Press(view, "Hostler", "Begin service");
            Assert.StartsWith("Servicing is active.", model.HostlerStatus);

            // Service cannot end before the required fuel is recorded.
            Assert.False(model.EndHostlerServiceCommand.CanExecute(null));
            model.HostlerEvidence = "Tank filled to the three-quarter mark.";
            await Press(view, "Hostler", "Record service");
            Assert.Contains("fuel: Tank filled to the three-quarter mark.", model.HostlerServiceLines.Single());
            await Press(view, "Hostler", "End service");
            await Press(view, "Hostler", "Ready");
            await Press(view, "Hostler", "Hand off");
            Assert.Equal("Power handed off. Hostler assignment closed.", model.HostlerAssignment);
        });
        window.Close();
    }
}
