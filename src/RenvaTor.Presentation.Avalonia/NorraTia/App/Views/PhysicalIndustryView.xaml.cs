using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class PhysicalIndustryView : UserControl
{
    public PhysicalIndustryView()
    {
        // Loads the markup, whose compiled bindings expect a UserAccountViewModel data context.
        InitializeComponent(true);
    }
}
