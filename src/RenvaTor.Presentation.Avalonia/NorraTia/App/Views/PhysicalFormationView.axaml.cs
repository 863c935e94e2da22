using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// InitializeComponent (load the markup, or pass false to leave the control empty) is the one the
/// XAML name generator writes for PhysicalFormationView.axaml.
/// </summary>
public partial class PhysicalFormationView : UserControl
{
    public PhysicalFormationView() => InitializeComponent();
}
