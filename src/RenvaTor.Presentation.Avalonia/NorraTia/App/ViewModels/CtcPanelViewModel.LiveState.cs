using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.App.Controls.Diagram;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The operator's CTC control panel: the live scene over the plant's
/// signals, turnouts, blocks and lamp cells, with route-setting, turnout
/// throws, panel controls and switch-request attestation.
/// </summary>
public sealed partial class CtcPanelViewModel : ViewModelBase, IDisposable
{
    private void ApplyLiveState(CtcLiveState state)
    {
        Source = state.Source;
        PhysicalUnavailable = state.IsUnavailable;
        UnavailableReason = state.Reason ?? string.Empty;
        // While degraded, block states and signal controls are swapped for empty maps, so later
        // clicks find no aspect choices and no occupancy from the last live frame.
        _lastBlockStates = state.IsUnavailable ? new Dictionary<Guid, CtcBlockOccupancy>() : state.BlockStates;
        ApplyTrainTags(state);
        _signalControls = state.IsUnavailable ? new Dictionary<Guid, CtcSignalControl>() : state.SignalControls;
        if (state.IsUnavailable)
        {
            // A degraded plant shows no live indications: clear every cell
            // and drop the pending route and the open requests.
            foreach (var cell in Scene.AllCells())
            {
                Scene.SetCell(cell, new CellDynamicState());
            }

            // The lock, dark-block and clearance passes still run on the degraded path; the empty
            // authority map means no lamp cell is tied to a signal.
            ApplyBlockEndLocks(state, new Dictionary<Guid, Guid>());
            ApplyDarkBlocks(state);
            ApplyClearances(state);
            ClearPendingRoute();
            ClearRouteHighlight();
            SwitchRequests.Clear();
            // Clearing the known ids as well means every request is logged again as new once the
            // feed returns.
            _knownRequestIds.Clear();
            HasSwitchRequests = false;
            ApplyUnplacedControls(state);
            ApplyMachine(state);

            Status = RequiresOperatingSession
                ? OperatingSessionRequiredText
                : "PHYSICAL FEED UNAVAILABLE: the panel is degraded; no live indications, route-setting disabled.";
            AddLog(
                CtcBoardRefusalText.LiveState(UnavailableReason),
                RequiresOperatingSession);
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);

            return;
        }

        // Block node ids are taken from the live block states before the cells are painted, so the
        // scene knows which nodes are blocks.
        Scene.BlockNodeIds = new HashSet<Guid>(state.BlockStates.Keys);

        // Filled only by signal-band cells during the paint loop and handed to ApplyBlockEndLocks
        // afterwards, so that pass must stay after the loop.
        var authorities = new Dictionary<Guid, Guid>(); // lamp cell → owning signal

