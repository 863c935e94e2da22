using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The Simulation screen's industry and ground crew, through its expanders' buttons as the main menu's Simulation entry
// opens the screen on the seed with the yard's work (Boxcar 3101), in an operating session.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationIndustryAndGroundCrewTests
{
    [AvaloniaFact]
    public async Task AnIndustryCycleAtTheFeedMillIsStartedAdvancedAndCompleted()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, yard: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var view = (Control)window.Content!;
        var model = (SimulationSessionViewModel)view.DataContext!;
        await InSessionAsync(model, operating: true, async () =>
        {
            // Boxcar 3101 set down on the feed mill's track, and read as cars standing with no engine (it ran as a light
            // engine of its own and was never listed).
            var boxcar = model.Trains.Single(train => train.Name == "Boxcar 3101");
            model.SelectedTrain = boxcar;
            if (boxcar.Observation.EdgeId != Seed("409"))
            {
                model.SelectedEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("409"));
                (model.PlacementOffset, model.PlacementForward) = (400, true);
                await model.PlaceTrainCommand.ExecuteAsync(null);
            }
            model.SelectedTrain = model.Trains.Single(train => train.Name == "GP9 1751");
            await Press(view, "Industry", "Read industry");
            await Press(view, "Industry", "Read standing cars");
            Assert.Equal("1 cars · Feed mill to Mill bumper at 400 mm · Pickup unavailable", Assert.Single(model.FreightCuts).Title);
            Assert.Equal(("Feed mill", "Feed mill to Mill bumper"), (model.IndustrySite!.Name, model.IndustryEdge!.Name));
            if (model.IndustryWorks.Count == 0)
            {
                // A service interval the boxcar does not stand in is refused, and the screen says why.
                (model.IndustryFrom, model.IndustryTo, model.IndustryOperation, model.IndustryCommodity) = (0, 200, "load", "Grain");
                (model.IndustryMinimumCycles, model.IndustryMaximumCycles, model.IndustryInitialConfirmed) = (1, 1, true);
                await Press(view, "Industry", "Start industry service");
                Assert.StartsWith("Industry service could not be accepted.", model.IndustryMessage);
                (model.IndustryTo, model.IndustryInitialConfirmed) = (500, true);
                await Press(view, "Industry", "Start industry service");
                Assert.Equal("Industry service saved.", model.IndustryMessage);
            }
            // One observed cycle makes it ready (a faulted run may have advanced it already).
            if (model.IndustryWorkStatus.Contains("working"))
            {
                Assert.Equal("Feed mill: Load · working. 1 operating cycles remain.", model.IndustryWorkStatus);
                model.IndustryCycleConfirmed = true;
                await Press(view, "Industry", "Advance one cycle");
            }
            Assert.Equal("Feed mill: Load · ready. Ready for explicit completion. These cars remain held until completion or cancellation.", model.IndustryWorkStatus);
            model.IndustryCompleteConfirmed = true;
            await Press(view, "Industry", "Complete");
            Assert.Equal("Feed mill: Load · completed. Completion saved. The resulting load condition is available to the next pickup.", model.IndustryWorkStatus);
            Assert.Equal(["Seed Valley 3101 Boxcar 3101 · Boxcar · Loaded: Grain"], model.IndustrySelectedCarLines);
        });
        window.Close();
    }
}
