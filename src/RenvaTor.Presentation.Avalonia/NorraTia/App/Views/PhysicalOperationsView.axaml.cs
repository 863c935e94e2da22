/*
 * Click handlers that bring parts of the operations screen into view by element name, and for the
 * yardmaster diagram also ask a UserAccountViewModel data context to show the inspection.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class PhysicalOperationsView : UserControl
{
    private void ShowLiveDispatchSettings(object? sender, RoutedEventArgs e)
        => this.RevealAncestor<PhysicalDispatchView>("PhysicalDispatchDetails");

    private void FocusJobPreparation(object? sender, RoutedEventArgs e)
        => this.FindControl<ComboBox>("PhysicalEngineerChoice")?.BringIntoView();

    private void RevealCrewPaperwork(object? sender, RoutedEventArgs e)
    {
        Reveal("PhysicalConductorDetails");
        Reveal("PhysicalConductorFreightWork");
    }

    private async void PhysicalYardmasterDiagramRequested(object? sender, RoutedEventArgs e)
    {
        Reveal("PhysicalYardmasterInspectionDetails");
        // Reveal runs before this check, so the section opens even without that view model.
        if (DataContext is UserAccountViewModel model)
            await model.ShowPhysicalYardmasterInspectionAsync();
    }
}
