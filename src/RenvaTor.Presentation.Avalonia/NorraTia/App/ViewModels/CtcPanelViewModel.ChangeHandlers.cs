using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.RenvaTor.Rendering;

namespace NorraTia.App.ViewModels;

public sealed partial class CtcPanelViewModel : ViewModelBase, IDisposable
{
    // Cadence of the safety poll.
    public static readonly TimeSpan SafetyPollInterval = TimeSpan.FromSeconds(10);

    // Cadence of the model clock tick.
    private static readonly TimeSpan ModelClockTickInterval = TimeSpan.FromSeconds(1);

    // Seed the scene's display preferences from the owning session's.
    partial void OnSceneChanged(TrackEditorScene value)
    {
        // Without an owning display, virtual signals are shown.
        value.HideVirtualSignals = _display?.HideVirtualSignals ?? false;
    }

    // Panel switch: rebuild the scene from the chosen panel's layout and
    // re-baseline. Initial selection is skipped.
    partial void OnSelectedPanelChanged(EditorPanelModel? value)
    {
        // A null selection, a disposed panel, or the initial load's own selection does nothing;
        // only a real switch rebuilds.
        if (value is null || _disposed || _loadingInitialPanel)
        {
            return;
        }

        var scene = TrackEditorScene.FromModel(value.ToScene());
        scene.Mode = SwitchboardDisplayMode.Live;
        Scene = scene;
        // Build BEFORE the poll issues its first query: GUIDs then already
        // mean controls/signals on the panel being baselined.
        LoadMachine(value);
        RefreshAsync();
    }

    partial void OnPhysicalUnavailableChanged(bool value)
    {
        // No physical layout => nothing to place trains on.
        TrainPlacement.IsSuspended = value;
        // Suspension alone leaves an open placement, so it is closed when the layout goes away.
        if (value)
        {
            TrainPlacement.Close();
        }

        NoSessionNotice.Track(RequiresOperatingSession);
        NotifyDriveState();
    }

    partial void OnUnavailableReasonChanged(string value)
    {
        NoSessionNotice.Track(RequiresOperatingSession);
        NotifyDriveState();
    }

    partial void OnPendingEntrySignalNodeIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(HasPendingOrigin));
    }

    // Every signal on the full board (all columns), used by the global
    // "All Red" panic. When the built machine is unavailable, falls back
    // to the model board signals.
    private async Task<string> MachineAllRedBoardAsync(
        ICtcMachineCatalog machines,
        IReadOnlyList<Guid> boardSignals)
    {
        var boardRoutes = Machine?.Machine.Columns
            .SelectMany(c => c.Routes.Values.SelectMany(r => r))
            .Select(r => r.RouteId)
            .ToHashSet()
            ?? [];
        // The built machine's route IDs are preferred; an empty set (no machine, or no routes)
        // falls back to the model board signals.
        var routes = boardRoutes.Count > 0 ? boardRoutes : boardSignals.ToHashSet();
        var message = await CancelAndHoldAsync(machines, routes, boardSignals)
            .ConfigureAwait(false);
        AddLog(message ?? "All Red: every signal on the board held at stop", false);
        RequestRefresh();
        return message!;
    }

    // One trigger's block menu: read for the BLOCK node at the tap point
    // and surfaced through BlockMenuReady.
    private async Task OpenBlockMenuAsync(
        Guid blockNodeId,
        string label,
        Guid cellId)
    {
        var menu = await TrainPlacement.ReadMenuAsync(
            blockNodeId,
            label,
            SelectedPanel?.PanelId ?? Guid.Empty,
            cellId).ConfigureAwait(true);
        // A null menu from the read stays null through every step and nothing is raised.
        if (menu is not null)
        {
            menu = menu with
            {
                Items = [.. menu.Items, .. BlockEndLockItems(blockNodeId, label, cellId)],
            };
        }

        if (menu is not null)
        {
            menu = menu with
            {
                Items = [.. menu.Items, .. DarkBlockItems(blockNodeId, label)],
            };
        }

        // The occupant note from the last refresh replaces the menu status; a block with no
        // recorded state or no note keeps the status as read.
        if (menu is not null
            && _lastBlockStates.TryGetValue(blockNodeId, out var blockState)
            && blockState.OccupantNote is { } occupantNote)
        {
            menu = menu with { Status = occupantNote };
        }

        // The read can finish after disposal, so the menu is dropped rather than raised on a dead
        // panel.
        if (menu is not null && !_disposed)
        {
            BlockMenuReady?.Invoke(this, menu);
        }
    }
}
