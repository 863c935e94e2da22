/*
 * Code-behind for an Avalonia user control that only loads its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NorraTia.App.Views
{
    public partial class LayoutLibraryView : UserControl
    {
        public LayoutLibraryView()
        {
            InitializeComponent();
        }
    }
}
