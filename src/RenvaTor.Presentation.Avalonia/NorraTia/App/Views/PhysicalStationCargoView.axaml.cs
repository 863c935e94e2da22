using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

public partial class PhysicalStationCargoView : UserControl
{
    /// <summary>
    /// The named-control fields and InitializeComponent, which fills them by name lookup after the
    /// XAML loads, are generated from the x:Name entries of PhysicalStationCargoView.axaml.
    /// </summary>
    public PhysicalStationCargoView()
    {
        // XAML must load before the lookups run. Otherwise every lookup finds nothing and each
        // field stays null.
        InitializeComponent(true);
    }
}
