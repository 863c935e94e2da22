/*
 * Avalonia user control whose content is loaded from XAML markup.
 */
namespace NorraTia.App.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class WorkspaceStatusView : UserControl
{
    public WorkspaceStatusView()
    {
        // Without this call the control shows none of its XAML-defined content.
        AvaloniaXamlLoader.Load(this);
    }
}
