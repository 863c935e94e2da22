/*
 * Code-behind for an Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class StepConfirmationPanelView : UserControl
{
    public StepConfirmationPanelView()
    {
        InitializeComponent();
    }
}
