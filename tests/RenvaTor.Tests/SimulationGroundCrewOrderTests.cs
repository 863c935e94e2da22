using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The Simulation screen's ground crew order, through its expanders' buttons as the main menu's Simulation entry opens the
// screen, in an operating session on the seed with its passenger train (Valley Local: the GP9, Coach 501 and Baggage 601):
// the conductor's set-out of its tail, worked by the ground crew from protection to the conductor's acceptance.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationGroundCrewOrderTests
{
    [AvaloniaFact]
    public async Task AGroundCrewOrderIsProtectedPreparedExecutedClearedAndAccepted()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, passenger: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var view = (Control)window.Content!;
        var model = (SimulationSessionViewModel)view.DataContext!;
        string Describe() => string.Join(" | ", model.Message, model.OperationsMessage, model.ConductorMessage, model.ConductorStatus,
            model.ConductorFreightMessage, model.ConductorFreightStatus, model.GroundMessage, model.GroundAssignment,
            model.GroundOrderStatus, model.GroundReason, model.SelectedConductorJob?.Stage, string.Join(",", model.SelectedConductorJob?.AllowedActions ?? []),
            string.Join(",", model.GroundWork?.AllowedActions ?? []), model.GroundWork?.Orders.FirstOrDefault()?.Stage);
        string? Stage() => model.GroundWork?.Orders.Single().Stage;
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
            // The conductor's order: its tail car (Baggage 601, 150 mm) set out where it stands, before departure, its
            // coupler face 380 mm behind the train's front (the GP9 180 mm, Coach 501 200 mm).
            await Press(view, "Switching orders", "Refresh cars");
            if (model.SelectedConductorJob!.Freight is not { Orders.IsEmpty: false })
            {
                model.ConductorOrderAction = "Set out";
                model.ConductorOrderTailCount = 1;
                model.ConductorOrderEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
                model.ConductorOrderOffset = (decimal)local.Observation.OffsetMm - 380;
                model.ConductorOrderInstructions = "Set the baggage car out here.";
                if (model.ConductorOrderDrafts.Count == 0) await Press(view, "Switching orders", "Add order");
                await Press(view, "Switching orders", "Save orders");
                Assert.Equal("Ordered freight instructions saved locally.", model.ConductorFreightMessage);
            }
            // The ground crew enabled for the saved plan and its assignment taken.
            if (!model.HasGroundWork)
            {
                model.GroundRole = "Brakeman";
                await Press(view, "Ground crew", "Enable ground work");
            }
            if (model.CanClaimGroundWork) await Press(view, "Ground crew", "Claim");
            Assert.Equal("Brakeman: assigned to you.", model.GroundAssignment);
            // The conductor begins the origin work, and the train it is for stands at the order's place.
            // (Its acknowledgements read with the ground crew's assignment standing.)
            if (model.CanReviewConductorBriefing)
            {
                await Press(view, "Conductor trip work", "Review briefing");
                Assert.Equal("Your briefing acknowledgement is saved locally.", model.ConductorMessage);
            }
            if (model.CanConfirmConductorConsist) await Press(view, "Conductor trip work", "Confirm consist");
            if (model.CanReadyConductor) await Press(view, "Conductor trip work", "Ready");
            if (model.CanBeginConductorSwitching)
            {
                await Press(view, "Switching orders", "Begin work before departure");
                Assert.StartsWith("Origin work begun before departure.", model.ConductorFreightMessage);
            }
            await Press(view, "Engineer work", "Select this train");
            await Press(view, "Switching orders", "Refresh cars");
            Assert.Equal("Valley Local", model.SelectedTrain?.Name);

            // Protected: the set-out's measured length checked against the actual cars at the place.
            if (Stage() == "waiting")
            {
                (model.GroundCutLength, model.GroundConfirmed) = (150, true);
                Assert.True(model.CanProtectGroundOrder, Describe());
                await Press(view, "Ground crew", "Protect");
                Assert.Equal("Worker protection applied", model.GroundMessage);
            }
            // Prepared: the setup observed and reported.
            if (Stage() == "protected")
            {
                model.GroundEvidence = "Hand brake set on the baggage car; train stopped on the return loop.";
                Assert.True(model.CanPrepareGroundOrder, Describe());
                await Press(view, "Ground crew", "Prepare");
                Assert.Equal("Setup observation saved", model.GroundMessage);
            }
            // Executed: the baggage car uncoupled where it stands.
            if (Stage() == "prepared")
            {
                model.GroundConfirmed = true;
                Assert.True(model.CanExecuteGroundOrder, Describe());
                await Press(view, "Ground crew", "Execute");
                Assert.Equal("Actual stationary exchange saved", model.GroundMessage);
            }
            // Cleared: the workers reported clear, which lifts the protection.
            if (Stage() == "performed")
            {
                model.GroundEvidence = "Baggage car secured; all workers clear of the track.";
                Assert.True(model.CanClearGroundOrder, Describe());
                await Press(view, "Ground crew", "Report clear");
                Assert.Equal("Workers-clear report saved", model.GroundMessage);
            }
            // Accepted by the conductor.
            if (Stage() == "clear")
            {
                Assert.True(model.CanAcceptGroundOrder, Describe());
                await Press(view, "Ground crew", "Accept as conductor");
                Assert.Equal("Conductor accepted ground report", model.GroundMessage);
            }
            Assert.Equal("accepted", Stage());
            Assert.Equal("1 of 1 instructions accepted by the Conductor; 0 exchanges awaiting workers-clear report; 0 reports awaiting acceptance.", model.GroundSummary);
            Assert.Equal("No ground-crew worker protection is currently applied.", model.GroundProtectionStatus);
        });
        window.Close();
    }
}
