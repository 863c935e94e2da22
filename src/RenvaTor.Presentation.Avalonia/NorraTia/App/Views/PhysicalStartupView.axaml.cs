/*
 * Scrolls the startup details expander into view when it opens, whether the user toggles it or it
 * is already expanded when the view attaches, except while the data context is a run-page
 * UserAccountViewModel.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class PhysicalStartupView : UserControl
{
    public PhysicalStartupView()
    {
        InitializeComponent();
        var preparation = this.FindControl<Expander>("PhysicalStartupDetails");
        preparation.PropertyChanged += (_, args) =>
        {
            if (args.Property == Expander.IsExpandedProperty && preparation.IsExpanded)
                RevealPreparation();
        };
        AttachedToVisualTree += (_, _) =>
        {
            if (preparation.IsExpanded)
                RevealPreparation();
        };
    }

    /// <summary>
    /// Posted at Loaded priority so scrolling waits for layout, and the visibility and expander are
    /// checked again at that point.
    /// </summary>
    private void RevealPreparation() => Dispatcher.UIThread.Post(() =>
    {
        if (IsEffectivelyVisible
            && DataContext is not UserAccountViewModel { IsRunPage: true }
            && this.FindControl<Expander>("PhysicalStartupDetails") is { } preparation)
            preparation.BringIntoView();
    }, DispatcherPriority.Loaded);
}
