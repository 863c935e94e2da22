using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

public partial class EngineerCabView : UserControl
{
    /// <summary>
    /// Code-behind for the cab view; InitializeComponent loads its markup.
    /// </summary>
    public EngineerCabView()
    {
        InitializeComponent();
    }
}
