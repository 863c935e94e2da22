/*
 * Binds this CTC panel control to its view model. Whenever the data context changes or the control
 * joins the visual tree, it unhooks the previous view model and hooks up the new one: scene, cell
 * click handlers, block menu, train drag-and-drop, tag layer and machine strip. View model events
 * trigger scene refreshes, and cell clicks flow back to the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Views;

public partial class CtcPanelView : UserControl
{
    /// <summary>
    /// The currently wired view model, compared by reference in Wire so that repeated calls with
    /// the same instance do nothing.
    /// </summary>
    private CtcPanelViewModel? _vm;
    private DiagramTrainDragDrop? _trainDrag;

    public ContextMenu? OpenBlockMenu { get; private set; }

    public CtcPanelView()
    {
        InitializeComponent();

        CtcScene.ShowDiagnostics = CtcDeveloperDiagnostics.ShowTelemetry();

        DataContextChanged += (_, _) => Wire(DataContext as CtcPanelViewModel);
        // Both events call Wire, and the reference check turns the second call for an unchanged
        // context into a no-op, so handlers are not added twice.
        AttachedToVisualTree += (_, _) => Wire(DataContext as CtcPanelViewModel);
    }

    private void Wire(CtcPanelViewModel? vm)
    {
        if (ReferenceEquals(_vm, vm)) return;
        // Teardown runs before _vm is replaced, because the old instance is needed to remove its
        // handlers.
        if (_vm != null)
        {
            _vm.SceneRefreshRequested -= OnSceneRefreshRequested;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            CtcScene.CellInteraction -= OnCellInteraction;
            CtcScene.CellSecondaryInteraction -= OnCellSecondaryInteraction;
            _vm.BlockMenuReady -= OnBlockMenuReady;
            _trainDrag?.Dispose();
            _trainDrag = null;
            OpenBlockMenu?.Close();
            CtcTags.Attach(null, null);
            CtcMachine.Follow(null);
        }
        _vm = vm;
        if (_vm == null) return;
        CtcScene.Scene = _vm.Scene;
        CtcScene.SetMode(SwitchboardDisplayMode.Live);
        CtcScene.CellInteraction += OnCellInteraction;
        CtcScene.CellSecondaryInteraction += OnCellSecondaryInteraction;
        _vm.BlockMenuReady += OnBlockMenuReady;
        // The drag helper asks the view model which train is in a block and hands drops to it; it
        // is disposed on the next rewire.
        _trainDrag = DiagramTrainDragDrop.Attach(CtcScene, _vm.TrainInBlock,
            _vm.HandleTrainDrop);
        _vm.SceneRefreshRequested += OnSceneRefreshRequested;
        _vm.PropertyChanged += OnVmPropertyChanged;
        CtcTags.Attach(CtcScene, _vm);
        CtcMachine.Follow(CtcScene);
    }

    public CtcMachineStripView MachineStrip => CtcMachine;

    public TrainTagLayer TrainTags => CtcTags;

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a replaced Scene needs rebinding; other property changes are ignored.
        if (e.PropertyName != nameof(CtcPanelViewModel.Scene) || _vm is null)
            return;
        CtcScene.Scene = _vm.Scene;
        CtcScene.SetMode(SwitchboardDisplayMode.Live);
        CtcScene.Refresh();
    }

    private void OnSceneRefreshRequested(object? sender, System.EventArgs e)
        => CtcScene.Refresh();

    // On Drive's board a click answers Drive's Run to prompt first; anything else the panel handles as usual.
    private void OnCellInteraction(object? sender,
        NorraTia.Application.RenvaTor.CellRendering.CellInteractionRequest e)
    {
        // When a Drive ancestor reports the click handled, the panel view model never sees it;
        // with no Drive ancestor the click goes straight to the view model.
        if (this.FindAncestorOfType<DriveView>()?.DataContext is DriveViewModel drive && drive.HandleDestinationClick(e.CellId, e.Band)) return;
        _vm?.HandleCellInteraction(e.CellId, e.Band);
    }

    private void OnCellSecondaryInteraction(object? sender,
        NorraTia.Application.RenvaTor.CellRendering.CellInteractionRequest e)
        => _vm?.HandleSecondaryCellInteraction(e.CellId, e.Band);

    // Opens the block menu over the canvas, closing any stale open
    // menu first.
    private void OnBlockMenuReady(object? sender, BlockActionMenu menu)
    {
        OpenBlockMenu?.Close();
        // The menu is anchored at the scene's secondary anchor and kept so the next menu or
        // teardown can close it.
        OpenBlockMenu = BlockDiagramInteractions.OpenMenu(
            CtcScene, CtcScene.SecondaryAnchor, menu);
    }
}
