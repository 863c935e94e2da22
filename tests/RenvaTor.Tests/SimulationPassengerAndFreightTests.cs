using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The Simulation screen's passenger and freight work (the passenger plan, coach allocation, station report, ticket book,
// baggage, mail and express), through its view model as the main menu's Simulation entry opens it, on the seed with its
// passenger train (Valley Local: the GP9, Coach 501, Baggage 601) in an operating session: an engineer job on the
// Valley Local from Return to Main, taken, and a conductor job under it, taken.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationPassengerAndFreightTests
{
    [AvaloniaFact]
    public async Task APassengerGroupIsPlannedAllocatedToItsCoachAndBoardsAtTheOrigin()
    {
        await using var trip = await Trip.StartAsync(TestContext.Current.CancellationToken);
        var model = trip.Model;
        // A group larger than the declared seats is refused in words, and the plan cannot be saved.
        PlanPassengers(model, seats: 10, count: 12);
        Assert.False(model.SavePassengerPlanCommand.CanExecute(null));
        Assert.StartsWith("Unsaved manifest: include seats and groups", model.PassengerDraftStatus);
        model.ReloadPassengerPlanCommand.Execute(null);
        await trip.DoAsync(() => PlanPassengers(model, seats: 40, count: 12), model.SavePassengerPlanCommand,
            () => model.PassengerManifestLines.Length == 1);
        Assert.Contains("Ramblers · 12 planned passengers", model.PassengerManifestLines[0]);
        Assert.Equal(["Seed Valley 501 Coach 501 · PassengerCar · 40 seats"], model.PassengerSavedCapacity);

        // Briefing reviewed, consist confirmed, ready; the group's twelve in Coach 501: an allocation of eleven cannot
        // be saved, twelve is; the group boards at the origin.
        await trip.ReadyAsync();
        await Until(() => model.CanEditPassengerAllocation);
        Allocate(model, 11);
        Assert.False(model.SavePassengerAllocationCommand.CanExecute(null));
        Assert.StartsWith("Unsaved allocations: 11 / 12 passengers in 1 coaches.", model.PassengerAllocationStatus);
        await trip.DoAsync(() => Allocate(model, 12), model.SavePassengerAllocationCommand,
            () => model.PassengerAllocationStatus.StartsWith("Saved allocations: 12 / 12 passengers in 1 coaches."));
        await trip.DoAsync(model.BoardPassengerGroupCommand, () => model.PassengerSummary.StartsWith("On board: 12 / 40 declared seats."));
    }

    [AvaloniaFact]
    public async Task AStationReportIsSentAndAcceptedBeforeTheGroupBoards()
    {
        await using var trip = await Trip.StartAsync(TestContext.Current.CancellationToken);
        var model = trip.Model;
        await trip.DoAsync(() => PlanPassengers(model, seats: 40, count: 12), model.SavePassengerPlanCommand,
            () => model.PassengerManifestLines.Length == 1);
        await trip.DoAsync(() => model.StationPassengerRole = "Station Agent", model.CreateStationPassengerCommand, () => model.HasStationPassengerWork);
        await trip.DoAsync(model.ClaimStationPassengerCommand, () => model.StationPassengerAssignment == "Station Agent: assigned to you.");
        // Every boarding group needs its attendance before the report can be sent.
        Assert.False(model.SendStationPassengerReportCommand.CanExecute(null));
        await trip.DoAsync(() => (model.StationPassengerCount, model.StationPassengerNotes) = (11, "One stayed home."),
            model.SendStationPassengerReportCommand, () => model.StationPassengerReportLines.Any(line => line.Contains("reported present 11")));
        await trip.ReadyAsync();
        await trip.DoAsync(model.AcceptStationPassengerCommand, () => model.StationPassengerReportLines.Any(line => line.Contains("accepted 11")));
        Assert.Contains("Ramblers · planned 12 · reported present 11 · accepted 11", model.StationPassengerReportLines[0]);
    }

    [AvaloniaFact]
    public async Task ATicketIsIssuedCollectedAndValidatedAndTheBookReconciled()
    {
        await using var trip = await Trip.StartAsync(TestContext.Current.CancellationToken);
        var model = trip.Model;
        await IssueTicketAsync(trip);
        await trip.DoAsync(() => model.PassengerTicketCollectionEvidence = "Cash at the window.", model.CollectPassengerTicketCommand,
            () => model.PassengerTicketHistory.Any(line => line.StartsWith("Scenario collection reported")));
        // A reported total that differs from the sales (USD 30) is refused without a note that explains it.
        model.PassengerTicketReportedTotal = 29m;
        Assert.False(model.ReconcilePassengerTicketBookCommand.CanExecute(null));
        Assert.StartsWith("Draft difference (reported minus sales): USD -1. Explain", model.PassengerTicketDraftDifference);
        await trip.DoAsync(() => model.PassengerTicketReportedTotal = 30m, model.ReconcilePassengerTicketBookCommand,
            () => model.PassengerTicketReconciliation.StartsWith("Reconciled scenario collection: USD 30"));
        await trip.DoAsync(() => model.PassengerGroup = model.PassengerGroups.Single(), model.BoardPassengerGroupCommand,
            () => model.PassengerSummary.StartsWith("On board: 12 / 40 declared seats."));
        await trip.DoAsync(() => model.PassengerTicketGroup = model.PassengerTicketGroups.Single(), model.ValidatePassengerTicketCommand,
            () => model.PassengerTicketHistory.Any(line => line.StartsWith("Ticket validated onboard")));
    }

    /// <summary>The group planned and reported present, the report accepted, a ticket book created and taken, and the
    /// group's ticket issued.</summary>
    private static async Task IssueTicketAsync(Trip trip)
    {
        var model = trip.Model;
        await trip.DoAsync(() => PlanPassengers(model, seats: 40, count: 12), model.SavePassengerPlanCommand,
            () => model.PassengerManifestLines.Length == 1);
        await trip.DoAsync(() => model.StationPassengerRole = "Station Agent", model.CreateStationPassengerCommand, () => model.HasStationPassengerWork);
        await trip.DoAsync(model.ClaimStationPassengerCommand, () => model.StationPassengerAssignment == "Station Agent: assigned to you.");
        await trip.DoAsync(() => (model.StationPassengerCount, model.StationPassengerNotes) = (12, "All present."),
            model.SendStationPassengerReportCommand, () => model.StationPassengerReportLines.Any(line => line.Contains("reported present 12")));
        await trip.ReadyAsync();
        await trip.DoAsync(model.AcceptStationPassengerCommand, () => model.StationPassengerReportLines.Any(line => line.Contains("accepted 12")));
        await trip.DoAsync(() => (model.PassengerTicketFare, model.PassengerTicketCurrency, model.PassengerTicketYear, model.PassengerTicketBasis) = (2.5m, "USD", 1955, "Coach one-way"),
            model.CreatePassengerTicketBookCommand, () => model.HasPassengerTicketBook);
        await trip.DoAsync(model.ClaimPassengerTicketBookCommand, () => model.PassengerTicketAssignment == "Ticket Agent book: assigned to you.");
        await trip.DoAsync(() => model.PassengerTicketGroup = model.PassengerTicketGroups.Single(), model.IssuePassengerTicketCommand,
            () => model.PassengerTicketHistory.Any(line => line.StartsWith("Ticket issued")));
    }

    private static void Allocate(SimulationSessionViewModel model, int count)
    {
        model.PassengerAllocationCoach = model.PassengerAllocationCoaches.Single(coach => coach.Title.Contains("Coach 501"));
        model.PassengerAllocationCount = count;
        model.AddPassengerAllocationCommand.Execute(null);
    }

    private static void PlanPassengers(SimulationSessionViewModel model, int seats, int count)
    {
        model.PassengerUnit = model.PassengerUnits.Single(unit => unit.Title.Contains("Coach 501"));
        model.PassengerSeats = seats;
        model.AddPassengerCapacityCommand.Execute(null);
        model.PassengerName = "Ramblers";
        model.PassengerCount = count;
        model.PassengerBoardStop = model.PassengerStops.First();
        model.PassengerAlightStop = model.PassengerStops.Last();
        model.AddPassengerGroupCommand.Execute(null);
    }

    /// <summary>The Simulation screen on the passenger seed with the Valley Local's engineer job and its conductor job
    /// taken by this operator.</summary>
    private sealed class Trip : IAsyncDisposable
    {
        private readonly SeededLayout seeded;
        private readonly SimulationSessionSurface surface;
        private readonly Window window;
        public SimulationSessionViewModel Model { get; }

        private Trip(SeededLayout seeded, SimulationSessionSurface surface, Window window)
        {
            (this.seeded, this.surface, this.window) = (seeded, surface, window);
            Model = (SimulationSessionViewModel)((Control)window.Content!).DataContext!;
        }

        public static async Task<Trip> StartAsync(CancellationToken token)
        {
            var seeded = await SeededLayout.StartAsync(token, true, passenger: true);
            var simulation = seeded.Connection.Simulation;
            var context = simulation.SimulationContext!;
            var surface = new SimulationSessionSurface(simulation,
                trainPlacement: new NativeTrainPlacementControl(seeded.Connection.Account, new DesktopNativeSelectionScope(simulation), new TrainMovementNavigator()));
            var window = new Window { Content = surface.CreateView() };
            window.Show();
            await surface.ActivateAsync(new DesktopSurfaceActivation(new MainMenuActionRequest(MainMenuAction.OpenSimulation),
                new DesktopScope(context.Revision, context.RuntimeInstanceId, context.LayoutId, context.Account.Revision)), token);
            var trip = new Trip(seeded, surface, window);
            await trip.Model.RefreshCommand.ExecuteAsync(null);
            await Until(() => trip.Model.CanStart);
            await trip.EnsureAsync();
            return trip;
        }

        // A session the engine's real-time guard faulted (its scheduler late on a busy machine) holds: End, and Start
        // again, where the saved state left the train and its jobs.
        private bool Faulted => Model.Session is { Status: not ("running" or "paused" or "ending" or "ended") };

        /// <summary>A running operating session with the Valley Local on the return loop, its engineer job and the
        /// conductor job under it taken by this operator.</summary>
        private async Task EnsureAsync()
        {
            var model = Model;
            for (var attempt = 1; ; attempt++)
            {
                Assert.True(attempt < 12, model.Message + " | " + model.OperationsMessage + " | " + model.ConductorMessage);
                if (model.Session is { Status: "ending" })
                {
                    await model.RefreshCommand.ExecuteAsync(null);
                    await Until(() => model.CanStart);
                }
                if (Faulted)
                {
                    await model.EndCommand.ExecuteAsync(null);
                    await Until(() => model.CanStart);
                }
                if (model.CanStart)
                {
                    model.OperatingSession = true;
                    await model.StartCommand.ExecuteAsync(null);
                    await Until(() => model.HasPlacementEdges || Faulted);
                }
                if (Faulted) continue;
                if (!model.ScheduleTrains.Any(train => train.Name == "Valley Local" && train.Observation.EdgeId is not null))
                {
                    model.SelectedTrain = model.Trains.Single(train => train.Name == "Valley Local");
                    model.SelectedEdge = model.PlacementEdges.Single(edge => edge.EdgeId == Seed("407"));
                    model.PlacementForward = true;
                    await model.PlaceTrainCommand.ExecuteAsync(null);
                    await Until(() => model.ScheduleTrains.Any(train => train.Name == "Valley Local" && train.Observation.EdgeId is not null) || Faulted);
                    if (Faulted) continue;
                }
                if (model.EngineerJobs.Count == 0)
                {
                    model.EngineerTrain = model.ScheduleTrains.Single(train => train.Name == "Valley Local");
                    model.EngineerItinerary = model.EngineerItineraries.Single();
                    model.EngineerBriefing = "Take the Valley Local from the return loop to the main.";
                    await model.CreateEngineerJobCommand.ExecuteAsync(null);
                    await Until(() => model.EngineerJobs.Count > 0 || Faulted);
                }
                await Until(() => model.ClaimEngineerJobCommand.CanExecute(null) || model.CreateConductorCommand.CanExecute(null)
                    || model.ClaimConductorCommand.CanExecute(null) || model.HasConductorJob || Faulted);
                if (model.ClaimEngineerJobCommand.CanExecute(null)) await model.ClaimEngineerJobCommand.ExecuteAsync(null);
                await Until(() => model.CreateConductorCommand.CanExecute(null) || model.HasConductorJob || Faulted);
                if (model.CreateConductorCommand.CanExecute(null)) await model.CreateConductorCommand.ExecuteAsync(null);
                await Until(() => model.ClaimConductorCommand.CanExecute(null) || Mine || Faulted);
                if (model.ClaimConductorCommand.CanExecute(null)) await model.ClaimConductorCommand.ExecuteAsync(null);
                await Until(() => Mine || Faulted);
                // Taken again after a fault, the conductor reviews, confirms and declares ready again.
                foreach (var command in ready ? new[] { model.ReviewConductorBriefingCommand, model.ConfirmConductorConsistCommand, model.ReadyConductorCommand } : [])
                {
                    await Until(() => command.CanExecute(null) || model.SelectedConductorJob?.Stage == "ready" || Faulted);
                    if (command.CanExecute(null)) await command.ExecuteAsync(null);
                }
                if (ready) await Until(() => model.SelectedConductorJob?.Stage == "ready" || Faulted);
                if (Mine && !Faulted && (!ready || model.SelectedConductorJob?.Stage == "ready")) return;
            }
        }

        private bool ready;

        private bool Mine => Model.ConductorAssignment == "Conductor: assigned to you.";

        /// <summary>Runs <paramref name="command"/> once it can, after <paramref name="arrange"/> (the screen's inputs),
        /// until <paramref name="done"/> reads true, again on a session started afresh after a fault, and again after a
        /// moment when it was answered simulation_busy ("… Choose it again."), as those words ask.</summary>
        public async Task DoAsync(Action arrange, IAsyncRelayCommand command, Func<bool> done)
        {
            for (var attempt = 1; ; attempt++)
            {
                await EnsureAsync();
                arrange();
                await Until(() => command.CanExecute(null) || done() || Faulted);
                if (done()) return;
                Assert.True(command.CanExecute(null) || Faulted, Describe());
                var sent = Messages();
                if (!Faulted)
                {
                    // The command puts its waiting words on the screen before its first await: a line that changes from
                    // them to the busy words is this command's answer.
                    var running = command.ExecuteAsync(null);
                    sent = Messages();
                    await running;
                }
                bool Busy() => Messages().Where((line, index) => line != sent[index])
                    .Any(line => line?.EndsWith("so this one was not applied. Choose it again.") == true);
                await Until(() => done() || Faulted || Busy());
                if (done()) return;
                Assert.True((Faulted || Busy()) && attempt < 12, Describe());
                if (Busy()) await Task.Delay(1000);
            }
        }

        public Task DoAsync(IAsyncRelayCommand command, Func<bool> done) => DoAsync(() => { }, command, done);

        private string[] Messages() => [Model.Message, Model.ConductorMessage, Model.ConductorStatus, Model.PassengerMessage,
            Model.PassengerCoachesMessage, Model.StationPassengerMessage, Model.PassengerTicketMessage, Model.BaggageMessage, Model.CargoMessage];

        private string Describe() => string.Join(" | ", Messages());

        /// <summary>The conductor reviews the briefing, confirms the consist and declares ready.</summary>
        public async Task ReadyAsync()
        {
            ready = true;
            await DoAsync(Model.ReviewConductorBriefingCommand, () => Model.SelectedConductorJob?.BriefingReviewed == true);
            await DoAsync(Model.ConfirmConductorConsistCommand, () => Model.SelectedConductorJob?.ConsistConfirmed == true);
            await DoAsync(Model.ReadyConductorCommand, () => Model.SelectedConductorJob?.Stage == "ready");
        }

        public async ValueTask DisposeAsync()
        {
            window.Close();
            await surface.DisposeAsync();
            await seeded.DisposeAsync();
        }
    }

    private static Guid Seed(string id) => Guid.Parse("5eed0000-0000-4000-8000-000000000" + id);
}