        foreach (var cell in Scene.AllCells())
        {
            if (IsPanelControl(cell))
            {
                // A panel control shows its own state and its lamp reading.
                bool hasControl = state.ControlStates.TryGetValue(cell.CellId, out var control);
                (LampState? switchLamp, string? switchNote) = hasControl
                    ? BoardLampReading.Read(control!.Lamp)
                    : ((LampState?)null, null);
                // A push-button that is on reads Active and a latched switch reads On; with no
                // reported state the control is left null rather than Off.
                Scene.SetCell(cell, new CellDynamicState(
                    Control: hasControl
                        ? control!.IsPushButton
                            ? (control.IsOn ? ControlState.Active : ControlState.Off)
                            : control.IsOn ? ControlState.On : ControlState.Off
                        : null,
                    SwitchLamp: switchLamp,
                    SwitchLampAccessibilityNote: switchNote));
            }
            else if (IsIndicator(cell))
            {
                // An indicator lamp mirrors its bound control's lamp.
                (LampState? lamp, string? lampNote) = state.ControlStates.TryGetValue(cell.CellId, out var shown)
                    ? BoardLampReading.Read(shown.Lamp)
                    : ((LampState?)null, null);
                Scene.SetCell(cell, new CellDynamicState(
                    SwitchLamp: lamp,
                    SwitchLampAccessibilityNote: lampNote));
            }
            else if (IsFlagmanCell(cell))
            {
                // A flagman lamp mirrors the state of its linked flagman.
                Guid? flagmanId = FlagmanCellLink.Read(cell.ConfigJson);
                // A missing link or a flagman absent from the live map leaves Control null, not
                // Off.
                Scene.SetCell(cell, new CellDynamicState(
                    Control: flagmanId is { } id && state.FlagmanStates.TryGetValue(id, out bool flagmanOn)
                        ? flagmanOn ? ControlState.On : ControlState.Off
                        : null));
            }
            else if (ContactCellState.IsContact(cell))
            {
                // A contact shows the occupancy its sensors report.
                Scene.SetCell(cell, new CellDynamicState(
                    Occupancy: ContactCellState.Occupancy(cell, state.SensorStates)));
            }
            else
            {
                // A cell with no signal key is reset to an empty state so no indication from an
                // earlier frame stays on it.
                Guid? key = BoardSignalKeys.KeyOf(cell, state.SignalCells, state.SignalSlots);

                if (key is not { } signalId)
                {
                    Scene.SetCell(cell, new CellDynamicState());
                    continue;
                }

                if (cell.Band == SwitchboardBand.Signal)
                {
                    // Only signal-band cells claim their lamp cell for a signal; turnout and block
                    // cells with the same key do not.
                    authorities[cell.CellId] = signalId;
                }

                TurnoutPosition? turnout = null;
                SignalAspect? aspect = null;
                BlockOccupancy? occupancy = null;
                string? occupantLabel = null;

                // The engine holds switch state as strings; the Domain enum
                // is the switchboard contract — ignore anything unrecognised.
                if (state.TurnoutPositions.TryGetValue(signalId, out string? position) &&
                    Enum.TryParse(position, ignoreCase: true, out TurnoutPosition parsedTurnout))
                {
                    turnout = parsedTurnout;
                }

                if (state.SignalAspects.TryGetValue(signalId, out string? aspectText) &&
                    Enum.TryParse(aspectText, ignoreCase: true, out SignalAspect parsedAspect))
                {
                    aspect = parsedAspect;
                }

                if (state.BlockStates.TryGetValue(signalId, out CtcBlockOccupancy occupant))
                {
                    occupancy = BoardOccupancyDisplay.Of(occupant);
                    occupantLabel = OccupantLabel(state, occupant);
                }

                (BlockEndIndication? exitStart, BlockEndIndication? exitEnd) =
                    BoardBlockExits.For(state.BlockExits, signalId, cell.CellId);

                // The block-end lock marks come from the shared derivation;
                // the mirrored end follows the block's exits.
                (BlockEndLockMarks startLock, BlockEndLockMarks endLock) = BoardBlockEndLocks.Marks(
                    state.BlockEndLocks,
                    signalId,
                    BoardBlockEndLocks.IsMirrored(state.BlockExits, signalId, cell.CellId));

                Scene.SetCell(cell, new CellDynamicState(
                    Turnout: turnout,
                    Aspect: aspect,
                    Occupancy: occupancy,
                    OccupantLabel: occupantLabel,
                    BlockEnd: exitStart,
                    ExitEnd: exitEnd,
                    StartLock: startLock,
                    EndLock: endLock));
            }
        }

        // Runs after every cell has been set, so these passes can overlay what the loop painted.
        ApplyBlockEndLocks(state, authorities);
        ApplyDarkBlocks(state);
        ApplyClearances(state);
        ApplySwitchRequests(state);
        ReportControlOutputIssues(state);
        ApplyUnplacedControls(state);
        ApplyMachine(state);

