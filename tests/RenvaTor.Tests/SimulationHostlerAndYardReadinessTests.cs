/*
 * Runs two end-to-end scenarios on the Simulation screen of the seed with the yard. One is hostler
 * servicing of the Yard Switcher. The other is yardmaster readiness, which depends on engineer,
 * conductor and inspection work on the same train. Each test starts the seeded layout and shows
 * the screen, then takes the view and its SimulationSessionViewModel from the window. It runs its
 * steps inside an operating session through InSessionAsync, pressing buttons by expander header
 * and label. Most setup steps check state first (an edge already set, a job already present, a
 * Can... flag) and skip work that is already done.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The hostler's service and the yardmaster's readiness on the Simulation screen (SimulationSessionView), each done
// through the screen's buttons and inputs as the main menu's Simulation entry opens it on the seed with the yard (the
// Yard Switcher: the SW1500 leading Boxcar 3102), in an operating session.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationHostlerAndYardReadinessTests
{
    [AvaloniaFact]
    public async Task TheYardSwitchersPowerIsServicedRecordedEndedAndHandedOff()
    {
        var token = TestContext.Current.CancellationToken;
        // The two booleans ask for the seed with the yard. Because this is an `await using`
        // declaration, the layout is disposed when the test ends, after the surface declared below
        // it, since such declarations unwind in reverse order.
        await using var seeded = await SeededLayout.StartAsync(token, true, yard: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        // The view is the window's content and the model is that view's DataContext. Both casts
        // throw if the screen was shown with anything else.
        var (view, model) = ((Control)window.Content!, (SimulationSessionViewModel)((Control)window.Content!).DataContext!);
        await InSessionAsync(model, true, async () =>
        {
            // The Yard Switcher set down facing forward on the mill spur.
            model.SelectedTrain = model.Trains.Single(train => train.Name == "Yard Switcher");
            var spur = model.PlacementEdges.Single(edge => edge.Name == "Feed mill to Mill bumper");
            // The switcher is placed only while it has no edge, so a train that is already set
            // down keeps its position. The assert below covers both branches and reports
            // model.Message on failure.
            if (model.SelectedTrain.Observation.EdgeId is null)
            {
                (model.SelectedEdge, model.PlacementForward) = (spur, true);
                await model.PlaceTrainCommand.ExecuteAsync(null);
            }
            Assert.True(model.SelectedTrain.Observation.EdgeId is not null, model.Message);

            // Its makeup loaded: the boxcar it leads is set out, hostler work being for power alone.
            await Press(view, "Formation", "Load saved makeup");
            Assert.True(model.HasFormation, model.FormationMessage + " " + model.Message);
            // A makeup with cars makes the hostler status refuse the work. The single car is
            // removed and a measured length of 150 is confirmed, then the makeup is saved and
            // loaded again so that FormationCars ends up empty. Single() here requires exactly one
            // car.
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
            // The spur must first be added as a terminal track. The service and ready limits that
            // follow both use it, from 50 to 300.
            await Press(view, "Hostler", "Add track");
            (model.HostlerServiceEdge, model.HostlerReadyEdge) = (spur, spur);
            (model.HostlerServiceFrom, model.HostlerServiceTo, model.HostlerReadyFrom, model.HostlerReadyTo) = (50, 300, 50, 300);
            (model.HostlerFuel, model.HostlerBriefing) = (true, "Fuel the SW1500 at the mill spur.");
            await Press(view, "Hostler", "Create");
            // The failure text joins the hostler message, the hostler reason and the general
            // message, so a refused Create shows why.
            Assert.True(model.HasHostlerJob, model.HostlerMessage + " " + model.HostlerReason + " " + model.Message);
            await Press(view, "Hostler", "Claim");
            Assert.Equal("Hostler: assigned to you.", model.HostlerAssignment);
            await Press(view, "Hostler", "Begin service");
            Assert.StartsWith("Servicing is active.", model.HostlerStatus);

            // Service cannot end before the required fuel is recorded.
            Assert.False(model.EndHostlerServiceCommand.CanExecute(null));
            // This evidence is what Record service stores. The check below expects the only
            // service line to contain "fuel: " followed by this text, which is what lets End
            // service become available.
            model.HostlerEvidence = "Tank filled to the three-quarter mark.";
            await Press(view, "Hostler", "Record service");
            Assert.Contains("fuel: Tank filled to the three-quarter mark.", model.HostlerServiceLines.Single());
            // End service, Ready and Hand off must come in this order. The closing assignment text
            // is checked only after the last of them.
            await Press(view, "Hostler", "End service");
            await Press(view, "Hostler", "Ready");
            await Press(view, "Hostler", "Hand off");
            Assert.Equal("Power handed off. Hostler assignment closed.", model.HostlerAssignment);
        });
        // The window is closed after the session body has finished.
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheYardSwitchersTargetIsBlockedByDestinationClaimedMadeReadyAndAccepted()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, yard: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var (view, model) = ((Control)window.Content!, (SimulationSessionViewModel)((Control)window.Content!).DataContext!);
        // A rerun on a new session takes up the jobs and the train where a faulted run left them.
        await InSessionAsync(model, true, async () =>
        {
            // The switcher on the return loop, where the yard's schedule starts, and an engineer job on it, claimed.
            var train = model.SelectedTrain = model.Trains.Single(row => row.Name == "Yard Switcher");
            // The switcher is placed 400 from the start of the return loop's edge, facing forward,
            // but only if it is not already standing somewhere.
            if (train.Observation.EdgeId is null)
            {
                model.SelectedEdge = model.PlacementEdges.Single(edge => edge.Name == "Return to West signal");
                (model.PlacementOffset, model.PlacementForward) = (400, true);
                await model.PlaceTrainCommand.ExecuteAsync(null);
            }
            // An engineer job is created only when none exists for this train. Single() requires
            // the layout to offer exactly one itinerary.
            if (model.EngineerJobs.All(job => job.TrainId != train.TrainId))
            {
                model.EngineerItinerary = model.EngineerItineraries.Single();
                model.EngineerTrain = model.ScheduleTrains.Single(row => row.TrainId == train.TrainId);
                model.EngineerBriefing = "Take the switcher from the return loop to the main.";
                await Press(view, "Engineer job preparation", "Create job");
            }
            // The test waits for the job of this train to appear before selecting it, because
            // Single would throw on an empty match.
            await Until(() => model.EngineerJobs.Any(job => job.TrainId == train.TrainId));
            model.SelectedEngineerJob = model.EngineerJobs.Single(job => job.TrainId == train.TrainId);
            // Claim is pressed only when it is offered, so a job already claimed is left as it is.
            if (model.CanClaimEngineerJob) await Press(view, "Engineer job preparation", "Claim job");

            // The target: the train's makeup, its boxcar given the trip's last stop, saved and claimed.
            if (!model.HasYardmasterJob)
            {
                await Press(view, "Yardmaster", "Load car stock");
                await Press(view, "Yardmaster", "Use train makeup");
                // The build has to be enabled before its car and stop are set. The single car is
                // sent to the last stop, blocks are arranged, and a length of 270 is confirmed
                // before the target is saved.
                model.YardmasterBuild.Enabled = true;
                (model.YardmasterBuild.SelectedCar, model.YardmasterBuild.SelectedStop) = (model.YardmasterBuild.Cars.Single(), model.YardmasterBuild.Stops.Last());
                await Press(view, "Yardmaster", "Assign destination");
                await Press(view, "Yardmaster", "Arrange blocks");
                (model.YardmasterLength, model.YardmasterConfirmed) = (270, true);
                await Press(view, "Yardmaster", "Save target and create Yardmaster work");
            }
            if (model.CanClaimYardmaster) await Press(view, "Yardmaster", "Claim yardmaster work");
            // This is checked whether the work was just created and claimed or was found already
            // assigned.
            Assert.Equal("Yardmaster: assigned to you.", model.YardmasterAssignment);

            // The block asks for the conductor's road set-out of the boxcar at that stop.
            if (!model.HasConductorJob) await Press(view, "Conductor trip work", "Create conductor job");
            // The wait ends when either the job can be claimed or its orders can be edited, since
            // both are valid starting points for the steps below.
            await Until(() => model.CanClaimConductor || model.CanEditConductorOrders);
            if (model.CanClaimConductor) await Press(view, "Conductor trip work", "Claim");
            await Press(view, "Switching orders", "Refresh cars");
            // The negated pattern is true when Freight is null, when Orders is null, or when the
            // orders are empty. Saved orders therefore skip this block.
            if (model.SelectedConductorJob!.Freight is not { Orders.IsEmpty: false })
            {
                // A draft is added only when none is pending. Its stop is the one whose leg index
                // matches the yardmaster's last stop, so the set-out happens where the boxcar was
                // sent.
                if (model.ConductorOrderDrafts.Count == 0)
                {
                    // Single() throws unless exactly one order stop has that leg index.
                    model.ConductorOrderStop = model.ConductorOrderStops.Single(stop => stop.LegIndex == model.YardmasterBuild.Stops.Last().LegIndex);
                    (model.ConductorOrderAction, model.ConductorOrderTailCount) = ("Set out", 1);
                    (model.ConductorOrderEdge, model.ConductorOrderOffset) = (model.PlacementEdges.Single(edge => edge.Name == "West turnout to Main"), 300);
                    model.ConductorOrderInstructions = "Leave the boxcar on the main.";
                    await Press(view, "Switching orders", "Add order");
                }
                await Press(view, "Switching orders", "Save orders");
            }
            // Readiness waits on the conductor's review, which the screen says in words.
            if (model.CanReviewConductorBriefing)
            {
                // While the briefing still awaits review, Declare ready stays disabled and the
                // reason below explains this in words.
                Assert.False(model.ReadyYardmasterCommand.CanExecute(null));
                Assert.Equal("Acknowledge the briefing and declared consist for your current assignment before declaring ready.", model.YardmasterReason);
                await Press(view, "Conductor trip work", "Review briefing");
            }
            // Consist confirmation and conductor Ready are pressed only when offered, and they
            // follow the review in that order.
            if (model.CanConfirmConductorConsist) await Press(view, "Conductor trip work", "Confirm consist");
            if (model.CanReadyConductor) await Press(view, "Conductor trip work", "Ready");

            // And on a completed car inspection of the train.
            if (!model.CanReadyYardmaster)
            {
                // Read loads the inspection state. Create, Claim and Protect then run only if
                // offered, so an inspection already part done is continued.
                await Press(view, "Inspection", "Read");
                if (model.CanCreateInspection) await Press(view, "Inspection", "Create");
                if (model.CanClaimInspection) await Press(view, "Inspection", "Claim");
                if (model.CanProtectInspection) await Press(view, "Inspection", "Protect (blue flag)");
                (model.InspectionCar, model.InspectionFocus) = (model.InspectionCars.Single(), "Full");
                await Press(view, "Inspection", "Begin car check");
                (model.InspectionOutcome, model.InspectionReport, model.InspectionConfirmed) = ("Observed clear", "Brakes, wheels and couplers sound.", true);
                await Press(view, "Inspection", "Record observation");
                // The blue flag is removed after the observation is recorded and before the final
                // report is confirmed and completed.
                await Press(view, "Inspection", "Remove blue flag");
                (model.InspectionReport, model.InspectionConfirmed) = ("Car inspected clear for departure.", true);
                await Press(view, "Inspection", "Complete");
            }
            // Declaring ready and accepting the handoff are checked by the leading words of the
            // yardmaster status after each press.
            await Press(view, "Yardmaster", "Declare ready");
            Assert.StartsWith("Ready for the assigned Engineer to accept.", model.YardmasterStatus);
            await Press(view, "Yardmaster", "Accept handoff");
            Assert.StartsWith("Road crew accepted this preparation.", model.YardmasterStatus);
        });
        // The window is closed once the session body has returned.
        window.Close();
    }
}
