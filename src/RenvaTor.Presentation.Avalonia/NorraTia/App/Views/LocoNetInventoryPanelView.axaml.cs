using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// "LocoNet status" panel. It shows a read-only notice and an "Ask the LocoNet"
/// button that starts the query. While the answer is pending, a busy hint is
/// shown. It also shows an error text, if any, and the reported sections as
/// captioned lists of lines.
/// </summary>
public partial class LocoNetInventoryPanelView : UserControl
{
    public LocoNetInventoryPanelView()
    {
        // Loads the compiled AXAML tree; named controls and compiled bindings to
        // LocoNetInventoryPanelViewModel exist only after this call.
        InitializeComponent();
    }
}
