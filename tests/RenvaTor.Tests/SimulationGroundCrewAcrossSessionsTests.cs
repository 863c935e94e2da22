/*
 * Drives one ground-crew set-out through two operating sessions on the passenger seed, using
 * view-model commands and the Press helper that clicks expander buttons. The first session block
 * sets up whatever is missing (placement, engineer job, conductor job, saved order, ground work)
 * and then advances the order one stage at a time, each step guarded by the current stage so that
 * a rerun picks up where a faulted run stopped. EndCommand then closes that session. The second
 * block claims the assignments again, reports the workers clear and accepts the report as
 * conductor. Stage() reads the order's stage after each step and Describe() feeds the assertion
 * messages.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The Simulation screen's ground crew order carried from one operating session into the next: the Valley Local's set-out
// of Baggage 601 (the `--passenger` seed) protected, prepared and executed; the session ended; a new session started, the
// work claimed again, the workers reported clear and the conductor's acceptance taken there.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationGroundCrewAcrossSessionsTests
{
    [AvaloniaFact]
    public async Task AGroundCrewOrderExecutedInOneSessionIsClearedAndAcceptedInTheNext()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, passenger: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var view = (Control)window.Content!;
        var model = (SimulationSessionViewModel)view.DataContext!;
        // Joins the model's messages, the ground assignment, order status, reason, allowed ground
        // actions and the order's stage into one line, so a failed assertion shows the screen's
        // state.
        string Describe() => string.Join(" | ", model.Message, model.GroundMessage, model.GroundAssignment, model.GroundOrderStatus, model.GroundReason,
            string.Join(",", model.GroundWork?.AllowedActions ?? []), Stage());
        // Single throws unless the ground work holds exactly one order; the result is null while
        // no ground work is shown.
        string? Stage() => model.GroundWork?.Orders.Single().Stage;
        await InSessionAsync(model, operating: true, async () =>
        {
            var local = model.Trains.Single(train => train.Name == "Valley Local");
            // Placement is skipped when the train already stands on an edge, as it does after an
            // earlier run placed it.
            if (local.Observation.EdgeId is null)
            {
                model.SelectedTrain = local;
                model.SelectedEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
                // No offset is set here; the order's offset below is taken from wherever the train
                // ends up.
                model.PlacementForward = true;
                await model.PlaceTrainCommand.ExecuteAsync(null);
                await Until(() => local.Observation.EdgeId is not null);
            }
            if (model.EngineerJobs.Count == 0)
            {
                model.EngineerTrain = model.ScheduleTrains.Single(train => train.Name == "Valley Local");
                // Single assumes the passenger seed offers exactly one itinerary.
                model.EngineerItinerary = model.EngineerItineraries.Single();
                model.EngineerBriefing = "Take the Valley Local from the return loop to the main.";
                await model.CreateEngineerJobCommand.ExecuteAsync(null);
                await Until(() => model.EngineerJobs.Count > 0);
            }
            // Waits for whichever state the work is in: an unclaimed engineer job, a claimed one
            // without a conductor job, or one with its conductor job already made.
            await Until(() => model.ClaimEngineerJobCommand.CanExecute(null) || model.CreateConductorCommand.CanExecute(null) || model.HasConductorJob);
            if (model.ClaimEngineerJobCommand.CanExecute(null)) await model.ClaimEngineerJobCommand.ExecuteAsync(null);
            await Until(() => model.CreateConductorCommand.CanExecute(null) || model.HasConductorJob);
            // The conductor job taken a while into the session (its first event's tick later than the next session's
            // ticks when the workers report clear there).
            if (model.CreateConductorCommand.CanExecute(null)) { await Task.Delay(8000); await model.CreateConductorCommand.ExecuteAsync(null); }
            await Until(() => model.ClaimConductorCommand.CanExecute(null) || model.ConductorAssignment == "Conductor: assigned to you.");
            if (model.ClaimConductorCommand.CanExecute(null)) await model.ClaimConductorCommand.ExecuteAsync(null);
            await Until(() => model.ConductorAssignment == "Conductor: assigned to you.");
            await Press(view, "Switching orders", "Refresh cars");
            if (model.SelectedConductorJob!.Freight is not { Orders.IsEmpty: false })
            {
                model.ConductorOrderAction = "Set out";
                model.ConductorOrderTailCount = 1;
                model.ConductorOrderEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
                // The 380 mm is the GP9's 180 mm plus Coach 501's 200 mm ahead of the baggage car;
                // a front at 900 mm puts the ordered coupler face at 520 mm.
                model.ConductorOrderOffset = (decimal)local.Observation.OffsetMm - 380;
                model.ConductorOrderInstructions = "Set the baggage car out here.";
                // A draft left by an earlier run is saved as it is, so the order is not added
                // twice.
                if (model.ConductorOrderDrafts.Count == 0) await Press(view, "Switching orders", "Add order");
                await Press(view, "Switching orders", "Save orders");
            }
            if (!model.HasGroundWork)
            {
                // The second session asserts the assignment "Brakeman: assigned to you.", which
                // depends on this role.
                model.GroundRole = "Brakeman";
                await Press(view, "Ground crew", "Enable ground work");
            }
            if (model.CanClaimGroundWork) await Press(view, "Ground crew", "Claim");
            if (model.CanReviewConductorBriefing) await Press(view, "Conductor trip work", "Review briefing");
            if (model.CanConfirmConductorConsist) await Press(view, "Conductor trip work", "Confirm consist");
            if (model.CanReadyConductor) await Press(view, "Conductor trip work", "Ready");
            if (model.CanBeginConductorSwitching) await Press(view, "Switching orders", "Begin work before departure");
            // The Valley Local is made the selected train and its cars refreshed so that Stage()
            // reads the order for this train before the stage checks.
            await Press(view, "Engineer work", "Select this train");
            await Press(view, "Switching orders", "Refresh cars");
            // The 150 mm cut length is the baggage car's length, and protection is taken only
            // while the order waits.
            if (Stage() == "waiting")
            {
                (model.GroundCutLength, model.GroundConfirmed) = (150, true);
                await Press(view, "Ground crew", "Protect");
            }
            if (Stage() == "protected")
            {
                model.GroundEvidence = "Hand brake set on the baggage car; train stopped on the return loop.";
                await Press(view, "Ground crew", "Prepare");
            }
            if (Stage() == "prepared")
            {
                // Execute takes its own confirmation, set again after Prepare.
                model.GroundConfirmed = true;
                await Press(view, "Ground crew", "Execute");
            }
            // The first session has to stop at "performed", leaving the workers-clear report and
            // the acceptance to the next session.
            Assert.True(Stage() == "performed", Describe());
        });
        // The session ends after the Execute (as the real-time guard or the user's End would end it).
        await model.EndCommand.ExecuteAsync(null);
        await InSessionAsync(model, operating: true, async () =>
        {
            // A new session needs the train selected and its cars refreshed again before its
            // orders and assignments are read.
            await Press(view, "Engineer work", "Select this train");
            await Press(view, "Switching orders", "Refresh cars");
            // Assignments are taken again in a new session: the engineer's, the conductor's and the ground crew's.
            await Until(() => model.ClaimEngineerJobCommand.CanExecute(null) || model.ConductorAssignment == "Conductor: assigned to you.");
            if (model.ClaimEngineerJobCommand.CanExecute(null)) await model.ClaimEngineerJobCommand.ExecuteAsync(null);
            await Until(() => model.ClaimConductorCommand.CanExecute(null) || model.ConductorAssignment == "Conductor: assigned to you.");
            if (model.ClaimConductorCommand.CanExecute(null)) await model.ClaimConductorCommand.ExecuteAsync(null);
            // The ground claim follows the engineer's and the conductor's, so ground work is
            // claimed only once both of those are in place.
            if (model.CanClaimGroundWork) await Press(view, "Ground crew", "Claim");
            Assert.True(model.GroundAssignment == "Brakeman: assigned to you.", Describe());
            // An order already reported clear by an earlier run skips straight to acceptance.
            if (Stage() == "performed")
            {
                model.GroundEvidence = "Baggage car secured; all workers clear of the track.";
                Assert.True(model.CanClearGroundOrder, Describe());
                await Press(view, "Ground crew", "Report clear");
                Assert.True(model.GroundMessage == "Workers-clear report saved", Describe());
            }
            if (Stage() == "clear") await Press(view, "Ground crew", "Accept as conductor");
            Assert.True(Stage() == "accepted", Describe());
            // Once the report is accepted, no worker protection stays applied.
            Assert.Equal("No ground-crew worker protection is currently applied.", model.GroundProtectionStatus);
        });
        window.Close();
    }
}
