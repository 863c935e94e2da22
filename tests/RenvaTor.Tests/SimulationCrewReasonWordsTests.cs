using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using RenvaTor.Runtime.Contracts;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The engineer's job on the Simulation screen tells in words why its train waits on its conductor, through the view
// model as the head joins it on the seeded layout with the yard's work.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationCrewReasonWordsTests
{
    [AvaloniaFact]
    public async Task AnEngineerJobWaitingOnItsConductorSaysSoInWords()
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

            // The engineer's job reads why it cannot depart yet, as the conductor's part words it.
            await Until(() => model.EngineerJobReason.Length > 0);
            Assert.Equal("Take Conductor work and declare ready before the Engineer departs.", model.EngineerJobReason);
        });
        window.Close();

        SimulationEngineerJobObservation? Current() => model.EngineerJobs.FirstOrDefault(job => job.Stage is not ("cancelled" or "completed"));
    }
}
