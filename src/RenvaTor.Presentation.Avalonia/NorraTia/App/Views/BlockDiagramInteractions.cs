/*
 * Builds the block action context menu and carries trains between block cells of a track editor by
 * in-process drag and drop. OpenMenu turns a BlockActionMenu into menu items, adding a status row
 * that cannot be chosen and at most one separator ahead of the occupancy actions.
 * DiagramTrainDragDrop listens for the scene's cell drag requests and asks a supplied delegate
 * which train sits in the pressed cell. It then starts a move drag that carries a
 * TrainDragPayload. On the same scene, drag-over and drop accept only that payload over a block
 * occupancy marker, and they pass the cell, band and train ID to the drop delegate. Dispose
 * removes each handler that Attach added.
 */
namespace NorraTia.App.Views;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Automation;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using NorraTia.App.TrackEditor;
using NorraTia.App.ViewModels;
using NorraTia.Domain.RenvaTor;
using NorraTia.Domain.Enums.RenvaTor;
using global::RenvaTor.Runtime.Contracts;

public static class BlockDiagramInteractions
{
    /// <summary>Shows the block's portable operator actions. Each button delegates to the
    /// exact same Avalonia command that already records an ordinary click or tap.</summary>
    public static ContextMenu OpenMenu(Control target, Avalonia.Rect anchor, BlockActionMenu menu)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(menu);
        // The menu opens below the given anchor rectangle and is left-aligned to it, not placed at
        // the pointer.
        var flyout = new ContextMenu
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            PlacementRect = anchor,
            ItemsSource = Entries(menu)
        };
        flyout.Classes.Add("blockActions");
        AutomationProperties.SetName(flyout, $"Actions for {menu.BlockLabel}");
        flyout.Open(target);
        return flyout;
    }

    /// <summary>
    /// Builds the menu rows in order. The status goes directly before the first RemoveTrain item,
    /// or at the top when there is none. A separator goes before the first SetOccupied or SetClear
    /// item. For example, items [A, SetOccupied, RemoveTrain] with a status give [A, Separator,
    /// SetOccupied, Status, RemoveTrain].
    /// </summary>
    private static Control[] Entries(BlockActionMenu menu)
    {
        var source = menu.Items;
        // The two extra slots cover the status row and the separator.
        var entries = new List<Control>(source.Count + 2);
        var separated = false;
        // A null status counts as already placed, so no status row is ever added.
        var statusDone = menu.Status is null;
        var removeTrain = -1;
        for (var i = 0; i < source.Count; i++)
        {
            if (source[i].Action == BlockAction.RemoveTrain)
            {
                removeTrain = i;
                break;
            }
        }
        if (!statusDone && removeTrain < 0)
        {
            entries.Add(Status(menu.Status!));
            statusDone = true;
        }
        for (var i = 0; i < source.Count; i++)
        {
            var item = source[i];
            // The Count check keeps a separator from being the first row. A status row placed at
            // the top counts here, so an occupancy action that comes first still gets a separator
            // after the status.
            if (!separated && entries.Count > 0 && item.Action is
                BlockAction.SetOccupied or BlockAction.SetClear)
            {
                entries.Add(new Separator());
                separated = true;
            }
            if (!statusDone && i == removeTrain)
            {
                entries.Add(Status(menu.Status!));
                statusDone = true;
            }
            entries.Add(Entry(item));
        }
        return entries.ToArray();
    }

    private static MenuItem Status(string text)
    {
        // The row is for display only: it cannot take focus or receive clicks, so it can never be
        // chosen as an action.
        var item = new MenuItem { Header = text, Name = "BlockStatus", Focusable = false, IsHitTestVisible = false };
        item.Classes.Add("blockStatus");
        AutomationProperties.SetName(item, text);
        return item;
    }

    private static MenuItem Entry(BlockMenuItem item)
    {
        // The name joins the action and the slot with colons removed, so RemoveTrain with slot
        // "1:2" gives BlockActionRemoveTrain12. A null slot adds nothing to the name.
        var result = new MenuItem
        {
            Header = item.Header,
            Command = item.Command,
            Name = $"BlockAction{item.Action}{item.Slot?.Replace(":", "", StringComparison.Ordinal)}"
        };
        if (item.DisabledReason is { } reason)
        {
            // Avalonia MenuItem suppresses a tooltip while it is disabled. Keep the
            // text available while still preventing an unusable action from running.
            ToolTip.SetTip(result, reason);
            ToolTip.SetShowOnDisabled(result, true);
            // The help text gives the same reason to assistive technology.
            AutomationProperties.SetHelpText(result, reason);
        }
        return result;
    }

    /// <summary>A resolved train in transit between placement blocks. The ID is the
    /// stable identity of the existing occupant; the name is kept only so a receiving
    /// diagram can describe an unambiguous drop without consulting another control.</summary>
    public static readonly DataFormat<TrainDragPayload> TrainFormat =
        DataFormat.CreateInProcessFormat<TrainDragPayload>("renvator-placement-train");

    /// <summary>
    /// Runs a drag that allows only Move. If the platform throws one of the three listed exception
    /// types, the method returns None instead of passing the exception on.
    /// </summary>
    public static async Task<DragDropEffects> DragTrainAsync(
        PointerPressedEventArgs press, TrainDragPayload payload)
    {
        var data = CreateTrainDragData(payload);
        try { return await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Move); }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException
                                   or ArgumentException) { return DragDropEffects.None; }
    }

    public static DataTransfer CreateTrainDragData(TrainDragPayload payload)
    {
        // The one item holds the payload under the in-process format and also holds plain text.
        var item = DataTransferItem.Create(TrainFormat, payload);
        // The rich payload moves inside this diagram. The Text fallback conveys intent to
        // another focused drag host.
        item.SetText("RenvaTor train");
        var transfer = new DataTransfer();
        transfer.Add(item);
        return transfer;
    }

    /// <summary>
    /// Returns null when the drag carries no value in TrainFormat.
    /// </summary>
    public static TrainDragPayload? ReadTrain(DragEventArgs e)
        => e.DataTransfer.TryGetValue(TrainFormat);
}

