using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// The operating guidance: each tier's checks, their evidence and the fix that opens where to act.
/// </summary>
public partial class OpsReadinessView : UserControl
{
    public OpsReadinessView()
    {
        InitializeComponent();
    }
}
