/*
 * Avalonia user control whose constructor only loads the layout defined in its matching markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class HardwareSetupView : UserControl
{
    public HardwareSetupView()
    {
        InitializeComponent();
    }
}
