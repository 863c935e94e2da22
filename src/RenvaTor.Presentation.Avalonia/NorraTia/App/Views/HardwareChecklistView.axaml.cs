using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// The system check the root shows over its screens: the preflight checks and the way on.
/// </summary>
public partial class HardwareChecklistView : UserControl
{
    public HardwareChecklistView()
    {
        InitializeComponent();
    }
}
