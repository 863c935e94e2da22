/*
 * Keeps a Yardmaster's requested car order for the selected session, train and Engineer job, and
 * exposes read-only selection state for the track diagram. The draft lives in YardmasterCars, the
 * length and confirmation fields and the current car, and is mirrored into YardmasterBuild, which
 * holds destination assignments. Edits come through the relay commands defined here. Save, claim,
 * release, ready and accept go through YardmasterAsync, which sends one operations command and
 * checks the acknowledgement. NotifyYardmaster is the hub after every change: it resets the draft
 * when the scope moves, re-syncs the build, and raises every dependent property and can-execute
 * notification.
 */
namespace NorraTia.App.ViewModels
{
    using System;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Threading.Tasks;
    using Avalonia.Threading;
    using CommunityToolkit.Mvvm.Input;
    using global::RenvaTor.Presentation.Accounts;
    using global::RenvaTor.Runtime.Contracts;
    using NorraTia.App.Controls.Diagram;

    public sealed partial class SimulationSessionViewModel
    {
        /// <summary>
        /// These commands are assigned in InitializeYardmaster. NotifyYardmaster calls
        /// NotifyCanExecuteChanged on each one, so InitializeYardmaster must run before the first
        /// notification.
        /// </summary>
        public AsyncRelayCommand ClaimYardmasterCommand { get; private set; }
        public AsyncRelayCommand ReleaseYardmasterCommand { get; private set; }
        public AsyncRelayCommand ReadyYardmasterCommand { get; private set; }
        public AsyncRelayCommand AcceptYardmasterCommand { get; private set; }
        public RelayCommand UseYardmasterMakeupCommand { get; private set; }
        public RelayCommand ReloadYardmasterTargetCommand { get; private set; }
        public RelayCommand AddYardmasterCarCommand { get; private set; }
        public RelayCommand RemoveYardmasterCarCommand { get; private set; }
        public RelayCommand MoveYardmasterCarUpCommand { get; private set; }
        public RelayCommand MoveYardmasterCarDownCommand { get; private set; }
        public RelayCommand AssignYardmasterDestinationCommand { get; private set; }
        public RelayCommand ClearYardmasterDestinationCommand { get; private set; }
        public RelayCommand ArrangeYardmasterBlocksCommand { get; private set; }