        // Any signal, turnout or block entry counts as live; with all three maps empty the engine
        // is treated as idle rather than degraded.
        int entries = state.SignalAspects.Count + state.TurnoutPositions.Count + state.BlockStates.Count;
        Status = entries > 0
            ? $"{SourceLabel}: {state.SignalAspects.Count} signals, {state.BlockStates.Count} blocks, {state.TurnoutPositions.Count} turnouts. Click an entry signal to set a route."
            : $"{SourceLabel}: no live indications yet (engine idle). Click an entry signal to set a route.";

        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Rebuilds the operator's open switch-change requests: one row per
    /// request the board can act on, logging each request the first time
    /// it is seen.
    /// </summary>
    private void ApplySwitchRequests(CtcLiveState state)
    {
        // One timestamp serves every row built in this pass, so rows from the same frame share the
        // same opened-at time.
        var openedAt = DateTimeOffset.UtcNow;
        var current = new HashSet<Guid>();

        // The list is rebuilt from scratch on every frame; a request that disappears from the live
        // state drops off the panel.
        SwitchRequests.Clear();
        foreach (SwitchRequestItem request in state.SwitchRequests)
        {
            if (!request.IsBoardActionable)
            {
                // Only requests the board can act on are shown.
                continue;
            }

            current.Add(request.RequestId);
            string? controlType = ResolveControlType(request.NodeGuid, state.TurnoutControlTypes);
            var row = SwitchRequestRow.From(request, controlType, openedAt, ResolveTurnoutLabel);
            SwitchRequests.Add(row);

            // HashSet.Add is true only the first time an id is seen, so each request is logged
            // once however many frames repeat it.
            if (_knownRequestIds.Add(request.RequestId))
            {
                string hold = row.IsHeld ? " holding a route" : string.Empty;
                AddLog(
                    $"Switch request: {request.RequestedByRole} requests {row.TurnoutLabel} → {request.TargetPosition}{hold}.");
            }
        }

        // Ids no longer open are forgotten, so a request that closes and later reappears with the
        // same id is logged again.
        _knownRequestIds.IntersectWith(current);
        HasSwitchRequests = SwitchRequests.Count > 0;
    }

    /// <summary>The turnout's machine type from the control source;
    /// null when none is known.</summary>
    private static string? ResolveControlType(
        string nodeGuid,
        IReadOnlyDictionary<Guid, string> controlTypes)
    {
        // Skips splitting and parsing the node id when no control types are known.
        if (controlTypes.Count == 0)
        {
            return null;
        }

        (string rawGuid, _) = SwitchAttestNode.Split(nodeGuid);
        // A node id that does not parse as a Guid yields null instead of throwing.
        return Guid.TryParse(rawGuid, out Guid guid) &&
               controlTypes.TryGetValue(guid, out string? text)
            ? text
            : null;
    }

    /// <summary>
    /// Raises the attestation of the row's requested target position.
    /// </summary>
    [RelayCommand]
    private async Task AttestAsync(SwitchRequestRow? row)
    {
        if (_catalog is null || row is null)
        {
            return;
        }

        // Checked here and not in RunAttestAsync; the attestation is not sent while the feed is
        // down.
        if (PhysicalUnavailable)
        {
            Status = "Physical feed unavailable: attestation is disabled until the feed is live.";
            return;
        }

        // Not guarded by an in-flight latch; LastAttestTask keeps the
        // round-trip awaitable.
        Task run = RunAttestAsync(row);
        LastAttestTask = run;
        await run;
    }

    private async Task RunAttestAsync(SwitchRequestRow row)
    {
        // A blank target position is attested as "Normal".
        string position = string.IsNullOrWhiteSpace(row.TargetPosition) ? "Normal" : row.TargetPosition!;
        Status = $"Attesting turnout {row.TurnoutLabel} → {position}…";

        SwitchAttestResult result;
        try
        {
            result = await _catalog!.AttestSwitchAsync(
                _layoutId,
                row.NodeGuid,
                position,
                row.RequestId);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                ex,
                "CtcPanelViewModel: the attestation for {Turnout} failed.",
                row.TurnoutLabel);
            string refusal = CtcBoardRefusalText.AttestFailed(ex);
            AddLog(refusal);
            Status = refusal;
            return;
        }

