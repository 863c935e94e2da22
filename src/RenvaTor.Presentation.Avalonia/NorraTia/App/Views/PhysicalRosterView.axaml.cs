/*
 * Loads the roster view's markup, then expands its details section whenever the view is bound to
 * an account model flagged as the run page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class PhysicalRosterView : UserControl
{
    public PhysicalRosterView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // This only opens the expander and never closes it, so other data contexts leave its
            // state as it was.
            if (DataContext is UserAccountViewModel model && model.IsRunPage)
                this.FindControl<Expander>("PhysicalRosterDetails")!.IsExpanded = true;
        };
    }
}
