/*
 * Handles the interaction for a simulation session view. It subscribes to three view-model events
 * and detaches them again, and it forwards diagram clicks and zoom buttons. It also jumps to named
 * sections by expanding them and scrolling them into view. Most jump handlers call Reveal with a
 * control name. Some first change the model's selection so that the section opens on the right
 * item. The model sits in a field that is cleared on detach, so every model call is null-guarded.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorraTia.App.Controls;
using NorraTia.App.Controls.Diagram;
using NorraTia.App.ViewModels;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Views;

public sealed partial class SimulationSessionView : UserControl
{
    /// <summary>
    /// Both this handler and Attached route to the parameterless Wire, so wiring runs on a plain
    /// event and on attachment to the visual tree.
    /// </summary>
    void Wire(object? a, EventArgs b) => Wire();
    void Attached(object? a, VisualTreeAttachmentEventArgs b) => Wire();
    /// <summary>
    /// Reverses the wiring so the model stops calling into a view that has left the tree.
    /// </summary>
    void Detached(object? a, VisualTreeAttachmentEventArgs b)
    {
        if (model is not null)
        {
            model.DiagramRefreshed -= RefreshDiagram;
            model.BlockMenuReady -= OnBlockMenuReady;
            model.TryItReady -= OnTryItReady;
        }
        // Closes any open block menu so it does not outlive the view.
        OpenBlockMenu?.Close();
        // Clearing the model makes later clicks no-ops through the null-conditional calls below.
        model = null;
    }

    void SelectCell(object? a, SimulationDiagramCell cell) => model?.SelectDiagramCell(cell);
    void OpenCellMenu(object? a, SimulationDiagramCell cell) => model?.OpenDiagramBlockMenu(cell);
    /// <summary>
    /// Zoom buttons act on the canvas directly and never go through the model.
    /// </summary>
    void ZoomFit(object? a, Avalonia.Interactivity.RoutedEventArgs b) => Canvas.ZoomToFit();
    void ZoomIn(object? a, Avalonia.Interactivity.RoutedEventArgs b) => Canvas.ZoomIn();
    void ZoomOut(object? a, Avalonia.Interactivity.RoutedEventArgs b) => Canvas.ZoomOut();
    void ManageTrains(object? a, Avalonia.Interactivity.RoutedEventArgs b)
        => this.FindControl<ComboBox>("SimulationTrainPicker")?.BringIntoView();
    void StatusApplyTiming(object? a, Avalonia.Interactivity.RoutedEventArgs b)
        => this.FindControl<Button>("ApplySimulationThrottleButton")?.BringIntoView();
    void GoToHostler(object? a, Avalonia.Interactivity.RoutedEventArgs b) => Reveal(nameof(SimulationHostlerDisclosure));
    void GoToDiagram(object? a, Avalonia.Interactivity.RoutedEventArgs b) => Reveal(nameof(SimulationDiagramExpander));
    void GoToTiming(object? a, Avalonia.Interactivity.RoutedEventArgs b)
        => this.FindControl<Button>("ApplySimulationThrottleButton")?.BringIntoView();
    void GoToActivityFeed(object? a, Avalonia.Interactivity.RoutedEventArgs b) => Reveal(nameof(SimulationDiagramExpander));
    /// <summary>
    /// Reveals the section first, then asks the model to read only when it reports
    /// CanReadInspection.
    /// </summary>
    async void GoToTrainInspection(object? a, Avalonia.Interactivity.RoutedEventArgs b)
    {
        Reveal(nameof(SimulationInspectionDisclosure));
        if (model?.CanReadInspection is true) await model.InspectionAsync("read");
    }
    void GoToControlsAndOperations(object? a, Avalonia.Interactivity.RoutedEventArgs b)
    {
        // Copies the current train into the engineer field before revealing, so the engineer
        // section opens on that train.
        if (model is not null) model.EngineerTrain = model.SelectedTrain;
        Reveal(nameof(SimulationOperationsExpander)); Reveal(nameof(SimulationEngineerJobPreparation));
    }
    void GoToTrains(object? a, Avalonia.Interactivity.RoutedEventArgs b)
    {
        // Finds the expander by header text, and a non-string header never matches. If nothing
        // matches, the click does nothing.
        var disclosure = this.GetVisualDescendants().OfType<Expander>().FirstOrDefault(row => Equals(row.Header, "Dispatch"));
        if (disclosure is not null) { disclosure.IsExpanded = true; disclosure.BringIntoView(); }
    }
    void GoToHistory(object? a, Avalonia.Interactivity.RoutedEventArgs b) => Reveal(nameof(SimulationDiagramExpander));
    void GoToEngineerWork(object? a, Avalonia.Interactivity.RoutedEventArgs b)
    {
        model?.SelectYardmasterEngineer();
        Reveal(nameof(SimulationOperationsExpander)); Reveal(nameof(SimulationEngineerWorkDetails));
    }
    void GoToTripWork(object? a, Avalonia.Interactivity.RoutedEventArgs b)
    {
        model?.SelectYardmasterEngineer();
        Reveal(nameof(SimulationOperationsExpander)); Reveal(nameof(SimulationEngineerWorkDetails));
        // Expands the parent sections first, then the row titled by header text, then the freight
        // work inside it.
        var row = this.GetVisualDescendants().OfType<Expander>().FirstOrDefault(candidate => Equals(candidate.Header, "Conductor trip work"));
        if (row is not null) { row.IsExpanded = true; row.BringIntoView(); }
        Reveal(nameof(SimulationConductorFreightWork));
    }
    async void GoToEngineerInspection(object? a, Avalonia.Interactivity.RoutedEventArgs b)
    {
        Reveal(nameof(SimulationInspectionDisclosure));
        if (model is not null) await model.ShowYardmasterInspectionAsync();
    }
    void GoToReferenceData(object? a, Avalonia.Interactivity.RoutedEventArgs b)
    {
        var row = this.GetVisualDescendants().OfType<Expander>().FirstOrDefault(candidate => Equals(candidate.Header, "Dispatch"));
        if (row is not null) { row.IsExpanded = true; row.BringIntoView(); }
    }
    void NavigateRecommendation(object? a, Avalonia.Interactivity.RoutedEventArgs b)
    {
        // Selects the timed-out switch before revealing, so the dispatch section shows it.
        model?.SelectTimedOutManualSwitch();
        Reveal(nameof(SimulationDispatchExpander));
        Reveal(nameof(SimulationManualSwitchWork));
        // Posting queues the scroll until after this handler returns, so the reveals above apply
        // before the turnout picker is brought into view.
        Dispatcher.UIThread.Post(() => this.FindControl<ComboBox>(nameof(SimulationManualTurnout))?.BringIntoView());
    }
    /// <summary>
    /// Scrolls to the same throttle button as GoToTiming and StatusApplyTiming.
    /// </summary>
    void RequestTiming() { this.FindControl<Button>("ApplySimulationThrottleButton")?.BringIntoView(); }
}
