using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class MainMenuView : UserControl
{
    /// <summary>
    /// Layout and bindings live in the XAML; the main menu view model comes from DataContext.
    /// </summary>
    public MainMenuView()
    {
        InitializeComponent();
    }
}
