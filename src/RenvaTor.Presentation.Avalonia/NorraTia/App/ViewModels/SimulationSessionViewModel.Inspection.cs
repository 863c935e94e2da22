/*
 * Drives the Car Inspector workflow for the selected stopped train. Read-only properties turn the
 * cached inspection snapshot and the current work item into status text and enablement flags, and
 * every command routes through InspectionAsync with an action string. InspectionAsync rechecks the
 * matching Can* gate and builds a SimulationInspectionCommand carrying the snapshot revision and
 * assignment generation. It sends that command through client and keeps the reply only if it
 * validates against the intent and the snapshot the intent was built from. InitializeInspection
 * must run before any command property is used, because those properties start as null!.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>Stopped-train Car Inspector evidence and blue-flag controls.</summary>
public sealed partial class SimulationSessionViewModel
{
    /// <summary>
    /// Looks up the selected finding's Id in the snapshot's findings. The result is null when there
    /// is no snapshot, no selection, or the selected id is no longer present after a refresh.
    /// </summary>
    private SimulationInspectionFinding? CurrentFinding =>
        inspection?.Findings.FirstOrDefault(finding => finding.FindingId == inspectionFinding?.Id);

    public bool HasInspection => inspection is not null;
    public bool HasInspectionWork => CurrentInspection is not null;
    public bool HasInspectionFindings => InspectionFindings.Count > 0;
    public bool InspectionHasDefectOutcome => InspectionOutcomeValue == "defect";
    public string InspectionMessage => inspectionMessage;
    public string InspectionActionReason => ExplainInspection(CurrentInspection?.Reason ?? inspection?.CreateReason);
    /// <summary>
    /// Completion is tested before assignment, so a closed report reads as closed even if an
    /// operator is still recorded as assigned.
    /// </summary>
    public string InspectionAssignment => CurrentInspection is not { } work
        ? "Create an inspection for this stopped train, then take the work."
        : work.Status == "completed"
            ? "Inspection report closed. Findings and handoff history are retained."
            : work.AssignedOperatorId == Context.Account.UserId
                ? "Car Inspector: assigned to you."
                : work.AssignedOperatorId is not null
                    ? "Car Inspector: assigned to another operator."
                    : "Inspection assignment is available. Saved protection and findings still apply.";
    /// <summary>
    /// Only non-locomotive cars are counted, and a car counts as observed if any "observe" event
    /// names it, whatever the outcome. For example, 5 equipment entries with 1 locomotive and 2
    /// observed cars gives "2 of 4 cars have a recorded observation." Without current work the text
    /// falls back to the snapshot's car count, or empty when there is no snapshot.
    /// </summary>
    public string InspectionSummary => CurrentInspection is { } work
        ? $"{work.Equipment.Count(car => !car.IsLocomotive && work.Events.Any(entry => entry.Kind == "observe" && entry.CarId == car.RollingStockId))} of {work.Equipment.Count(car => !car.IsLocomotive)} cars have a recorded observation. " +
          $"{(work.SourceMatches ? "" : "The train makeup changed; this report retains its original cars. ")}" +
          $"{(work.Status == "completed" ? "Report completed. " : "Inspection in progress. ")}" +
          $"{(work.ReadyForDeparture ? "Inspection readiness recorded; other crew, route and signal requirements still apply." : "Inspection has not cleared departure.")}"
        : inspection is null ? ""
        : $"{inspection.Equipment.Count(car => !car.IsLocomotive)} actual cars available for inspection.";
    public string InspectionSafetyMessage
    {
        get
        {
            if (inspection is null) return "";
            // A flag is listed when it belongs to the selected train or covers any equipment id in
            // this snapshot. Each matching flag adds its own ownership phrase, so two of your
            // flags read "owned by you, owned by you".
            var ids = inspection.Equipment.Select(car => car.RollingStockId).ToHashSet();
            var flags = inspection.Protections.Where(flag => flag.TrainId == SelectedTrain?.TrainId ||
                flag.EquipmentIds.Any(ids.Contains)).ToArray();
            // MovementRefusal always goes through ExplainInspection, even when null.
            // DepartureRefusal is appended with a separating space only when present.
            return (flags.Length == 0 ? "" : "Blue-flag protection: " +
                string.Join(", ", flags.Select(flag => flag.OwnerOperatorId == Context.Account.UserId ? "owned by you" : "owned by another inspector")) + ". ") +
                ExplainInspection(inspection.MovementRefusal) + (inspection.DepartureRefusal is null ? "" : " " + ExplainInspection(inspection.DepartureRefusal));
        }
    }
    public bool HasInspectionSafetyMessage => InspectionSafetyMessage.Length > 0;
    /// <summary>
    /// Uses the latest observe event for the selected car, so a later clear observation replaces an
    /// earlier defect in this text.
    /// </summary>
    public string InspectionCarStatus => CurrentInspection is { } work && InspectionCar is { } car
        ? work.Events.LastOrDefault(entry => entry.Kind == "observe" && entry.CarId == car.Id) is { } observation
            ? observation.Outcome == "clear"
                ? "An observed-clear report is saved for this car. Review any retained findings below."
                : "A defect observation is saved for this car. Its correction and reinspection remain separate records."
            : "Not yet inspected. Selecting or focusing a car does not record an inspection."
        : "Choose an actual car in train order.";
    /// <summary>
    /// Requires the work to carry a FocusCarId. The title falls back to "Captured car" when the
    /// focused car is not among InspectionCars.
    /// </summary>
    public string InspectionFocusStatus => CurrentInspection is { FocusCarId: { } car } work
        ? $"Current check: {InspectionCars.FirstOrDefault(row => row.Id == car)?.Title ?? "Captured car"} · {work.Focus}"
        : "Begin the selected car check before recording its outcome.";
    public string InspectionFindingDetail => CurrentFinding is { } finding
        ? $"{finding.Severity} · {finding.Focus} · {finding.Status}: {finding.Report}" +
          (finding.ResolutionReport is null ? "" : "\nObserved correction: " + finding.ResolutionReport) +
          (finding.ReinspectionReport is null ? "" : "\nReinspection: " + finding.ReinspectionReport)
        : "Select a saved defect for its correction and reinspection history.";
    /// <summary>
    /// Each event renders as "label · who · session" plus ": text" when text exists, and unknown
    /// kinds become "Inspection event". For example, a claim by this user in this session with no
    /// text gives "Assignment claimed · You · Current session". With no current work the result is
    /// an empty array.
    /// </summary>
    public string[] InspectionHistory => CurrentInspection?.Events.Select(entry =>
        $"{entry.Kind switch
        {
            "create" => "Inspection created",
            "claim" => "Assignment claimed",
            "release" => "Assignment handed off",
            "protect" => "Blue flag applied",
            "release-protection" => "Owner removed blue flag",
            "focus" => "Car check begun",
            "observe" => entry.Outcome == "clear" ? "Observed clear" : "Defect recorded",
            "record-resolution" => "Correction observation recorded",
            "reinspect" => "Reinspection " + entry.Outcome,
            "complete" => "Inspection report completed",
            _ => "Inspection event"
        }} · {(entry.OperatorId == Context.Account.UserId ? "You" : "Another inspector")} · " +
        $"{(entry.SessionId == Session?.SessionId ? "Current session" : "Earlier session")}" +
        $"{(entry.Text is null ? "" : ": " + entry.Text)}").ToArray() ?? [];

    /// <summary>
    /// Base gate shared by every inspection action: the session must be running or paused, nothing
    /// may be busy and a train must be selected.
    /// </summary>
    private bool InspectionActive => Active && observed && !IsBusy && SelectedTrain is not null &&
        session?.Status is "running" or "paused";
    /// <summary>
    /// Stopped means requested and effective step at most 1 and speed exactly 0. A null Observation
    /// fails the pattern, so an unobserved train counts as moving.
    /// </summary>
    private bool InspectionStopped => SelectedTrain?.Observation is { RequestedStep: <= 1, EffectiveStep: <= 1, SpeedMmPerSecond: 0 };
    // A claim is itself the assignment request; every later inspection fact
    // requires this operator to already hold that assignment.
    private bool OwnsInspection => CurrentInspection?.AssignedOperatorId is { } owner && owner == Context.Account.UserId;
    public bool CanReadInspection => InspectionActive;
    public bool CanCreateInspection => InspectionActive && InspectionStopped && (inspection?.CanCreate ?? false);

    /// <summary>
    /// Claim, release and release-protection are allowed while moving, but every other action needs
    /// a stopped train, and the server's AllowedActions must list the action. Claim needs no
    /// ownership. Release-protection needs this user to own a flag on this inspection rather than
    /// hold the assignment. All other actions need the assignment.
    /// </summary>
    private bool InspectionAction(string action) => InspectionActive && (InspectionStopped || action is
        "claim" or "release" or "release-protection") &&
        CurrentInspection is { } work && work.AllowedActions.Contains(action) &&
        (action is "claim" ||
         (action == "release-protection"
             ? inspection is not null && inspection.Protections.Any(flag => flag.InspectionId == work.InspectionId && flag.OwnerOperatorId == Context.Account.UserId)
             : OwnsInspection));

    public bool CanClaimInspection => InspectionAction("claim");
    public bool CanReleaseInspection => InspectionAction("release");
    public bool CanProtectInspection => InspectionAction("protect");
    public bool CanReleaseInspectionProtection => InspectionAction("release-protection");
    /// <summary>
    /// The displayed focus is mapped through FocusValue and must be one of the protocol's focuses.
    /// </summary>
    public bool CanFocusInspection => InspectionAction("focus") && InspectionCar is not null &&
        SimulationInspectionProtocol.Focuses.Contains(FocusValue(InspectionFocus));
    /// <summary>
    /// Report-bearing actions need the confirmation flag plus trimmed text accepted by ValidText.
    /// </summary>
    private bool InspectionReportReady => InspectionConfirmed && SimulationInspectionProtocol.ValidText(InspectionReport.Trim());
    /// <summary>
    /// Observation is only possible for the car and focus already saved by a focus action, so
    /// changing either afterwards disables it until a new focus is saved. A defect also needs a
    /// known severity, while a clear outcome ignores severity.
    /// </summary>
    public bool CanObserveInspection => InspectionAction("observe") && InspectionReportReady &&
        InspectionCar is not null && CurrentInspection is { } selected && selected.FocusCarId == InspectionCar.Id &&
        selected.Focus == FocusValue(InspectionFocus) && InspectionOutcomeValue is not null &&
        (InspectionOutcomeValue == "clear" || SimulationInspectionProtocol.Severities.Contains(InspectionSeverity));
    /// <summary>
    /// A correction can be recorded for any selected finding that is not yet cleared.
    /// </summary>
    public bool CanRecordInspectionResolution => InspectionAction("record-resolution") && InspectionReportReady &&
        CurrentFinding is { Status: not "cleared" };
    /// <summary>
    /// Reinspection is open only after a correction has been recorded for the selected finding.
    /// </summary>
    public bool CanReinspect => InspectionAction("reinspect") && InspectionReportReady &&
        CurrentFinding?.Status == "resolution-recorded" && InspectionOutcomeValue is not null;
    public bool CanCompleteInspection => InspectionAction("complete") && InspectionReportReady;

    public AsyncRelayCommand ReadInspectionCommand { get; private set; } = null!;
    public AsyncRelayCommand CreateInspectionCommand { get; private set; } = null!;
    public AsyncRelayCommand ClaimInspectionCommand { get; private set; } = null!;
    public AsyncRelayCommand ReleaseInspectionCommand { get; private set; } = null!;
    public AsyncRelayCommand ProtectInspectionCommand { get; private set; } = null!;
    public AsyncRelayCommand ReleaseInspectionProtectionCommand { get; private set; } = null!;
    public AsyncRelayCommand FocusInspectionCommand { get; private set; } = null!;
    public AsyncRelayCommand ObserveInspectionCommand { get; private set; } = null!;
    public AsyncRelayCommand RecordInspectionResolutionCommand { get; private set; } = null!;
    public AsyncRelayCommand ReinspectCommand { get; private set; } = null!;
    public AsyncRelayCommand CompleteInspectionCommand { get; private set; } = null!;

    /// <summary>
    /// Each command's CanExecute reuses the matching Can* property that InspectionAsync also
    /// rechecks.
    /// </summary>
    private void InitializeInspection()
    {
        ReadInspectionCommand = new AsyncRelayCommand(() => InspectionAsync("read"), () => CanReadInspection);
        CreateInspectionCommand = new AsyncRelayCommand(() => InspectionAsync("create"), () => CanCreateInspection);
        ClaimInspectionCommand = new AsyncRelayCommand(() => InspectionAsync("claim"), () => CanClaimInspection);
        ReleaseInspectionCommand = new AsyncRelayCommand(() => InspectionAsync("release"), () => CanReleaseInspection);
        ProtectInspectionCommand = new AsyncRelayCommand(() => InspectionAsync("protect"), () => CanProtectInspection);
        ReleaseInspectionProtectionCommand = new AsyncRelayCommand(() => InspectionAsync("release-protection"), () => CanReleaseInspectionProtection);
        FocusInspectionCommand = new AsyncRelayCommand(() => InspectionAsync("focus"), () => CanFocusInspection);
        ObserveInspectionCommand = new AsyncRelayCommand(() => InspectionAsync("observe"), () => CanObserveInspection);
        RecordInspectionResolutionCommand = new AsyncRelayCommand(() => InspectionAsync("record-resolution"), () => CanRecordInspectionResolution);
        ReinspectCommand = new AsyncRelayCommand(() => InspectionAsync("reinspect"), () => CanReinspect);
        CompleteInspectionCommand = new AsyncRelayCommand(() => InspectionAsync("complete"), () => CanCompleteInspection);
    }

    public async Task InspectionAsync(string action)
    {
        // The gate is checked again because the method is public and state may have changed since
        // CanExecute ran. Unknown action strings are ignored.
        if (action switch
        {
            "read" => !CanReadInspection,
            "create" => !CanCreateInspection,
            "claim" => !CanClaimInspection,
            "release" => !CanReleaseInspection,
            "protect" => !CanProtectInspection,
            "release-protection" => !CanReleaseInspectionProtection,
            "focus" => !CanFocusInspection,
            "observe" => !CanObserveInspection,
            "record-resolution" => !CanRecordInspectionResolution,
            "reinspect" => !CanReinspect,
            "complete" => !CanCompleteInspection,
            _ => true
        })
            return;
        // The snapshot is captured before sending so the acknowledgement is validated against the
        // state the command was built from, not one replaced during the await.
        var previous = inspection;
        var read = action == "read";
        var current = CurrentInspection;
        // Read sends revision 0 and no inspection id. Create generates the new id here, and later
        // actions reuse the current id and assignment generation. Car and focus go only with focus
        // and observe, and the outcome only with observe and reinspect. Severity is sent only for
        // a defect observation. A defect observation gets a fresh finding id, while correction and
        // reinspection use the selected finding's id. The null-forgiving operators rely on the
        // Can* gate above.
        var intent = new SimulationInspectionCommand(
            session!.SessionId, read ? 0 : inspection!.Revision, action, SelectedTrain!.TrainId,
            read ? null : action == "create" ? Guid.NewGuid() : current!.InspectionId,
            read || action == "create" ? null : current!.AssignmentGeneration,
            action is "focus" or "observe"
                ? InspectionCar!.Id : null,
            action is "focus" or "observe"
                ? FocusValue(InspectionFocus) : null,
            action is "observe" or "reinspect"
                ? InspectionOutcomeValue : null,
            action == "observe" && InspectionOutcomeValue == "defect"
                ? InspectionSeverity : null,
            action is "observe" or "record-resolution" or
                "reinspect" or "complete"
                ? InspectionReport.Trim() : null,
            action is "record-resolution" or "reinspect"
                ? InspectionFinding!.Id
                : action == "observe" && InspectionOutcomeValue == "defect"
                    ? Guid.NewGuid()
                    : null,
            !read);
        SimulationSessionResult? response = null;
        inspectionMessage = read ? "Loading actual cars and inspection reports." :
            "Waiting for the inspection action to be acknowledged and saved.";
        await BeginCommand(async () =>
        {
            var reply = await client.SendSimulationInspectionAsync(intent);
            // Because && binds tighter than ||, a successful reply must match the current account
            // and pass MatchesAcknowledgement, while a failed reply passes as is. Either way, any
            // returned Session must be for the same session. Anything else becomes a failure with
            // "simulation_payload_invalid", keeping the reply's Account.
            if ((!reply.Success || reply.Account == Context.Account &&
                    SimulationInspectionValidation.MatchesAcknowledgement(reply, intent, Context.Account.UserId, previous)) &&
                (reply.Session is null || reply.Session.SessionId == intent.SessionId))
                return response = reply;
            return response = new SimulationSessionResult(false, reply.Account, null, "simulation_payload_invalid");
        }, intent.SessionId, false);
        // A late reply is dropped if the model was disposed, the scope changed, or a different
        // session or train is now selected. This keeps it from overwriting another train's state,
        // and the message is left unchanged in that case.
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId || SelectedTrain?.TrainId != intent.TrainId)
            return;
        // The snapshot is replaced only on success with an inspection payload, when the reply's
        // Session equals the current session and the train is still observed.
        if (response is { Success: true, Inspection: { } result } && response.Session == session && observed)
        {
            inspection = result;
            // After create, the new work is selected by the id sent in the intent, since the reply
            // is not searched for it.
            if (action == "create") inspectionWork = new(intent.InspectionId!.Value, "");
            // The report is cleared only if its trimmed text still equals what was sent, so edits
            // typed during the wait are kept.
            if (intent.Text is not null && intent.Text == InspectionReport.Trim()) ClearInspectionReport();
            inspectionMessage = action switch
            {
                "read" => "Inspection reports refreshed.",
                "create" => "Inspection created and saved. Take the work before protecting it.",
                "claim" => "Inspection assignment saved. Existing blue flags keep their original owner.",
                "release" => "Inspection handoff saved. Protection and defects remain in force.",
                "protect" => "Your blue flag is applied and saved. The protected equipment cannot move.",
                "release-protection" => "Your blue flag removal is saved. Other holds and unresolved defects still apply.",
                "focus" => "Car and inspection focus saved. Record only what you observed.",
                "observe" => $"Your inspection observation is saved locally.",
                "record-resolution" => "Your correction observation is saved. A separate reinspection is still required.",
                "reinspect" => "Your reinspection report is saved. Review the remaining findings and departure status.",
                _ => "Inspection report saved and handed off. Review readiness and any remaining restrictions."
            };
        }
        else inspectionMessage = ExplainInspection(response?.ErrorMessage);
        NotifyInspection();
    }

    private void ClearInspectionReport()
    {
        // SetProperty raises change notifications so the bound report box and confirmation control
        // empty as well.
        SetProperty(ref inspectionReport, "", nameof(InspectionReport));
        SetProperty(ref inspectionConfirmed, false, nameof(InspectionConfirmed));
    }

    private void ResetInspection()
    {
        // Backing fields are assigned directly, so these lines raise no property change
        // notifications themselves. The focus returns to "Full" and the outcome and severity to
        // empty.
        inspection = null; inspectionWork = null; inspectionCar = null; inspectionFinding = null;
        inspectionReport = ""; inspectionConfirmed = false; inspectionFocus = "Full";
        inspectionOutcome = ""; inspectionSeverity = ""; InspectionWorks.Clear();
        InspectionCars.Clear();
        InspectionFindings.Clear();
        inspectionMessage = "Refresh inspection work to review this train's actual cars and saved findings.";
    }
}
