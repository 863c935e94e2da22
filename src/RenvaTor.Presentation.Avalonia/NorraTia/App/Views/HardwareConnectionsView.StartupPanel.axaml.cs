/*
 * Builds the hardware connections view from its markup and wraps a physical startup view in a
 * stack panel spaced 12 apart.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public sealed partial class HardwareConnectionsView : UserControl
{
    public HardwareConnectionsView()
    {
        // Loads the markup layout, so named controls can only be used after this call.
        InitializeComponent();
    }

    private static Control BuildPhysicalStartupPanel()
    {
        var panel = new StackPanel
        {
            Spacing = 12
        };
        panel.Children.Add(new PhysicalStartupView());
        return panel;
    }
}