        private void InitializeYardmaster()
        {
            // NotifyYardmaster itself changes the build through Retire, LoadSaved, RefreshStops
            // and SelectedCar, and those changes can raise Changed again. The notifyingYardmaster
            // flag stops that from re-entering, while changes made by the user through the build
            // still trigger a full notification.
            YardmasterBuild.Changed += (_, _) =>
            {
                if (!notifyingYardmaster) NotifyYardmaster();
            };
            // One Save command covers both cases. It sends "plan-yardmaster" to revise an existing
            // job and "create-yardmaster" when no job is known yet.
            SaveYardmasterTargetCommand = new AsyncRelayCommand(
                () => YardmasterAsync(HasYardmasterJob ? "plan-yardmaster" : "create-yardmaster"),
                () => CanSaveYardmasterTarget);
            ClaimYardmasterCommand = new AsyncRelayCommand(
                () => YardmasterAsync("claim-yardmaster"), () => CanClaimYardmaster);
            ReleaseYardmasterCommand = new AsyncRelayCommand(
                () => YardmasterAsync("release-yardmaster"), () => CanReleaseYardmaster);
            ReadyYardmasterCommand = new AsyncRelayCommand(
                () => YardmasterAsync("ready-yardmaster"), () => CanReadyYardmaster);
            AcceptYardmasterCommand = new AsyncRelayCommand(
                () => YardmasterAsync("accept-yardmaster-handoff"), () => CanAcceptYardmaster);
            // Copies the current makeup into the draft, along with its measured length.
            // SetYardmasterDraft drops locomotives and clears confirmation, so the user must
            // confirm the copied length before saving.
            UseYardmasterMakeupCommand = new RelayCommand(() =>
            {
                if (!CanUseYardmasterMakeup) return;
                SetYardmasterDraft(
                    [.. FormationCars.Select(row => row.Equipment)],
                    FormationMeasuredLength);
                // SyncCars may raise Changed and notify before the message below is set. The final
                // NotifyYardmaster call is what publishes the new message.
                YardmasterBuild.SyncCars(YardmasterCars);
                yardmasterMessage = "Makeup draft copied into the target. Confirm the measured requested length before saving.";
                NotifyYardmaster();
            }, () => CanUseYardmasterMakeup);
            ReloadYardmasterTargetCommand = new RelayCommand(() =>
            {
                // Throws away draft edits and restores both the saved car list and the saved
                // destination assignments. Stops come from the Engineer job as it is observed now.
                if (YardmasterJob is not { } job) return;
                SetYardmasterDraft(job.TargetEquipment, (decimal)job.Plan.LengthMm);
                YardmasterBuild.LoadSaved(job.Plan.Build, YardmasterCars, ObservedStops(YardmasterEngineer));
                NotifyYardmaster();
            }, () => HasYardmasterJob && !IsBusy);
            // All four list edits share EditYardmasterCar, which checks the matching Can* guard
            // again before acting.
            AddYardmasterCarCommand = new RelayCommand(() => EditYardmasterCar("add"), () => CanAddYardmasterCar);
            RemoveYardmasterCarCommand = new RelayCommand(() => EditYardmasterCar("remove"), () => CanRemoveYardmasterCar);
            MoveYardmasterCarUpCommand = new RelayCommand(() => EditYardmasterCar("up"), () => CanMoveYardmasterCarUp);
            MoveYardmasterCarDownCommand = new RelayCommand(() => EditYardmasterCar("down"), () => CanMoveYardmasterCarDown);
            AssignYardmasterDestinationCommand = new RelayCommand(() =>
            {
                // The guard is checked again here because Execute can be called without the UI
                // having checked CanExecute first.
                if (CanAssignYardmasterDestination) YardmasterBuild.AssignSelected();
            }, () => CanAssignYardmasterDestination);
            ClearYardmasterDestinationCommand = new RelayCommand(() =>
            {
                if (CanClearYardmasterDestination) YardmasterBuild.ClearSelectedAssignment();
            }, () => CanClearYardmasterDestination);
            ArrangeYardmasterBlocksCommand = new RelayCommand(
                ArrangeYardmasterBlocks, () => CanArrangeYardmasterBlocks);
        }

        private void EditYardmasterCar(string action)
        {
            // Any action string not listed falls through to the move-down guard. A failed guard
            // leaves the draft untouched.
            if (action switch
            {
                "add" => !CanAddYardmasterCar,
                "remove" => !CanRemoveYardmasterCar,
                "up" => !CanMoveYardmasterCarUp,
                _ => !CanMoveYardmasterCarDown
            }) return;
            if (action == "add")
            {
                YardmasterCars.Add(new SimulationFormationChoice(
                    YardmasterStock.Equipment, EquipmentTitle(YardmasterStock.Equipment)));
                // Each edit writes the yardmasterCar backing field directly, so the view only sees
                // the change when NotifyYardmaster runs at the end.
                yardmasterCar = YardmasterCars[^1];
            }
            else
            {
                var index = YardmasterCars.IndexOf(YardmasterCar);
                if (action == "remove")
                {
                    YardmasterCars.RemoveAt(index);
                    // Selects the row that now sits at the removed index, or the last row.
                    // Example: removing index 2 of three cars leaves two, so Math.Min(2, 1)
                    // selects index 1. Removing the only car gives index -1, and
                    // ElementAtOrDefault returns null.
                    yardmasterCar = YardmasterCars.ElementAtOrDefault(Math.Min(index, YardmasterCars.Count - 1));
                }
                else YardmasterCars.Move(index, index + (action == "up" ? -1 : 1));
            }
            // A change in car order makes the entered measured length stale, so both the length
            // and its confirmation are cleared.
            yardmasterLength = null;
            yardmasterConfirmed = false;
            YardmasterBuild.SyncCars(YardmasterCars);
            yardmasterMessage = "Target car order changed. Enter and confirm the measured requested full train length.";
            NotifyYardmaster();
        }

