/*
 * Code-behind for a user control whose content is defined in XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorraTia.App.Views;

public sealed partial class HardwareLayoutFeedbackView : UserControl
{
    public HardwareLayoutFeedbackView()
    {
        // Builds the control's children from its paired XAML markup.
        AvaloniaXamlLoader.Load(this);
    }
}
