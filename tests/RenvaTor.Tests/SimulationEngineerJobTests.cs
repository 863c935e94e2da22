using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using RenvaTor.Runtime.Contracts;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The engineer job on the Simulation screen, through its view model as the head joins it on the seeded layout with
// the yard's work (a schedule from Return to Main).
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationEngineerJobTests
{
    [AvaloniaFact]
    public async Task AClaimedEngineerJobsTrainIsDrivenToItsStopAndArrives()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, yard: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var model = (SimulationSessionViewModel)((Control)window.Content).DataContext!;
        // A session the engine's real-time guard faults (its first runs of each path, and any run on a loaded machine) is
        // ended and the job done again on a new one.
        await InSessionAsync(model, true, async () =>
        {
            var gp9 = model.Trains.Single(train => train.Name == "GP9 1751");

            // A job a faulted session left behind is cancelled (its crew went off duty with that session), and the GP9
            // set down again under a new one.
            if (Current() is { } left)
            {
                model.SelectedEngineerJob = left;
                await Until(() => Faulted() || model.CanCancelEngineerJob);
                await model.CancelEngineerJobCommand.ExecuteAsync(null);
                await Until(() => Faulted() || model.EngineerJobs.All(job => job.JobId != left.JobId || job.Stage == "cancelled"));
                Assert.False(Faulted(), model.Message);
            }

            // The GP9 is set down on the return loop, where the schedule starts, facing on towards the main.
            model.SelectedTrain = gp9;
            model.SelectedEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
            (model.PlacementOffset, model.PlacementForward) = (400, true);
            await model.PlaceTrainCommand.ExecuteAsync(null);
            Assert.False(Faulted(), model.Message);
            Assert.Equal(Seed("407"), gp9.Observation.EdgeId);

            // The engineer job is prepared on it.
            model.EngineerItinerary = model.EngineerItineraries.Single(row => row.ScheduleId == Seed("c01"));
            model.EngineerTrain = model.ScheduleTrains.Single(train => train.TrainId == gp9.TrainId);
            model.EngineerBriefing = "Take the GP9 from the return loop to the main.";
            await model.CreateEngineerJobCommand.ExecuteAsync(null);
            await Until(() => Faulted() || Current() is not null);
            Assert.True(Current() is not null || Faulted(), model.OperationsMessage + " / " + model.Message);
            Assert.False(Faulted(), model.Message);
            model.SelectedEngineerJob = Current();

            // It is claimed, and its train driven under it: its throttle is taken, and it runs on towards the main, its
            // crew on duty.
            await Until(() => Faulted() || model.CanClaimEngineerJob || model.EngineerJobAssignment == "Assigned to you.");
            if (model.CanClaimEngineerJob) await model.ClaimEngineerJobCommand.ExecuteAsync(null);
            await Until(() => Faulted() || model.EngineerJobAssignment == "Assigned to you.");
            Assert.False(Faulted(), model.Message);
            // The dispatcher's route by the main, from the west signal ahead of it, gives the run its permission.
            model.SelectEngineerTrainCommand.Execute(null);
            Assert.Same(gp9, model.SelectedTrain);
            (model.SelectedRoute, model.RouteTrain) = (model.Routes.Single(route => route.RouteId == Seed("b01")), gp9);
            if (model.SelectedRoute.Phase == "Idle") await model.RequestRouteCommand.ExecuteAsync(null);
            await Until(() => Faulted() || model.SelectedRoute?.Phase != "Idle");
            Assert.False(Faulted(), model.Message);
            (gp9.RequestedForward, gp9.RequestedSpeed) = (true, 30);
            await Until(() => Faulted() || model.CanDrive);
            await model.ApplyThrottleCommand.ExecuteAsync(null);
            // It runs past the west signal, cleared by the route by the main, to the job's stop, where Arrive is offered.
            for (var waited = 0; waited < 6 && !Faulted() && !model.CanArriveEngineerJob; waited++)
                await Until(() => Faulted() || model.CanArriveEngineerJob);
            Assert.False(Faulted(), model.Message);
            var gp = model.SelectedTrain!.Observation;
            Assert.True(model.CanArriveEngineerJob, $"{gp} {model.SelectedTrain.HoldText} {model.EngineerDutySummary} {model.EngineerJobReason} {model.EngineerJobProgress} / {model.Message} / {model.OperationsMessage}");
            Assert.True(gp.OffsetMm > 0 && gp.EdgeId != Seed("407"), gp.ToString());
            Assert.StartsWith("Return to Main: duty Active", model.EngineerDutySummary);
            Assert.Equal("Itinerary stop reached", model.EngineerJobStatus);
            // Arrive is taken, and the job offers its next step.
            await model.ArriveEngineerJobCommand.ExecuteAsync(null);
            await Until(() => model.CanContinueEngineerJob || model.CanCompleteEngineerJob);
            Assert.True(model.CanContinueEngineerJob || model.CanCompleteEngineerJob, model.OperationsMessage);
        });
        window.Close();

        bool Faulted() => model.StatusText != "Operating session running";
        SimulationEngineerJobObservation? Current() => model.EngineerJobs.FirstOrDefault(job => job.Stage is not ("cancelled" or "completed"));
    }
}
