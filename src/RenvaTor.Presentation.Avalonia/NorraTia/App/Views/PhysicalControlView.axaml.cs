using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// Physical-layout unified control view.
/// </summary>
public partial class PhysicalControlView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the paired XAML; controls are null before it runs.
    /// </summary>
    public PhysicalControlView() => InitializeComponent();
}
