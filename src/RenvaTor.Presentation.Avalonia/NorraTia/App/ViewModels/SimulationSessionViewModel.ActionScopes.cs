/*
 * Holds the captured state behind the session view model's selection predicates and its Hostler,
 * Yardmaster, block-end-lock, manual-switch and schedule actions. Filter classes keep one or more
 * ids and expose predicates that compare runtime contract rows against them. Action classes keep
 * the owning view model and a command intent, and their SendAsync sends the intent through the
 * owner's client. The Hostler, Yardmaster and manual-switch actions turn an acknowledgement that
 * does not fit the intent, the signed-in account or the earlier observation into a failed
 * "simulation_payload_invalid" result. The Hostler, Yardmaster and schedule actions write a user
 * message only while the owner is undisposed, its scope is current and the same session is still
 * open.
 */
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    private sealed partial class OpenHostlerJobFilter
    {
        public Guid trainId;
        /// <summary>
        /// A job counts as open when it belongs to the captured train and its stage is anything
        /// other than "handed-off", so a job at any earlier stage still matches.
        /// </summary>
        internal bool IsOpenHostlerJob(global::RenvaTor.Runtime.Contracts.SimulationHostlerJobObservation job) => job.TrainId == trainId && job.Stage != "handed-off";
    }
    private sealed class HostlerActionClosure
    {
        public SimulationSessionViewModel owner;
        public global::RenvaTor.Runtime.Contracts.SimulationOperationsCommand intent;
        public global::RenvaTor.Runtime.Contracts.SimulationHostlerJobObservation previous;
        public string action;
        /// <summary>
        /// Sends the Hostler intent, checks the reply against the intent and the job as it was
        /// before sending, updates the owner's Hostler state only if the same session is still
        /// open, and returns the possibly replaced result to the caller.
        /// </summary>
        internal async Task<global::RenvaTor.Runtime.Contracts.SimulationSessionResult> SendAsync()
        {
            try
            {
                var result = await owner.client.SendSimulationOperationsAsync(intent);
                // The open session is read after the await, so the scope check compares against
                // the session open when the reply arrived, not the one open when the intent was
                // sent.
                Guid? current = owner.session?.SessionId;
                // Because && binds tighter than ||, a reply naming a different session is rejected
                // even when it reports failure. A successful reply is rejected if its account
                // differs, it has no session, or the acknowledgement does not match. The
                // replacement keeps the returned account but drops the session.
                if (result.Session != null && result.Session.SessionId != intent.SessionId ||
                    result.Success && (result.Account != owner.Context.Account
                        || result.Session is not { } session || !SimulationHostlerValidation.MatchesAcknowledgement(session, intent, owner.Context.Account.UserId, previous)))
                    result = new(false, result.Account, null,
                        "simulation_payload_invalid");

                // A completed Hostler action is evidence about its
                // immutable account/load principal. Never attach it to
                // whichever simulation happens to be open after a logout,
                // login or scope switch.
                if (!owner.disposed && owner.ScopeCurrent && current == intent.SessionId)
                {
                    // A rejected acknowledgement reaches ExplainHostler as
                    // "simulation_payload_invalid", the same way a server error code does.
                    owner.hostlerMessage = result.Success
                        ? $"{HostlerActionTitle(action)} saved locally. Other movement authority and mechanical holds still apply."
                        : ExplainHostler(result.ErrorMessage);
                    if (result.Success)
                    {
                        // After a successful create, the view switches to the newly created job
                        // and leaves new-plan mode, so the plan just saved is the one on screen.
                        if (action == "create-hostler")
                        {
                            owner.hostlerViewedJob
                                = intent.JobId;
                            owner.hostlerNewPlan = false;
                        }
                        // The written service record is now committed, and moving
                        // passed-service evidence off an awaiting-service request is
                        // itself how that request is answered. Leave an unwritten
                        // note, or a request still awaiting one, untouched.
                        if (action == "record-hostler-service"
                            && owner.HostlerEvidence.Trim() == intent.Text)
                            owner.hostlerEvidence = "";
                    }
                }
                // The result is returned whether or not the scope check passed, so the caller can
                // still see the outcome after a scope change.
                return result;
            }
            catch
            {
                // There is no captured session id here, so the live session is compared directly.
                // The exception is rethrown after the message is set, so the caller still sees the
                // fault.
                if (!owner.disposed && owner.ScopeCurrent && owner.session?.SessionId == intent.SessionId)
                    owner.hostlerMessage = "The Hostler outcome is unknown. Refresh saved work before choosing again.";
                throw;
            }
        }
    }
    private sealed class FormationUnitFilter
    {
        public Guid? unitId;
        internal bool Matches(SimulationFormationChoice unit) => unit.Equipment.RollingStockId == unitId;
    }
    private sealed class InspectionFilter
    {
        public Guid id;
        internal bool Matches(global::RenvaTor.Runtime.Contracts.SimulationInspectionWork work) => work.InspectionId
                            == id;
    }
    private sealed class YardmasterActionClosure
    {
        public SimulationSessionViewModel owner;
        public global::RenvaTor.Runtime.Contracts.SimulationOperationsCommand intent;
        public global::RenvaTor.Runtime.Contracts.SimulationYardmasterJobObservation previous;
        public string action;
        internal async Task<global::RenvaTor.Runtime.Contracts.SimulationSessionResult> SendAsync()
        {
            try
            {
                // Follows the same validate-then-scope pattern as the Hostler action, using the
                // Yardmaster acknowledgement check and the Yardmaster job as it was before
                // sending.
                var result = await owner.client.SendSimulationOperationsAsync(intent);
                Guid? current = owner.session?.SessionId;
                if (result.Session != null && result.Session.SessionId != intent.SessionId ||
                    result.Success && (result.Account != owner.Context.Account
                        || result.Session is not { } session || !SimulationYardmasterValidation
                                .MatchesAcknowledgement(session, intent,
                                    owner.Context.Account.UserId, previous)))
                    result = new(false, result.Account, null,
                        "simulation_payload_invalid");
                if (!owner.disposed && owner.ScopeCurrent && current == intent.SessionId)
                {
                    owner.yardmasterMessage = result.Success
                        ? $"{YardmasterActionTitle(action)} saved locally. Route, signal and other crew requirements still apply."
                        : ExplainYardmaster(result.ErrorMessage);
                    // Confirmation is reset only when the intent carried a plan, so the next plan
                    // needs a fresh confirmation; actions without a plan leave it alone.
                    if (result.Success && intent.YardmasterPlan is not null)
                        owner.yardmasterConfirmed = false;
                }
                return result;
            }
            catch
            {
                if (!owner.disposed && owner.ScopeCurrent && owner.session?.SessionId == intent.SessionId)
                    owner.yardmasterMessage = "The Yardmaster action's outcome is unknown. Refresh saved work before choosing again.";
                throw;
            }
        }
    }
    private sealed class BlockCellFilter
    {
        public global::RenvaTor.Runtime.Contracts.BlockEndLockObservation row;
        /// <summary>
        /// Both predicates apply the same block test to the captured row's BlockId; they are kept
        /// separate for use at different call sites.
        /// </summary>
        internal bool MatchesCell(global::RenvaTor.Runtime.Contracts.SimulationDiagramCell cell) => IsBlockCell(cell, row.BlockId);
        internal bool MatchesCandidate(global::RenvaTor.Runtime.Contracts.SimulationDiagramCell candidate) => IsBlockCell(candidate, row.BlockId);
    }
    private sealed class BlockEndLockClosure
    {
        public SimulationSessionViewModel owner;
        public global::RenvaTor.Runtime.Contracts.SimulationDispatchCommand intent;
        public string refused;
        internal async Task<global::RenvaTor.Runtime.Contracts.SimulationSessionResult> SendAsync()
        {
            // The reply gets no acknowledgement validation here. An exception leaves refused
            // untouched and propagates to the caller.
            var result = await owner.client.SendSimulationDispatchAsync(intent);
            // On success refused becomes null. Otherwise it holds the error message, or
            // "block_end_lock_outcome_unknown" when the message is null or whitespace.
            refused = result.Success ? null : string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "block_end_lock_outcome_unknown" : result.ErrorMessage;
            return result;
        }
    }
    private sealed class DispatchSelectionFilter
    {
        public string turnoutId;
        public Guid? routeId;
        public Guid? signalId;
        public Guid? pendingTrainId;
        /// <summary>
        /// Each predicate compares a row's id with one captured selection id, so a row matches only
        /// the turnout, route, signal or pending train selected when the filter was filled.
        /// </summary>
        internal bool MatchesTurnout(global::RenvaTor.Runtime.Contracts.SimulationTurnoutObservation row) => row.TurnoutId == turnoutId;
        internal bool MatchesRoute(global::RenvaTor.Runtime.Contracts.SimulationRouteObservation row) => row.RouteId == routeId;
        internal bool MatchesSignal(global::RenvaTor.Runtime.Contracts.SimulationSignalObservation row) => row.SignalNodeId == signalId;
        internal bool MatchesPendingTrain(SimulationTrainViewModel row) => row.TrainId == pendingTrainId;
    }
    private sealed class ManualSwitchRequestFilter
    {
        public SimulationSessionViewModel owner;
        public global::RenvaTor.Runtime.Contracts.SimulationManualSwitchRequest request;
        /// <summary>
        /// Assumes the owner has an open session whenever this predicate runs; it picks out
        /// timed-out requests from that session only.
        /// </summary>
        internal bool IsTimedOutInSession(global::RenvaTor.Runtime.Contracts.SimulationManualSwitchRequest row) => row.SessionId == owner.session!.SessionId
                        && row.State == "TimedOut";
        internal bool MatchesTurnout(global::RenvaTor.Runtime.Contracts.SimulationTurnoutObservation row) => row.TurnoutId
                            == request.TurnoutId;
        internal bool MatchesRoute(global::RenvaTor.Runtime.Contracts.SimulationRouteObservation row) => row.RouteId == request.RouteId;
        internal bool MatchesChoice(SimulationManualSwitchRequestChoice row) => row.Request?.RequestId == request.RequestId;
    }
    private sealed class ManualSwitchDispatchClosure
    {
        public SimulationSessionViewModel owner;
        public global::RenvaTor.Runtime.Contracts.SimulationDispatchCommand intent;
        public global::RenvaTor.Runtime.Contracts.SimulationDispatchSnapshot previous;
        public global::RenvaTor.Runtime.Contracts.SimulationSessionResult response;
        internal async Task<global::RenvaTor.Runtime.Contracts.SimulationSessionResult> SendAsync()
        {
            var result = await owner.client.SendSimulationDispatchAsync(intent);
            // Unlike the Hostler check, the session-id mismatch is the last clause, but grouping
            // still makes a wrong session reject failed replies too.
            if (result.Success && (result.Account != owner.Context.Account
                    || result.Session is not { } session || !SimulationManualSwitchValidation
                        .MatchesAcknowledgement(session, intent,
                            owner.Context.Account.UserId, previous)) ||
                result.Session is { } dispatch && dispatch.SessionId != intent.SessionId)
                result = new(false, result.Account, null,
                    "simulation_payload_invalid");
            // The final result is also kept in response so code holding the closure can read it
            // after the await without the returned task.
            response = result;
            return result;
        }
    }
    private sealed class ManualSwitchChoiceFilter
    {
        public Guid? requestId;
        public SimulationManualSwitchActorChoice actor;
        internal bool MatchesRequest(SimulationManualSwitchRequestChoice row) => row.Request?.RequestId == requestId;
        /// <summary>
        /// Role, job id and assignment generation must all match. For example, an actor whose job
        /// was reassigned carries a new generation and no longer matches the captured choice.
        /// </summary>
        internal bool MatchesActor(SimulationManualSwitchActorChoice row) => row.Role == actor?.Role && row.JobId == actor?.JobId
                            && row.AssignmentGeneration == actor?.AssignmentGeneration;
    }
    private sealed class ScheduleActionClosure
    {
        public SimulationSessionViewModel owner;
        public global::RenvaTor.Runtime.Contracts.SimulationScheduleCommand intent;
        public string action;
        public Guid? runId;
        public Func<global::RenvaTor.Runtime.Contracts.SimulationScheduleRunObservation, bool> startingRunFilter;
        internal async Task<global::RenvaTor.Runtime.Contracts.SimulationSessionResult> SendAsync()
        {
            try
            {
                var result = await owner.client.SendSimulationScheduleAsync(intent);
                Guid? current = owner.session?.SessionId;
                // The message is written only in scope, but the result is returned either way. A
                // failed result always goes through ExplainSchedule.
                if (!owner.disposed && owner.ScopeCurrent && current == intent.SessionId)
                    owner.scheduleMessage = result.Success ? (action switch
                    {
                        "start" when result.Session?.Schedules?.Runs.Any(startingRunFilter
                                            ??= IsStartingRun) == true =>
                                "Start request accepted. The train is waiting for a safe departure within its authored window.",
                        "start" => "Schedule start accepted. Follow the train's actual progress below.",
                        "cancel" when runId is not null =>
                                "Cancellation accepted. The train stops and its route protection is released when safe.",
                        "cancel" => "Every start the schedule was waiting to make was withdrawn. Nothing starts from them now.",
                        _ => "Recovery accepted. The train must obtain a safe route before continuing."
                    }) : ExplainSchedule(result.ErrorMessage);
                return result;
            }
            catch
            {
                if (!owner.disposed && owner.ScopeCurrent && owner.session?.SessionId == intent.SessionId)
                    owner.scheduleMessage = "The schedule action's outcome is unknown. Refresh its current progress before choosing again.";
                throw;
            }
        }
        /// <summary>
        /// A run counts as starting only when its schedule and train both equal the intent's and
        /// its status is exactly "starting".
        /// </summary>
        internal bool IsStartingRun(global::RenvaTor.Runtime.Contracts.SimulationScheduleRunObservation row) => row.ScheduleId == intent.ScheduleId
            && row.TrainId == intent.TrainId && row.Status == "starting";
    }
    private sealed class ScheduleSelectionFilter
    {
        public Guid? selectedId;
        public Guid? trainId;
        public SimulationSessionViewModel owner;
        internal bool MatchesSchedule(global::RenvaTor.Runtime.Contracts.SimulationScheduleObservation row) => row.ScheduleId == selectedId;
        internal bool MatchesTrain(SimulationTrainViewModel row) => row.TrainId == trainId;
    }
    private sealed class ScheduleRunIndexFilter
    {
        public int i;
        public SimulationSessionViewModel.ScheduleSelectionFilter selection;
        /// <summary>
        /// i and the owner's ScheduleRuns are read each time the predicate runs, not when the
        /// filter is built, so i must be in range of the list at that moment.
        /// </summary>
        internal bool MatchesRun(global::RenvaTor.Runtime.Contracts.SimulationScheduleRunObservation row) => row.RunId == selection.owner.ScheduleRuns[i].RunId;
    }
    private sealed class ScheduleRunViewFilter
    {
        public global::RenvaTor.Runtime.Contracts.SimulationScheduleRunObservation row;
        /// <summary>
        /// Pairs a run view model with its observation by RunId alone.
        /// </summary>
        internal bool Matches(SimulationScheduleRunViewModel current) => current.RunId == row.RunId;
    }
    private sealed class EngineerJobFilter
    {
        public Guid trainId;
        /// <summary>
        /// An engineer job on the captured train stays open at every stage except "completed" and
        /// "cancelled".
        /// </summary>
        internal bool IsOpenEngineerJob(global::RenvaTor.Runtime.Contracts.SimulationEngineerJobObservation job) => job.TrainId == trainId && job.Stage is not "completed" and not "cancelled";
    }
}
