using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// The fleet inventory: counts and the grouped breakdown of the rolling stock.
/// </summary>
public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        InitializeComponent();
    }
}
