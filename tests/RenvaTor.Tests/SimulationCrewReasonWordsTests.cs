using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using RenvaTor.Runtime.Contracts;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The crew's parts on the Simulation screen tell in words why an engineer's train waits on its conductor, and why a
// conductor's set-out away from its ordered place is refused, through the view model as the head joins it on the
// seeded layout with the yard's work.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationCrewReasonWordsTests
{
    [AvaloniaFact]
    public async Task AnEngineerJobWaitingOnItsConductorAndAMisplacedSetoutAreToldInWords()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, yard: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var view = (Control)window.Content!;
        var model = (SimulationSessionViewModel)view.DataContext!;
        await InSessionAsync(model, true, async () =>
        {
            // The switcher stands on the return loop with an engineer job claimed on it (a faulted run may have left
            // them), and a conductor job is created under that job but not yet taken.
            var train = model.Trains.Single(row => row.Name == "Yard Switcher");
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
            if (!model.HasConductorJob) await Press(view, "Conductor trip work", "Create conductor job");
            await Until(() => model.CanClaimConductor || model.CanEditConductorOrders);

            // While no conductor has taken the work (a new session drops its claim), the engineer's job reads why it
            // cannot depart yet, as the conductor's part words it.
            if (model.CanClaimConductor)
            {
                await Until(() => model.EngineerJobReason.Length > 0);
                Assert.Equal("Take Conductor work and declare ready before the Engineer departs.", model.EngineerJobReason);
                await Press(view, "Conductor trip work", "Claim");
            }

            // The conductor orders the boxcar set out 100 mm short of where it stands behind the switcher (its coupler
            // face at 250 mm), begins the work before departure and confirms the move: it is refused in words.
            await Press(view, "Switching orders", "Refresh cars");
            if (model.SelectedConductorJob!.Freight is not { Orders.IsEmpty: false })
            {
                if (model.ConductorOrderDrafts.Count == 0)
                {
                    model.ConductorOrderStop = model.ConductorOrderStops.Single(stop => stop.LegIndex == -1);
                    model.ConductorOrderAction = "Set out";
                    model.ConductorOrderTailCount = 1;
                    model.ConductorOrderEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
                    model.ConductorOrderOffset = 150;
                    model.ConductorOrderInstructions = "Leave the boxcar on the return loop.";
                    await Press(view, "Switching orders", "Add order");
                }
                await Press(view, "Switching orders", "Save orders");
            }
            if (model.CanReviewConductorBriefing) await Press(view, "Conductor trip work", "Review briefing");
            if (model.CanConfirmConductorConsist) await Press(view, "Conductor trip work", "Confirm consist");
            if (model.CanReadyConductor) await Press(view, "Conductor trip work", "Ready");
            if (model.CanBeginConductorSwitching) await Press(view, "Switching orders", "Begin work before departure");
            await Press(view, "Engineer work", "Select this train");
            (model.ConductorOrderCutLength, model.ConductorOrderConfirmed) = (120, true);
            await Press(view, "Switching orders", "Confirm the move");
            Assert.Equal("The move did not match the saved instruction. Check its car order and exact coupler-face track location before confirming again.",
                model.ConductorFreightMessage);
        });
        window.Close();

        SimulationEngineerJobObservation? Current() => model.EngineerJobs.FirstOrDefault(job => job.Stage is not ("cancelled" or "completed"));
    }
}
