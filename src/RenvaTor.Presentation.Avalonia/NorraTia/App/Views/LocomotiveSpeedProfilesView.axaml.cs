/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

public partial class LocomotiveSpeedProfilesView : UserControl
{
    public LocomotiveSpeedProfilesView()
    {
        // Builds the XAML-defined child controls; they don't exist before this call.
        InitializeComponent();
    }
}
