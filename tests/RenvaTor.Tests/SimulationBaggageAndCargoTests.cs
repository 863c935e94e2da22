using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The Simulation screen's baggage and mail-and-express work at the Valley Local's origin (Return), through its view model
// as the main menu's Simulation entry opens it, on the seed with its passenger train (the GP9, Coach 501, Baggage 601) in
// an operating session: an engineer job on the Valley Local, taken, and a conductor
// job under it, taken. Each scenario runs in SeededSimulationTests.InSessionAsync, so each step reads first whether a
// faulted session's run already did it (SimulationPassengerJourneyTests goes on from here to Main).
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationBaggageAndCargoTests
{
    [AvaloniaFact]
    public async Task APieceOfBaggageIsCheckedTaggedAndLoadedAtTheOrigin()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, passenger: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var model = (SimulationSessionViewModel)((Control)window.Content!).DataContext!;
        await InSessionAsync(model, true, () => BaggageLoadedAsync(model));
        Assert.Equal("2 checked pieces; 2 loaded; 0 awaiting claim; 0 checks delivered. 0 handling areas open.", model.BaggageSummary);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnExpressConsignmentIsReceivedTaggedAndLoadedAtTheOrigin()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, passenger: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var model = (SimulationSessionViewModel)((Control)window.Content!).DataContext!;
        await InSessionAsync(model, true, () => ExpressLoadedAsync(model));
        Assert.StartsWith("1 consignments; 1 handling units loaded; 0 awaiting destination handoff; 0 handed over. 0 handling areas open.", model.CargoSummary);
        window.Close();
    }

    /// <summary>The crew on duty; the Ramblers planned, reported, accepted and ticketed; two pieces of their baggage checked,
    /// received, tagged and loaded into Baggage 601, its door secured; the group boarded. With <paramref name="hikers"/>, a
    /// second party, the Hikers (7, no ticket or baggage), planned, reported and accepted with them and boarded after them at
    /// the same stop.</summary>
    internal static async Task BaggageLoadedAsync(SimulationSessionViewModel model, bool hikers = false)
    {
        await CrewAsync(model);
        // The Ramblers planned, reported present and accepted, and their ticket issued.
        await Step(model, () => model.PassengerManifestLines.Length == (hikers ? 2 : 1), () =>
        {
            model.PassengerUnit = model.PassengerUnits.Single(unit => unit.Title.Contains("Coach 501"));
            model.PassengerSeats = 40;
            model.AddPassengerCapacityCommand.Execute(null);
            (model.PassengerName, model.PassengerCount) = ("Ramblers", 12);
            (model.PassengerBoardStop, model.PassengerAlightStop) = (model.PassengerStops.First(), model.PassengerStops.Last());
            model.AddPassengerGroupCommand.Execute(null);
            if (!hikers) return;
            (model.PassengerName, model.PassengerCount) = ("Hikers", 7);
            (model.PassengerBoardStop, model.PassengerAlightStop) = (model.PassengerStops.First(), model.PassengerStops.Last());
            model.AddPassengerGroupCommand.Execute(null);
        }, model.SavePassengerPlanCommand);
        await Step(model, () => model.HasStationPassengerWork, () => model.StationPassengerRole = "Station Agent", model.CreateStationPassengerCommand);
        // A faulted session's run may have left the station work accepted: its claim is then over.
        await Step(model, () => model.StationPassengerAssignment == "Station Agent: assigned to you." || model.SelectedStationPassengerWork?.Stage == "accepted",
            () => { }, model.ClaimStationPassengerCommand);
        await Step(model, () => model.StationPassengerReportLines.Any(line => line.Contains("reported present 12")), () =>
        {
            if (hikers)
            {
                model.StationPassengerGroup = model.StationPassengerGroups.Single(group => group.Title.StartsWith("Hikers"));
                (model.StationPassengerCount, model.StationPassengerNotes) = (7, "All present.");
                model.StationPassengerGroup = model.StationPassengerGroups.Single(group => group.Title.StartsWith("Ramblers"));
            }
            (model.StationPassengerCount, model.StationPassengerNotes) = (12, "All present.");
        }, model.SendStationPassengerReportCommand);
        await ReadyAsync(model);
        await Step(model, () => model.StationPassengerReportLines.Any(line => line.Contains("accepted 12")), () => { }, model.AcceptStationPassengerCommand);
        await Step(model, () => model.HasPassengerTicketBook, () => (model.PassengerTicketFare, model.PassengerTicketCurrency, model.PassengerTicketYear,
            model.PassengerTicketBasis) = (2.5m, "USD", 1955, "Coach one-way"), model.CreatePassengerTicketBookCommand);
        await Step(model, () => model.PassengerTicketAssignment == "Ticket Agent book: assigned to you.", () => { }, model.ClaimPassengerTicketBookCommand);
        await Step(model, () => model.PassengerTicketHistory.Any(line => line.StartsWith("Ticket issued")),
            () => model.PassengerTicketGroup = model.PassengerTicketGroups.Single(group => group.Title.StartsWith("Ramblers")), model.IssuePassengerTicketCommand);
        // The issued ticket's acknowledgement reads as saved, not as a response that could not be verified.
        Assert.DoesNotContain("could not be verified", model.PassengerTicketMessage);

        // Before the group boards, two pieces are checked against the ticket, received, tagged (a wrong presented check number cannot tag them)
        // and loaded into Baggage 601, its door secured before the train leaves.
        await Step(model, () => model.HasBaggageWork, () =>
        {
            model.BaggageCapacityUnit = model.BaggageCapacityUnits.Single(unit => unit.Title.Contains("Baggage 601"));
            model.BaggageMaximumPieces = 20;
            model.AddBaggageCapacityCommand.Execute(null);
        }, model.CreateBaggageWorkCommand);
        await Step(model, () => model.BaggageAssignment.StartsWith("Baggage Handler: assigned to you."), () => { }, model.ClaimBaggageWorkCommand);
        await Until(() => model.BaggageTickets.Count == 1 || model.BaggageChecks.Count == 1);
        await Step(model, () => model.BaggageChecks.Count == 1, () => (model.BaggageTicket, model.BaggageCheckNumber, model.BaggagePieces, model.BaggageDescription)
            = (model.BaggageTickets.Single(), "B-17", 2, "Two rucksacks"), model.IssueBaggageCheckCommand);
        model.BaggageCheck = model.BaggageChecks.Single();
        await Step(model, () => !model.BaggageCheckDetail.EndsWith("baggage has not been received."),
            () => model.BaggageEvidence = "Taken in at the window.", model.ReceiveBaggageCommand);
        if (model.BaggageCheckDetail.EndsWith("Received at the origin station; tagging remains."))
        {
            (model.BaggagePresentedCheckNumber, model.BaggageEvidence) = ("B-71", "Tag tied on.");
            Assert.False(model.TagBaggageCommand.CanExecute(null));
        }
        await Step(model, () => !model.BaggageCheckDetail.EndsWith("tagging remains."),
            () => (model.BaggagePresentedCheckNumber, model.BaggageEvidence) = ("B-17", "Tag tied on."), model.TagBaggageCommand);
        model.BaggageUnit = model.BaggageUnits.Single(unit => unit.Title.Contains("Baggage 601"));
        await Step(model, () => model.BaggageUnitStatus.Contains("Handling is open.") || !model.BaggageCheckDetail.EndsWith("loading remains."),
            () => model.BaggageEvidence = "Door open.", model.BeginBaggageHandlingCommand);
        await Step(model, () => !model.BaggageCheckDetail.EndsWith("loading remains."), () => model.BaggageEvidence = "Stowed.", model.LoadBaggageCommand);
        await Step(model, () => model.BaggageUnitStatus.Contains("Handling is closed.") || Arrived(model), () => model.BaggageEvidence = "Door shut.", model.SecureBaggageCommand);

        // The Ramblers board with their baggage loaded, then the Hikers at the same stop.
        foreach (var party in hikers ? new[] { "Ramblers", "Hikers" } : ["Ramblers"])
            await Step(model, () => !model.PassengerManifestLines.Single(line => line.StartsWith(party)).EndsWith(" waiting"),
                () => model.PassengerGroup = model.PassengerGroups.Single(group => group.Title.StartsWith(party)), model.BoardPassengerGroupCommand);
    }

    /// <summary>The crew on duty; an express crate from the origin to Main received, tagged, loaded into Baggage 601 and
    /// its door secured, the conductor ready.</summary>
    internal static async Task ExpressLoadedAsync(SimulationSessionViewModel model)
    {
        await CrewAsync(model);
        // Carrying instructions for one crate from the origin to Main, in Baggage 601; no passenger manifest.
        await Step(model, () => model.HasCargoWork, () =>
        {
            model.CargoCapacityUnit = model.CargoCapacityUnits.Single(unit => unit.Title.Contains("Baggage 601"));
            model.CargoMaximumPieces = 10;
            model.AddCargoCapacityCommand.Execute(null);
            model.CargoKind = "Express";
            model.CargoUnitLabel = "crate";
            (model.CargoReference, model.CargoSender, model.CargoRecipient, model.CargoDescription, model.CargoPieces)
                = ("X-5", "Return Creamery", "Main Street Grocer", "Butter", 1);
            (model.CargoOrigin, model.CargoDestination) = (model.CargoStops.First(), model.CargoStops.Last());
            model.AddCargoConsignmentCommand.Execute(null);
        }, model.CreateCargoWorkCommand);
        await Step(model, () => model.CargoAssignment == "Mail and express Handler: assigned to you.", () => { }, model.ClaimCargoWorkCommand);
        await ReadyAsync(model);
        model.CargoItem = model.CargoItems.Single();
        await Step(model, () => !model.CargoItemDetail.EndsWith("receipt remains."),
            () => (model.CargoHandledPieces, model.CargoEvidence) = (1, "Taken in at the dock."), model.ReceiveCargoCommand);
        if (model.CargoItemDetail.EndsWith("routing tag remains."))
        {
            (model.CargoHandledPieces, model.CargoPresentedReference, model.CargoEvidence) = (1, "X-6", "Tagged.");
            Assert.False(model.TagCargoCommand.CanExecute(null));
        }
        await Step(model, () => !model.CargoItemDetail.EndsWith("routing tag remains."),
            () => (model.CargoHandledPieces, model.CargoPresentedReference, model.CargoEvidence) = (1, "X-5", "Tagged."), model.TagCargoCommand);
        model.CargoUnit = model.CargoUnits.Single(unit => unit.Title.Contains("Baggage 601"));
        await Step(model, () => model.CargoUnitStatus.Contains("handling is open") || !model.CargoItemDetail.EndsWith("loading remains."),
            () => model.CargoEvidence = "Door open.", model.BeginCargoHandlingCommand);
        await Step(model, () => !model.CargoItemDetail.EndsWith("loading remains."),
            () => (model.CargoHandledPieces, model.CargoEvidence) = (1, "Stowed."), model.LoadCargoCommand);
        await Step(model, () => model.CargoUnitStatus.Contains("Begin handling") || Arrived(model), () => model.CargoEvidence = "Door shut.", model.SecureCargoCommand);

    }

    /// <summary>The Valley Local set down on the return loop, its engineer job created and taken, and a conductor job under
    /// it taken, unless a faulted session's run left them so.</summary>
    internal static async Task CrewAsync(SimulationSessionViewModel model)
    {
        var local = model.Trains.Single(train => train.Name == "Valley Local");
        if (local.Observation.EdgeId is null)
        {
            model.SelectedTrain = local;
            model.SelectedEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
            model.PlacementForward = true;
            await model.PlaceTrainCommand.ExecuteAsync(null);
            await Until(() => local.Observation.EdgeId is not null);
        }
        await Step(model, () => model.EngineerJobs.Count > 0, () =>
        {
            model.EngineerTrain = model.ScheduleTrains.Single(train => train.Name == "Valley Local");
            model.EngineerItinerary = model.EngineerItineraries.Single();
            model.EngineerBriefing = "Take the Valley Local from the return loop to the main.";
        }, model.CreateEngineerJobCommand);
        await Until(() => model.ClaimEngineerJobCommand.CanExecute(null) || model.EngineerJobAssignment == "Assigned to you.");
        await Step(model, () => model.EngineerJobAssignment == "Assigned to you.", () => { }, model.ClaimEngineerJobCommand);
        await Until(() => model.CreateConductorCommand.CanExecute(null) || model.HasConductorJob);
        await Step(model, () => model.HasConductorJob, () => { }, model.CreateConductorCommand);
        await Step(model, () => model.ConductorAssignment == "Conductor: assigned to you.", () => { }, model.ClaimConductorCommand);
    }

    /// <summary>The conductor reviews the briefing, confirms the consist and declares ready.</summary>
    internal static async Task ReadyAsync(SimulationSessionViewModel model)
    {
        await Step(model, () => model.SelectedConductorJob?.BriefingReviewed == true || model.SelectedConductorJob?.Stage == "ready", () => { }, model.ReviewConductorBriefingCommand);
        await Step(model, () => model.SelectedConductorJob?.ConsistConfirmed == true || model.SelectedConductorJob?.Stage == "ready", () => { }, model.ConfirmConductorConsistCommand);
        await Step(model, () => model.SelectedConductorJob?.Stage == "ready", () => { }, model.ReadyConductorCommand);
    }

    /// <summary>The Valley Local's engineer job has arrived at its next stop (where a faulted session's run took it): the
    /// origin's work is behind it.</summary>
    private static bool Arrived(SimulationSessionViewModel model) => model.SelectedEngineerJob is { Stage: "arrived" };

    /// <summary>Runs <paramref name="command"/> once it can, after <paramref name="arrange"/> (the screen's inputs), unless
    /// <paramref name="done"/> already reads true, and waits for <paramref name="done"/>.</summary>
    internal static async Task Step(SimulationSessionViewModel model, Func<bool> done, Action arrange, IRelayCommand command)
    {
        if (done()) return;
        arrange();
        await Until(() => command.CanExecute(null) || done());
        if (done()) return;
        Assert.True(command.CanExecute(null), Describe(model));
        if (command is IAsyncRelayCommand run) await run.ExecuteAsync(null); else command.Execute(null);
        await Until(done);
        Assert.True(done(), Describe(model));
    }

    internal static string Describe(SimulationSessionViewModel model) => string.Join(" | ", model.StatusText, model.Message, model.OperationsMessage,
        model.ConductorMessage, model.ConductorStatus, model.EngineerJobStatus, model.EngineerJobReason, model.PassengerMessage, model.PassengerStopStatus,
        model.StationPassengerMessage, model.PassengerTicketMessage, model.BaggageMessage, model.BaggageCheckDetail, model.BaggageUnitStatus,
        model.CargoMessage, model.CargoItemDetail, model.CargoUnitStatus);
}
