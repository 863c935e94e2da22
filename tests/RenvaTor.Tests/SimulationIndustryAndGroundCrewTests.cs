using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The Simulation screen's industry and ground crew, through its expanders' buttons as the main menu's Simulation entry
// opens the screen, in an operating session: the industry on the seed with the yard's work (Boxcar 3101), the ground
// crew on the seed with its passenger train (Valley Local: the GP9, Coach 501 and Baggage 601), whose tail can be set out.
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
                // The observed cycle's tick clears on the screen with the cycle it was given for.
                Assert.False(view.GetLogicalDescendants().OfType<CheckBox>()
                    .Single(box => Equals(box.Content, "I have observed one operating cycle pass")).IsChecked);
            }
            Assert.Equal("Feed mill: Load · ready. Ready for explicit completion. These cars remain held until completion or cancellation.", model.IndustryWorkStatus);
            model.IndustryCompleteConfirmed = true;
            await Press(view, "Industry", "Complete");
            Assert.Equal("Feed mill: Load · completed. Completion saved. The resulting load condition is available to the next pickup.", model.IndustryWorkStatus);
            Assert.Equal(["Seed Valley 3101 Boxcar 3101 · Boxcar · Loaded: Grain"], model.IndustrySelectedCarLines);
        });
        window.Close();
    }

    [AvaloniaFact]
    public async Task AConductorsSetoutOfTheValleyLocalsTailIsSavedAndItsGroundCrewEnabledAndClaimed()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, passenger: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var view = (Control)window.Content!;
        var model = (SimulationSessionViewModel)view.DataContext!;
        string Describe() => string.Join(" | ", model.Message, model.OperationsMessage, model.ConductorMessage, model.ConductorStatus,
            model.ConductorFreightMessage, model.ConductorOrderDraftStatus, model.ConductorFreightStatus, model.GroundMessage, model.GroundAssignment,
            model.GroundOrderStatus, model.GroundReason, model.SelectedConductorJob?.Stage, string.Join(",", model.SelectedConductorJob?.AllowedActions ?? []));
        await InSessionAsync(model, operating: true, async () =>
        {
            // The Valley Local on the return loop, its engineer job and the conductor job under it taken (a faulted run
            // leaves them for the next).
            var local = model.Trains.Single(train => train.Name == "Valley Local");
            if (local.Observation.EdgeId is null)
            {
                model.SelectedTrain = local;
                model.SelectedEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
                model.PlacementForward = true;
                await model.PlaceTrainCommand.ExecuteAsync(null);
                await Until(() => local.Observation.EdgeId is not null);
            }
            if (model.EngineerJobs.Count == 0)
            {
                model.EngineerTrain = model.ScheduleTrains.Single(train => train.Name == "Valley Local");
                model.EngineerItinerary = model.EngineerItineraries.Single();
                model.EngineerBriefing = "Take the Valley Local from the return loop to the main.";
                await model.CreateEngineerJobCommand.ExecuteAsync(null);
                await Until(() => model.EngineerJobs.Count > 0);
            }
            await Until(() => model.ClaimEngineerJobCommand.CanExecute(null) || model.CreateConductorCommand.CanExecute(null) || model.HasConductorJob);
            if (model.ClaimEngineerJobCommand.CanExecute(null)) await model.ClaimEngineerJobCommand.ExecuteAsync(null);
            await Until(() => model.CreateConductorCommand.CanExecute(null) || model.HasConductorJob);
            if (model.CreateConductorCommand.CanExecute(null)) await model.CreateConductorCommand.ExecuteAsync(null);
            await Until(() => model.ClaimConductorCommand.CanExecute(null) || model.ConductorAssignment == "Conductor: assigned to you.");
            if (model.ClaimConductorCommand.CanExecute(null)) await model.ClaimConductorCommand.ExecuteAsync(null);
            await Until(() => model.ConductorAssignment == "Conductor: assigned to you.");
            // The conductor's order: its tail car (Baggage 601) set out where it stands, before departure.
            await Press(view, "Switching orders", "Refresh cars");
            model.ConductorOrderAction = "Set out";
            model.ConductorOrderTailCount = 1;
            model.ConductorOrderEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
            model.ConductorOrderOffset = (decimal)local.Observation.OffsetMm;
            model.ConductorOrderInstructions = "Set the baggage car out here.";
            if (model.ConductorSavedOrderLines.Length == 0)
            {
                Assert.True(model.AddConductorOrderCommand.CanExecute(null), Describe());
                model.AddConductorOrderCommand.Execute(null);
                await Press(view, "Switching orders", "Save orders");
                Assert.Equal("Ordered freight instructions saved locally.", model.ConductorFreightMessage);
            }
            // The ground crew is enabled for the saved plan and its assignment taken.
            if (!model.HasGroundWork)
            {
                model.GroundRole = "Brakeman";
                await Press(view, "Ground crew", "Enable ground work");
                Assert.True(model.HasGroundWork, Describe());
            }
            if (model.CanClaimGroundWork) await Press(view, "Ground crew", "Claim");
            Assert.Equal("Brakeman: assigned to you.", model.GroundAssignment);
            Assert.Equal("0 of 1 instructions accepted by the Conductor; 0 exchanges awaiting workers-clear report; 0 reports awaiting acceptance.", model.GroundSummary);
        });
        window.Close();
    }
}
