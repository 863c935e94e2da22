using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace NorraTia.App.Views;

public partial class PhysicalScheduleView : UserControl
{
    /// <summary>
    /// No DataContext is set here; compiled bindings expect MainWindowViewModel.
    /// </summary>
    public PhysicalScheduleView()
    {
        InitializeComponent();
    }
}
