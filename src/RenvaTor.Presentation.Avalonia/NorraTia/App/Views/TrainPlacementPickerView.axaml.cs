using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using NorraTia.App.ViewModels;
using NorraTia.App.Services;

namespace NorraTia.App.Views;

public partial class TrainPlacementPickerView : UserControl
{
    // An armed picker-row gesture that has not yet become a drag.
    private (TrainPlacementTrain Train, PointerPressedEventArgs Event, Avalonia.Point At)? candidate;

    public TrainPlacementPickerView()
    {
        InitializeComponent();

        // A train row in the picker is a drag source: press and move it onto a block on the
        // diagram to assign it there. Handled events are listened to as well, because the list
        // box handles the press for selection; release clears the gesture wherever it happens.
        PickerTrainList.AddHandler(InputElement.PointerPressedEvent, OnRowPressed,
            RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
        PickerTrainList.AddHandler(InputElement.PointerMovedEvent, OnRowMoved,
            RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
        PickerTrainList.AddHandler(InputElement.PointerReleasedEvent,
            (_, _) => candidate = null,
            RoutingStrategies.Tunnel, true);
    }

    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        // Any new press drops a stale gesture, including right-button presses and presses outside
        // a train row.
        candidate = null;
        if (!e.GetCurrentPoint(PickerTrainList).Properties.IsLeftButtonPressed) return;
        if (e.Source is not Visual visual ||
            visual.FindAncestorOfType<ListBoxItem>(true) is not { DataContext: TrainPlacementTrain train })
        {
            return;
        }

        candidate = (train, e, e.GetPosition(PickerTrainList));
    }

    private async void OnRowMoved(object? sender, PointerEventArgs e)
    {
        if (candidate is not var (train, pressed, at)) return;
        if (DataContext is not TrainPlacementPickerViewModel model) return;

        var moved = e.GetPosition(PickerTrainList);
        // Six device-independent pixels of combined horizontal plus vertical travel turn the press
        // into a drag. For example, moving 4 right and 3 down (total 7) starts it, but 3 and 2
        // (total 5) leaves it as a click.
        if (Math.Abs(moved.X - at.X) + Math.Abs(moved.Y - at.Y) < 6) return;
        // The gesture is cleared before the drag starts, so further moves during the same press
        // never start a second drag.
        candidate = null;
        if (!model.IsOpen || model.IsBusy) return;

        // While set, the overlay fades and stops hit-testing, so the drop can reach the diagram
        // beneath; finally resets it even if the drag throws.
        model.IsDraggingTrain = true;
        try
        {
            await BlockDiagramInteractions.DragTrainAsync(pressed, new TrainDragPayload(train.TrainId, train.Name));
        }
        finally
        {
            model.IsDraggingTrain = false;
        }
    }
}
