/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class PhysicalStationPassengerView : UserControl
{
    public PhysicalStationPassengerView()
    {
        InitializeComponent();
    }
}
