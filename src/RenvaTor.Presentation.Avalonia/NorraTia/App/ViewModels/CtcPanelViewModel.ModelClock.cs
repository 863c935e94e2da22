using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenvaTor.Presentation.Placement;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using ModelClockFormat = RenvaTor.Presentation.Clock.ModelClockText;

namespace NorraTia.App.ViewModels;

    /// <summary>Live CTC state for one opened panel window.</summary>
    public sealed partial class CtcPanelViewModel : ViewModelBase, IDisposable
    {
        /// <summary>Opens the inline symbol editor for the train the panel shows by the given number. Returns false when that train is not on the panel at all; the map is read first and the given name is the fallback.</summary>
        public bool BeginSymbolEdit(Guid trainId, string? name = null)
        {
            if (_disposed || PhysicalUnavailable || trainId == Guid.Empty)
            {
                return false;
            }

            // A train missing from the current labels can still be edited when the caller supplies
            // a name, as a tag with no symbol; with neither, there is nothing to edit.
            var train = TrainTags.FirstOrDefault(row => row.TrainId == trainId)
                ?? (string.IsNullOrWhiteSpace(name)
                    ? null
                    : new CtcTrainTag(trainId, name, null, null));
            if (train is null)
            {
                return false;
            }

            // Without a catalog the editor still opens, read-only, showing why it cannot save.
            var refusal = _catalog is null ? "train_symbol_unavailable" : _catalog.SymbolActor(_layoutId).Refusal;
            MaySetSymbol = refusal is null;
            SymbolDraft = train.Symbol ?? string.Empty;
            SymbolMessage = refusal is null ? string.Empty : TrainTagText.Refusal(refusal);
            SymbolEditTrain = train;
            SymbolEditorOpened?.Invoke(this, trainId);
            return true;
        }

        private bool CanSaveSymbol() =>
            SymbolEditTrain is not null && MaySetSymbol && !IsSavingSymbol;

        /// <summary>Submits the symbol in the draft for the open train's trip.</summary>
        [RelayCommand(CanExecute = nameof(CanSaveSymbol))]
        private Task SaveSymbol() => LastSymbolTask = SaveSymbolCoreAsync();

        /// <summary>Closes the editor without changing the train.</summary>
        [RelayCommand]
        private void CancelSymbolEdit()
        {
            SymbolEditTrain = null;
            SymbolDraft = string.Empty;
            SymbolMessage = string.Empty;
        }

        private async Task SaveSymbolCoreAsync()
        {
            var train = SymbolEditTrain;
            if (train is null || _catalog is null || IsSavingSymbol)
            {
                return;
            }

            var stored = TrainSymbolProtocol.Normalize(SymbolDraft);
            if (!TrainSymbolProtocol.IsValid(stored))
            {
                SymbolMessage = TrainTagText.Refusal("train_symbol_invalid");
                return;
            }

            // Permission is read again at save time because the seat may have lost it since the
            // editor opened; the check runs after validation, so an invalid draft is reported
            // before a refusal.
            var refusal = _catalog.SymbolActor(_layoutId).Refusal;
            if (refusal is not null)
            {
                MaySetSymbol = false;
                SymbolMessage = TrainTagText.Refusal(refusal);
                return;
            }

            // An unchanged symbol sends nothing and just closes the editor, so the catalog is
            // never asked to store what it already holds.
            if (stored == train.Symbol)
            {
                CancelSymbolEdit();
                return;
            }

            IsSavingSymbol = true;
            SymbolMessage = string.Empty;
            CtcTrainSymbolResult result;
            try
            {
                result = await _catalog.SetTrainSymbolAsync(_layoutId, train.TrainId, stored);
            }
            catch (Exception error)
            {
                _logger?.LogWarning(
                    error,
                    "CtcPanelViewModel: setting the symbol of train {TrainId} failed.",
                    train.TrainId);
                result = CtcTrainSymbolResult.Refused("train_symbol_failed");
            }
            finally
            {
                IsSavingSymbol = false;
            }

            // The save awaited the catalog; if the editor was closed or reopened for another train
            // meanwhile, this answer belongs to an editor that is gone, so it must not touch the
            // current one's message or rights.
            if (!ReferenceEquals(SymbolEditTrain, train))
            {
                return;
            }

            if (!result.Accepted)
            {
                _logger?.LogInformation(
                    "CtcPanelViewModel: train {TrainId} symbol refused: {Reason}.",
                    train.TrainId,
                    result.Reason);
                SymbolMessage = TrainTagText.Refusal(result.Reason);
                // Only a permission refusal disables saving; other refusals leave the editor
                // usable so the dispatcher can correct the draft and try again.
                if (result.Reason == "train_symbol_not_permitted")
                {
                    MaySetSymbol = false;
                }

                return;
            }

            var log = TrainTagText.Saved(train.Name, stored);
            CancelSymbolEdit();
            Status = log;
            AddLog(log);

            // This window draws the labels itself, so it takes the new symbol as
            // soon as the command is accepted rather than waiting for a later
            // snapshot to echo it back.
            TrainTags = TrainTags
                .Select(row => row.TrainId != train.TrainId ? row : row with { Symbol = stored })
                .ToList();
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
            RequestRefresh();
        }

        /// <summary>One train's entry in its block's menu, which opens the symbol editor for that train.</summary>
        private BlockMenuItem SymbolMenuEntry(TrainPlacementTrain train, string suffix)
        {
            var header = TrainTagText.MenuHeader(
                TrainTags.FirstOrDefault(row => row.TrainId == train.TrainId)?.Symbol);
            if (suffix.Length > 0)
            {
                // The header is assumed to end in a three-character ellipsis; the suffix goes
                // before it, so "Symbol..." with suffix " (2)" becomes "Symbol (2)...".
                header = header[..^3] + suffix + "...";
            }

            // While the physical feed is down the entry is still listed but carries no action,
            // only the reason it is disabled.
            if (PhysicalUnavailable)
            {
                return new BlockMenuItem(
                    BlockAction.TrainSymbol,
                    header,
                    null,
                    TrainTagText.Refusal("train_symbol_unavailable"),
                    train.TrainId);
            }

            return new BlockMenuItem(
                BlockAction.TrainSymbol,
                header,
                () =>
                {
                    BeginSymbolEdit(train.TrainId, train.Name);
                    return Task.CompletedTask;
                },
                null,
                train.TrainId);
        }

        /// <summary>Copies the snapshot's train labels in; an unavailable snapshot shows none.</summary>
        private void ApplyTrainTags(CtcLiveState state)
        {
            TrainTags = state.IsUnavailable ? [] : state.TrainTags;
            // An unavailable snapshot empties the labels, so an open editor would point at a train
            // no longer shown; it is closed.
            if (state.IsUnavailable && SymbolEditTrain is not null)
            {
                CancelSymbolEdit();
            }
        }
        /// <summary>The label an occupied block shows: the occupying train's symbol, else its name; null when the block is clear.</summary>
        private static string? OccupantLabel(CtcLiveState state, CtcBlockOccupancy block)
        {
            if (!block.ShowsOccupied)
            {
                return null;
            }

            // The symbol comes from the snapshot being applied, not from TrainTags, so the label
            // agrees with the occupancy it is drawn beside.
            var number = block.OccupyingTrainId is { } trainId
                ? state.TrainTags.FirstOrDefault(row => row.TrainId == trainId)?.Symbol
                : null;
            return number ?? block.OccupyingTrainName;
        }

        /// <summary>The model clock this window is following; null until a live engine has been seen.</summary>
        public bool HasModelClock => _modelClock is not null && !_disposed;

        /// <summary>What the window says where the clock is. Computed from the read the window holds, between ticks too, and never an engine call.</summary>
        public string ModelClockText
        {
            get
            {
                var clock = _modelClock;
                return clock is null
                    ? string.Empty
                    : ModelClockFormat.Header(ModelTimeNow(clock), clock.Clock.Ratio, clock.Clock.Running);
            }
        }

        /// <summary>The same clock, explained where the dispatcher clicks on it; empty while there is no clock to explain.</summary>
        public string ModelClockTip
        {
            get
            {
                var clock = _modelClock;
                return clock is null
                    ? string.Empty
                    : ModelClockFormat.Tip(
                        ModelTimeNow(clock), clock.Clock.Ratio, clock.Clock.Running, clock.Clock.Advancing);
            }
        }

        /// <summary>True when this seat may pause, resume or set the clock.</summary>
        public bool CanControlModelClock
        {
            get
            {
                if (!HasModelClock || _catalog is null)
                {
                    return false;
                }

                // The same reading the symbol command uses decides who may move the clock.
                var actor = _catalog.SymbolActor(_layoutId);
                // Owner, session role and organization role together decide; the actor is read
                // fresh on each call rather than cached.
                return ModelClockFormat.MayControl(actor.IsSessionOwner, actor.SessionRole, actor.OrganizationRole);
            }
        }

        /// <summary>True when the clock is running and this seat may pause it.</summary>
        public bool CanPauseModelClock =>
            CanControlModelClock && !_isChangingModelClock && _modelClock!.Clock.Running;

        /// <summary>True when the clock is paused and this seat may resume it.</summary>
        public bool CanResumeModelClock =>
            CanControlModelClock && !_isChangingModelClock && !_modelClock!.Clock.Running;

        /// <summary>True when this seat may open the "set the clock" editor.</summary>
        public bool CanEditModelClock =>
            CanControlModelClock && !_isChangingModelClock && !_isSettingModelClock;

        /// <summary>True when the editor holds a time the clock can be set to (and nothing is in flight).</summary>
        public bool CanApplyModelClock =>
            IsSettingModelClock && !_isChangingModelClock && TryReadModelClockInput(out _, out _);

        /// <summary>True while the "set the clock" editor is open for this seat.</summary>
        public bool IsSettingModelClock => _isSettingModelClock && CanControlModelClock;

        /// <summary>The days the editor offers, from today.</summary>
        public IReadOnlyList<string> ModelClockDays => ModelClockFormat.Days;

        /// <summary>The editor's own heading, so the view says this before anything has been typed.</summary>
        public string ModelClockEditorTitle => "Set the model clock";

        /// <summary>The editor's hint on how the time is typed and what setting it does.</summary>
        public string ModelClockEditorHint =>
            "Time as HH:mm. Choosing another day moves the clock forward to that day. " +
            "Timetable entries the clock passes on the way run once each, in order.";

        /// <summary>The model time being typed into the editor, HH:mm.</summary>
        public string ModelClockTimeInput
        {
            get => _modelClockTimeInput;
            set
            {
                if (SetProperty(ref _modelClockTimeInput, value ?? string.Empty))
                {
                    NotifyModelClockState();
                }
            }
        }

        /// <summary>The chosen day: an index into ModelClockDays, 0 for today.</summary>
        public int ModelClockDayIndex
        {
            get => _modelClockDayIndex;
            set
            {
                // The index is clamped to 0..6, a week from today; out-of-range values from the
                // view are pulled in rather than rejected.
                if (SetProperty(ref _modelClockDayIndex, Math.Clamp(value, 0, 6)))
                {
                    NotifyModelClockState();
                }
            }
        }

        /// <summary>The speed the clock is set to run at, in model-time per slow-time; null when nothing is typed, which the editor will not apply.</summary>
        public decimal? ModelClockRate
        {
            get => _modelClockRate;
            set
            {
                if (SetProperty(ref _modelClockRate, value))
                {
                    NotifyModelClockState();
                }
            }
        }

        /// <summary>The last thing said about a clock change, shown under the header clock: why a move was refused. Empty when the last move went.</summary>
        public string ModelClockMessage => _modelClockMessage ?? string.Empty;

        /// <summary>True while there is something to tell the dispatcher about the clock.</summary>
        public bool HasModelClockMessage => !string.IsNullOrEmpty(_modelClockMessage) && !_disposed;

        /// <summary>Completes once the current clock change's answer has been read into the window.</summary>
        public Task LastModelClockTask { get; private set; } = Task.CompletedTask;

        /// <summary>Sends the one-shot pause command.</summary>
        public IAsyncRelayCommand PauseModelClockCommand => _pauseModelClockCommand ??=
            new AsyncRelayCommand(
                () => LastModelClockTask = ChangeModelClockAsync("stop", null, null),
                () => CanPauseModelClock);

        /// <summary>Sends the one-shot resume command.</summary>
        public IAsyncRelayCommand ResumeModelClockCommand => _resumeModelClockCommand ??=
            new AsyncRelayCommand(
                () => LastModelClockTask = ChangeModelClockAsync("start", null, null),
                () => CanResumeModelClock);

        /// <summary>Opens the "set the clock" editor, showing the clock's own time, day and speed for the dispatcher to change. A no-op while nothing may be set.</summary>
        public IRelayCommand EditModelClockCommand => _editModelClockCommand ??=
            new RelayCommand(OpenModelClockEditor, () => CanEditModelClock);

        /// <summary>Sets the clock to the shown day and time, at the speed chosen.</summary>
        public IAsyncRelayCommand ApplyModelClockCommand => _applyModelClockCommand ??=
            new AsyncRelayCommand(ApplyModelClockAsync, () => CanApplyModelClock);

        /// <summary>Closes the editor without setting anything.</summary>
        public IRelayCommand CancelModelClockCommand => _cancelModelClockCommand ??=
            new RelayCommand(() =>
            {
                _isSettingModelClock = false;
                NotifyModelClockState();
            });

        private void OpenModelClockEditor()
        {
            if (!CanEditModelClock)
            {
                return;
            }

            var now = ModelTimeNow(_modelClock!);
            // The backing fields are written directly and the notifications raised afterwards, so
            // listeners see the whole editor state at once.
            _modelClockTimeInput = ModelClockFormat.TimeInput(now);
            _modelClockDayIndex = ModelClockFormat.DayIndex(now);
            // A rate below 1, such as a stopped clock's 0, is raised to 1 so the editor opens with
            // a value it will accept.
            var ratio = (decimal)_modelClock!.Clock.Ratio;
            _modelClockRate = ratio >= 1 ? ratio : 1m;
            _modelClockMessage = null;
            _isSettingModelClock = true;
            OnPropertyChanged(nameof(ModelClockTimeInput));
            OnPropertyChanged(nameof(ModelClockDayIndex));
            OnPropertyChanged(nameof(ModelClockRate));
            NotifyModelClockState();
        }

        private Task ApplyModelClockAsync()
        {
            // The editor's Apply button follows CanApplyModelClock, so this will not
            // normally miss; if it does, say what the time ought to look like rather
            // than sending nothing.
            if (!CanApplyModelClock || !TryReadModelClockInput(out var time, out var ratio))
            {
                _modelClockMessage = ModelClockFormat.Refusal("model_clock_time_invalid");
                NotifyModelClockState();
                return Task.CompletedTask;
            }

            // The target is worked out from the clock's extrapolated time now, so the chosen day
            // is counted from the model's current day, not the wall clock.
            var target = ModelClockFormat.Target(ModelTimeNow(_modelClock!), time, _modelClockDayIndex);
            return LastModelClockTask = ChangeModelClockAsync("set", target, ratio);
        }

        /// <summary>Reads the editor's typed intent: a time, and a rate from 1 to 60.</summary>
        private bool TryReadModelClockInput(out TimeOnly time, out float ratio)
        {
            time = default;
            ratio = 0f;
            // Anything outside 1 to 60, or an empty rate, fails the read, which also keeps Apply
            // disabled.
            if (ModelClockFormat.ParseTime(_modelClockTimeInput) is not TimeOnly parsed
                || _modelClockRate is not { } rate
                || rate < 1m
                || rate > 60m)
            {
                return false;
            }

            time = parsed;
            ratio = (float)rate;
            return true;
        }

        private async Task ChangeModelClockAsync(string action, DateTimeOffset? time, float? ratio)
        {
            // Without a starter there is no engine behind this view to speak to.
            if (_driveStarter is not { } starter || _modelClock is not { } clock
                || _isChangingModelClock)
            {
                return;
            }

            // The seat may have changed hands since the window enabled its buttons.
            if (!CanControlModelClock)
            {
                _modelClockMessage =
                    "Only the dispatcher, the owner of the running layout or the railroad's owner can set, pause or resume the model clock.";
                NotifyModelClockState();
                return;
            }

            _isChangingModelClock = true;
            _modelClockMessage = null;
            NotifyModelClockState();
            CtcModelClockChange outcome;
            try
            {
                outcome = await starter.CommandModelClockAsync(clock, action, time, ratio);
            }
            catch (Exception error)
            {
                _logger?.LogWarning(
                    error, "CtcPanelViewModel: the model clock change failed for layout {LayoutId}.", _layoutId);
                outcome = new CtcModelClockChange(
                    false,
                    "The clock change did not finish, so the board cannot say what happened. Look at the clock again.");
            }
            finally
            {
                // The in-flight flag is cleared in finally so a failed or thrown command never
                // leaves the buttons disabled for good.
                _isChangingModelClock = false;
            }

            // The window may have been disposed while the command was awaited; nothing further is
            // written into it.
            if (_disposed)
            {
                return;
            }

            // A sent command clears any old message; an unsent one shows the reason returned.
            _modelClockMessage = outcome.Sent ? null : outcome.Message;
            // A set sent in full is what the editor was for: close it, rather than
            // leaving the dispatcher to dismiss what they have already finished.
            if (outcome.Sent && action == "set")
            {
                _isSettingModelClock = false;
            }

            // Whatever was sent, read the clock again now.
            await ReadModelClockAsync();
        }

        /// <summary>Reads the shared clock once.</summary>
        private async Task ReadModelClockAsync()
        {
            CtcModelClock? read = null;
            if (_driveStarter is not null && !_disposed)
            {
                try
                {
                    read = await _driveStarter.ReadModelClockAsync(_layoutId);
                }
                catch (Exception error)
                {
                    _logger?.LogWarning(
                        error, "CtcPanelViewModel: the model clock read failed for layout {LayoutId}.", _layoutId);
                }
            }

            if (_disposed)
            {
                return;
            }
            // No clock, or a new session, closes an editor opened against the old clock.
            if (read is null || (_modelClock is not null && read.SessionId != _modelClock.SessionId))
            {
                _isSettingModelClock = false;
            }
            _modelClock = read;
            // The read time is stamped after the value is stored, so ModelTimeNow extrapolates
            // from this read and not the previous one.
            _modelClockReadAt = Stopwatch.GetTimestamp();
            NotifyModelClockState();
        }

        /// <summary>The model time now, from the last read and the time elapsed since it.</summary>
        private DateTimeOffset ModelTimeNow(CtcModelClock read)
        {
            // A paused or stopped clock, or one with no positive ratio, is shown exactly as last
            // read, with no extrapolation.
            if (!read.Clock.Advancing || read.Clock.Ratio <= 0)
            {
                return read.Clock.Time;
            }

            // Elapsed real time is scaled by the ratio: 10 seconds since the read at ratio 4 shows
            // the read time plus 40 seconds.
            var elapsed = Stopwatch.GetElapsedTime(_modelClockReadAt);
            return read.Clock.Time.AddTicks(
                (long)(elapsed.Ticks * (double)read.Clock.Ratio));
        }

        /// <summary>Starts a repeating tick so every passing second of a running clock is shown without another read against the runtime.</summary>
        private void StartModelClockTick()
        {
            // Any earlier tick is stopped first so restarting never leaves two timers raising
            // property changes.
            StopModelClockTick();
            if (_driveStarter is null)
            {
                return;
            }

            _modelClockTick = RepeatingTick.Start(
                "CtcPanelViewModel model clock",
                ModelClockTickInterval,
                _ => UiDispatch.InvokeAsync(() =>
                {
                    // Only an advancing clock needs its text redrawn; a paused one would show the
                    // same string each tick.
                    if (!_disposed && _modelClock is { Clock.Advancing: true })
                    {
                        OnPropertyChanged(nameof(ModelClockText));
                        OnPropertyChanged(nameof(ModelClockTip));
                    }

                    return Task.CompletedTask;
                }));
        }

        private void StopModelClockTick()
        {
            _modelClockTick?.Dispose();
            _modelClockTick = null;
        }

        private void NotifyModelClockState()
        {
            OnPropertyChanged(nameof(HasModelClock));
            OnPropertyChanged(nameof(ModelClockText));
            OnPropertyChanged(nameof(ModelClockTip));
            OnPropertyChanged(nameof(CanControlModelClock));
            OnPropertyChanged(nameof(CanPauseModelClock));
            OnPropertyChanged(nameof(CanResumeModelClock));
            OnPropertyChanged(nameof(CanEditModelClock));
            OnPropertyChanged(nameof(CanApplyModelClock));
            OnPropertyChanged(nameof(IsSettingModelClock));
            OnPropertyChanged(nameof(ModelClockMessage));
            OnPropertyChanged(nameof(HasModelClockMessage));
            _pauseModelClockCommand?.NotifyCanExecuteChanged();
            _resumeModelClockCommand?.NotifyCanExecuteChanged();
            _editModelClockCommand?.NotifyCanExecuteChanged();
            _applyModelClockCommand?.NotifyCanExecuteChanged();
        }

        /// <summary>Rebuilds the unplaced-control list, logging each one's issue when it first appears or changes.</summary>
        private void ApplyUnplacedControls(CtcLiveState state)
        {
            UnplacedControls.Clear();
            if (!state.IsUnavailable)
            {
                foreach (var (id, control) in state.ControlStates
                    .Where(pair => pair.Value.IsUnplaced && !pair.Value.IsIndicator)
                    .OrderBy(pair => pair.Value.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(pair => pair.Key))
                {
                    var row = CtcUnplacedControlRow.From(id, control);
                    UnplacedControls.Add(row);
                    var issue = control.OutputIssue ?? control.InputIssue;
                    // A missing entry reads as null, so a control's first issue is always logged
                    // and an unchanged issue is logged only once.
                    _unplacedIssues.TryGetValue(id, out var previous);
                    if (issue is not null && !string.Equals(issue, previous, StringComparison.Ordinal))
                    {
                        AddLog(PanelControlText.OutputIssue(row.Name, issue));
                    }

                    // The last issue is stored even when null, so an issue that clears and later
                    // returns is logged again.
                    _unplacedIssues[id] = issue;
                }
            }

            HasUnplacedControls = UnplacedControls.Count > 0;
        }

        /// <summary>Operates a control that is not placed on the panel.</summary>
        [RelayCommand]
        private void OperateUnplacedControl(CtcUnplacedControlRow? row)
        {
            if (row is null)
            {
                return;
            }

            if (_catalog is null)
            {
                Status = PanelControlText.Refused(row.Name, "control_actuation_unavailable");
                return;
            }

            if (PhysicalUnavailable)
            {
                Status = "Physical feed unavailable. Panel switches are disabled until the feed is live.";
                return;
            }

            // A second operation while one is in flight is ignored without a message; the flag is
            // cleared by the running request.
            if (_controlInFlight)
            {
                return;
            }

            _controlInFlight = true;
            LastControlTask = SetControlAsync(row.Id, row.Name, PanelControlText.Requested(row.IsPushButton, row.IsOn));
        }
        /// <summary>True once this window has the panel's machine installation to draw.</summary>
        public bool HasMachine => Machine is not null;

        /// <summary>Completes once Machine has been read into the window, successfully or not.</summary>
        public Task LastMachineLoad { get; private set; } = Task.CompletedTask;

        /// <summary>Reads the panel's routes from the runtime and builds the machine from them, the panel's installation, and the panel.</summary>
        private void LoadMachine(
            EditorPanelModel? panel) => LastMachineLoad = LoadMachineAsync(panel);

        private async Task LoadMachineAsync(EditorPanelModel? panel)
        {
            // The old machine is cleared at once so a panel switch never shows the previous
            // panel's machine while routes load.
            Machine = null;
            _machineAwaitsRuntime = false;
            // Any missing piece, no panel id, a catalog that cannot give routes, or no stated
            // machine for this panel, simply shows no machine.
            if (panel?.PanelId is not { } id
                || _catalog is not ICtcMachineCatalog machines
                || (_editorCatalog as IStatedCtcMachineCatalog)?
                    .StatedCtcMachines(_layoutId).GetValueOrDefault(id) is not { } settings)
            {
                return;
            }

            try
            {
                var routes = await machines.GetRouteDefinitionsAsync(_layoutId);
                // The route read is awaited; if the window closed or another panel was selected
                // meanwhile, this result is discarded.
                if (_disposed || !ReferenceEquals(SelectedPanel, panel))
                {
                    return;
                }

                if (routes.Definitions is not { } definitions)
                {
                    // The engine has not yet published its first live snapshot, or
                    // physical dispatch has not begun: a wait, and the first live
                    // snapshot starts the load again.
                    _machineAwaitsRuntime = routes.Reason is
                        "native_ctc_no_live_runtime"
                        or "native_physical_dispatch_not_begun";
                    if (!_machineAwaitsRuntime)
                    {
                        // Everything else is a failure to say what went wrong.
                        AddLog(
                            "The CTC machine is not shown: this layout's routes could not be read (" +
                            routes.Reason + ").");
                    }

                    return;
                }

                var installation = CtcMachineBoard.Build(panel, definitions, settings);
                foreach (var note in installation.Diagnostics)
                {
                    _logger?.LogInformation("CTC machine {Diagnostic}", note);
                }

                Machine = new CtcMachineStripViewModel(
                    installation, MachineCommands(machines, panel, definitions));
            }
            catch (Exception error)
            {
                _logger?.LogWarning(
                    error, "The CTC machine for layout {LayoutId} could not be loaded.", _layoutId);
                AddLog("The CTC machine is not shown: its routes could not be read (" + error.GetType().Name + ").");
            }
        }

        /// <summary>Takes in the turnout positions and signal aspects to show; an unavailable snapshot keeps every turnout dark.</summary>
        private void ApplyMachine(CtcLiveState state)
        {
            // An unavailable snapshot substitutes empty maps rather than keeping the last
            // positions, so nothing stale is drawn.
            _machineTurnouts = state.IsUnavailable
                ? new Dictionary<Guid, string>()
                : state.TurnoutPositions;
            _machineSignals = state.IsUnavailable
                ? new Dictionary<Guid, string>()
                : state.SignalAspects;
            Machine?.Refresh();
            // A window that opened before the engine had published its first
            // snapshot gets its machine the first time one arrives.
            if (_machineAwaitsRuntime && !state.IsUnavailable && LastMachineLoad is not { IsCompleted: false })
            {
                LoadMachine(SelectedPanel);
            }
        }
    }
