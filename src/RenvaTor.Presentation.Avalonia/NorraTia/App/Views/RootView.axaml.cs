namespace NorraTia.App.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class RootView : UserControl
{
    public RootView()
    {
        // Builds the controls from the markup; the owned root comes from the window's DataContext
        // and bindings resolve by name at runtime.
        AvaloniaXamlLoader.Load(this);
    }
}
