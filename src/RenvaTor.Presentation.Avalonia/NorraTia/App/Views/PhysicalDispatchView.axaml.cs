/*
 * Avalonia user control code-behind; the constructor builds the view from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace NorraTia.App.Views;

public partial class PhysicalDispatchView : UserControl
{
    public PhysicalDispatchView()
    {
        InitializeComponent();
    }
}
