using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The engineer job on the Simulation screen, through its view model as the head joins it on the seeded layout with
// the yard's work (a schedule from Return to Main).
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationEngineerJobTests
{
    [AvaloniaFact]
    public async Task AClaimedEngineerJobsTrainIsDrivenUnderTheJob()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, yard: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var model = (SimulationSessionViewModel)((Control)window.Content).DataContext!;
        await model.RefreshCommand.ExecuteAsync(null);
        await Until(() => model.CanStart);
        model.OperatingSession = true;
        // A session the engine's real-time guard faults (its first runs of each path) is ended and started again; the
        // rerun starts from what the faulted one saved: its train where it stood, its job prepared.
        for (var attempt = 1; ; attempt++)
        {
            Assert.True(attempt < 12, model.Message);
            if (attempt > 1)
            {
                await model.RefreshCommand.ExecuteAsync(null);
                await model.EndCommand.ExecuteAsync(null);
                await Until(() => model.CanStart);
            }
            await model.StartCommand.ExecuteAsync(null);
            await Until(() => model.HasPlacementEdges);
            var gp9 = model.Trains.Single(train => train.Name == "GP9 1751");

            // The GP9 is set down on the return loop, where the schedule starts, facing on towards the main.
            if (!model.EngineerJobs.Any(job => job.TrainId == gp9.TrainId))
            {
                model.SelectedTrain = gp9;
                model.SelectedEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
                (model.PlacementOffset, model.PlacementForward) = (400, true);
                await model.PlaceTrainCommand.ExecuteAsync(null);
                if (Faulted()) continue;
                Assert.Equal(Seed("407"), gp9.Observation.EdgeId);

                // The engineer job is prepared on it.
                model.EngineerItinerary = model.EngineerItineraries.Single(row => row.ScheduleId == Seed("c01"));
                model.EngineerTrain = model.ScheduleTrains.Single(train => train.TrainId == gp9.TrainId);
                model.EngineerBriefing = "Take the GP9 from the return loop to the main.";
                await model.CreateEngineerJobCommand.ExecuteAsync(null);
                await Until(() => Faulted() || model.HasSelectedEngineerJob);
                Assert.True(model.HasSelectedEngineerJob || Faulted(), model.OperationsMessage + " / " + model.Message);
                if (Faulted()) continue;
            }

            // It is claimed, and its train driven under it: its throttle is taken, and it runs on towards the main, the
            // job's distance to its stop falling, its crew on duty. (It stops at the west signal: the seed's masts face
            // no way, so each holds Stop while the Return block it leaves is occupied; Arrive is not reached here.)
            if (model.CanClaimEngineerJob) await model.ClaimEngineerJobCommand.ExecuteAsync(null);
            await Until(() => Faulted() || model.EngineerJobAssignment == "Assigned to you.");
            if (Faulted()) continue;
            // The dispatcher's route by the main, from the west signal ahead of it, gives the run its permission.
            model.SelectEngineerTrainCommand.Execute(null);
            Assert.Same(gp9, model.SelectedTrain);
            (model.SelectedRoute, model.RouteTrain) = (model.Routes.Single(route => route.RouteId == Seed("b01")), gp9);
            if (model.SelectedRoute.Phase == "Idle") await model.RequestRouteCommand.ExecuteAsync(null);
            await Until(() => Faulted() || model.SelectedRoute?.Phase != "Idle");
            if (Faulted()) continue;
            var from = gp9.Observation.OffsetMm;
            (gp9.RequestedForward, gp9.RequestedSpeed) = (true, 30);
            await Until(() => Faulted() || model.CanDrive);
            await model.ApplyThrottleCommand.ExecuteAsync(null);
            await Until(() => Faulted() || gp9.Observation.OffsetMm > from + 50);
            if (Faulted()) continue;
            break;
        }
        var gp = model.SelectedTrain!.Observation;
        Assert.True(gp.OffsetMm > 450, $"{gp} {model.Message} {model.SelectedTrain.HoldText} {model.EngineerDutySummary} {model.EngineerJobReason} {model.EngineerJobProgress}");
        Assert.True(model.SelectedEngineerJob!.RemainingDistanceMm < 1050, model.EngineerJobProgress);
        Assert.StartsWith("Return to Main: duty Active", model.EngineerDutySummary);
        Assert.Equal("Engineer-controlled run in progress", model.EngineerJobStatus);
        await model.StopTrainCommand.ExecuteAsync(null);
        window.Close();

        bool Faulted() => model.StatusText != "Operating session running";
    }
}
