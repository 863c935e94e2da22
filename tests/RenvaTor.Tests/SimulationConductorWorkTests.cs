using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using RenvaTor.Runtime.Contracts;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The conductor's job on the Simulation screen, through its view model as the head joins it on the seeded layout with
// the yard's work (the Yard Switcher: the SW1500 with a boxcar, and a schedule from Return to Main).
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationConductorWorkTests
{
    [AvaloniaFact]
    public async Task AConductorJobsOrdersAreSavedAndItsSwitchingBegunAndFinished()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, yard: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var view = (Control)window.Content!;
        var model = (SimulationSessionViewModel)view.DataContext!;
        // A rerun on a new session takes up the job, the conductor's work and the train where a faulted run left them.
        await InSessionAsync(model, true, async () =>
        {
            var train = model.Trains.Single(row => row.Name == "Yard Switcher");
            // The switcher and its boxcar stand on the return loop, where the schedule starts, and an engineer job is
            // prepared on them and claimed.
            if (Current() is null)
            {
                model.SelectedTrain = train;
                model.SelectedEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
                (model.PlacementOffset, model.PlacementForward) = (400, true);
                await model.PlaceTrainCommand.ExecuteAsync(null);
                model.EngineerItinerary = model.EngineerItineraries.Single(row => row.ScheduleId == Seed("c01"));
                model.EngineerTrain = model.ScheduleTrains.Single(row => row.TrainId == train.TrainId);
                model.EngineerBriefing = "Take the switcher from the return loop to the main.";
                await Press(view, "Engineer job preparation", "Create job");
                await Until(() => Current() is not null);
            }
            model.SelectedEngineerJob = Current();
            if (model.CanClaimEngineerJob) await Press(view, "Engineer job preparation", "Claim job");
            await Until(() => model.EngineerJobAssignment == "Assigned to you.");

            // The conductor's job is created under it and claimed.
            if (!model.HasConductorJob) await Press(view, "Conductor trip work", "Create conductor job");
            await Until(() => model.CanClaimConductor || model.CanEditConductorOrders);
            if (model.CanClaimConductor) await Press(view, "Conductor trip work", "Claim");
            Assert.Equal("Conductor: assigned to you.", model.ConductorAssignment);

            // Its orders: before departure, the boxcar is set out where it stands behind the switcher (its coupler face
            // 250 mm along the return loop: the switcher's front at 400, the SW1500 150 mm long).
            await Press(view, "Switching orders", "Refresh cars");
            if (model.SelectedConductorJob!.Freight is not { Orders.IsEmpty: false })
            {
                // (A faulted run may have left the order drafted.)
                if (model.ConductorOrderDrafts.Count == 0)
                {
                    model.ConductorOrderStop = model.ConductorOrderStops.Single(stop => stop.LegIndex == -1);
                    model.ConductorOrderAction = "Set out";
                    model.ConductorOrderTailCount = 1;
                    model.ConductorOrderEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
                    model.ConductorOrderOffset = 250;
                    model.ConductorOrderInstructions = "Leave the boxcar on the return loop.";
                    await Press(view, "Switching orders", "Add order");
                }
                await Press(view, "Switching orders", "Save orders");
                Assert.Equal("Ordered freight instructions saved locally.", model.ConductorFreightMessage);
            }

            // Switching is begun before departure, the boxcar set out, the switcher back at its placement, and
            // switching finished.
            if (model.CanReviewConductorBriefing) await Press(view, "Conductor trip work", "Review briefing");
            if (model.CanConfirmConductorConsist) await Press(view, "Conductor trip work", "Confirm consist");
            if (model.CanReadyConductor) await Press(view, "Conductor trip work", "Ready");
            if (model.CanBeginConductorSwitching) await Press(view, "Switching orders", "Begin work before departure");
            if (model.HasNextConductorOrder)
            {
                await Press(view, "Engineer work", "Select this train");
                (model.ConductorOrderCutLength, model.ConductorOrderConfirmed) = (120, true);
                await Press(view, "Switching orders", "Confirm the move");
            }
            if (model.CanReturnConductorStop) await Press(view, "Switching orders", "Return to origin");
            if (model.CanConfirmConductorConsist) await Press(view, "Conductor trip work", "Confirm consist");
            if (model.CanReadyConductor) await Press(view, "Conductor trip work", "Ready");
            await Press(view, "Switching orders", "Finish switching before departure");
            Assert.StartsWith("Origin switching finished and saved locally.", model.ConductorFreightMessage);
        });
        window.Close();

        SimulationEngineerJobObservation? Current() => model.EngineerJobs.FirstOrDefault(job => job.Stage is not ("cancelled" or "completed"));
    }
}
