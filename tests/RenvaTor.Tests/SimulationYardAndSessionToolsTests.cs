using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The Simulation screen's yard and session tools, each done through the buttons and inputs of the screen
// (SimulationSessionView) as the main menu's Simulation entry opens it on the seeded layout.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationYardAndSessionToolsTests
{
    [AvaloniaFact]
    public Task TheYardmastersTargetIsSavedWithACarsDestinationThenClaimedAndItsReadinessRefusedInWords() => OnYardAsync(async (view, model) =>
    {
        // An engineer job on the yard's schedule for the GP9 on the return loop, as its expander prepares it.
        model.EngineerTrain = model.ScheduleTrains.Single(train => train.Name == "GP9 1751");
        model.EngineerItinerary = model.EngineerItineraries.Single();
        model.EngineerBriefing = "Take the GP9 from the return loop to the main.";
        await Press(view, "Engineer job preparation", "Create job");
        await Until(() => model.HasYardmasterJob || model.YardmasterTrip.Contains("Return to Main"));

        // The target: the boxcar, given the trip's stop as its destination, its blocks arranged, the measured length.
        await Press(view, "Yardmaster", "Load car stock");
        await Until(() => model.FormationStock.Count > 0);
        model.YardmasterStock = model.FormationStock.Single(row => row.Title.StartsWith("Seed Valley 3101"));
        await Press(view, "Yardmaster", "Add car");
        model.YardmasterBuild.Enabled = true;
        model.YardmasterBuild.SelectedCar = model.YardmasterBuild.Cars.Single();
        model.YardmasterBuild.SelectedStop = model.YardmasterBuild.Stops.Last();
        await Press(view, "Yardmaster", "Assign destination");
        Assert.Equal(model.YardmasterBuild.Stops.Last().Title, model.YardmasterBuild.Cars.Single().DestinationTitle);
        await Press(view, "Yardmaster", "Arrange blocks");
        (model.YardmasterLength, model.YardmasterConfirmed) = (300, true);
        await Press(view, "Yardmaster", "Save target and create Yardmaster work");
        Assert.StartsWith("Preparation target saved locally.", model.YardmasterMessage);
        Assert.Equal(["1. Seed Valley 1751 GP9 1751 · DieselLocomotive", "2. Seed Valley 3101 Boxcar 3101 · Boxcar"], model.YardmasterTargetLines);

        await Press(view, "Yardmaster", "Claim yardmaster work");
        Assert.Equal("Yardmaster: assigned to you.", model.YardmasterAssignment);
        // The boxcar runs as a train of its own, so the GP9's actual train is not the target: readiness is not offered,
        // and the screen says why.
        Assert.False(model.ReadyYardmasterCommand.CanExecute(null));
        Assert.Equal("The actual car order, fixed power or measured length does not match the saved target. Review the target and prepare the train.",
            model.YardmasterReason);
    });

    [AvaloniaFact]
    public Task AFormationIsEditedAndSavedWithItsNewLengthAndAnEmptyTrainIsRefusedInWords() => OnYardAsync(async (view, model) =>
    {
        model.SelectedTrain = model.Trains.Single(train => train.Name == "Boxcar 3101");

        await Press(view, "Formation", "Load saved makeup");
        Assert.Equal((120m, 1), (model.FormationMeasuredLength, model.FormationCars.Count));
        model.SelectedFormationCar = model.FormationCars.Single();
        Assert.True(model.RemoveFormationCarCommand.CanExecute(null), model.FormationStatus + " " + model.FormationMessage + " " + model.Message);
        await Press(view, "Formation", "Remove from train");
        (model.FormationMeasuredLength, model.FormationLengthConfirmed) = (120, true);
        await Press(view, "Formation", "Save makeup");
        Assert.Equal("A train needs at least one locomotive or car. Add a car before saving its makeup.", model.FormationMessage);

        model.SelectedFormationStock = model.FormationStock.Single(row => row.Title.StartsWith("Seed Valley 3101"));
        await Press(view, "Formation", "Add to train");
        (model.FormationMeasuredLength, model.FormationLengthConfirmed) = (125, true);
        await Press(view, "Formation", "Save makeup");
        Assert.Equal("Car order and measured train length saved locally.", model.FormationMessage);
        await Press(view, "Formation", "Load saved makeup");
        Assert.Equal((125m, 1), (model.FormationMeasuredLength, model.FormationCars.Count));
    });

    [AvaloniaFact]
    public Task TheClockIsSetAndFollowedAndTheTrainsVisibilityIsSetAndRevoked() => OnYardAsync(async (view, model) =>
    {
        // A time not in the form asked for is refused in words, the right one set.
        model.RequestedClockTime = "1955-13-40 25:00:00";
        Assert.False(model.SetClockCommand.CanExecute(null));
        Assert.Equal("Enter a railroad date and time as yyyy-MM-dd HH:mm:ss and a rate from 0 to 60.", model.ClockInputHint);
        (model.RequestedClockTime, model.RequestedClockRatio) = ("1955-06-01 06:00:00", 2);
        await Press(view, "Clock", "Set clock");
        Assert.True((model.ClockTimeText, model.ClockRateText) == ("1955-06-01 06:00:00", "2× railroad time"),
            $"{model.ClockTimeText} {model.ClockRateText}: {model.ClockMessage} {model.Message}");
        await Press(view, "Clock", "Start clock");
        model.RequestedClockTime = "1960-01-01 00:00:00";
        await Press(view, "Clock", "Use observed clock");
        Assert.Equal(model.ClockTimeText, model.RequestedClockTime);

        // The GP9 stands on the return loop: its clear view is set, then withdrawn; none is refused.
        model.SimulatedVisibleDistance = 0;
        Assert.False(model.SetSimulatedVisibilityCommand.CanExecute(null));
        model.SimulatedVisibleDistance = 500;
        await Press(view, "Simulated visibility", "Set visibility");
        Assert.True(model.SimulatedVisibilityText.StartsWith("Simulated clear view remaining: 500 mm."), model.Message);
        await Press(view, "Simulated visibility", "Revoke visibility");
        Assert.StartsWith("Simulated clear view is unknown.", model.SimulatedVisibilityText);
    });

    [AvaloniaFact]
    public Task ADispatcherRequestIsMadeRepliedToAndClosed() => OnYardAsync(async (view, model) =>
    {
        model.EngineerTrain = model.ScheduleTrains.Single(train => train.Name == "GP9 1751");
        model.EngineerItinerary = model.EngineerItineraries.Single();
        model.EngineerBriefing = "Take the GP9 from the return loop to the main.";
        await Press(view, "Engineer job preparation", "Create job");

        await Until(() => model.EngineerJobChoices.Count > 0);
        Assert.True(model.EngineerJobChoices.Count > 0, model.OperationsMessage + " " + model.Message);

        // A request needs the engineer job held by this operator: refused in words until it is claimed.
        model.SelectedEngineerJobChoice = model.EngineerJobChoices.Single();
        model.DispatcherRequestText = "Ready at the return loop; may I have the main?";
        Assert.False(model.RequestDispatcherCommand.CanExecute(null));
        Assert.Equal("Take the selected Engineer job before sending its request.", model.DispatcherRequestAvailability);
        await Press(view, "Engineer job preparation", "Claim job");
        await Press(view, "Dispatcher requests", "Send request");
        Assert.True(model.HasSelectedDispatcherRequest, model.DispatcherDeskMessage);
        model.DispatcherReplyText = "Main is yours once the west turnout is lined.";
        await Press(view, "Dispatcher requests", "Reply");
        await Press(view, "Dispatcher requests", "Close request");

        Assert.Equal(["Request", "Human reply", "Closed"], model.DispatcherTranscript.Select(line => line.Split(" · ")[0]));
        Assert.StartsWith("Closed · Return to Main · GP9 1751", model.SelectedDispatcherRequest!.Title);
    });

    [AvaloniaFact]
    public Task ACarIsInspectedWithADefectThatIsCorrectedAndReinspected() => OnYardAsync(async (view, model) =>
    {
        // The locomotive alone has no car to inspect, which the screen says.
        await Press(view, "Inspection", "Read");
        Assert.False(model.CreateInspectionCommand.CanExecute(null));
        Assert.True(model.InspectionActionReason == "This train needs actual cars for a Car Inspector report. Locomotive service is separate work.",
            model.InspectionActionReason + " " + model.InspectionMessage);

        // The boxcar, a train of its own, set down on the mill spur.
        model.SelectedTrain = model.Trains.Single(train => train.Name == "Boxcar 3101");
        model.SelectedEdge = model.PlacementEdges.Single(edge => edge.Name == "Feed mill to Mill bumper");
        await model.PlaceTrainCommand.ExecuteAsync(null);
        Assert.True(model.SelectedTrain.Observation.EdgeId is not null, model.Message);
        await Press(view, "Inspection", "Read");
        await Press(view, "Inspection", "Create");
        await Press(view, "Inspection", "Claim");
        await Press(view, "Inspection", "Protect (blue flag)");
        model.InspectionCar = model.InspectionCars.Single();
        model.InspectionFocus = "Couplers";
        await Press(view, "Inspection", "Begin car check");
        (model.InspectionOutcome, model.InspectionSeverity) = ("Defect found", model.InspectionSeverityOptions[0]);
        (model.InspectionReport, model.InspectionConfirmed) = ("Knuckle pin missing on the B end.", true);
        await Press(view, "Inspection", "Record observation");
        model.InspectionFinding = model.InspectionFindings.Single();
        (model.InspectionReport, model.InspectionConfirmed) = ("Knuckle pin replaced.", true);
        await Press(view, "Inspection", "Record correction");
        (model.InspectionOutcome, model.InspectionReport, model.InspectionConfirmed) = ("Observed clear", "Coupler closes and locks.", true);
        await Press(view, "Inspection", "Reinspect");
        Assert.Equal("Your reinspection report is saved. Review the remaining findings and departure status.", model.InspectionMessage);
        Assert.Contains("Reinspection clear", model.InspectionHistory.Last());
    });

    /// <summary>The Simulation screen as the main menu opens it on the seed with the yard, the scenario run in an
    /// operating session (again on a new one where the engine's real-time guard faulted it) with the GP9 set down
    /// facing forward on the return loop.</summary>
    private static async Task OnYardAsync(Func<Control, SimulationSessionViewModel, Task> scenario)
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, yard: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var (view, model) = ((Control)window.Content!, (SimulationSessionViewModel)((Control)window.Content!).DataContext!);
        await InSessionAsync(model, true, async () => { await PlaceGp9Async(model); await scenario(view, model); });
        window.Close();
    }

    /// <summary>The GP9 set down facing forward on the return loop.</summary>
    private static async Task PlaceGp9Async(SimulationSessionViewModel model)
    {
        model.SelectedTrain = model.Trains.Single(train => train.Name == "GP9 1751");
        model.SelectedEdge = model.PlacementEdges.Single(edge => edge.Name == "Return to West signal");
        model.PlacementForward = true;
        await model.PlaceTrainCommand.ExecuteAsync(null);
        Assert.True(model.SelectedTrain.Observation.EdgeId is not null, model.Message);
    }
}
