/*
 * Drives the station passenger attendance panel and the optional Ticket Agent book panel of a
 * simulation session view model. NotifyStationPassenger rebuilds the station scope, stop list,
 * attendance draft and group choices. It then raises change events for every derived property and
 * command, and finally calls NotifyPassengerTickets, so the ticket panel refreshes after the
 * station selection it reads. Ticket properties find the selected station work's ticket book in
 * PassengerWork, and their setters feed back into NotifyPassengerTickets. Each ticket action flag
 * combines operator control, server-allowed action strings and local checks of the tariff,
 * collection evidence and reconciliation input.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    private void NotifyStationPassenger()
    {
        // Re-entrancy guard: a nested call made while a refresh is running returns at once. The
        // flag is cleared in the finally block, so an exception cannot leave the panel stuck.
        if (notifyingStationPassenger) return;
        notifyingStationPassenger = true;
        try
        {
            // Scope is the session id paired with the selected conductor job id. It is null when
            // the scope is not current, there is no session, or no job is selected.
            var desiredScope = ScopeCurrent && session is not null && SelectedConductorJob is { } job
                ? (session.SessionId, job.ConductorJobId)
                : ((Guid SessionId, Guid ConductorJobId)?)null;
            // Any change of scope, including to or from null, discards the stop, group, draft,
            // count, notes and message, and resets the role to "Station Agent". Input from another
            // session or job is not carried over.
            if (stationPassengerScope != desiredScope)
            {
                stationPassengerScope = desiredScope;
                stationPassengerStop = null;
                stationPassengerGroup = null;
                stationPassengerDraftOwner = null; stationPassengerDraftSequence = null; stationPassengerDraft.Clear();
                stationPassengerCount = null; stationPassengerNotes = ""; stationPassengerDirty = false;
                stationPassengerMessage = ""; stationPassengerRole = "Station Agent";
            }
            // Lists only stops where at least one passenger group boards, ordered by leg index.
            // When PassengerWork is null the Any test yields null rather than true, so the list is
            // empty.
            Replace(StationPassengerStops, SelectedConductorJob is null ? Array.Empty<SimulationConductorStop>() : SelectedConductorJob.Stops.Where(stop => PassengerWork?.Groups.Any(row => row.Group.BoardLegIndex == stop.LegIndex) == true).OrderBy(stop => stop.LegIndex).ToArray());
            // Selection order: keep the stop with the same leg index, else the train's current
            // stop, else the first stop. It is null only when the list is empty.
            stationPassengerStop = StationPassengerStops.FirstOrDefault(stop => stop.LegIndex == stationPassengerStop?.LegIndex)
                ?? StationPassengerStops.FirstOrDefault(stop => stop.LegIndex == PassengerWork?.CurrentStopLegIndex) ?? StationPassengerStops.FirstOrDefault();
            // Draft ownership is the (station job id, leg index) pair.
            var expectedDraft = (SelectedStationPassengerWork?.StationJobId, StationPassengerStop?.LegIndex);
            // Reloads when the owner changes, or when a clean draft falls behind the server. For
            // example, if ReportSequence moves from 3 to 4 with no local edits, the draft reloads;
            // with dirty edits it is kept.
            if (stationPassengerDraftOwner != expectedDraft || !stationPassengerDirty && stationPassengerDraftSequence != SelectedStationPassengerWork?.ReportSequence)
            {
                stationPassengerDraftOwner = expectedDraft;
                LoadStationPassengerDraft();
            }
            var selected = stationPassengerGroup?.Id;
            // Labels read like "Name · planned 12 · draft present 10", or end with "attendance not
            // entered" when the draft has no entry for the group.
            Replace(StationPassengerGroups, StationBoardingGroups.Select(row => new SimulationInspectionChoice(row.Group.GroupId, row.Group.Name + " · planned " + row.Group.Count + (stationPassengerDraft.TryGetValue(row.Group.GroupId, out var draft) ? " · draft present " + draft.PresentCount : " · attendance not entered"))).ToArray());
            stationPassengerGroup = StationPassengerGroups.FirstOrDefault(row => row.Id == selected) ?? StationPassengerGroups.FirstOrDefault();
            // Per-group input reloads only when the selected group id actually changed, so unsaved
            // count and notes for the same group survive a refresh.
            if (stationPassengerGroup?.Id != selected) LoadStationPassengerInput();
            // These properties are all computed, so each one is announced explicitly.
            foreach (var name in new[] { nameof(StationPassengerStop), nameof(StationPassengerGroup), nameof(StationPassengerRole), nameof(StationPassengerCount), nameof(StationPassengerNotes), nameof(SelectedStationPassengerWork), nameof(HasStationPassengerWork), nameof(CanCreateStationPassenger), nameof(CanClaimStationPassenger), nameof(CanEditStationPassengerReport), nameof(CanSendStationPassengerReport), nameof(CanReleaseStationPassenger), nameof(CanAcceptStationPassenger), nameof(CanReloadStationPassengerReport), nameof(StationPassengerMessage), nameof(StationPassengerAssignment), nameof(StationPassengerStatus), nameof(StationPassengerReason), nameof(StationPassengerDraftStatus), nameof(StationPassengerSelectedPlan), nameof(StationPassengerReportLines), nameof(StationPassengerHistory) })
                OnPropertyChanged(name);
            foreach (var command in new[] { CreateStationPassengerCommand, ClaimStationPassengerCommand, SendStationPassengerReportCommand, ReleaseStationPassengerCommand, AcceptStationPassengerCommand })
                command.NotifyCanExecuteChanged();
            ReloadStationPassengerReportCommand.NotifyCanExecuteChanged();
        }
        finally { notifyingStationPassenger = false; }
        // Runs only when the guard did not return early, and after the flag is cleared, so the
        // ticket refresh sees the final station selection.
        NotifyPassengerTickets();
    }

    public ObservableCollection<SimulationInspectionChoice> PassengerTicketGroups { get; } = [];

    /// <summary>
    /// Writes are dropped while notifyingPassengerTickets is set. The other ticket setters refresh
    /// on any actual change.
    /// </summary>
    public SimulationInspectionChoice? PassengerTicketGroup { get => passengerTicketGroup; set { if (!notifyingPassengerTickets && SetProperty(ref passengerTicketGroup, value)) NotifyPassengerTickets(); } }
    public decimal? PassengerTicketFare { get => passengerTicketFare; set { if (SetProperty(ref passengerTicketFare, value)) NotifyPassengerTickets(); } }
    public decimal? PassengerTicketYear { get => passengerTicketYear; set { if (SetProperty(ref passengerTicketYear, value)) NotifyPassengerTickets(); } }
    /// <summary>
    /// Null is stored as an empty string, so later Trim calls never see null.
    /// </summary>
    public string PassengerTicketCurrency { get => passengerTicketCurrency; set { if (SetProperty(ref passengerTicketCurrency, value ?? "")) NotifyPassengerTickets(); } }
    public string PassengerTicketBasis { get => passengerTicketBasis; set { if (SetProperty(ref passengerTicketBasis, value ?? "")) NotifyPassengerTickets(); } }
    public decimal? PassengerTicketReportedTotal { get => passengerTicketReportedTotal; set { if (SetProperty(ref passengerTicketReportedTotal, value)) NotifyPassengerTickets(); } }
    public string PassengerTicketReconciliationNote { get => passengerTicketReconciliationNote; set { if (SetProperty(ref passengerTicketReconciliationNote, value ?? "")) NotifyPassengerTickets(); } }
    public string PassengerTicketCollectionEvidence
    {
        // Collection evidence is a per-group draft keyed by the selected group id. It reads as
        // empty when there is no group or no draft.
        get => PassengerTicketGroup is not null && passengerTicketCollectionDrafts.TryGetValue(PassengerTicketGroup.Id, out var draft) ? draft : "";
        // Writes are ignored without a selected group or when the value is unchanged. Null is
        // stored as "".
        set { if (PassengerTicketGroup is not null && value != PassengerTicketCollectionEvidence) { SetDispatcherDraft(passengerTicketCollectionDrafts, PassengerTicketGroup.Id, value ?? ""); NotifyPassengerTickets(); } }
    }
    /// <summary>
    /// Links the book to the selected station work through its station job id.
    /// </summary>
    public SimulationTicketBookWork? SelectedPassengerTicketBook => PassengerWork?.TicketBooks.FirstOrDefault(book => book.StationJobId == SelectedStationPassengerWork?.StationJobId);
    /// <summary>
    /// With a book, eligibility is its fixed group list. Without one, it is the groups boarding at
    /// the selected station work's leg whose AcceptedCount is above zero, so a count of 0 or null
    /// is excluded.
    /// </summary>
    private SimulationPassengerProgress[] PassengerTicketEligibleGroups => PassengerWork?.Groups.Where(row => SelectedPassengerTicketBook is { } book ? book.GroupIds.Contains(row.Group.GroupId) : row.Group.BoardLegIndex == SelectedStationPassengerWork?.LegIndex && row.AcceptedCount is > 0).ToArray() ?? [];
    private SimulationPassengerProgress? SelectedTicketPassenger => PassengerTicketEligibleGroups.FirstOrDefault(row => row.Group.GroupId == PassengerTicketGroup?.Id);
    private SimulationPassengerTicket? SelectedPassengerTicket => SelectedPassengerTicketBook?.Tickets.FirstOrDefault(ticket => ticket.GroupId == PassengerTicketGroup?.Id);
    /// <summary>
    /// A tariff is built only from a fare and a whole-number year from 1 to 9999. For example, year
    /// 2024.5 or 0 gives null. Currency and basis are trimmed.
    /// </summary>
    private SimulationTicketTariff? PassengerTicketDraftTariff => PassengerTicketFare is decimal fare && PassengerTicketYear is >= 1 and <= 9999 && decimal.Truncate(PassengerTicketYear.Value) == PassengerTicketYear
        ? new SimulationTicketTariff(fare, PassengerTicketCurrency.Trim(), (int)PassengerTicketYear.Value, PassengerTicketBasis.Trim())
        : null;
    public bool HasPassengerTicketBook => SelectedPassengerTicketBook is not null;
    /// <summary>
    /// Creation needs an accepted station report at the train's current, not-yet-cleared stop, with
    /// no book existing yet. Every eligible group must still be "waiting", so one boarded group
    /// blocks it. The draft tariff must also pass protocol validation.
    /// </summary>
    public bool CanCreatePassengerTicketBook => CanControlOperations
        && SelectedConductorJob?.AllowedActions.Contains("create-ticket-book") == true
        && SelectedPassengerTicketBook is null
        && SelectedStationPassengerWork is { Stage: "accepted" } stationWork
        && PassengerWork?.CurrentStopLegIndex == stationWork.LegIndex
        && !PassengerWork.ClearedStops.Contains(stationWork.LegIndex)
        && PassengerTicketEligibleGroups.Length > 0
        && PassengerTicketEligibleGroups.All(row => row.Status == "waiting")
        && SimulationTicketBookProtocol.ValidTariff(PassengerTicketDraftTariff);
    /// <summary>
    /// The server must list the action. Then claiming needs AssignmentRequired, validation needs
    /// ownership of the conductor work, and every other action needs the book assigned to the
    /// current user with no assignment pending.
    /// </summary>
    private bool PassengerTicketAction(string action) => CanControlOperations
        && SelectedPassengerTicketBook is { } book
        && book.AllowedActions.Contains(action)
        && action switch
        {
            "claim-ticket-book" => book.AssignmentRequired,
            "validate-passenger-ticket" => OwnsConductorWork,
            _ => book.AssignedOperatorId is not null && book.AssignedOperatorId == Context.Account.UserId && !book.AssignmentRequired
        };
    public bool CanClaimPassengerTicketBook => PassengerTicketAction("claim-ticket-book");
    public bool CanReleasePassengerTicketBook => PassengerTicketAction("release-ticket-book");
    /// <summary>
    /// Only one ticket per group, and only for a group with positive accepted attendance.
    /// </summary>
    public bool CanIssuePassengerTicket => PassengerTicketAction("issue-passenger-ticket")
        && SelectedTicketPassenger is { AcceptedCount: > 0 }
        && SelectedPassengerTicket is null;
    /// <summary>
    /// Collection is reported once per ticket, and the trimmed draft evidence must pass the
    /// protocol text check.
    /// </summary>
    public bool CanCollectPassengerTicket => PassengerTicketAction("report-ticket-collection")
        && SelectedPassengerTicket is { CollectionEvidence: null } ticket
        && SimulationTicketBookProtocol.Text(PassengerTicketCollectionEvidence.Trim(), false);
    /// <summary>
    /// Validation needs a reported collection, a ticket not yet validated, and the group's status
    /// "onboard".
    /// </summary>
    public bool CanValidatePassengerTicket => PassengerTicketAction("validate-passenger-ticket")
        && SelectedPassengerTicket is { CollectionEvidence: not null, Validated: false }
        && SelectedTicketPassenger?.Status == "onboard";
    /// <summary>
    /// Every group in the book needs a ticket with a collection. If the reported total differs from
    /// SalesTotal, for example 115 against 120, the trimmed note must pass the text check.
    /// </summary>
    public bool CanReconcilePassengerTicketBook => PassengerTicketAction("reconcile-ticket-book")
        && SelectedPassengerTicketBook is { } reconcileBook
        && reconcileBook.GroupIds.All(id => reconcileBook.Tickets.Any(ticket => ticket.GroupId == id && ticket.CollectionEvidence is not null))
        && PassengerTicketReportedTotal is decimal reconciledTotal
        && SimulationTicketBookProtocol.ValidReconciliation(new SimulationTicketReconciliation(reconciledTotal, PassengerTicketReconciliationNote.Trim()))
        && (reconciledTotal == reconcileBook.SalesTotal || SimulationTicketBookProtocol.Text(PassengerTicketReconciliationNote.Trim(), false));
    public string PassengerTicketMessage => passengerTicketMessage;
    /// <summary>
    /// Arm order matters: a missing book is checked first, then "reconciled", before the assignment
    /// is considered.
    /// </summary>
    public string PassengerTicketAssignment => SelectedPassengerTicketBook switch
    {
        null => "Create an optional Ticket Agent book from an accepted station report before the groups board.",
        { Stage: "reconciled" } => "Ticket Agent book reconciled. Later onboard validation remains available to the Conductor.",
        { AssignedOperatorId: var id } when id is not null && id == Context.Account.UserId => "Ticket Agent book: assigned to you.",
        { AssignedOperatorId: not null } => "Ticket Agent book: assigned to another operator.",
        _ => "Ticket Agent book assignment available. Station report ownership is unchanged."
    };
    public string PassengerTicketTariff => SelectedPassengerTicketBook is { } book
        ? book.Tariff.FareBasis + " · " + TicketMoney(book.Tariff.FarePerPerson, book.Tariff.Currency) + " per person · scenario year " + book.Tariff.NominalYear + " · one-way journeys"
        : "Enter a scenario fare, currency, year and fare basis explicitly. The saved tariff cannot be changed for this book.";
    /// <summary>
    /// Sums passengers across tickets and counts collected and validated tickets against all issued
    /// tickets.
    /// </summary>
    public string PassengerTicketSummary => SelectedPassengerTicketBook is { } book
        ? PassengerStopName(book.LegIndex) + ": " + book.Tickets.Sum(ticket => ticket.Count) + " passengers ticketed; " + book.Tickets.Count(ticket => ticket.CollectionEvidence is not null) + " group collections reported; " + book.Tickets.Count(ticket => ticket.Validated) + " of " + book.Tickets.Length + " issued group tickets validated onboard. Calculated sales: " + TicketMoney(book.SalesTotal, book.Tariff.Currency) + "."
        : SelectedStationPassengerWork?.Stage == "accepted"
            ? "Accepted attendance is available. Groups with zero attendance do not receive tickets."
            : "The Conductor must accept the station report before a ticket book can be created.";
    /// <summary>
    /// The book is non-null here because the ticket was read from it.
    /// </summary>
    public string PassengerTicketGroupDetail => SelectedTicketPassenger is { } row
        ? PassengerGroupTitle(row.Group) + " · accepted " + row.AcceptedCount + " · ticketed " + (SelectedPassengerTicket?.Count ?? 0) + (SelectedPassengerTicket is { } ticket ? " · one-way fare " + TicketMoney(ticket.TotalFare, SelectedPassengerTicketBook!.Tariff.Currency) + (ticket.CollectionEvidence is null ? " · collection not yet reported" : " · collection reported") + (ticket.Validated ? " · validated onboard" : " · not yet validated") : " · no ticket issued") + " · passenger status: " + row.Status
        : "Select a positive-attendance passenger group.";
    public string PassengerTicketCollectionFact => SelectedPassengerTicket?.CollectionEvidence is { } evidence ? "Saved human collection report: " + evidence : "No collection has been reported for this ticket.";
    /// <summary>
    /// Once collection is reported, the hint depends on the group being onboard. Otherwise it asks
    /// for collection first, or reports that the ticket is already validated.
    /// </summary>
    public string PassengerTicketValidationHint => SelectedPassengerTicket is { Validated: false, CollectionEvidence: not null }
        ? SelectedTicketPassenger?.Status == "onboard" ? "The assigned Conductor can validate this onboard group's ticket, including while the train is moving." : "The Conductor can validate after this exact group is confirmed onboard."
        : SelectedPassengerTicket is null or { Validated: false } ? "Record scenario collection of the ticket's full stated amount before onboard validation." : "The Conductor has already validated this ticket.";
}
