/*
 * Presents the selected passenger ticket book as display text and commands, and holds the
 * passenger plan editing and boarding state for the selected conductor job. NotifyPassengerTickets
 * works out the current session, conductor and station scope. It clears the ticket drafts when
 * that scope changes, rebuilds the group choices, then raises change events for every ticket
 * property and refreshes each ticket command. All seven ticket commands funnel into
 * PassengerTicketsAsync with an action name. InitializePassengerTickets must run before
 * NotifyPassengerTickets, because the command loop calls every command property. The plan setters
 * call NotifyPassenger; the selection setters drop writes while it is running.
 */
namespace NorraTia.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using global::RenvaTor.Runtime.Contracts;
using System;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
    {

        /// <summary>
        /// Empty when no book is selected. Once a reconciliation exists, the book's Difference is
        /// read as present and shown next to the reported and calculated totals. The note is
        /// appended only when it is not empty.
        /// </summary>
        public string PassengerTicketReconciliation =>
            SelectedPassengerTicketBook is { } book
                ? book.Reconciliation is { } reconciliation
                    ? "Reconciled scenario collection: " + TicketMoney(reconciliation.ReportedTotal, book.Tariff.Currency)
                      + "; calculated sales " + TicketMoney(book.SalesTotal, book.Tariff.Currency)
                      + "; difference (reported minus sales) " + TicketMoney(book.Difference!.Value, book.Tariff.Currency)
                      + "." + (reconciliation.Note.Length == 0 ? "" : " " + reconciliation.Note)
                    : "Reconciliation is awaiting an independent reported collection total. All eligible groups must have tickets and collection reports."
                : "";

        /// <summary>
        /// Uses the operator's typed total, never the calculated sales. For example, reported 120
        /// against sales 125.5 gives a difference of -5.5, shown after the tariff currency code.
        /// </summary>
        public string PassengerTicketDraftDifference =>
            SelectedPassengerTicketBook is { } book && PassengerTicketReportedTotal is { } reported
                ? "Draft difference (reported minus sales): " + TicketMoney(reported - book.SalesTotal, book.Tariff.Currency)
                  + ". Explain any difference before reconciling."
                : "Enter the collection total independently. It is not filled from calculated sales.";

        public string PassengerTicketReason => ExplainPassengerTickets(SelectedPassengerTicketBook?.Reason);
        /// <summary>
        /// Builds one line per book event, in the book's order. An event counts as "You" only when
        /// its operator matches the signed-in account; with no Context the ids never match, so it
        /// reads "Another operator". Ticket and reconciliation details are appended only when the
        /// event carries them, and optional parts such as evidence, validation and note are added
        /// only when present.
        /// </summary>
        public string[] PassengerTicketHistory => SelectedPassengerTicketBook is { } book
            ? book.Events.Select(entry =>
                TicketActionTitle(entry.Kind) + " · " +
                (entry.OperatorId == Context?.Account.UserId ? "You" : "Another operator") + " · " +
                (entry.SessionId == session?.SessionId ? "Current session" : "Earlier session") +
                (entry.Ticket is null ? "" : ": " + TicketGroupName(entry.Ticket.GroupId) + " · " + entry.Ticket.Count + " passengers · " + TicketMoney(entry.Ticket.TotalFare, book.Tariff.Currency) + (entry.Ticket.CollectionEvidence is null ? "" : " · " + entry.Ticket.CollectionEvidence) + (entry.Ticket.Validated ? " · validated onboard" : "")) +
                (entry.Reconciliation is null ? "" : ": reported " + TicketMoney(entry.Reconciliation.ReportedTotal, book.Tariff.Currency) + (entry.Reconciliation.Note.Length == 0 ? "" : " · " + entry.Reconciliation.Note)))
              .ToArray()
            : Array.Empty<string>();
        /// <summary>
        /// Falls back to a fixed label when there is no passenger work or the group id is no longer
        /// in it, so history lines still render for those groups.
        /// </summary>
        private string TicketGroupName(Guid id)
            => PassengerWork?.Groups.FirstOrDefault(row => row.Group.GroupId == id)?.Group.Name ?? "Retained passenger group";
        /// <summary>
        /// Uses the invariant culture with at most four decimals and drops trailing zeros: 12.50
        /// becomes "12.5" and 3 becomes "3", whatever the user's locale.
        /// </summary>
        private static string TicketMoney(decimal amount, string currency)
            => currency + " " + amount.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Each ticket command is assigned in InitializePassengerTickets and stays null until that
        /// runs.
        /// </summary>
        public AsyncRelayCommand CreatePassengerTicketBookCommand { get; private set; } = null!;
        public AsyncRelayCommand ClaimPassengerTicketBookCommand { get; private set; } = null!;
        public AsyncRelayCommand IssuePassengerTicketCommand { get; private set; } = null!;
        public AsyncRelayCommand CollectPassengerTicketCommand { get; private set; } = null!;
        public AsyncRelayCommand ValidatePassengerTicketCommand { get; private set; } = null!;
        public AsyncRelayCommand ReconcilePassengerTicketBookCommand { get; private set; } = null!;
        public AsyncRelayCommand ReleasePassengerTicketBookCommand { get; private set; } = null!;
        private void InitializePassengerTickets()
        {
            // CanExecute reads the matching Can… property. The commands only re-query it when
            // NotifyPassengerTickets calls NotifyCanExecuteChanged.
            CreatePassengerTicketBookCommand = new AsyncRelayCommand(() => PassengerTicketsAsync("create-ticket-book"), () => CanCreatePassengerTicketBook);
            ClaimPassengerTicketBookCommand = new AsyncRelayCommand(() => PassengerTicketsAsync("claim-ticket-book"), () => CanClaimPassengerTicketBook);
            IssuePassengerTicketCommand = new AsyncRelayCommand(() => PassengerTicketsAsync("issue-passenger-ticket"), () => CanIssuePassengerTicket);
            CollectPassengerTicketCommand = new AsyncRelayCommand(() => PassengerTicketsAsync("report-ticket-collection"), () => CanCollectPassengerTicket);
            ValidatePassengerTicketCommand = new AsyncRelayCommand(() => PassengerTicketsAsync("validate-passenger-ticket"), () => CanValidatePassengerTicket);
            ReconcilePassengerTicketBookCommand = new AsyncRelayCommand(() => PassengerTicketsAsync("reconcile-ticket-book"), () => CanReconcilePassengerTicketBook);
            ReleasePassengerTicketBookCommand = new AsyncRelayCommand(() => PassengerTicketsAsync("release-ticket-book"), () => CanReleasePassengerTicketBook);
        }
        private void NotifyPassengerTickets()
        {
            // Stops re-entry, since property-change handlers raised below may lead back into this
            // method.
            if (notifyingPassengerTickets)
            {
                return;
            }
            notifyingPassengerTickets = true;
            try
            {
                (Guid SessionId, Guid ConductorId, Guid StationId)? scope = ScopeCurrent && session is not null && SelectedConductorJob is { } conductor
                    && SelectedStationPassengerWork is { } station
                    ? (session.SessionId, conductor.ConductorJobId, station.StationJobId)
                    : null;
                // The scope is null unless ScopeCurrent holds and a session, conductor job and
                // station work are all present. Any change, including to or from null, discards
                // every draft value, so a fare or collection total typed for one station never
                // carries over to another.
                if (scope != passengerTicketScope)
                {
                    passengerTicketScope = scope;
                    // Assigns the backing fields directly so no setter logic or change event fires
                    // mid-reset; the loop below announces everything at once.
                    passengerTicketFare = null; passengerTicketYear = null; passengerTicketCurrency = "";
                    passengerTicketBasis = ""; passengerTicketReportedTotal = null;
                    passengerTicketReconciliationNote = ""; passengerTicketGroup = null;
                    passengerTicketCollectionDrafts.Clear(); passengerTicketMessage = "";
                }
                // Keeps the selected group by id across the rebuild. If it is gone, the first
                // choice is taken, or null when no group is eligible.
                var selected = passengerTicketGroup?.Id;
                Replace(PassengerTicketGroups, PassengerTicketEligibleGroups.Select(row => new SimulationInspectionChoice(row.Group.GroupId, row.Group.Name + " · " + EffectivePassengerCount(row) + " passengers")).ToArray());
                passengerTicketGroup = PassengerTicketGroups.FirstOrDefault(row => row.Id == selected) ?? PassengerTicketGroups.FirstOrDefault();
                // Raises change events for every ticket-facing property, because any of them can
                // depend on the scope, the selected book or the drafts just changed.
                foreach (var name in new[] {
                    nameof(PassengerTicketGroup), nameof(PassengerTicketFare), nameof(PassengerTicketYear), nameof(PassengerTicketCurrency),
                    nameof(PassengerTicketBasis), nameof(PassengerTicketReportedTotal), nameof(PassengerTicketReconciliationNote), nameof(PassengerTicketCollectionEvidence),
                    nameof(SelectedPassengerTicketBook), nameof(HasPassengerTicketBook), nameof(CanCreatePassengerTicketBook),
                    nameof(CanClaimPassengerTicketBook), nameof(CanReleasePassengerTicketBook), nameof(CanIssuePassengerTicket), nameof(CanCollectPassengerTicket),
                    nameof(CanValidatePassengerTicket), nameof(CanReconcilePassengerTicketBook), nameof(PassengerTicketMessage), nameof(PassengerTicketAssignment), nameof(PassengerTicketTariff),
                    nameof(PassengerTicketSummary), nameof(PassengerTicketGroupDetail), nameof(PassengerTicketCollectionFact), nameof(PassengerTicketValidationHint),
                    nameof(PassengerTicketReconciliation), nameof(PassengerTicketDraftDifference), nameof(PassengerTicketReason), nameof(PassengerTicketHistory) })
                    OnPropertyChanged(name);
                // Runs after the property events so each command re-reads the updated Can… values.
                foreach (var command in new[] { CreatePassengerTicketBookCommand, ClaimPassengerTicketBookCommand,
                    IssuePassengerTicketCommand, CollectPassengerTicketCommand, ValidatePassengerTicketCommand,
                    ReconcilePassengerTicketBookCommand, ReleasePassengerTicketBookCommand })
                    command.NotifyCanExecuteChanged();
            }
            finally
            {
                // Clears the guard even if a handler throws; otherwise later notifications would
                // be skipped.
                notifyingPassengerTickets = false;
            }
        }

        /// <summary>
        /// Any event kind not listed gets the generic title, so new kinds still show in the
        /// history.
        /// </summary>
        private static string TicketActionTitle(string kind) => kind switch
        {
            "created" => "Ticket book created",
            "claimed" => "Ticket Agent assignment accepted",
            "issued" => "Ticket issued",
            "collected" => "Scenario collection reported",
            "validated" => "Ticket validated onboard",
            "reconciled" => "Ticket book reconciled",
            "released" => "Ticket Agent assignment released",
            _ => "Ticket book action saved",
        };


        public ObservableCollection<SimulationInspectionChoice> PassengerUnits { get; } = [];
        public ObservableCollection<SimulationInspectionChoice> PassengerCapacityRows { get; } = [];
        public ObservableCollection<SimulationInspectionChoice> PassengerDraftGroups { get; } = [];
        public ObservableCollection<SimulationInspectionChoice> PassengerGroups { get; } = [];
        public ObservableCollection<SimulationConductorStop> PassengerStops { get; } = [];
        public SimulationInspectionChoice? PassengerUnit
        {
            get => passengerUnit;
            set
            {
                // Ignores writes while NotifyPassenger runs, so a rebuild it triggers cannot
                // replace the stored selection or call it recursively. The count, seat and name
                // setters below have no such guard.
                if (!notifyingPassenger && SetProperty(ref passengerUnit, value))
                {
                    NotifyPassenger();
                }
            }
        }
        public SimulationInspectionChoice? PassengerCapacityRow
        {
            get => passengerCapacityRow;
            set
            {
                if (!notifyingPassenger && SetProperty(ref passengerCapacityRow, value))
                {
                    NotifyPassenger();
                }
            }
        }
        public SimulationInspectionChoice? PassengerDraftGroup
        {
            get => passengerDraftGroup;
            set
            {
                if (!notifyingPassenger && SetProperty(ref passengerDraftGroup, value))
                {
                    NotifyPassenger();
                }
            }
        }
        public SimulationInspectionChoice? PassengerGroup
        {
            get => passengerGroup;
            set
            {
                if (!notifyingPassenger && SetProperty(ref passengerGroup, value))
                {
                    NotifyPassenger();
                }
            }
        }
        public SimulationConductorStop? PassengerBoardStop
        {
            get => passengerBoardStop;
            set
            {
                if (!notifyingPassenger && SetProperty(ref passengerBoardStop, value))
                {
                    NotifyPassenger();
                }
            }
        }
        public SimulationConductorStop? PassengerAlightStop
        {
            get => passengerAlightStop;
            set
            {
                if (!notifyingPassenger && SetProperty(ref passengerAlightStop, value))
                {
                    NotifyPassenger();
                }
            }
        }
        public decimal? PassengerSeats
        {
            get => passengerSeats;
            set
            {
                if (SetProperty(ref passengerSeats, value))
                {
                    NotifyPassenger();
                }
            }
        }
        public decimal? PassengerCount
        {
            get => passengerCount;
            set
            {
                if (SetProperty(ref passengerCount, value))
                {
                    NotifyPassenger();
                }
            }
        }
        public string PassengerName
        {
            get => passengerName;
            set
            {
                // Null becomes an empty string, so the trim and length checks in
                // CanAddPassengerGroup never see null.
                if (SetProperty(ref passengerName, value ?? ""))
                {
                    NotifyPassenger();
                }
            }
        }
        private SimulationPassengerWork? PassengerWork => SelectedConductorJob?.Passenger;
        /// <summary>
        /// Null when there is no passenger work, no group is selected, or the selected id no longer
        /// matches a group in the work.
        /// </summary>
        private SimulationPassengerProgress? CurrentPassengerGroup =>
            PassengerWork is { } work
            && work.Groups.FirstOrDefault(row => row.Group.GroupId == PassengerGroup?.Id) is { } row
                ? row : null;
        /// <summary>
        /// Accepts only whole numbers from 1 to 10000. 3 passes; 2.5 fails because truncating gives
        /// 2; 0 and null fail the range check.
        /// </summary>
        private static bool PassengerWholeCount(decimal? count) =>
            count is >= 1m and <= 10000m and { } value && decimal.Truncate(value) == value;
        public bool HasPassengerWork => PassengerWork is not null;
        public bool CanEditPassengerPlan => CanConductorAction("save-conductor-passengers");
        /// <summary>
        /// The unit must be one of the current choices. A new unit is refused once the draft holds
        /// 32 rows, but a unit already in the draft still passes at that limit.
        /// </summary>
        public bool CanAddPassengerCapacity =>
            CanEditPassengerPlan && PassengerUnit is not null && PassengerUnits.Contains(PassengerUnit)
            && PassengerWholeCount(PassengerSeats)
            && (passengerCapacityDraft.Any(row => row.RollingStockId == PassengerUnit.Id) || passengerCapacityDraft.Count < 32);
        public bool CanRemovePassengerCapacity => CanEditPassengerPlan && PassengerCapacityRow is not null && PassengerCapacityRows.Contains(PassengerCapacityRow);
        /// <summary>
        /// Allows at most 16 draft groups. The trimmed name must be 1 to 240 characters with no
        /// control or surrogate characters, and both stops must be current choices. The alight leg
        /// must come strictly after the boarding leg, so boarding at leg 2 and alighting at leg 2
        /// fails.
        /// </summary>
        public bool CanAddPassengerGroup =>
            CanEditPassengerPlan && passengerGroupDraft.Count < 16 && PassengerWholeCount(PassengerCount)
            && PassengerName.Trim() is { Length: > 0 and <= 240 } name
            && !name.Any(char.IsControl) && !name.Any(char.IsSurrogate)
            && PassengerBoardStop is not null && PassengerStops.Contains(PassengerBoardStop)
            && PassengerAlightStop is not null && PassengerStops.Contains(PassengerAlightStop)
            && PassengerAlightStop.LegIndex > PassengerBoardStop.LegIndex;
        public bool CanRemovePassengerGroup => CanEditPassengerPlan && PassengerDraftGroup is not null && PassengerDraftGroups.Contains(PassengerDraftGroup);
        /// <summary>
        /// Needs unsaved edits and a plan the protocol accepts. Every capacity row must still name
        /// an offered unit, and each group's boarding and alighting legs must still exist among the
        /// listed stops, since those lists can change after the draft is built.
        /// </summary>
        public bool CanSavePassengerPlan =>
            CanEditPassengerPlan && passengerDirty
            && SimulationPassengerProtocol.ValidPlan(PassengerDraftPlan())
            && passengerCapacityDraft.All(row => PassengerUnits.Any(unit => unit.Id == row.RollingStockId))
            && passengerGroupDraft.All(group => PassengerStops.Any(stop => stop.LegIndex == group.BoardLegIndex)
                && PassengerStops.Any(stop => stop.LegIndex == group.AlightLegIndex));
        /// <summary>
        /// True when a group still onboard is due to alight at the current stop; false when there
        /// is no current stop.
        /// </summary>
        private bool PassengerAlightingPending => PassengerWork?.CurrentStopLegIndex is { } stop
            && PassengerWork.Groups.Any(row => row.Status == "onboard" && row.Group.AlightLegIndex == stop);
        /// <summary>
        /// True when a waiting group is due to board at the current stop.
        /// </summary>
        private bool PassengerBoardingPending => PassengerWork?.CurrentStopLegIndex is { } stop
            && PassengerWork.Groups.Any(row => row.Status == "waiting" && row.Group.BoardLegIndex == stop);
        /// <summary>
        /// Boarding also needs no onboard group still due to alight at that stop, and enough seats:
        /// with 30 onboard, a group of 12 and 40 seats, 42 exceeds 40 and the command is disabled.
        /// </summary>
        public bool CanBoardPassengerGroup => CanConductorAction("board-conductor-passengers") && PassengerWork is { } work && CurrentPassengerGroup is { Status: "waiting" } group
            && PassengerGroupAtStop(group, group.Group.BoardLegIndex)
            && !work.Groups.Any(row => row.Status == "onboard" && row.Group.AlightLegIndex == group.Group.BoardLegIndex)
            && work.Onboard + EffectivePassengerCount(group) <= work.Seats;
        /// <summary>
        /// Only an onboard group can alight, and only at its own alighting leg.
        /// </summary>
        public bool CanAlightPassengerGroup => CanConductorAction("alight-conductor-passengers") && CurrentPassengerGroup is { Status: "onboard" } group
            && PassengerGroupAtStop(group, group.Group.AlightLegIndex);

        /// <summary>
        /// True when the job carries both passenger work and at least one freight order.
        /// </summary>
        public bool HasMixedConductorWork => PassengerWork is not null && ConductorWork is { Orders.IsEmpty: false };
        /// <summary>
        /// Takes the conductor's active leg first, then the passenger current stop. It uses the
        /// engineer's leg only once the job has arrived and the arrival is acknowledged, and gives
        /// null otherwise.
        /// </summary>
        private int? PassengerWorkStop => ConductorWork?.ActiveLegIndex
            ?? PassengerWork?.CurrentStopLegIndex
            ?? (SelectedEngineerJob is { Stage: "arrived", ArrivalAcknowledged: true } job ? job.LegIndex : null);
        /// <summary>
        /// True when some freight order at that stop has no completed move sequence yet; false when
        /// no stop is known.
        /// </summary>
        private bool PassengerLocalFreightPending => PassengerWorkStop is { } stop
            && ConductorWork is { } work
            && work.Orders.Any(row => row.Order.LegIndex == stop && row.CompletedMoveSequence is null);
    }