        if (result.Accepted)
        {
            string accepted = $"Attest accepted: turnout {row.TurnoutLabel} → {position}.";
            AddLog(accepted);
            Status = accepted;
        }
        else
        {
            // The engine's reason is mapped to operator text.
            string refusal = CtcBoardRefusalText.Attest(result.Reason);
            _logger?.LogWarning(
                "CtcPanelViewModel: the engine did not accept the attestation for {Turnout}: {EngineReason}.",
                row.TurnoutLabel,
                result.Reason);
            AddLog(refusal);
            Status = refusal;
        }

        // Reached only after an answer from the engine, accepted or refused, so the panel
        // refetches live state to show the outcome.
        RequestRefresh();
    }

    /// <summary>
    /// Routes a click on the switchboard: turnouts are thrown, controls
    /// actuated, and signals arm, cancel or complete a route.
    /// </summary>
    public void HandleCellInteraction(Guid cellId, SwitchboardBand band)
    {
        if (band == SwitchboardBand.Turnout)
        {
            HandleTurnoutInteraction(cellId);
            return;
        }

        if (band == SwitchboardBand.Control)
        {
            HandleControlInteraction(cellId);
            return;
        }

        // A flagman click falls through to the block-clearance check when the flagman handler does
        // not take it.
        if (HandleFlagmanInteraction(cellId))
        {
            return;
        }

        if (band != SwitchboardBand.Signal &&
            HandleBlockClearanceClick(cellId, band))
        {
            return;
        }

        // Any band other than Signal stops here whether or not a block clearance was handled.
        if (band != SwitchboardBand.Signal)
        {
            return;
        }

        if (PhysicalUnavailable)
        {
            Status = "Physical feed unavailable: route-setting is disabled until the feed is live.";
            return;
        }

        // EditorCell is a value type, so a miss returns the default with an empty CellId, which
        // the next check catches.
        EditorCell cell = Scene.AllCells().FirstOrDefault(c => c.CellId == cellId);

        if (cell.CellId == Guid.Empty)
        {
            return;
        }

        if (SignalKey(cell) is not { } signalId)
        {
            Status = "That signal isn't bound to the operational graph yet (Save the layout to derive it).";
            return;
        }

        // A signal with aspect choices that is not a route endpoint is
        // handled as an aspect request.
        if (PendingEntrySignalNodeId is null &&
            _signalControls.TryGetValue(signalId, out CtcSignalControl? chosen) &&
            !chosen.RouteEndpoint &&
            chosen.Choices.Count > 0)
        {
            HandleSignalAspectInteraction(signalId, cell, chosen);
            return;
        }

        // If clearance is not possible, the pending origin block is left alone and the click goes
        // on to the entry-signal logic.
        if (PendingOriginBlockNodeId is { } originBlockId)
        {
            // A pending origin block makes this signal its exit.
            if (CanClear)
            {
                // The pending route is cleared before the request starts, so a second click cannot
                // reuse the same origin.
                ClearPendingRoute();
                LastRouteTask = SetClearanceAsync(originBlockId, signalId);
                return;
            }
        }

        if (PendingEntrySignalNodeId is null)
        {
            PendingEntrySignalNodeId = signalId;
            Status = CanClear
                ? "Entry signal armed. Click the exit signal, or a block, to clear the way (or click the same signal to cancel)."
                : "Entry signal armed. Click an exit signal to set the route (or click the same signal to cancel).";
            AddLog($"Route entry armed: signal {ResolveNodeLabel(signalId, "Signal")}.");
            return;
        }

        if (PendingEntrySignalNodeId == signalId)
        {
            ClearPendingRoute();
            Status = "Route cancelled.";
            AddLog("Route entry cleared.");
            return;
        }

        // The entry id is copied before ClearPendingRoute resets it.
        Guid from = PendingEntrySignalNodeId.Value;
        ClearPendingRoute();

        // When clearance is possible, the two signals are sent as a clearance instead of a route
        // request.
        LastRouteTask = CanClear ? SetClearanceAsync(from, signalId) : SetRouteAsync(from, signalId);
    }

    /// <summary>
    /// A turnout click is the operator's direct throw to the next position.
    /// One in flight at a time: the panel does not queue clicks.
    /// </summary>
    private void HandleTurnoutInteraction(Guid cellId)
    {
        if (_catalog is null)
        {
            Status = "Dispatcher offline. There is no operations seam to throw a turnout through.";
            return;
        }

        if (PhysicalUnavailable)
        {
            Status = "Physical feed unavailable. Turnout control is disabled until the feed is live.";
            return;
        }

        // A click made while a throw is in flight is dropped without a status message.
        if (_turnoutThrowInFlight)
        {
            return;
        }

        EditorCell cell = Scene.AllCells().FirstOrDefault(c => c.CellId == cellId);

        if (cell.CellId == Guid.Empty)
        {
            return;
        }

        if (cell.GraphNodeId is not { } nodeId)
        {
            Status = "That turnout isn't bound to the operational graph yet (Save the layout to derive it).";
            return;
        }

        // The target is worked out from the position shown on the scene, which may trail the plant
        // until the next live frame.
        TurnoutPosition target = LiveTurnoutThrow.NextFor(cell, Scene.StateOf(cell).Turnout);
        // Set before the throw starts; ThrowTurnoutAsync is relied on to reset it.
        _turnoutThrowInFlight = true;
        LastTurnoutThrowTask = ThrowTurnoutAsync(cell, nodeId, target);
    }

    /// <summary>
    /// A panel control cell — an on-off switch, a toggle switch or a
    /// push-button.
    /// </summary>
    private static bool IsPanelControl(in EditorCell cell) =>
        cell.Code is "on-off-switch" or "toggle-switch" or "push-button";

    /// <summary>
    /// An indicator lamp — a board legend that displays a control's lamp
    /// state and takes no actuation.
    /// </summary>
    private static bool IsIndicator(in EditorCell cell) =>
        WellKnownElementTypes.IsIndicatorLamp(cell.Code);

    /// <summary>
    /// A flagman lamp, showing the state of its linked flagman.
    /// </summary>
    private static bool IsFlagmanCell(in EditorCell cell) =>
        cell.Code == "flagman";

    /// <summary>The control's own name, or a generic label by its kind.</summary>
    private static string ControlLabel(in EditorCell cell)
    {
        if (!string.IsNullOrWhiteSpace(cell.Name))
        {
            return cell.Name.Trim();
        }

        if (cell.Code == "push-button")
        {
            return "The push button";
        }

        // An indicator never reaches here from HandleControlInteraction, since IsPanelControl
        // excludes it.
        return WellKnownElementTypes.IsIndicatorLamp(cell.Code) ? "The indicator" : "The switch";
    }

    private void HandleControlInteraction(Guid cellId)
    {
        EditorCell cell = Scene.AllCells().FirstOrDefault(c => c.CellId == cellId);

        if (cell.CellId == Guid.Empty || !IsPanelControl(cell))
        {
            return;
        }

        string name = ControlLabel(cell);

        // Without a catalog there is no seam to send the command through.
        if (_catalog is null)
        {
            Status = PanelControlText.Refused(name, "control_actuation_unavailable");
            return;
        }

        if (PhysicalUnavailable)
        {
            Status = "Physical feed unavailable. Panel switches are disabled until the feed is live.";
            return;
        }

        if (_controlInFlight)
        {
            return;
        }

        bool pushButton = cell.Code == "push-button";
        // Active on a push-button counts as on, the same as On on a latched switch.
        bool currentlyOn = Scene.StateOf(cell).Control is ControlState.On or ControlState.Active;
        string evidence = PanelControlText.Requested(pushButton, currentlyOn);
        // Set before the command starts, so a second click during the round-trip is dropped at the
        // check above.
        _controlInFlight = true;
        // Keep the task so callers and tests can await the round-trip.
        LastControlTask = SetControlAsync(cell.CellId, name, evidence);
    }
}
