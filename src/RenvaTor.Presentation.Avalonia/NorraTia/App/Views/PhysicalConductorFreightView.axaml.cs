/*
 * Avalonia user control whose constructor only builds the layout declared in its markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Styling;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class PhysicalConductorFreightView : UserControl
{
    public PhysicalConductorFreightView()
    {
        // Controls named in the markup exist only after this call.
        InitializeComponent();
    }
}
