/*
 * Avalonia user control whose visual content comes from its XAML markup.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class BlockStopGeometryView : UserControl
{
    public BlockStopGeometryView()
    {
        // Builds the XAML-defined children; named elements exist only after this call.
        InitializeComponent();
    }
}
