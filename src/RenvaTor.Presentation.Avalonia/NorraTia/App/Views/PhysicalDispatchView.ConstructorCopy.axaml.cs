/*
 * Avalonia user control whose interface is defined in paired XAML markup.
 */
namespace NorraTia.App.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class PhysicalDispatchView : UserControl
{
    /// <summary>
    /// Builds the control's visual tree from that markup when constructed.
    /// </summary>
    public PhysicalDispatchView() => InitializeComponent();
}
