using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace NorraTia.App.Views;

public partial class PhysicalScheduleView : UserControl
{
    /// <summary>
    /// No DataContext is set here; compiled bindings expect UserAccountViewModel.
    /// </summary>
    public PhysicalScheduleView()
    {
        InitializeComponent();
    }
}