        /// <summary>
        /// Reorders the existing draft rows into the ID order computed by the build, keeping each
        /// row object. A default or empty ID list leaves the draft as it is.
        /// </summary>
        private void ArrangeYardmasterBlocks()
        {
            if (!CanArrangeYardmasterBlocks) return;
            var ids = YardmasterBuild.ArrangeCarIds();
            if (ids.IsDefaultOrEmpty) return;
            Replace(YardmasterCars, [.. ids.Select(id =>
                YardmasterCars.First(row => row.Equipment.RollingStockId == id))]);
            // Keeps the selection on the car the build has selected, and falls back to the first
            // row. Unlike list edits, arranging keeps the entered length and only clears
            // confirmation, because the cars are the same.
            yardmasterCar = YardmasterCars.FirstOrDefault(row => row.Equipment.RollingStockId == YardmasterBuild.SelectedCar?.CarId)
                ?? YardmasterCars.FirstOrDefault();
            yardmasterConfirmed = false;
            yardmasterMessage = "Blocks arranged with earlier deliveries nearest the rear. Confirm the measured requested full train length. This does not change actual makeup.";
            NotifyYardmaster();
        }

        /// <summary>
        /// Replaces the draft rows with the non-locomotive equipment, selects the first row, stores
        /// the length and clears confirmation. It neither syncs the build nor notifies, so each
        /// caller does both afterwards.
        /// </summary>
        private void SetYardmasterDraft(
            ImmutableArray<SimulationConductorEquipment> equipment, decimal? length)
        {
            Replace(YardmasterCars, [.. equipment.Where(car => !car.IsLocomotive).Select(car =>
                new SimulationFormationChoice(car, EquipmentTitle(car)))]);
            yardmasterCar = YardmasterCars.FirstOrDefault();
            yardmasterLength = length;
            yardmasterConfirmed = false;
        }

        public Task YardmasterAsync(string action)
        {
            // Avalonia's VerifyAccess throws when called off the UI thread. The draft fields and
            // session state read below are only handled on that thread.
            Dispatcher.UIThread.VerifyAccess();
            // The command's permission is checked again at send time. Any unknown action maps to
            // false and returns a completed task without sending anything.
            var allowed = action switch
            {
                "create-yardmaster" or "plan-yardmaster" => CanSaveYardmasterTarget,
                "claim-yardmaster" => CanClaimYardmaster,
                "release-yardmaster" => CanReleaseYardmaster,
                "ready-yardmaster" => CanReadyYardmaster,
                "accept-yardmaster-handoff" => CanAcceptYardmaster,
                _ => false
            };
            if (!allowed) return Task.CompletedTask;
            var previous = YardmasterJob;
            // The command carries the session revision it was built against. A first create uses a
            // new job ID, and later actions reuse the saved job's ID and assignment generation.
            var intent = new SimulationOperationsCommand(session.SessionId, session.Operations.Revision, action, YardmasterEngineer.JobId)
            {
                YardmasterJobId = previous?.YardmasterJobId ?? Guid.NewGuid(),
                YardmasterAssignmentGeneration = previous?.AssignmentGeneration,
                YardmasterPlan = action is "create-yardmaster" or "plan-yardmaster" ? TryYardmasterPlan() : null,
                InspectionId = action switch
                {
                    "ready-yardmaster" => previous.LatestInspectionId,
                    "accept-yardmaster-handoff" => previous.ReadyInspectionId,
                    _ => null
                },
                EngineerAssignmentGeneration = action == "accept-yardmaster-handoff" ? previous.EngineerAssignmentGeneration : null
            };
            yardmasterMessage = "Waiting for the Yardmaster action to be acknowledged and saved.";
            return BeginCommand(async () =>
            {
                SimulationSessionResult result;
                try
                {
                    result = await client.SendSimulationOperationsAsync(intent);
                }
                catch
                {
                    // If the send fails, nobody knows whether the server applied the action. The
                    // warning is only shown if this view model still owns the same session, and
                    // the exception is then rethrown to BeginCommand.
                    if (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId)
                        yardmasterMessage = "The Yardmaster action's outcome is unknown. Refresh saved work before choosing again.";
                    throw;
                }
                // A reply is treated as invalid when it names a different session. A success is
                // also invalid if it names another account, has no session, or does not match the
                // intent. Any of these becomes a failed result with the code
                // "simulation_payload_invalid".
                if ((result.Session is { } returned && returned.SessionId != intent.SessionId)
                    || (result.Success && (result.Account != Context.Account || result.Session is not { } acknowledged
                    || !SimulationYardmasterValidation.MatchesAcknowledgement(
                        acknowledged, intent, Context.Account.UserId, previous))))
                    result = new SimulationSessionResult(
                        false, result.Account, null, "simulation_payload_invalid");
                // The outcome message is written only while the view model is undisposed and still
                // in the same session scope. This stops a late reply from overwriting the state of
                // a session the user has moved to.
                if (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId)
                {
                    yardmasterMessage = result.Success
                        ? $"{YardmasterActionTitle(action)} saved locally. Route, signal and other crew requirements still apply."
                        : ExplainYardmaster(result.ErrorMessage);
                    // After a plan is saved, confirmation is cleared, so the next save needs a
                    // fresh length confirmation.
                    if (result.Success && intent.YardmasterPlan is not null) yardmasterConfirmed = false;
                }
                return result;
            }, intent.SessionId, false);
        }

