/*
 * Runs the Maintenance-of-way (track work) part of the simulation session view model: deciding
 * when each action is allowed, building display text from the loaded snapshot, sending actions and
 * adopting the reply. Each command's CanExecute uses a Can* property (the May* checks plus
 * !IsBusy), and TrackWorkAsync re-checks the May* rule itself before building a
 * SimulationTrackWorkCommand. The reply is validated against the intent, the account and the
 * session, and its snapshot is adopted only if the view model is still on the same session and
 * account. NotifyTrackWork then reconciles blocks, work items, selection and confirmation and
 * raises every change. InitializeTrackWork must run before NotifyTrackWork, because
 * NotifyTrackWork calls NotifyCanExecuteChanged on every command.
 */
using System.Collections.Immutable;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    #region Maintenance-of-way state

    /// <summary>
    /// Distinct ids of the checked block rows, in row order, so a block listed twice counts once
    /// toward the 64-block request limit.
    /// </summary>
    private ImmutableArray<Guid> SelectedTrackWorkBlockIds =>
        TrackWorkBlocks.Where(row => row.IsSelected).Select(row => row.BlockId).Distinct().ToImmutableArray();

    /// <summary>
    /// Base gate for every track-work action: the view model is live and on the current scope, the
    /// session is observed and running or paused, and the client supports track work. A null
    /// session fails the status pattern, so later code behind this gate may use session directly.
    /// </summary>
    private bool TrackWorkReady =>
        !disposed && !departing && ScopeCurrent && observed &&
        (session?.Status is "running" or "paused") &&
        client is ISimulationTrackWorkClient;

    /// <summary>
    /// Public Can* properties add !IsBusy so the buttons disable while any command runs;
    /// TrackWorkAsync checks only the May* rules.
    /// </summary>
    private bool TrackWorkIdle => TrackWorkReady && !IsBusy;

    /// <summary>
    /// Reading needs no loaded snapshot, because it is how the first snapshot is obtained.
    /// </summary>
    private bool MayReadTrackWork => TrackWorkReady;

    public bool CanReadTrackWork => TrackWorkIdle && MayReadTrackWork;

    private bool MayRequestTrackWork
    {
        get
        {
            // A request needs a snapshot that allows requests and belongs to the current session.
            if (!TrackWorkReady || trackWork is not { CanRequest: true } snapshot || snapshot.SessionId != session.SessionId)
            {
                return false;
            }

            var blocks = SelectedTrackWorkBlockIds;
            // Requests carry 1 to 64 selected blocks, each still present among the block rows,
            // plus trimmed text that the protocol accepts.
            return !blocks.IsDefaultOrEmpty &&
                   blocks.Length <= 64 &&
                   blocks.All(block => TrackWorkBlocks.Any(row => row.BlockId == block)) &&
                   SimulationTrackWorkProtocol.ValidText(trackWorkRequestText.Trim());
        }
    }

    public bool CanRequestTrackWork => TrackWorkIdle && MayRequestTrackWork;

    /// <summary>
    /// Rules for actions on the selected work: the snapshot belongs to this session, and the work
    /// lists the action in AllowedActions. The safety-sensitive actions also need the confirmation
    /// box checked, and report-clear and cancel also need valid report text; claim and
    /// release-assignment need neither.
    /// </summary>
    private bool MayTrackWorkAction(string action)
    {
        if (!TrackWorkReady || trackWork is not { } snapshot || snapshot.SessionId != session.SessionId)
        {
            return false;
        }

        if (CurrentTrackWork is not { } work || work.AllowedActions.IsDefault || !work.AllowedActions.Contains(action))
        {
            return false;
        }

        if (action is "protect" or "start" or "report-clear" or "release-protection" or "cancel")
        {
            if (!trackWorkConfirmed)
            {
                return false;
            }

            if ((action is "report-clear" or "cancel") &&
                !SimulationTrackWorkProtocol.ValidText(trackWorkReportText.Trim()))
            {
                return false;
            }
        }

        return true;
    }

    public bool CanClaimTrackWork => TrackWorkIdle && MayTrackWorkAction("claim");

    public bool CanRelinquishTrackWork => TrackWorkIdle && MayTrackWorkAction("release-assignment");

    public bool CanProtectTrackWork => TrackWorkIdle && MayTrackWorkAction("protect");

    public bool CanStartTrackWork => TrackWorkIdle && MayTrackWorkAction("start");

    public bool CanReportTrackWorkClear => TrackWorkIdle && MayTrackWorkAction("report-clear");

    public bool CanReleaseTrackWorkProtection => TrackWorkIdle && MayTrackWorkAction("release-protection");

    public bool CanCancelTrackWork => TrackWorkIdle && MayTrackWorkAction("cancel");

    /// <summary>
    /// Built from the snapshot, e.g. Revision 5 with SavedRevision 5 and no protected blocks gives
    /// "Loaded Maintenance-of-way revision 5, saved locally."; Revision 6 with SavedRevision 5
    /// reports unsaved restrictions instead.
    /// </summary>
    public string TrackWorkSummary
    {
        get
        {
            if (trackWork is null)
            {
                return "Load authored blocks before requesting unprotected work.";
            }

            return "Loaded Maintenance-of-way revision " +
                   trackWork.Revision.ToString(CultureInfo.InvariantCulture) +
                   (trackWork.SavedRevision == trackWork.Revision ? ", saved locally." : ", with unsaved restrictions.") +
                   (trackWork.ProtectedBlockIds.IsDefaultOrEmpty
                       ? ""
                       : " Protected limits: " + NamedTrackWorkBlocks(trackWork.ProtectedBlockIds) + ".");
        }
    }

    /// <summary>
    /// Checked in order: no work, finished work, claimed by the signed-in user, claimed by someone
    /// else, then unassigned, worded by whether the status still restricts the track.
    /// </summary>
    public string TrackWorkAssignment
    {
        get
        {
            var work = CurrentTrackWork;
            if (work is null)
            {
                return "Request unprotected work, then claim responsibility before dispatcher protection.";
            }

            if (SimulationTrackWorkProtocol.Finished(work.Status))
            {
                return "This work is closed. There is no active foreman assignment.";
            }

            if (work.AssignedOperatorId.HasValue && work.AssignedOperatorId == Context.Account.UserId)
            {
                return "Foreman assignment: claimed by you.";
            }

            if (work.AssignedOperatorId.HasValue)
            {
                return "Foreman assignment: claimed by another operator.";
            }

            return SimulationTrackWorkProtocol.Restricts(work.Status)
                ? "Foreman assignment is available. Protection remains in force while unassigned."
                : "Foreman assignment is available. This request is not protected.";
        }
    }

    public string TrackWorkStatus
    {
        get
        {
            var work = CurrentTrackWork;
            if (work is null)
            {
                return "Select saved work to review its protection and history.";
            }

            return WorkTitle(work) + ". " + TrackWorkStatusWords(work.Status);
        }
    }

    /// <summary>
    /// Any status not listed, including one the server adds later, falls back to a generic label.
    /// </summary>
    internal static string TrackWorkStatusWords(string status) => status switch
    {
        "requested" => "Unprotected request. This is not permission to work.",
        "protected" => "Protected. These limits are closed to movement until released.",
        "working" => "Working. Protection remains in force.",
        "clear-reported" => "Clear reported. Protection is retained awaiting dispatcher release.",
        "released" => "Released. This work's restriction is removed. Other protections still apply.",
        "cancelled" => "Cancelled. The unprotected request was withdrawn.",
        _ => "Saved track work.",
    };

    /// <summary>
    /// Shows the selected work's saved limits when work is selected; otherwise it previews the
    /// blocks checked for a new request.
    /// </summary>
    public string TrackWorkLimits
    {
        get
        {
            var work = CurrentTrackWork;
            if (work is not null)
            {
                return "Work limits: " + NamedTrackWorkBlocks(work.BlockIds);
            }

            var selected = SelectedTrackWorkBlockIds;
            return selected.IsDefaultOrEmpty
                ? "Choose one or more named blocks for a new unprotected request."
                : "Requested limits: " + NamedTrackWorkBlocks(selected);
        }
    }

    /// <summary>
    /// Keyed on the selected work's status; with no work selected the status is null and the
    /// generic sentence is used.
    /// </summary>
    public string TrackWorkConfirmationText => CurrentTrackWork?.Status switch
    {
        "requested" => "I confirm dispatcher protection of these requested limits, or cancellation of this unprotected request",
        "protected" => "I confirm starting work inside the saved protected limits",
        "working" => "I confirm all workers and equipment are clear and the track can return to normal service",
        "clear-reported" => "I confirm dispatcher release of this work's protection only",
        _ => "I confirm this safety-sensitive Maintenance-of-way action",
    };

    /// <summary>
    /// Each event becomes "action · role · who · session" with ": text" appended when present, e.g.
    /// "… · You · Current session: all clear". The operator is compared with the signed-in account
    /// and the session with the current one.
    /// </summary>
    public string[] TrackWorkHistory
    {
        get
        {
            var work = CurrentTrackWork;
            if (work is null || work.Events.IsDefaultOrEmpty)
            {
                return [];
            }

            return work.Events.Select(entry => string.Concat(
                TrackWorkActionTitle(entry.Action),
                " · ",
                TrackWorkRoleTitle(entry.Role),
                " · ",
                entry.OperatorId == Context.Account.UserId ? "You" : "Another operator",
                " · ",
                entry.SessionId == session?.SessionId ? "Current session" : "Earlier session",
                entry.Text is null ? "" : ": " + entry.Text)).ToArray();
        }
    }

    public AsyncRelayCommand ReadTrackWorkCommand { get; private set; }

    public AsyncRelayCommand RequestTrackWorkCommand { get; private set; }

    public AsyncRelayCommand ClaimTrackWorkCommand { get; private set; }

    public AsyncRelayCommand RelinquishTrackWorkCommand { get; private set; }

    public AsyncRelayCommand ProtectTrackWorkCommand { get; private set; }

    public AsyncRelayCommand StartTrackWorkCommand { get; private set; }

    public AsyncRelayCommand ReportTrackWorkClearCommand { get; private set; }

    public AsyncRelayCommand ReleaseTrackWorkProtectionCommand { get; private set; }

    public AsyncRelayCommand CancelTrackWorkCommand { get; private set; }

    /// <summary>
    /// Binds each command to its action string and Can* predicate. CanExecute is only re-read when
    /// NotifyTrackWork calls NotifyCanExecuteChanged.
    /// </summary>
    private void InitializeTrackWork()
    {
        ReadTrackWorkCommand = new AsyncRelayCommand(() => TrackWorkAsync("read"), () => CanReadTrackWork);
        RequestTrackWorkCommand = new AsyncRelayCommand(() => TrackWorkAsync("request"), () => CanRequestTrackWork);
        ClaimTrackWorkCommand = new AsyncRelayCommand(() => TrackWorkAsync("claim"), () => CanClaimTrackWork);
        RelinquishTrackWorkCommand = new AsyncRelayCommand(() => TrackWorkAsync("release-assignment"), () => CanRelinquishTrackWork);
        ProtectTrackWorkCommand = new AsyncRelayCommand(() => TrackWorkAsync("protect"), () => CanProtectTrackWork);
        StartTrackWorkCommand = new AsyncRelayCommand(() => TrackWorkAsync("start"), () => CanStartTrackWork);
        ReportTrackWorkClearCommand = new AsyncRelayCommand(() => TrackWorkAsync("report-clear"), () => CanReportTrackWorkClear);
        ReleaseTrackWorkProtectionCommand = new AsyncRelayCommand(() => TrackWorkAsync("release-protection"), () => CanReleaseTrackWorkProtection);
        CancelTrackWorkCommand = new AsyncRelayCommand(() => TrackWorkAsync("cancel"), () => CanCancelTrackWork);
    }

    /// <summary>
    /// Must run on the UI thread, since it reads and writes view-model state; VerifyAccess throws
    /// otherwise. It re-checks the action's rule because it is public and may be called without the
    /// command's CanExecute.
    /// </summary>
    public async Task TrackWorkAsync(string action)
    {
        Dispatcher.UIThread.VerifyAccess();

        var allowed = action switch
        {
            "read" => MayReadTrackWork,
            "request" => MayRequestTrackWork,
            "claim" or "release-assignment" or "protect" or "start" or "report-clear" or "release-protection" or "cancel"
                => MayTrackWorkAction(action),
            _ => false,
        };
        if (!allowed || client is not ISimulationTrackWorkClient trackWorkClient)
        {
            return;
        }

        // The pre-send snapshot is kept so the acknowledgement can be checked against the state
        // the action was based on.
        var prior = trackWork;
        var reading = action == "read";
        var requesting = action == "request";
        var work = requesting ? null : CurrentTrackWork;
        // Read sends no id; a request gets a new client-made id so the created work can be
        // selected afterwards; other actions target the selected work, which MayTrackWorkAction
        // has already shown to be non-null.
        var workId = reading ? default(Guid?) : requesting ? Guid.NewGuid() : work.WorkId;
        // Only a request (its description) and report-clear or cancel (the report) send text.
        var text = requesting
            ? trackWorkRequestText.Trim()
            : action is "report-clear" or "cancel" ? trackWorkReportText.Trim() : null;
        // Matches the set of actions that MayTrackWorkAction requires trackWorkConfirmed for.
        var confirmed = action is "protect" or "start" or "report-clear" or "release-protection" or "cancel";

        // A request sends the current revision, the selected blocks and no assignment generation.
        // Other actions send no blocks but send the work's AssignmentGeneration. Read uses
        // revision 0 and no generation because trackWork may still be null before the first load.
        var intent = requesting
            ? new SimulationTrackWorkCommand(
                session.SessionId,
                trackWork.Revision,
                action,
                workId,
                default(long?),
                SelectedTrackWorkBlockIds,
                text,
                false)
            : new SimulationTrackWorkCommand(
                session.SessionId,
                reading ? 0L : trackWork.Revision,
                action,
                workId,
                reading ? default(long?) : work.AssignmentGeneration,
                default(ImmutableArray<Guid>),
                text,
                confirmed);

        SimulationSessionResult response = null;
        // Set before the await so the pending state has its own wording.
        trackWorkMessage = reading
            ? "Loading authored blocks and saved Maintenance-of-way work."
            : "Waiting for the Maintenance-of-way action to be acknowledged and saved.";

        // The reply is rewritten as a failure when the account changed, when it names another
        // session, or when a claimed success does not match the intent; the mismatch case keeps
        // the returned snapshot. The result is also captured in response, which stays null if the
        // callback never assigns it.
        await BeginCommand(async () =>
        {
            var result = await trackWorkClient.SendSimulationTrackWorkAsync(intent, default);
            if (result.Account != Context.Account)
            {
                result = new SimulationSessionResult(false, result.Account, default(SimulationSessionSnapshot), "auth_account_changed");
            }
            else if (result.Session is { } resultSession && resultSession.SessionId != intent.SessionId)
            {
                result = new SimulationSessionResult(false, result.Account, result.Session, "simulation_session_changed");
            }
            else if (result.Success &&
                     !SimulationTrackWorkValidation.MatchesAcknowledgement(result, intent, Context.Account.UserId, prior))
            {
                result = new SimulationSessionResult(false, result.Account, result.Session, "simulation_payload_invalid")
                {
                    TrackWork = result.TrackWork,
                };
            }

            response = result;
            return result;
        }, intent.SessionId, false);

        // The await may outlive the session or the view model; results for a session no longer
        // shown are dropped without touching state.
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId)
        {
            return;
        }

        // The returned snapshot replaces the local one only if it is for this session and the view
        // model is still observing the same session and account.
        if (response?.TrackWork is { } received &&
            received.SessionId == intent.SessionId &&
            response.Session == session &&
            observed &&
            response.Account == Context.Account)
        {
            trackWork = received;
            if (requesting)
            {
                // Selects the new work by the id sent in the request; NotifyTrackWork swaps this
                // placeholder for the matching list item, or for the last item if none matches.
                trackWorkSelection = new SimulationTrackWorkChoice(intent.WorkId.Value, "");
            }

            // Only a verified acknowledgement clears the confirmation, so every later safety
            // action needs a fresh check.
            if (response.Success &&
                SimulationTrackWorkValidation.MatchesAcknowledgement(response, intent, Context.Account.UserId, prior))
            {
                ResetTrackWorkConfirmation();
                // Text is cleared only if it still equals what was sent, so edits typed during the
                // await are kept.
                if (intent.Text is not null &&
                    intent.Text == (requesting ? trackWorkRequestText.Trim() : trackWorkReportText.Trim()))
                {
                    if (requesting)
                    {
                        SetProperty(ref trackWorkRequestText, "", nameof(TrackWorkRequestText));
                    }
                    else
                    {
                        SetProperty(ref trackWorkReportText, "", nameof(TrackWorkReportText));
                    }
                }

                trackWorkMessage = reading
                    ? "Maintenance-of-way refreshed."
                    : action switch
                    {
                        "request" => "Unprotected request saved. This is not permission to work.",
                        "claim" => "Foreman assignment saved. Protection and prior limits stay with this work.",
                        "release-assignment" => "Foreman assignment released. Protection is not released by relinquishing.",
                        "protect" => "Dispatcher protection saved. Other track remains usable.",
                        "start" => "Foreman start saved. Protected limits stay closed to movement.",
                        "report-clear" => "Clear report saved. Protection is retained until dispatcher release.",
                        "release-protection" => "Dispatcher release saved. Other work and protections still apply.",
                        _ => "Unprotected request cancelled and saved.",
                    };
            }
            else
            {
                // A failure that still returned a snapshot: an unsaved revision asks for refresh,
                // otherwise the error is explained using the selected work's status.
                trackWorkMessage = received.SavedRevision != received.Revision
                    ? "Track work changed but was not saved locally. Refresh and retry."
                    : ExplainTrackWork(response.ErrorMessage, CurrentTrackWork?.Status);
            }
        }
        else
        {
            // With no usable snapshot, a null response means the outcome is unknown, since the
            // action may have been applied.
            trackWorkMessage = response is null
                ? "The Maintenance-of-way outcome is unknown. Refresh before choosing again."
                : ExplainTrackWork(response.ErrorMessage, CurrentTrackWork?.Status);
        }

        NotifyTrackWork();
    }

    /// <summary>
    /// Ignored while NotifyTrackWork is syncing rows itself. Otherwise any block change clears the
    /// confirmation, so it always refers to the limits currently shown.
    /// </summary>
    private void OnTrackWorkBlockChanged(SimulationTrackWorkBlockChoice block)
    {
        if (notifyingTrackWork)
        {
            return;
        }

        ResetTrackWorkConfirmation();
        NotifyTrackWork();
    }

    private void ResetTrackWorkConfirmation()
    {
        SetProperty(ref trackWorkConfirmed, false, nameof(TrackWorkConfirmed));
    }

    /// <summary>
    /// Fields are assigned directly without change events; NotifyTrackWork's before/after
    /// comparison and property broadcast report them.
    /// </summary>
    private void ResetTrackWork()
    {
        trackWork = null;
        trackWorkSelection = null;
        trackWorkScope = null;
        TrackWorkBlocks.Clear();
        TrackWorkItems.Clear();
        trackWorkRequestText = "";
        trackWorkReportText = "";
        trackWorkConfirmed = false;
        trackWorkMessage = "Refresh Maintenance-of-way to load authored blocks and saved work.";
    }

    /// <summary>
    /// The guard stops recursion from row and property callbacks raised during the sync. Inputs are
    /// captured first so later rewrites can be detected.
    /// </summary>
    private void NotifyTrackWork()
    {
        if (notifyingTrackWork)
        {
            return;
        }

        notifyingTrackWork = true;
        var inputs = TrackWorkInputs();
        try
        {
            // Drops everything when the scope is stale, there is no session, the session ended, or
            // the snapshot belongs to another session.
            if (!ScopeCurrent ||
                session is null ||
                session.Status == "ended" ||
                (trackWork is not null && trackWork.SessionId != session.SessionId))
            {
                ResetTrackWork();
            }

            var sessionId = session?.SessionId;
            // trackWorkScope records which session the drafts belong to. Moving from one session
            // to another, or to none, wipes drafts and confirmation; the first assignment from
            // null keeps them.
            if (trackWorkScope != sessionId)
            {
                if (trackWorkScope.HasValue)
                {
                    ResetTrackWorkConfirmation();
                    trackWorkRequestText = "";
                    trackWorkReportText = "";
                }

                trackWorkScope = sessionId;
            }

            // If syncing rows to the snapshot changes the checked set, e.g. a checked block
            // disappears, the confirmation is reset. The comparison is order-sensitive.
            var selectedBlocks = SelectedTrackWorkBlockIds;
            SyncTrackWorkBlocks(trackWork is { Blocks.IsDefault: false } blockSnapshot
                ? blockSnapshot.Blocks.ToArray()
                : Array.Empty<SimulationTrackWorkBlock>());
            if (!SelectedTrackWorkBlockIds.SequenceEqual(selectedBlocks))
            {
                ResetTrackWorkConfirmation();
            }

            // The previous selection is kept by id if it still exists; otherwise the last item is
            // chosen, or null when the list is empty. Any change of selection resets the
            // confirmation.
            var workId = trackWorkSelection?.Id;
            Replace(TrackWorkItems, trackWork is { Work.IsDefault: false } workSnapshot
                ? workSnapshot.Work.Select(work => new SimulationTrackWorkChoice(work.WorkId, WorkTitle(work))).ToArray()
                : Array.Empty<SimulationTrackWorkChoice>());

            var selected = TrackWorkItems.FirstOrDefault(row => workId.HasValue && row.Id == workId.Value)
                           ?? TrackWorkItems.LastOrDefault();
            if (selected?.Id != workId)
            {
                ResetTrackWorkConfirmation();
            }

            trackWorkSelection = selected;

            // Raises change events only for the four inputs whose values were rewritten above,
            // comparing with Equals so booleans and strings compare by value.
            foreach (var (before, after) in inputs.Zip(TrackWorkInputs()))
            {
                if (!Equals(before.Value, after.Value))
                {
                    OnPropertyChanged(after.Name);
                }
            }

            // Derived properties are raised every time, since any of them may depend on state
            // changed anywhere above.
            foreach (var name in new[]
                     {
                         nameof(ShowTrackWork), nameof(HasTrackWork), nameof(HasTrackWorkBlocks),
                         nameof(NoTrackWorkBlocks), nameof(HasTrackWorkItems), nameof(TrackWorkMessage),
                         nameof(TrackWorkRequestReason), nameof(HasTrackWorkRequestReason),
                         nameof(CanReadTrackWork), nameof(CanRequestTrackWork), nameof(CanClaimTrackWork),
                         nameof(CanRelinquishTrackWork), nameof(CanProtectTrackWork), nameof(CanStartTrackWork),
                         nameof(CanReportTrackWorkClear), nameof(CanReleaseTrackWorkProtection),
                         nameof(CanCancelTrackWork), nameof(TrackWorkSummary), nameof(TrackWorkAssignment),
                         nameof(TrackWorkStatus), nameof(TrackWorkLimits), nameof(TrackWorkConfirmationText),
                         nameof(TrackWorkHistory),
                     })
            {
                OnPropertyChanged(name);
            }

            // Makes bound buttons re-evaluate their Can* predicates against the new state.
            foreach (var command in new[]
                     {
                         ReadTrackWorkCommand, RequestTrackWorkCommand, ClaimTrackWorkCommand,
                         RelinquishTrackWorkCommand, ProtectTrackWorkCommand, StartTrackWorkCommand,
                         ReportTrackWorkClearCommand, ReleaseTrackWorkProtectionCommand, CancelTrackWorkCommand,
                     })
            {
                command.NotifyCanExecuteChanged();
            }
        }
        finally
        {
            // Cleared in finally so an exception does not leave notifications disabled for good.
            notifyingTrackWork = false;
        }
    }

    /// <summary>
    /// The user-editable fields that NotifyTrackWork may change without going through their
    /// property setters.
    /// </summary>
    private (string Name, object Value)[] TrackWorkInputs() =>
    [
        (nameof(TrackWorkSelection), trackWorkSelection),
        (nameof(TrackWorkRequestText), trackWorkRequestText),
        (nameof(TrackWorkReportText), trackWorkReportText),
        (nameof(TrackWorkConfirmed), trackWorkConfirmed),
    ];

    #endregion
}
