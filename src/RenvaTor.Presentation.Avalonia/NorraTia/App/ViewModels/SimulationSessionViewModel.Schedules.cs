/*
 * Schedule side of the simulation session view model. It turns the session's schedule snapshot
 * into status text and selection state: the chosen schedule, the placed train and the speed. Guard
 * properties decide whether start, cancel and resume are allowed, and ScheduleAsync turns an
 * allowed action into a SimulationScheduleCommand sent through BeginCommand. ApplySchedules
 * rebuilds the lists from each new snapshot while keeping the user's picks by id. NotifySchedules
 * must run after any input changes so that the derived text, the guards and the command
 * availability are re-read.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
        public string ScheduleStatus
        {
            get
            {
                // Unobserved or out-of-scope state is checked first, so stale schedule data is
                // never described as current.
                if (!ScopeCurrent || !observed)
                {
                    return "Schedule observation unavailable. Refresh to reconcile.";
                }

                var schedules = session?.Schedules;
                if (schedules is null)
                {
                    return "Schedules unavailable.";
                }

                // A snapshot-level reason outranks the catalog and authored checks below; when it
                // is set, only its explanation is shown.
                if (schedules.Reason is { } reason)
                {
                    return ExplainSchedule(reason);
                }

                if (!schedules.CatalogPresent)
                {
                    return "This layout has no confirmed schedule catalog. Import its original layout file to load authored schedules.";
                }

                return !HasAuthoredSchedules
                    ? "No schedules are authored in this layout. Add a schedule to the layout, then import the updated file."
                    : "Schedules follow the layout's authored routes. Their progress below comes from the running simulation.";
            }
        }

        public string SelectedScheduleText
        {
            get
            {
                if (SelectedSchedule is not { } schedule)
                {
                    return "Choose an authored schedule.";
                }

                // A run still in "starting" for this schedule replaces the description, which
                // keeps the text consistent with CanStartSchedule refusing a second start.
                if (ScheduleRuns.Any(row => row.Observation.ScheduleId == schedule.ScheduleId && row.Observation.Status == "starting"))
                {
                    return "A start request is already waiting for this schedule. Review or cancel its run below.";
                }

                // The refusal explanation is appended after the description with a leading space;
                // without a refusal nothing is added.
                var refusal = schedule.RefusalReason is { } reason ? " " + ExplainSchedule(reason) : string.Empty;
                return ScheduleDescription(schedule) + refusal;
            }
        }

        public SimulationScheduleObservation? SelectedSchedule
        {
            get
            {
                return selectedSchedule;
            }
            set
            {
                // Derived text and guards are refreshed only when SetProperty reports an actual
                // change.
                if (SetProperty(ref selectedSchedule, value))
                {
                    NotifySchedules();
                }
            }
        }

        public SimulationTrainViewModel? ScheduleTrain
        {
            get
            {
                return scheduleTrain;
            }
            set
            {
                if (SetProperty(ref scheduleTrain, value))
                {
                    NotifySchedules();
                }
            }
        }

        public double ScheduleSpeed
        {
            get
            {
                return scheduleSpeed;
            }
            set
            {
                if (SetProperty(ref scheduleSpeed, value))
                {
                    NotifySchedules();
                }
            }
        }

        /// <summary>
        /// Needs a running or paused session with a schedule snapshot. Both busy and unobserved
        /// states block every schedule action.
        /// </summary>
        public bool CanControlSchedules
            => Active && observed && !IsBusy && session is { Status: "running" or "paused", Schedules: not null };

        public bool CanStartSchedule
        {
            get
            {
                // Starting also requires a running session, not a paused one. The selected
                // schedule and train must still be present in the current lists, so a pick left
                // over from an older snapshot is refused. The train must stand on an edge, and the
                // speed must be finite and between 1 and 100 inclusive.
                return CanControlSchedules
                    && session?.Status == "running"
                    && SelectedSchedule is { } schedule
                    && schedule.RefusalReason is null
                    && !ScheduleRuns.Any(row => row.Observation.ScheduleId == schedule.ScheduleId && row.Observation.Status == "starting")
                    && Schedules.Contains(schedule)
                    && ScheduleTrain?.Observation.EdgeId is not null
                    && ScheduleTrains.Contains(ScheduleTrain!)
                    && double.IsFinite(ScheduleSpeed)
                    && ScheduleSpeed is >= 1 and <= 100;
            }
        }

        public AsyncRelayCommand StartScheduleCommand { get; private set; } = null!;

        internal bool CanCancelSchedule(Guid runId)
        {
            // A run can be cancelled while it is in any active phase listed here, or while its
            // successor is still pending or waiting.
            return CanControlSchedules && ScheduleRuns.Any(row => row.RunId == runId && (row.Observation.Status is
                "starting" or "arriving" or "recovery" or "waiting-route" or "moving" or "dwell" or "departure-delay" or "completing"
                || row.Observation.Successor is { Status: "pending" or "waiting" }));
        }

        internal bool CanResumeSchedule(Guid runId)
        {
            // Resuming is only offered for runs in "recovery", and only while the session is
            // running.
            return CanControlSchedules && session?.Status == "running"
                && ScheduleRuns.Any(row => row.RunId == runId && row.Observation.Status == "recovery");
        }

        public bool CanCancelWaitingStart
        {
            get
            {
                // A waiting start exists when the schedule has a pending retry or at least one
                // queued start request.
                return CanControlSchedules
                    && SelectedSchedule is { } schedule
                    && Schedules.Contains(schedule)
                    && (schedule.StartRetry is not null || schedule.QueuedStarts > 0);
            }
        }

        public AsyncRelayCommand CancelWaitingStartCommand { get; private set; } = null!;

        private void InitializeSchedules()
        {
            // Both can-execute checks simply read the guard properties, so NotifySchedules must
            // call NotifyCanExecuteChanged for the buttons to update.
            StartScheduleCommand = new(() => ScheduleAsync("start"), () => CanStartSchedule);
            CancelWaitingStartCommand = new(() => ScheduleAsync("cancel"), () => CanCancelWaitingStart);
        }

        public Task ScheduleAsync(string action, Guid? runId = null)
        {
            // Re-checks the guards before sending. "start" must not carry a runId. "cancel"
            // without a runId cancels the selected schedule's waiting start, and with one cancels
            // that run. "resume" needs a runId. Any other action, or a failed guard, sends nothing
            // and returns a completed task.
            if (action == "start" ? !CanStartSchedule || runId is not null
                : action == "cancel" ? runId is not { } scheduleRunId ? !CanCancelWaitingStart : !CanCancelSchedule(scheduleRunId)
                : action != "resume" || runId is not { } resumedRunId || !CanResumeSchedule(resumedRunId))
            {
                return Task.CompletedTask;
            }

            // The snapshot revision goes along with the request. The schedule id is sent for start
            // and for a schedule-wide cancel, and the train and speed only for start. Speed maps
            // 1–100 onto 2–128: for 25, 25*127/100 = 31.75, which rounds to 32 and gives 33; 100
            // gives 128.
            var intent = new SimulationScheduleCommand(
                session!.SessionId,
                session.Schedules!.Revision,
                action,
                action == "start" || action == "cancel" && runId is null ? SelectedSchedule!.ScheduleId : null,
                action == "start" ? ScheduleTrain!.TrainId : null,
                action == "start" ? 1 + Math.Clamp((int)Math.Round(ScheduleSpeed * 127d / 100d), 1, 127) : null,
                runId);
            // The pending message is set before dispatch so the UI shows it while the command
            // runs.
            scheduleMessage = "Waiting for the schedule action to complete.";
            return BeginCommand(() => client.SendSimulationScheduleAsync(intent), intent.SessionId, false);
        }

        private void ApplySchedules(SimulationScheduleSnapshot? next, bool newSession)
        {
            // A new session drops all earlier picks and runs and restores the default speed of 25.
            if (newSession)
            {
                SelectedSchedule = null;
                ScheduleTrain = null;
                ScheduleSpeed = 25;
                ScheduleRuns.Clear();
                scheduleMessage = "Choose an authored schedule and a placed train. The train must be at the schedule's starting block.";
                // Raised even when the speed was already 25, because in that case the setter saw
                // no change and raised nothing.
                OnPropertyChanged(nameof(ScheduleSpeed));
            }

            // The ids are captured before Replace so the same schedule and train can be
            // re-selected from the fresh objects. If they are gone, the first item is chosen, or
            // null when the list is empty.
            var selectedId = SelectedSchedule?.ScheduleId;
            var trainId = ScheduleTrain?.TrainId;
            Replace(Schedules, next?.Schedules.ToArray() ?? []);
            // Only trains standing on an edge can be offered for a schedule.
            Replace(ScheduleTrains, Trains.Where(train => train.Observation.EdgeId is not null).ToArray());
            SelectedSchedule = Schedules.FirstOrDefault(schedule => schedule.ScheduleId == selectedId) ?? Schedules.FirstOrDefault();
            ScheduleTrain = ScheduleTrains.FirstOrDefault(train => train.TrainId == trainId) ?? ScheduleTrains.FirstOrDefault();
            var rows = next?.Runs.ToArray() ?? [];
            // Iterating backwards keeps RemoveAt from shifting rows that have not been checked
            // yet. Runs missing from the snapshot are removed.
            for (var i = ScheduleRuns.Count - 1; i >= 0; i--)
            {
                if (!rows.Any(row => row.RunId == ScheduleRuns[i].RunId))
                {
                    ScheduleRuns.RemoveAt(i);
                }
            }

            // Rows already present are updated in place, which keeps their bound view models. New
            // runs are appended in snapshot order.
            foreach (var row in rows)
            {
                var existing = ScheduleRuns.FirstOrDefault(existing => existing.RunId == row.RunId);
                if (existing is null)
                {
                    ScheduleRuns.Add(new(this, row));
                }
                else
                {
                    existing.Update(row);
                }
            }

            // Raised explicitly because the setters stay silent when the re-selected value
            // compares equal to the old one.
            OnPropertyChanged(nameof(SelectedSchedule));
            OnPropertyChanged(nameof(ScheduleTrain));
        }

        private void NotifySchedules()
        {
            foreach (var property in new[]
            {
                nameof(HasSchedulesObservation),
                nameof(HasAuthoredSchedules),
                nameof(HasScheduleTrains),
                nameof(HasScheduleRuns),
                nameof(ScheduleStatus),
                nameof(ScheduleMessage),
                nameof(SelectedScheduleText),
                nameof(CanControlSchedules),
                nameof(CanStartSchedule),
                nameof(CanCancelWaitingStart)
            })
            {
                OnPropertyChanged(property);
            }
            StartScheduleCommand.NotifyCanExecuteChanged();
            CancelWaitingStartCommand.NotifyCanExecuteChanged();
            // Each run row re-evaluates its own cancel and resume state, which depends on the same
            // session-wide guards.
            foreach (var row in ScheduleRuns)
            {
                row.NotifyState();
            }
        }

        private static string ScheduleDescription(SimulationScheduleObservation schedule)
        {
            // For example, LegCount 1 gives "1 authored leg. " and 3 gives "3 authored legs. ".
            var legs = $"{schedule.LegCount} authored {(schedule.LegCount == 1 ? "leg" : "legs")}. ";
            // Zero queued starts adds nothing. One and many use separate wordings, and counts are
            // formatted with the invariant culture.
            var queued = schedule.QueuedStarts switch
            {
                0 => string.Empty,
                1 => " One start request is waiting for a train to stand in a start block.",
                var waiting => " " + waiting.ToString(System.Globalization.CultureInfo.InvariantCulture) + " start requests are waiting for trains to stand in its start blocks."
            };
            // A pending retry adds its attempt count and the explanation of its last refusal.
            if (schedule.StartRetry is { } retry)
            {
                queued += " A refused start is waiting to be made again within the start window (attempts so far: "
                    + retry.Attempts.ToString(System.Globalization.CultureInfo.InvariantCulture) + "). Last answer: "
                    + ExplainSchedule(retry.LastRefusal);
            }
            // RepeatCount counts extra passes after the first; for a cycle with RepeatCount 2 the
            // text reads "2 additional laps after the first; 3 laps total." Adding 1L computes the
            // total as a long. Unknown pattern types fall back to a generic hint.
            return legs + schedule.Pattern switch
            {
                { Type: "cycle" } pattern => "Forward cycle. " + pattern.RepeatCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + (pattern.RepeatCount == 1 ? " additional lap" : " additional laps")
                    + " after the first; " + (pattern.RepeatCount + 1L).ToString(System.Globalization.CultureInfo.InvariantCulture) + " laps total.",
                { Type: "none" } => "One forward run; the train stops at its destination.",
                { Type: "shuttle" } pattern => "Shuttle. " + pattern.RepeatCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + (pattern.RepeatCount == 1 ? " additional trip" : " additional trips")
                    + " after the first; " + (pattern.RepeatCount + 1L).ToString(System.Globalization.CultureInfo.InvariantCulture) + " one-way trips total.",
                { Type: "shunt" } => "Authored shunting pattern.",
                _ => "Follow the schedule's observed progress after starting."
            } + queued;
        }

    }
