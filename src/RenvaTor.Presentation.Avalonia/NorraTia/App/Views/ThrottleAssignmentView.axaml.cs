/*
 * Code-behind for an Avalonia user control whose constructor only loads its markup-declared
 * layout.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views
{
    public partial class ThrottleAssignmentView : UserControl
    {
        public ThrottleAssignmentView()
        {
            InitializeComponent();
        }
    }
}
