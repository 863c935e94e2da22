/*
 * An Avalonia user control whose content comes from AXAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

public sealed partial class SimulationSessionView : UserControl
{
    public SimulationSessionView()
    {
        // Loads the paired AXAML layout into this control.
        InitializeComponent();
    }
}
