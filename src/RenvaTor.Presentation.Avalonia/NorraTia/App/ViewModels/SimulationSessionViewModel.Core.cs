/*
 * Drives a local simulation session from the UI: commands go to the account client, and every
 * snapshot that comes back is checked before it replaces local state. Each command goes through
 * BeginCommand, which raises commandEpoch so that any older read finishing later cannot overwrite
 * newer results. Apply is the single place where results become state. It rejects snapshots that
 * belong to another account or scope, or that move a revision backwards. It then reconciles the
 * train and edge collections in place so selections survive. Departure waits for pending work,
 * reconciles state or ends the session, and only then allows the owner to leave.
 */
using System.Collections.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using AccountClient = RenvaTor.Presentation.Accounts.ISimulationSessionClient;
using NativeSimulationContext = RenvaTor.Presentation.Accounts.NativeSimulationContext;

namespace NorraTia.App.ViewModels;

/// <summary>Shows the accepted local simulation and forwards only current-scope intent.</summary>
public sealed partial class SimulationSessionViewModel :
    ObservableObject,
    IAsyncDisposable
{
    /// <summary>
    /// Reads the backend session state for a given command epoch. The epoch lets a read that
    /// started before a newer command be discarded instead of applied.
    /// </summary>
    private async Task ReadCoreAsync(long epoch)
    {
        try
        {
            var result =
                await client.GetSimulationSessionAsync();
            // A result is applied only if nothing has changed since the read began: the view model
            // is not disposed, no departure has started, no command has raised the epoch, and the
            // scope still matches.
            if (disposed is false &&
                departing is false &&
                epoch == commandEpoch &&
                ScopeCurrent)
            {
                Apply(result, true);
            }
        }
        catch
        {
            // Failures are reported even while departing, but only when no newer command has
            // superseded this read. Otherwise the newer command's message would be replaced.
            if (disposed is false &&
                epoch == commandEpoch)
            {
                // Clearing observed marks local state as unreconciled. PrepareDepartureAsync uses
                // this to force a fresh read before leaving.
                observed = false;
                message = "Simulation status is unavailable. Refresh to reconcile.";
                NotifyState();
            }
        }
    }

    /// <summary>Starts or forms session.</summary>
    public Task StartAsync()
    {
        // When starting is not allowed or no profile is chosen, the method returns a completed
        // task, so callers can await it without a null check.
        if (!CanStartChosenSession ||
            RequestedSessionProfile is not { } profile)
        {
            return Task.CompletedTask;
        }

        return BeginCommand(() => client.StartSimulationSessionAsync(new(
            Context.OrganizationId,
            Context.MountId,
            Context.LayoutId,
            Context.DefinitionRevision)
        {
            Profile = profile,
            EpisodeEraCode = EpisodeEra?.Code
        }));
    }

    /// <summary>Applies selected target.</summary>
    public Task ApplyThrottleAsync()
    {
        if (!CanDrive || SelectedTrain is not { } train)
        {
            return Task.CompletedTask;
        }
        // Maps a 0–100 percentage to a speed step. Zero or a negative value sends 0. A positive
        // value is scaled to 1–127 and then shifted up by one. For example, 50 gives
        // Math.Round(63.5) = 64 with banker's rounding, then 65. 100 gives 128, and 0.1 rounds to
        // 0, is clamped to 1, and becomes 2.
        var speed = train.RequestedSpeed <= 0
            ? 0
            : 1 + Math.Clamp((int)Math.Round(
                train.RequestedSpeed * 127d / 100d), 1, 127);
        var engineerJob = CurrentEngineerAssignment(train.TrainId);
        var hostler = ActiveHostler(train.TrainId);
        // An active hostler's job and generation take priority over the current engineer
        // assignment. The assignment generation travels with the job id so the backend can tell
        // which assignment issued the command.
        var intent = new SimulationSessionCommand(
            session!.SessionId,
            "throttle",
            train.TrainId,
            Forward: train.RequestedForward,
            SpeedStep: speed)
        {
            EngineerJobId = hostler?.HostlerJobId ?? engineerJob?.JobId,
            EngineerAssignmentGeneration = hostler?.AssignmentGeneration ??
                engineerJob?.AssignmentGeneration
        };
        return BeginCommand(() =>
            client.SendSimulationCommandAsync(intent));
    }

    /// <summary>Places selected train.</summary>
    public Task PlaceTrainAsync()
    {
        if (!CanPlace)
        {
            return Task.CompletedTask;
        }
        // The null-forgiving accesses depend on CanPlace having been true just above. Train length
        // is sent only when the user edited it and it is positive; otherwise null is sent.
        var intent = new SimulationSessionCommand(
            session!.SessionId,
            "place",
            SelectedTrain!.TrainId,
            SelectedEdge!.EdgeId,
            (double)PlacementOffset!.Value,
            PlacementForward,
            LengthMm: lengthEdited && TrainLength is > 0
                ? (double)TrainLength.Value
                : null);
        return BeginCommand(() =>
            client.SendSimulationCommandAsync(intent));
    }

    /// <summary>Sends an untargeted action.</summary>
    public Task SendAsync(string action)
    {
        // Only the four session-wide actions are accepted. Any other string, or a call while busy
        // or inactive, does nothing.
        if (!Active || IsBusy || (action is not ("pause" or "resume" or "save" or "end")))
        {
            return Task.CompletedTask;
        }

        var intent = new SimulationSessionCommand(session!.SessionId, action);
        return BeginCommand(() =>
            client.SendSimulationCommandAsync(intent));
    }

    /// <summary>Sends stop intent.</summary>
    public Task StopAsync(Guid? trainId = null)
    {
        if (!CanStop)
        {
            return Task.CompletedTask;
        }
        // While a command is still running, stop requests are merged into one queued stop.
        // Repeated presses return the same task. The queued stop always targets every train,
        // because it calls StopAsync with null, so a per-train id given here is not kept.
        if (!command.IsCompleted || stopWaiting)
        {
            if (stopWaiting)
            {
                return queuedStop;
            }
            stopWaiting = true;
            message = "Stop requested. Waiting for the current command to settle.";
            NotifyState();
            return queuedStop = StopAfterCommandAsync(command);
        }

        // When nothing is in flight, the stop is sent at once with the optional train id; a null
        // id means no specific train.
        var intent = new SimulationSessionCommand(
            session!.SessionId, "stop", trainId);
        return BeginCommand(() =>
            client.SendSimulationCommandAsync(intent));
    }

    private async Task StopAfterCommandAsync(Task prior)
    {
        // Runs a stop only after the in-flight command settles, so the stop never races that
        // command.
        await prior;
        // stopWaiting must be cleared before calling StopAsync again. Otherwise StopAsync would
        // see the flag and simply return this same queued task.
        stopWaiting = false;
        // CanStop is checked again because the prior command may have ended the session or changed
        // what can be stopped.
        if (CanStop)
        {
            await StopAsync(null);
        }
        NotifyState();
    }

    /// <summary>
    /// Every command passes through here. It sets the busy flag and raises commandEpoch so that
    /// reads already in flight discard their results. The returned task is stored in command, which
    /// StopAsync and PrepareDepartureAsync wait on.
    /// </summary>
    private Task BeginCommand(
        Func<Task<SimulationSessionResult>> send,
        Guid? expectedSessionId = null,
        bool fenceAbsentSession = false)
    {
        busy = true;
        commandEpoch++;
        message = "Waiting for the backend to acknowledge the action.";
        NotifyState();
        return command = CommandCoreAsync(
            send,
            expectedSessionId,
            fenceAbsentSession);
    }

    /// <summary>
    /// Applies a result as either a read (isRead true) or a command acknowledgement; the two cases
    /// produce different status messages. It updates observed, session, the train and edge
    /// collections, and the derived sections, and it always ends by raising state notifications.
    /// </summary>
    private void Apply(
        SimulationSessionResult result,
        bool isRead)
    {
        // A result for a different account is never applied, and state is marked unobserved.
        if (result.Account != Context.Account)
        {
            observed = false;
            message = "The account changed. Reopen the selected layout.";
            NotifyState();
            return;
        }
        ObserveRecoveryOutcome(result);
        if (result.Session is { } snapshot)
        {
            // Rejects a snapshot that belongs to a different organization, mount, layout or
            // definition revision, or whose train or edge arrays are default. For the same
            // session, it also rejects a snapshot where any section goes backwards: the session
            // revision, dispatch, clock, or schedules. A clock with an equal revision but an
            // earlier time also counts as older. A changed profile is rejected too. So is an
            // operations section that is missing or older in either its revision or its saved
            // revision.
            if (snapshot.OrganizationId != Context.OrganizationId ||
                snapshot.MountId != Context.MountId ||
                snapshot.LayoutId != Context.LayoutId ||
                snapshot.DefinitionRevision != Context.DefinitionRevision ||
                snapshot.Trains.IsDefault ||
                snapshot.PlacementEdges.IsDefault ||
                (session is { } prior &&
                    snapshot.SessionId == prior.SessionId &&
                    (snapshot.Revision < prior.Revision ||
                        (snapshot.Dispatch is { } priorDispatch &&
                            prior.Dispatch is { } acceptedDispatch &&
                            priorDispatch.Revision <
                                acceptedDispatch.Revision) ||
                        (snapshot.Clock is { } priorClock &&
                            prior.Clock is { } acceptedClock &&
                            (priorClock.Revision < acceptedClock.Revision ||
                                (priorClock.Revision ==
                                        acceptedClock.Revision &&
                                    priorClock.Time <
                                        acceptedClock.Time))) ||
                        (snapshot.Schedules is { } priorSchedules &&
                            prior.Schedules is { } acceptedSchedules &&
                            priorSchedules.Revision <
                                acceptedSchedules.Revision) ||
                        snapshot.Profile != prior.Profile ||
                        (prior.Operations is { } acceptedOperations &&
                            (snapshot.Operations is not { } priorOperations ||
                                priorOperations.Revision <
                                    acceptedOperations.Revision ||
                                priorOperations.SavedRevision <
                                    acceptedOperations.SavedRevision)))))
            {
                observed = false;
                message = "A stale simulation response was ignored. Refresh to reconcile.";
                NotifyState();
                return;
            }
            // A snapshot with an older completed tick for the same session does not replace state.
            // Only the message is updated.
            if (session is { } current &&
                snapshot.SessionId == current.SessionId &&
                snapshot.CompletedTick < current.CompletedTick)
            {
                if (result.Success is false)
                {
                    message = Explain(result.ErrorMessage);
                }
                else if (isRead is false)
                {
                    message =
                        snapshot.Reason is { } reason ? Explain(reason) :
                        snapshot.Status == "ended"
                            ? "Session ended and saved locally. Cloud upload status is reported separately."
                            : "Changes applied.";
                }
                NotifyState();
                return;
            }

            // The collections are cleared when the session changes, so trains from the previous
            // session cannot be matched by id.
            var newSession = session?.SessionId != snapshot.SessionId;
            if (newSession)
            {
                Trains.Clear();
                SelectedTrain = null;
            }
            session = snapshot;
            observed = true;
            var selectedId = SelectedTrain?.TrainId;

            // Walks backwards so RemoveAt does not shift the indexes still to be visited. Only
            // trains missing from the snapshot are removed, and the others are kept as the same
            // objects.
            for (var i = Trains.Count - 1; i >= 0; i--)
            {
                if (!snapshot.Trains.Any(row => row.TrainId == Trains[i].TrainId))
                {
                    Trains.RemoveAt(i);
                }
            }
            // Existing rows are updated in place and only new ids are added. Keeping the same
            // objects keeps bindings and the selection stable.
            foreach (var row in snapshot.Trains)
            {
                var existing =
                    Trains.FirstOrDefault(train => train.TrainId == row.TrainId);
                if (existing is null)
                {
                    Trains.Add(new(row));
                }
                else
                {
                    existing.Update(row);
                }
            }
            // Keeps the previous selection by id when it still exists, and falls back to the first
            // train otherwise. This gives null when there are no trains.
            SelectedTrain =
                Trains.FirstOrDefault(row => row.TrainId == selectedId) ??
                Trains.FirstOrDefault();

            // The edge list is rebuilt only when its contents differ, which avoids resetting the
            // selected edge on every refresh. The edge selection follows the same keep-by-id rule
            // as trains.
            if (!PlacementEdges.SequenceEqual(snapshot.PlacementEdges))
            {
                var selectedEdge = SelectedEdge?.EdgeId;
                PlacementEdges.Clear();
                foreach (var edge in snapshot.PlacementEdges)
                {
                    PlacementEdges.Add(edge);
                }

                SelectedEdge = PlacementEdges.FirstOrDefault(
                    row => row.EdgeId == selectedEdge) ??
                    PlacementEdges.FirstOrDefault();
            }
            // A new session makes each section apply helper treat its data as a fresh start
            // instead of a continuation.
            ApplyDispatch(snapshot.Dispatch, newSession);
            ApplyClock(snapshot.Clock, newSession);
            ApplySchedules(snapshot.Schedules, newSession);
            ApplyOperations(snapshot.Operations, newSession);
            ApplyStartingPositions(snapshot.StartingPositions);
        }
        else if (result.Success && isRead)
        {
            // A successful read with no session means none exists, so all local state is cleared
            // and the cleared state counts as observed.
            session = null;
            observed = true;
            Trains.Clear();
            PlacementEdges.Clear();
            SelectedTrain = null;
            SelectedEdge = null;
            ApplyDispatch(null, true);
            ApplyClock(null, true);
            ApplySchedules(null, true);
            ApplyOperations(null, true);
            ApplyStartingPositions(null);
        }
        else
        {
            // A command result without a session, or any failed result, leaves state as it was but
            // marks it unreconciled.
            observed = false;
        }
        // Success messages, in order of priority: the session's own reason, then the ended notice,
        // then read guidance or "Changes applied.". A failure shows the explained error message.
        message = result.Success
            ? result.Session?.Reason is { } automaticReason ? Explain(automaticReason) :
                result.Session?.Status == "ended"
            ? "Session ended and saved locally. Cloud upload status is reported separately."
            : isRead ? "Virtual trains only. Select a train, place it on a track, then apply its throttle."
                : "Changes applied."
            : Explain(result.ErrorMessage);
        NotifyState();
    }

    /// <summary>Prepares this owner to leave its independent workspace.</summary>
    public async Task<bool> PrepareDepartureAsync(bool closing)
    {
        // Must run on the UI thread, because it changes observable collections and state directly.
        Dispatcher.UIThread.VerifyAccess();
        if (disposed)
        {
            return true;
        }

        // Setting departing and raising the epoch stops any result that arrives later from being
        // applied while the method waits.
        departing = true;
        commandEpoch++;
        NotifyState();
        // Waits for every tracked task, then drains the client's queues, so the outcome of each
        // earlier action is known before deciding anything.
        await Task.WhenAll(
            command, queuedStop, read, paperworkWork, tryItWork);
        await client.DrainSimulationAsync(true);
        if (client is global::RenvaTor.Presentation.Accounts.ISimulationRecoveryClient
            recovery)
        {
            await recovery.DrainSimulationRecoveryAsync();
        }
        if (client is global::RenvaTor.Presentation.Accounts.ICrewPaperworkClient paperwork)
        {
            await paperwork.DrainCrewPaperworkAsync();
        }
        // If local state is unreconciled, it is read again. Departure is blocked unless that read
        // succeeds for the same account and Apply accepts it.
        if (ScopeCurrent && !observed)
        {
            try
            {
                var reconciled =
                    await client.GetSimulationSessionAsync();
                await client.DrainSimulationAsync(true);
                if (!reconciled.Success ||
                    reconciled.Account != Context.Account)
                {
                    message = "The session's outcome is still unknown. Refresh before leaving.";
                    departing = false;
                    NotifyState();
                    return false;
                }
                Apply(reconciled, true);
                if (!observed)
                {
                    departing = false;
                    NotifyState();
                    return false;
                }
            }
            catch
            {
                message = "The session's outcome is still unknown. Refresh before leaving.";
                departing = false;
                NotifyState();
                return false;
            }
        }
        // A session that has not ended is ended here. Departure succeeds only if the reply reports
        // the same session as ended; any other reply or an exception keeps the owner in place.
        if (session is { } active && active.Status is not "ended" && ScopeCurrent)
        {
            try
            {
                var intent = new SimulationSessionCommand(
                    active.SessionId, "end");
                var reconciled = await client.SendSimulationCommandAsync(intent);
                await client.DrainSimulationAsync(true);
                if (reconciled.Success is false ||
                    reconciled.Account != Context.Account ||
                    reconciled.Session is not
                    {
                        Status: "ended"
                    } final ||
                    final.SessionId != active.SessionId)
                {
                    message =
                        "The session could not finish saving. Retry End session before leaving.";
                    departing = false;
                    NotifyState();
                    return false;
                }
                Apply(reconciled, false);
            }
            catch
            {
                message =
                    "The session could not finish saving. Retry before leaving.";
                departing = false;
                NotifyState();
                return false;
            }
        }
        else if (ScopeCurrent is false && closing is false &&
            CanDismissRetiredContext() is false)
        {
            message =
                "The account or backend changed. Close this screen and reconnect.";
            departing = false;
            NotifyState();
            return false;
        }

        return true;
    }

    /// <summary>
    /// The old context can be dismissed when the client already holds a different context. It can
    /// also be dismissed when the account is connected on the same runtime instance with a newer
    /// revision.
    /// </summary>
    private bool CanDismissRetiredContext()
    {
        if (client.SimulationContext is { } currentContext &&
            currentContext != Context)
        {
            return true;
        }
        var observation = client.AccountObservation;
        return observation.IsConnected &&
            observation.RuntimeInstanceId == Context.RuntimeInstanceId &&
            observation.Snapshot.Status == UserAccountStatus.Connected &&
            observation.Snapshot.Revision > Context.Account.Revision;
    }

    /// <summary>Allows navigation to retry after a correctable departure failure.</summary>
    public void AbortDeparture()
    {
        if (disposed is false)
        {
            departing = false;
            NotifyState();
        }
    }

    /// <summary>
    /// Merges client change events into UI notifications. Events may arrive on any thread, so
    /// shared flags are guarded by notificationGate. Only one background loop runs at a time, and
    /// an event raised while it runs sets notificationRequested so the loop goes round once more.
    /// </summary>
    private void OnClientChanged(
        object? sender,
        EventArgs args)
    {
        lock (notificationGate)
        {
            if (disposed)
            {
                return;
            }
            notificationRequested = true;
            if (notificationRunning)
            {
                return;
            }

            notificationRunning = true;
            notification =
            Task.Run(async () =>
            {
                while (true)
                {
                    lock (notificationGate)
                    {
                        // The loop exits only while holding the lock. That way a request raised
                        // just after the check still sees notificationRunning as false and starts
                        // a new loop.
                        if (disposed || notificationRequested is false)
                        {
                            notificationRunning = false;
                            break;
                        }
                        notificationRequested = false;
                    }
                    try
                    {
                        // Each pass posts a single NotifyState to the UI thread and waits for it,
                        // so passes never overlap.
                        await UiDispatch.PostTracked(() =>
                        {
                            if (disposed is false)
                            {
                                NotifyState();
                            }
                        });
                    }
                    catch
                    {
                        // If posting fails, the loop stops and releases the running flag. A later
                        // event can then start a new loop.
                        lock (notificationGate)
                        {
                            notificationRunning = false;
                            break;
                        }
                    }
                }
            });
        }
    }

    /// <summary>
    /// Raises change notifications for every derived property and every command's can-execute
    /// state, then for each feature section. The whole view is refreshed after any state change.
    /// </summary>
    private void NotifyState()
    {
        const string InteractionState = nameof(CanOpenPhysicalSession);
        foreach (var name in new[]
        {
            nameof(Session),
            nameof(Title),
            nameof(ShowPhysicalSessionChoice),
            InteractionState,
            nameof(WorkspaceDescription),
            nameof(StatusText),
            nameof(Message),
            nameof(SavedText),
            nameof(IsBusy),
            nameof(HasSession),
            nameof(HasTrains),
            nameof(NoTrains),
            nameof(HasPlacementEdges),
            nameof(CanStart),
            nameof(CanStartChosenSession),
            nameof(CanDrive),
            nameof(CanPlace),
            nameof(CanStop),
            nameof(CanPause),
            nameof(CanResume),
            nameof(CanSave),
            nameof(CanEnd),
            nameof(RuleAuthoringWarnings),
            nameof(HasRuleAuthoringWarnings),
            nameof(ExcludedTrainsText),
            nameof(HasExcludedTrains)
        })
        {
            OnPropertyChanged(name);
        }
        OpenPhysicalSessionCommand.NotifyCanExecuteChanged();
        StartCommand.NotifyCanExecuteChanged();
        ApplyThrottleCommand.NotifyCanExecuteChanged();
        PlaceTrainCommand.NotifyCanExecuteChanged();
        StopAllCommand.NotifyCanExecuteChanged();
        StopTrainCommand.NotifyCanExecuteChanged();
        PauseCommand.NotifyCanExecuteChanged();
        // WhySelectedTrainCommand is checked for null, unlike the other commands.
        WhySelectedTrainCommand?.NotifyCanExecuteChanged();
        ResumeCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        EndCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
        NotifyRestricted();
        NotifyCivilSpeed();
        NotifyTurnoutSpeed();
        NotifyRuleMessages();
        NotifyEpisode();
        NotifyDispatch();
        NotifyClock();
        NotifySchedules();
        NotifyOperations();
        NotifyRecovery();
        NotifyFormation();
        NotifyFreight();
        NotifyInspection();
        NotifyMechanic();
        NotifyTrackWork();
        NotifyDiagram();
        NotifyStartingPositions();
        NotifyStepConfirmations();
        NotifyTryIt();
    }
}
