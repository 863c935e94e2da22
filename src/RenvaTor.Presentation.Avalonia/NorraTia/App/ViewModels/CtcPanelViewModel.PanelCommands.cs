using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NorraTia.App.ViewModels;

public sealed partial class CtcPanelViewModel : ViewModelBase, IDisposable
{
    private async Task SetControlAsync(Guid cellId, string label, string position)
    {
        Status = PanelControlText.RequestedText(label, position);
        try
        {
            // The await resumes on the UI thread, because Status, the log and the refresh are
            // bound to the view.
            var outcome = await _catalog.SetControlAsync(_layoutId, cellId, position, CancellationToken.None).ConfigureAwait(true);
            var sentence = outcome.Accepted ? PanelControlText.AcceptedText(label, position) : PanelControlText.Refused(label, outcome.Reason);
            Status = sentence;
            AddLog(sentence);
            // Only an accepted change re-reads the board. A refused one leaves the picture as it
            // was.
            if (outcome.Accepted) { RequestRefresh(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is left to propagate. Any other failure becomes a refusal naming the
            // exception type, for example "control_request_failed:TimeoutException".
            _logger?.LogWarning(ex, "CtcPanelViewModel: the panel control click failed.");
            var sentence = PanelControlText.Refused(label, $"control_request_failed:{ex.GetType().Name}");
            Status = sentence;
            AddLog(sentence);
        }
        finally { _controlInFlight = false; }
    }

    /// <summary>
    /// Completes when the in-flight signal-aspect click finishes (set, refused, or failed). Tests
    /// await it deterministically instead of polling or referencing the private field; a fresh click
    /// installs a new incomplete task, so read it right after acting.
    /// </summary>
    public Task LastSignalAspectTask { get; private set; } = Task.CompletedTask;

    private void HandleSignalAspectInteraction(Guid nodeId, in EditorCell cell, CtcSignalControl control)
    {
        // The cell's own name wins, trimmed. Next comes the control's name, then the generic "The
        // signal".
        var label = string.IsNullOrWhiteSpace(cell.Name)
            ? (control.Name.Length > 0 ? control.Name : "The signal")
            : cell.Name.Trim();
        var readAspect = control.AspectName ?? "Stop";

        // A signal the panel cannot set only reports who controls it. A held signal passes no
        // control mode, so the sentence leaves it out.
        if (!control.Settable)
        {
            Status = SignalAspectText.Controlled(
                label,
                readAspect,
                control.Held ? null : control.Control,
                control.Controller);
            AddLog(Status);
            return;
        }

        if (_catalog is null)
        {
            Status = SignalAspectText.Refused(label, "signal_aspect_actuation_unavailable");
            return;
        }
        // Clicks that arrive while a request is in flight are dropped, not queued. The flag is
        // cleared in the finally block of SetSignalAspectAsync.
        if (_signalAspectInFlight)
        {
            return;
        }

        // Each click asks for the aspect after the one the board shows now: a manual
        // signal steps through its DCC map and then back to calculated; a calculated
        // one steps to the map's first aspect.
        var requested = NextAspect(control);
        // The flag is set before the task starts, so a second click during the first await is
        // already refused.
        _signalAspectInFlight = true;
        // Tests read LastSignalAspectTask right after this call; it is replaced on every accepted
        // click.
        LastSignalAspectTask = SetSignalAspectAsync(nodeId, label, requested);
    }

    /// <summary>
    /// The aspect a click asks for: a step along a manual signal's DCC map (the aspects
    /// it speaks, in drawing order), back to calculated after the last one, or — for a
    /// calculated signal — the map's first aspect. A manual aspect the map doesn't speak
    /// falls back to the first one it does.
    /// </summary>
    internal static string NextAspect(CtcSignalControl control)
    {
        // A calculated signal, or a manual one with no reading, starts at the first choice.
        // Choices must hold at least one aspect here.
        if (control.Control != "manual" || control.AspectName is null)
        {
            return control.Choices[0];
        }

        var at = -1;
        for (var i = 0; i < control.Choices.Count; i++)
        {
            // The match ignores case, so "stop" in the reading matches "Stop" in the map.
            if (string.Equals(control.Choices[i], control.AspectName, StringComparison.OrdinalIgnoreCase)) { at = i; break; }
        }

        if (at >= 0)
        {
            // This steps one aspect along the map. After the last one it wraps to "Calculated":
            // with choices A, B, C, a reading of C asks for Calculated and a reading of A asks for
            // B.
            return at + 1 < control.Choices.Count ? control.Choices[at + 1] : "Calculated";
        }
        // A manual aspect that is not in the map restarts the cycle at the first choice.
        return control.Choices[0];
    }

    private async Task SetSignalAspectAsync(Guid nodeId, string label, string aspect)
    {
        Status = SignalAspectText.RequestedText(label, aspect);
        try
        {
            var outcome = await _catalog.SetSignalAspectAsync(_layoutId, nodeId, aspect, CancellationToken.None).ConfigureAwait(true);
            var sentence = outcome.Accepted ? SignalAspectText.AcceptedText(label, aspect) : SignalAspectText.Refused(label, outcome.Reason);
            Status = sentence;
            AddLog(sentence);
            if (outcome.Accepted) { RequestRefresh(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "CtcPanelViewModel: the signal aspect click failed.");
            var sentence = SignalAspectText.Refused(label, $"signal_aspect_request_failed:{ex.GetType().Name}");
            Status = sentence;
            AddLog(sentence);
        }
        finally { _signalAspectInFlight = false; }
    }

    /// <summary>
    /// Logs, once per change, a controlled element's output, lamp or input issue reported
    /// by the live state.
    /// </summary>
    private void ReportControlOutputIssues(CtcLiveState state)
    {
        foreach (var cell in Scene.AllCells())
        {
            if (!IsPanelControl(in cell) && !IsIndicator(in cell))
            {
                continue;
            }
            // A cell with no entry in this read keeps its previous issue, so a gap in the read
            // does not cause a repeat log.
            if (!state.ControlStates.TryGetValue(cell.CellId, out var drawing))
            {
                continue;
            }
            // Only one issue is reported per cell, in the order output, then lamp, then input.
            var issue = drawing.OutputIssue ?? drawing.LampIssue ?? drawing.InputIssue;
            _controlIssues.TryGetValue(cell.CellId, out var previous);
            // A cell logs only when its issue changes to a new non-null text. A cleared issue is
            // stored as null, so the same issue coming back later is logged again.
            if (issue is not null && !string.Equals(issue, previous, StringComparison.Ordinal))
            {
                AddLog(PanelControlText.OutputIssue(ControlLabel(in cell), issue));
            }
            _controlIssues[cell.CellId] = issue;
        }
    }

    /// <summary>
    /// Asks the host to throw a turnout to <paramref name="requested"/>. The click is just the
    /// request: the status line and the log report the host's answer, and an accepted throw
    /// re-reads the board.
    /// </summary>
    private async Task ThrowTurnoutAsync(EditorCell cell, Guid nodeId, TurnoutPosition requested)
    {
        var label = LiveTurnoutThrow.Label(in cell, nodeId);
        Status = LiveTurnoutThrow.RequestedText(label, requested);

        try
        {
            var outcome = await LiveTurnoutThrow
                .ExecuteAsync(_catalog, _layoutId, label, nodeId, requested, CancellationToken.None)
                .ConfigureAwait(true);
            Status = outcome.Sentence;
            // The host's sentence is both shown on the status line and logged, whichever way it
            // went.
            AddLog(outcome.Sentence);
            if (outcome.Accepted)
            {
                RequestRefresh();
            }
        }
        finally
        {
            // The throw guard is always released, whether the host accepts, refuses or throws.
            _turnoutThrowInFlight = false;
        }
    }

    /// <summary>
    /// The shared secondary-click interaction: a click on a block's occupancy marker opens
    /// the block menu for that block.
    /// </summary>
    public void HandleSecondaryCellInteraction(Guid cellId, SwitchboardBand band)
    {
        if (ResolvePlacementBlock(cellId, band) is (var placementBlockId, var placementLabel))
        {
            // This task is replaced on every menu-opening click, so read it straight after the
            // call.
            LastBlockMenuTask = OpenBlockMenuAsync(placementBlockId, placementLabel, cellId);
        }
    }

    /// <summary>
    /// Completes when the in-flight block-menu interaction finishes. Tests await it
    /// deterministically instead of polling; the task is replaced per interaction, so read it
    /// right after <see cref="HandleSecondaryCellInteraction"/> returns.
    /// </summary>
    public Task LastBlockMenuTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Places a dropped train on a block: resolves the block under the drop and opens the
    /// train placement picker for it with that train already chosen.
    /// </summary>
    public Task HandleTrainDrop(Guid cellId, SwitchboardBand band, Guid trainId)
    {
        if (ResolvePlacementBlock(cellId, band) is not (var placementBlockId, var placementLabel))
        {
            return Task.CompletedTask;
        }

        // With no selected panel, Guid.Empty is passed as the panel id.
        return TrainPlacement.OpenAsync(placementBlockId, placementLabel, SelectedPanel?.PanelId ?? Guid.Empty, cellId, trainId);
    }

    /// <summary>
    /// The train occupying the block behind a cell in the last read, if that block reads
    /// occupied and names a train; otherwise null. A train with no name reads as "Train".
    /// </summary>
    public (Guid TrainId, string Name)? TrainInBlock(Guid cellId)
    {
        var cell = Scene.AllCells().FirstOrDefault(c => c.CellId == cellId);
        // FirstOrDefault on cells gives a default cell whose CellId is Guid.Empty, and that stands
        // for "not found".
        if (cell.CellId == Guid.Empty
            || cell.GraphNodeId is not { } nodeId
            || !_lastBlockStates.TryGetValue(nodeId, out var state)
            || !state.IsOccupied
            || state.OccupyingTrainId is not { } trainId
            || trainId == Guid.Empty)
        {
            return null;
        }

        // The name is returned as stored. Only a blank name is replaced with "Train".
        return (trainId, string.IsNullOrWhiteSpace(state.OccupyingTrainName) ? "Train" : state.OccupyingTrainName);
    }

    private (Guid BlockNodeId, string Label)? ResolvePlacementBlock(Guid cellId, SwitchboardBand band)
    {
        // Only an unavailable physical feed refuses placement.
        if (PhysicalUnavailable)
        {
            // While the physical feed is unavailable, this is the only refusal that puts placement
            // on the status line.
            Status = "Physical feed unavailable: train placement is disabled until the feed is live.";
            return null;
        }

        var cell = Scene.AllCells().FirstOrDefault(c => c.CellId == cellId);
        // The drop or click must land on an occupancy marker in the same band it was made in.
        // Anything else is ignored without a status message.
        if (cell.CellId == Guid.Empty || cell.Band != band || !DetectionBandRoles.IsBlockOccupancyMarker(cell.Band, cell.Code, cell.IsBlockSegment))
        {
            return null;
        }

        if (cell.GraphNodeId is not { } blockNodeId || blockNodeId == Guid.Empty)
        {
            // A block with no operational node ID has no engine handle; the layout needs a
            // save-derive first.
            Status = "That block isn't bound to the operational graph yet (Save the layout to derive it).";
            return null;
        }

        // An unnamed block is labelled with the panel name and the cell position instead of an id.
        return (blockNodeId, string.IsNullOrWhiteSpace(cell.Name)
            ? $"Block at {PanelDisplayName} ({CellPositionText.Format(cell.Col, cell.Row)})"
            : cell.Name);
    }

    private void OnTrainPlacementReported(object? sender, string message)
    {
        if (!_disposed)
        {
            Status = message;
        }
    }

    private void OnTrainPlacementAccepted(object? sender, EventArgs args)
    {
        if (!_disposed)
        {
            // The log entry reuses the status the placement flow reported just before it accepted.
            AddLog(Status);
            RequestRefresh();
        }
    }

    // ───── Route entering and holding ─────

    [RelayCommand]
    private void CancelRoute()
    {
        if (!HasPendingOrigin)
        {
            return;
        }
        ClearPendingRoute();
        Status = "Route cancelled.";
    }

    private async Task SetRouteAsync(Guid entrySignalNodeId, Guid exitSignalNodeId)
    {
        // A request that arrives while another route is being set, or while the physical feed is
        // down, is ignored without a status message.
        if (_catalog is null || PhysicalUnavailable || IsSettingRoute)
        {
            return;
        }

        IsSettingRoute = true;
        Status = $"Setting route {ResolveNodeLabel(entrySignalNodeId, "Signal")} → {ResolveNodeLabel(exitSignalNodeId, "Signal")}…";

        try
        {
            var result = await _catalog.RequestRouteAsync(_layoutId, entrySignalNodeId, exitSignalNodeId, CancellationToken.None).ConfigureAwait(true);
            RouteSucceeded = result.Success;
            if (result.Success)
            {
                RouteResult = $"Route set: {result.TurnoutsLocked.Count} turnout(s) locked, {result.RoutePath.Count} node(s).";
                Status = RouteResult;
                AddLog(RouteResult);
                HighlightRoute(result.RoutePath);
            }
            else
            {
                // The engine's reason is turned into operator wording, and the raw reason goes to
                // the logger.
                RouteResult = CtcBoardRefusalText.Route(result.ErrorMessage);
                _logger?.LogWarning("CtcPanelViewModel: the engine denied the route: {EngineReason}.", result.ErrorMessage);
                Status = RouteResult;
                AddLog(RouteResult);
                ClearRouteHighlight();
            }
        }
        catch (Exception ex)
        {
            RouteSucceeded = false;
            _logger?.LogWarning(ex, "CtcPanelViewModel: the route request failed.");
            RouteResult = CtcBoardRefusalText.RouteRequestFailed(ex);
            Status = RouteResult;
            AddLog(RouteResult);
            ClearRouteHighlight();
        }
        finally
        {
            IsSettingRoute = false;
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
            // A refresh asked for while the route was being set is replayed once here, unless the
            // panel has been disposed.
            if (_refreshPending && !_disposed)
            {
                _refreshPending = false;
                RequestRefresh();
            }
        }
    }

    private void HighlightRoute(IReadOnlyList<Guid> routePath)
    {
        // The highlight is always cleared first, so a route with an empty path leaves nothing lit.
        Scene.RouteHighlight.Clear();
        if (routePath.Count == 0)
        {
            return;
        }

        // A HashSet keeps the scan over all cells linear in the number of cells.
        var pathIds = new HashSet<Guid>(routePath);
        foreach (var cell in Scene.AllCells())
        {
            if (cell.GraphNodeId is { } nodeId && pathIds.Contains(nodeId))
            {
                Scene.RouteHighlight.Add((cell.Row, cell.Col));
            }
        }
    }

    private void ClearRouteHighlight()
    {
        Scene.RouteHighlight.Clear();
    }

    private void ClearPendingRoute()
    {
        PendingEntrySignalNodeId = null;
        PendingOriginBlockNodeId = null;
    }

    // ───── small helpers ─────

    private void AddLog(string message, bool isIdleNotice = false)
    {
        var now = DateTime.Now;
        if (Log.Count > 0 && string.Equals(message, _lastLogMessage, StringComparison.Ordinal))
        {
            _lastLogRepeats++;
            // A repeat of the newest message rewrites the top entry instead of adding one. For
            // example, a message first logged at 10:00:05 and seen twice more reads "10:00:09  msg
            // (3 times since 10:00:05)". Only the most recent message is compared, so A, B, A adds
            // three entries.
            Log[0] = $"{now:HH:mm:ss}  {message}  ({_lastLogRepeats} times since {_lastLogFirstAt:HH:mm:ss})";
            // The idle flag follows the newest repeat, so a repeated idle notice can still be
            // removed when a drive starts.
            _lastLogWasIdleNotice = isIdleNotice;
            return;
        }

        _lastLogMessage = message;
        _lastLogRepeats = 1;
        _lastLogFirstAt = now;
        _lastLogWasIdleNotice = isIdleNotice;
        Log.Insert(0, $"{now:HH:mm:ss}  {message}");
        // This caps the log at 100 entries, dropping the oldest from the bottom because new
        // entries go in at index 0.
        while (Log.Count > 100)
        {
            Log.RemoveAt(Log.Count - 1);
        }
    }

    /// <summary>
    /// The name used in sentences, or the lowercase generic when the panel has no name.
    /// Never derived from an identifier: a panel's id is an opaque guid that means
    /// nothing on screen, so a label built from it is worse than no label.
    /// </summary>
    private string PanelDisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SelectedPanel?.Name))
            {
                return SelectedPanel.Name;
            }

            return "the panel";
        }
    }

    /// <summary>
    /// The operator-facing label for an operational node, resolved from the editor cell
    /// the panel resolved that node from. The editor cell's own Name is the human-readable
    /// identity used here; when the placed element was never named, the fallback is its
    /// kind plus its physical position on the panel — still human, never a raw id.
    /// </summary>
    private string ResolveNodeLabel(Guid nodeId, string kind)
    {
        EditorCell? cell = null;
        foreach (var candidate in Scene.AllCells())
        {
            // A signal cell can be matched either by its graph node or by its signal key, because
            // a signal's node id may come from _signalKeyByCell rather than GraphNodeId.
            if (candidate.GraphNodeId == nodeId
                || (_signalKeyByCell.TryGetValue(candidate.CellId, out var signalNodeId) && signalNodeId == nodeId))
            {
                cell = candidate;
                break;
            }
        }
        if (cell is not { } resolved)
        {
            // An id that matches no cell falls back to the bare kind, such as "Signal", and never
            // to the id.
            return kind;
        }

        if (!string.IsNullOrWhiteSpace(resolved.Name))
        {
            return resolved.Name;
        }

        return $"{kind} at {PanelDisplayName} ({CellPositionText.Format(resolved.Col, resolved.Row)})";
    }

    /// <summary>
    /// Gives an attestation's <c>"turnout_guid:position"</c> name a label the operator can
    /// read — the turnout's node label, or a generic fallback when the id does not parse.
    /// </summary>
    private string ResolveTurnoutLabel(string nodeGuid)
    {
        // The attestation name is split to get its turnout part. A part that does not parse as a
        // guid gives the generic "Turnout".
        if (Guid.TryParse(SwitchAttestNode.Split(nodeGuid).Guid, out var turnoutId))
        {
            return ResolveNodeLabel(turnoutId, "Turnout");
        }

        return "Turnout";
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before anything is detached, so a second Dispose call, or events still
        // in flight, see the panel as gone.
        _disposed = true;
        // Unsubscribing before Close keeps any Reported or Accepted event that Close raises from
        // reaching this panel.
        TrainPlacement.Reported -= OnTrainPlacementReported;
        TrainPlacement.Accepted -= OnTrainPlacementAccepted;
        TrainPlacement.Close();
        // Withdraw this panel's end/overlap occupancy locks from the shared engine, so a route
        // computed later for some other panel is not refused over a train long since gone
        // under these cells.
        DetachBlockEndLocks();
        DetachDarkBlocks();
        _liveSub?.Dispose();
        _liveSub = null;
        StopSafetyPoll();
    }

    // ───── Start the drive from the board ─────

    /// <summary>
    /// Whether the host can start a drive at all: the starter is wired.
    /// </summary>
    public bool HasDriveStarter => _driveStarter is not null;

    /// <summary>
    /// The button is sensitive while a starter is wired, the board requires an operating
    /// session, no attempt is in flight and the panel is not disposed.
    /// </summary>
    public bool CanStartDriving => _driveStarter is not null && RequiresOperatingSession && !_isStartingDrive && !_disposed;

    public bool IsStartingDrive => _isStartingDrive;

    /// <summary>In-flight feedback without lying that motion has already begun.</summary>
    public string StartDrivingLabel => _isStartingDrive ? "Starting..." : "Start driving";

    /// <summary>The sentence to show under the button; empty until the newest attempt reports back.</summary>
    public string DriveMessage => _lastDrive?.Message ?? string.Empty;

    public bool HasDriveMessage => _lastDrive is not null;

    /// <summary>
    /// Whether the newest attempt did not start — drives the refusal tint.
    /// </summary>
    public bool DriveRefused => _lastDrive is { Started: false };

    public CtcDriveKind DriveKind => _lastDrive?.Kind ?? CtcDriveKind.None;

    public CtcDriveNextStep DriveNextStep => _lastDrive?.NextStep ?? CtcDriveNextStep.None;

    public bool HasDriveNextStep => DriveNextStep != CtcDriveNextStep.None && _openDriveNextStep is not null;

    /// <summary>The link's own wording for its step.</summary>
    public string DriveNextStepLabel => DriveNextStep switch
    {
        CtcDriveNextStep.OpenHardwareSetup => "Open Hardware Setup",
        CtcDriveNextStep.OpenRunPage => "Open the Run page",
        CtcDriveNextStep.OpenSimulation => "Open Start Session",
        _ => string.Empty,
    };

    /// <summary>Completes when an in-flight start attempt finishes; tests await it.</summary>
    public Task LastDriveTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The command. CanExecute is a UI hint and is checked again when the command runs;
    /// every execution asks the drive starter to start this layout.
    /// </summary>
    public IAsyncRelayCommand StartDrivingCommand => _startDrivingCommand ??= new AsyncRelayCommand(
        StartDrivingAsync,
        () => CanStartDriving);

    public IRelayCommand OpenDriveNextStepCommand => _openDriveNextStepCommand ??= new RelayCommand(
        () =>
        {
            // This is checked again because the command can run after the next step or its handler
            // has gone.
            if (!HasDriveNextStep) return;
            _openDriveNextStep!(DriveNextStep);
        },
        () => HasDriveNextStep);

    public IRelayCommand DismissDriveMessageCommand => _dismissDriveMessageCommand ??= new RelayCommand(
        () =>
        {
            // Dismissing forgets the result, which hides the message, the tint and the next-step
            // link together.
            _lastDrive = null;
            NotifyDriveState();
        },
        () => HasDriveMessage);

    private Task StartDrivingAsync()
    {
        // CanStartDriving is checked again here because the command may run after its CanExecute
        // went stale.
        return CanStartDriving
            ? LastDriveTask = RunDriveAsync()
            : Task.CompletedTask;
    }

    /// <summary>
    /// Asks the host to start driving the layout and reports its answer; a failure becomes a
    /// refusal that says the outcome is uncertain. When motion began, a re-read paints the
    /// post-drive picture.
    /// </summary>
    private async Task RunDriveAsync()
    {
        // A second entry while a start is pending returns without replacing the result.
        if (_isStartingDrive)
        {
            return;
        }
        _isStartingDrive = true;
        NotifyDriveState();
        CtcDriveStart result;
        try
        {
            result = await _driveStarter!.StartAsync(_layoutId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                ex,
                "CtcPanelViewModel: Start driving failed for layout {LayoutId}.",
                _layoutId);
            // A host failure becomes a refusal with no next step, because the board cannot tell
            // whether motion began.
            result = CtcDriveStart.Refused(
                "start_driving_uncertain",
                "Start driving did not finish, so the board cannot say what started. Choose Refresh to read the railroad.",
                CtcDriveNextStep.None);
        }
        finally
        {
            _isStartingDrive = false;
        }

        // The panel may have been disposed while the host was answering. From then on nothing is
        // logged or notified.
        if (_disposed)
        {
            return;
        }

        _lastDrive = result;
        // A success should not leave yesterday's idle notice reading as current.
        if (result.Started && _lastLogWasIdleNotice && Log.Count > 0)
        {
            Log.RemoveAt(0);
            _lastLogWasIdleNotice = false;
            _lastLogMessage = null;
        }
        AddLog(result.Message);
        NotifyDriveState();
        if (result.Started)
        {
            RequestRefresh();
            // The refresh task is read right after RequestRefresh, so this awaits the re-read that
            // was just asked for. That lets LastDriveTask complete only after the post-drive
            // picture is painted.
            var refresh = LastRefreshTask;
            if (refresh is not null)
            {
                await refresh.ConfigureAwait(true);
            }
        }
    }

    // ───── Track power from the board ─────

    /// <summary>
    /// Whether the track power strip shows: the board reads a physical layout and the host
    /// has answered the last power read.
    /// </summary>
    public bool HasTrackPower =>
        _trackPower is not null
        && Source == CtcLiveStateKind.Physical
        && !_disposed;

    /// <summary>
    /// The strip's wording: the power reading's own line plus the last click's sentence,
    /// when there is one.
    /// </summary>
    public string TrackPowerText
    {
        get
        {
            var current = _trackPower;
            return current is null
                ? string.Empty
                : _trackPowerMessage is { Length: > 0 } message ? $"{current.Label}. {message}" : current.Label;
        }
    }

    /// <summary>
    /// A power state that is unknown (null) allows both buttons. A known state allows only the
    /// opposite one.
    /// </summary>
    public bool CanTurnTrackPowerOn => HasTrackPower && !_isSwitchingTrackPower && _trackPower!.On != true;

    public bool CanTurnTrackPowerOff => HasTrackPower && !_isSwitchingTrackPower && _trackPower!.On != false;

    /// <summary>Completes when an in-flight power change and its re-read finish; tests await it.</summary>
    public Task LastTrackPowerTask { get; private set; } = Task.CompletedTask;

    public IAsyncRelayCommand TrackPowerOnCommand => _trackPowerOnCommand ??= new AsyncRelayCommand(
        () => LastTrackPowerTask = SwitchTrackPowerAsync(true),
        () => CanTurnTrackPowerOn);

    public IAsyncRelayCommand TrackPowerOffCommand => _trackPowerOffCommand ??= new AsyncRelayCommand(
        () => LastTrackPowerTask = SwitchTrackPowerAsync(false),
        () => CanTurnTrackPowerOff);

    /// <summary>
    /// One power change per accepted click, then a re-read. A sent change clears the message
    /// of a physical drive that had started.
    /// </summary>
    private async Task SwitchTrackPowerAsync(bool on)
    {
        // The guard is checked again at run time, so a click that raced a state change does
        // nothing.
        if (_driveStarter is null || (on ? !CanTurnTrackPowerOn : !CanTurnTrackPowerOff))
        {
            return;
        }

        _isSwitchingTrackPower = true;
        NotifyTrackPowerState();
        CtcTrackPowerChange result;
        try
        {
            result = await _driveStarter.SetTrackPowerAsync(_layoutId, on).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                ex,
                "CtcPanelViewModel: track power {On} failed for layout {LayoutId}.",
                on,
                _layoutId);
            result = new CtcTrackPowerChange(
                Sent: false,
                Message: "Track power did not change, and the board cannot say why. Look at the command station, then choose Refresh.");
        }
        finally
        {
            _isSwitchingTrackPower = false;
        }

        if (_disposed)
        {
            return;
        }

        _trackPowerMessage = result.Message;
        if (result.Message.Length > 0)
        {
            AddLog(result.Message);
        }
        // A sent change ends the started physical drive's message; the re-read below
        // says what the power is now.
        if (result.Sent && _lastDrive is { Started: true, Kind: CtcDriveKind.Physical })
        {
            _lastDrive = null;
            NotifyDriveState();
        }
        // The re-read always follows, even when the change was not sent, so the strip shows the
        // actual power.
        await ReadTrackPowerAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Asks the host for the layout's power reading and repaints the strip. A read that
    /// cannot be answered, or a board that does not read a physical layout, hides the strip
    /// rather than showing a stale reading.
    /// </summary>
    private async Task ReadTrackPowerAsync()
    {
        CtcTrackPower? fresh = null;
        // Without a physical, live source, fresh stays null and the strip hides.
        if (_driveStarter is not null && Source == CtcLiveStateKind.Physical && !PhysicalUnavailable)
        {
            try
            {
                fresh = await _driveStarter.ReadTrackPowerAsync(_layoutId).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "CtcPanelViewModel: the track power read failed for layout {LayoutId}.", _layoutId);
            }
        }

        if (_disposed)
        {
            return;
        }

        // A click's message is dropped when the reading disappears or flips. It is kept when the
        // new state matches the old one.
        if (fresh is null
            || (_trackPower is not null && fresh.On != _trackPower.On))
        {
            // The reading went away or changed; a stale click answer no longer describes it.
            _trackPowerMessage = null;
        }
        _trackPower = fresh;
        NotifyTrackPowerState();
    }

    private void NotifyTrackPowerState()
    {
        OnPropertyChanged(nameof(HasTrackPower));
        OnPropertyChanged(nameof(TrackPowerText));
        OnPropertyChanged(nameof(CanTurnTrackPowerOn));
        OnPropertyChanged(nameof(CanTurnTrackPowerOff));
        _trackPowerOnCommand?.NotifyCanExecuteChanged();
        _trackPowerOffCommand?.NotifyCanExecuteChanged();
    }

    private void NotifyDriveState()
    {
        OnPropertyChanged(nameof(CanStartDriving));
        OnPropertyChanged(nameof(IsStartingDrive));
        OnPropertyChanged(nameof(StartDrivingLabel));
        OnPropertyChanged(nameof(DriveMessage));
        OnPropertyChanged(nameof(HasDriveMessage));
        OnPropertyChanged(nameof(DriveRefused));
        OnPropertyChanged(nameof(DriveKind));
        OnPropertyChanged(nameof(DriveNextStep));
        OnPropertyChanged(nameof(HasDriveNextStep));
        OnPropertyChanged(nameof(DriveNextStepLabel));
        _startDrivingCommand?.NotifyCanExecuteChanged();
        _openDriveNextStepCommand?.NotifyCanExecuteChanged();
        _dismissDriveMessageCommand?.NotifyCanExecuteChanged();
    }

    // ───── One-train symbol editing ─────

    /// <summary>True while the overlay names one train for editing; the editor's surface is up.</summary>
    public bool IsEditingSymbol => SymbolEditTrain is not null;

    /// <summary>Whether the editor has a message to show under it.</summary>
    public bool HasSymbolMessage => SymbolMessage.Length > 0;

    /// <summary>The editor's heading, built from the train's name.</summary>
    public string SymbolEditorTitle =>
        SymbolEditTrain is null ? string.Empty : global::RenvaTor.Presentation.Placement.TrainTagText.Title(SymbolEditTrain.Name);

    public string SymbolWatermark => "Symbol, like BOHA";

    public string SymbolHint => "Enter saves. Escape cancels. Leave it empty to show the train's name.";

    /// <summary>The longest symbol the box accepts.</summary>
    public int SymbolMaximumLength => 12;

    /// <summary>Completes when an in-flight save finishes (host answer and any re-read); tests await it.</summary>
    public Task LastSymbolTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Asks the view to move keyboard focus to the editor box. The overlay exists in the
    /// tree only while a train is named, so the view could not focus a box that did not
    /// exist yet when the name arrived; the view subscribes to this event at the same
    /// moment the box's bindings go up, which closes that gap.
    /// </summary>
    public event EventHandler<Guid>? SymbolEditorOpened;
}
