using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

public class PhysicalFormationView : UserControl
{
    public PhysicalFormationView() => InitializeComponent();

    /// <summary>
    /// Passing false skips loading the markup and leaves the control empty.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
    }
}