        public async Task ShowYardmasterInspectionAsync()
        {
            // Inspections are read first when allowed, and then the row matching the job's latest
            // inspection ID is selected. If no row matches, the current InspectionWork stays as it
            // is.
            if (CanReadInspection) await InspectionAsync("read");
            if (YardmasterJob?.LatestInspectionId is { } id
                && InspectionWorks.FirstOrDefault(row => row.Id == id) is { } work) InspectionWork = work;
            NotifyYardmaster();
        }

        public void SelectYardmasterEngineer()
        {
            // FirstOrDefault sets the selection to null when the Engineer job is missing from the
            // choices.
            if (YardmasterEngineer is { } job)
                SelectedEngineerJobChoice = EngineerJobChoices.FirstOrDefault(row => row.JobId == job.JobId);
        }

        private void NotifyYardmaster()
        {
            if (notifyingYardmaster) return;
            notifyingYardmaster = true;
            try
            {
                // The scope is null unless the session is current and a session, a train and an
                // Engineer job are all present. Example: picking another train in the same session
                // changes the second element, so the draft is reset.
                var scope = ScopeCurrent && session is not null && SelectedTrain is not null
                    && YardmasterEngineer is not null
                    ? (session.SessionId, SelectedTrain.TrainId, YardmasterEngineer.JobId)
                    : ((Guid, Guid, Guid)?)null;
                // On a scope change, all draft state is wiped and the build is retired before
                // anything loads. A saved job then restores its target and assignments. Without a
                // saved job, only stops are refreshed.
                if (yardmasterScope != scope)
                {
                    yardmasterScope = scope;
                    YardmasterCars.Clear();
                    yardmasterCar = null;
                    yardmasterStock = null;
                    yardmasterLength = null;
                    yardmasterConfirmed = false;
                    YardmasterBuild.Retire();
                    if (YardmasterJob is { } job)
                    {
                        SetYardmasterDraft(job.TargetEquipment, (decimal)job.Plan.LengthMm);
                        YardmasterBuild.LoadSaved(job.Plan.Build, YardmasterCars, ObservedStops(YardmasterEngineer));
                    }
                    else YardmasterBuild.RefreshStops(ObservedStops(YardmasterEngineer));
                    yardmasterMessage = "Save the requested car order before preparing this train.";
                }
                else YardmasterBuild.RefreshStops(ObservedStops(YardmasterEngineer));
                // Points the build's selection at the draft's current car by rolling stock ID.
                // When there is no match, the build gets null.
                if (yardmasterCar is not null)
                    YardmasterBuild.SelectedCar = YardmasterBuild.Cars.FirstOrDefault(row => row.CarId == yardmasterCar.Equipment.RollingStockId);
                // The chosen stock row is swapped for the current FormationStock instance with the
                // same ID. It becomes null when that stock is no longer listed.
                if (yardmasterStock is not null)
                    yardmasterStock = FormationStock.FirstOrDefault(row => row.Equipment.RollingStockId == yardmasterStock.Equipment.RollingStockId);
                // Every property that reads yardmaster state must appear in this list, or the view
                // will not update after edits or scope changes.
                foreach (var name in new[]
                {
                    nameof(YardmasterCar), nameof(YardmasterStock), nameof(YardmasterLength), nameof(YardmasterConfirmed),
                    nameof(YardmasterJob), nameof(HasYardmasterJob), nameof(YardmasterMessage),
                    nameof(YardmasterTrip), nameof(YardmasterAssignment), nameof(YardmasterStatus), nameof(YardmasterReason),
                    nameof(YardmasterActualLength), nameof(YardmasterTargetLines), nameof(YardmasterActualLines),
                    nameof(YardmasterPowerLines), nameof(YardmasterInspectionReference), nameof(YardmasterInspectionEvidence),
                    nameof(YardmasterHistory), nameof(CanEditYardmasterTarget), nameof(CanUseYardmasterMakeup),
                    nameof(CanAddYardmasterCar), nameof(CanRemoveYardmasterCar), nameof(CanMoveYardmasterCarUp),
                    nameof(CanMoveYardmasterCarDown), nameof(CanSaveYardmasterTarget), nameof(YardmasterSaveLabel),
                    nameof(CanClaimYardmaster), nameof(CanReleaseYardmaster), nameof(CanReadyYardmaster),
                    nameof(CanAcceptYardmaster), nameof(CanAssignYardmasterDestination), nameof(CanClearYardmasterDestination),
                    nameof(CanArrangeYardmasterBlocks)
                }) OnPropertyChanged(name);
                SaveYardmasterTargetCommand.NotifyCanExecuteChanged();
                ClaimYardmasterCommand.NotifyCanExecuteChanged();
                ReleaseYardmasterCommand.NotifyCanExecuteChanged();
                ReadyYardmasterCommand.NotifyCanExecuteChanged();
                AcceptYardmasterCommand.NotifyCanExecuteChanged();
                UseYardmasterMakeupCommand.NotifyCanExecuteChanged();
                ReloadYardmasterTargetCommand.NotifyCanExecuteChanged();
                AddYardmasterCarCommand.NotifyCanExecuteChanged();
                RemoveYardmasterCarCommand.NotifyCanExecuteChanged();
                MoveYardmasterCarUpCommand.NotifyCanExecuteChanged();
                MoveYardmasterCarDownCommand.NotifyCanExecuteChanged();
                AssignYardmasterDestinationCommand.NotifyCanExecuteChanged();
                ClearYardmasterDestinationCommand.NotifyCanExecuteChanged();
                ArrangeYardmasterBlocksCommand.NotifyCanExecuteChanged();
            }
            finally { notifyingYardmaster = false; }
        }

