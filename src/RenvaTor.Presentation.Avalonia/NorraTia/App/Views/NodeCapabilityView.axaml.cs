using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// This computer's measured capability and the mesh workloads assigned to it.
/// </summary>
public partial class NodeCapabilityView : UserControl
{
    public NodeCapabilityView()
    {
        InitializeComponent();
    }
}
