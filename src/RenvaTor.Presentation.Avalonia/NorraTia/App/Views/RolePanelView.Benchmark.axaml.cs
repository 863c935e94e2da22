using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// Role panel for the benchmark view: a heading for the active role, an
/// optional note, and the role's benchmark rows. The panel stays hidden
/// while no role panel is active.
/// </summary>
public partial class RolePanelView : UserControl
{
    public RolePanelView()
    {
        // Loads the compiled XAML; its bindings need the DataContext to be a MainViewModel.
        InitializeComponent();
    }
}
