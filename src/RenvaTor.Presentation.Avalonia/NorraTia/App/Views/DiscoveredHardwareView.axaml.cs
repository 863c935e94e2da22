/*
 * Code-behind whose constructor just loads the markup; no logic lives here.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class DiscoveredHardwareView : UserControl
{
    public DiscoveredHardwareView()
    {
        InitializeComponent();
    }
}