        /// <summary>
        /// Supplies the prefix for the success message in YardmasterAsync. Unknown actions get a
        /// generic title.
        /// </summary>
        internal static string YardmasterActionTitle(string action) => action switch
        {
            "create-yardmaster" => "Preparation target",
            "plan-yardmaster" => "Revised preparation target",
            "claim-yardmaster" => "Yardmaster assignment",
            "ready-yardmaster" => "Yardmaster readiness",
            "release-yardmaster" => "Yardmaster release",
            "accept-yardmaster-handoff" => "Road-crew acceptance",
            _ => "Yardmaster work"
        };

        /// <summary>
        /// Switch arms are tried in order. Exact yardmaster codes come first, then inspection and
        /// conductor codes are passed to their own explainers by prefix, and then other yardmaster
        /// codes get a generic refresh hint. Null gives an empty message, and anything else goes to
        /// ExplainOperations.
        /// </summary>
        internal static string ExplainYardmaster(string? reason) => reason switch
        {
            "simulation_yardmaster_target_changed"
            or "simulation_yardmaster_target_mismatch" =>
                "The actual car order, fixed power or measured length does not match the saved target. Review the target and prepare the train.",
            "simulation_yardmaster_inspection_changed"
            or "simulation_yardmaster_inspection_required"
            or "simulation_yardmaster_latest_inspection_required" =>
                "Complete a current matching Car Inspector report and review any protection or bad-order holds before handoff.",
            "simulation_yardmaster_origin_required" =>
                "Return the stopped train to its original trip placement before declaring it ready.",
            "simulation_yardmaster_assignment_changed"
            or "simulation_yardmaster_assignment_required" =>
                "Review the Yardmaster assignment and take the work before continuing.",
            "simulation_yardmaster_acceptance_required"
            or "simulation_yardmaster_handoff_required" =>
                "The assigned Engineer must accept the current saved preparation before departure.",
            "simulation_yardmaster_readiness_required" =>
                "Prepare the matching train and inspection, then declare Yardmaster readiness before road-crew acceptance.",
            "simulation_yardmaster_block_work_required" =>
                "Linked Conductor road setout instructions must match each car's initial destination stop before readiness. Origin preparation moves do not count, and saving a block does not create those orders.",
            "simulation_yardmaster_target_invalid" =>
                "A destination does not match this Engineer trip's observed stopping blocks, or a requested car is not current inventory. Reassign actual stops and cars.",
            "simulation_yardmaster_consist_limit" =>
                "The requested cars do not fit the saved consist limits. Check accepted car types and roads, and inventory model weight in grams including power. Unknown or missing weight cannot pass a weight cap.",
            not null when reason.StartsWith("simulation_inspection_", StringComparison.Ordinal) => ExplainInspection(reason),
            // Readiness also waits on the linked Conductor's departure work (its briefing reviewed, consist confirmed).
            not null when reason.StartsWith("simulation_conductor_", StringComparison.Ordinal) => ExplainConductor(reason),
            not null when reason.StartsWith("simulation_yardmaster_", StringComparison.Ordinal) =>
                "Refresh the Yardmaster work and review its target, inspection evidence and current crew assignments.",
            null => "",
            _ => ExplainOperations(reason)
        };

