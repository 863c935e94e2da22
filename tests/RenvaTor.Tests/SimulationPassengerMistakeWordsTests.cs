/*
 * Two headless tests drive the Simulation screen's view model on the passenger seed up to the
 * point where a baggage check or an express crate has been received at the origin, then present a
 * number that differs from the saved one and check that the Tag command stays disabled and the
 * screen's reason text. All the setup runs inside the InSessionAsync callback, where each Step is
 * given its done condition first, then the screen inputs, then the command, so a replay on a fresh
 * session skips work already saved. The final assertions sit after the callback and run once, on
 * the model as the last run left it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;
using static RenvaTor.Tests.SimulationBaggageAndCargoTests;

namespace RenvaTor.Tests;

// A wrong claim check at the baggage Tag and a wrong reference at the express Tag hold the button, and the Simulation
// screen says why in the words of the backend's mismatch refusal, on the seed with its passenger train in an operating
// session (the Valley Local's crew on duty, as SimulationBaggageAndCargoTests puts it there).
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationPassengerMistakeWordsTests
{
    /// <summary>
    /// The saved check is B-17 for two pieces; once it is received, the presented number B-71 must
    /// keep Tag disabled.
    /// </summary>
    [AvaloniaFact]
    public async Task AWrongClaimCheckAtTagIsRefusedInWords()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, passenger: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var model = (SimulationSessionViewModel)((Control)window.Content!).DataContext!;
        await InSessionAsync(model, true, async () =>
        {
            await CrewAsync(model);
            // The done condition is one manifest line, so on a replay after the plan was saved,
            // neither the capacity nor the group is added again.
            await Step(model, () => model.PassengerManifestLines.Length == 1, () =>
            {
                model.PassengerUnit = model.PassengerUnits.Single(unit => unit.Title.Contains("Coach 501"));
                model.PassengerSeats = 40;
                model.AddPassengerCapacityCommand.Execute(null);
                (model.PassengerName, model.PassengerCount) = ("Ramblers", 12);
                (model.PassengerBoardStop, model.PassengerAlightStop) = (model.PassengerStops.First(), model.PassengerStops.Last());
                model.AddPassengerGroupCommand.Execute(null);
            }, model.SavePassengerPlanCommand);
            await Step(model, () => model.HasStationPassengerWork, () => model.StationPassengerRole = "Station Agent", model.CreateStationPassengerCommand);
            await Step(model, () => model.StationPassengerAssignment == "Station Agent: assigned to you.", () => { }, model.ClaimStationPassengerCommand);
            // Reporting twelve present, the same as the planned twelve, gives a report line that
            // reads "reported present 12".
            await Step(model, () => model.StationPassengerReportLines.Any(line => line.Contains("reported present 12")),
                () => (model.StationPassengerCount, model.StationPassengerNotes) = (12, "All present."), model.SendStationPassengerReportCommand);
            // The conductor is made ready between the report and its acceptance, the same order
            // the other passenger tests keep.
            await ReadyAsync(model);
            await Step(model, () => model.StationPassengerReportLines.Any(line => line.Contains("accepted 12")), () => { }, model.AcceptStationPassengerCommand);
            await Step(model, () => model.HasPassengerTicketBook, () => (model.PassengerTicketFare, model.PassengerTicketCurrency, model.PassengerTicketYear,
                model.PassengerTicketBasis) = (2.5m, "USD", 1955, "Coach one-way"), model.CreatePassengerTicketBookCommand);
            await Step(model, () => model.PassengerTicketAssignment == "Ticket Agent book: assigned to you.", () => { }, model.ClaimPassengerTicketBookCommand);
            await Step(model, () => model.PassengerTicketHistory.Any(line => line.StartsWith("Ticket issued")),
                () => model.PassengerTicketGroup = model.PassengerTicketGroups.Single(), model.IssuePassengerTicketCommand);
            // Capacity on Baggage 601 (20 pieces) is added as input before the baggage work is
            // created.
            await Step(model, () => model.HasBaggageWork, () =>
            {
                model.BaggageCapacityUnit = model.BaggageCapacityUnits.Single(unit => unit.Title.Contains("Baggage 601"));
                model.BaggageMaximumPieces = 20;
                model.AddBaggageCapacityCommand.Execute(null);
            }, model.CreateBaggageWorkCommand);
            await Step(model, () => model.BaggageAssignment.StartsWith("Baggage Handler: assigned to you."), () => { }, model.ClaimBaggageWorkCommand);
            // This waits for either a ticket to check against or a check already issued by an
            // earlier run, so the next Step can either issue the check or find it done.
            await Until(() => model.BaggageTickets.Count == 1 || model.BaggageChecks.Count == 1);
            // Check B-17 for two pieces goes against the only baggage ticket; the test later
            // compares the presented number with this one.
            await Step(model, () => model.BaggageChecks.Count == 1, () => (model.BaggageTicket, model.BaggageCheckNumber, model.BaggagePieces, model.BaggageDescription)
                = (model.BaggageTickets.Single(), "B-17", 2, "Two rucksacks"), model.IssueBaggageCheckCommand);
            model.BaggageCheck = model.BaggageChecks.Single();
            // The step counts as done once the detail no longer ends with the not-received words.
            await Step(model, () => !model.BaggageCheckDetail.EndsWith("baggage has not been received."),
                () => model.BaggageEvidence = "Taken in at the window.", model.ReceiveBaggageCommand);
        });
        // Tagging is the next stage, so a refusal on Tag comes from the presented number and not
        // from the check's stage.
        Assert.EndsWith("Received at the origin station; tagging remains.", model.BaggageCheckDetail);
        (model.BaggagePresentedCheckNumber, model.BaggageEvidence) = ("B-71", "Tag tied on.");
        Assert.False(model.TagBaggageCommand.CanExecute(null));
        Assert.Equal("Select the saved baggage check and enter its exact presented check number when tagging or handing over baggage.", model.BaggageReason);
        window.Close();
    }

    /// <summary>
    /// In the same way, crate X-5 is received at the origin, and then X-6 is presented at Tag.
    /// </summary>
    [AvaloniaFact]
    public async Task AWrongReferenceAtTagIsRefusedInWords()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, passenger: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var model = (SimulationSessionViewModel)((Control)window.Content!).DataContext!;
        await InSessionAsync(model, true, async () =>
        {
            await CrewAsync(model);
            // Ten pieces of cargo capacity on Baggage 601 and one butter crate, X-5 for Main
            // Street Grocer from the first cargo stop to the last, are set up before the work is
            // created.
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
            // The conductor is made ready before the crate is received.
            await ReadyAsync(model);
            model.CargoItem = model.CargoItems.Single();
            // One handled piece matches the consignment's single crate; the step is done once the
            // detail no longer ends with "receipt remains.".
            await Step(model, () => !model.CargoItemDetail.EndsWith("receipt remains."),
                () => (model.CargoHandledPieces, model.CargoEvidence) = (1, "Taken in at the dock."), model.ReceiveCargoCommand);
        });
        Assert.EndsWith("Received at origin; routing tag remains.", model.CargoItemDetail);
        (model.CargoHandledPieces, model.CargoPresentedReference, model.CargoEvidence) = (1, "X-6", "Tagged.");
        Assert.False(model.TagCargoCommand.CanExecute(null));
        // The reason text asks for both the reference and the recipient, although only the
        // reference was entered wrong.
        Assert.Equal("Enter the presented reference and destination recipient exactly as supplied in the saved carrying instructions.", model.CargoReason);
        window.Close();
    }
}
