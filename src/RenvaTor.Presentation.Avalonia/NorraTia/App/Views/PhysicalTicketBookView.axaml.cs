using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class PhysicalTicketBookView : UserControl
{
    /// <summary>
    /// Sets no DataContext; compiled bindings expect an inherited UserAccountViewModel.
    /// </summary>
    public PhysicalTicketBookView()
    {
        InitializeComponent();
    }
}
