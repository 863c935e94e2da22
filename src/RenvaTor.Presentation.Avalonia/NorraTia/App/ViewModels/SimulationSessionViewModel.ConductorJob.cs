/*
 * Keeps Conductor trip work in step with the session's operations. It finds the Conductor job that
 * belongs to the selected Engineer job and turns its stage, assignment, equipment and events into
 * display text. Each action is allowed only if it is in the job's allowed-action list, passes
 * ownership and draft-text checks, and the train state permits it. ConductorAsync sends an allowed
 * action as an operations command and checks the returned acknowledgement before it sets the
 * status message. InitializeConductor must run before NotifyConductor, because the command
 * properties are null until it assigns them. NotifyPassengerCoaches rebuilds the passenger coach,
 * allocation-row and parked-cut choice lists and keeps the earlier selections by id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Rebuilds the three passenger choice lists from PassengerWork and PassengerAllocationDraft,
    /// then restores each selection by id, because Replace fills the lists with new choice objects.
    /// </summary>
    private void NotifyPassengerCoaches()
    {
        // Raising property changes below can call back into this method, so the flag stops a
        // nested rebuild; the finally block clears it even if a step throws.
        if (notifyingPassengerCoaches) return;
        notifyingPassengerCoaches = true;
        try
        {
            (Guid SessionId, Guid ConductorJobId)? nextCoachScope = ScopeCurrent && session is not null && SelectedConductorJob is { } cutJob
                ? (session.SessionId, cutJob.ConductorJobId)
                : null;
            // The scope is the session id paired with the Conductor job id, or null when the scope
            // is not current. Any change, including to or from null, drops drafts, the input
            // group, the parked cut and the message, so another job's values never carry over.
            if (passengerCoachScope != nextCoachScope)
            {
                passengerCoachScope = nextCoachScope;
                passengerAllocationDrafts.Clear();
                passengerAllocationInputGroup = null;
                passengerParkedCut = null;
                passengerCoachesMessage = "";
            }
            // A different passenger group makes the old coach, row and count meaningless, so all
            // three are cleared; the coach and row are then chosen again below.
            if (passengerAllocationInputGroup != PassengerGroup?.Id)
            {
                passengerAllocationInputGroup = PassengerGroup?.Id;
                passengerAllocationCoach = null;
                passengerAllocationRow = null;
                passengerAllocationCount = null;
            }
            // The ids are read before the lists are replaced, because the selected objects will
            // not be in the rebuilt lists.
            Guid? coach = passengerAllocationCoach?.Id;
            Guid? row = passengerAllocationRow?.Id;
            Guid? cut = passengerParkedCut?.Id;
            Replace(PassengerAllocationCoaches, PassengerWork?.Capacity.Select(capacity =>
                    new SimulationInspectionChoice(capacity.RollingStockId, $"{PassengerEquipmentName(capacity.RollingStockId)} · {capacity.Seats} declared seats")).ToArray()
                ?? []);
            // The coach has no fallback: if the earlier coach is no longer a capacity entry, the
            // selection becomes null.
            passengerAllocationCoach = PassengerAllocationCoaches.FirstOrDefault(item => item.Id == coach);
            Replace(PassengerAllocationRows, PassengerAllocationDraft.Select(item =>
                new SimulationInspectionChoice(item.RollingStockId, $"{PassengerEquipmentName(item.RollingStockId)} · {item.Count} passengers")).ToArray());
            // If the earlier row is gone, the last row is selected. For example, rows A and B with
            // A removed leaves B selected; with no rows at all the selection is null.
            passengerAllocationRow = PassengerAllocationRows.FirstOrDefault(item => item.Id == row)
                ?? PassengerAllocationRows.LastOrDefault();
            Replace(PassengerParkedCuts, PassengerWork?.ParkedCuts.Select(item =>
                new SimulationInspectionChoice(item.CutId, $"{PassengerStopName(item.LegIndex)}: {string.Join(", ", item.CarIds.Select(PassengerEquipmentName))}")).ToArray() ?? []);
            // A parked cut that no longer exists falls back to the first remaining cut, or to null
            // when none are parked.
            passengerParkedCut = PassengerParkedCuts.FirstOrDefault(item => item.Id == cut)
                ?? PassengerParkedCuts.FirstOrDefault();
            // The fields above were set directly, without their property setters, so every
            // dependent property is announced here in one pass.
            foreach (string property in new[]
            {
                nameof(PassengerAllocationCoach), nameof(PassengerAllocationRow), nameof(PassengerParkedCut),
                nameof(PassengerAllocationCount), nameof(CanEditPassengerAllocation), nameof(CanAddPassengerAllocation),
                nameof(CanRemovePassengerAllocation), nameof(CanSavePassengerAllocation), nameof(PassengerAllocationStatus),
                nameof(HasParkedPassengerCoaches), nameof(CanSecureParkedPassengerCoaches), nameof(PassengerCoachesMessage),
                nameof(PassengerLocationSummary), nameof(PassengerCoachLocationLines), nameof(PassengerParkedServiceStatus),
                nameof(PassengerParkedCoachLines), nameof(SelectedPassengerLocation)
            }) OnPropertyChanged(property);
            // The commands' CanExecute results depend on the selections just changed, so the
            // commands must be told to query them again.
            foreach (RelayCommand command in new[] { AddPassengerAllocationCommand, RemovePassengerAllocationCommand, ReloadPassengerAllocationCommand }) command.NotifyCanExecuteChanged();
            foreach (AsyncRelayCommand command in new[] { SavePassengerAllocationCommand, SecureParkedPassengerCoachesCommand }) command.NotifyCanExecuteChanged();
        }
        finally { notifyingPassengerCoaches = false; }
    }
    /// <summary>
    /// The result is null when no Engineer job is selected, there is no session or operations, or
    /// ConductorJobs is a default ImmutableArray. Otherwise it is the first Conductor job whose
    /// EngineerJobId matches the selected Engineer job.
    /// </summary>
    public SimulationConductorJobObservation? SelectedConductorJob => SelectedEngineerJob is not { } parent || session?.Operations is not { ConductorJobs.IsDefault: false } operations
        ? null
        : operations.ConductorJobs.FirstOrDefault(job => job.EngineerJobId == parent.JobId);
    public bool HasConductorJob => SelectedConductorJob is not null;
    public string ConductorMessage => conductorMessage;
    public string ConductorText
    {
        // Drafts are keyed by Engineer job id, so each trip keeps its own text; a job with no
        // draft reads as empty.
        get => SelectedEngineerJob is { } job && conductorDrafts.TryGetValue(job.JobId, out string? value) ? value : "";
        set
        {
            // Writing the same text again, or writing with no Engineer job selected, does nothing,
            // which avoids needless change notifications.
            if (SelectedEngineerJob is not { } job || value == ConductorText) return;
            SetDispatcherDraft(conductorDrafts, job.JobId, value);
            NotifyConductor();
        }
    }
    /// <summary>
    /// Arm order matters: an unassigned job with AssignmentRequired false is closed, and only then
    /// does an unassigned job mean that the work is open for claiming.
    /// </summary>
    public string ConductorAssignment => SelectedConductorJob switch
    {
        null => "Prepare Conductor work for this Engineer trip.",
        { AssignedOperatorId: null, AssignmentRequired: false } => "Conductor work is closed. Its trip report is retained.",
        { AssignedOperatorId: null } => "Take Conductor work and review it for this assignment.",
        { AssignedOperatorId: not null } job when job.AssignedOperatorId == Context.Account.UserId => "Conductor: assigned to you.",
        _ => "Conductor: assigned to another operator."
    };
    /// <summary>
    /// With no selected job the Stage is null and the default arm applies. The "checking" arm with
    /// an active freight leg must come before the plain "checking" arm.
    /// </summary>
    public string ConductorStatus => SelectedConductorJob?.Stage switch
    {
        "checking" when SelectedConductorJob.Freight?.ActiveLegIndex is not null => "Stop work is active. Review the changed consist and declare ready before finishing switching.",
        "checking" => "Review briefing and consist before declaring ready.",
        "held" => "Crew hold active. Record its resolution before declaring ready.",
        "ready" when SelectedConductorJob.AssignmentRequired => "Earlier readiness is saved. Take Conductor work and review it before departure.",
        "ready" => "Crew ready. Departure still requires the Engineer's route and signal authority.",
        "completed" => "Trip tied up. The Engineer can complete the job.",
        "cancelled" => "Trip cancelled with a saved report.",
        _ => "Preparing trip work does not move the train."
    };
    public string ConductorReason => ExplainConductor(SelectedConductorJob?.Reason);
    public string ConductorHoldText => SelectedConductorJob?.HoldText is { } reason
        ? "Unresolved hold: " + reason
        : "";
    public string ConductorBriefingStatus => SelectedConductorJob?.BriefingReviewed == true
        ? "Briefing acknowledged for this assignment."
        : "Briefing review is awaiting your acknowledgement.";
    public string ConductorConsistStatus => SelectedConductorJob?.ConsistConfirmed == true
        ? "Declared consist confirmed for this assignment."
        : "Consist review is awaiting your acknowledgement.";
    public string ConductorEquipmentSummary => SelectedConductorJob is { Equipment.IsDefault: false } job
        ? job.Equipment.Length.ToString(CultureInfo.InvariantCulture) + " declared equipment items. Verify these against the train before confirming."
        : "";
    /// <summary>
    /// A row with position 3, road name "A", number "12", a blank name and IsLocomotive true
    /// becomes "Position 3 · A 12 · Locomotive"; blank name parts are skipped so no double spaces
    /// appear.
    /// </summary>
    public string[] ConductorEquipmentLines => SelectedConductorJob is { Equipment.IsDefault: false } job
        ? job.Equipment.Select(row => (row.DeclaredPosition is { } position ? "Position " + position.ToString(CultureInfo.InvariantCulture) + " · " : "Position not declared · ") +
            string.Join(" ", new[] { row.RoadName, row.RoadNumber, row.Name }.Where(text => !string.IsNullOrWhiteSpace(text))) +
            " · " + (row.IsLocomotive ? "Locomotive" : row.RollingStockType.Length > 0 ? row.RollingStockType : "Equipment")).ToArray()
        : [];
    /// <summary>
    /// Each line shows the result's sequence number and kind, names only the current user as "You",
    /// and adds the text only when it is present.
    /// </summary>
    public string[] ConductorEventLines => SelectedConductorJob is { Events.IsDefault: false } job
        ? job.Events.Select(row => "Result " + row.Sequence.ToString(CultureInfo.InvariantCulture) + " · " + row.Kind + " · " + (row.OperatorId == Context.Account.UserId ? "You" : "Another operator") + (string.IsNullOrEmpty(row.Text) ? "" : " · " + row.Text)).ToArray()
        : [];
    /// <summary>
    /// Ownership needs a settled assignment: AssignmentRequired is false, the generation is above
    /// zero, and the assigned operator is the current account.
    /// </summary>
    private bool OwnsConductorWork => SelectedConductorJob is { AssignmentRequired: false, AssignmentGeneration: > 0 } job &&
        job.AssignedOperatorId is { } operatorId && operatorId == Context.Account.UserId;

    /// <summary>
    /// Creation needs an active Engineer job that is still listed, no Conductor job yet, fewer than
    /// 128 Conductor jobs in the session, and the job's train at rest with requested step,
    /// effective step and speed all zero.
    /// </summary>
    public bool CanCreateConductor => CanControlOperations && SelectedEngineerJob is { } parent &&
        parent.Stage is not ("completed" or "cancelled") && EngineerJobs.Contains(parent) &&
        SelectedConductorJob is null && (session!.Operations.ConductorJobs.IsDefault || session.Operations.ConductorJobs.Length < 128) &&
        Trains.Any(train => train.TrainId == parent.TrainId && train.Observation is { RequestedStep: 0, EffectiveStep: 0, SpeedMmPerSecond: 0 });
    /// <summary>
    /// An action must be in the server's allowed list. A claim is allowed only while an assignment
    /// is required; every other action needs the current user to own the work.
    /// </summary>
    private bool CanConductorAction(string action) => CanControlOperations && SelectedConductorJob is { } job &&
        !job.AllowedActions.IsDefault && job.AllowedActions.Contains(action) && (action == "claim-conductor" ? job.AssignmentRequired : OwnsConductorWork);
    public bool CanClaimConductor => CanConductorAction("claim-conductor");
    public bool CanReviewConductorBriefing => CanConductorAction("review-conductor-briefing");
    public bool CanConfirmConductorConsist => CanConductorAction("confirm-conductor-consist");
    /// <summary>
    /// While a hold is unresolved, readiness needs valid text that records its resolution. Without
    /// a hold the text may be empty, but if any text is given it must be valid.
    /// </summary>
    public bool CanReadyConductor => CanConductorAction("ready-conductor") &&
        (SelectedConductorJob!.HoldText is not null ? ValidEngineerText(ConductorText)
        : ConductorText.Length == 0 || ValidEngineerText(ConductorText));
    /// <summary>
    /// Hold, complete and cancel each require valid text, because that text is sent as the action's
    /// report.
    /// </summary>
    public bool CanHoldConductor => CanConductorAction("hold-conductor") && ValidEngineerText(ConductorText);
    public bool CanReleaseConductor => CanConductorAction("release-conductor");
    public bool CanCompleteConductor => CanConductorAction("complete-conductor") && ValidEngineerText(ConductorText);
    public bool CanCancelConductor => CanConductorAction("cancel-conductor") && ValidEngineerText(ConductorText);
    public AsyncRelayCommand CreateConductorCommand { get; private set; } = null!;
    public AsyncRelayCommand ClaimConductorCommand { get; private set; } = null!;
    public AsyncRelayCommand ReviewConductorBriefingCommand { get; private set; } = null!;
    public AsyncRelayCommand ConfirmConductorConsistCommand { get; private set; } = null!;
    public AsyncRelayCommand ReadyConductorCommand { get; private set; } = null!;
    public AsyncRelayCommand HoldConductorCommand { get; private set; } = null!;
    public AsyncRelayCommand ReleaseConductorCommand { get; private set; } = null!;
    public AsyncRelayCommand CompleteConductorCommand { get; private set; } = null!;
    public AsyncRelayCommand CancelConductorCommand { get; private set; } = null!;
    /// <summary>
    /// A train counts as ready when there are no Conductor jobs at all, or none for this train that
    /// is still open, meaning not completed or cancelled.
    /// </summary>
    private bool ConductorReadyForTrain(Guid trainId) => session?.Operations is not { ConductorJobs.IsDefault: false } operations ||
        !operations.ConductorJobs.Any(job => job.TrainId == trainId && job.Stage != "completed" && job.Stage != "cancelled");
    /// <summary>
    /// Creates the nine Conductor commands, each bound to its Can property, then the freight,
    /// passenger, station cargo and ground crew parts.
    /// </summary>
    private void InitializeConductor()
    {
        CreateConductorCommand = new AsyncRelayCommand(() => ConductorAsync("create-conductor"), () => CanCreateConductor);
        ClaimConductorCommand = new AsyncRelayCommand(() => ConductorAsync("claim-conductor"), () => CanClaimConductor);
        ReviewConductorBriefingCommand = new AsyncRelayCommand(() => ConductorAsync("review-conductor-briefing"), () => CanReviewConductorBriefing);
        ConfirmConductorConsistCommand = new AsyncRelayCommand(() => ConductorAsync("confirm-conductor-consist"), () => CanConfirmConductorConsist);
        ReadyConductorCommand = new AsyncRelayCommand(() => ConductorAsync("ready-conductor"), () => CanReadyConductor);
        HoldConductorCommand = new AsyncRelayCommand(() => ConductorAsync("hold-conductor"), () => CanHoldConductor);
        ReleaseConductorCommand = new AsyncRelayCommand(() => ConductorAsync("release-conductor"), () => CanReleaseConductor);
        CompleteConductorCommand = new AsyncRelayCommand(() => ConductorAsync("complete-conductor"), () => CanCompleteConductor);
        CancelConductorCommand = new AsyncRelayCommand(() => ConductorAsync("cancel-conductor"), () => CanCancelConductor);
        InitializeConductorFreight();
        InitializePassenger();
        InitializeStationCargo();
        InitializeGroundCrew();
    }
    /// <summary>
    /// Must run on the UI thread. The Can check is repeated here, so a direct call cannot bypass
    /// the command gates.
    /// </summary>
    public Task ConductorAsync(string action)
    {
        Dispatcher.UIThread.VerifyAccess();
        bool allowed = action switch
        {
            "create-conductor" => CanCreateConductor,
            "claim-conductor" => CanClaimConductor,
            "review-conductor-briefing" => CanReviewConductorBriefing,
            "confirm-conductor-consist" => CanConfirmConductorConsist,
            "ready-conductor" => CanReadyConductor,
            "hold-conductor" => CanHoldConductor,
            "release-conductor" => CanReleaseConductor,
            "complete-conductor" => CanCompleteConductor,
            "cancel-conductor" => CanCancelConductor,
            _ => false
        };
        // A disallowed action returns at once, sending nothing and leaving the message unchanged.
        if (!allowed) return Task.CompletedTask;
        // The job is captured before sending so the acknowledgement can be checked against the
        // state the action started from.
        SimulationConductorJobObservation previous = SelectedConductorJob!;
        // The command carries the current operations revision. Text is trimmed and sent only for
        // hold, complete and cancel, and for ready when a draft exists. Creation uses a new job
        // id; every other action reuses the existing one.
        var intent = new SimulationOperationsCommand(session!.SessionId, session.Operations.Revision, action, SelectedEngineerJob!.JobId, null, null,
            Text: action is "hold-conductor" or "complete-conductor" or "cancel-conductor"
                ? ConductorText.Trim()
                : action == "ready-conductor" && ConductorText.Length > 0 ? ConductorText.Trim() : null,
            null, null, null,
            ConductorJobId: action == "create-conductor" ? Guid.NewGuid() : previous.ConductorJobId);
        conductorMessage = "Waiting for the Conductor action to be acknowledged and saved.";
        return BeginCommand(async () =>
        {
            SimulationSessionResult result;
            // If the send throws, the outcome is unknown, so the user is told to refresh before
            // trying again; the exception is then rethrown to BeginCommand.
            try { result = await client.SendSimulationOperationsAsync(intent); }
            catch
            { if (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId) conductorMessage = "The Conductor action's outcome is unknown. Refresh trip work before choosing again."; throw; }
            // A response for another session, or a success whose account changed, whose session is
            // missing, or whose acknowledgement does not match the intent, is turned into a failed
            // "simulation_payload_invalid" result.
            if (result.Session is { } remote && remote.SessionId != intent.SessionId)
                result = new(false, result.Account, null, "simulation_payload_invalid");
            else if (result.Success && (result.Account != Context.Account || result.Session is not { } remoteResult ||
                !SimulationConductorValidation.MatchesAcknowledgement(remoteResult, intent, Context.Account.UserId, previous)))
                result = new(false, result.Account, null, "simulation_payload_invalid");
            // The message is set only if the view model is not disposed and is still on the same
            // session, so a late reply cannot overwrite another session's message.
            if (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId)
            {
                string message = result.Success
                    ? action switch
                    {
                        "create-conductor" => "Conductor trip work prepared and saved locally.",
                        "claim-conductor" => "Conductor assignment accepted. Review the briefing and declared consist.",
                        "review-conductor-briefing" => "Your briefing acknowledgement is saved locally.",
                        "confirm-conductor-consist" => "Your consist acknowledgement is saved locally.",
                        "ready-conductor" => "Crew readiness saved locally. The Engineer still needs route and signal authority.",
                        "hold-conductor" => "Crew hold saved locally. Review the train's stopped observation.",
                        "release-conductor" => "Conductor handoff saved locally. A fresh assignment and reviews are required.",
                        "cancel-conductor" => "Cancellation report saved locally. The Engineer can cancel the job.",
                        _ => "Trip report saved locally. The Engineer can complete the job."
                    }
                    : ExplainConductor(result.ErrorMessage);
                conductorMessage = message;
                // The draft is removed only if it still matches the sent text after trimming. For
                // example, sending "brake test" and then typing " done" before the reply keeps the
                // edited draft.
                if (result.Success && intent.Text is not null && conductorDrafts.TryGetValue(intent.JobId, out string? draft) && draft.Trim() == intent.Text) conductorDrafts.Remove(intent.JobId);
            }
            return result;
        }, intent.SessionId, false);
    }
    private void ApplyConductor(bool newSession)
    {
        // Drafts and the message survive refreshes of the same session and are cleared only when a
        // new session is applied.
        if (!newSession) return;
        conductorDrafts.Clear(); conductorMessage = "";
    }
    private void NotifyConductor()
    {
        // Nearly every Conductor property depends on SelectedConductorJob or the draft text, so
        // all of them are announced together.
        foreach (string property in new[] { nameof(SelectedConductorJob), nameof(HasConductorJob), nameof(ConductorMessage), nameof(ConductorText),
            nameof(ConductorAssignment), nameof(ConductorStatus), nameof(ConductorReason), nameof(ConductorHoldText), nameof(ConductorBriefingStatus),
            nameof(ConductorConsistStatus), nameof(ConductorEquipmentSummary), nameof(ConductorEquipmentLines), nameof(ConductorEventLines),
            nameof(CanCreateConductor), nameof(CanClaimConductor), nameof(CanReviewConductorBriefing), nameof(CanConfirmConductorConsist), nameof(CanReadyConductor),
            nameof(CanHoldConductor), nameof(CanReleaseConductor), nameof(CanCompleteConductor), nameof(CanCancelConductor) })
            OnPropertyChanged(property);
        CreateConductorCommand.NotifyCanExecuteChanged(); ClaimConductorCommand.NotifyCanExecuteChanged();
        ReviewConductorBriefingCommand.NotifyCanExecuteChanged(); ConfirmConductorConsistCommand.NotifyCanExecuteChanged();
        ReadyConductorCommand.NotifyCanExecuteChanged(); HoldConductorCommand.NotifyCanExecuteChanged();
        ReleaseConductorCommand.NotifyCanExecuteChanged(); CompleteConductorCommand.NotifyCanExecuteChanged(); CancelConductorCommand.NotifyCanExecuteChanged();
        // The freight, passenger, station cargo and ground crew parts depend on the same
        // selection, so they are refreshed after the Conductor state.
        NotifyConductorFreight();
        NotifyPassenger();
        NotifyStationCargo();
        NotifyGroundCrew();
    }
}
