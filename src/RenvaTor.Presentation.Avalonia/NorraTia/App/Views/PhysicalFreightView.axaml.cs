using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class PhysicalFreightView : UserControl
{
    public PhysicalFreightView()
    {
        // Loads the markup, whose compiled bindings expect a UserAccountViewModel data context.
        InitializeComponent(true);
    }
}