        private static ImmutableArray<SimulationConductorStop> ObservedStops(
            SimulationEngineerJobObservation? job) =>
            job is { Stops.IsDefault: false } ? job.Stops : ImmutableArray<SimulationConductorStop>.Empty;

        public event EventHandler DiagramRefreshed;

        public System.Collections.ObjectModel.ObservableCollection<SimulationDiagramPanel> DiagramPanels { get; } = [];
        public System.Collections.ObjectModel.ObservableCollection<SimulationTurnoutObservation> DiagramTurnouts { get; } = [];
        public SimulationDiagramScene? DiagramScene { get; private set; }

        public SimulationDiagramPanel DiagramPanel
        {
            get => diagramPanel;
            set
            {
                // The setter ignores changes made while the diagram is notifying, null values,
                // panels not in DiagramPanels, and values equal to the current panel. A real
                // change clears the selected cell and builds a new scene for the panel.
                if (notifyingDiagram || value is null || !DiagramPanels.Contains(value)
                    || !SetProperty(ref diagramPanel, value)) return;
                diagramCell = null;
                DiagramScene = new SimulationDiagramScene(value);
                NotifyDiagram();
            }
        }

        public SimulationTurnoutObservation DiagramTurnout
        {
            // The getter has no backing field. It finds the listed turnout whose ID matches
            // SelectedTurnout, so it returns null when that turnout is not in DiagramTurnouts.
            get => DiagramTurnouts.FirstOrDefault(row => row.TurnoutId == SelectedTurnout?.TurnoutId);
            set
            {
                // Only turnouts in DiagramTurnouts are accepted. The value is stored through
                // SelectedTurnout, and DiagramTurnout is then raised by hand because it is
                // derived.
                if (notifyingDiagram || value is null || !DiagramTurnouts.Contains(value)) return;
                SelectedTurnout = value;
                OnPropertyChanged(nameof(DiagramTurnout));
            }
        }

        public bool CanLoadDiagram => Active && observed && !IsBusy;
        public bool HasDiagram => diagram is not null && DiagramPanels.Count > 0;
        public bool HasDiagramSelection => diagramCell is not null;
        public bool HasDiagramTurnouts => DiagramTurnouts.Count > 0;
        public string DiagramMessage => diagramMessage;
        /// <summary>
        /// With no diagram loaded, the last diagram message is shown. With a diagram but stale
        /// scope or no observation, users are told to refresh. Otherwise the text depends on
        /// whether the session has occupancy data.
        /// </summary>
        public string DiagramStatus => HasDiagram
            ? ScopeCurrent && observed
                ? session?.Occupancy is null
                    ? "Authored diagram loaded. Occupancy observations are unavailable."
                    : "Live virtual occupancy and device state. Select a symbol to choose its existing controls. No action is sent by selecting."
                : "Live diagram observations unavailable. Refresh status before using controls."
            : diagramMessage;
        /// <summary>
        /// Unnamed or whitespace-named cells fall back to their element type code.
        /// </summary>
        public string DiagramSelectionTitle => diagramCell is null ? "Select a diagram object."
            : string.IsNullOrWhiteSpace(diagramCell.Name) ? diagramCell.ElementTypeCode : diagramCell.Name;
    }
}
