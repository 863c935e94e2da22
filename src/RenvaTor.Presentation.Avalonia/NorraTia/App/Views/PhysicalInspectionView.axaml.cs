using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class PhysicalInspectionView : UserControl
{
    public PhysicalInspectionView()
    {
        // Loads the markup, whose compiled bindings expect a UserAccountViewModel data context.
        InitializeComponent(true);
    }
}
