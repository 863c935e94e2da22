/*
 * Code-behind for an Avalonia user control whose content comes from its markup.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class DarkBlockClearPromptView : UserControl
{
    public DarkBlockClearPromptView()
    {
        // Loads the markup-defined controls; without this call the view stays empty.
        InitializeComponent();
    }
}
