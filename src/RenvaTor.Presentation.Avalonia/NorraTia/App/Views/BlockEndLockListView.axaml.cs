using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class BlockEndLockListView : UserControl
{
  public BlockEndLockListView()
  {
    // Loads the XAML, whose compiled bindings expect a BlockEndLockBoardViewModel DataContext.
    InitializeComponent();
  }
}
