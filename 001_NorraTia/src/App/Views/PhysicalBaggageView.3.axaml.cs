using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using NorraTia.App.ViewModels;
using static NorraTia.App.ViewFormatting;

namespace NorraTia.App.Views;

public partial class PhysicalBaggageView : UserControl
{
    public PhysicalBaggageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired .axaml markup; without this call the view renders empty.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
