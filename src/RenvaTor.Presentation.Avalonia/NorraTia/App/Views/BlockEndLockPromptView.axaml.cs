using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NorraTia.App.Views
{
    /// <summary>
    /// Confirmation overlay for ending a saved block test, with an
    /// optional reason. Explicit Cancel / Confirm buttons, no
    /// auto-dismiss timer. Visibility is owned by
    /// <see cref="SafetyBlockView"/>.
    /// </summary>
    public partial class BlockEndLockPromptView : UserControl
    {
        /// <summary>
        /// Compiled bindings expect a BlockEndLockBoardViewModel as DataContext, which the control never
        /// sets itself.
        /// </summary>
        public BlockEndLockPromptView()
        {
            // Loads the paired XAML; without it the overlay has no content or bindings.
            InitializeComponent();
        }
    }
}