/// <summary>
/// The train's ID and display name, carried from the pressed cell to the drop handler.
/// </summary>
public sealed record TrainDragPayload(Guid TrainId, string Name);

/// <summary>A same-diagram drag and drop bridge for <see cref="TrackEditorControl"/>.
/// NorraTia expands train trails as several body cells, so a click bounds request still
/// identifies the one train without renderer-specific hit geometry. The bridge accepts only its
/// in-process payload.</summary>
public sealed class DiagramTrainDragDrop : IDisposable
{
    private readonly TrackEditorControl scene;
    /// <summary>
    /// Maps a cell ID to the train in that cell, or to null when the cell is empty.
    /// </summary>
    private readonly Func<Guid, (Guid TrainId, string Name)?> trainInBlock;
    /// <summary>
    /// Receives the target cell ID, its band and the dragged train's ID.
    /// </summary>
    private readonly Func<Guid, SwitchboardBand, Guid, Task> drop;

    private DiagramTrainDragDrop(TrackEditorControl scene,
        Func<Guid, (Guid TrainId, string Name)?> trainInBlock,
        Func<Guid, SwitchboardBand, Guid, Task> drop)
    {
        this.scene = scene; this.trainInBlock = trainInBlock; this.drop = drop;
        // Without AllowDrop the scene raises no drag events, so the handlers below would never
        // run.
        DragDrop.SetAllowDrop(scene, true);
        scene.CellDragStarted += OnDragStarted;
        // DragEnter and DragOver share one handler, so the drop effect is set as soon as the
        // pointer arrives. With handledEventsToo set to false, events that a child already handled
        // are skipped.
        scene.AddHandler(DragDrop.DragEnterEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        scene.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        scene.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    }

    public static DiagramTrainDragDrop Attach(TrackEditorControl scene,
        Func<Guid, (Guid TrainId, string Name)?> trainInBlock,
        Func<Guid, SwitchboardBand, Guid, Task> drop)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // Null delegates are rejected here, so the handlers call them without checking.
        return new(scene, trainInBlock ?? throw new ArgumentNullException(nameof(trainInBlock)),
            drop ?? throw new ArgumentNullException(nameof(drop)));
    }

    private (Guid CellId, SwitchboardBand Band)? Target(DragEventArgs e)
    {
        // Hit-tests at the pointer, measured in scene coordinates. An empty hit, or any cell that
        // is not a block occupancy marker, gives null.
        var hit = scene.ObjectAt(e.GetPosition(scene));
        if (hit is not { } cell || !DetectionBandRoles.IsBlockOccupancyMarker(cell.Band, cell.Code, cell.IsBlockSegment))
            return null;
        return (cell.CellId, cell.Band);
    }

    private async void OnDragStarted(object? sender, CellDragRequest request)
    {
        // If the pressed cell holds no train, no drag starts.
        if (trainInBlock(request.CellId) is not { } entry) return;
        await BlockDiagramInteractions.DragTrainAsync(
            request.Press, new TrainDragPayload(entry.TrainId, entry.Name));
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Move is shown only when there is both a train payload and a valid target cell. Otherwise
        // the effect is None, which refuses the drop.
        e.DragEffects = BlockDiagramInteractions.ReadTrain(e) is null || Target(e) is null
            ? DragDropEffects.None : DragDropEffects.Move;
        e.Handled = true;
    }
    private void OnDrop(object? sender, DragEventArgs e)
    {
        var payload = BlockDiagramInteractions.ReadTrain(e);
        // A refused drop leaves Handled false.
        if (payload is null || Target(e) is not { } target)
        { e.DragEffects = DragDropEffects.None; return; }
        e.DragEffects = DragDropEffects.Move; e.Handled = true;
        // The drop task starts but is not awaited, so this handler returns before the move
        // finishes and does not see its outcome.
        _ = drop(target.CellId, target.Band, payload.TrainId);
    }
    public void Dispose()
    {
        // Each removal mirrors a subscription made in the constructor. Turning AllowDrop off stops
        // the scene from taking further drops.
        scene.CellDragStarted -= OnDragStarted;
        scene.RemoveHandler(DragDrop.DragEnterEvent, OnDragOver);
        scene.RemoveHandler(DragDrop.DragOverEvent, OnDragOver);
        scene.RemoveHandler(DragDrop.DropEvent, OnDrop);
        DragDrop.SetAllowDrop(scene, false);
    }
}
