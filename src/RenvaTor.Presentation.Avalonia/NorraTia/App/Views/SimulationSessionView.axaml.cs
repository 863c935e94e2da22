/*
 * Connects the simulation view to a SimulationSessionViewModel taken from DataContext, listening
 * to its DiagramRefreshed, BlockMenuReady and TryItReady events and removing those handlers when
 * the view leaves the visual tree. The constructor routes diagram selection, secondary clicks and
 * drags to model calls. It also wires shortcut buttons that expand named sections and scroll them
 * into view. A drag starts with the train found in the pressed cell; a drop hands that train and
 * the target cell to the model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using NorraTia.App.ViewModels;
using System.Linq;
using System;

using Avalonia.VisualTree;

namespace NorraTia.App.Views;

/// <summary>
/// Hosts the runtime simulation control surface.
/// </summary>
public sealed partial class SimulationSessionView : UserControl
{
    /// <summary>
    /// The view model whose events are currently subscribed. It is null when DataContext is some
    /// other type or after detaching, and handlers use null checks so their model calls are skipped
    /// then.
    /// </summary>
    private SimulationSessionViewModel? model;

    public SimulationSessionView()
    {
        InitializeComponent();
        // Wire runs on both events so the model is picked up whichever happens first; its
        // reference check turns repeat calls into no-ops instead of double subscriptions.
        DataContextChanged += (_, _) => Wire();
        AttachedToVisualTree += (_, _) => Wire();
        DetachedFromVisualTree += (_, _) =>
        {
            if (model is not null)
                model.DiagramRefreshed -= RefreshDiagram;
            if (model is not null)
                model.BlockMenuReady -= OnBlockMenuReady;
            if (model is not null)
                model.TryItReady -= OnTryItReady;
            OpenBlockMenu?.Close();
            // Clearing the field lets a later attach re-subscribe, because Wire's reference check
            // no longer matches the same DataContext.
            model = null;
        };
        // This resolves the same named control that the Canvas property returns.
        var simulationDiagram = this.FindControl<NorraTia.App.Controls.Diagram.SimulationDiagramControl>("SimulationDiagramCanvas");
        simulationDiagram.CellSelected += (_, cell) => model?.SelectDiagramCell(cell);
        // Only asks the model for a menu; the popup itself is opened in OnBlockMenuReady when the
        // model raises BlockMenuReady.
        Canvas.CellSecondaryRequested +=
            (_, cell) => model?.OpenDiagramBlockMenu(cell);
        Canvas.CellDragStarted += OnDiagramDragStarted;
        DragDrop.SetAllowDrop(Canvas, true);
        // Direct plus Bubble routing lets the handler also see drag events raised on elements
        // inside the canvas.
        Canvas.AddHandler(DragDrop.DragEnterEvent, OnDiagramDragOver,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Canvas.AddHandler(DragDrop.DragOverEvent, OnDiagramDragOver,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Canvas.AddHandler(DragDrop.DropEvent, OnDiagramDrop,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        var fitSimulationDiagram = this.FindControl<Button>("FitSimulationDiagram");
        fitSimulationDiagram.Click += (_, _) => Canvas.ZoomToFit();
        var showSimulationDiagramTrain = this.FindControl<Button>("ShowSimulationDiagramTrain");
        showSimulationDiagramTrain.Click +=
            (_, _) => this.FindControl<ComboBox>("SimulationTrainPicker").BringIntoView();
        var showSimulationMechanicThrottle = this.FindControl<Button>("ShowSimulationMechanicThrottle");
        showSimulationMechanicThrottle.Click +=
            (_, _) => this.FindControl<Button>("ApplySimulationThrottleButton").BringIntoView();

        this.FindControl<Button>("ShowSimulationMechanicHostler").Click +=
            (_, _) => Reveal("SimulationHostlerDisclosure");
        this.FindControl<Button>("ShowSimulationMechanicDiagram").Click +=
            (_, _) => Reveal("SimulationDiagramExpander");
        this.FindControl<Button>("ZoomInSimulationDiagram").Click +=
            (_, _) => Canvas.ZoomIn();
        this.FindControl<Button>("ZoomOutSimulationDiagram").Click +=
            (_, _) => Canvas.ZoomOut();

        this.FindControl<Button>("ShowSimulationHostlerThrottle").Click +=
            (_, _) => this.FindControl<Button>("ApplySimulationThrottleButton").BringIntoView();
        this.FindControl<Button>("ShowSimulationHostlerDiagram").Click +=
            (_, _) => Reveal("SimulationDiagramExpander");
        this.FindControl<Button>("ShowSimulationHostlerInspection").Click +=
            async (_, _) =>
            {
                Reveal("SimulationInspectionDisclosure");
                // Comparing with true also covers a null model, which yields null and skips the
                // read.
                if (model?.CanReadInspection == true)
                    await model.InspectionAsync("read");
            };
        this.FindControl<Button>("ShowSimulationHostlerEngineer").Click +=
            (_, _) =>
            {
                if (model is not null)
                    model.EngineerTrain = model.SelectedTrain;
                Reveal("SimulationOperationsExpander");
                Reveal("SimulationEngineerJobPreparation");
            };
        this.FindControl<Button>("ShowSimulationHostlerDispatch").Click += (_, _) =>
        {
            // The section is found by its header text "Dispatch" rather than by name, taking the
            // first match; if no expander in the visual tree has that header, the click does
            // nothing.
            var row = this.GetVisualDescendants()
                .OfType<Expander>()
                .FirstOrDefault(row => Equals(row.Header, "Dispatch"));
            if (row is not null)
            {
                row.IsExpanded = true;
                row.BringIntoView();
            }
        };
        this.FindControl<Button>("ShowSimulationYardmasterDiagram").Click +=
            (_, _) => Reveal("SimulationDiagramExpander");
        this.FindControl<Button>("ShowSimulationYardmasterEngineer").Click +=
            (_, _) =>
            {
                model?.SelectYardmasterEngineer();
                Reveal("SimulationOperationsExpander");
                Reveal("SimulationEngineerWorkDetails");
            };
        this.FindControl<Button>("ShowSimulationYardmasterSwitching").Click +=
            (_, _) =>
            {
                model?.SelectYardmasterEngineer();
                Reveal("SimulationOperationsExpander");
                Reveal("SimulationEngineerWorkDetails");
                // Same header lookup as for Dispatch, here for the "Conductor trip work" section.
                var freight = this.GetVisualDescendants()
                    .OfType<Expander>()
                    .FirstOrDefault(row =>
                        Equals(row.Header, "Conductor trip work"));
                if (freight is not null)
                {
                    freight.IsExpanded = true;
                    freight.BringIntoView();
                }
                Reveal("SimulationConductorFreightWork");
            };
        this.FindControl<Button>("ShowSimulationYardmasterInspection").Click +=
            async (_, _) =>
            {
                Reveal("SimulationInspectionDisclosure");
                if (model is not null)
                    await model.ShowYardmasterInspectionAsync();
            };
        this.FindControl<Button>("ShowSimulationDiagramDispatch").Click += (_, _) =>
        {
            var row = this.GetVisualDescendants()
                .OfType<Expander>()
                .FirstOrDefault(row => Equals(row.Header, "Dispatch"));
            if (row is not null)
            {
                row.IsExpanded = true;
                row.BringIntoView();
            }
        };
        this.FindControl<Button>("ShowSimulationManualSwitchTimeout").Click += (_, _) =>
        {
            model?.SelectTimedOutManualSwitch();
            Reveal("SimulationDispatchExpander");
            Reveal("SimulationManualSwitchWork");
            // Posting defers the scroll until the dispatcher has handled the work already queued,
            // so it runs after the expansions above.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                this.FindControl<ComboBox>("SimulationManualTurnout")
                    .BringIntoView());
        };
    }

    /// <summary>
    /// Does nothing when no Expander of that name exists, so callers need no check of their own.
    /// </summary>
    private void Reveal(string name)
    {
        if (this.FindControl<Expander>(name) is { } disclosure)
        {
            disclosure.IsExpanded = true;
            disclosure.BringIntoView();
        }
    }

    /// <summary>
    /// Resolved by name on each access rather than cached.
    /// </summary>
    private NorraTia.App.Controls.Diagram.SimulationDiagramControl Canvas => this.FindControl<NorraTia.App.Controls.Diagram.SimulationDiagramControl>("SimulationDiagramCanvas");

    private void Wire()
    {
        // Also returns when both are null, so a view without a data context does not refresh.
        if (ReferenceEquals(model, DataContext)) return;
        if (model is not null)
            model.DiagramRefreshed -= RefreshDiagram;
        if (model is not null)
            model.BlockMenuReady -= OnBlockMenuReady;
        if (model is not null)
            model.TryItReady -= OnTryItReady;
        // Closes a menu opened for the previous model before switching.
        OpenBlockMenu?.Close();
        model = DataContext as NorraTia.App.ViewModels.SimulationSessionViewModel;
        if (model is not null)
            model.DiagramRefreshed += RefreshDiagram;
        if (model is not null)
            model.BlockMenuReady += OnBlockMenuReady;
        if (model is not null)
            model.TryItReady += OnTryItReady;
        // Refreshes at once so the canvas shows the new model's scene, or a null scene when no
        // model is bound.
        RefreshDiagram(this, EventArgs.Empty);
    }

    private void RefreshDiagram(object sender, EventArgs e)
    {
        Canvas.Scene = model?.DiagramScene;
        Canvas.Refresh();
    }

    private void OnTryItReady(object sender, EventArgs e)
    {
        // The scroll is posted to the UI thread, so it runs later even when the event is raised
        // off that thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (this.FindControl<Button>("ApplySimulationThrottleButton")
                is { } button)
                button.BringIntoView();
        });
    }

    /// <summary>
    /// The block action menu most recently opened by the view as a
    /// platform popup.
    /// </summary>
    public ContextMenu OpenBlockMenu { get; private set; }

    private void OnBlockMenuReady(
        object sender, BlockActionMenu menu)
    {
        // Closing the previous menu first keeps at most one block menu open from this view.
        OpenBlockMenu?.Close();
        // The menu is anchored at the canvas's SecondaryAnchor.
        OpenBlockMenu = BlockDiagramInteractions.OpenMenu(
            Canvas, Canvas.SecondaryAnchor, menu);
    }

    /// <summary>
    /// Drags the train observed in the block under the gesture's origin.
    /// </summary>
    private async void OnDiagramDragStarted(object sender,
        (global::RenvaTor.Runtime.Contracts.SimulationDiagramCell Cell,
        PointerPressedEventArgs Press) drag)
    {
        // Yields null when there is no model or the model finds no train in that cell, and the
        // drag is then not started.
        var trainInBlock = model?.DiagramTrainInBlock(drag.Cell);
        if (trainInBlock is not { } train) return;
        await BlockDiagramInteractions.DragTrainAsync(
            drag.Press, new TrainDragPayload(train.TrainId, train.Name));
    }

    private void OnDiagramDragOver(object sender, DragEventArgs e)
    {
        // The drop is offered as a move only when the data carries a train payload and the pointer
        // is over a diagram cell; otherwise None rejects it.
        e.DragEffects = BlockDiagramInteractions.ReadTrain(e) is { }
            && Canvas.CellAt(e.GetPosition(Canvas)) is { }
            ? DragDropEffects.Move
            : DragDropEffects.None;
        // Marking the event handled keeps the bubbling event from being processed again further up
        // the tree.
        e.Handled = true;
    }

    private void OnDiagramDrop(object sender, DragEventArgs e)
    {
        // A drop with no model, no train payload or no cell under the pointer is ignored, leaving
        // the event unhandled.
        if (model is null
            || BlockDiagramInteractions.ReadTrain(e) is not { } payload
            || Canvas.CellAt(e.GetPosition(Canvas)) is not { } block)
            return;
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
        // The model receives only the train id and target cell; the payload's name is not passed
        // on.
        model.HandleDiagramTrainDrop(block, payload.TrainId);
    }
}
