/*
 * Code-behind that builds a user control from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

public partial class EngineStatusView : UserControl
{
    public EngineStatusView()
    {
        // Without this load, the control would show no content.
        AvaloniaXamlLoader.Load(this);
    }
}
