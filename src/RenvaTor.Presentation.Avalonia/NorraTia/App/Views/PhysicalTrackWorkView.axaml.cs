using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class PhysicalTrackWorkView : UserControl
{
    public PhysicalTrackWorkView()
    {
        // Loads the markup, whose compiled bindings expect a UserAccountViewModel data context.
        InitializeComponent(true);
    }
}
