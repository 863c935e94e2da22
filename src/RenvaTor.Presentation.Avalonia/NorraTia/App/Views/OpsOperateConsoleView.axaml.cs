/*
 * Connects the operate console's view model to the switchboard canvas named OperateScene and keeps
 * the canvas in live mode. Wire is the single point where handlers are connected. When the data
 * context changes or the view is attached, Wire drops the previous view model's handlers, disposes
 * the train drag helper and closes any open block menu. It then assigns the scene and subscribes
 * the events. Primary and secondary cell clicks go to the view model, which sends back replaced
 * scenes, refresh requests and block menus to show.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using NorraTia.App.TrackEditor;
using NorraTia.App.ViewModels;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Views;

/// <summary>
/// Operate console: a panel picker over the shared switchboard canvas shown in live mode.
/// </summary>
public partial class OpsOperateConsoleView : UserControl
{
    /// <summary>Open block-menu popup (null when none).</summary>
    public ContextMenu? OpenBlockMenu { get; private set; }

    private OpsOperateConsoleViewModel? _vm;
    private DiagramTrainDragDrop? _trainDrag;

    public OpsOperateConsoleView()
    {
        InitializeComponent();
        // Both events call Wire because the data context may arrive before or after the view joins
        // the visual tree, and the reference check in Wire turns the second call into a no-op.
        DataContextChanged += (_, _) => Wire(DataContext as OpsOperateConsoleViewModel);
        AttachedToVisualTree += (_, _) => Wire(DataContext as OpsOperateConsoleViewModel);
    }

    private void Wire(OpsOperateConsoleViewModel? vm)
    {
        // The same instance already has its handlers attached, so wiring it again would subscribe
        // every handler twice.
        if (ReferenceEquals(_vm, vm)) return;
        if (_vm != null)
        {
            _vm.SceneRefreshRequested -= OnSceneRefreshRequested;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            OperateScene.CellInteraction -= OnCellInteraction;
            OperateScene.CellSecondaryInteraction -= OnCellSecondaryInteraction;
            _vm.BlockMenuReady -= OnBlockMenuReady;
            // The drag helper is bound to the old view model's TrainInBlock and HandleTrainDrop,
            // so it is rebuilt for each view model.
            _trainDrag?.Dispose();
            _trainDrag = null;
            OpenBlockMenu?.Close();
        }
        _vm = vm;
        if (_vm == null) return;

        OperateScene.Scene = _vm.Scene;
        OperateScene.SetMode(SwitchboardDisplayMode.Live);
        OperateScene.CellInteraction += OnCellInteraction;
        OperateScene.CellSecondaryInteraction += OnCellSecondaryInteraction;
        _vm.BlockMenuReady += OnBlockMenuReady;
        _trainDrag = DiagramTrainDragDrop.Attach(
            OperateScene,
            _vm.TrainInBlock,
            _vm.HandleTrainDrop);
        _vm.SceneRefreshRequested += OnSceneRefreshRequested;
        _vm.PropertyChanged += OnVmPropertyChanged;
    }

    /// <summary>
    /// Applies the new scene to the canvas when the view model replaces it.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a replaced Scene matters here, and it repeats the scene assignment and live mode
        // from Wire before redrawing.
        if (e.PropertyName != nameof(OpsOperateConsoleViewModel.Scene) || _vm == null) return;
        OperateScene.Scene = _vm.Scene;
        OperateScene.SetMode(SwitchboardDisplayMode.Live);
        OperateScene.Refresh();
    }

    private void OnSceneRefreshRequested(object? sender, EventArgs e) => OperateScene.Refresh();

    private void OnCellInteraction(object? sender, CellInteractionRequest e) =>
        _vm?.HandleCellInteraction(e.CellId, e.Band);

    private void OnCellSecondaryInteraction(object? sender, CellInteractionRequest e) =>
        _vm?.HandleSecondaryCellInteraction(e.CellId, e.Band);

    private void OnBlockMenuReady(object? sender, BlockActionMenu menu)
    {
        // This keeps at most one block menu open at a time.
        OpenBlockMenu?.Close();
        OpenBlockMenu = BlockDiagramInteractions.OpenMenu(OperateScene, OperateScene.SecondaryAnchor, menu);
    }
}
