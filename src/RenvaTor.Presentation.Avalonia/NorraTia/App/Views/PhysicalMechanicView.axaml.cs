using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class PhysicalMechanicView : UserControl
{
    public PhysicalMechanicView()
    {
        // Loads the markup, whose compiled bindings expect a UserAccountViewModel data context.
        InitializeComponent(true);
    }
}
