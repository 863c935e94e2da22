/*
 * Builds the rows, choices and text lines shown in the simulation session's side panels: rule
 * notifications, step confirmations, manual switch requests, station passenger work, ticket books,
 * passenger capacity and baggage. Most members are small predicates that match a row against the
 * current session or selection by session id, leg index, group id or rolling stock id. The others
 * turn observations into SimulationInspectionChoice entries or display strings. Step answers go
 * through BeginCommand, and ReplaceChoices keeps a selection across refreshes by matching its id.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// The first flag lets the panel show content only while the session is observed and the view
    /// is current, not disposed and not departing. The second flag also requires not busy and gates
    /// actions. A triage callback is passed only when the client implements
    /// IRuleNotificationClient, and it is bound to lifetime.Token.
    /// </summary>
    private void NotifyRuleMessages()
    {
        RuleMessages.Update(session?.RuleNotifications, client.AccountObservation.RuntimeInstanceId,
            client.AccountObservation.Snapshot.UserId, session?.SessionId, observed && ScopeCurrent && !disposed && !departing,
            ScopeCurrent && !disposed && !departing && !IsBusy,
            client is IRuleNotificationClient notifications
                ? request => notifications.TriageSimulationRuleNotificationAsync(request, lifetime.Token) : null);
    }

    public StepConfirmationPanelViewModel StepConfirmations { get; } = new();

    /// <summary>
    /// Passes an empty array when there is no session. Answers are enabled only when the view is
    /// active, observed and not busy and the status is "running" or "paused". The answer callback
    /// is null when the client lacks IStepConfirmationClient.
    /// </summary>
    private void NotifyStepConfirmations()
    {
        StepConfirmations.Update(session?.StepConfirmations ?? ImmutableArray<StepConfirmationObservation>.Empty,
            session?.SessionId, observed && ScopeCurrent && !disposed && !departing,
            Active && observed && !IsBusy && session?.Status is "running" or "paused",
            client is IStepConfirmationClient ? AnswerStepAsync : null, Explain);
    }

    /// <summary>
    /// Returns null on success, otherwise a refusal code or the server's error message.
    /// </summary>
    private async Task<string?> AnswerStepAsync(StepConfirmationObservation row, bool confirm)
    {
        if (!Active || !observed || session is null || client is not IStepConfirmationClient steps) return "simulation_unavailable";
        // The confirmation id travels on the composition payload, and the kind string tells the
        // server whether to confirm or decline.
        SimulationCompositionCommand intent = new(session.SessionId, confirm ? "confirm-step" : "decline-step", row.TrainId, new(0, 0, 0, true) { ConfirmationId = row.Id });
        // Starts as the uncertain code, so if the delegate never reaches its assignment the caller
        // does not read the outcome as success.
        string? refused = "simulation_outcome_uncertain";
        await BeginCommand(async () =>
        {
            SimulationSessionResult result = await steps.AnswerSimulationStepAsync(intent);
            // A failure with a blank message is reported as uncertain. For example, Success false
            // with ErrorMessage " " gives "simulation_outcome_uncertain", while ErrorMessage "x"
            // gives "x".
            refused = result.Success ? null : string.IsNullOrWhiteSpace(result.ErrorMessage) ? "simulation_outcome_uncertain" : result.ErrorMessage;
            return result;
        }, intent.SessionId, false);
        return refused;
    }

    /// <summary>
    /// A null train id asks StopAsync to stop without naming a train, whereas StopSelectedAsync
    /// passes the selected train's id.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStop))]
    private Task Stop() => StopAsync(null);

    [RelayCommand(CanExecute = nameof(CanStopSelected))]
    private Task StopSelectedAsync() => StopAsync(SelectedTrain?.TrainId);

    private bool CanStopSelected() => CanStop && SelectedTrain is not null;

    private bool CanOpenSession() => ScopeCurrent && !disposed && !departing;

    /// <summary>
    /// Cancel and retry share the same test: a request from the current session that has timed out.
    /// session must be non-null here.
    /// </summary>
    private bool CanCancel(SimulationManualSwitchRequest row) => row.SessionId == session!.SessionId && row.State is "TimedOut";

    private bool CanRetry(SimulationManualSwitchRequest row) => row.SessionId == session!.SessionId && row.State is "TimedOut";

    /// <summary>
    /// Builds a line such as "2024-… UTC · name · position · role · You · Accepted self-report:
    /// evidence", adding the explained reason only when one is present. A turnout id that is not in
    /// Turnouts shows as "Unavailable switch".
    /// </summary>
    private string ManualSwitchReportLine(SimulationManualSwitchReport row) => $"{row.At:yyyy-MM-dd HH:mm:ss} UTC · {Turnouts.FirstOrDefault(point => point.TurnoutId == row.TurnoutId)?.Name ?? "Unavailable switch"} · {row.Position} · {row.Role} · {(row.OperatorId == Context.Account.UserId ? "You" : "Another operator")} · {(row.Accepted ? "Accepted" : "Refused")}{(row.Directed ? " directed report" : " self-report")}: {row.Evidence}{(row.Reason is null ? "" : ". " + ExplainManualSwitch(row.Reason))}";

    /// <summary>
    /// The three states are alternatives for State only. The session match and the turnout scope
    /// match must also hold.
    /// </summary>
    private bool CanSeeManualSwitchRequest(SimulationManualSwitchRequest row) => row.SessionId == session!.SessionId && row.TurnoutId == manualSwitchScope && row.State is "Pending" or "TimedOut" or "Cancelled";

    private SimulationManualSwitchRequestChoice PlanManualSwitchRequest(SimulationManualSwitchRequest row) => new(row, row.Position + " · " + ManualRouteName(row.RouteId) + " · " + row.State);

    /// <summary>
    /// When StationPassengerStop is null the lifted comparison is false, so nothing is shown.
    /// </summary>
    private bool CanSeeStationPassengerGroup(SimulationStationPassengerWork work) => work.LegIndex == StationPassengerStop?.LegIndex;

    private bool CanBookStationTickets(SimulationPassengerProgress row) => row.Group.BoardLegIndex == StationPassengerStop?.LegIndex;

    private string StationPassengerGroupLine(SimulationStationPassengerGroup row) => StationReportLine(row);

    private IEnumerable<string> StationPassengerEventLines(SimulationStationPassengerEvent entry)
    {
        // Any kind outside the four listed, including unknown ones, is shown as the conductor
        // acceptance text.
        string action = entry.Kind switch
        {
            "created" => "Station work created",
            "claimed" => "Station assignment accepted",
            "reported" => "Passenger report sent",
            "released" => "Station assignment released",
            _ => "Conductor accepted the saved report",
        };
        // A single header line marks who acted and whether it happened in this session. Each group
        // of an attached report is then added as a line of its own.
        string[] local = [action + " · " + (entry.OperatorId == Context.Account.UserId ? "You" : "Another operator") + " · " + (entry.SessionId == session?.SessionId ? "Current session" : "Earlier session")];
        return local.Concat(entry.Report?.Groups.Select(StationReportLine) ?? []);
    }


    private bool CanBoardStop(SimulationConductorStop stop) => PassengerWork is { } work && work.Groups.Any(row => row.Group.BoardLegIndex == stop.LegIndex);

    private bool StationPassengers(SimulationConductorStop stop) => StationPassengerStop?.LegIndex == stop.LegIndex;

    private bool PassengerStop(SimulationConductorStop stop) => PassengerWork?.CurrentStopLegIndex == stop.LegIndex;

    private SimulationInspectionChoice PassengerTicketChoice(SimulationPassengerProgress row)
    {
        // A group with no draft gets a null draft, which produces the "attendance not entered"
        // text.
        _ = stationPassengerDraft.TryGetValue(row.Group.GroupId, out SimulationStationPassengerGroup? draft);
        return new(row.Group.GroupId, row.Group.Name + " · planned " + row.Group.Count + (draft is null ? " · attendance not entered" : " · draft present " + draft.PresentCount));
    }

    private bool HoldsBookedPassengers(SimulationTicketBookWork book) => book.StationJobId == SelectedStationPassengerWork?.StationJobId;

    /// <summary>
    /// With a ticket book selected, only that book's groups are shown. Otherwise the shown groups
    /// are those boarding at the selected station work's leg with an accepted count above zero.
    /// </summary>
    private bool CanSeeStationTicketGroup(SimulationPassengerProgress row) => SelectedPassengerTicketBook is { } book ? book.GroupIds.Contains(row.Group.GroupId) : row.Group.BoardLegIndex == SelectedStationPassengerWork?.LegIndex && row.AcceptedCount is > 0;

    private bool CanSeeTicketForGroup(SimulationPassengerTicket ticket) => ticket.GroupId == PassengerTicketGroup?.Id;

    private SimulationInspectionChoice PassengerTicketBookChoice(SimulationPassengerProgress row)
    {
        Guid id = row.Group.GroupId;
        // The ticketed count comes from the first ticket of the selected book for this group. It
        // falls back to "0" when there is no book or no such ticket.
        string[] text = [row.Group.Name, " · planned ", row.Group.Count.ToString(), " · accepted ", row.AcceptedCount.ToString(), " · ticketed ", SelectedPassengerTicketBook?.Tickets.FirstOrDefault(ticket => ticket.GroupId == row.Group.GroupId)?.Count.ToString() ?? "0"];
        return new(id, string.Concat(text));
    }

    private bool CanSeePassengerGroup(SimulationPassengerProgress row) => row.Group.GroupId == PassengerGroup?.Id;

    private string PassengerCapacityLine(SimulationPassengerCapacity row) => PassengerEquipmentName(row.RollingStockId) + " · " + row.Seats + " seats";

    private string PassengerStewardNote(int stop) => PassengerStopName(stop) + ": human doors and platform confirmation saved";

    private bool CanRecordAttendance(SimulationInspectionChoice row) => row.Id == passengerUnit?.Id;
    private bool CanPickUp(SimulationConductorStop stop) => stop.LegIndex == passengerBoardStop?.LegIndex;
    private bool CanSetDown(SimulationConductorStop stop) => stop.LegIndex == passengerAlightStop?.LegIndex;

    private SimulationInspectionChoice PassengerUnitChoice(SimulationPassengerCapacity row) => new(row.RollingStockId, PassengerEquipmentName(row.RollingStockId) + " · " + row.Seats + " seats");
    private bool CanSeeCapacityUnit(SimulationInspectionChoice row) => row.Id == passengerCapacityRow?.Id;

    private SimulationInspectionChoice PassengerDraftGroupChoice(SimulationPassengerGroup group) => new(group.GroupId, PassengerGroupTitle(group));

    private bool CanSeeDraftGroup(SimulationInspectionChoice row) => row.Id == passengerDraftGroup?.Id;

    private SimulationInspectionChoice PassengerProgressChoice(SimulationPassengerProgress row) => new(row.Group.GroupId, PassengerProgressTitle(row));

    private bool CanSeeProgressGroup(SimulationInspectionChoice row) => row.Id == passengerGroup?.Id;


    private bool CanSeeCheck(SimulationBaggageItem row) => row.Check.CheckId == BaggageCheck?.Id;

    private bool CanSeeEquipment(SimulationBaggageLocation row) => row.Equipment.RollingStockId == BaggageUnit?.Id;

    private bool CanSeeNewTicket(SimulationTicketBookWork book) => book.Tickets.Any(ticket => ticket.TicketId == BaggageTicket?.Id);

    private bool CanSeeTicket(SimulationPassengerTicket ticket) => ticket.TicketId == BaggageTicket?.Id;

    /// <summary>
    /// Both capacity filters assume a baggage capacity unit is selected and dereference it with the
    /// null-forgiving operator.
    /// </summary>
    private bool CanSeeCapacityRow(SimulationBaggageCapacity row) => row.RollingStockId == BaggageCapacityUnit!.Id;

    private bool CanSeeStationCargoCapacity(SimulationStationCargoCapacity row) => row.RollingStockId == BaggageCapacityUnit!.Id;

    /// <summary>
    /// Single requires exactly one capacity entry for the equipment and throws otherwise. A
    /// location with no cut whose train matches the selected conductor job is "attached". A
    /// location with a cut is "parked", and anything else is "observed".
    /// </summary>
    private string BaggageEquipmentLine(SimulationBaggageLocation row) => EquipmentTitle(row.Equipment) + " · " + row.LoadedPieces + " / " + BaggageWork!.Capacity.Single(capacity => capacity.RollingStockId == row.Equipment.RollingStockId).MaximumPieces + " pieces · " + (row.CutId is null && row.TrainId == SelectedConductorJob?.TrainId ? "Attached to trip train" : row.CutId is not null ? "Parked cut" : "Observed train") + (row.ServiceLegIndex is { } service ? " at " + PassengerStopName(service) : " · no service location confirmed") + " · " + (row.HandlingOpen ? "Handling open: movement protected" : "Handling closed") + " · containing body: " + PassengerFootprintTitle(row.Footprint);

    /// <summary>
    /// A full check on the event shows its number and pieces. A bare check id is looked up in the
    /// baggage items, and one no longer listed shows as "retained".
    /// </summary>
    private string BaggageActionLine(SimulationBaggageEvent entry) => BaggageActionTitle(entry.Kind) + " · " + (entry.OperatorId == Context.Account.UserId ? "You" : "Another operator") + " · " + (entry.SessionId == session?.SessionId ? "Current session" : "Earlier session") + (entry.Check is not null ? " · check " + entry.Check.CheckNumber + ": " + entry.Check.Pieces + " pieces" : entry.CheckId is { } id ? " · check " + (BaggageWork!.Items.FirstOrDefault(row => row.Check.CheckId == id)?.Check.CheckNumber ?? "retained") : "") + (entry.RollingStockId is { } unit ? " · " + BaggageEquipmentName(unit) : "") + (entry.Evidence is null ? "" : " · " + entry.Evidence);

    /// <summary>
    /// The previous selection is remembered by id before the contents are replaced, then
    /// reselected. If it is gone, the result is the first row when first is true, otherwise null.
    /// For example, a selected id that is missing from [A, B] yields A with first set and null
    /// without it.
    /// </summary>
    internal static void ReplaceChoices(ObservableCollection<SimulationInspectionChoice> choices, IEnumerable<SimulationInspectionChoice> rows, ref SimulationInspectionChoice? selected, bool first = false)
    {
        Guid? id = selected?.Id; Replace(choices, rows.ToArray()); selected = choices.FirstOrDefault(row => row.Id == id) ?? (first ? choices.FirstOrDefault() : null);
    }

    /// <summary>
    /// Mirrors PassengerUnitChoice, using the maximum piece count in place of seats.
    /// </summary>
    private SimulationInspectionChoice BaggageCapacityChoice(SimulationBaggageCapacity row) => new(row.RollingStockId, BaggageEquipmentName(row.RollingStockId) + " · " + row.MaximumPieces + " pieces");
}
